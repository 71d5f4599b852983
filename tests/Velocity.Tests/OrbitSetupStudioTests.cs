/*
 * Tests the setup-authoring core against real files in a temporary tree. PayloadStager copies a
 * source folder into a stage folder, drops the files that built-in or custom rules match and
 * records them in a StagingReport, whose Summarize text is also checked. PayloadBuildProfile reads
 * a JSON profile beside the payload and stamps OS floors, UCRT and runtime choices onto a
 * SetupConfiguration. PlatformGate judges the host against such a configuration, and
 * InnoScriptWriter turns one into installer script text that the tests check by substring.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using OrbitSetupStudio.Core;

namespace Velocity.Tests;

public class OrbitSetupStudioTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own randomly suffixed
    /// root, which Dispose deletes.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("orbit-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates the parent folders and writes that many zero bytes, so report sizes equal exactly
    /// the numbers passed; returns the full path.
    /// </summary>
    string Write(string dir, string rel, int bytes)
    {
        var path = Path.Combine(_root, dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    // ── PayloadStager / StagingReport ─────────────────────────────────────────────────────────

    [Fact]
    public void Stage_copies_kept_files_and_reports_the_left_out_ones()
    {
        // The kept sizes add to 10 + 20 + 7 = 37 bytes, and the seven files left out add to 30 + 5
        // + 5 + 8 + 3 + 4 + 6 = 61, matching the figures asserted below.
        Write("src", "App.exe", 10);
        Write("src", "App.dll", 20);
        Write("src", "runtimes/WIN-X64/native/n.dll", 7);   // kept RIDs and rules ignore case
        Write("src", "App.PDB", 30);
        Write("src", "App.xml", 5);
        Write("src", "appsettings.Development.json", 5);
        Write("src", "runtimes/linux-x64/native/libn.so", 8);
        Write("src", "runtimes/linux-x64/native/libn.pdb", 3);
        Write("src", "runtimes/win-arm64/native/n.dll", 4);
        Write("src", "logs/run.log", 6);
        // This file already sits in the stage and must be gone afterwards, since only the three
        // kept files are found there.
        Write("stage", "stale.txt", 1);
        var copied = new List<string>();

        // The " " entry is a blank custom rule and excludes nothing; copied.Add receives each kept
        // file's relative path with '/' separators.
        var report = PayloadStager.Stage(Path.Combine(_root, "src"), Path.Combine(_root, "stage"),
                                         new[] { "logs/**", " " }, copied.Add);

        // Separators are normalised so that the comparison also holds on Windows.
        var staged = Directory.EnumerateFiles(Path.Combine(_root, "stage"), "*", SearchOption.AllDirectories)
                              .Select(f => Path.GetRelativePath(Path.Combine(_root, "stage"), f).Replace('\\', '/'));
        string[] kept = { "App.dll", "App.exe", "runtimes/WIN-X64/native/n.dll" };
        // Ordinal order puts the names starting with upper-case 'A' before 'runtimes'.
        Assert.Equal(kept, staged.OrderBy(s => s, StringComparer.Ordinal));
        Assert.Equal(kept, copied.OrderBy(s => s, StringComparer.Ordinal));
        Assert.Equal((3, 37L, 61L), (report.IncludedCount, report.IncludedBytes, report.ExcludedBytes));
        var rules = report.Excluded.ToDictionary(e => e.RelativePath, e => e.Rule);
        Assert.Equal("Debug symbols", rules["App.PDB"]);
        Assert.Equal("XML documentation", rules["App.xml"]);
        Assert.Equal("Development config", rules["appsettings.Development.json"]);
        // libn.pdb is credited to the runtime rule, not to debug symbols, so the runtime-folder
        // rules are tried before the extension rules.
        Assert.Equal("Non-Windows runtimes (linux/osx/etc.)", rules["runtimes/linux-x64/native/libn.pdb"]);
        Assert.Equal("Other Windows architectures (x86/arm64)", rules["runtimes/win-arm64/native/n.dll"]);
        Assert.Equal("Custom rule", rules["logs/run.log"]);
        // There is one entry per excluded file; libn.so is the seventh, and its rule is not
        // asserted.
        Assert.Equal(7, rules.Count);
        Assert.StartsWith("Payload: ", report.Summarize());
        Assert.Contains("across 3 files (excluded ", report.Summarize());
    }

    [Theory]
    [InlineData("**/*.log", "a.log", true)]              // "**/" also matches the root
    [InlineData("*.tmp", "x/a.tmp", false)]              // '*' stops at '/'
    [InlineData("?.txt", "a.txt", true)]
    [InlineData(@"sub\*.cfg", "sub/a.cfg", true)]        // '\' in a rule means '/'
    [InlineData("a.b", "axb", false)]                    // '.' is literal
    public void Stage_rules_decide_what_is_left_out(string extra, string rel, bool excluded)
    {
        // Only the extra rule is supplied, and none of these names falls under a built-in rule, so
        // the extra rule alone decides.
        Write("src", rel, 1);

        var report = PayloadStager.Stage(Path.Combine(_root, "src"), Path.Combine(_root, "stage"),
                                         new[] { extra });

        Assert.Equal(excluded, report.Excluded.Any(e => e.RelativePath == rel));
        // A file that is not excluded lands in the stage under the same relative path.
        Assert.Equal(!excluded, File.Exists(Path.Combine(_root, "stage", rel)));
    }

    [Fact]
    public void Stage_refuses_a_missing_or_blank_source()
    {
        // A blank source is refused like a missing one, and neither call creates the stage folder,
        // so the source is checked before the destination is touched.
        Assert.Throws<DirectoryNotFoundException>(() => PayloadStager.Stage(Path.Combine(_root, "none"), Path.Combine(_root, "stage")));
        Assert.Throws<DirectoryNotFoundException>(() => PayloadStager.Stage(" ", Path.Combine(_root, "stage")));
        Assert.False(Directory.Exists(Path.Combine(_root, "stage")));
    }

    [Fact]
    public void Summarize_groups_exclusions_by_rule_largest_first()
    {
        var prev = CultureInfo.CurrentCulture;
        // The invariant culture fixes '.' as the decimal separator in the sizes; the previous
        // culture is restored in finally.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 1572864 bytes is 1.5 × 1048576 and prints as 1.5 MB, so MB means 1024 × 1024 bytes;
            // with no exclusions the summary is a single sentence.
            var report = new StagingReport { IncludedBytes = 1572864, IncludedCount = 2 };
            Assert.Equal("Payload: 1.5 MB across 2 files. Nothing excluded.", report.Summarize());

            report.Excluded.Add(new ExcludedFile { RelativePath = "a.pdb", Rule = "Debug symbols", Bytes = 1048576 });
            report.Excluded.Add(new ExcludedFile { RelativePath = "x/a.so", Rule = "Non-Windows", Bytes = 1048576 });
            report.Excluded.Add(new ExcludedFile { RelativePath = "x/b.so", Rule = "Non-Windows", Bytes = 1048576 });
            // Set by hand to the sum of the entries; the 4.5 MB total is included plus excluded
            // bytes.
            report.ExcludedBytes = 3 * 1048576;
            // Groups are sorted by size, so Non-Windows at 2 MB comes before Debug symbols at 1
            // MB; the count reads '1 files', with no singular form.
            Assert.Equal(string.Join(Environment.NewLine,
                "Payload: 1.5 MB across 2 files (excluded 3.0 MB of 4.5 MB).",
                "  - Non-Windows: 2 files, 2.0 MB",
                "  - Debug symbols: 1 files, 1.0 MB"), report.Summarize());
        }
        finally { CultureInfo.CurrentCulture = prev; }
    }

    // ── PlatformGate (here: no registry, so never Server Core nor a client edition; no ucrtbase.dll) ──

    [Theory]
    [InlineData("1.0", "99.0", false, false, false, PlatformGate.Reason.Ok)]        // client floor, type, ARM64: not here
    [InlineData(null, null, true, true, true, PlatformGate.Reason.UcrtMissing)]
    [InlineData("99.0", null, true, true, true, PlatformGate.Reason.OsTooOld)]      // first failure wins
    public void PlatformGate_refuses_what_the_configuration_rules_out(
        string? min, string? clientMin, bool allowArm64, bool allowServerCore, bool ucrt, PlatformGate.Reason expected)
    {
        // On an ARM64 host the first row, which forbids ARM64, fails on architecture instead.
        if (!allowArm64 && RuntimeInformation.OSArchitecture == Architecture.Arm64) expected = PlatformGate.Reason.Arm64;
        var cfg = new SetupConfiguration
        {
            MinOsVersion = min, ClientMinOsVersion = clientMin, AllowArm64 = allowArm64,
            AllowServerCore = allowServerCore, RequireUcrt = ucrt,
        };

        // In the last row both the OS floor and the UCRT check would fail; the expected OsTooOld
        // shows that the OS floor is checked first.
        var result = PlatformGate.Evaluate(cfg);

        Assert.Equal(expected, result.Reason);
        Assert.Equal(expected == PlatformGate.Reason.Ok, result.Ok);
        if (expected == PlatformGate.Reason.OsTooOld)
        {
            // ShortMessage quotes DescribeOsRequirement, and with AppName left at its default the
            // long message opens with 'My Application'.
            Assert.Equal("Unsupported Windows (needs " + cfg.DescribeOsRequirement() + ")", result.ShortMessage);
            Assert.StartsWith("My Application cannot be installed", result.LongMessage);
        }
    }

    [Fact]
    public void PlatformGate_passes_without_a_configuration_and_names_a_blank_app_generically()
    {
        // With no configuration there is nothing to refuse.
        Assert.True(PlatformGate.Evaluate(null).Ok);
        // A whitespace AppName falls back to generic wording; MinOsVersion 99.0 guarantees a
        // refusal so there is a message to read.
        var r = PlatformGate.Evaluate(new SetupConfiguration { AppName = " ", MinOsVersion = "99.0" });
        Assert.StartsWith("This application cannot be installed", r.LongMessage);
    }

    // ── PayloadBuildProfile ───────────────────────────────────────────────────────────────────

    [Fact]
    public void BuildProfile_is_read_and_stamps_the_configuration()
    {
        // Write creates the folder and an empty file, which the JSON then replaces; the spaces
        // around desktopRuntime are trimmed, giving 10.0.
        File.WriteAllText(Write("payload", PayloadBuildProfile.FileName, 0),
            """{ "profile": "legacy2012", "serverMinOs": "6.2.9200", "clientMinOs": "10.0.14393", "desktopRuntime": " 10.0 " }""");
        var cfg = new SetupConfiguration();

        var profile = PayloadBuildProfile.TryRead(Path.Combine(_root, "payload"));
        // ApplyTo writes the profile's values onto the configuration, replacing what it already
        // held.
        profile!.ApplyTo(cfg);

        Assert.True(profile.IsLegacy2012);
        Assert.StartsWith("Legacy 2012", profile.Describe());
        Assert.Equal(("legacy2012", "6.2.9200", "10.0.14393"), (cfg.OsProfile, cfg.MinOsVersion, cfg.ClientMinOsVersion));
        // The legacy profile disallows Server Core, allows ARM64 only from build 10.0.22000 and
        // requires the UCRT.
        Assert.Equal((false, true, "10.0.22000", true), (cfg.AllowServerCore, cfg.AllowArm64, cfg.Arm64MinOsVersion, cfg.RequireUcrt));
        Assert.Equal("10.0", cfg.RequiredNetVersion);
        // Both runtime addresses are built from the runtime version.
        Assert.Equal("https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe", cfg.DotNetDesktopDownloadUrl);
        Assert.Equal("https://dotnet.microsoft.com/download/dotnet/10.0", cfg.DotNetManualPage);
    }

    [Fact]
    public void BuildProfile_defaults_drop_an_equal_client_floor_and_the_ucrt()
    {
        // An empty desktopRuntime falls back to 8.0 and a missing serverMinOs to 10.0.14393. The
        // preset client floor ends up null because it would equal the server floor, and
        // RequireUcrt is cleared outside the legacy profile.
        File.WriteAllText(Write("payload", PayloadBuildProfile.FileName, 0), """{ "desktopRuntime": "" }""");
        var cfg = new SetupConfiguration { ClientMinOsVersion = "6.1.7601", RequireUcrt = true };

        var profile = PayloadBuildProfile.TryRead(Path.Combine(_root, "payload"))!;
        profile.ApplyTo(cfg);

        Assert.False(profile.IsLegacy2012);
        Assert.Equal("8.0", profile.DesktopRuntime);
        Assert.Equal(("10.0.14393", null, false), (cfg.MinOsVersion, cfg.ClientMinOsVersion, cfg.RequireUcrt));
    }

    [Theory]
    [InlineData(null, null)]                                        // no file at all
    [InlineData("null", typeof(InvalidDataException))]
    [InlineData("{ not json", typeof(JsonException))]
    [InlineData("""{ "serverMinOs": "abc" }""", typeof(InvalidDataException))]
    [InlineData("""{ "clientMinOs": "" }""", typeof(InvalidDataException))]
    public void BuildProfile_missing_or_broken(string? json, Type? error)
    {
        Directory.CreateDirectory(Path.Combine(_root, "payload"));
        // With no json the folder stays empty. The JSON literal null, a serverMinOs that is not a
        // version and an empty clientMinOs are rejected with InvalidDataException, while malformed
        // text lets JsonException through.
        if (json != null) File.WriteAllText(Path.Combine(_root, "payload", PayloadBuildProfile.FileName), json);

        // Record.Exception turns a throw into the value compared with the row; with no file,
        // TryRead returns null and nothing is thrown.
        var ex = Record.Exception(() => Assert.Null(PayloadBuildProfile.TryRead(Path.Combine(_root, "payload"))));

        Assert.Equal(error, ex?.GetType());
        // A blank folder path returns null instead of throwing.
        Assert.Null(PayloadBuildProfile.TryRead(" "));
    }

    // ── InnoScriptWriter ──────────────────────────────────────────────────────────────────────

    [Fact]
    public void InnoScript_for_a_profiled_configuration()
    {
        // Only logo.png and the icon exist on disk; setup.json and payload.zip are never written.
        Write("assets", "logo.png", 1);
        var icon = Write("icons", "setup.ico", 1);
        var cfg = new SetupConfiguration { AppName = "Velocity", Publisher = "Acme", AppVersion = "2.1.0" };
        // A profile built in code applies like a read one, setting MinOsVersion to 6.2.9200 and
        // the runtime to 10.0.
        new PayloadBuildProfile { Profile = "Legacy2012", ServerMinOs = "6.2.9200", DesktopRuntime = "10.0" }.ApplyTo(cfg);
        string assets = Path.Combine(_root, "assets"), wizard = Path.Combine(_root, "wizard");

        // The arguments are the configuration, the assets folder, the wizard build folder, the
        // output folder, the output base name and the icon path.
        var iss = InnoScriptWriter.Build(cfg, assets, wizard, Path.Combine(_root, "out"), "VelocitySetup", icon);

        // Section headers are collected in order; [Messages] is present here because the OS floor
        // needs the not-supported text.
        var sections = iss.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith('[')).ToArray();
        Assert.Equal(new[] { "[Setup]", "[Languages]", "[Messages]", "[Files]", "[Run]", "[Code]" }, sections);
        Assert.Contains("AppName=Velocity", iss);
        Assert.Contains("OutputBaseFilename=VelocitySetup", iss);
        Assert.Contains("MinVersion=6.2.9200", iss);
        Assert.Contains("SetupIconFile=" + icon, iss);
        Assert.Contains("WindowsVersionNotSupported=Velocity cannot be installed", iss);
        // Everything is staged to one temporary folder, the wizard folder recursively and the
        // assets one by one. setup.json and payload.zip are listed even though they do not exist,
        // logo.png is listed because it exists, and the absent sidebar.png is not listed.
        string dest = "DestDir: \"{tmp}\\" + InnoScriptWriter.StageFolderName + "\"";
        Assert.Contains($"Source: \"{Path.Combine(wizard, "*")}\"; {dest}; Flags: recursesubdirs", iss);
        foreach (var f in new[] { "setup.json", "payload.zip", "logo.png" })
            Assert.Contains($"Source: \"{Path.Combine(assets, f)}\"; {dest}; Flags: ignoreversion", iss);
        Assert.DoesNotContain("sidebar.png", iss);
        // The wizard is started from the stage and given its location; quotes inside the parameter
        // are doubled.
        Assert.Contains("Filename: \"{tmp}\\OrbitStage\\OrbitSetupStudio.Wizard.exe\"; Parameters: \"--stage \"\"{tmp}\\OrbitStage\"\"\"", iss);
        // Each check comes from a value the profile set: no Server Core, the ARM64 build floor,
        // the client-edition floor and the UCRT test.
        Assert.Contains("InstallationTypeIs('Server Core') or InstallationTypeIs('Nano Server')", iss);
        Assert.Contains("(ProcessorArchitecture = paArm64) and OsBuildBelow(10, 0, 22000)", iss);
        Assert.Contains("IsClientEdition() and OsBuildBelow(10, 0, 14393)", iss);
        Assert.Contains("if not UcrtPresent() then", iss);
        // MajorFound is compared against the major part of runtime version 10.0.
        Assert.Contains("if MajorFound = 10 then", iss);
        Assert.Contains("DownloadPage.Add('https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe'", iss);
        Assert.Contains("'/install /quiet /norestart'", iss);
    }

    [Fact]
    public void InnoScript_leaves_out_what_the_configuration_does_not_ask_for()
    {
        var cfg = new SetupConfiguration();
        string assets = Path.Combine(_root, "assets");

        // The icon path does not exist, so no SetupIconFile line is written.
        var iss = InnoScriptWriter.Build(cfg, assets, "w", "o", "s", Path.Combine(_root, "missing.ico"));

        // A default configuration sets no OS floor, ARM64 rule, UCRT requirement or bundled
        // runtime, so none of the script parts for them appear.
        foreach (var absent in new[] { "MinVersion=", "[Messages]", "SetupIconFile=", "logo.png", "OsBuildBelow(",
                                       "IsClientEdition()", "UcrtPresent()", "if InstallationTypeIs(", "paArm64",
                                       "dontcopy", "ExtractTemporaryFile" })
            Assert.DoesNotContain(absent, iss);
        Assert.Contains("if MajorFound = 8 then", iss);
        Assert.Contains("DownloadPage.Add('" + cfg.DotNetDesktopDownloadUrl + "'", iss);
        // The generated id is OrbitSetup_ followed by 16 lowercase hex digits.
        var appId = iss.Split('\n').First(l => l.StartsWith("AppId=")).Trim();
        Assert.Matches("^AppId=OrbitSetup_[0-9a-f]{16}$", appId);
        // A second build with other folder arguments produces the same id, so the id does not
        // depend on those paths and stays the same between calls.
        Assert.Contains(appId, InnoScriptWriter.Build(new SetupConfiguration(), "a", "b", "c", "d"));
    }

    [Fact]
    public void InnoScript_bundled_runtime_arm64_refusal_and_escaping()
    {
        // Placing dotnet-runtime.exe in the assets folder switches the script from downloading the
        // runtime to embedding it.
        Write("assets", "dotnet-runtime.exe", 1);
        var cfg = new SetupConfiguration
        {
            AppName = "O'Neil {Tools} 100%", AppId = "MyId", MinOsVersion = "10.0", AllowArm64 = false,
            Arm64MinOsVersion = "10.0.22000", BundledRuntimeFileName = "rt.exe", RequiredNetVersion = "9.0.",
        };

        var iss = InnoScriptWriter.Build(cfg, Path.Combine(_root, "assets"), "w", "o", "s");

        Assert.Contains("AppId=MyId", iss);
        // Header values double '{'; the not-supported message also doubles '%'; the Pascal string
        // doubles the apostrophe and leaves the braces alone.
        Assert.Contains("AppName=O'Neil {{Tools} 100%", iss);
        Assert.Contains("WindowsVersionNotSupported=O'Neil {{Tools} 100%% cannot", iss);
        Assert.Contains("MsgBox('O''Neil {Tools} 100% does not support ARM64 Windows.'", iss);
        // With ARM64 forbidden, the script refuses it with a message box instead of a build floor,
        // and with no client floor no OsBuildBelow call is emitted.
        Assert.DoesNotContain("OsBuildBelow(", iss);
        // The bundled runtime stays out of the install folder (dontcopy) and is extracted by name
        // when the script runs.
        Assert.Contains($"Source: \"{Path.Combine(_root, "assets", "dotnet-runtime.exe")}\"; Flags: dontcopy", iss);
        Assert.Contains("ExtractTemporaryFile('dotnet-runtime.exe');", iss);
        Assert.DoesNotContain("DownloadPage.Add(", iss);
        // The major number is the leading number of RequiredNetVersion, so '9.0.' gives 9 and '10'
        // gives 10.
        Assert.Contains("if MajorFound = 9 then", iss);
        Assert.Contains("if MajorFound = 10 then", InnoScriptWriter.Build(new SetupConfiguration { RequiredNetVersion = "10" }, "a", "b", "c", "d"));
    }
}
