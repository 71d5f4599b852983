namespace OrbitSetupStudio.Core;

/// <summary>
/// The Setup Studio project file. This is the single source of truth for an installer.
/// Every field is plain data so the file stays human-editable and diff-friendly.
/// </summary>
public class SetupConfiguration
{
    // ── Branding ────────────────────────────────────────────────────────────
    public string AppName        { get; set; } = "My Application";
    public string Publisher      { get; set; } = "Orbit Developer";
    public string AppVersion     { get; set; } = "1.0.0";
    public string? PublisherUrl  { get; set; }
    public string? SupportUrl    { get; set; }
    public string? UpdatesUrl    { get; set; }
    public string PrimaryColor   { get; set; } = "#2563EB";
    public string? IconFileName  { get; set; }                // optional, relative to the project folder

    // ── What gets installed ─────────────────────────────────────────────────
    public string TargetExeName  { get; set; } = "App.exe";   // relative to the chosen install folder
    public string DefaultPath    { get; set; } = @"C:\Program Files";
    public string AppId          { get; set; } = "";

    // ── Shortcuts ───────────────────────────────────────────────────────────
    public bool CreateDesktopShortcut  { get; set; } = true;
    public bool CreateStartMenuShortcut{ get; set; } = true;
    public bool LaunchAfterFinish      { get; set; } = true;
    public string ShortcutName   { get; set; } = "";          // defaults to AppName

    // ── .NET runtime ────────────────────────────────────────────────────────
    public string RequiredNetVersion        { get; set; } = "8.0";
    /// <summary>
    /// Defaults to the win-x64 Desktop Runtime, matching the x64-only payload the stager keeps.
    /// </summary>
    public string DotNetDesktopDownloadUrl  { get; set; } = "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";
    public string DotNetManualPage          { get; set; } = "https://dotnet.microsoft.com/download/dotnet/8.0";
    public bool   RequireNetDesktopRuntime  { get; set; } = true;

    /// <summary>Bare file name of a runtime installer shipped beside the setup (e.g. windowsdesktop-runtime-10.0.9-win-x64.exe).</summary>
    public string? BundledRuntimeFileName { get; set; }

    // ── What this installer refuses ─────────────────────────────────────────
    // Kept as named fields (not a freeform range string) because each one needs a *different*
    // check and a different sentence. A version-only gate cannot express "not on ARM64".
    // Defaults allow every family; a manager can refuse any family it does not support.
    public bool AllowArm64      { get; set; } = true;
    /// <summary>
    /// When false, PlatformGate refuses both the "Server Core" and "Nano Server" installation
    /// types.
    /// </summary>
    public bool AllowServerCore { get; set; } = true;

    /// <summary>
    /// Minimum OS version; it applies to every edition unless a client minimum is set.
    /// Empty = no check.
    /// </summary>
    public string? MinOsVersion  { get; set; }          // e.g. "10.0.14393"  (Windows Server 2016)

    /// <summary>Client (Desktop) minimum; blank = the server floor applies to both.</summary>
    public string? ClientMinOsVersion { get; set; }     // e.g. "6.1.7601"    (Windows 7 SP1)

    /// <summary>Minimum OS version when targeting ARM64 (e.g. "10.0.22000" for Windows 11). Empty = no restriction.</summary>
    public string? Arm64MinOsVersion  { get; set; }

    /// <summary>
    /// The Universal C Runtime (KB2999226). The .NET Desktop Runtime imports its forwarders from
    /// ucrtbase.dll, which a clean Windows Server image does not have. Off by default.
    /// </summary>
    public bool RequireUcrt     { get; set; }

    /// <summary>One sentence of what this build needs from Windows, for "what it needs" pages.</summary>
    public string DescribeOsRequirement()
    {
        // Wording only; PlatformGate parses the versions itself. A blank MinOsVersion is worded as
        // Windows 7 SP1 or later.
        string server = string.IsNullOrWhiteSpace(MinOsVersion)
            ? "Windows 7 SP1 or later"
            : "Windows " + MinOsVersion + " or later";
        // Example: MinOsVersion "10.0.14393" and ClientMinOsVersion "6.1.7601" give "Windows
        // Server 10.0.14393 or later, or Windows 6.1.7601 or later on client editions".
        if (!string.IsNullOrWhiteSpace(ClientMinOsVersion))
            server = "Windows Server " + MinOsVersion + " or later, or Windows "
                   + ClientMinOsVersion + " or later on client editions";

        var tags = new List<string>();
        // The else-if mirrors the gate: an ARM64 minimum is mentioned only while ARM64 is allowed.
        if      (!AllowArm64) tags.Add("x64 only (ARM64 not supported)");
        else if (!string.IsNullOrWhiteSpace(Arm64MinOsVersion))
            tags.Add("ARM64 only on Windows " + Arm64MinOsVersion + " or later");
        if (!AllowServerCore) tags.Add("Server Core not supported");
        if (RequireUcrt)      tags.Add("Universal C Runtime required");
        // All tags share one bracket, e.g. "… (x64 only (ARM64 not supported); Server Core not
        // supported)".
        return tags.Count == 0 ? server : server + " (" + string.Join("; ", tags) + ")";
    }

    public string? OsProfile     { get; set; }  // "Server" / "Desktop" / "Server+Desktop" — informational

    public bool   RequireNetFramework48  { get; set; }
    public string NetFx48WebInstallerUrl { get; set; } = "https://go.microsoft.com/fwlink/?LinkId=2085155";
    public string NetFx48ManualPage      { get; set; } = "https://dotnet.microsoft.com/download/dotnet-framework/net48";

    // ── Behaviour on the target machine ─────────────────────────────────────
    public List<string> StopProcesses         { get; set; } = new();
    public string?      ServiceName           { get; set; }

    /// <summary>Optional folder for data that should survive an in-place upgrade and an uninstall.</summary>
    public string? PreserveDataDir { get; set; }
    /// <summary>
    /// System.Text.Json keeps initialiser values for absent properties, so a project file without
    /// these lists loads them empty.
    /// </summary>
    public List<InstallCommand> PostInstallCommands   { get; set; } = new();
    public List<InstallCommand> PreUninstallCommands  { get; set; } = new();

    /// <summary>Named data folders that uninstall removes when <see cref="RemoveDataOnUninstall"/> is on.</summary>
    public List<string> RemoveOnUninstallDirs { get; set; } = new();
    /// <summary>
    /// Off by default, so uninstall leaves the RemoveOnUninstallDirs folders in place.
    /// </summary>
    public bool         RemoveDataOnUninstall { get; set; } = false;
}

/// <summary>An optional hook run after install or before uninstall.</summary>
public class InstallCommand
{
    public string Exe  { get; set; } = "";
    public string Args { get; set; } = "";
    public string Description { get; set; } = "";
    public bool   ContinueOnError { get; set; }
}
