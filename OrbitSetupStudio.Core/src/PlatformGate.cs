using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace OrbitSetupStudio.Core;

/// <summary>
/// Decides whether this computer can run the application, and — just as importantly — lets the
/// setup say so in plain words instead of failing somewhere else.
///
/// The facts it reads are the ones that decide support:
/// <list type="bullet">
///   <item>architecture: only 64-bit Windows runs this build (no 32-bit edition, no Windows RT),</item>
///   <item>ARM64: the app is not built for it, and running under emulation is not supported,</item>
///   <item>Server Core: no desktop, and Microsoft does not ship .NET Desktop Runtime for it,</item>
///   <item>the minimum OS family/build the .NET 8 runtime itself requires, and</item>
///   <item>the Universal C Runtime, which the runtime also loads.</item>
/// </list>
/// The ARM64, Server Core, OS version and UCRT checks are individually switchable, so a product that
/// genuinely supports ARM64 or Server Core can say so and remove the corresponding refusal.
/// </summary>
public static class PlatformGate
{
    public sealed class Result
    {
        public Reason Reason { get; init; } = Reason.Ok;
        public bool Ok => Reason == Reason.Ok;

        /// <summary>One line, for the main window.</summary>
        public string ShortMessage { get; init; } = "";

        /// <summary>Plain English, two paragraphs at most, for the dialog.</summary>
        public string LongMessage  { get; init; } = "";
    }

    public enum Reason
    {
        Ok,
        NotSixtyFourBit,
        Arm64,
        ServerCore,
        OsTooOld,
        UcrtMissing,
    }

    /// <summary>
    /// Result has only init setters, so one shared instance can serve every passing call.
    /// </summary>
    static readonly Result Pass = new();

    public static Result Evaluate(SetupConfiguration? cfg)
    {
        // Without a configuration nothing is refused.
        if (cfg is null) return Pass;

        string app = string.IsNullOrWhiteSpace(cfg.AppName) ? "This application" : cfg.AppName;

        // Checks run in this order and the first failure is returned. This one asks about the OS,
        // not the process, so a 32-bit setup on 64-bit Windows passes.
        if (!Environment.Is64BitOperatingSystem)
            return new Result {
                Reason = Reason.NotSixtyFourBit,
                ShortMessage = "Unsupported: 32-bit Windows",
                LongMessage = app + " requires 64-bit Windows.\n\n"
                            + "This computer is running a 32-bit edition, which is not supported." };

        // OSArchitecture describes the operating system rather than the running process.
        if (!cfg.AllowArm64 && RuntimeInformation.OSArchitecture == Architecture.Arm64)
            return new Result {
                Reason = Reason.Arm64,
                ShortMessage = "Unsupported: ARM64 Windows",
                LongMessage = app + " does not support ARM64 Windows.\n\n"
                            + "This build is compiled for 64-bit Intel/AMD processors. It would run only "
                            + "under emulation, which is not supported for a backup product." };

        // Reached only when ARM64 is allowed; a blank or unparsable Arm64MinOsVersion skips the
        // check rather than refusing.
        if (cfg.AllowArm64 && RuntimeInformation.OSArchitecture == Architecture.Arm64
            && !string.IsNullOrWhiteSpace(cfg.Arm64MinOsVersion)
            && Version.TryParse(cfg.Arm64MinOsVersion, out var arm64Min)
            && Environment.OSVersion.Version < arm64Min)
            return new Result {
                Reason = Reason.Arm64,
                ShortMessage = "Unsupported: Windows 10 on ARM",
                LongMessage = app + " requires Windows 11 on ARM64 devices.\n\n"
                            + "It is built for 64-bit Intel/AMD processors, and Windows 10 on ARM "
                            + "cannot run such applications. Windows 11 on ARM runs them under emulation." };

        if (!cfg.AllowServerCore)
        {
            // An unreadable value comes back as "" and so never refuses.
            string type = ReadInstallationType();
            if (type.Equals("Server Core", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("Nano Server", StringComparison.OrdinalIgnoreCase))
                return new Result {
                    Reason = Reason.ServerCore,
                    ShortMessage = "Unsupported: " + type,
                    LongMessage = app + " cannot be installed on " + type + ".\n\n"
                                + "These editions have no desktop shell, and Microsoft does not ship the "
                                + ".NET Desktop Runtime for them. Install on a Server with Desktop Experience." };
        }

        // The client minimum replaces the general one on client editions. Example: with 10.0.14393
        // and 6.1.7601, Windows 7 SP1 (6.1.7601) passes but a server at 6.3.9600 is refused.
        string? required = cfg.MinOsVersion;
        if (!string.IsNullOrWhiteSpace(cfg.ClientMinOsVersion) && IsClientEdition())
            required = cfg.ClientMinOsVersion;

        // An unparsable minimum skips the check. Version fields left out compare lower, so "10.0"
        // is met by any 10.0 build.
        if (!string.IsNullOrWhiteSpace(required)
            && Version.TryParse(required, out var minV)
            && Environment.OSVersion.Version < minV)
            return new Result {
                Reason = Reason.OsTooOld,
                ShortMessage = "Unsupported Windows (needs " + cfg.DescribeOsRequirement() + ")",
                LongMessage = app + " cannot be installed on this version of Windows.\n\n"
                            + "Required: " + cfg.DescribeOsRequirement() + " (64-bit).\n"
                            + "Detected: Windows build " + Environment.OSVersion.Version + ".\n\n"
                            + "This requirement comes from the .NET 8 runtime the application is "
                            + "built on." };

        // Checked only when the project asks for it; RequireUcrt is off by default.
        if (cfg.RequireUcrt && !UcrtPresent())
            return new Result {
                Reason = Reason.UcrtMissing,
                ShortMessage = "Missing: Universal C Runtime (KB2999226)",
                LongMessage = app + " needs the Universal C Runtime, which this Windows does not "
                            + "have yet.\n\n"
                            + "Install the latest Windows updates (or KB2999226), restart, then run "
                            + "this setup again." };

        return Pass;
    }

    /// <summary>True on a client edition (Windows 7/8/10/11). False on any server.</summary>
    public static bool IsClientEdition()
    {
        try
        {
            // The 64-bit view avoids registry redirection when setup runs as a 32-bit process.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions");
            // "WinNT" marks a workstation. Server product types and any read failure give false,
            // so servers and unknown systems fall back to MinOsVersion.
            return (k?.GetValue("ProductType") as string ?? "").Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether the Universal C Runtime is installed. The desktop runtime imports its forwarders from
    /// <c>ucrtbase.dll</c>, which only exists with KB2999226 (or a current Windows Update) — so a
    /// missing DLL means the launch would die with a loader error before any of our code runs.
    /// </summary>
    public static bool UcrtPresent()
    {
        try { return File.Exists(Path.Combine(Environment.SystemDirectory, "ucrtbase.dll")); }
        catch { return true; /* cannot tell; do not block on a guess */ }
    }

    /// <summary>
    /// From <c>InstallationType</c>: Client / Server / "Server Core" / "Nano Server". Returns ""
    /// when unreadable, which the caller treats as "allow".
    /// </summary>
    public static string ReadInstallationType()
    {
        try
        {
            // With the 64-bit view, a 32-bit process reads this key rather than its redirected
            // WOW6432Node copy.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return k?.GetValue("InstallationType") as string ?? "";
        }
        catch { return ""; }
    }
}
