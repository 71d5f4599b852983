using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Licensing.Services;

namespace Velocity.Licensing;

/// <summary>
/// The outcome of LicenseGate.Evaluate. OfflineLimitReached is set only when a valid licence or
/// trial is refused because it has not been confirmed recently enough.
/// </summary>
public sealed class LicenseVerdict
{
    public bool Allowed { get; init; }
    public LicenseStatus Status { get; init; }
    public string Headline { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsTrial { get; init; }
    public bool InPostExpiryGrace { get; init; }
    public bool OfflineLimitReached { get; init; }
    public bool ClockRolledBack { get; init; }
    public DateTime? ExpiryUtc { get; init; }
    public DateTime? LastServerOkUtc { get; init; }

    public override string ToString() => string.IsNullOrWhiteSpace(Detail) ? Headline : $"{Headline} - {Detail}";
}

/// <summary>
/// The single licence decision point before backups and restores. Evaluate reads only local
/// state and returns an immediate answer.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Any failure while reading local state refuses work and reports RequiresActivation.
    /// </summary>
    public static LicenseVerdict Evaluate()
    {
        LicenseCache.CachedLicense? cached = null;
        DateTime? lastOk = null;
        LicenseStatus status;
        string rollbackNote;
        try
        {
            cached = LicenseCache.Load();
            lastOk = LicenseHeartbeat.LastServerOkUtc();
            status = LicenseRules.Evaluate(cached);
        }
        catch (Exception ex)
        {
            return new LicenseVerdict
            {
                Allowed = false,
                Status = LicenseStatus.RequiresActivation,
                Headline = "Licence could not be read",
                Detail = $"Velocity could not evaluate the licence on this machine ({ex.Message}).",
            };
        }

        var asrt = cached?.Assertion;
        var isTrial = asrt is not null
                      && string.Equals(asrt.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase);
        DateTime? expiry = asrt?.ExpiryUtc is { } e ? LicenseVerifier.AsUtc(e) : null;
        bool rolledBack = SafeRollbackFlag();
        rollbackNote = rolledBack
            ? " The Windows date/time on this machine is behind the last trusted time; correct it."
            : "";
        var kindWord = isTrial ? "trial" : "licence";

        switch (status)
        {
            case LicenseStatus.Valid:
            case LicenseStatus.TrialValid:
                // A valid licence or trial is still refused once the offline grace since the last
                // server confirmation has run out.
                return LicenseRules.WithinOfflineGrace(cached, lastOk)
                    ? new LicenseVerdict
                    {
                        Allowed = true,
                        Status = status,
                        IsTrial = isTrial,
                        ExpiryUtc = expiry,
                        LastServerOkUtc = lastOk,
                        ClockRolledBack = rolledBack,
                        Headline = isTrial ? "Trial active" : "Licence active",
                    }
                    : Denied(status, isTrial, expiry, lastOk, rolledBack,
                        offline: true, "Licence not confirmed",
                        (lastOk is not null
                            ? $"The licence server has not confirmed this {kindWord} since {Fmt(lastOk.Value)}. "
                            : $"This machine holds no record of the licence server confirming this {kindWord}. ")
                        + $"The offline limit is {Human(LicenseRules.OfflineToleranceFor(cached, null))}. Connect this machine to the internet so Velocity can re-check.{rollbackNote}");

            // Always marked as a trial, whatever the cached licence type says.
            case LicenseStatus.TrialExpired:
                return Denied(status, true, expiry, lastOk, rolledBack, offline: false,
                    "Trial expired",
                    (expiry is { } tx ? $"The trial ended on {Fmt(tx)}. " : "The trial period has ended. ")
                    + "Backups and restores are stopped until a licence key is activated." + rollbackNote);

            case LicenseStatus.Blocked:
                // Matched case-sensitively. Any other status, including null, is reported as
                // belonging to a different machine.
                var why = cached?.Assertion?.Status switch
                {
                    "revoked" => "This licence has been revoked.",
                    "suspended" => "This licence has been suspended.",
                    _ => "This licence belongs to a different machine.",
                };
                return Denied(status, isTrial, expiry, lastOk, rolledBack, offline: false,
                    "Licence blocked", why + " Backups and restores are stopped. Contact CalbeTor support.");

            // Every condition must hold for grace: a paid licence past its expiry on the trusted
            // clock, status "active" or "expired", this product, and this machine.
            default:
                // An expired paid licence that belongs to this product and this machine may
                // still be inside the post-expiry grace window.
                if (cached?.Assertion is { } stale
                    && !isTrial
                    && expiry is { } staleExpiry
                    && staleExpiry < TrustedClock.UtcNow
                    && (stale.Status == "active" || stale.Status == "expired")
                    && string.Equals(stale.ProductCode, AppSettings.ProductCode,
                                     StringComparison.OrdinalIgnoreCase)
                    && MachineFingerprint.MatchesCurrentMachine(stale.MachineHash))
                {
                    if (LicenseRules.WithinPostExpiryGrace(cached, lastOk))
                    {
                        // The grace end shown is expiry plus this many days. With 14, it is two
                        // weeks after expiry.
                        var graceDays = cached.EffectivePolicy.PostExpiryGraceDays;
                        return new LicenseVerdict
                        {
                            Allowed = true,
                            Status = status,
                            IsTrial = false,
                            InPostExpiryGrace = true,
                            ExpiryUtc = expiry,
                            LastServerOkUtc = lastOk,
                            ClockRolledBack = rolledBack,
                            Headline = "Licence expired - grace period",
                            Detail = $"The licence expired on {Fmt(staleExpiry)}. "
                                + $"Backups continue until {Fmt(staleExpiry.AddDays(graceDays))}; renew before then.",
                        };
                    }
                    return Denied(status, false, expiry, lastOk, rolledBack, offline: false,
                        "Licence expired",
                        $"The licence expired on {Fmt(staleExpiry)}. Backups and restores are stopped until it is renewed." + rollbackNote);
                }
                // Null cached licence gives "No active licence"; anything else that reaches here
                // gives "needs activation".
                return Denied(status, isTrial, expiry, lastOk, rolledBack, offline: false,
                    cached is null ? "No active licence" : "Licence needs activation",
                    "Activate a licence key or start a trial to run backups and restores." + rollbackNote);
        }
    }

    /// <summary>
    /// Why this cached assertion was marked blocked: revoked, suspended, or bound to another
    /// computer, in a short or a long form.
    /// </summary>
    public static string BlockedReason(LicenseCache.CachedLicense? cached, bool longForm = false)
    {
        // Matched ignoring case. Any other status, blank included, means another computer.
        var status = "";
        try { status = cached?.Assertion?.Status ?? ""; } catch { /* defensive */ }

        if (string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase))
            return longForm ? "this license has been revoked — contact your provider" : "revoked";
        if (string.Equals(status, "suspended", StringComparison.OrdinalIgnoreCase))
            return longForm ? "this license is suspended — contact your provider" : "suspended";
        return longForm ? "this license belongs to another computer" : "registered to another computer";
    }

    /// <summary>
    /// Wait briefly for a server answer, then decide. Used before a backup on a connected
    /// machine so an expired license cannot start a job during the refresh window.
    /// </summary>
    public static async Task<LicenseVerdict> EvaluateWithServerAsync(TimeSpan timeout)
    {
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(timeout);
            // Waits for whichever ends first: the revalidation or the timeout. On a timeout the
            // revalidation keeps running, and the decision comes from the cache as it stands.
            await Task.WhenAny(LicenseValidator.RevalidateAsync(), Task.Delay(Timeout.Infinite, cts.Token))
                .ConfigureAwait(false);
        }
        catch
        {
            /* fall through to the cached decision */
        }

        return Evaluate();
    }

    private static LicenseVerdict Denied(LicenseStatus status, bool trial, DateTime? expiry,
        DateTime? last, bool rolledBack, bool offline, string headline, string detail)
        => new()
        {
            Allowed = false,
            Status = status,
            IsTrial = trial,
            ExpiryUtc = expiry,
            LastServerOkUtc = last,
            ClockRolledBack = rolledBack,
            OfflineLimitReached = offline,
            Headline = headline,
            Detail = detail,
        };

    /// <summary>
    /// If the rollback check throws, this reports no rollback.
    /// </summary>
    private static bool SafeRollbackFlag()
    {
        try
        {
            return TrustedClock.RollbackDetected;
        }
        catch
        {
            return false;
        }
    }

    private static string Fmt(DateTime utc)
    {
        // Treats the value as UTC even when its Kind is unspecified, and shows it in local time
        // with invariant month names.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("d MMM yyyy, HH:mm", Inv);
    }

    /// <summary>
    /// A span of one day or more is shown in days, otherwise in hours: 36 hours gives "1.5 day(s)"
    /// and 12 hours gives "12 hour(s)".
    /// </summary>
    private static string Human(TimeSpan t)
        => t.TotalDays >= 1 ? $"{t.TotalDays:0.#} day(s)" : $"{t.TotalHours:0.#} hour(s)";

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
}
