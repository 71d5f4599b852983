using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Velocity.Services;

namespace Velocity.Reports
{
    /// <summary>Read-only queries over workspace.db for the Dashboard and Reports screens.</summary>
    public sealed class ReportsStore
    {
        private readonly string _dbPath;

        public ReportsStore(string? dbPath = null)
        {
            // A null path falls back to VelocityPaths.WorkspaceDb, so the parameterless
            // constructor reads the workspace database.
            _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
        }

        /// <summary>
        /// Each call opens a new connection that the caller owns and must dispose; every query
        /// method uses it for a single operation.
        /// </summary>
        private SqliteConnection Open()
        {
            var c = VelocityDb.Open(_dbPath, readOnly: true);
            c.Open();
            return c;
        }

        /// <summary>
        /// Stamp only formats and never converts, so callers must pass UTC values. Every range
        /// filter compares this text against stored text, which matches time order only while
        /// stored timestamps begin with the same zero-padded year-month-day hour:minute:second
        /// layout.
        /// </summary>
        private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // ---------------- Dashboard KPIs ----------------

        public DashboardKpis GetDashboard(DateTime fromUtc, DateTime toUtc)
        {
            var k = new DashboardKpis { FromUtc = fromUtc, ToUtc = toUtc };
            var f = Stamp(fromUtc);
            var t = Stamp(toUtc);

            using (SqliteConnection c = Open())
            {
                // Backup success / failed over the period (timestamps are stored as UTC text; compare as text).
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    // The range is half-open, from ≤ started_at < to. Only 'success' and 'failed'
                    // rows are kept below, and running, interrupted and cancelled counts are read
                    // but dropped.
                    cmd.CommandText = @"SELECT status, COUNT(*) FROM executions
                      WHERE direction='backup' AND started_at >= $from AND started_at < $to
                      GROUP BY status";
                    cmd.Parameters.AddWithValue("$from", f);
                    cmd.Parameters.AddWithValue("$to", t);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string status = r.IsDBNull(0) ? "" : r.GetString(0);
                        int n = r.GetInt32(1);
                        if (status == "success") k.BackupSuccess = n;
                        else if (status == "failed") k.BackupFailed = n;
                    }
                }
                // FailedJobs is a count of failed backup runs, not of distinct jobs. Interrupted
                // and cancelled runs are excluded here.
                k.FailedJobs = k.BackupFailed;

                k.Restores = ScalarInt(c, @"SELECT COUNT(*) FROM restore_history
                  WHERE started_at >= $from AND started_at < $to", ("$from", f), ("$to", t));
                // The counts from here down are not filtered by the period. ProtectedBytes,
                // endpoints, unread alerts and storage reflect the whole database as it is now.
                k.ProtectedBytes = ScalarLong(c, "SELECT COALESCE(SUM(size_bytes),0) FROM backup_sets WHERE status='complete'");
                k.TotalEndpoints = ScalarInt(c, "SELECT COUNT(*) FROM endpoints WHERE enabled=1");
                k.OfflineEndpoints = ScalarInt(c, "SELECT COUNT(*) FROM endpoint_health WHERE status='unreachable'");
                k.CriticalAlerts = ScalarInt(c, "SELECT COUNT(*) FROM notifications WHERE level='failure' AND is_read=0");
                k.NewAlerts = ScalarInt(c, "SELECT COUNT(*) FROM notifications WHERE is_read=0");
                k.StorageUsedBytes = ScalarLong(c, "SELECT COALESCE(SUM(size_bytes),0) FROM archives");

                string? cap = ScalarText(c, "SELECT value FROM settings WHERE key='storage.capacity_bytes'");
                // A missing, non-numeric, zero or negative setting leaves StorageCapacityBytes at
                // its DashboardKpis default; long.TryParse returns false for null.
                if (long.TryParse(cap, out long capBytes) && capBytes > 0) k.StorageCapacityBytes = capBytes;
            }

            return k;
        }

        /// <summary>
        /// Returns newest first, with at most limit rows; NULL columns become "".
        /// </summary>
        public List<AlertRow> RecentAlerts(int limit = 8)
        {
            var list = new List<AlertRow>();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT ts, level, title, COALESCE(message,'') FROM notifications
                  ORDER BY ts DESC LIMIT $lim";
                cmd.Parameters.AddWithValue("$lim", limit);
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                    list.Add(new AlertRow
                    {
                        Ts = r.IsDBNull(0) ? "" : r.GetString(0),
                        Level = r.IsDBNull(1) ? "" : r.GetString(1),
                        Title = r.IsDBNull(2) ? "" : r.GetString(2),
                        Message = r.IsDBNull(3) ? "" : r.GetString(3),
                    });
            }
            return list;
        }

        // ---------------- Report catalog ----------------

        /// <summary>Backup outcomes per day across the period, for the success/failure bar chart.
        /// Days with no backups are included as zero so the chart has a steady rhythm.</summary>
        public List<TrendDay> GetDailyTrend(DateTime fromUtc, DateTime toUtc)
        {
            var byDay = new Dictionary<string, TrendDay>();
            // The loop seeds every calendar day from fromUtc's date through toUtc's date
            // inclusive. A range from midnight on day 1 to midnight on day 8 gives 8 keys, and the
            // last one stays zero because the query's upper bound is exclusive.
            for (DateTime d = fromUtc.Date; d < toUtc.Date.AddDays(1); d = d.AddDays(1))
            {
                string key = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                byDay[key] = new TrendDay { Date = key };
            }

            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // started_at is stored as ISO UTC text, so the date is its first 10 characters.
                cmd.CommandText = @"SELECT substr(started_at,1,10) AS d, status, COUNT(*)
                  FROM executions
                  WHERE direction='backup' AND started_at >= $from AND started_at < $to
                  GROUP BY d, status";
                cmd.Parameters.AddWithValue("$from", Stamp(fromUtc));
                cmd.Parameters.AddWithValue("$to", Stamp(toUtc));
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string d = r.IsDBNull(0) ? "" : r.GetString(0);
                    string status = r.IsDBNull(1) ? "" : r.GetString(1);
                    int n = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                    // Days the seed loop did not create are added rather than dropped, so no
                    // counted run is lost. GetSparklines does the opposite and discards
                    // out-of-range days.
                    if (!byDay.TryGetValue(d, out TrendDay? day))
                    {
                        day = new TrendDay { Date = d };   // a date outside our day range still counts
                        byDay[d] = day;
                    }
                    // Interrupted and cancelled runs count as Failed here, but the dashboard KPI
                    // only counts status 'failed'. Other statuses are ignored.
                    if (status == "success") day.Success += n;
                    else if (status is "failed" or "interrupted" or "cancelled") day.Failed += n;
                    else if (status == "running") day.Running += n;
                }
            }

            var ordered = new List<TrendDay>(byDay.Values);
            // Ordinal order on yyyy-MM-dd keys is chronological order. A row whose date came back
            // NULL has key "" and sorts first.
            ordered.Sort(static (a, b) => string.CompareOrdinal(a.Date, b.Date));
            return ordered;
        }

        /// <summary>
        /// An unknown key falls through to the Executive Summary.
        /// </summary>
        public TableReport GetReport(string key, DateTime fromUtc, DateTime toUtc)
        {
            string f = Stamp(fromUtc), t = Stamp(toUtc);
            switch (key)
            {
                case "activity": // Job Activity
                    // Direction-aware columns. The Items cell comes from the run's manifest,
                    // or from a restore's message.
                    return Table("Backup & Restore Activity", "Every job run in the selected period",
                        new[] { "Job", "Type", "Source", "Destination", "Started", "Size", "Time Taken", "Items", "Status" },
                        @"SELECT COALESCE(j.name,'(ad-hoc)'), e.direction, COALESCE(j.data_kind,''), COALESCE((SELECT bs.type FROM backup_sets bs WHERE bs.execution_id = e.id LIMIT 1), NULLIF(json_extract((SELECT config_json FROM endpoints WHERE id = j.source_endpoint_id),'$.backuptype'),''), j.backup_mode, ''),
                                 CASE e.direction
                                   WHEN 'backup' THEN (CASE WHEN j.data_kind = 'file' THEN COALESCE(NULLIF((SELECT GROUP_CONCAT(json_extract(je.value,'$.Path'), ', ') FROM json_each(CASE WHEN json_valid(json_extract((SELECT config_json FROM endpoints WHERE id = j.source_endpoint_id),'$.paths')) THEN json_extract((SELECT config_json FROM endpoints WHERE id = j.source_endpoint_id),'$.paths') ELSE '[]' END) je), ''), NULLIF((SELECT COALESCE(json_extract(config_json,'$.path'), json_extract(config_json,'$.folder'), json_extract(config_json,'$.root'), json_extract(config_json,'$.directory')) FROM endpoints WHERE id = j.source_endpoint_id), ''), (SELECT name FROM endpoints WHERE id = j.source_endpoint_id)) ELSE (SELECT name FROM endpoints WHERE id = j.source_endpoint_id) END)
                                   ELSE COALESCE((SELECT sj.name FROM restore_history rh LEFT JOIN backup_sets ss ON ss.id = rh.source_set_id LEFT JOIN jobs sj ON sj.id = ss.job_id WHERE rh.execution_id = e.id LIMIT 1), NULLIF((SELECT CASE WHEN json_extract(config_json,'$.sourceKind') IN ('ftp','sftp') OR provider_id IN ('ftp','sftp') THEN COALESCE(NULLIF(json_extract(config_json,'$.sourceKind'),''), provider_id, 'ftp') || '://' || COALESCE(json_extract(config_json,'$.host'), json_extract(config_json,'$.server'), name) || COALESCE(json_extract(config_json,'$.archivePath'),'') WHEN json_extract(config_json,'$.sourceKind') = 'gdrive' OR provider_id = 'gdrive' THEN 'Google Drive: ' || COALESCE(json_extract(config_json,'$.archivePath'), name) ELSE json_extract(config_json,'$.archivePath') END FROM endpoints WHERE id = j.source_endpoint_id), ''), (SELECT name FROM endpoints WHERE id = j.source_endpoint_id))
                                 END,
                                 CASE e.direction
                                   WHEN 'backup' THEN (SELECT GROUP_CONCAT(CASE WHEN ep.provider_id IN ('ftp','sftp') THEN ep.provider_id || '://' || COALESCE(json_extract(ep.config_json,'$.host'), json_extract(ep.config_json,'$.server'), ep.name) || COALESCE(NULLIF(json_extract(ep.config_json,'$.path'),''), NULLIF(json_extract(ep.config_json,'$.folder'),''), '') ELSE COALESCE(NULLIF(json_extract(ep.config_json,'$.path'),''), NULLIF(json_extract(ep.config_json,'$.folder'),''), NULLIF(json_extract(ep.config_json,'$.root'),''), NULLIF(json_extract(ep.config_json,'$.directory'),''), ep.name) END, ', ')
                                                         FROM job_endpoints je JOIN endpoints ep ON ep.id = je.endpoint_id
                                                         WHERE je.job_id = j.id AND je.role = 'destination')
                                   ELSE COALESCE((SELECT CASE WHEN te.kind = 'database' OR json_extract(te.config_json,'$.targetKind') = 'database' THEN 'SQL Server · ' || COALESCE(NULLIF(json_extract(te.config_json,'$.host'),''),'localhost') || COALESCE(':' || NULLIF(json_extract(te.config_json,'$.port'),''),'') WHEN te.provider_id IN ('ftp','sftp') THEN te.provider_id || '://' || COALESCE(json_extract(te.config_json,'$.host'), json_extract(te.config_json,'$.server'), te.name) || COALESCE(NULLIF(json_extract(te.config_json,'$.targetPath'),''), NULLIF(json_extract(te.config_json,'$.path'),''), NULLIF(json_extract(te.config_json,'$.folder'),''), '') ELSE COALESCE(NULLIF(json_extract(te.config_json,'$.targetPath'),''), NULLIF(json_extract(te.config_json,'$.path'),''), NULLIF(json_extract(te.config_json,'$.folder'),''), NULLIF(json_extract(te.config_json,'$.root'),''), NULLIF(json_extract(te.config_json,'$.directory'),''), te.name) END FROM restore_history rh JOIN endpoints te ON te.id = rh.target_endpoint_id WHERE rh.execution_id = e.id LIMIT 1), (SELECT CASE WHEN e2.kind = 'database' OR json_extract(e2.config_json,'$.targetKind') = 'database' THEN 'SQL Server · ' || COALESCE(NULLIF(json_extract(e2.config_json,'$.host'),''),'localhost') || COALESCE(':' || NULLIF(json_extract(e2.config_json,'$.port'),''),'') WHEN e2.provider_id IN ('ftp','sftp') THEN e2.provider_id || '://' || COALESCE(json_extract(e2.config_json,'$.host'), json_extract(e2.config_json,'$.server'), e2.name) || COALESCE(NULLIF(json_extract(e2.config_json,'$.targetPath'),''), NULLIF(json_extract(e2.config_json,'$.path'),''), NULLIF(json_extract(e2.config_json,'$.folder'),''), '') ELSE COALESCE(NULLIF(json_extract(e2.config_json,'$.targetPath'),''), NULLIF(json_extract(e2.config_json,'$.path'),''), NULLIF(json_extract(e2.config_json,'$.folder'),''), NULLIF(json_extract(e2.config_json,'$.root'),''), NULLIF(json_extract(e2.config_json,'$.directory'),''), e2.name) END FROM job_endpoints je2 JOIN endpoints e2 ON e2.id = je2.endpoint_id WHERE je2.job_id = j.id AND je2.role = 'destination' ORDER BY je2.sort_order LIMIT 1))
                                 END,
                                 e.started_at, e.bytes_total, e.duration_ms, COALESCE(e.message,''),
                                 (SELECT manifest_json FROM backup_sets bs WHERE bs.execution_id = e.id LIMIT 1),
                                 e.status, e.id
                          FROM executions e LEFT JOIN jobs j ON j.id = e.job_id
                          WHERE e.started_at >= $from AND e.started_at < $to
                          ORDER BY e.started_at DESC LIMIT 500",
                        new[] { ("$from", (object)f), ("$to", (object)t) },
                        r =>
                        {
                            string direction = Str(r, 1), kind = Str(r, 2), mode = Str(r, 3);
                            // The mode suffix is only shown for backups; restores are labelled by
                            // data kind alone.
                            string type = direction == "backup"
                                ? "Backup · " + KindLabel(kind) + (string.IsNullOrEmpty(mode) ? "" : " · " + ModeLabel(mode))
                                : "Restore · " + KindLabel(kind);
                            return new object[]
                            {
                                Str(r,0), type, Str(r,4), Str(r,5), Ts(r,6), Bytes(r,7), Dur(r,8),
                                ItemsLabel(direction, kind, Str(r,9), Str(r,10)), Cap(Str(r,11)),
                            };
                        },
                        r => r.IsDBNull(12) ? null : r.GetInt64(12)); // execution id for click-through

                case "backup": // Backup Health
                    // The inner join drops runs that have no job, whereas the activity report
                    // shows them as "(ad-hoc)".
                    return Table("Backup Health", "Recent backup executions",
                        new[] { "Job", "Status", "Started", "Duration", "Size", "Throughput", "Message" },
                        @"SELECT j.name, e.status, e.started_at, e.duration_ms, e.bytes_total, e.throughput_mbps, COALESCE(e.message,'')
                          FROM executions e JOIN jobs j ON j.id = e.job_id
                          WHERE e.direction='backup' AND e.started_at >= $from AND e.started_at < $to
                          ORDER BY e.started_at DESC LIMIT 500",
                        new[] { ("$from", (object)f), ("$to", (object)t) },
                        r => new object[] { Str(r,0), Cap(Str(r,1)), Ts(r,2), Dur(r,3), Bytes(r,4), Mbps(r,5), Str(r,6) });

                case "restore": // Restore & Recovery
                    return Table("Restore & Recovery", "Restore history",
                        new[] { "Job", "Status", "Started", "Finished", "Target", "Message" },
                        @"SELECT COALESCE(j.name,'(ad-hoc)'), rh.status, rh.started_at, rh.finished_at, COALESCE(te.name,''), COALESCE(rh.message,'')
                          FROM restore_history rh
                          LEFT JOIN jobs j ON j.id = rh.job_id
                          LEFT JOIN endpoints te ON te.id = rh.target_endpoint_id
                          WHERE rh.started_at >= $from AND rh.started_at < $to
                          ORDER BY rh.started_at DESC LIMIT 500",
                        new[] { ("$from", (object)f), ("$to", (object)t) },
                        r => new object[] { Str(r,0), Cap(Str(r,1)), Ts(r,2), Ts(r,3), Str(r,4), Str(r,5) });

                case "endpoints": // Endpoint Monitoring
                    return Table("Endpoint Monitoring", "All endpoints and current health",
                        new[] { "Endpoint", "Kind", "Group", "State", "Health", "Last Check" },
                        @"SELECT en.name, en.kind, COALESCE(en.grp,''),
                                 CASE en.enabled WHEN 1 THEN 'enabled' ELSE 'disabled' END,
                                 COALESCE(h.status,'unknown'), h.checked_at
                          FROM endpoints en LEFT JOIN endpoint_health h ON h.endpoint_id = en.id
                          ORDER BY en.name", Array.Empty<(string, object)>(),
                        r => new object[] { Str(r,0), Cap(Str(r,1)), Str(r,2), Cap(Str(r,3)), Cap(Str(r,4)), Ts(r,5) });

                case "storage": // Storage & Performance
                    return Table("Storage & Performance", "Stored archives (most recent first)",
                        new[] { "Archive", "Endpoint", "Size", "Created", "Integrity" },
                        @"SELECT a.file_name, COALESCE(ep.name,''), a.size_bytes, a.created_at, COALESCE(a.checksum,'')
                          FROM archives a LEFT JOIN endpoints ep ON ep.id = a.endpoint_id
                          ORDER BY a.created_at DESC LIMIT 500", Array.Empty<(string, object)>(),
                        r => new object[] { Str(r,0), Str(r,1), Bytes(r,2), Ts(r,3), string.IsNullOrEmpty(Str(r,4)) ? "—" : "✓ Verified" });

                case "security": // Security & Audit
                    return Table("Security & Audit", "Audit log",
                        new[] { "Time", "Category", "Actor", "Action", "Target", "Level" },
                        @"SELECT ts, category, COALESCE(actor,''), action, COALESCE(target,''), level
                          FROM audit_log WHERE ts >= $from AND ts < $to
                          ORDER BY ts DESC LIMIT 1000",
                        new[] { ("$from", (object)f), ("$to", (object)t) },
                        r => new object[] { Ts(r,0), Cap(Str(r,1)), Str(r,2), Str(r,3), Str(r,4), Cap(Str(r,5)) });

                case "compliance": // Compliance — jobs and their protection/retention settings
                    return Table("Compliance", "Per-job protection settings",
                        new[] { "Job", "Verify After", "Encrypted", "Encrypt Names", "Retention (days)", "Keep Versions" },
                        @"SELECT name,
                                 CASE verify_after WHEN 1 THEN 'Yes' ELSE 'No' END,
                                 CASE WHEN zip_secret_blob IS NOT NULL THEN 'Yes' ELSE 'No' END,
                                 CASE encrypt_names WHEN 1 THEN 'Yes' ELSE 'No' END,
                                 COALESCE(retention_days, 0), COALESCE(retention_versions, 0)
                          FROM jobs WHERE direction='backup' ORDER BY name", Array.Empty<(string, object)>(),
                        r => new object[] { Str(r,0), Str(r,1), Str(r,2), Str(r,3), Convert.ToInt32(r.GetValue(4)), Convert.ToInt32(r.GetValue(5)) });

                case "failures": // Failure Analysis
                    return FailureReport(fromUtc, toUtc);

                case "performance": // Performance — peak/average telemetry per run
                    return PerformanceReport(fromUtc, toUtc);

                default: // Executive Summary
                {
                    // The summary reuses the dashboard KPIs, so its rules apply: Failed Jobs
                    // counts 'failed' runs only, and the storage and protected figures are
                    // all-time.
                    DashboardKpis k = GetDashboard(fromUtc, toUtc);
                    var summary = new TableReport
                    {
                        Title = "Executive Summary",
                        Subtitle = "Selected period",
                        Headers = new[] { "Metric", "Value" },
                    };
                    summary.Rows.Add(new object[] { "Backup Success Rate", $"{k.SuccessRatePct:0.0}%" });
                    summary.Rows.Add(new object[] { "Successful Backups", k.BackupSuccess });
                    summary.Rows.Add(new object[] { "Failed Jobs", k.FailedJobs });
                    summary.Rows.Add(new object[] { "Restores", k.Restores });
                    summary.Rows.Add(new object[] { "Protected Data", HumanBytes(k.ProtectedBytes) });
                    summary.Rows.Add(new object[] { "Total Endpoints", k.TotalEndpoints });
                    summary.Rows.Add(new object[] { "Offline Endpoints", k.OfflineEndpoints });
                    summary.Rows.Add(new object[] { "Critical Alerts", k.CriticalAlerts });
                    summary.Rows.Add(new object[] { "Storage Used", HumanBytes(k.StorageUsedBytes) });
                    return summary;
                }
            }
        }

        /// <summary>Per-file / per-database detail drill-in for one execution.</summary>
        public ActivityDetail GetActivityDetail(long executionId)
        {
            var d = new ActivityDetail();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // The source and destination expressions match the activity report, but the
                // trailing columns are ordered differently here: 6 started, 7 finished, 8
                // duration, 9 bytes, 10 status, 11 message, 12 manifest.
                cmd.CommandText = @"SELECT COALESCE(j.name,'(ad-hoc)'), e.direction, COALESCE(j.data_kind,''), COALESCE((SELECT bs.type FROM backup_sets bs WHERE bs.execution_id = e.id LIMIT 1), NULLIF(json_extract((SELECT config_json FROM endpoints WHERE id = j.source_endpoint_id),'$.backuptype'),''), j.backup_mode, ''),
                         CASE e.direction
                           WHEN 'backup' THEN (CASE WHEN j.data_kind = 'file' THEN COALESCE(NULLIF((SELECT GROUP_CONCAT(json_extract(je.value,'$.Path'), ', ') FROM json_each(CASE WHEN json_valid(json_extract((SELECT config_json FROM endpoints WHERE id = j.source_endpoint_id),'$.paths')) THEN json_extract((SELECT config_json FROM endpoints WHERE id = j.source_endpoint_id),'$.paths') ELSE '[]' END) je), ''), NULLIF((SELECT COALESCE(json_extract(config_json,'$.path'), json_extract(config_json,'$.folder'), json_extract(config_json,'$.root'), json_extract(config_json,'$.directory')) FROM endpoints WHERE id = j.source_endpoint_id), ''), (SELECT name FROM endpoints WHERE id = j.source_endpoint_id)) ELSE (SELECT name FROM endpoints WHERE id = j.source_endpoint_id) END)
                           ELSE COALESCE((SELECT sj.name FROM restore_history rh LEFT JOIN backup_sets ss ON ss.id = rh.source_set_id LEFT JOIN jobs sj ON sj.id = ss.job_id WHERE rh.execution_id = e.id LIMIT 1), NULLIF((SELECT CASE WHEN json_extract(config_json,'$.sourceKind') IN ('ftp','sftp') OR provider_id IN ('ftp','sftp') THEN COALESCE(NULLIF(json_extract(config_json,'$.sourceKind'),''), provider_id, 'ftp') || '://' || COALESCE(json_extract(config_json,'$.host'), json_extract(config_json,'$.server'), name) || COALESCE(json_extract(config_json,'$.archivePath'),'') WHEN json_extract(config_json,'$.sourceKind') = 'gdrive' OR provider_id = 'gdrive' THEN 'Google Drive: ' || COALESCE(json_extract(config_json,'$.archivePath'), name) ELSE json_extract(config_json,'$.archivePath') END FROM endpoints WHERE id = j.source_endpoint_id), ''), (SELECT name FROM endpoints WHERE id = j.source_endpoint_id))
                         END,
                         CASE e.direction
                           WHEN 'backup' THEN (SELECT GROUP_CONCAT(CASE WHEN ep.provider_id IN ('ftp','sftp') THEN ep.provider_id || '://' || COALESCE(json_extract(ep.config_json,'$.host'), json_extract(ep.config_json,'$.server'), ep.name) || COALESCE(NULLIF(json_extract(ep.config_json,'$.path'),''), NULLIF(json_extract(ep.config_json,'$.folder'),''), '') ELSE COALESCE(NULLIF(json_extract(ep.config_json,'$.path'),''), NULLIF(json_extract(ep.config_json,'$.folder'),''), NULLIF(json_extract(ep.config_json,'$.root'),''), NULLIF(json_extract(ep.config_json,'$.directory'),''), ep.name) END, ', ')
                                                 FROM job_endpoints je JOIN endpoints ep ON ep.id = je.endpoint_id
                                                 WHERE je.job_id = j.id AND je.role = 'destination')
                           ELSE COALESCE((SELECT CASE WHEN te.kind = 'database' OR json_extract(te.config_json,'$.targetKind') = 'database' THEN 'SQL Server · ' || COALESCE(NULLIF(json_extract(te.config_json,'$.host'),''),'localhost') || COALESCE(':' || NULLIF(json_extract(te.config_json,'$.port'),''),'') WHEN te.provider_id IN ('ftp','sftp') THEN te.provider_id || '://' || COALESCE(json_extract(te.config_json,'$.host'), json_extract(te.config_json,'$.server'), te.name) || COALESCE(NULLIF(json_extract(te.config_json,'$.targetPath'),''), NULLIF(json_extract(te.config_json,'$.path'),''), NULLIF(json_extract(te.config_json,'$.folder'),''), '') ELSE COALESCE(NULLIF(json_extract(te.config_json,'$.targetPath'),''), NULLIF(json_extract(te.config_json,'$.path'),''), NULLIF(json_extract(te.config_json,'$.folder'),''), NULLIF(json_extract(te.config_json,'$.root'),''), NULLIF(json_extract(te.config_json,'$.directory'),''), te.name) END FROM restore_history rh JOIN endpoints te ON te.id = rh.target_endpoint_id WHERE rh.execution_id = e.id LIMIT 1), (SELECT CASE WHEN e2.kind = 'database' OR json_extract(e2.config_json,'$.targetKind') = 'database' THEN 'SQL Server · ' || COALESCE(NULLIF(json_extract(e2.config_json,'$.host'),''),'localhost') || COALESCE(':' || NULLIF(json_extract(e2.config_json,'$.port'),''),'') WHEN e2.provider_id IN ('ftp','sftp') THEN e2.provider_id || '://' || COALESCE(json_extract(e2.config_json,'$.host'), json_extract(e2.config_json,'$.server'), e2.name) || COALESCE(NULLIF(json_extract(e2.config_json,'$.targetPath'),''), NULLIF(json_extract(e2.config_json,'$.path'),''), NULLIF(json_extract(e2.config_json,'$.folder'),''), '') ELSE COALESCE(NULLIF(json_extract(e2.config_json,'$.targetPath'),''), NULLIF(json_extract(e2.config_json,'$.path'),''), NULLIF(json_extract(e2.config_json,'$.folder'),''), NULLIF(json_extract(e2.config_json,'$.root'),''), NULLIF(json_extract(e2.config_json,'$.directory'),''), e2.name) END FROM job_endpoints je2 JOIN endpoints e2 ON e2.id = je2.endpoint_id WHERE je2.job_id = j.id AND je2.role = 'destination' ORDER BY je2.sort_order LIMIT 1))
                         END,
                         e.started_at, e.finished_at, e.duration_ms, e.bytes_total, e.status, COALESCE(e.message,''),
                         (SELECT manifest_json FROM backup_sets bs WHERE bs.execution_id = e.id LIMIT 1)
                  FROM executions e LEFT JOIN jobs j ON j.id = e.job_id
                  WHERE e.id = $id";
                cmd.Parameters.AddWithValue("$id", executionId);
                using SqliteDataReader r = cmd.ExecuteReader();
                // An unknown execution id returns an empty ActivityDetail rather than null, and no
                // perf or stage queries run.
                if (!r.Read()) return d;
                d.Job = Str(r, 0);
                d.Direction = Str(r, 1);
                string kind = Str(r, 2), mode = Str(r, 3);
                d.Type = d.Direction == "backup"
                    ? "Backup · " + KindLabel(kind) + (string.IsNullOrEmpty(mode) ? "" : " · " + ModeLabel(mode))
                    : "Restore · " + KindLabel(kind);
                d.Source = Str(r, 4);
                d.Destination = Str(r, 5);
                d.Started = Ts(r, 6); d.Finished = Ts(r, 7); d.Duration = Dur(r, 8); d.Size = Bytes(r, 9);
                d.Status = Cap(Str(r, 10));
                string message = Str(r, 11);
                (string itemsKind, List<string> items) = ParseManifest(Str(r, 12));
                d.ItemsKind = itemsKind;
                d.Items = items;

                string status = Str(r, 10);
                // FailureReason is set only for failed, interrupted and cancelled runs, never for
                // success or running.
                if (status is "failed" or "interrupted" or "cancelled")
                    d.FailureReason = string.IsNullOrWhiteSpace(message) ? "No failure detail was recorded for this run." : message;

                // The Note and ItemsKind fallbacks apply only when the manifest produced no names.
                // A restore's message is shown as the note because restores record their file list
                // there.
                if (d.Items.Count == 0)
                {
                    if (d.Direction == "restore" && !string.IsNullOrWhiteSpace(message))
                        d.Note = message; // restores keep their file list in the message, not the manifest
                    else
                        d.Note = kind == "database"
                            ? "Per-database list wasn't recorded for this run. The source endpoint above identifies the database(s)."
                            : "Per-file list wasn't recorded for this run.";
                    if (string.IsNullOrEmpty(d.ItemsKind))
                        d.ItemsKind = kind == "database" ? "Databases" : kind == "file" ? "Files / folders" : "";
                }

                // Performance timeline for this run, chronological, for the detail charts.
                try
                {
                    // This opens a second connection while the outer reader is still open on the
                    // first. Any exception in this block is swallowed, so Perf keeps whatever
                    // points were added before the failure, or stays empty.
                    using (SqliteConnection perfConn = Open())
                    using (SqliteCommand perfCmd = perfConn.CreateCommand())
                    {
                        perfCmd.CommandText = @"SELECT stage, title, ts_utc, sys_cpu_pct, sys_ram_pct, proc_cpu_pct, proc_ram_mb, parallel_jobs, parallel_count
                      FROM run_perf WHERE execution_id = $id ORDER BY id";
                        perfCmd.Parameters.AddWithValue("$id", executionId);
                        using SqliteDataReader pr = perfCmd.ExecuteReader();
                        while (pr.Read())
                        {
                            string raw = Str(pr, 2);
                            // RoundtripKind keeps a 'Z' or offset suffix. Zone-less text parses as
                            // Unspecified, which ToLocalTime treats as UTC. Unparseable text is
                            // shown raw.
                            string time = DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out DateTime ts)
                                ? ts.ToLocalTime().ToString("HH:mm:ss") : raw;
                            d.Perf.Add(new PerfPoint
                            {
                                Stage = Str(pr, 0),
                                Title = Str(pr, 1),
                                Time = time,
                                SysCpu = pr.IsDBNull(3) ? 0 : pr.GetDouble(3),
                                SysRam = pr.IsDBNull(4) ? 0 : pr.GetDouble(4),
                                ProcCpu = pr.IsDBNull(5) ? 0 : pr.GetDouble(5),
                                ProcRamMb = pr.IsDBNull(6) ? 0 : pr.GetDouble(6),
                                Parallel = Str(pr, 7),
                                ParallelCount = pr.IsDBNull(8) ? 0 : (int)pr.GetInt64(8),
                            });
                        }
                    }
                }
                catch { }

                // Stage throughput (MB/s per pipeline stage — archive / encrypt / upload / download).
                try
                {
                    using (SqliteConnection stConn = Open())
                    using (SqliteCommand stCmd = stConn.CreateCommand())
                    {
                        stCmd.CommandText = "SELECT stage, duration_ms, bytes, mbps FROM run_stage WHERE execution_id = $id ORDER BY id";
                        stCmd.Parameters.AddWithValue("$id", executionId);
                        using SqliteDataReader sr = stCmd.ExecuteReader();
                        while (sr.Read())
                        {
                            long durMs = sr.IsDBNull(1) ? 0L : sr.GetInt64(1);
                            long bytes = sr.IsDBNull(2) ? 0L : sr.GetInt64(2);
                            double mbps = sr.IsDBNull(3) ? 0d : sr.GetDouble(3);
                            d.Stages.Add(new StagePoint
                            {
                                Stage = Str(sr, 0),
                                Duration = durMs > 0 ? Dur(sr, 1) : "",
                                Size = bytes > 0 ? HumanBytes(bytes) : "",
                                Throughput = mbps > 0 ? $"{mbps:0.0} MB/s" : "",
                            });
                        }
                    }
                }
                catch { }
                return d;
            }
        }

        /// <summary>Pulls the per-file / per-database names out of a manifest JSON. The
        /// shape is recognised from the collection it lives in ("databases" / "members" →
        /// Databases; "folders" → Folders; "entries" / "files" / "items" / "paths" / "tree" /
        /// "snapshot" → Files); otherwise the collection yielding the most names is taken as Files.</summary>
        private static (string Kind, List<string> Items) ParseManifest(string manifest)
        {
            var items = new List<string>();
            if (string.IsNullOrWhiteSpace(manifest)) return ("", items);

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(manifest);
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return ("", items);

                List<string>? best = null;
                foreach (var prop in root.EnumerateObject())
                {
                    var v = prop.Value;
                    if (v.ValueKind != System.Text.Json.JsonValueKind.Array &&
                        v.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    var names = new List<string>();
                    CollectNames(v, names);
                    if (names.Count == 0) continue;

                    string kind = prop.Name.ToLowerInvariant() switch
                    {
                        "databases" or "members" => "Databases",
                        "folders" => "Folders",
                        "entries" or "files" or "items" or "paths" or "tree" or "snapshot" => "Files",
                        _ => ""
                    };
                    if (kind.Length > 0) return (kind, Trim(names, 500));
                    // The strict comparison means that when two unrecognised collections tie, the
                    // earlier one is kept.
                    if (best is null || names.Count > best.Count) best = names;
                }

                // Last resort: whichever collection produced the most name-bearing entries.
                if (best is { Count: > 0 }) return ("Files", Trim(best, 500));
            }
            catch { /* unparseable — fall back to the job's source */ }

            return ("", items);
        }

        /// <summary>
        /// For an array, each element contributes its ElementName. For an object, the property
        /// names themselves are the items, e.g. a map keyed by file name. Nested containers are not
        /// descended into, and collection stops at 500 names.
        /// </summary>
        private static void CollectNames(System.Text.Json.JsonElement container, List<string> items)
        {
            if (container.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var el in container.EnumerateArray())
                {
                    string? name = ElementName(el);
                    if (!string.IsNullOrEmpty(name)) items.Add(name!);
                    if (items.Count >= 500) return;
                }
            }
            else if (container.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var prop in container.EnumerateObject())
                {
                    if (!string.IsNullOrEmpty(prop.Name)) items.Add(prop.Name);
                    if (items.Count >= 500) return;
                }
            }
        }

        /// <summary>A display name for one entry, no matter how the manifest dresses it up
        /// ("name", "database", "path", "file", "relativePath", and so on).</summary>
        private static string? ElementName(System.Text.Json.JsonElement el)
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.String) return el.GetString();
            if (el.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // The key order is the priority. "name" beats "path", so an entry carrying both
                // shows its name. Only non-empty string values count, so numeric names are
                // skipped.
                foreach (var key in new[] { "name", "Name", "database", "Database", "relativePath", "RelativePath",
                                            "path", "Path", "file", "File", "absolutePath", "AbsolutePath" })
                    if (el.TryGetProperty(key, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        string? v = p.GetString();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
            }
            return null;
        }

        /// <summary>
        /// Returns the same list instance when it is within max, otherwise a copy of the first max
        /// items.
        /// </summary>
        private static List<string> Trim(List<string> list, int max)
            => list.Count > max ? list.GetRange(0, max) : list;

        /// <summary>
        /// Runs one query on its own connection and maps each row. When key is given, one key is
        /// added per row so RowKeys lines up with Rows.
        /// </summary>
        private TableReport Table(string title, string subtitle, string[] headers, string sql,
            (string name, object value)[] ps, Func<SqliteDataReader, object[]> map,
            Func<SqliteDataReader, long?>? key = null)
        {
            var t = new TableReport { Title = title, Subtitle = subtitle, Headers = headers };
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach ((string name, object value) in ps) cmd.Parameters.AddWithValue(name, value);
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    t.Rows.Add(map(r));
                    if (key != null) t.RowKeys.Add(key(r));
                }
            }
            return t;
        }

        /// <summary>Every run that didn't end in success, with an automatic cause category
        /// derived from the status / failure message, plus generated insights (top cause,
        /// worst job, trend) so the report reads as analysis rather than a raw log.</summary>
        private TableReport FailureReport(DateTime fromUtc, DateTime toUtc)
        {
            var t = new TableReport
            {
                Title = "Failure Analysis",
                Subtitle = "Failed, interrupted and cancelled runs — with automatic cause analysis",
                Headers = new[] { "Job", "Type", "Started", "Status", "Likely cause", "Detail" },
            };

            // Rows are collected in full before the table is filled, so the insights can scan them
            // after the reader closes. Because of the 500 limit, the insights only cover the
            // newest 500 failures in the range.
            var rows = new List<FailRow>();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT e.id, COALESCE(j.name,'(ad-hoc)'), e.direction, COALESCE(j.data_kind,''),
                             e.started_at, e.status, COALESCE(e.message,'')
                      FROM executions e LEFT JOIN jobs j ON j.id = e.job_id
                      WHERE e.status IN ('failed','interrupted','cancelled')
                            AND e.started_at >= $from AND e.started_at < $to
                      ORDER BY e.started_at DESC LIMIT 500";
                cmd.Parameters.AddWithValue("$from", Stamp(fromUtc));
                cmd.Parameters.AddWithValue("$to", Stamp(toUtc));
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string direction = Str(r, 2), kind = Str(r, 3);
                    string status = Str(r, 5), message = Str(r, 6);
                    rows.Add(new FailRow
                    {
                        Id = r.GetInt64(0),
                        Job = Str(r, 1),
                        Type = (direction == "restore" ? "Restore" : "Backup")
                               + (string.IsNullOrEmpty(KindLabel(kind)) ? "" : " · " + KindLabel(kind)),
                        StartedUtc = ParseUtc(Str(r, 4)),
                        Status = status,
                        Category = ClassifyFailure(status, message),
                        Message = message,
                    });
                }
            }

            foreach (FailRow row in rows)
            {
                t.Rows.Add(new object[]
                {
                    row.Job, row.Type, row.StartedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm"),
                    Cap(row.Status), row.Category, Ellipsize(row.Message, 80)
                });
                t.RowKeys.Add(row.Id);
            }

            t.Insights = BuildFailureInsights(rows, fromUtc, toUtc);
            return t;
        }

        /// <summary>Buckets a failure by its status and message keywords so the report can
        /// group causes; first match wins. An empty message is "Unspecified", an unmatched one "Other".</summary>
        private static string ClassifyFailure(string status, string message)
        {
            // The first match wins, so order matters. "sql server connection refused" is SQL /
            // database because that test precedes Network. "connection timed out" is Timeouts.
            // "database not found" is SQL / database, not Missing path.
            string s = (status ?? "").ToLowerInvariant();
            if (s == "cancelled") return "Cancelled";
            if (s == "interrupted") return "Interrupted (service stop)";

            string m = (message ?? "").ToLowerInvariant();
            if (m.Length == 0) return "Unspecified";

            if (ContainsAny(new[] { "timeout", "timed out" }, m)) return "Timeouts";
            if (ContainsAny(new[] { "no space", "disk full", "not enough space", "insufficient disk", "quota" }, m)) return "Disk / quota";
            if (ContainsAny(new[] { "login failed", "access is denied", "access denied", "unauthorized", "forbidden",
                          "credential", "bad password", "wrong password" }, m)) return "Auth / permissions";
            if (ContainsAny(new[] { "sql", "database", "backup device", "named pipes", "tcp provider", "deadlock" }, m)) return "SQL / database";
            // Matching is by plain substring, so "ftp" also matches inside "sftp". A "snapshot"
            // message mentioning a connection lands here before the VSS test is reached.
            if (ContainsAny(new[] { "ftp", "sftp", "ssl", "tls", "connection", "network", "unreachable", "refused",
                          "socket", "no such host", "could not connect", "resolve" }, m)) return "Network / transport";
            if (ContainsAny(new[] { "vss", "shadow copy", "snapshot" }, m)) return "VSS / snapshot";
            if (ContainsAny(new[] { "not found", "does not exist", "no such file", "cannot find", "missing" }, m)) return "Missing path / file";
            if (ContainsAny(new[] { "7z", "7-zip", "archive", "compress" }, m)) return "Archive / compression";
            return "Other";
        }

        /// <summary>Headline points for the failure report: count, dominant cause, most
        /// affected job, and whether the failures are rising or easing versus the prior half.</summary>
        private static List<string> BuildFailureInsights(List<FailRow> rows, DateTime fromUtc, DateTime toUtc)
        {
            var insights = new List<string>();
            if (rows.Count == 0)
            {
                insights.Add("No failed, interrupted or cancelled runs in this period — every run succeeded.");
                return insights;
            }

            int total = rows.Count;
            // Jobs are counted by display name, so every run without a job collapses into the
            // single "(ad-hoc)" entry.
            int jobs = rows.Select(x => x.Job).Distinct().Count();
            insights.Add($"{total} failed run{(total == 1 ? "" : "s")} across {jobs} job{(jobs == 1 ? "" : "s")} in this period.");

            var byCategory = rows.GroupBy(x => x.Category)
                                 .Select(g => (cat: g.Key, n: g.Count()))
                                 .OrderByDescending(t => t.n).ThenBy(t => t.cat).ToList();
            (string cat, int n) top = byCategory[0];
            // For example, 3 of 7 runs gives 42.86, which rounds to "43%".
            int pct = (int)Math.Round(100.0 * top.n / total);
            string topLine = $"Top cause: {top.cat} — {top.n} of {total} ({pct}%)";
            if (byCategory.Count > 1) topLine += $"; next: {byCategory[1].cat} ({byCategory[1].n})";
            insights.Add(topLine + ".");

            var byJob = rows.GroupBy(x => x.Job)
                            .Select(g => (job: g.Key, n: g.Count()))
                            .OrderByDescending(t => t.n).ThenBy(t => t.job).ToList();
            (string job, int n) worst = byJob[0];
            // A single-failure job is not called out, since every job in the list has at least one
            // failure.
            if (worst.n > 1) insights.Add($"Most affected job: “{worst.job}” with {worst.n} failures.");

            DateTime mid = fromUtc.AddTicks((toUtc - fromUtc).Ticks / 2);
            int first = rows.Count(x => x.StartedUtc < mid);
            int second = total - first;
            // The change must be at least a fifth of the smaller half, and at least 1. For
            // example, 10 earlier vs 12 later differs by 2 ≥ 2 and reads as rising, while 10 vs 11
            // differs by 1 < 2 and reads as steady.
            if (second > first && (second - first) >= Math.Max(1, first / 5))
                insights.Add($"Trend: rising — {second} in the later half of the range vs {first} in the earlier half. Look at what changed recently.");
            else if (first > second && (first - second) >= Math.Max(1, second / 5))
                insights.Add($"Trend: easing — {second} in the later half vs {first} earlier.");
            else
                insights.Add($"Trend: steady — {first} earlier vs {second} later.");

            // Advice is only for the top cause. "Other" and "Unspecified" map to "" and add no
            // line.
            string rec = RecommendationFor(top.cat);
            if (rec.Length > 0) insights.Add("Suggested first check: " + rec);
            return insights;
        }

        private static string RecommendationFor(string category) => category switch
        {
            "Network / transport" => "confirm the destination endpoint is reachable (host, port, firewall) and its credentials are current.",
            "Auth / permissions" => "re-check the stored username/password and the account's write permission on the destination.",
            "SQL / database" => "verify SQL Server is reachable and the login can back up the selected databases.",
            "Disk / quota" => "free space on the destination (or the local staging folder) — the volume looks full.",
            "VSS / snapshot" => "ensure the Volume Shadow Copy service is running; the service runs as SYSTEM so it normally can snapshot.",
            "Missing path / file" => "confirm the source path still exists and is reachable by the service account.",
            "Archive / compression" => "check the 7-Zip binaries are deployed beside the exe and the staging folder is writable.",
            "Timeouts" => "check network stability; large sets may need a wider window or a nearer destination.",
            "Cancelled" => "these were stopped by a user or a service restart — not true failures.",
            "Interrupted (service stop)" => "the agent stopped mid-run; these are picked up again on the next schedule.",
            _ => "",
        };

        /// <summary>
        /// Zone-less text is taken as UTC and the result has Kind Utc. Unparseable or empty text
        /// gives DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime ParseUtc(string raw)
            => DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                                 DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)
                ? dt : DateTime.MinValue;

        private static string Ellipsize(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks are flattened before measuring. With max 80, a 100-character message
            // keeps 79 characters (minus trailing spaces) plus "…", so the cell never exceeds 80.
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, max - 1).TrimEnd() + "…";
        }

        private sealed class FailRow
        {
            public long Id;
            public string Job = "", Type = "", Status = "", Category = "", Message = "";
            public DateTime StartedUtc;
        }

        // ---------------- Dashboard card sparklines (day-bucketed) ----------------

        /// <summary>Per-day series feeding the tiny sparklines on the dashboard's KPI cards.</summary>
        public sealed class CardSparks
        {
            public double[] Success = Array.Empty<double>();   // successful backups per day
            public double[] Failed = Array.Empty<double>();    // failed + interrupted + cancelled per day
            public double[] Restores = Array.Empty<double>();  // restores per day
            public double[] Protected = Array.Empty<double>(); // bytes protected (completed sets) per day
            public double[] Alerts = Array.Empty<double>();    // failure-level alerts raised per day
            public double[] Storage = Array.Empty<double>();   // bytes of archives stored per day
        }

        /// <summary>One sparkline value per day in the range, oldest first — zero on days with
        /// no activity so card and chart share the same steady rhythm.</summary>
        public CardSparks GetSparklines(DateTime fromUtc, DateTime toUtc)
        {
            var keys = new List<string>();
            for (DateTime d = fromUtc.Date; d < toUtc.Date.AddDays(1); d = d.AddDays(1))
                keys.Add(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // If toUtc's date is before fromUtc's there are no keys, yet every array still gets
            // one zero slot, so the sparklines are never empty. All six arrays always share the
            // same length.
            int n = Math.Max(keys.Count, 1);
            var idx = new Dictionary<string, int>();
            for (int i = 0; i < keys.Count; i++) idx[keys[i]] = i;

            var s = new CardSparks
            {
                Success = new double[n],
                Failed = new double[n],
                Restores = new double[n],
                Protected = new double[n],
                Alerts = new double[n],
                Storage = new double[n],
            };

            string f = Stamp(fromUtc), t = Stamp(toUtc);
            using (SqliteConnection c = Open())
            {
                FillTwo(c, idx, s.Success, s.Failed, @"SELECT substr(started_at,1,10) d,
                         SUM(CASE WHEN status='success' THEN 1 ELSE 0 END),
                         SUM(CASE WHEN status IN ('failed','interrupted','cancelled') THEN 1 ELSE 0 END)
                  FROM executions WHERE direction='backup' AND started_at>=$from AND started_at<$to GROUP BY d", f, t);
                FillOne(c, idx, s.Restores, "SELECT substr(started_at,1,10) d, COUNT(*) FROM restore_history WHERE started_at>=$from AND started_at<$to GROUP BY d", f, t);
                // Protected and Storage are bucketed by created_at inside the range, whereas the
                // dashboard totals for the same measures are all-time.
                FillOne(c, idx, s.Protected, "SELECT substr(created_at,1,10) d, COALESCE(SUM(size_bytes),0) FROM backup_sets WHERE status='complete' AND created_at>=$from AND created_at<$to GROUP BY d", f, t);
                // Failure-level alerts are counted whether or not they have been read, unlike the
                // dashboard's unread counts.
                FillOne(c, idx, s.Alerts, "SELECT substr(ts,1,10) d, COUNT(*) FROM notifications WHERE level='failure' AND ts>=$from AND ts<$to GROUP BY d", f, t);
                // A row whose day is not among the range keys has no slot and is discarded.
                FillOne(c, idx, s.Storage, "SELECT substr(created_at,1,10) d, COALESCE(SUM(size_bytes),0) FROM archives WHERE created_at>=$from AND created_at<$to GROUP BY d", f, t);
            }
            return s;
        }

        private static void FillOne(SqliteConnection c, Dictionary<string, int> idx, double[] arr, string sql,
            string from, string to)
        {
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using SqliteDataReader r = cmd.ExecuteReader();
            // Values are assigned, not added, which relies on the GROUP BY returning at most one
            // row per day.
            while (r.Read())
                if (idx.TryGetValue(r.IsDBNull(0) ? "" : r.GetString(0), out int i))
                    arr[i] = r.IsDBNull(1) ? 0 : Convert.ToDouble(r.GetValue(1));
        }

        private static void FillTwo(SqliteConnection c, Dictionary<string, int> idx, double[] a1, double[] a2,
            string sql, string from, string to)
        {
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
                if (idx.TryGetValue(r.IsDBNull(0) ? "" : r.GetString(0), out int i))
                {
                    a1[i] = r.IsDBNull(1) ? 0 : Convert.ToDouble(r.GetValue(1));
                    a2[i] = r.IsDBNull(2) ? 0 : Convert.ToDouble(r.GetValue(2));
                }
        }

        /// <summary>
        /// The value is narrowed from long with a plain cast.
        /// </summary>
        private static int ScalarInt(SqliteConnection c, string sql, params (string, object)[] ps)
            => (int)ScalarLong(c, sql, ps);

        private static long ScalarLong(SqliteConnection c, string sql, params (string, object)[] ps)
        {
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach ((string n, object v) in ps) cmd.Parameters.AddWithValue(n, v);
            object? o = cmd.ExecuteScalar();
            // No row and a NULL value both come back as 0.
            return o == null || o is DBNull ? 0L : Convert.ToInt64(o);
        }

        private static string? ScalarText(SqliteConnection c, string sql, params (string, object)[] ps)
        {
            using SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach ((string n, object v) in ps) cmd.Parameters.AddWithValue(n, v);
            object? o = cmd.ExecuteScalar();
            // No row or a NULL value gives null, which the capacity parse treats as unset.
            return o == null || o is DBNull ? null : o.ToString();
        }

        private static string Str(SqliteDataReader r, int i)
            => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";

        /// <summary>
        /// Only the first character is upper-cased and the rest is left as stored. Null or "" is
        /// returned unchanged.
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>Maps a backup mode ("full"/"differential"/"incremental"/"log"/"copyonly") to a friendly label.</summary>
        private static string ModeLabel(string m) => (m ?? "").Trim().ToLowerInvariant() switch
        {
            "full" => "Full",
            "differential" => "Differential",
            "incremental" => "Incremental",
            "log" => "Transaction Log",
            "copyonly" => "Copy-Only",
            "" => "",
            _ => Cap(m),
        };

        /// <summary>Maps a job's data kind ("file"/"database") to the friendlier "Files"/"Database".</summary>
        private static string KindLabel(string k) => k == "database" ? "Database" : k == "file" ? "Files" : (string.IsNullOrEmpty(k) ? "" : Cap(k));

        /// <summary>The Items cell: for a restore the file count recorded in its message; otherwise
        /// what the manifest lists (database names or a count); failing that, a label by data kind.</summary>
        private static string ItemsLabel(string dir, string kind, string message, string manifest)
        {
            if (dir == "restore")
            {
                // restore message looks like "Restored N files to …"
                var m = Regex.Match(message ?? "", @"(\d+)\s*file");
                if (m.Success) return m.Groups[1].Value + " files";
            }
            (string itemsKind, List<string> items) = ParseManifest(manifest);
            if (items.Count > 0)
            {
                if (itemsKind == "Databases")
                    return items.Count > 6 ? items.Count + " databases" : string.Join(", ", items);
                return items.Count + (itemsKind == "Folders" ? " folders" : " files");
            }
            return kind == "database" ? "Database(s)" : kind == "file" ? "Files / folders" : "";
        }

        private static string Ts(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return "";
            string raw = Convert.ToString(r.GetValue(i)) ?? "";
            // Stored text is taken as UTC and shown in local time. Unparseable text is shown raw,
            // and NULL shows blank.
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)
                ? dt.ToLocalTime().ToString("dd MMM yyyy HH:mm") : raw;
        }

        private static string Dur(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return "";
            double ms = Convert.ToDouble(r.GetValue(i));
            // For example, 950 gives "950 ms", 12,345 gives "12.3 s", and 150,000 gives "2.5 min".
            // There is no hours unit, so long runs stay in minutes.
            return ms < 1000 ? $"{ms:0} ms" : ms < 60_000 ? $"{ms / 1000:0.0} s" : $"{ms / 60_000:0.0} min";
        }

        private static string Bytes(SqliteDataReader r, int i)
            => r.IsDBNull(i) ? "" : HumanBytes(Convert.ToInt64(r.GetValue(i)));

        private static string Mbps(SqliteDataReader r, int i)
            => r.IsDBNull(i) ? "" : $"{Convert.ToDouble(r.GetValue(i)):0.0} MB/s";

        private static string HumanBytes(long b)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double v = b; int u = 0;
            // Units are 1024-based and stop at PB. For example, 1536 gives "1.5 KB" and 1,048,576
            // gives "1 MB" because "0.#" drops a zero decimal. Negative values stay in B.
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return $"{v:0.#} {units[u]}";
        }

        // ---------------- Performance report ----------------

        /// <summary>Per-run peaks (machine CPU/RAM, own process CPU/RAM, parallel jobs and the
        /// best stage throughput), oldest first and capped at 60 runs, for the performance chart.</summary>
        public List<PerfBar> GetPerformanceSeries(DateTime fromUtc, DateTime toUtc)
        {
            var list = new List<PerfBar>();
            string f = Stamp(fromUtc), t = Stamp(toUtc);
            try
            {
                using SqliteConnection c = Open();
                using SqliteCommand cmd = c.CreateCommand();
                // Inner-joining from run_perf means only runs with at least one telemetry sample
                // appear. Ascending order with LIMIT 60 keeps the 60 earliest runs in the range,
                // not the latest.
                cmd.CommandText = @"SELECT COALESCE(j.name,'(ad-hoc)'), e.direction, e.started_at,
                             MAX(p.sys_cpu_pct), MAX(p.sys_ram_pct), MAX(p.proc_cpu_pct), MAX(p.proc_ram_mb),
                             MAX(p.parallel_count),
                             (SELECT MAX(s.mbps) FROM run_stage s WHERE s.execution_id = e.id)
                      FROM run_perf p
                      JOIN executions e ON e.id = p.execution_id
                      LEFT JOIN jobs j ON j.id = e.job_id
                      WHERE e.started_at >= $from AND e.started_at < $to
                      GROUP BY p.execution_id
                      ORDER BY e.started_at ASC
                      LIMIT 60";
                cmd.Parameters.AddWithValue("$from", f);
                cmd.Parameters.AddWithValue("$to", t);
                using SqliteDataReader r = cmd.ExecuteReader();
                // D reads from the reader currently positioned by the loop below. A NULL peak
                // becomes 0.
                double D(int i) => r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i));
                while (r.Read())
                {
                    list.Add(new PerfBar
                    {
                        Job = Str(r, 0),
                        Type = Cap(Str(r, 1)),
                        Started = Ts(r, 2),
                        SysCpu = D(3),
                        SysRam = D(4),
                        ProcCpu = D(5),
                        ProcRamMb = D(6),
                        Parallel = r.IsDBNull(7) ? 0 : (int)r.GetInt64(7),
                        Mbps = D(8),
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>Every measured run with its machine CPU/RAM peaks, its own process usage
        /// peaks, and the parallel jobs captured at its worst moment. Rows click through to the
        /// per-run detail (RowKeys = execution id).</summary>
        private TableReport PerformanceReport(DateTime fromUtc, DateTime toUtc)
        {
            string f = Stamp(fromUtc), t = Stamp(toUtc);
            string sql = @"SELECT COALESCE(j.name,'(ad-hoc)'), e.direction, e.started_at,
                         MAX(p.sys_cpu_pct), MAX(p.sys_ram_pct), MAX(p.proc_cpu_pct), MAX(p.proc_ram_mb),
                         MAX(p.parallel_count),
                         (SELECT x.parallel_jobs FROM run_perf x WHERE x.execution_id = e.id ORDER BY x.parallel_count DESC, x.id LIMIT 1),
                         (SELECT MAX(s.mbps) FROM run_stage s WHERE s.execution_id = e.id),
                         e.status, e.id
                  FROM run_perf p
                  JOIN executions e ON e.id = p.execution_id
                  LEFT JOIN jobs j ON j.id = e.job_id
                  WHERE e.started_at >= $from AND e.started_at < $to
                  GROUP BY p.execution_id
                  ORDER BY e.started_at DESC
                  LIMIT 500";
            TableReport tr = Table("Performance",
                "Peak CPU / RAM and throughput per run, with any jobs that ran in parallel",
                new[] { "Job", "Type", "Started", "Peak CPU", "Peak RAM", "Proc CPU", "Proc RAM", "Throughput", "Parallel" },
                sql, new[] { ("$from", (object)f), ("$to", (object)t) },
                r =>
                {
                    int parallel = r.IsDBNull(7) ? 0 : (int)r.GetInt64(7);
                    string overlap = Str(r, 8);
                    // For example, 0 shows "—", 2 with no names shows "2", and 2 with names shows
                    // "2 · " followed by the names.
                    string parCell = parallel <= 0 ? "—"
                        : string.IsNullOrWhiteSpace(overlap) ? parallel.ToString() : parallel + " · " + overlap;
                    string tput = r.IsDBNull(9) || Convert.ToDouble(r.GetValue(9)) <= 0d ? "—" : Mbps(r, 9);
                    return new object[]
                    {
                        Str(r, 0), Cap(Str(r, 1)), Ts(r, 2),
                        Pct(r, 3), Pct(r, 4), Pct(r, 5), Mb(r, 6),
                        tput,
                        parCell,
                    };
                },
                r => r.IsDBNull(11) ? null : r.GetInt64(11));
            tr.Insights = BuildPerfInsights(fromUtc, toUtc);
            return tr;
        }

        /// <summary>One decimal-free cell for a percentage column.</summary>
        private static string Pct(SqliteDataReader r, int i)
            => r.IsDBNull(i) ? "—" : Math.Round(r.GetDouble(i)).ToString("0") + "%";

        /// <summary>One whole-MB cell for the process-RAM column.</summary>
        private static string Mb(SqliteDataReader r, int i)
            => r.IsDBNull(i) ? "—" : Math.Round(r.GetDouble(i)).ToString("0") + " MB";

        /// <summary>Headline points for the performance report: biggest CPU/RAM spike across the
        /// range, how busy the schedule got, and the fastest transfer.</summary>
        private List<string> BuildPerfInsights(DateTime fromUtc, DateTime toUtc)
        {
            var insights = new List<string>();
            try
            {
                string f = Stamp(fromUtc), t = Stamp(toUtc);
                using SqliteConnection c = Open();

                // How many runs were measured, and how many actually overlapped another job.
                int total = 0, overlapped = 0, maxParallel = 0;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    // total is the number of runs with telemetry. overlapped counts runs whose
                    // peak parallel_count was above zero. The COALESCE keeps maxParallel at 0 when
                    // nothing matched.
                    cmd.CommandText = @"SELECT COUNT(*), SUM(CASE WHEN mp > 0 THEN 1 ELSE 0 END), COALESCE(MAX(mp),0)
                          FROM (SELECT MAX(parallel_count) mp FROM run_perf p JOIN executions e ON e.id=p.execution_id
                                WHERE e.started_at>=$from AND e.started_at<$to GROUP BY p.execution_id)";
                    cmd.Parameters.AddWithValue("$from", f);
                    cmd.Parameters.AddWithValue("$to", t);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        total = (int)r.GetInt64(0);
                        overlapped = r.IsDBNull(1) ? 0 : (int)r.GetInt64(1);
                        maxParallel = (int)r.GetInt64(2);
                    }
                }
                if (total == 0)
                {
                    insights.Add("No performance telemetry was captured in this period yet.");
                    return insights;
                }

                // Worst machine CPU spike, and what was running at that moment.
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"SELECT p.sys_cpu_pct, COALESCE(j.name,'(ad-hoc)')
                          FROM run_perf p JOIN executions e ON e.id=p.execution_id LEFT JOIN jobs j ON j.id=e.job_id
                          WHERE e.started_at>=$from AND e.started_at<$to ORDER BY p.sys_cpu_pct DESC LIMIT 1";
                    cmd.Parameters.AddWithValue("$from", f);
                    cmd.Parameters.AddWithValue("$to", t);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    if (r.Read() && !r.IsDBNull(0))
                        insights.Add($"Peak machine CPU hit {Math.Round(r.GetDouble(0))}% during “{Str(r, 1)}”.");
                }
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"SELECT p.sys_ram_pct, COALESCE(j.name,'(ad-hoc)')
                          FROM run_perf p JOIN executions e ON e.id=p.execution_id LEFT JOIN jobs j ON j.id=e.job_id
                          WHERE e.started_at>=$from AND e.started_at<$to ORDER BY p.sys_ram_pct DESC LIMIT 1";
                    cmd.Parameters.AddWithValue("$from", f);
                    cmd.Parameters.AddWithValue("$to", t);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    if (r.Read() && !r.IsDBNull(0))
                        insights.Add($"Peak machine RAM reached {Math.Round(r.GetDouble(0))}% (during “{Str(r, 1)}”).");
                }

                insights.Add(overlapped > 0
                    ? $"{overlapped} of {total} run(s) overlapped another job — up to {maxParallel + 1} running at once."
                    : $"All {total} run(s) ran on their own — no two jobs overlapped.");

                // Fastest transfer (MB/s) across any pipeline stage, with its span.
                try
                {
                    using SqliteCommand cmd = c.CreateCommand();
                    cmd.CommandText = @"SELECT s.mbps, s.stage, COALESCE(j.name,'(ad-hoc)')
                          FROM run_stage s JOIN executions e ON e.id=s.execution_id LEFT JOIN jobs j ON j.id=e.job_id
                          WHERE e.started_at>=$from AND e.started_at<$to AND s.mbps > 0
                          ORDER BY s.mbps DESC LIMIT 1";
                    cmd.Parameters.AddWithValue("$from", f);
                    cmd.Parameters.AddWithValue("$to", t);
                    using SqliteDataReader r = cmd.ExecuteReader();
                    if (r.Read() && !r.IsDBNull(0))
                        insights.Add($"Peak throughput {r.GetDouble(0):0.0} MB/s ({Str(r, 1)} stage of “{Str(r, 2)}”).");
                }
                catch { }

                // The run count is inserted last but placed first. If any earlier step throws, the
                // outer catch returns the partial list without this headline.
                insights.Insert(0, total == 1 ? "1 run measured in this period." : $"{total} runs measured in this period.");
            }
            catch { }
            return insights;
        }

        /// <summary>
        /// The substring test is ordinal and case-sensitive, so the message must be lower-cased
        /// before calling, as ClassifyFailure does.
        /// </summary>
        private static bool ContainsAny(string[] keys, string text)
        {
            foreach (string k in keys)
                if (text.Contains(k)) return true;
            return false;
        }
    }
}
