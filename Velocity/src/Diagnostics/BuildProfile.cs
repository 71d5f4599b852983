using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Velocity.Diagnostics;

/// <summary>
/// What this binary refuses to run on, chosen at build time.
///
/// The standard build requires Windows 10 version 1607 / Server 2016 on every edition. The
/// legacy 2012 build lowers only the server floor to Windows Server 2012; client editions
/// keep the standard floor.
/// </summary>
public static class BuildProfile
{
    public const string StandardName   = "Standard";
    public const string Legacy2012Name = "Legacy2012";

    public const string StableChannel   = "stable";
    public const string Legacy2012Channel = "legacy-2012";

    /// <summary>
    /// This compile is the Standard line. Describe logs Name as "profile=".
    /// </summary>
    public const string Name   = StandardName;
    public const string Channel = StableChannel;

    /// <summary>
    /// Display/log marker for the installed-file set. Empty == Standard.
    /// </summary>
    public const string DisplaySuffix = "";

    /// <summary>Minimum editions/builds for this compile.</summary>
    public static Version ServerMinimumOs
        => IsLegacy2012 ? Legacy2012ServerMinimumOs : StandardMinimumOs;

    /// <summary>
    /// The client floor is the standard one in every build; only the server floor moves with
    /// IsLegacy2012.
    /// </summary>
    public static Version ClientMinimumOs => StandardMinimumOs;

    /// <summary>Windows 10 version 1607 / Server 2016.</summary>
    public static readonly Version StandardMinimumOs = new(10, 0, 14393);

    /// <summary>Server 2012 / 2012 R2.</summary>
    public static readonly Version Legacy2012ServerMinimumOs = new(6, 2, 9200);

    /// <summary>
    /// While false, ServerMinimumOs and ClientMinimumOs both equal StandardMinimumOs (10.0.14393).
    /// </summary>
    public static readonly bool IsLegacy2012 = false;
}

/// <summary>
/// <c>build-profile.json</c>, shipped inside the payload, recording which build line and OS
/// floors the payload belongs to. Absent means the standard line.
/// </summary>
public sealed class PayloadProfile
{
    public const string FileName = "build-profile.json";

    /// <summary>
    /// A file that omits "schema" reads as 1.
    /// </summary>
    public int Schema { get; set; } = 1;

    /// <summary>"Standard" or "Legacy2012", exactly the <see cref="BuildProfile.Name"/> vocabulary.</summary>
    public string Profile { get; set; } = BuildProfile.StandardName;

    /// <summary>"stable" or "legacy-2012".</summary>
    public string Channel { get; set; } = BuildProfile.StableChannel;

    /// <summary>
    /// The JSON key is "version". Case-insensitive options also accept "Version".
    /// </summary>
    [JsonPropertyName("version")]
    public string? BuildVersion { get; set; }

    /// <summary>
    /// Defaults to "10.0.14393". An unparsable value falls back through ParseOr rather than failing
    /// Read.
    /// </summary>
    public string ServerMinOs { get; set; } = BuildProfile.StandardMinimumOs.ToString();
    public string ClientMinOs { get; set; } = BuildProfile.StandardMinimumOs.ToString();

    /// <summary>
    /// The desktop runtime version this payload was built and tested against, e.g. "8.0".
    /// </summary>
    public string DesktopRuntime { get; set; } = "8.0";

    /// <summary>The tested runtime MAJOR; 8 when missing or not a positive number.</summary>
    public int DesktopRuntimeMajor
    {
        get
        {
            // "8.0" or "8" — accept both.
            string v = (DesktopRuntime ?? "").Trim();
            // dot > 0 leaves a leading-dot string whole. So "10.0" gives 10, "8" gives 8, and
            // ".5", "0" or "" all give 8.
            int dot = v.IndexOf('.');
            if (dot > 0) v = v.Substring(0, dot);
            return int.TryParse(v, out int m) && m > 0 ? m : 8;
        }
    }

    /// <summary>
    /// Only Read sets this, and only when the file is absent. System.Text.Json does not use the
    /// private setter, so a deserialized profile keeps false.
    /// </summary>
    public bool Implied { get; private set; }

    /// <summary>
    /// A missing file yields the standard defaults with <see cref="Implied"/> set. A file that is
    /// present but misses fields gets the defaults for those fields.
    /// </summary>
    public static PayloadProfile Read(string payloadDir)
    {
        string path = Path.Combine(payloadDir, FileName);
        // A missing file is not an error; it means the standard line.
        if (!File.Exists(path)) return new PayloadProfile { Implied = true };

        // Malformed JSON throws JsonException here. Only a JSON null literal reaches the null
        // check.
        PayloadProfile? p = JsonSerializer.Deserialize<PayloadProfile>(File.ReadAllText(path), Opts);
        if (p is null) throw new InvalidDataException("build-profile.json is empty.");
        // An explicit "profile": null or "" overrides the initializer default, hence this check.
        if (string.IsNullOrWhiteSpace(p.Profile)) throw new InvalidDataException("build-profile.json has no profile.");
        return p;
    }

    /// <summary>
    /// For example, "6.2.9200" parses, while "" or "abc" falls back to 10.0.14393.
    /// </summary>
    public Version ServerMinimum => ParseOr(ServerMinOs, BuildProfile.StandardMinimumOs);
    public Version ClientMinimum => ParseOr(ClientMinOs, BuildProfile.StandardMinimumOs);

    private static Version ParseOr(string s, Version fallback)
        => Version.TryParse(s, out Version? v) ? v : fallback;

    /// <summary>
    /// Lets "profile", "Profile" and "PROFILE" all bind to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// Records what environment Velocity is starting on, and refuses to start on platforms it cannot run on.
///
/// The OS build, edition, and architecture are logged so that later defects can be read
/// against the machine they happened on.
/// </summary>
public static class EnvironmentProbe
{
    /// <summary>
    /// Minimum for THIS build, from <see cref="BuildProfile"/>, so there is only one constant.
    /// </summary>
    public static Version MinimumOsVersion => BuildProfile.ServerMinimumOs;

    /// <summary>Human phrase for LICENCE text and the pre-runtime MessageBox.</summary>
    public static string MinimumOsDisplay
        => BuildProfile.IsLegacy2012
            ? "Windows Server 2012 / 2012 R2, Windows 10 version 1607 or later, or Windows Server 2016 or later"
            : "Windows 10 version 1607 or later, or Windows Server 2016 or later";

    /// <summary>The running OS build. Never throws — probe failure must not block startup.</summary>
    public static Version OsVersion
    {
        get { try { return Environment.OSVersion.Version; } catch { return new Version(0, 0); } }
    }

    public static string InstallationType => ReadCurrentVersion("InstallationType");
    public static string ProductName => ReadCurrentVersion("ProductName");

    /// <summary>"23H2", "22H2", ... (DisplayVersion is empty on many Server builds; ReleaseId is the fallback).</summary>
    public static string DisplayVersion
    {
        get
        {
            string d = ReadCurrentVersion("DisplayVersion");
            // An empty or whitespace DisplayVersion falls through to ReleaseId; if both are
            // missing, the result is "".
            return !string.IsNullOrWhiteSpace(d) ? d : ReadCurrentVersion("ReleaseId");
        }
    }

    /// <summary>
    /// True on a client SKU (ProductType WinNT); server editions declare ServerNT.
    /// </summary>
    public static bool IsClientEdition
    {
        get
        {
            // A missing key, a missing value or a non-string value reads as "" and so as
            // not-client. A registry failure also returns false, which means the server floor
            // applies.
            try
            {
                using RegistryKey hv = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? opts = hv.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions");
                return (opts?.GetValue("ProductType") as string ?? "")
                    .Equals("WinNT", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Server Core / Nano (no desktop shell).
    /// </summary>
    public static bool IsServerCore
    {
        // Exact, case-insensitive match; an empty InstallationType counts as not Server Core.
        get => InstallationType.Equals("Server Core", StringComparison.OrdinalIgnoreCase)
            || InstallationType.Equals("Nano Server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>OS bitness as Windows reports it.</summary>
    public static Architecture OsArchitecture
    {
        // Falls back to X64 if the runtime cannot report the architecture.
        get { try { return RuntimeInformation.OSArchitecture; } catch { return Architecture.X64; } }
    }

    /// <summary>
    /// Hardware platform as reported by SMBIOS (HARDWARE\DESCRIPTION\System\BIOS), with known VM signatures
    /// collapsed to a short name. Diagnostics only.
    /// </summary>
    public static string PlatformHint
    {
        get
        {
            try
            {
                using RegistryKey hv = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? bios = hv.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                // Returns "" when the key is missing or both values are blank.
                if (bios is null) return "";
                string mfr = bios.GetValue("SystemManufacturer") as string ?? "";
                string model = bios.GetValue("SystemProductName") as string ?? "";
                string raw = (mfr + " " + model).Trim();
                if (raw.Length == 0) return "";
                // Checks run in order and the first match wins, so a string containing both
                // "vmware" and "xen" reports VMware. Unmatched text is capped at 64 characters.
                string m = raw.ToLowerInvariant();
                if (m.Contains("virtual machine") || m.Contains("hyper-v")) return "Hyper-V";
                if (m.Contains("vmware"))     return "VMware";
                if (m.Contains("virtualbox")) return "VirtualBox";
                if (m.Contains("kvm") || m.Contains("qemu")) return "KVM/QEMU";
                if (m.Contains("xen"))        return "Xen";
                if (m.Contains("amazon") || m.Contains("ec2")) return "AWS";
                if (m.Contains("google"))     return "GCE";
                return raw.Length > 64 ? raw.Substring(0, 64) : raw;
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// A single readable line for the launcher log, e.g.
    /// "os=10.0.20348 (21H2) "Windows Server 2022 Datacenter" type=Server osarch=X64 ...".
    /// </summary>
    public static string Describe()
    {
        var sb = new System.Text.StringBuilder(160);
        // If a step throws, the text appended so far is still returned.
        try
        {
            sb.Append("os=").Append(OsVersion);
            string dv = DisplayVersion;   if (dv.Length > 0) sb.Append(" (").Append(dv).Append(')');
            string pn = ProductName;      if (pn.Length > 0) sb.Append(" \"").Append(pn).Append('"');
            string it = InstallationType; sb.Append(" type=").Append(it.Length > 0 ? it : "?");
            sb.Append(" osarch=").Append(OsArchitecture);
            sb.Append(" procarch=").Append(RuntimeInformation.ProcessArchitecture);
            string ph = PlatformHint;     if (ph.Length > 0) sb.Append(" platform=").Append(ph);
            sb.Append(" clr=").Append(RuntimeInformation.FrameworkDescription);
            sb.Append(" profile=").Append(BuildProfile.Name);
        }
        catch { /* never let diagnostics throw */ }
        return sb.ToString();
    }

    /// <summary>
    /// Why this machine cannot run Velocity — below the OS floor, or an edition without a
    /// desktop shell — or null. Never throws.
    /// </summary>
    public static string? CheckPlatformFloor()
    {
        try
        {
            Version os = OsVersion;
            // The edition picks which floor applies; a failed edition probe counts as server.
            Version floor = IsClientEdition ? BuildProfile.ClientMinimumOs : BuildProfile.ServerMinimumOs;
            if (os < floor)
            {
                // Legacy build only. This covers a client edition at or above the 2012 server
                // floor but below the client floor, for example 6.3.9600.
                string legacyNote = BuildProfile.IsLegacy2012 && os >= BuildProfile.ServerMinimumOs
                    ? "Windows 8 and 8.1 are not supported; this build runs on the SERVER editions of that generation (Windows Server 2012 / 2012 R2).\n\n"
                    : "";
                return "Velocity cannot run on this version of Windows.\n\n"
                     + $"Required: {MinimumOsDisplay} (64-bit).\n"
                     + $"Detected: Windows build {os}.\n\n"
                     + legacyNote
                     + "This requirement comes from the .NET 8 runtime Velocity is built on.";
            }
            // Checked only after the version floor passes, so an old Server Core reports the
            // version reason.
            if (IsServerCore)
                return "Velocity cannot run on " + InstallationType + ".\n\n"
                     + "This edition has no desktop shell, and Microsoft does not ship the .NET Desktop Runtime for it.\n\n"
                     + "Install Velocity on a Server with Desktop Experience.";
            return null;
        }
        catch { return null; }  // never let the probe itself stop startup
    }

    /// <summary>
    /// Compare this OS against a payload profile's floors, null if satisfied. A null minimum
    /// counts as satisfied. Never throws.
    /// </summary>
    public static string? CheckOsAgainst(Version? serverMinimum, Version? clientMinimum)
    {
        try
        {
            Version os = OsVersion;
            bool client = IsClientEdition;
            // A null floor passes, because Version comparison treats null as lower than any
            // version. For example, client 10.0.17763 against 10.0.19041 produces the message.
            Version? floor = client ? clientMinimum : serverMinimum;
            if (os >= floor) return null;
            return $"requires Windows build {floor} or later on a {(client ? "client" : "server")} edition; this machine is {os}";
        }
        catch { return null; }
    }

    /// <summary>
    /// Is a .NET Desktop Runtime of exactly this MAJOR present on this machine — either the one
    /// this process is running on, or one installed under DOTNET_ROOT or Program Files\dotnet.
    /// </summary>
    public static bool IsDesktopRuntimeInstalled(int major)
    {
        // Any failure while probing returns true, so the check never refuses on its own error.
        try
        {
            // A matching major in the running runtime answers at once, with no disk scan.
            if (Environment.Version.Major == major) return true;
            var roots = new System.Collections.Generic.List<string>();
            string? envRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
            if (!string.IsNullOrWhiteSpace(envRoot)) roots.Add(envRoot);
            // DOTNET_ROOT is searched first. For a 32-bit process, ProgramFiles resolves to the
            // x86 folder.
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));
            // The trailing dot makes major 8 match "8.0.11" but not "80.0.0".
            string want = major + ".";
            foreach (string root in roots)
            {
                string fx = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
                if (!Directory.Exists(fx)) continue;
                foreach (string d in Directory.GetDirectories(fx))
                    if (Path.GetFileName(d).StartsWith(want, StringComparison.Ordinal)) return true;
            }
            return false;
        }
        catch { return true; }  // never let the probe itself be what stops startup
    }

    private static string ReadCurrentVersion(string valueName)
    {
        try
        {
            using RegistryKey hv = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? k = hv.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or a non-string value reads as "".
            return k?.GetValue(valueName) as string ?? "";
        }
        catch { return ""; }
    }
}
