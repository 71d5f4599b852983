using Microsoft.Win32;
using System.IO;
using System.Net.NetworkInformation;
using Velocity.Diagnostics;

namespace Velocity.Licensing
{
    /// <summary>
    /// Raw corroborator strings for the v2 machine identity. Every source is
    /// collected defensively — any failure falls back to an empty string and the
    /// next corroborator, NEVER crashing and NEVER gating the launch. The v2 hash
    /// itself is composed in <see cref="MachineFingerprint"/>.
    /// </summary>
    public static class MachineCorroborators
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Collected once per process. A renamed machine or a changed NIC is not seen until
        /// InvalidateCache.
        /// </summary>
        private static CorroboratorSet? _cached;

        public static CorroboratorSet Current
        {
            get
            {
                // The lazy assignment runs inside the lock, so only one thread ever runs Collect
                // for a given cache generation.
                lock (Gate)
                    return _cached ??= Collect();
            }
        }

        private static CorroboratorSet Collect()
        {
            // Properties have no initializers. A source that throws before assignment leaves its
            // property null rather than "".
            var set = new CorroboratorSet();

            try { set.MachineName = Environment.MachineName; } catch { }
            try { set.SmbiosUuid = ReadSmbiosUuid(); } catch { }
            try { set.MachineGuid = ReadMachineGuid(); } catch { }
            try { set.MacAddresses = ReadPhysicalMacs(); } catch { }
            try { set.VolumeSerial = ReadSystemVolumeSerial(); } catch { }
            try { set.OsBuild = EnvironmentProbe.OsVersion.ToString(); } catch { }
            try { set.Platform = EnvironmentProbe.PlatformHint; } catch { }
            try { set.InstallationType = EnvironmentProbe.InstallationType; } catch { }
            // IdentityConflict stays false when the probe throws.
            try { set.IdentityConflict = InstallIdentity.ConflictDetected; } catch { }
            // V2Hash is deliberately NOT set here: MachineFingerprint composes it.

            return set;
        }

        /// <summary>SMBIOS UUID from the hardware configuration registry key,
        /// upper-case; empty when absent or unparsable.</summary>
        private static string ReadSmbiosUuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the native hive instead of the
                // WOW6432Node redirect.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SYSTEM\HardwareConfig\Current");
                var raw = key?.GetValue("SystemBiosUuid") as string;
                // Parsing and reformatting make braced or lower-case input compare equal. Both
                // become 36 upper-case characters with hyphens.
                if (Guid.TryParse(raw, out var g))
                    return g.ToString("D").ToUpperInvariant();
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Per-install Windows MachineGuid — the install-noise corroborator.</summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var raw = key?.GetValue("MachineGuid") as string;
                if (Guid.TryParse(raw, out var g))
                    return g.ToString("D").ToUpperInvariant();
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Up to 8 adapter MACs, sorted. Skips loopback/tunnel and MACs
        /// shorter than 12 hex chars. Sorted so NIC enumeration order cannot
        /// perturb the result.</summary>
        private static string ReadPhysicalMacs()
        {
            try
            {
                // Adapters without an address yield "" and are dropped by the length filter.
                // Sorting before Take(8) picks the eight lowest MACs, so adding an adapter whose
                // MAC sorts lower changes the result.
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => n.GetPhysicalAddress()?.ToString() ?? "")
                    .Where(m => m.Length >= 12)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                    .Take(8)
                    .ToArray();
                return string.Join(",", macs);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Format and total size of the system drive. Best-effort and
        /// deliberately the weakest corroborator.</summary>
        private static string ReadSystemVolumeSerial()
        {
            try
            {
                // The root comes out like "C:\".
                var root = Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(root))
                    return "";

                var drive = new DriveInfo(root);
                // A drive that is not ready yields "", the same as a failure.
                if (!drive.IsReady)
                    return "";

                // DriveInfo exposes no serial in core .NET; format + total size is a
                // stable, machine-local corroborator that costs no Kernel32 import.
                return drive.DriveFormat + ":" + drive.TotalSize.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Drops the cached set so the next <see cref="Current"/> read
        /// re-collects.</summary>
        internal static void InvalidateCache()
        {
            // This also discards the V2Hash that MachineFingerprint.Corroborators wrote onto the
            // shared set.
            lock (Gate)
            {
                _cached = null;
            }
        }
    }

    /// <summary>Raw corroborators the v2 <c>machineIdentity</c> block carries.</summary>
    public sealed class CorroboratorSet
    {
        /// <summary>
        /// These are declared non-nullable but can be null when a source failed during collection.
        /// </summary>
        public string MachineName { get; set; }
        public string SmbiosUuid { get; set; }
        public string MachineGuid { get; set; }
        public string MacAddresses { get; set; }
        public string VolumeSerial { get; set; }
        public string OsBuild { get; set; }

        /// <summary><c>EnvironmentProbe.PlatformHint</c>.</summary>
        public string Platform { get; set; }
        public string InstallationType { get; set; }
        public bool IdentityConflict { get; set; }
        /// <summary>
        /// Set only by MachineFingerprint.Corroborators; it stays null when the v2 hash cannot be
        /// resolved.
        /// </summary>
        public string V2Hash { get; set; }
    }
}
