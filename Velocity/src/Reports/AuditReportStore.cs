using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Velocity.Services;

namespace Velocity.Reports;

/// <summary>Loads <see cref="AuditReport"/>s from workspace.db without disturbing the
/// operational schema, and applies the management report's filters.</summary>
public sealed class AuditReportStore
{
    private readonly string _dbPath;

    public AuditReportStore(string? dbPath = null)
    {
        _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
    }

    private SqliteConnection Open()
    {
        // Schema bootstrap is owned by VelocityDb. Read paths must not invent defaults.
        var conn = VelocityDb.Open(_dbPath, false, false);
        conn.Open();
        using var busy = conn.CreateCommand();
        // The connection waits up to 30 s for a lock held by another connection instead of failing
        // immediately as busy.
        busy.CommandText = "PRAGMA busy_timeout=30000;";
        busy.ExecuteNonQuery();
        return conn;
    }

    /// <summary>Build the report for a local-date range. Times and the range are IST.</summary>
    public AuditReport Build(AuditReportFilter filter, string? generatedBy = null)
    {
        filter ??= new AuditReportFilter();
        var from = filter.FromLocal.Date;
        var to = filter.ToLocal.Date;
        // A reversed range is swapped rather than treated as empty, so From and To may be picked
        // in either order.
        if (to < from) (from, to) = (to, from);

        // IST local day -> UTC instants, to match the UTC columns.
        var fromUtc = DateTime.SpecifyKind(from, DateTimeKind.Unspecified) - AuditReport.IstOffset;
        // The day after the last IST date is the exclusive upper bound, so the final day is
        // included in full. For a single IST date at +05:30, the window runs from 18:30 UTC the
        // day before to 18:30 UTC on that date.
        var toUtc = DateTime.SpecifyKind(to.AddDays(1), DateTimeKind.Unspecified) - AuditReport.IstOffset;

        var report = new AuditReport
        {
            FromLocal = from, ToLocal = to,
            GeneratedLocal = DateTime.UtcNow + AuditReport.IstOffset,
            GeneratedBy = string.IsNullOrWhiteSpace(generatedBy) ? SafeUser() : generatedBy!,
            ReportId = NewReportId(),
            IncludeRunDetail = filter.IncludeRunDetail,
            ReportType = filter.ReportType
        };
        // The filter description is recorded so the report states which restrictions shaped its
        // figures.
        report.FiltersApplied.Add(filter.Describe());

        using var conn = Open();
        LoadIdentity(conn, report);

        var runs = LoadRuns(conn, fromUtc, toUtc);
        runs = ApplyFilters(runs, filter);
        // Items are fetched only after filtering, so the runs that were dropped are never queried.
        if (filter.IncludeItemDetail && runs.Count > 0) LoadItems(conn, runs);

        report.Runs = runs;
        report.Summary = Summarise(runs, from, to);
        report.ByCategory = GroupBy(runs, r => r.CategoryName);
        report.ByJobType = GroupBy(runs, r => r.TypeLabel);
        report.Observations = Observe(report, runs, from, to);
        return report;
    }

    // ---------------- identity ----------------

    private void LoadIdentity(SqliteConnection conn, AuditReport report)
    {
        string? Get(string key)
        {
            // Any failure reading a setting yields null, so one unreadable key leaves a blank
            // field instead of aborting the report.
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT value FROM settings WHERE key=$k;";
                cmd.Parameters.AddWithValue("$k", key);
                var v = cmd.ExecuteScalar();
                return v == null || v is DBNull ? null : Convert.ToString(v);
            }
            catch { return null; }
        }

        report.OrganisationName = Get("site.org_name") ?? "";
        report.SiteLabel = Get("site.label") ?? "";
        report.SiteAddress = Get("site.address") ?? "";
        report.SiteLat = RunContextProbe.ParseCoord(Get("site.lat"), -90, 90);
        report.SiteLon = RunContextProbe.ParseCoord(Get("site.lon"), -180, 180);
        report.LicenseeName = Get("LICUserName") ?? "";
        report.LicenseeEmail = Get("LICUserEmail") ?? "";
        report.LicenseMode = Get("LICMode") ?? "";
        report.MachineHash = Get("MachineHash") ?? "";
        report.CoordOrigin = Get("site.coord_origin") ?? "";

        LoadLicense(conn, report);
        LoadGeneratorIdentity(report, _dbPath);
        try
        {
            var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            report.ProductVersion = v?.ToString() ?? "";
        }
        catch { report.ProductVersion = ""; }
    }

    /// <summary>Populate license identity from the app's own cache first, then the older license table.</summary>
    private void LoadLicense(SqliteConnection conn, AuditReport report)
    {
        // LicenseCache is the canonical store for this installation's licence identity.
        try
        {
            var c = Velocity.Licensing.LicenseCache.Load();
            if (c != null)
            {
                report.LicenseKey = c.MaskedLicenseKey;
                report.LicenseStatus = c.Status;
                // Settings values win for mode and machine hash; the cache only fills them when
                // they are blank.
                if (string.IsNullOrWhiteSpace(report.LicenseMode)) report.LicenseMode = c.LicenseType;
                if (string.IsNullOrWhiteSpace(report.MachineHash)) report.MachineHash = c.MachineHash;
                if (c.ActivationId > 0)
                    report.LicenseActivationId = c.ActivationId.ToString(CultureInfo.InvariantCulture);
                if (c.LicenseExpiry.HasValue)
                    report.LicenseExpires = c.LicenseExpiry.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
            }
        }
        catch { }

        // Null-only fallback: the license table may predate LicenseCache, but cannot override it.
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT license_key, status, activated_at, expires_at FROM license WHERE id=1;";
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                // The cached key arrives already masked, so the table's key is masked here to give
                // the same form on both paths.
                if (string.IsNullOrWhiteSpace(report.LicenseKey) && !r.IsDBNull(0)) report.LicenseKey = MaskKey(r.GetString(0));
                if (string.IsNullOrWhiteSpace(report.LicenseStatus) && !r.IsDBNull(1)) report.LicenseStatus = r.GetString(1);
                if (string.IsNullOrWhiteSpace(report.LicenseActivated) && !r.IsDBNull(2)) report.LicenseActivated = r.GetString(2);
                if (string.IsNullOrWhiteSpace(report.LicenseExpires) && !r.IsDBNull(3)) report.LicenseExpires = r.GetString(3);
            }
        }
        catch { }
    }

    private static string MaskKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        key = key.Trim();
        // Keys of 4 characters or fewer are returned unchanged. Longer keys keep at most their
        // last 9 characters behind an ellipsis, so a 20-character key shows as "…" plus its final
        // 9.
        return key.Length <= 4 ? key : "…" + key[Math.Max(0, key.Length - 9)..];
    }

    private static void LoadGeneratorIdentity(AuditReport report, string dbPath)
    {
        try
        {
            // The network probe gets at most 6 seconds. If it fails, host and IP stay blank and
            // site coordinates keep whatever the settings gave.
            var ctx = RunContextProbe.EnsureNetworkNow(dbPath, TimeSpan.FromSeconds(6));
            report.GeneratedOnHost = ctx.HostName ?? "";
            report.GeneratedOnLocalIp = ctx.LocalIp ?? "";
            report.GeneratedOnPublicIp = ctx.PublicIp ?? "";
            // Probe coordinates and origin only fill gaps and never replace declared settings.
            if (!report.SiteLat.HasValue && ctx.SiteLat.HasValue) report.SiteLat = ctx.SiteLat;
            if (!report.SiteLon.HasValue && ctx.SiteLon.HasValue) report.SiteLon = ctx.SiteLon;
            if (string.IsNullOrWhiteSpace(report.CoordOrigin) && !string.IsNullOrWhiteSpace(ctx.CoordOrigin))
                report.CoordOrigin = ctx.CoordOrigin;
        }
        catch { }
    }

    private static string SafeUser()
    {
        try
        {
            var user = Environment.UserName ?? "";
            var domain = Environment.UserDomainName ?? "";
            return string.IsNullOrWhiteSpace(domain) ? user : $"{domain}\\{user}";
        }
        catch { return ""; }
    }

    private static string NewReportId()
    {
        var ist = DateTime.UtcNow + AuditReport.IstOffset;
        var rnd = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // The id is "VEL-", the IST date and hour-minute, then 6 uppercase hex characters from a
        // new GUID. The suffix separates reports made in the same minute.
        return $"VEL-{ist:yyyyMMdd}-{ist:HHmm}-{rnd}";
    }

    // ---------------- run log ----------------

    /// <summary>
    /// Load compliance_log rows for a UTC window. The category and data kind are resolved through a
    /// LEFT JOIN to jobs/job_categories. Where no job name is recorded, it is reported as
    /// "(job name not recorded)" rather than guessed.
    /// </summary>
    private List<AuditRun> LoadRuns(SqliteConnection conn, DateTime fromUtc, DateTime toUtc)
    {
        var list = new List<AuditRun>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT c.id, c.ts, c.execution_id, c.job_id, c.job_name, c.direction, c.backup_type, c.status,
       c.source_name, c.source_detail, c.dest_name, c.dest_detail, c.file_count, c.bytes, c.message,
       c.host_name, c.os_user, c.local_ip, c.public_ip, c.site_label, c.site_lat, c.site_lon,
       c.geo_city, c.geo_source, c.started_at, c.finished_at, c.duration_ms, c.item_count,
       c.trigger_kind, c.attempt,
       COALESCE(jc.name, 'Uncategorised')          AS category_name,
       COALESCE(c.data_kind, j.data_kind, '')      AS data_kind
  FROM compliance_log c
  LEFT JOIN jobs j            ON j.id  = c.job_id
  LEFT JOIN job_categories jc ON jc.id = j.category_id
 WHERE c.ts >= $from AND c.ts < $to
 ORDER BY COALESCE(c.started_at, c.ts) ASC, c.id ASC;";
        // The bounds are compared with c.ts as text, so this layout must match the stored ts
        // format exactly. Any other layout breaks the lexical ordering that the >= and < rely on.
        cmd.Parameters.AddWithValue("$from", fromUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", toUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string? S(int i) => r.IsDBNull(i) ? null : r.GetString(i);
            long? L(int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
            int? I(int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
            double? D(int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

            var run = new AuditRun
            {
                Id = r.GetInt64(0),
                RecordedUtc = AuditReport.ParseUtc(S(1)) ?? DateTime.UtcNow,
                ExecutionId = L(2),
                JobId = L(3),
                JobName = S(4) ?? "",
                Direction = S(5) ?? "backup",
                BackupType = S(6),
                Status = S(7) ?? "",
                SourceName = S(8),
                SourceDetail = S(9),
                DestName = S(10),
                DestDetail = S(11),
                Bytes = L(13),
                Message = S(14),
                HostName = S(15),
                OsUser = S(16),
                LocalIp = S(17),
                PublicIp = S(18),
                SiteLabel = S(19),
                SiteLat = D(20),
                SiteLon = D(21),
                GeoCity = S(22),
                GeoSource = S(23),
                StartedUtc = AuditReport.ParseUtc(S(24)),
                FinishedUtc = AuditReport.ParseUtc(S(25)),
                DurationMs = L(26),
                ItemCount = I(27) ?? I(12),
                TriggerKind = S(28),
                Attempt = I(29),
                CategoryName = S(30) ?? "Uncategorised",
                DataKind = S(31) ?? ""
            };
            run.HasMeasuredTimes = run.StartedUtc != null || run.FinishedUtc != null;
            // Every unnamed run shares this placeholder, so DistinctJobs and the repeated-failure
            // check treat them all as one job.
            if (string.IsNullOrWhiteSpace(run.JobName)) run.JobName = "(job name not recorded)";
            list.Add(run);
        }
        return list;
    }

    private static List<AuditRun> ApplyFilters(List<AuditRun> runs, AuditReportFilter f)
    {
        IEnumerable<AuditRun> q = runs;
        if (!string.IsNullOrWhiteSpace(f.Direction))
            q = q.Where(r => r.Direction.Equals(f.Direction, StringComparison.OrdinalIgnoreCase));
        if (f.JobKeys.Count > 0)
        {
            // id-first as elsewhere; the legacy name fallback covers only the runs that genuinely
            // pre-date identity stamping, so a chosen log is never silently emptied out.
            var names = new HashSet<string>(f.JobKeys.Where(k => k.StartsWith("n:", StringComparison.Ordinal))
                .Select(k => k.Substring(2)), StringComparer.OrdinalIgnoreCase);
            foreach (var l in f.JobLabels) names.Add(l);
            // A run matches on its id-based key first. The name fallback only applies to runs with
            // no positive JobId, so a renamed job with an id cannot pick up another job's rows by
            // name.
            q = q.Where(r => f.JobKeys.Contains(AuditReportFilter.JobKey(r.JobId, r.JobName))
                             || ((r.JobId == null || r.JobId <= 0) && names.Contains(r.JobName)));
        }
        if (f.Categories.Count > 0)
            q = q.Where(r => f.Categories.Contains(r.CategoryName));
        if (f.Statuses.Count > 0)
            q = q.Where(r => f.Statuses.Contains(r.Status));
        // Restores carry the backup_type of the copy that was restored FROM, which reports the
        // job's backup_type again and nothing about the restore — so a backup-type filter must not
        // silently exclude every restore. Direction="restore" is the only honest signal there.
        if (f.BackupTypes.Count > 0)
            q = q.Where(r => r.Direction.Equals("restore", StringComparison.OrdinalIgnoreCase)
                          || (r.BackupType != null && f.BackupTypes.Contains(r.BackupType)));
        return q.ToList();
    }

    private void LoadItems(SqliteConnection conn, List<AuditRun> runs)
    {
        var ids = runs.Where(r => r.ExecutionId != null).Select(r => r.ExecutionId!.Value).Distinct().ToList();
        if (ids.Count == 0) return;
        var byExec = runs.Where(r => r.ExecutionId != null)
                         .GroupBy(r => r.ExecutionId!.Value)
                         .ToDictionary(g => g.Key, g => g.ToList());

        // Ids go out in chunks of 400 so each statement's placeholder count stays below SQLite's
        // host-parameter limit.
        for (int i = 0; i < ids.Count; i += 400)
        {
            var chunk = ids.Skip(i).Take(400).ToList();
            var placeholders = string.Join(",", chunk.Select((_, n) => "$e" + n));
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT execution_id, db_name, status, archive_name, size_bytes, message, started_at, finished_at " +
                              "FROM run_databases WHERE execution_id IN (" + placeholders + ") ORDER BY id ASC;";
            for (int n = 0; n < chunk.Count; n++) cmd.Parameters.AddWithValue("$e" + n, chunk[n]);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var eid = r.GetInt64(0);
                // Rows for execution ids with no owning run are skipped instead of failing.
                if (!byExec.TryGetValue(eid, out var owners)) continue;
                var item = new AuditRunItem
                {
                    Name = r.IsDBNull(1) ? "" : r.GetString(1),
                    Status = r.IsDBNull(2) ? "" : r.GetString(2),
                    ArchiveName = r.IsDBNull(3) ? null : r.GetString(3),
                    SizeBytes = r.IsDBNull(4) ? null : r.GetInt64(4),
                    Message = r.IsDBNull(5) ? null : r.GetString(5),
                    StartedUtc = AuditReport.ParseUtc(r.IsDBNull(6) ? null : r.GetString(6)),
                    FinishedUtc = AuditReport.ParseUtc(r.IsDBNull(7) ? null : r.GetString(7))
                };
                // One item instance is shared by every run with the same execution id. Changing it
                // through one run changes it for all of them.
                foreach (var o in owners) o.Items.Add(item);
            }
        }
    }

    // ---------------- statistics ----------------

    private static AuditSummary Summarise(List<AuditRun> runs, DateTime from, DateTime to)
    {
        var s = new AuditSummary
        {
            TotalRuns = runs.Count,
            Backups = runs.Count(r => !r.Direction.Equals("restore", StringComparison.OrdinalIgnoreCase)),
            Restores = runs.Count(r => r.Direction.Equals("restore", StringComparison.OrdinalIgnoreCase)),
            Succeeded = runs.Count(r => r.IsSuccess),
            Partial = runs.Count(r => r.IsPartial),
            DistinctJobs = runs.Select(r => r.JobName).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            TotalBytes = runs.Sum(r => r.Bytes ?? 0),
            DaysCovered = (int)(to - from).TotalDays + 1
        };
        // Failed is the remainder, so any status that is neither success nor partial counts as
        // failed. For example, 10 runs with 7 successes and 1 partial give 2 failed. GroupBy uses
        // the same rule.
        s.Failed = s.TotalRuns - s.Succeeded - s.Partial;
        s.DistinctItems = runs.SelectMany(r => r.Items).Select(i => i.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Days are keyed by the IST start date, falling back to the recorded time. Observe uses
        // the same key, so activity counts and idle days stay consistent.
        s.DaysWithActivity = runs.Select(r => (AuditReport.ToIst(r.StartedUtc) ?? r.RecordedIst).Date)
            .Distinct().Count();
        // Runs without a duration add zero to the total.
        s.TotalDuration = TimeSpan.FromMilliseconds(runs.Sum(r => (long)(r.Duration?.TotalMilliseconds ?? 0)));
        return s;
    }

    private static List<AuditGroup> GroupBy(List<AuditRun> runs, Func<AuditRun, string> key)
    {
        // Groups are ordered by run count, largest first, with ties broken by name ignoring case.
        return runs.GroupBy(key)
            .Select(g => new AuditGroup
            {
                Name = g.Key,
                Total = g.Count(),
                Succeeded = g.Count(r => r.IsSuccess),
                Partial = g.Count(r => r.IsPartial),
                Failed = g.Count(r => !r.IsSuccess && !r.IsPartial),
                Bytes = g.Sum(r => r.Bytes ?? 0),
                Duration = TimeSpan.FromMilliseconds(g.Sum(r => (long)(r.Duration?.TotalMilliseconds ?? 0))),
                FirstUtc = g.Min(r => r.StartedUtc ?? r.RecordedUtc),
                LastUtc = g.Max(r => r.StartedUtc ?? r.RecordedUtc)
            })
            .OrderByDescending(g => g.Total).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---------------- observations ----------------

    private static List<string> Observe(AuditReport report, List<AuditRun> runs, DateTime from, DateTime to)
    {
        var notes = new List<string>();
        if (runs.Count == 0)
        {
            notes.Add("No backup or restore activity is recorded for the selected period and filters.");
            return notes;
        }
        var s = report.Summary;
        notes.Add($"{s.TotalRuns:N0} operations recorded across {s.DistinctJobs:N0} job(s) — " +
                  $"{s.Succeeded:N0} successful, {s.Partial:N0} partial, {s.Failed:N0} failed " +
                  $"({s.SuccessRatePct:0.0}% success rate).");

        var activeDays = new HashSet<DateTime>(runs.Select(r => (AuditReport.ToIst(r.StartedUtc) ?? r.RecordedIst).Date));
        var idle = new List<DateTime>();
        // Every date from From to To inclusive is checked. Idle dates are only listed when there
        // are 8 or fewer, otherwise just the count is given.
        for (var d = from; d <= to; d = d.AddDays(1))
            if (!activeDays.Contains(d)) idle.Add(d);
        if (idle.Count > 0)
            notes.Add($"{idle.Count:N0} of {s.DaysCovered:N0} day(s) in the period have no recorded activity" +
                (idle.Count <= 8 ? ": " + string.Join(", ", idle.Select(d => d.ToString("dd MMM"))) + "." : "."));

        // Partial runs count as unsuccessful here. Only jobs with at least two such runs are
        // reported, up to the 5 with the most.
        var repeatedFailures = runs.Where(r => !r.IsSuccess)
            .GroupBy(r => r.JobName, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .OrderByDescending(g => g.Count()).Take(5).ToList();
        foreach (var g in repeatedFailures)
            notes.Add($"Job “{g.Key}” records {g.Count():N0} unsuccessful operations in this period.");

        if (s.Restores == 0)
            notes.Add("No restore operations are recorded in this period. Backup recoverability was " +
                      "therefore not exercised within the reported window.");

        int noCoords = runs.Count(r => r.SiteLat == null || r.SiteLon == null);
        if (noCoords > 0)
            notes.Add($"{noCoords:N0} of {runs.Count:N0} operation(s) carry no declared site " +
                      "coordinates. Site identity was configured after those runs were executed; " +
                      "coordinates are stamped at run time and are never back-filled.");

        int noNetwork = runs.Count(r => string.IsNullOrWhiteSpace(r.HostName));
        if (noNetwork > 0)
            notes.Add($"{noNetwork:N0} operation(s) predate run-context capture and carry no host or " +
                      "network address. These fields are recorded from the point of upgrade onwards.");

        // Coordinates that contradict the site's declared identity.
        var divergent = runs.Where(r => r.SiteLat.HasValue && r.SiteLon.HasValue
                                        && report.SiteLat.HasValue && report.SiteLon.HasValue
                                        && (Math.Abs(r.SiteLat.Value - report.SiteLat.Value) > 0.0005
                                            || Math.Abs(r.SiteLon.Value - report.SiteLon.Value) > 0.0005)).ToList();
        if (divergent.Count > 0)
            notes.Add($"{divergent.Count:N0} operation(s) were recorded at declared coordinates " +
                      "different from the site's current configuration. Each run shows the coordinates " +
                      "in force at the time it executed.");

        return notes;
    }
}
