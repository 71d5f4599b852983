// Stages a publish folder and writes the Inno Setup bootstrapper script for it.
// Usage: OrbitSetupStudioExample <publish folder> <output folder> [wizard publish folder]
using System.IO.Compression;
using System.Text.Json;
using OrbitSetupStudio.Core;

// Two paths are required; without a third argument the wizard folder defaults to "wizard" inside
// the output folder.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: OrbitSetupStudioExample <publish folder> <output folder> [wizard publish folder]");
    return 2;
}
string source = Path.GetFullPath(args[0]), output = Path.GetFullPath(args[1]);
string wizard = args.Length > 2 ? Path.GetFullPath(args[2]) : Path.Combine(output, "wizard");
string stage = Path.Combine(output, "payload"), assets = Path.Combine(output, "assets");

// Copies the publish folder into output\payload, printing each relative path as it goes; that
// staged folder is zipped further down.
var report = PayloadStager.Stage(source, stage, progress: rel => Console.WriteLine("  + " + rel));
Console.WriteLine(report.Summarize());

var cfg = new SetupConfiguration { AppName = new DirectoryInfo(source).Name };
// A null profile leaves the configuration with only the folder-name AppName, and the message names
// the file that was looked for.
var profile = PayloadBuildProfile.TryRead(source);
profile?.ApplyTo(cfg);
Console.WriteLine("Profile: " + (profile?.Describe() ?? "none (no " + PayloadBuildProfile.FileName + ")"));
// The gate result is only printed; an unsupported machine still gets its script written.
var gate = PlatformGate.Evaluate(cfg);
Console.WriteLine("This machine: " + (gate.Ok ? "supported" : gate.ShortMessage));

// The script ships setup.json and payload.zip from the assets folder.
Directory.CreateDirectory(assets);
// ZipFile.CreateFromDirectory throws when the target file exists, so an earlier payload.zip is
// removed first.
File.Delete(Path.Combine(assets, "payload.zip"));
ZipFile.CreateFromDirectory(stage, Path.Combine(assets, "payload.zip"));
// Serialized after the profile is applied, so setup.json carries the profile's values.
File.WriteAllText(Path.Combine(assets, "setup.json"), JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));

string iss = Path.Combine(output, "setup.iss");
File.WriteAllText(iss, InnoScriptWriter.Build(cfg, assets, wizard, Path.Combine(output, "dist"), "Setup"));
Console.WriteLine("Wrote " + iss + " (compile it with Inno Setup 6.1+: ISCC setup.iss)");
return 0;
