using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Velocity.Services;

namespace Velocity.Licensing;

/// <summary>
/// Records when a signed response from the licence server was last accepted on this machine.
/// The offline grace window is measured from this moment. The stamp is protected with DPAPI
/// for the local machine; when it is missing or unreadable, no last confirmation is reported.
/// </summary>
public static class LicenseHeartbeat
{
    private static string StampPath => Path.Combine(VelocityPaths.Root, "license.stamp");

    /// <summary>
    /// Must stay byte-for-byte the same. Otherwise existing stamps fail to unprotect and read as
    /// "never confirmed".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Velocity.License.Heartbeat.v1");

    /// <summary>
    /// Record that the licence server answered us. Called only from a success path.
    /// </summary>
    public static void MarkServerOk(DateTime? serverUtc = null)
    {
        try
        {
            // Prefer the server's clock (the HTTP Date header) over this machine's; without one,
            // fall back to the trusted clock.
            var now = serverUtc is { } s
                ? (s.Kind == DateTimeKind.Local ? s.ToUniversalTime() : DateTime.SpecifyKind(s, DateTimeKind.Utc))
                : TrustedClock.UtcNow;

            Directory.CreateDirectory(Path.GetDirectoryName(StampPath)!);
            // Machine-scope DPAPI ties the stamp to this machine: a copy taken to another machine
            // fails to unprotect.
            var protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(now.ToString("O", CultureInfo.InvariantCulture)),
                Entropy,
                DataProtectionScope.LocalMachine);
            // Written to a temp file and then moved over the old stamp, so a reader never sees a
            // half-written one.
            var temp = StampPath + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            File.Move(temp, StampPath, overwrite: true);
        }
        catch
        {
            /* if the stamp cannot be written the previous one simply stays */
        }
    }

    /// <summary>Last time the licence server was successfully reached, or null if never.</summary>
    public static DateTime? LastServerOkUtc()
    {
        try
        {
            if (!File.Exists(StampPath))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(StampPath);
            var raw = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine);

            // The "O" format with RoundtripKind keeps the UTC marker. Anything unparseable gives
            // null, the same as no stamp.
            return DateTime.TryParse(Encoding.UTF8.GetString(raw),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToUniversalTime()
                : null;
        }
        catch
        {
            return null;
        }
    }
}
