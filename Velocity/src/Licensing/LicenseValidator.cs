using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Licensing.Services;
using Velocity.Services;

namespace Velocity.Licensing
{
    /// <summary>
    /// Thin adapter over LicenseCache + LicenseRules.
    /// </summary>
    public class LicenseValidator
    {
        public const string KeyEmail       = "LICUserEmail";
        public const string KeyName        = "LICUserName";
        public const string KeySignature   = "LICSignature";
        public const string KeyLicenseKey  = "LICKey";
        public const string KeyMode        = "LICMode";
        public const string KeyMachineHash = "MachineHash";

        /// <summary>
        /// Re-read on every access, so each settings call uses whatever VelocityPaths.WorkspaceDb
        /// resolves to at that moment.
        /// </summary>
        private static string Db => VelocityPaths.WorkspaceDb;

        // ---------------- Startup Check ----------------

        /// <summary>
        /// Cache-only, offline-safe evaluation at startup. Honours the
        /// offline grace window via the last successful heartbeat.
        /// </summary>
        public LicenseStatus ValidateStartup()
        {
            var cached = LicenseCache.Load();
            var status = LicenseRules.Evaluate(cached);

            // Offline grace: if last server heartbeat is older than the grace
            // window, force a re-validate (returns RequiresActivation).
            if (status == LicenseStatus.TrialValid || status == LicenseStatus.Valid)
            {
                // The grace check runs only for usable statuses. Expired, Blocked and the other
                // outcomes pass through unchanged even when the heartbeat is stale.
                var lastOk = LicenseHeartbeat.LastServerOkUtc();
                if (!LicenseRules.WithinOfflineGrace(cached, lastOk))
                    return LicenseStatus.RequiresActivation;
            }

            return status;
        }

        /// <summary>
        /// Server-online re-validation via LicenseClient.HeartbeatAsync: success
        /// re-evaluates the cache; an unreachable server falls through to the
        /// cache-based ValidateStartup() so local+grace rules are always the
        /// offline backstop; server errors map to a status, never optimistically.
        /// </summary>
        public static async Task<LicenseStatus> RevalidateAsync()
        {
            // With no tokens a heartbeat cannot be sent, so this branch decides without any server
            // call other than the recovery attempt.
            if (!TokenStore.HasTokens())
            {
                // Stranded-install self-healer: retired-key installs have no server
                // tokens but a signed assertion on disk — recover once per 10 min
                // (checked before we spend a network round-trip at all).
                if (await TryRecoverRetiredKeyActivationAsync())
                    return LicenseRules.Evaluate(LicenseCache.Load());
                // A locally valid cache without tokens still yields RequiresActivation, so Valid
                // is only reported once tokens exist or recovery succeeds. Non-usable statuses
                // pass through so the caller sees the specific reason.
                var evaluated = LicenseRules.Evaluate(LicenseCache.Load());
                return evaluated == LicenseStatus.Valid
                    || evaluated == LicenseStatus.TrialValid
                    ? LicenseStatus.RequiresActivation
                    : evaluated;
            }

            var r = await new LicenseClient().HeartbeatAsync();

            // The cache is re-read from disk after the call, not reused from before it.
            if (r.Ok) return LicenseRules.Evaluate(LicenseCache.Load());

            // Transport failure: keep the last verified cache and let offline
            // grace decide.
            if (r.IsTransportFailure) return new LicenseValidator().ValidateStartup();

            // Server answered with an error — never optimistic on an unknown code.
            switch (r.ErrorCode)
            {
                case "unauthorized":
                    // The access token is no longer accepted: drop it, try the
                    // stranded-install recovery (one attempt per window) and
                    // re-evaluate; otherwise activation is required.
                    TokenStore.Clear();
                    // This shares the 10-minute window with the no-token branch, so it returns
                    // false if that branch attempted recovery moments ago.
                    if (await TryRecoverRetiredKeyActivationAsync())
                        return LicenseRules.Evaluate(LicenseCache.Load());
                    return LicenseStatus.RequiresActivation;

                case "license_revoked":
                case "license_suspended":
                case "machine_mismatch":
                    // The cache is cleared so a later offline ValidateStartup cannot keep
                    // honouring it through the grace window.
                    LicenseCache.Clear();
                    return LicenseStatus.Blocked;

                case "license_expired":
                    // Trial ends quietly (gate upgrade); paid asks for renewal.
                    var exp = LicenseCache.Load();
                    // A missing cache counts as paid and yields Expired.
                    var wasTrial = exp != null && string.Equals(
                        exp.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase);
                    LicenseCache.Clear();
                    return wasTrial ? LicenseStatus.TrialExpired : LicenseStatus.Expired;

                case "rate_limited":
                    // Server is alive, just throttling — fall back to the cache.
                    return new LicenseValidator().ValidateStartup();

                default:
                    // Unknown error: evaluate recorded facts, never optimistic.
                    return new LicenseValidator().ValidateStartup();
            }
        }

        // Self-healer anti-storm guard: a failed recovery must not be re-attempted
        // on every RevalidateAsync. One attempt per 10-min window.
        private static readonly object RecoveryLock = new();
        /// <summary>
        /// MinValue makes the first attempt of the process always pass the window check.
        /// </summary>
        private static DateTime _lastRecoveryAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Self-healer for stranded retired-key installs (a signed assertion on disk
        /// but no server tokens). Precondition: cache KeyId is the retired production
        /// key and its assertion binds the current machine. ONLY a status:active
        /// assertion is recovered; TRIAL takes the trial path, others the activate
        /// path. Never throws, never clobbers on failure.
        /// </summary>
        internal static async Task<bool> TryRecoverRetiredKeyActivationAsync()
        {
            lock (RecoveryLock)
            {
                // The stamp is taken before the attempt, not on success. A failed or throwing
                // attempt still uses up the window, and concurrent callers cannot both get past
                // the lock.
                if (DateTime.UtcNow - _lastRecoveryAttemptUtc < TimeSpan.FromMinutes(10))
                    return false;

                _lastRecoveryAttemptUtc = DateTime.UtcNow;
            }

            try
            {
                var cached = LicenseCache.Load();
                var a = cached?.Assertion;
                if (cached == null || a == null) return false;

                // Retired-key guard: ONLY the key we stopped signing with is recoverable.
                if (!string.Equals(cached.KeyId, "lic-prod-2026-01", StringComparison.Ordinal))
                    return false;

                // ProductCode is compared case-insensitively. The KeyId check above is ordinal and
                // case-sensitive.
                if (!string.Equals(a.ProductCode, AppSettings.ProductCode, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Any other status returns false without a network call.
                if (!string.Equals(a.Status, "active", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Assertion must still bind THIS machine (v1 or v2 hash).
                if (!MachineFingerprint.MatchesCurrentMachine(a.MachineHash))
                    return false;

                var client = new LicenseClient();
                LicenseApiResult r;

                if (string.Equals(a.LicenseType, "TRIAL", StringComparison.OrdinalIgnoreCase))
                {
                    // Trial has no customer key — start-trial re-registers with the
                    // same email/name/phone.
                    var email = FirstNonBlank(cached.Licensee?.Email, Get(KeyEmail));
                    // Cached licensee fields win over stored settings. Whitespace-only counts as
                    // missing, and results are trimmed.
                    var name  = FirstNonBlank(cached.Licensee?.CustomerName, Get(KeyName));
                    var phone = FirstNonBlank(cached.Licensee?.Phone, Get("LICUserPhone"));
                    // Only email is required; name and phone may go out empty.
                    if (email.Length == 0) return false;

                    r = await client.StartTrialAsync(a.MachineHash, email, name, phone);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(a.LicenseKey)) return false;
                    // The assertion's own hash is sent, which may be the v1 hash, since
                    // MatchesCurrentMachine accepted either family.
                    r = await client.ActivateAsync(a.LicenseKey, a.MachineHash, false);
                }

                // On failure nothing is written, so the existing cache and settings stay as they
                // were.
                if (!r.Ok || r.Result == null) return false;

                // No fallbacks are passed, so a blank CustomerName or Email from the server
                // overwrites the stored value with "". Phone is left untouched.
                PersistIdentity(r.Result);
                return true;
            }
            catch (Exception)
            {
                // This also covers failures in PersistIdentity. The window stamp stays set either
                // way.
                return false;     // never break the revalidate path
            }
        }

        private static string FirstNonBlank(params string[] values)
        {
            foreach (var v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }

            return "";
        }

        private static string Get(string key)
        {
            // A missing key and a failed read both come back as "", and callers cannot tell them
            // apart.
            try { return SettingsStore.Get(Db, key) ?? ""; }
            catch { return ""; }
        }

        /// <summary>Persists identity display fields to the settings store.</summary>
        public static void PersistIdentity(LicenseResult result,
                                           string fallbackName = "", string fallbackPhone = "",
                                           string fallbackEmail = "")
        {
            // Writes are not transactional. An exception partway leaves earlier keys updated and
            // later ones untouched, and it is swallowed.
            try
            {
                var lic = result?.Licensee;
                Set(KeyName,  string.IsNullOrWhiteSpace(lic?.CustomerName) ? fallbackName : lic!.CustomerName);
                Set(KeyEmail, string.IsNullOrWhiteSpace(lic?.Email)        ? fallbackEmail : lic!.Email);
                // Mode and MachineHash become "" when the assertion is absent, wiping earlier
                // values.
                Set(KeyMode,  result?.Assertion?.LicenseType ?? "");
                Set(KeyMachineHash, result?.Assertion?.MachineHash ?? "");
                // Phone is written only when a fallback is given, so an existing stored phone
                // otherwise survives.
                if (!string.IsNullOrWhiteSpace(fallbackPhone)) Set("LICUserPhone", fallbackPhone);

                // Retain-no-key: never persist a license key.
                Set(KeyLicenseKey, "");
                // This runs on every persist, blanking any signature left in the store.
                Set(KeySignature, "");
            }
            catch { }
        }

        // ---------------- Logout ----------------

        /// <summary>Deactivates this machine on the server; an unauthorized answer
        /// still clears local license state.</summary>
        public static async Task<bool> DeactivateAsync(string? reason = null)
        {
            var client = new LicenseClient();
            // Transport failures and every error except unauthorized fall to return false, leaving
            // tokens and cache intact.
            var result = await client.DeactivateAsync(reason);
            if (result.Ok)
                return true;

            // unauthorized: the server no longer accepts our access token. That must
            // never silently cancel the user's Logout intent, so local state is wiped.
            if (string.Equals(result.ErrorCode, "unauthorized", StringComparison.Ordinal))
            {
                TokenStore.Clear();
                LicenseCache.Clear();
                return true;
            }

            return false;
        }

        // ---------------- Helpers ----------------

        private static void Set(string key, string value)
            => SettingsStore.Set(Db, key, value);
    }
}
