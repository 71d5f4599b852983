using Velocity.Licensing.Models;
using Velocity.Licensing.Security;

namespace Velocity.Licensing.Services;

/// <summary>
/// The licence rules over a cached (verified) licence. "Now" is the trusted clock, and never
/// earlier than the assertion's issue time or the server's last confirmation: both are the
/// server's own times, so a system clock set back behind them changes nothing.
/// </summary>
public static class LicenseRules
{
    public static LicenseStatus Evaluate(LicenseCache.CachedLicense? cached)
    {
        var a = cached?.Assertion;
        if (a is null) return LicenseStatus.RequiresActivation;

        if (Is(a.Status, "revoked") || Is(a.Status, "suspended")
            || !MachineFingerprint.MatchesCurrentMachine(a.MachineHash ?? ""))
            return LicenseStatus.Blocked;

        // A licence for another product is no licence for this one.
        if (!Is(a.ProductCode, AppSettings.ProductCode))
            return LicenseStatus.RequiresActivation;

        var trial = Is(a.LicenseType, "TRIAL");
        var expired = Is(a.Status, "expired")
                      || (a.ExpiryUtc is { } e && LicenseVerifier.AsUtc(e) <= Now(cached!, null));
        if (expired) return trial ? LicenseStatus.TrialExpired : LicenseStatus.Expired;
        if (!Is(a.Status, "active")) return LicenseStatus.RequiresActivation;
        return trial ? LicenseStatus.TrialValid : LicenseStatus.Valid;
    }

    /// <summary>
    /// True while the last server confirmation is recent enough. Never confirmed → false.
    /// </summary>
    public static bool WithinOfflineGrace(LicenseCache.CachedLicense? cached, DateTime? lastServerOkUtc)
    {
        if (cached?.Assertion is null || lastServerOkUtc is not { } last) return false;
        return Now(cached, last) - LicenseVerifier.AsUtc(last) <= OfflineToleranceFor(cached, null);
    }

    /// <summary>
    /// How long the licence keeps working without the server: trials in hours, paid licences in
    /// days. With no policy given, the cached licence's own (or the fallback) applies.
    /// </summary>
    public static TimeSpan OfflineToleranceFor(LicenseCache.CachedLicense? cached, PolicyDto? policy)
    {
        var p = policy ?? cached?.EffectivePolicy ?? PolicyDto.Fallback();
        return Is(cached?.Assertion?.LicenseType, "TRIAL")
            ? TimeSpan.FromHours(p.TrialOfflineGraceHours)
            : TimeSpan.FromDays(p.OfflineGraceDays);
    }

    /// <summary>True while an expired licence is inside expiry + the policy's post-expiry grace days.</summary>
    public static bool WithinPostExpiryGrace(LicenseCache.CachedLicense? cached, DateTime? lastServerOkUtc)
    {
        if (cached?.Assertion?.ExpiryUtc is not { } e) return false;
        return LicenseVerifier.AsUtc(e).AddDays(cached.EffectivePolicy.PostExpiryGraceDays)
               > Now(cached, lastServerOkUtc);
    }

    /// <summary>Whole days left (rounded down, so negative once past); null with no licence or no expiry.</summary>
    public static int? DaysUntilExpiry(LicenseCache.CachedLicense? cached)
    {
        if (cached?.Assertion?.ExpiryUtc is not { } e) return null;
        return (int)Math.Floor((LicenseVerifier.AsUtc(e) - Now(cached, null)).TotalDays);
    }

    private static DateTime Now(LicenseCache.CachedLicense cached, DateTime? lastServerOkUtc)
    {
        var now = TrustedClock.UtcNow;
        var issued = LicenseVerifier.AsUtc(cached.Assertion.IssuedUtc);
        if (issued > now) now = issued;
        if (lastServerOkUtc is { } l && LicenseVerifier.AsUtc(l) > now) now = LicenseVerifier.AsUtc(l);
        return now;
    }

    private static bool Is(string? value, string expected)
        => string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
