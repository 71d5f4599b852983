using System.Globalization;
using Microsoft.Data.Sqlite;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity.Services;

// Real implementation of the Jobs-page data source: reads the workspace database.
// Details include every destination and the job's live status (from an in-flight
// spool entry or the latest execution / restore).
public class SqliteJobStore : IJobStore
{
    private readonly string _dbPath;

    public SqliteJobStore(string? dbPath = null)
    {
        _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
        // A failure to create the directory is ignored, and any later open reports its own error.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        }
        catch
        {
        }
    }

    public IReadOnlyList<JobInfo> GetJobs()
    {
        var jobs = new List<JobInfo>();
        // A missing database file yields an empty list. The file is opened read-only and is never
        // created here.
        if (!File.Exists(_dbPath))
            return jobs;

        using var conn = VelocityDb.Open(_dbPath, readOnly: true);
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT j.id, j.name, j.direction, j.data_kind, j.backup_mode, j.enabled, " +
                              "se.name, j.compression_level, j.chunk_size_mb, j.cpu_throttle, j.upload_bw_mb, " +
                              "j.retention_days, j.encrypt_names, j.verify_after " +
                              "FROM jobs j LEFT JOIN endpoints se ON se.id = j.source_endpoint_id ORDER BY j.id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                jobs.Add(new JobInfo
                {
                    Id = r.GetInt64(0),
                    Name = r.GetString(1),
                    Direction = r.GetString(2),
                    DataKind = r.GetString(3),
                    BackupMode = r.GetString(4),
                    Enabled = r.GetInt64(5) != 0,
                    SourceLine = r.IsDBNull(6) ? "(no source)" : r.GetString(6),
                    CompressionLevel = (int)r.GetInt64(7),
                    ChunkSizeMb = (int)r.GetInt64(8),
                    CpuThrottle = r.GetString(9),
                    UploadBwMb = (int)r.GetInt64(10),
                    RetentionDays = r.IsDBNull(11) ? null : (int)r.GetInt64(11),
                    EncryptNames = r.GetInt64(12) != 0,
                    VerifyAfter = r.GetInt64(13) != 0
                });
            }
        }

        // Per-job details run only after the jobs reader above has been disposed.
        foreach (var j in jobs)
        {
            j.DestinationLine = LoadDestinations(conn, j.Id);
            j.DestinationPath = LoadDestinationPath(conn, j.Id);
            j.SourcePath = LoadSourcePath(conn, j.Id);
            j.ScheduleSummary = LoadSchedule(conn, j.Id);
            j.Schedule = LoadScheduleEdit(conn, j.Id);
            j.AlertEmail = LoadAlertEmail(conn, j.Id);
            j.History = LoadHistory(conn, j);
            ApplyStatus(conn, j);
        }

        return jobs;
    }

    public JobConfig? GetJobConfig(long jobId)
    {
        var cfg = new JobConfig();
        // A missing database or an unknown job id returns an empty config, never null.
        if (!File.Exists(_dbPath))
            return cfg;

        using var conn = VelocityDb.Open(_dbPath, readOnly: true);
        conn.Open();

        long? sourceEpId = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT name, direction, data_kind, backup_mode, compression_level, chunk_size_mb, cpu_throttle, upload_bw_mb, retention_days, encrypt_names, verify_after, source_endpoint_id FROM jobs WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return cfg;
            cfg.name = r.GetString(0);
            cfg.direction = r.GetString(1);
            cfg.data_kind = r.GetString(2);
            cfg.backup_mode = r.GetString(3);
            cfg.settings.compression_level = (int)r.GetInt64(4);
            cfg.settings.chunk_size_mb = (int)r.GetInt64(5);
            cfg.settings.cpu_throttle = r.GetString(6);
            cfg.settings.upload_bw_mb = (int)r.GetInt64(7);
            cfg.settings.retention_days = r.IsDBNull(8) ? null : (int)r.GetInt64(8);
            cfg.settings.encrypt_names = r.GetInt64(9) != 0;
            cfg.settings.verify_after = r.GetInt64(10) != 0;
            sourceEpId = r.IsDBNull(11) ? null : r.GetInt64(11);
        }

        cfg.alert_email = LoadAlertEmail(conn, jobId);

        if (sourceEpId != null)
            cfg.source = LoadEndpointConfig(conn, sourceEpId.Value);

        // Ids are collected before the endpoint loads, and ids with no endpoint row are skipped.
        var destIds = new List<long>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT endpoint_id FROM job_endpoints WHERE job_id=$id AND role='destination' ORDER BY sort_order;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) destIds.Add(r.GetInt64(0));
        }
        foreach (var eid in destIds)
        {
            var dest = LoadEndpointConfig(conn, eid);
            if (dest != null) cfg.destinations.Add(dest);
        }

        var edit = LoadScheduleEdit(conn, jobId);
        if (edit != null)
        {
            cfg.schedule = new JobConfigSchedule
            {
                frequency = edit.Frequency,
                weekdays_mask = edit.WeekdaysMask,
                monthdays_csv = edit.MonthDaysCsv,
                nth_ordinal = edit.Ordinal,
                nth_weekday = edit.NthWeekday,
                email = edit.Email,
                times = edit.Times
            };
        }
        return cfg;
    }

    private static string? LoadDestinationPath(SqliteConnection conn, long jobId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT e.config_json FROM job_endpoints je JOIN endpoints e ON e.id=je.endpoint_id " +
                          "WHERE je.job_id=$id AND je.role='destination' ORDER BY je.sort_order LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", jobId);
        var raw = cmd.ExecuteScalar();
        if (raw == null || raw is DBNull) return null;
        try
        {
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(raw.ToString()!);
            // V returns "" for a missing or blank key, so callers can test Length. It is only
            // called after the null check below.
            string V(string key) => dict!.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : "";
            if (dict == null) return null;
            var tk = V("targetKind").ToLowerInvariant();
            // A database target is recognised either by targetKind "database" or, when targetKind
            // is absent, by a non-blank engine key.
            if (tk == "database" || (tk.Length == 0 && !string.IsNullOrEmpty(V("engine"))))
            {
                var host = V("host");
                if (host.Length == 0) host = "localhost";
                var instance = V("instance");
                var port = V("port");
                // Port wins over instance. With host "db1": port "1433" gives "db1:1433", no port
                // and instance "X" gives "db1\X", and neither gives "db1".
                var display = !string.IsNullOrEmpty(port) ? host + ":" + port
                            : !string.IsNullOrEmpty(instance) ? host + "\\" + instance
                            : host;
                return "SQL Server · " + display;
            }
            if (tk == "gdrive")
                return "drive · " + (V("targetPath").Length > 0 ? V("targetPath") : V("folder"));
            if (tk == "datomidrive")
                return "Weltalio Drive";
            if (tk == "ftp")
                return "ftp · " + (V("targetPath").Length > 0 ? V("targetPath") : V("root"));
            // Fallback keys are tried in this order, and the first non-blank value wins.
            foreach (var k in new[] { "path", "folder", "root", "directory" })
                if (dict.TryGetValue(k, out var p) && !string.IsNullOrWhiteSpace(p)) return p;
        }
        catch { }
        return null;
    }

    private static string? LoadSourcePath(SqliteConnection conn, long jobId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT e.config_json FROM jobs j JOIN endpoints e ON e.id=j.source_endpoint_id WHERE j.id=$id;";
        cmd.Parameters.AddWithValue("$id", jobId);
        var raw = cmd.ExecuteScalar();
        if (raw == null || raw is DBNull) return null;
        try
        {
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(raw.ToString()!);
            if (dict == null) return null;

            // FTP / Google Drive / Weltalio Drive jobs store a single remote path. Check explicitly.
            if (dict.TryGetValue("sourceKind", out var sk))
            {
                if (string.Equals(sk, "ftp", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sk, "gdrive", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sk, "datomidrive", StringComparison.OrdinalIgnoreCase))
                {
                    // A remote source with a blank archivePath falls through to the folder checks
                    // below.
                    if (dict.TryGetValue("archivePath", out var ap) && !string.IsNullOrWhiteSpace(ap))
                        return (string.Equals(sk, "gdrive", StringComparison.OrdinalIgnoreCase) ? "drive · "
                             : string.Equals(sk, "datomidrive", StringComparison.OrdinalIgnoreCase) ? "Weltalio Drive · " : "ftp · ") + ap;
                }
            }

            // Local / Network folder sources.
            if (dict.TryGetValue("paths", out var pathsRaw) && !string.IsNullOrWhiteSpace(pathsRaw))
            {
                var folders = 0; var files = 0; string? firstPath = null;
                using var doc = System.Text.Json.JsonDocument.Parse(pathsRaw);
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var type = el.TryGetProperty("Type", out var typeEl) ? (typeEl.GetString() ?? "folder") : "folder";
                    // This keeps the first item that has a Path property, even when that property
                    // is JSON null.
                    if (firstPath == null && el.TryGetProperty("Path", out var pathEl)) firstPath = pathEl.GetString();
                    if (type == "file") files++; else folders++;
                }
                var total = folders + files;
                if (total == 1) return firstPath;
                if (total > 1) return $"{folders} folder(s) · {files} file(s)";
            }
            foreach (var k in new[] { "path", "folder", "root", "directory" })
                if (dict.TryGetValue(k, out var p) && !string.IsNullOrWhiteSpace(p)) return p;
        }
        catch { }
        return null;
    }

    private static string? LoadDbBackupType(SqliteConnection conn, long jobId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT e.config_json FROM jobs j JOIN endpoints e ON e.id=j.source_endpoint_id WHERE j.id=$id;";
        cmd.Parameters.AddWithValue("$id", jobId);
        var raw = cmd.ExecuteScalar();
        if (raw == null || raw is DBNull) return null;
        try
        {
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(raw.ToString()!);
            // The value is trimmed and lower-cased so callers see one spelling.
            if (dict != null && dict.TryGetValue("backuptype", out var bt) && !string.IsNullOrWhiteSpace(bt))
                return bt.Trim().ToLowerInvariant();
        }
        catch { }
        return null;
    }

    private static JobConfigEndpoint? LoadEndpointConfig(SqliteConnection conn, long endpointId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT provider_id, grp, kind, config_json FROM endpoints WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", endpointId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var ep = new JobConfigEndpoint
        {
            provider_id = r.IsDBNull(0) ? "" : r.GetString(0),
            group = r.IsDBNull(1) ? "" : r.GetString(1),
            kind = r.IsDBNull(2) ? "storage" : r.GetString(2),
        };
        // A NULL config becomes an empty dictionary, as does unparseable JSON. A NULL kind
        // defaults to "storage".
        var cfgJson = r.IsDBNull(3) ? "{}" : r.GetString(3);
        try
        {
            ep.config = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(cfgJson)
                        ?? new Dictionary<string, string>();
        }
        catch { ep.config = new Dictionary<string, string>(); }
        return ep;
    }

    private static string LoadDestinations(SqliteConnection conn, long jobId)
    {
        // This lists every job_endpoints row for the job whatever its role, in sort_order. Three
        // names "A", "B", "C" give "A  +2".
        var names = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT e.name FROM job_endpoints je JOIN endpoints e ON e.id = je.endpoint_id " +
                              "WHERE je.job_id = $id ORDER BY je.sort_order;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) names.Add(r.GetString(0));
            if (names.Count == 0) return "(no destination)";
            return names.Count == 1 ? names[0] : $"{names[0]}  +{names.Count - 1}";
        }
    }

    private static string LoadSchedule(SqliteConnection conn, long jobId)
    {
        string freq; long mask;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT frequency, weekdays_mask FROM schedules WHERE job_id = $id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            // A job with no schedule row is shown as "manual".
            if (!r.Read()) return "manual";
            freq = r.GetString(0);
            mask = r.IsDBNull(1) ? 0 : r.GetInt64(1);
        }

        var times = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT st.run_time FROM schedule_times st " +
                              "JOIN schedules s ON s.id = st.schedule_id WHERE s.job_id = $id ORDER BY st.run_time;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var t = r.GetString(0);                          // "HH:mm:ss"
                times.Add(t.Length >= 5 ? t.Substring(0, 5) : t);
            }
        }

        // Times "08:00" and "20:00" give "08:00 +1". Weekly with mask 5 and those times gives
        // "weekly Mon,Wed · 08:00 +1".
        var tstr = times.Count == 0 ? "" :
                   times.Count == 1 ? times[0] : $"{times[0]} +{times.Count - 1}";
        var wd = freq == "weekly" ? " " + Weekdays(mask) : "";
        return $"{freq}{wd} · {tstr}".Trim();
    }

    private static ScheduleEdit? LoadScheduleEdit(SqliteConnection conn, long jobId)
    {
        ScheduleEdit? edit;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT frequency, weekdays_mask, monthdays_csv, nth_ordinal, nth_weekday, email, enabled " +
                              "FROM schedules WHERE job_id=$id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            edit = new ScheduleEdit
            {
                Frequency = r.GetString(0),
                WeekdaysMask = r.IsDBNull(1) ? 0 : (int)r.GetInt64(1),
                MonthDaysCsv = r.IsDBNull(2) ? "" : r.GetString(2),
                Ordinal = r.IsDBNull(3) ? null : r.GetString(3),
                NthWeekday = r.IsDBNull(4) ? null : (int)r.GetInt64(4),
                Email = r.IsDBNull(5) ? null : r.GetString(5),
                Enabled = r.IsDBNull(6) || r.GetInt64(6) != 0,
            };
        }
        // Times are gathered across every schedule row of the job, not only the row read above,
        // and are kept in full rather than cut to HH:mm.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT st.run_time FROM schedule_times st JOIN schedules s ON s.id=st.schedule_id WHERE s.job_id=$id ORDER BY st.run_time;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) edit.Times.Add(r.GetString(0));
        }
        return edit;
    }

    /// <summary>
    /// Any query error, for example a missing alert_email column, yields null instead of failing
    /// the whole load.
    /// </summary>
    private static string? LoadAlertEmail(SqliteConnection conn, long jobId)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT alert_email FROM jobs WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", jobId);
            var v = cmd.ExecuteScalar();
            return v == null || v is DBNull ? null : v.ToString();
        }
        catch { return null; }
    }

    // Most recent executions AND restores, newest first. In plain terms each row says:
    // what ran, its outcome, when, how big and how fast. Backups live in `executions`,
    // restores in `restore_history` (rows already recorded in `executions` are skipped).
    private static List<ExecutionInfo> LoadHistory(SqliteConnection conn, JobInfo j)
    {
        var list = new List<ExecutionInfo>();
        using var cmd = conn.CreateCommand();
        // Running executions are left out, and restore rows that carry an execution_id are skipped
        // so a restore already recorded in executions is not listed twice. ts is compared as text,
        // so the newest-first order holds only while both tables store the same sortable timestamp
        // format. At most 20 rows are returned.
        cmd.CommandText =
            "SELECT exec_id, kind, status, ts, duration_ms, bytes_done, throughput_mbps, message FROM (" +
            "  SELECT id AS exec_id, direction AS kind, status, started_at AS ts, duration_ms, bytes_done, throughput_mbps, message " +
            "    FROM executions WHERE job_id = $id AND status <> 'running' " +
            "  UNION ALL " +
            "  SELECT NULL AS exec_id, 'restore' AS kind, status, COALESCE(started_at, finished_at) AS ts, NULL, NULL, NULL, message " +
            "    FROM restore_history WHERE job_id = $id AND execution_id IS NULL " +
            ") ORDER BY ts DESC LIMIT 20;";
        cmd.Parameters.AddWithValue("$id", j.Id);
        var raw = new List<(long execId, string kind, string status, string ts, long? duration, long? bytes, double? tput, string msg)>();
        // Rows are buffered and the reader is disposed first, so the per-row milestone and
        // explainer queries below never run while this reader is still open on the same
        // connection.
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var execId = r.IsDBNull(0) ? 0L : r.GetInt64(0);
                var kind = r.IsDBNull(1) ? "backup" : r.GetString(1);
                var status = r.IsDBNull(2) ? "" : r.GetString(2);
                var ts = r.IsDBNull(3) ? "" : r.GetString(3);
                var duration = r.IsDBNull(4) ? (long?)null : r.GetInt64(4);
                var bytes = r.IsDBNull(5) ? (long?)null : r.GetInt64(5);
                var tput = r.IsDBNull(6) ? (double?)null : r.GetDouble(6);
                var msg = r.IsDBNull(7) ? "" : r.GetString(7);
                raw.Add((execId, kind, status, ts, duration, bytes, tput, msg));
            }
        }
        foreach (var (execId, kind, status, ts, duration, bytes, tput, msg) in raw)
        {
            ExecutionInfo info;
            if (kind == "restore")
            {
                var (label, hex) = RestoreStatusStyle(status);
                info = new ExecutionInfo
                {
                    WhenText = FormatWhen(ts),
                    StatusText = label,
                    AccentBrush = MakeBrush(hex),
                    DetailLabel = "restore",
                    Detail = string.IsNullOrWhiteSpace(msg) ? "completed" : msg,
                    Throughput = "",
                    Duration = duration.HasValue ? FormatDuration(duration.Value) : ""
                };
            }
            else
            {
                var (label, hex) = StatusStyle(status);
                info = new ExecutionInfo
                {
                    WhenText = FormatWhen(ts),
                    StatusText = label,
                    AccentBrush = MakeBrush(hex),
                    DetailLabel = j.DataKind == "database" ? "database" : "files",
                    Detail = bytes.HasValue ? $"{j.SourceLine} · {FormatBytes(bytes.Value)}" : j.SourceLine,
                    Throughput = tput.HasValue && tput.Value > 0 ? $"{tput.Value:0.0} MB/s" : "",
                    Duration = duration.HasValue ? FormatDuration(duration.Value) : ""
                };
            }
            // Only execution rows have a positive id, so restore rows get no milestones.
            if (execId > 0)
            {
                info.ExecutionId = execId;
                info.Milestones = LoadMilestones(conn, execId);
            }
            // "Why" line under the outcome (plain-English explainer).
            if (status == "partial" || status == "failed" || status == "interrupted")
            {
                try
                {
                    // Restore rows pass execId 0 because their exec_id is NULL.
                    var expl = RunOutcomeExplainer.ForExecution(conn, execId, status, msg, kind);
                    if (expl != null && expl.HasContent)
                    {
                        info.ReasonTitle = status == "partial" ? "WHY PARTIAL"
                                         : status == "interrupted" ? "WHY INTERRUPTED"
                                         : "WHY IT FAILED";
                        info.ReasonText = expl.ToShortText(3);
                    }
                }
                catch { }
            }
            list.Add(info);
        }
        return list;
    }

    // Ordered mission steps for one execution, for the timeline.
    private static List<MilestoneInfo> LoadMilestones(SqliteConnection conn, long executionId)
    {
        var list = new List<MilestoneInfo>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT stage, title, progress_pct FROM run_milestones WHERE execution_id = $e ORDER BY id;";
        cmd.Parameters.AddWithValue("$e", executionId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MilestoneInfo
            {
                Stage = r.IsDBNull(0) ? "" : r.GetString(0),
                Title = r.IsDBNull(1) ? "" : r.GetString(1),
                ProgressPct = r.IsDBNull(2) ? null : (int)r.GetInt64(2)
            });
        return list;
    }

    // Status detail for a restore row (`status` column of restore_history).
    private static (string Label, string Hex) RestoreStatusStyle(string status) => status switch
    {
        "success"     => ("RESTORED",         ThemeColors.Hex("success")),
        "partial"     => ("PARTIAL RESTORE",  ThemeColors.Hex("partial")),
        "failed"      => ("RESTORE FAILED",   ThemeColors.Hex("failed")),
        "running"     => ("RESTORING",        ThemeColors.Hex("running")),
        "interrupted" => ("INTERRUPTED",      ThemeColors.Hex("interrupted")),
        "cancelled"   => ("CANCELLED",        ThemeColors.Hex("interrupted")),
        _             => (string.IsNullOrEmpty(status) ? "RESTORE" : status.ToUpperInvariant(), ThemeColors.Hex("neutral"))
    };

    // Live status: a disabled job shows DISABLED; otherwise a spool 'running' row wins (RUNNING);
    // otherwise the latest of the latest execution and the latest restore. AccentBrush mirrors the color.
    private static void ApplyStatus(SqliteConnection conn, JobInfo j)
    {
        bool running;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM spool WHERE job_id = $id AND state = 'running';";
            cmd.Parameters.AddWithValue("$id", j.Id);
            running = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        var latestStatus = "";
        var latestKind = "backup";
        var lastStage = "";
        var stepTitle = "";
        var latestMsg = "";
        long latestExecId = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Backups (executions) and restores (restore_history, minus its rows
            // already stored in executions) — whichever started most recently.
            cmd.CommandText =
                "SELECT status, kind, last_stage, step_title, exec_id, message FROM (" +
                "  SELECT status, direction AS kind, started_at AS ts, last_stage, step_title, id AS exec_id, message FROM executions WHERE job_id = $id " +
                "  UNION ALL " +
                "  SELECT status, 'restore' AS kind, COALESCE(started_at, finished_at) AS ts, NULL, NULL, NULL, message FROM restore_history " +
                "    WHERE job_id = $id AND execution_id IS NULL " +
                ") ORDER BY ts DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", j.Id);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                latestStatus = r.IsDBNull(0) ? "" : r.GetString(0);
                latestKind = r.IsDBNull(1) ? "backup" : r.GetString(1);
                lastStage = r.IsDBNull(2) ? "" : r.GetString(2);
                stepTitle = r.IsDBNull(3) ? "" : r.GetString(3);
                latestExecId = r.IsDBNull(4) ? 0L : r.GetInt64(4);
                latestMsg = r.IsDBNull(5) ? "" : r.GetString(5);
            }
        }

        var isRestore = latestKind == "restore";

        string text; string hex;
        // Precedence is DISABLED, then RUNNING (any spool row in state 'running'), then the latest
        // run's status.
        if (!j.Enabled)
        {
            text = "DISABLED";
            hex = ThemeColors.Hex("neutral");
        }
        else if (running)
        {
            text = "RUNNING"; hex = ThemeColors.Hex("running");
        }
        else switch (latestStatus)
        {
            case "success":
                text = isRestore ? "RESTORED" : "OK";
                hex = ThemeColors.Hex("success");
                break;
            case "partial":
                text = isRestore ? "PARTIAL RESTORE" : "PARTIAL BACKUP";
                hex = ThemeColors.Hex("partial");
                break;
            case "failed":
                text = isRestore ? "RESTORE FAILED" : "FAILED";
                hex = ThemeColors.Hex("failed");
                break;
            case "interrupted":
                text = "INTERRUPTED";
                hex = ThemeColors.Hex("interrupted");
                break;
            case "cancelled":
                text = "CANCELLED";
                hex = ThemeColors.Hex("interrupted");
                break;
            default:
                // no execution yet, or a status without its own label
                text = latestStatus == "" ? "NEVER RUN" : "IDLE";
                hex = ThemeColors.Hex("neutral");
                break;
        }

        // For database jobs the source endpoint's backuptype, trimmed and lower-cased, replaces
        // the backup mode in the status text.
        var modeForStatus = j.BackupMode;
        if (string.Equals(j.DataKind, "database", StringComparison.OrdinalIgnoreCase))
        {
            var dbType = LoadDbBackupType(conn, j.Id);
            if (!string.IsNullOrWhiteSpace(dbType))
                modeForStatus = dbType;
        }

        j.StatusText = $"{text} · {modeForStatus}";
        j.AccentBrush = MakeBrush(hex);

        // Name the step a failed run stopped at.
        j.FailedStep = latestStatus == "failed" ? ComposeFailedStep(stepTitle, lastStage) : "";
        j.StatusReason = j.StatusText;   // tooltip / plain-English hover text
        // Replace generic tooltip with a real explanation when we have one.
        if (!running
            && (latestStatus == "partial" || latestStatus == "failed" || latestStatus == "interrupted"))
        {
            try
            {
                var expl = RunOutcomeExplainer.ForExecution(conn, latestExecId, latestStatus, latestMsg, latestKind);
                if (expl != null && expl.HasContent)
                    j.StatusReason = j.StatusText + "\n\n" + expl.ToShortText(5);
            }
            catch { }
        }
    }

    private static string ComposeFailedStep(string stepTitle, string lastStage)
    {
        var detail = !string.IsNullOrWhiteSpace(stepTitle)
            ? stepTitle
            : (!string.IsNullOrWhiteSpace(lastStage) ? HumanizeStage(lastStage) : "");
        if (!string.IsNullOrEmpty(detail))
            return "Failed at: " + detail;
        return "Failed";
    }

    /// <summary>
    /// Stages without an entry are shown as stored.
    /// </summary>
    private static string HumanizeStage(string stage) => stage switch
    {
        "scan" => "Scanning source",
        "compress" => "Compressing",
        "finalize" => "Finalizing",
        "upload" => "Uploading",
        "verify" => "Verifying",
        "fetch" => "Preparing restore",
        "extract" => "Restoring",
        _ => stage
    };

    private static string Weekdays(long mask)
    {
        string[] n = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        var parts = new List<string>();
        // Bit 0 is Mon through bit 6, which is Sun, and higher bits are ignored. Mask 31 gives
        // "Mon,Tue,Wed,Thu,Fri".
        for (int i = 0; i < 7; i++)
            if ((mask & (1L << i)) != 0) parts.Add(n[i]);
        return parts.Count == 0 ? "" : string.Join(",", parts);
    }

    private static (string Label, string Hex) StatusStyle(string s) => s switch
    {
        "success"     => ("SUCCESS",     ThemeColors.Hex("success")),
        "running"     => ("RUNNING",     ThemeColors.Hex("running")),
        "interrupted" => ("INTERRUPTED", ThemeColors.Hex("interrupted")),
        "failed"      => ("FAILED",      ThemeColors.Hex("failed")),
        "cancelled"   => ("CANCELLED",   ThemeColors.Hex("interrupted")),
        _             => (s.ToUpperInvariant(), ThemeColors.Hex("neutral"))
    };

    private static System.Windows.Media.Brush MakeBrush(string hex)
    {
        var b = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        // Freezing makes the brush immutable so WPF can share it across threads. The cast requires
        // the string to convert to a solid colour brush.
        b.Freeze();
        return b;
    }

    // Timestamps are read as UTC ("yyyy-MM-dd HH:mm:ss"), so convert to local time for display.
    private static string FormatWhen(string started)
    {
        // AssumeUniversal together with AdjustToUniversal yields a Utc-kind value, so ToLocalTime
        // really converts. Unparseable text is shown unchanged.
        if (!DateTime.TryParse(started, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
            return started;
        return utc.ToLocalTime().ToString("yyyy-MM-dd · HH:mm", CultureInfo.InvariantCulture);
    }

    private static string FormatBytes(long bytes)
    {
        // Units are binary. 1,572,864 bytes gives "1.5 MB", and 1536 MB gives "1.5 GB".
        double mb = bytes / 1024.0 / 1024.0;
        return mb >= 1024 ? $"{mb / 1024.0:0.0} GB" : $"{mb:0.0} MB";
    }

    private static string FormatDuration(long ms)
    {
        // 999 gives "999 ms", 1500 gives "1.5 s", and 125000 gives "2m 5s". Hours are not split
        // out, so 3,725,000 gives "62m 5s".
        if (ms < 1000) return $"{ms} ms";
        if (ms < 60_000) return $"{ms / 1000.0:0.0} s";
        var total = ms / 1000;
        return $"{total / 60}m {total % 60}s";
    }
}
