using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Velocity.Licensing.Security;
using Velocity.Services;

namespace Velocity.Licensing;

/// <summary>
/// "Now" for the licence checks: the system clock, but never earlier than the latest moment this
/// machine has trusted - the licence server's time, the issue time of a verified assertion, or a
/// system time already seen. The floor is kept in license.clock under the data root (DPAPI, local
/// machine), so a clock set back between runs is noticed too. A server sync replaces the floor,
/// which also heals a floor pushed ahead by a clock that once ran fast.
/// </summary>
public static class TrustedClock
{
    private static readonly object Gate = new();
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Velocity.License.Clock.v1");
    /// <summary>A system clock this far behind the floor counts as set back; less is drift.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromMinutes(5);
    /// <summary>A floor raised by the system clock is written once it has moved this far.</summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(10);
    private static DateTime? _floor;
    private static DateTime _saved;

    private static string ClockPath => Path.Combine(VelocityPaths.Root, "license.clock");

    public static DateTime UtcNow
    {
        get
        {
            var sys = DateTime.UtcNow;
            lock (Gate)
            {
                var floor = Floor();
                if (sys <= floor) return floor;
                Raise(sys, force: false);
                return sys;
            }
        }
    }

    /// <summary>True while the system clock is behind the trusted floor.</summary>
    public static bool RollbackDetected
    {
        get
        {
            var sys = DateTime.UtcNow;
            lock (Gate) return sys + Slack < Floor();
        }
    }

    /// <summary>
    /// Takes the server's time (its HTTP Date header) and the issue time of the assertion it just
    /// signed; the later of the two becomes the floor.
    /// </summary>
    public static void SyncFromServer(DateTime serverUtc, DateTime assertionIssuedUtc)
    {
        var s = LicenseVerifier.AsUtc(serverUtc);
        var i = LicenseVerifier.AsUtc(assertionIssuedUtc);
        lock (Gate) Raise(s > i ? s : i, force: true);
    }

    private static DateTime Floor()
    {
        if (_floor is { } f) return f;
        _floor = _saved = Read();
        return _floor.Value;
    }

    private static void Raise(DateTime t, bool force)
    {
        _floor = t;
        if (!force && t - _saved < SaveEvery) return;
        _saved = t;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ClockPath)!);
            var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(t.ToString("O", CultureInfo.InvariantCulture)),
                Entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(ClockPath + ".tmp", blob);
            File.Move(ClockPath + ".tmp", ClockPath, overwrite: true);
        }
        catch
        {
            /* the floor still holds for this process */
        }
    }

    private static DateTime Read()
    {
        try
        {
            if (!File.Exists(ClockPath)) return DateTime.MinValue;
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(ClockPath), Entropy, DataProtectionScope.LocalMachine);
            return DateTime.TryParse(Encoding.UTF8.GetString(raw), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
