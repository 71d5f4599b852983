using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Velocity.Services.Health
{
    /// <summary>
    /// What the automatic check found last time, kept in the settings table.
    /// </summary>
    public static class SystemCheckStore
    {
        public const string ReportKey = "health.last_report";
        /// <summary>The problem signature we last wrote to the run log, and when, so a recurring issue is logged once a day instead of every 6h.</summary>
        public const string LoggedSigKey = "health.logged_signature";
        public const string LoggedAtKey = "health.logged_at";
        public const string SeenVersionKey = "health.seen_version";
        public const string SeenAtKey = "health.seen_at";

        /// <summary>Persist the latest report and log ONLY when it changes (a new problem, or healthy again) or every 24 hours.</summary>
        public static void SaveAndLog(SystemCheckReport report, string dbPath = null)
        {
            string db = dbPath ?? VelocityPaths.WorkspaceDb;

            // The report is saved in its own try, so a failure here never stops the log step
            // below, and a logging failure never loses the saved report.
            try { SettingsStore.Set(db, ReportKey, JsonSerializer.Serialize(report, Json)); }
            catch { }

            try
            {
                string sig = report.ProblemSignature();
                string lastSig = SettingsStore.Get(db, LoggedSigKey, "") ?? "";
                // A missing or unreadable timestamp leaves lastLogged at DateTime.MinValue, so the
                // 24-hour test passes and the report is logged.
                DateTime.TryParse(SettingsStore.Get(db, LoggedAtKey, "") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastLogged);
                if (!ShouldLog(sig, lastSig, lastLogged, DateTime.UtcNow)) return;

                var log = new SqliteRunLog(db);
                log.Write("info", "health", $"System check ({report.Host}, {(report.Full ? "full" : "quick")}): {report.Count(CheckStatus.Ok)} ok, {report.Count(CheckStatus.Warn)} warning(s), {report.Count(CheckStatus.Fail)} problem(s).");
                foreach (CheckResult i in report.Items.Where(i => i.Status is CheckStatus.Warn or CheckStatus.Fail))
                    log.Write(i.Status == CheckStatus.Fail ? "error" : "warn", "health", $"{i.Group} - {i.Title}: {i.Detail}" + (string.IsNullOrWhiteSpace(i.Fix) ? "" : " Fix: " + i.Fix));

                // The signature and time are stored only after every line is written. If a write
                // throws, nothing is stamped and the next call tries to log again.
                SettingsStore.Set(db, LoggedSigKey, sig);
                SettingsStore.Set(db, LoggedAtKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>Log when the problem set changed, or after 24h even if it has not (so it stays visible).</summary>
        public static bool ShouldLog(string signature, string lastSignature, DateTime lastLoggedUtc, DateTime nowUtc)
        {
            // The comparison is ordinal, so any change to the signature, including a return to
            // healthy, is logged at once.
            if (!string.Equals(signature, lastSignature, StringComparison.Ordinal)) return true;
            // For example, logged at 09:00 and now 08:59 the next day is 23.98 hours, so nothing
            // is logged. At 09:00 it logs. A clock set back gives a negative span and no log until
            // 24 hours have passed.
            return (nowUtc - lastLoggedUtc).TotalHours >= 24;
        }

        public static SystemCheckReport LoadLast(string dbPath = null)
        {
            try
            {
                string json = SettingsStore.Get(dbPath ?? VelocityPaths.WorkspaceDb, ReportKey, "");
                // Returns null both when nothing was saved and when the stored JSON cannot be
                // read.
                return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SystemCheckReport>(json, Json);
            }
            catch { return null; }
        }

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    }

    /// <summary>
    /// Runs the quick check in the background when not running interactively, first after
    /// <see cref="FirstDelay"/> and then at most once every <see cref="Interval"/>.
    /// </summary>
    public static class SystemCheckScheduler
    {
        public static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

        /// <summary>
        /// This is taken when the type is initialised, not when the process starts, and FirstDelay
        /// is counted from it.
        /// </summary>
        private static readonly DateTime Started = DateTime.UtcNow;
        private static DateTime _lastRunUtc = DateTime.MinValue;
        private static int _running;

        /// <summary>Called from a quiet background poll; runs the check at most once every 6 hours.</summary>
        public static void MaybeRunInBackground(string dbPath = null)
        {
            try
            {
                if (Environment.UserInteractive) return;
                DateTime now = DateTime.UtcNow;
                if (!IsDue(now, Started, _lastRunUtc)) return;
                // IsDue and this flag are not one atomic step. The flag alone keeps two checks
                // from overlapping.
                if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;              // one at a time

                // Stamped before the run starts, so a check that throws still waits a full
                // Interval and is not retried on every poll.
                _lastRunUtc = now;

                _ = Task.Run(() =>
                {
                    try
                    {
                        SystemCheckReport report = SystemChecker.Run(false, CancellationToken.None);
                        SystemCheckStore.SaveAndLog(report, dbPath);
                    }
                    catch { /* a check must never crash the app */ }
                    finally { Interlocked.Exchange(ref _running, 0); }
                });
            }
            catch { }
        }

        /// <summary>
        /// For example, started at 10:00 means the first run is no earlier than 10:02. A run at
        /// 10:02 means the next is no earlier than 16:02.
        /// </summary>
        public static bool IsDue(DateTime nowUtc, DateTime startedUtc, DateTime lastRunUtc)
            => nowUtc - startedUtc >= FirstDelay && (lastRunUtc == DateTime.MinValue || nowUtc - lastRunUtc >= Interval);
    }
}
