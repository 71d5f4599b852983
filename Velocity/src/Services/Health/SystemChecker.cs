using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using Velocity.Licensing;

namespace Velocity.Services.Health
{
    /// <summary>
    /// Velocity's system check: the service, the licence, the schedules, the workspace database,
    /// staging space, the jobs' storage and Volume Shadow Copy issues. Read-only but for the storage's
    /// health (endpoint_health). The quick check leaves remote storage (network round trips) to the full check.
    /// </summary>
    public static class SystemChecker
    {
        /// <summary>Below this much free staging space a database run refuses to start (ScheduledRunner).</summary>
        private const long MinStagingBytes = 100L * 1024 * 1024;

        public static SystemCheckReport Run(bool full = false, CancellationToken ct = default, Action<CheckResult>? onItem = null)
        {
            string db = VelocityPaths.WorkspaceDb;
            var report = new SystemCheckReport { Full = full, Host = Environment.UserInteractive ? "app" : "service" };
            void Add(string group, string title, CheckStatus status, string detail, string fix = "", bool essential = false, string? fixAction = null)
            {
                var item = new CheckResult { Group = group, Title = title, Status = status, Detail = detail, Fix = fix, Essential = essential, FixAction = fixAction };
                report.Items.Add(item);
                onItem?.Invoke(item);
            }

            // Service: installed, running, starting with Windows.
            var state = WindowsServiceManager.GetState();
            bool installed = state != VelocityServiceState.NotInstalled;
            Add("Service", "Velocity service installed", installed ? CheckStatus.Ok : CheckStatus.Fail,
                installed ? WindowsServiceManager.StateText(state) : "Scheduled backups run only while the service (or a background agent) runs.",
                installed ? "" : "Install the service.", essential: true, fixAction: installed ? null : "service.install");
            if (!installed)
            {
                Add("Service", "Velocity service running", CheckStatus.Skip, "Not installed.");
                Add("Service", "Starts with Windows", CheckStatus.Skip, "Not installed.");
            }
            else
            {
                bool running = state is VelocityServiceState.Running or VelocityServiceState.StartPending;
                Add("Service", "Velocity service running", running ? CheckStatus.Ok : CheckStatus.Fail, WindowsServiceManager.StateText(state),
                    running ? "" : "Start the service.", essential: true, fixAction: running ? null : "service.start");
                var mode = WindowsServiceManager.GetStartMode();
                bool auto = mode == ServiceStartMode.Automatic;
                Add("Service", "Starts with Windows", auto ? CheckStatus.Ok : CheckStatus.Warn, mode?.ToString() ?? "unknown",
                    auto ? "" : "Set the service to start with Windows, so backups resume after a restart.", fixAction: auto ? null : "service.auto");
            }
            ct.ThrowIfCancellationRequested();

            // Licence.
            try
            {
                var v = LicenseGate.Evaluate();
                var st = !v.Allowed ? CheckStatus.Fail : v.InPostExpiryGrace || v.OfflineLimitReached ? CheckStatus.Warn : CheckStatus.Ok;
                Add("Licence", "Licence allows backups", st, v.ToString(),
                    st == CheckStatus.Ok ? "" : "Open Help > Licence to activate or renew; backups and restores stop without a valid licence.", essential: true);
            }
            catch (Exception ex) { Add("Licence", "Licence allows backups", CheckStatus.Fail, ex.Message, essential: true); }
            ct.ThrowIfCancellationRequested();

            // Workspace database, schedules and storage.
            var destinations = new List<(long id, string name, string provider, Dictionary<string, string> cfg)>();
            try
            {
                using var conn = VelocityDb.Open(db, true);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = full ? "PRAGMA integrity_check;" : "PRAGMA quick_check;";
                    string res = cmd.ExecuteScalar() as string ?? "";
                    Add("Workspace", "Workspace database", res == "ok" ? CheckStatus.Ok : CheckStatus.Fail,
                        res == "ok" ? db : "Integrity check: " + res, res == "ok" ? "" : "Restore the workspace database from a copy, or contact support.", essential: true);
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT (SELECT COUNT(*) FROM jobs WHERE enabled=1 AND COALESCE(direction,'backup')='backup'), " +
                        "(SELECT COUNT(DISTINCT s.job_id) FROM schedules s JOIN jobs j ON j.id=s.job_id WHERE s.enabled=1 AND j.enabled=1 " +
                        " AND EXISTS (SELECT 1 FROM schedule_times t WHERE t.schedule_id=s.id)), " +
                        "(SELECT COUNT(*) FROM schedules s JOIN jobs j ON j.id=s.job_id WHERE s.enabled=1 AND j.enabled=1 " +
                        " AND NOT EXISTS (SELECT 1 FROM schedule_times t WHERE t.schedule_id=s.id));";
                    using var r = cmd.ExecuteReader();
                    r.Read();
                    long jobs = r.GetInt64(0), scheduled = r.GetInt64(1), noTime = r.GetInt64(2);
                    Add("Schedules", "Scheduled jobs", jobs == 0 ? CheckStatus.Info : scheduled == 0 ? CheckStatus.Warn : CheckStatus.Ok,
                        jobs == 0 ? "No backup job yet." : $"{scheduled} job(s) on a schedule, {jobs} backup job(s) in all.",
                        jobs > 0 && scheduled == 0 ? "Give the backup jobs a schedule, or they run only when started by hand." : "");
                    if (noTime > 0)
                        Add("Schedules", "Schedules without a run time", CheckStatus.Warn, $"{noTime} schedule(s) have no time of day and never run.",
                            "Open the job's schedule and add a time.");
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT DISTINCT e.id, COALESCE(e.name,''), COALESCE(e.provider_id,''), COALESCE(e.config_json,'{}') FROM job_endpoints je " +
                        "JOIN endpoints e ON e.id=je.endpoint_id JOIN jobs j ON j.id=je.job_id WHERE je.role='destination' AND j.enabled=1;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        Dictionary<string, string>? cfg = null;
                        try { cfg = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(3)); } catch { }
                        destinations.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), cfg ?? new Dictionary<string, string>()));
                    }
                }
            }
            catch (Exception ex)
            {
                Add("Workspace", "Workspace database", CheckStatus.Fail, ex.Message, "Restart Velocity; if this stays, restore the workspace database from a copy.", essential: true);
            }
            ct.ThrowIfCancellationRequested();

            // Staging space.
            try
            {
                string staging = VelocityPaths.EffectiveStaging();
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(staging))!).AvailableFreeSpace;
                var st = free < MinStagingBytes ? CheckStatus.Fail : free < 10 * MinStagingBytes ? CheckStatus.Warn : CheckStatus.Ok;
                Add("Workspace", "Staging space", st, $"{free / 1073741824.0:0.0} GB free for {staging}",
                    st == CheckStatus.Ok ? "" : "Free up space, or choose a staging folder on a larger drive in Settings.");
            }
            catch (Exception ex) { Add("Workspace", "Staging space", CheckStatus.Warn, ex.Message, "Check the staging folder in Settings."); }

            // Storage reachability.
            var health = new StorageLocationStore();
            foreach (var (id, name, provider, cfg) in destinations)
            {
                ct.ThrowIfCancellationRequested();
                string p = provider.Trim().ToLowerInvariant();
                string title = "Storage: " + (name.Length > 0 ? name : provider + " #" + id);
                bool remote = p is "ftp" or "gdrive" or "datomidrive";
                if (!remote)
                {
                    string path = new[] { "path", "folder", "root", "directory" }.Select(k => cfg.TryGetValue(k, out var v) ? v : null)
                        .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
                    bool ok = path.Length == 0 || Directory.Exists(path) || Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path)));
                    health.RecordHealth(id, ok);
                    Add("Storage", title, ok ? CheckStatus.Ok : CheckStatus.Warn, path.Length == 0 ? "default backup folder" : path,
                        ok ? "" : "The folder (or the drive or share holding it) cannot be reached: reconnect it or choose another destination.");
                    continue;
                }
                if (!full) { Add("Storage", title, CheckStatus.Skip, provider + ": checked by the full check."); continue; }
                try
                {
                    var loc = DestinationFactory.BuildLocation(provider, cfg);
                    using var sp = DestinationFactory.BuildProvider(provider, cfg);
                    sp.List(loc.Root, false).Take(1).ToList();
                    Add("Storage", title, CheckStatus.Ok, sp.Describe());
                    health.RecordHealth(id, true);
                }
                catch (Exception ex)
                {
                    Add("Storage", title, CheckStatus.Fail, provider + ": " + ex.Message, "Check the connection settings and sign-in of this storage location.");
                    health.RecordHealth(id, false);
                }
            }

            // Volume Shadow Copy issues the backups recorded.
            var vss = VssIssueStore.List(db);
            if (vss.Count == 0) Add("Backups", "Volume Shadow Copy", CheckStatus.Ok, "No backup reported a shadow copy problem.");
            foreach (var i in vss)
                Add("Backups", "Volume Shadow Copy: " + i.JobName, i.AfterRetry ? CheckStatus.Fail : CheckStatus.Warn,
                    $"{i.Reason} ({i.FilesSkipped} file(s) skipped, {i.WhenUtc.ToLocalTime():yyyy-MM-dd HH:mm})",
                    "Make sure the Windows 'Volume Shadow Copy' service can start and that Velocity runs as the service (Local System).");
            return report;
        }
    }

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
                        SystemCheckStore.SaveAndLog(SystemChecker.Run(false, CancellationToken.None), dbPath);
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
