using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Velocity.Licensing
{
    /// <summary>
    /// Machine identity hashes of this workstation: the legacy v1 hash from CPU +
    /// baseboard WMI identifiers and the v2 hash from the per-install identity.
    /// The server compares the presented hash against the one registered for a
    /// license to enforce single-machine licensing.
    /// </summary>
    public static class MachineFingerprint
    {
        private static readonly object Gate = new();

        // V2 is the default identity family.
        private const bool UseV2Identity = true;
        /// <summary>
        /// These caches are never reset for the life of the process.
        /// </summary>
        private static string? _v1;
        private static string? _v2;
        private static string? _ip;

        /// <summary>Short machine name (Environment.MachineName), for user-visible
        /// machine labels. Not part of the hash input.</summary>
        public static string MachineName
        {
            get
            {
                try
                {
                    return Environment.MachineName;
                }
                catch
                {
                    return "unknown";
                }
            }
        }

        /// <summary>First IPv4 address of the host (diagnostic — display
        /// only, NOT part of the hash input). Cached; failures fall back to 127.0.0.1.</summary>
        public static string MachineIP
        {
            get
            {
                lock (Gate)
                {
                    // The fallback is cached too, so a failed lookup is not retried until restart.
                    if (_ip != null) return _ip;
                    string ip = "127.0.0.1";
                    try
                    {
                        // The first IPv4 in resolver order, which is not necessarily the active
                        // interface.
                        foreach (var addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                        {
                            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                ip = addr.ToString();
                                break;
                            }
                        }
                    }
                    catch { /* fall through with default */ }

                    _ip = ip;
                    return _ip;
                }
            }
        }

        /// <summary>The machine identity this box currently presents — the hash
        /// the server compares against a key bound to this workstation.
        /// Canonical form is 64-char UPPERCASE SHA-256 hex.</summary>
        public static string GetMachineHash()
        {
            // The v1 hash is never presented; it is only accepted when matching an assertion.
            return V2Hash;         // V2 is the default identity family
        }

        /// <summary>
        /// The v1 identity hash from Win32_Processor.ProcessorId +
        /// Win32_BaseBoard.SerialNumber. Cached after the first probe.
        /// </summary>
        public static string V1Hash
        {
            get
            {
                lock (Gate)
                {
                    if (_v1 != null) return _v1;
                    // The two IDs are joined with no separator. On WMI trouble the marker strings
                    // are hashed and cached instead, so one failed probe fixes the v1 hash for the
                    // process.
                    _v1 = Sha256Hex(GetHardwareId("Win32_Processor", "ProcessorId")
                                  + GetHardwareId("Win32_BaseBoard", "SerialNumber"));

                    return _v1;
                }
            }
        }

        /// <summary>
        /// The v2 identity: sha256("v2|" + Product + "|" + InstallIdentity.Value).
        /// No WMI probe. Cached like V1Hash.
        /// </summary>
        public static string V2Hash
        {
            get
            {
                lock (Gate)
                {
                    if (_v2 != null) return _v2;
                    // If InstallIdentity.Value throws, _v2 stays null and the next read retries.
                    // The exception reaches the caller, which is why the callers here wrap this
                    // read.
                    _v2 = ComputeV2Hash(InstallIdentity.Value);

                    return _v2;
                }
            }
        }

        /// <summary>Pure v2 composition — unit-testable without a registry:
        /// uppercase 64-char hex.</summary>
        public static string ComputeV2Hash(string installId)
            => Sha256Hex("v2|" + AppSettings.ProductCode + "|" + installId);

        /// <summary>True when a signed assertion's machine hash binds THIS workstation,
        /// matching v1 OR v2 (case-insensitive).</summary>
        public static bool MatchesCurrentMachine(string assertionHash)
        {
            if (string.IsNullOrWhiteSpace(assertionHash)) return false;
            // Trimmed and compared case-insensitively, so a lower-case hex hash from the server
            // still matches.
            var h = assertionHash.Trim();
            // Checked first, so the WMI probe runs on first use even when the v2 hash would match.
            if (string.Equals(h, V1Hash, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                return string.Equals(h, V2Hash, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when today's v2 hash was minted this run because no durable
        /// install identity could be established — a reinstall would then mint a
        /// different id and therefore a different hash.
        /// </summary>
        public static bool HasNoDurableIdentity()
        {
            try
            {
                return InstallIdentity.WasMintedThisRun;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every corroborator this machine knows about, for the v2 activation
        /// body's machineIdentity block, with the v2 hash when it can be resolved.
        /// </summary>
        public static CorroboratorSet Corroborators()
        {
            string? v2 = null;
            try
            {
                v2 = V2Hash;
            }
            catch
            {
                // missing install identity must not sink corroborator assembly
            }

            var set = MachineCorroborators.Current;
            // This mutates the single cached instance that every caller shares.
            set.V2Hash = v2;

            return set;
        }

        private static string Sha256Hex(string material)
        {
            using var sha = SHA256.Create();
            byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
            // A 32-byte digest gives 64 upper-case hex characters.
            var sb = new StringBuilder(64);
            foreach (byte b in digest)
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        private static string GetHardwareId(string wmiClass, string wmiProperty)
        {
            try
            {
                using var searcher =
                    new ManagementObjectSearcher($"SELECT {wmiProperty} FROM {wmiClass}");
                // Only the first instance is used; on a multi-socket machine only the first
                // processor's ID is read.
                foreach (var item in searcher.Get())
                    return item[wmiProperty]?.ToString() ?? "Unknown";
            }
            catch
            {
                // The markers differ by cause: "Error" for an exception, "NA" for no instances,
                // "Unknown" for a null property.
                return "Error";
            }

            return "NA";
        }
    }
}
