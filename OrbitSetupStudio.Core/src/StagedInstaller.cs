using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OrbitSetupStudio.Core;

/// <summary>
/// A record of exactly what an install created, written so that uninstall removes ONLY what we put
/// there, rather than deleting the install folder wholesale.
/// </summary>
public class InstallManifest
{
    public const string FileName = "install-manifest.json";

    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppId { get; set; } = "";
    public string InstallDir { get; set; } = "";
    public string? ServiceName { get; set; }

    /// <summary>
    /// The directory holding the app's data, which the uninstaller must leave in place.
    /// </summary>
    public string? PreserveDataDir { get; set; }

    public List<string> RemoveOnUninstallDirs { get; set; } = new();

    public DateTime InstalledUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Absolute paths of every FILE we wrote, in install order.</summary>
    public List<string> Files { get; set; } = new();

    /// <summary>Absolute paths of every DIRECTORY we created (not pre-existing ones).</summary>
    public List<string> Directories { get; set; } = new();
    public List<string> Shortcuts { get; set; } = new();
    public List<InstallCommand> PreUninstallCommands { get; set; } = new();
}

/// <summary>
/// What the Builder recorded about how the payload build was produced, read from
/// <see cref="FileName"/> in the payload folder.
///
/// Optional on purpose: a build without the sidecar yields null rather than an error.
/// </summary>
public sealed class PayloadBuildProfile
{
    public const string FileName = "build-profile.json";

    public const string StandardName = "Standard";
    public const string Legacy2012Name = "Legacy2012";

    /// <summary>
    /// OS floor for ARM64 devices, stamped into the configuration by <see cref="ApplyTo"/>.
    /// </summary>
    public const string Arm64MinimumOs = "10.0.22000";

    public string? Version { get; set; }

    public int Schema { get; set; } = 1;
    public string Profile { get; set; } = StandardName;

    public string Channel { get; set; } = "stable";

    /// <summary>Base OS build for Windows Server SKUs; becomes the setup's MinVersion.</summary>
    public string ServerMinOs { get; set; } = "10.0.14393";

    /// <summary>Base OS build for Windows client SKUs; only applied when above the server floor.</summary>
    public string ClientMinOs { get; set; } = "10.0.14393";

    /// <summary>
    /// .NET Desktop Runtime line (major.minor) the payload runs on; drives the runtime detection and
    /// download addresses.
    /// </summary>
    public string DesktopRuntime { get; set; } = "8.0";

    /// <summary>True when the profile name is the Legacy2012 profile.</summary>
    public bool IsLegacy2012 => string.Equals(Profile, Legacy2012Name, StringComparison.OrdinalIgnoreCase);

    public string Describe() => IsLegacy2012
        ? "Legacy 2012 - Windows Server 2012 / 2012 R2, Windows 10 1607+ / 11, Server 2016+"
        : "Standard - Windows 10 1607+ / 11, Server 2016+";

    /// <summary>
    /// Case-insensitive so camelCase keys such as serverMinOs bind to these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Null when no sidecar exists; otherwise the stamp.</summary>
    public static PayloadBuildProfile? TryRead(string? payloadDir)
    {
        if (string.IsNullOrWhiteSpace(payloadDir)) return null;

        var path = Path.Combine(payloadDir!, FileName);
        if (!File.Exists(path)) return null;

        // A file holding the JSON literal null deserializes to null and is reported as empty;
        // malformed JSON throws from the serializer instead.
        var parsed = JsonSerializer.Deserialize<PayloadBuildProfile>(File.ReadAllText(path), Opts)
            ?? throw new InvalidDataException($"{FileName} is empty.");

        // Re-validate as a number rather than trusting a hand-edited file, so a corrupt stamp cannot
        // invent an OS floor.
        if (!System.Version.TryParse(parsed.ServerMinOs, out _) || !System.Version.TryParse(parsed.ClientMinOs, out _))
            throw new InvalidDataException($"{FileName} has an unreadable serverMinOs / clientMinOs.");

        // DesktopRuntime is optional in the file; absent means 8.0.
        if (string.IsNullOrWhiteSpace(parsed.DesktopRuntime)) parsed.DesktopRuntime = "8.0";
        return parsed;
    }

    /// <summary>
    /// Sets every profile-derived floor on <paramref name="cfg"/>. Derived centrally because the floors
    /// interact (the UCRT depends on the server build major, the client floor only matters when it is
    /// above the server floor).
    /// </summary>
    public void ApplyTo(SetupConfiguration cfg)
    {
        // Parse throws on a non-numeric floor; TryRead has already rejected those, but a profile
        // built in code is not checked here.
        var server = System.Version.Parse(ServerMinOs);
        var client = System.Version.Parse(ClientMinOs);

        cfg.OsProfile = Profile;
        cfg.MinOsVersion = ServerMinOs;
        // The client floor is kept only when strictly above the server floor; with both at
        // 10.0.14393 it becomes null and the stub emits no client-edition check.
        cfg.ClientMinOsVersion = client > server ? ClientMinOs : null;

        // Server Core and Nano are always refused; ARM64 is allowed but gated by its own floor.
        cfg.AllowServerCore = false;
        cfg.AllowArm64 = true;
        cfg.Arm64MinOsVersion = Arm64MinimumOs;
        // The UCRT probe is needed only for pre-10 server floors: a ServerMinOs of 6.2.9200 sets
        // it, while 10.0.14393 does not.
        cfg.RequireUcrt = server.Major < 10;
        // The trimmed line serves as the required version, whose major drives runtime detection,
        // and goes into both addresses; 8.0 yields
        // .../dotnet/8.0/windowsdesktop-runtime-win-x64.exe.
        var runtimeLine = DesktopRuntime.Trim();
        cfg.RequiredNetVersion = runtimeLine;
        cfg.DotNetDesktopDownloadUrl =
            $"https://aka.ms/dotnet/{runtimeLine}/windowsdesktop-runtime-win-x64.exe";
        cfg.DotNetManualPage = $"https://dotnet.microsoft.com/download/dotnet/{runtimeLine}";
    }
}


/// <summary>
/// A file the build excluded and the rule that excluded it.
/// </summary>
public sealed class ExcludedFile
{
    public string RelativePath { get; init; } = "";
    public string Rule { get; init; } = "";
    public long Bytes { get; init; }
}
