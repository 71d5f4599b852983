using Microsoft.Data.Sqlite;
using System.IO;
using System.Text.Json;
using Velocity.Services.Db;

namespace Velocity.Services;

/// <summary>SQLite implementation of <see cref="IJobWriter" />.</summary>
public class SqliteJobWriter : IJobWriter
{
    private readonly string _dbPath;

    public SqliteJobWriter(string? dbPath = null)
    {
        _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
        // Failures here are swallowed. A missing database still surfaces as an exception from
        // Open.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!); } catch { /* */ }
    }

    private SqliteConnection Open()
    {
        // Ensure the Workspace database exists before opening
        // This prevents SqliteConnection from creating an empty file
        if (!File.Exists(_dbPath))
            throw new InvalidOperationException($"Workspace database not found at {_dbPath}.");

        var c = VelocityDb.Open(_dbPath, false, false);
        c.Open();
        using var p = c.CreateCommand();
        // SQLite keeps foreign_keys per connection, so it is set on every open. Without it the
        // cascading deletes in DeleteJob, SaveSchedule and DeleteSchedule would leave child rows
        // behind.
        p.CommandText = "PRAGMA foreign_keys=ON;";   // needed for the on-delete cascades
        p.ExecuteNonQuery();
        return c;
    }

    // ---------------------------------------------------------------------
    // Jobs
    // ---------------------------------------------------------------------

    public long CreateJob(JobDraft d)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();

        // The source endpoint is inserted first so its id can go into the job row. A null Source
        // leaves source_endpoint_id NULL.
        long? srcEp = d.Source is null ? null : InsertEndpoint(conn, tx, d.Source);

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "INSERT INTO jobs (name, direction, data_kind, source_endpoint_id) " +
            "VALUES ($n,$dir,$kind,$src);";
        cmd.Parameters.AddWithValue("$n",    d.Name);
        cmd.Parameters.AddWithValue("$dir",  d.Direction);
        cmd.Parameters.AddWithValue("$kind", d.DataKind);
        cmd.Parameters.AddWithValue("$src",  (object?)srcEp ?? DBNull.Value);
        cmd.ExecuteNonQuery();
        // Read the id straight after the jobs insert. last_insert_rowid is per connection, and the
        // Log call below inserts an audit row that would replace it.
        long jobId = LastId(conn, tx);

        Log(conn, tx, "job.create", $"job:{jobId}",
            Json(new { name = d.Name, direction = d.Direction, kind = d.DataKind }));
        tx.Commit();
        return jobId;
    }

    public void RenameJob(long jobId, string name)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET name=$n, updated_at=datetime('now') WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n",  name);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        // This runs outside any transaction, after the update has already taken effect. The change
        // stands even if logging fails, and an entry is written even when no job has that id.
        Log(conn, null, "job.rename", $"job:{jobId}", Json(new { name }));
    }

    public void DeleteJob(long jobId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM jobs WHERE id=$id;";   // cascades to schedules/destinations/runs
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        Log(conn, null, "job.delete", $"job:{jobId}");
    }

    public void SetEnabled(long jobId, bool enabled)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET enabled=$e, updated_at=datetime('now') WHERE id=$id;";
        cmd.Parameters.AddWithValue("$e",  enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        Log(conn, null, enabled ? "job.enable" : "job.disable", $"job:{jobId}");
    }

    public void SetBackupMode(long jobId, string mode)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET backup_mode=$m, updated_at=datetime('now') WHERE id=$id;";
        cmd.Parameters.AddWithValue("$m",  mode);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        Log(conn, null, "job.backup_mode", $"job:{jobId}", Json(new { mode }));
    }

    public void SetAlertEmail(long jobId, string? email)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET alert_email=$e, updated_at=datetime('now') WHERE id=$id;";
        cmd.Parameters.AddWithValue("$e",  email ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        // Only whether an address is present is logged, never the address itself. An empty string
        // is stored as is but logged as set = false.
        Log(conn, null, "job.alert_email", $"job:{jobId}", Json(new { set = !string.IsNullOrEmpty(email) }));
    }

    public void SaveSettings(long jobId, SettingsSpec s)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE jobs SET backup_mode=$bm, compression_level=$cl, chunk_size_mb=$cs, cpu_throttle=$ct, " +
            "upload_bw_mb=$bw, retention_days=$rd, zip_secret_blob=$zip, encrypt_names=$en, verify_after=$va, " +
            "updated_at=datetime('now') WHERE id=$id;";
        cmd.Parameters.AddWithValue("$bm",  s.BackupMode);
        cmd.Parameters.AddWithValue("$cl",  s.CompressionLevel);
        cmd.Parameters.AddWithValue("$cs",  s.ChunkSizeMb);
        cmd.Parameters.AddWithValue("$ct",  s.CpuThrottle);
        cmd.Parameters.AddWithValue("$bw",  s.UploadBwMb);
        // A null retention is stored as NULL.
        cmd.Parameters.AddWithValue("$rd",  s.RetentionDays ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$zip", !string.IsNullOrEmpty(s.ZipPassword)
                                                ? System.Text.Encoding.UTF8.GetBytes(s.ZipPassword!) : DBNull.Value);
        cmd.Parameters.AddWithValue("$en",  s.EncryptNames ? 1 : 0);
        cmd.Parameters.AddWithValue("$va",  s.VerifyAfter ? 1 : 0);
        cmd.Parameters.AddWithValue("$id",  jobId);
        cmd.ExecuteNonQuery();
        // The audit detail carries only four of the settings.
        Log(conn, null, "job.settings", $"job:{jobId}", Json(new { s.BackupMode, s.CompressionLevel, s.ChunkSizeMb, s.CpuThrottle }));
    }

    public void EnsureSchema()
    {
        using var conn = Open();
        // Checking first lets repeated calls leave the schema unchanged.
        if (!ColumnExists(conn, "jobs", "alert_email"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE jobs ADD COLUMN alert_email TEXT;";
            cmd.ExecuteNonQuery();
        }
    }

    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
            if (string.Equals(rdr.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // ---------------------------------------------------------------------
    // Endpoints / destinations
    // ---------------------------------------------------------------------

    public void SaveSource(long jobId, EndpointSpec source)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();
        long epId = InsertEndpoint(conn, tx, source);   // always create a new endpoint row
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Each call points the job at a new row, so an endpoint another job references is never
        // altered here.
        cmd.CommandText = "UPDATE jobs SET source_endpoint_id=$ep, updated_at=datetime('now') WHERE id=$id;";
        cmd.Parameters.AddWithValue("$ep", epId);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        Log(conn, tx, "job.source", $"job:{jobId}", Json(new { source.ProviderId }));
        tx.Commit();
    }

    /// <summary>
    /// Replaces every endpoint of this role for the job with one newly inserted endpoint. Replaced
    /// endpoints that no link or job source still uses are deleted. Returns the new endpoint id.
    /// </summary>
    public long SetDestination(long jobId, EndpointSpec dest, string role)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();

        // Remember which destination endpoints this job is about to let go,
        // so the ones left referenced by nothing can actually be removed below.
        var previous = new List<long>();
        using (var prev = conn.CreateCommand())
        {
            prev.Transaction = tx;
            prev.CommandText = "SELECT endpoint_id FROM job_endpoints WHERE job_id=$job AND role=$role;";
            prev.Parameters.AddWithValue("$job", jobId);
            prev.Parameters.AddWithValue("$role", role);
            using var r = prev.ExecuteReader();
            while (r.Read()) previous.Add(r.GetInt64(0));
        }

        // The join rows go first so DeleteEndpointIfOrphan no longer counts this job's own links.
        // Checking before this delete would always find a reference and keep the old endpoint.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM job_endpoints WHERE job_id=$job AND role=$role;";
            del.Parameters.AddWithValue("$job", jobId);
            del.Parameters.AddWithValue("$role", role);
            del.ExecuteNonQuery();
        }
        foreach (long oldEp in previous)
            DeleteEndpointIfOrphan(conn, tx, oldEp);

        // The new endpoint is inserted after the cleanup, so it can never be the one removed. Each
        // call creates a fresh row, and the returned id is that row's.
        long epId = InsertEndpoint(conn, tx, dest);
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO job_endpoints (job_id, endpoint_id, role, sort_order) VALUES ($job,$ep,$role,0);";
        cmd.Parameters.AddWithValue("$job",  jobId);
        cmd.Parameters.AddWithValue("$ep",   epId);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.ExecuteNonQuery();

        Log(conn, tx, "destination.set", $"job:{jobId}", Json(new { dest.ProviderId, role }));
        tx.Commit();
        return epId;
    }

    /// <summary>
    /// Points the job's role at an existing endpoint id instead of inserting a copy.
    /// </summary>
    public void SetDestinationLink(long jobId, long endpointId, string role)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Replace whatever destination(s) this job already targeted with exactly
        // this shared endpoint, linked (not copied).
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM job_endpoints WHERE job_id=$job AND role=$role;";
            del.Parameters.AddWithValue("$job", jobId);
            del.Parameters.AddWithValue("$role", role);
            del.ExecuteNonQuery();
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO job_endpoints (job_id, endpoint_id, role, sort_order) VALUES ($job,$ep,$role,0);";
            cmd.Parameters.AddWithValue("$job", jobId);
            // The endpoint row is shared by id, so a later config merge on it applies to every job
            // linked to it.
            cmd.Parameters.AddWithValue("$ep", endpointId);
            cmd.Parameters.AddWithValue("$role", role);
            cmd.ExecuteNonQuery();
        }
        Log(conn, tx, "destination.link", $"job:{jobId}", Json(new { endpointId, role }));
        tx.Commit();
    }

    public long AddDestination(long jobId, EndpointSpec dest, string role)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();
        long epId = InsertEndpoint(conn, tx, dest);
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // sort_order is the number of rows the job already has in job_endpoints across every role,
        // so a job with two links gets 2. Values within one role can therefore skip numbers.
        cmd.CommandText = "INSERT INTO job_endpoints (job_id, endpoint_id, role, sort_order) VALUES ($job,$ep,$role,(SELECT COUNT(*) FROM job_endpoints WHERE job_id=$job));";
        cmd.Parameters.AddWithValue("$job",  jobId);
        cmd.Parameters.AddWithValue("$ep",   epId);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.ExecuteNonQuery();
        Log(conn, tx, "destination.add", $"job:{jobId}", Json(new { dest.ProviderId, role }));
        tx.Commit();
        return epId;
    }

    public void RemoveDestination(long jobId, long endpointId)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // There is no role filter, so the endpoint is unlinked from this job in every role it
            // holds.
            cmd.CommandText = "DELETE FROM job_endpoints WHERE job_id=$job AND endpoint_id=$ep;";
            cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$ep",  endpointId);
            cmd.ExecuteNonQuery();
        }
        DeleteEndpointIfOrphan(conn, tx, endpointId);
        Log(conn, tx, "destination.remove", $"job:{jobId}", Json(new { endpointId }));
        tx.Commit();
    }

    // ---------------------------------------------------------------------
    // Schedules
    // ---------------------------------------------------------------------

    public void SaveSchedule(long jobId, ScheduleSpec s)
    {
        using var conn = Open();
        using var tx   = conn.BeginTransaction();

        // Preserve whatever enabled flag was already stored for this job, so
        // re-baking the rest of the schedule never flips an obsolete job back on.
        int enabled = 1;
        using (var read = conn.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT enabled FROM schedules WHERE job_id=$job LIMIT 1;";
            read.Parameters.AddWithValue("$job", jobId);
            // With no earlier schedule, enabled stays 1, so a first save creates an enabled
            // schedule.
            object? existing = read.ExecuteScalar();
            if (existing is not null && existing is not DBNull)
                enabled = Convert.ToInt32(existing);
        }

        // One schedule per job: replace any existing one (and its run times).
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM schedules WHERE job_id=$job;";   // cascades schedule_times
            del.Parameters.AddWithValue("$job", jobId);
            del.ExecuteNonQuery();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO schedules (job_id, frequency, weekdays_mask, monthdays_csv, nth_ordinal, nth_weekday, email, enabled) " +
                "VALUES ($job,$freq,$mask,$mdc,$ord,$nthw,$email,$en);";
            cmd.Parameters.AddWithValue("$job",   jobId);
            cmd.Parameters.AddWithValue("$freq",  s.Frequency);
            cmd.Parameters.AddWithValue("$mask",  s.WeekdaysMask);
            cmd.Parameters.AddWithValue("$mdc",   string.IsNullOrEmpty(s.MonthDaysCsv) ? DBNull.Value : s.MonthDaysCsv);
            cmd.Parameters.AddWithValue("$ord",   s.Ordinal ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$nthw",  s.NthWeekday ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$email", s.Email ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$en",    enabled);
            cmd.ExecuteNonQuery();
        }
        // Taken before the run-time inserts below, because each of them moves last_insert_rowid to
        // a schedule_times row.
        long schedId = LastId(conn, tx);

        // An empty Times list still leaves a schedule row, with no run times.
        foreach (var time in s.Times)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO schedule_times (schedule_id, run_time) VALUES ($sid,$t);";
            cmd.Parameters.AddWithValue("$sid", schedId);
            cmd.Parameters.AddWithValue("$t",   time);
            cmd.ExecuteNonQuery();
        }
        Log(conn, tx, "schedule.save", $"job:{jobId}", Json(new { s.Frequency, Times = s.Times.Count }));
        tx.Commit();
    }

    public void SetScheduleEnabled(long jobId, bool enabled)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // A job with no schedule row is left unchanged, yet the enable or disable is still logged.
        cmd.CommandText = "UPDATE schedules SET enabled=$e WHERE job_id=$id;";
        cmd.Parameters.AddWithValue("$e", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
        Log(conn, null, enabled ? "schedule.enable" : "schedule.disable", $"job:{jobId}");
    }

    public void DeleteSchedule(long jobId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM schedules WHERE job_id=$job;";
        cmd.Parameters.AddWithValue("$job", jobId);
        cmd.ExecuteNonQuery();
        Log(conn, null, "schedule.delete", $"job:{jobId}");
    }

    // ---------------------------------------------------------------------
    // Endpoint config / notification profile persistence
    // ---------------------------------------------------------------------

    /// <summary>
    /// Merge <paramref name="values" /> into the endpoint's stored JSON config. Keys already present
    /// in the stored config that aren't in <paramref name="values" /> (eg a password left blank
    /// because it was inherited from a profile) are left untouched.
    /// </summary>
    public void MergeEndpointConfig(long jobId, string role, IDictionary<string, string> values)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Any role other than "source" resolves to the job's first destination by sort_order. The
        // role string itself is not used in that lookup.
        long epId = role == "source" ? SourceEndpointId(conn, tx, jobId) : DestinationEndpointId(conn, tx, jobId);
        // 0 means the job has no such endpoint, so nothing is written and nothing is logged.
        if (epId <= 0) { tx.Rollback(); return; }

        string existing = "{}";
        using (var read = conn.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT config_json FROM endpoints WHERE id=$id;";
            read.Parameters.AddWithValue("$id", epId);
            object? o = read.ExecuteScalar();
            if (o is not null && o is not DBNull) existing = o.ToString() ?? "{}";
        }

        Dictionary<string, string> merged;
        // Stored JSON that does not parse as string-to-string pairs (a number value, say) is
        // dropped entirely, so only the keys in values survive. A stored "null" also yields an
        // empty map.
        try { merged = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(existing) ?? new(); }
        catch { merged = new Dictionary<string, string>(); }
        // Incoming keys overwrite. Stored keys absent from values are kept.
        foreach (var kv in values) merged[kv.Key] = kv.Value;

        using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = "UPDATE endpoints SET config_json=$cfg WHERE id=$id;";
            upd.Parameters.AddWithValue("$cfg", System.Text.Json.JsonSerializer.Serialize(merged));
            upd.Parameters.AddWithValue("$id", epId);
            upd.ExecuteNonQuery();
        }
        Log(conn, tx, "endpoint.config", $"endpoint:{epId}", Json(new { role }));
        tx.Commit();
    }

    private static long SourceEndpointId(SqliteConnection conn, SqliteTransaction tx, long jobId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT source_endpoint_id FROM jobs WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", jobId);
        object? o = cmd.ExecuteScalar();
        // Returns 0 when the job does not exist or has no source.
        return o is null || o is DBNull ? 0 : Convert.ToInt64(o);
    }

    private static long DestinationEndpointId(SqliteConnection conn, SqliteTransaction tx, long jobId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // With destinations at sort_order 0 and 1, the one at 0 is returned.
        cmd.CommandText = "SELECT endpoint_id FROM job_endpoints WHERE job_id=$id AND role='destination' ORDER BY sort_order LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", jobId);
        object? o = cmd.ExecuteScalar();
        return o is null || o is DBNull ? 0 : Convert.ToInt64(o);
    }

    // ---------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------

    private static long InsertEndpoint(SqliteConnection conn, SqliteTransaction tx, EndpointSpec ep)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO endpoints (name, kind, provider_id, grp, config_json, enabled) VALUES ($name,$kind,$prov,$grp,$cfg,1);";
        // A blank or whitespace name falls back to the provider id. An empty group is stored as
        // NULL, and every new endpoint starts enabled.
        cmd.Parameters.AddWithValue("$name", string.IsNullOrWhiteSpace(ep.Name) ? ep.ProviderId : ep.Name);
        cmd.Parameters.AddWithValue("$kind", ep.Kind);
        cmd.Parameters.AddWithValue("$prov", ep.ProviderId);
        cmd.Parameters.AddWithValue("$grp",  string.IsNullOrEmpty(ep.Group) ? DBNull.Value : ep.Group);
        cmd.Parameters.AddWithValue("$cfg",  JsonSerializer.Serialize(ep.Config));
        cmd.ExecuteNonQuery();
        return LastId(conn, tx);
    }

    /// <summary>
    /// Remove an endpoint row once nothing references it any more — both the
    /// job_endpoints join rows and the legacy jobs.source_endpoint_id column.
    /// </summary>
    private static void DeleteEndpointIfOrphan(SqliteConnection conn, SqliteTransaction tx, long endpointId)
    {
        using (var cmd = conn.CreateCommand())     // still referenced by another destination?
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COUNT(*) FROM job_endpoints WHERE endpoint_id=$ep;";
            cmd.Parameters.AddWithValue("$ep", endpointId);
            // Counts links from every job and role, so an endpoint still linked anywhere is kept.
            if ((long)cmd.ExecuteScalar()! > 0) return;
        }
        using (var cmd = conn.CreateCommand())     // still referenced as a job's source?
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COUNT(*) FROM jobs WHERE source_endpoint_id=$ep;";
            cmd.Parameters.AddWithValue("$ep", endpointId);
            if ((long)cmd.ExecuteScalar()! > 0) return;
        }
        // Reached only when neither check found a reference. This must run inside the caller's
        // transaction, after the caller has removed its own links.
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM endpoints WHERE id=$ep;";
            cmd.Parameters.AddWithValue("$ep", endpointId);
            cmd.ExecuteNonQuery();
        }
    }

    private static long LastId(SqliteConnection conn, SqliteTransaction tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT last_insert_rowid();";
        return (long)cmd.ExecuteScalar()!;
    }

    private static void Log(SqliteConnection conn, SqliteTransaction? tx,
                            string action, string target, string? detailJson = null)
    {
        // Any error is swallowed, so a failed audit write never stops the caller. Inside a
        // transaction, the entry commits or rolls back together with the change.
        try
        {
            using var cmd = conn.CreateCommand();
            if (tx is not null) cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO audit_log (category, actor, action, target, level, detail_json) " +
                "VALUES ('user',$actor,$action,$target,'info',$detail);";
            // The actor is the operating-system user running the process.
            cmd.Parameters.AddWithValue("$actor",  Environment.UserName);
            cmd.Parameters.AddWithValue("$action", action);
            cmd.Parameters.AddWithValue("$target", (object?)target ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$detail", (object?)detailJson ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        catch { /* audit must never break the operation */ }
    }

    private static string Json(object o) => JsonSerializer.Serialize(o);
}
