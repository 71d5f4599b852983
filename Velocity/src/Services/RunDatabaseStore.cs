using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>estat per-BD d'un run multi-BD (taula run_databases).</summary>
public sealed class RunDatabaseRow
{
    public long Id { get; set; }
    public long SpoolId { get; set; }
    public long JobId { get; set; }
    public long? ExecutionId { get; set; }
    public string DbName { get; set; } = "";
    public string Status { get; set; } = "pending"; // pending | running | success | failed
    public int Attempt { get; set; }
    public string? ArchiveName { get; set; }
    public long SizeBytes { get; set; }
    public string? Message { get; set; }
    public string? StartedAt { get; set; }
    public string? FinishedAt { get; set; }
    public string? CreatedAt { get; set; }

    /// <summary>
    /// Only "success" counts as done; "failed" or any other status passed to MarkFailed does not.
    /// </summary>
    public bool IsDone => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Each call opens its own connection. A spoolId &lt;= 0 means no run: writes do nothing and reads
/// return empty, zero or false.
/// </summary>
public static class RunDatabaseStore
{
    private static SqliteConnection Open()
    {
        var c = VelocityDb.Open(VelocityPaths.WorkspaceDb, false, false);
        c.Open();
        using var pragma = c.CreateCommand();
        // Waits up to 30 s for another writer's lock before failing with busy.
        pragma.CommandText = "PRAGMA busy_timeout=30000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    /// <summary>registra les BDs del run com a 'pending'. idempotent via UNIQUE (spool_id, db_name).</summary>
    public static void BeginRun(long spoolId, long jobId, IEnumerable<string> databases)
    {
        if (spoolId <= 0) return;
        using var c = Open();
        // One transaction, so either all names are registered or none are.
        using var tx = c.BeginTransaction();
        foreach (var name in databases)
        {
            // Blank names are skipped. A repeated name keeps its existing row, and status and
            // attempt are not reset.
            if (string.IsNullOrWhiteSpace(name)) continue;
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO run_databases (spool_id, job_id, db_name, status)
VALUES ($s,$j,$d,'pending')
ON CONFLICT(spool_id, db_name) DO NOTHING;";
            cmd.Parameters.AddWithValue("$s", spoolId);
            cmd.Parameters.AddWithValue("$j", jobId);
            cmd.Parameters.AddWithValue("$d", name);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>retorna els noms de BD que aun no han acabat amb success al spool indicat.</summary>
    public static List<string> Pending(long spoolId)
    {
        var list = new List<string>();
        if (spoolId <= 0) return list;
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Failed and running rows count as pending too, returned in registration order.
        cmd.CommandText = "SELECT db_name FROM run_databases WHERE spool_id=$s AND status <> 'success' ORDER BY id;";
        cmd.Parameters.AddWithValue("$s", spoolId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    public static List<RunDatabaseRow> ForSpool(long spoolId)
    {
        var list = new List<RunDatabaseRow>();
        if (spoolId <= 0) return list;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT id, spool_id, job_id, execution_id, db_name, status, attempt, archive_name,
       size_bytes, message, started_at, finished_at, created_at FROM run_databases WHERE spool_id=$s ORDER BY id;";
        cmd.Parameters.AddWithValue("$s", spoolId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new RunDatabaseRow
            {
                Id = r.GetInt64(0),
                SpoolId = r.GetInt64(1),
                JobId = r.GetInt64(2),
                ExecutionId = r.IsDBNull(3) ? null : r.GetInt64(3),
                DbName = r.GetString(4),
                Status = r.GetString(5),
                Attempt = r.GetInt32(6),
                ArchiveName = r.IsDBNull(7) ? null : r.GetString(7),
                SizeBytes = r.IsDBNull(8) ? 0 : r.GetInt64(8),
                Message = r.IsDBNull(9) ? null : r.GetString(9),
                StartedAt = r.IsDBNull(10) ? null : r.GetString(10),
                FinishedAt = r.IsDBNull(11) ? null : r.GetString(11),
                CreatedAt = r.IsDBNull(12) ? null : r.GetString(12)
            });
        return list;
    }

    /// <summary>retorna el detall del darrer run del job (spool més recent). buit si no n'hi ha.</summary>
    public static List<RunDatabaseRow> LatestForJob(long jobId)
    {
        using var c = Open();
        long spoolId;
        using (var cmd = c.CreateCommand())
        {
            // "Latest" means the highest row id, not created_at; a job with no rows gives an empty
            // list.
            cmd.CommandText = "SELECT spool_id FROM run_databases WHERE job_id=$j ORDER BY id DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("$j", jobId);
            var value = cmd.ExecuteScalar();
            if (value == null || value is DBNull) return new List<RunDatabaseRow>();
            spoolId = Convert.ToInt64(value);
        }
        return ForSpool(spoolId);
    }

    public static void MarkRunning(long spoolId, string db, long executionId, int attempt)
    {
        if (spoolId <= 0) return;
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Clears the previous attempt's message. A database never passed to BeginRun matches no
        // row, and nothing changes.
        cmd.CommandText = @"UPDATE run_databases SET status='running', execution_id=$e, attempt=$a,
            started_at=datetime('now'), message=NULL WHERE spool_id=$s AND db_name=$d;";
        cmd.Parameters.AddWithValue("$e", executionId);
        cmd.Parameters.AddWithValue("$a", attempt);
        cmd.Parameters.AddWithValue("$s", spoolId);
        cmd.Parameters.AddWithValue("$d", db);
        cmd.ExecuteNonQuery();
    }

    public static void MarkSuccess(long spoolId, string db, long executionId, string? archiveName, long sizeBytes)
    {
        if (spoolId <= 0) return;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE run_databases SET status='success', execution_id=$e, archive_name=$an, size_bytes=$sz,
            message=NULL, finished_at=datetime('now') WHERE spool_id=$s AND db_name=$d;";
        cmd.Parameters.AddWithValue("$e", executionId);
        cmd.Parameters.AddWithValue("$an", (object?)archiveName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sz", sizeBytes);
        cmd.Parameters.AddWithValue("$s", spoolId);
        cmd.Parameters.AddWithValue("$d", db);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// status lets callers record another terminal state; a null message is stored as "".
    /// </summary>
    public static void MarkFailed(long spoolId, string db, long executionId, string? message, string status = "failed")
    {
        if (spoolId <= 0) return;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE run_databases SET status=$st, execution_id=$e, message=$m, finished_at=datetime('now')
            WHERE spool_id=$s AND db_name=$d;";
        cmd.Parameters.AddWithValue("$st", status);
        cmd.Parameters.AddWithValue("$e", executionId);
        cmd.Parameters.AddWithValue("$m", message ?? "");
        cmd.Parameters.AddWithValue("$s", spoolId);
        cmd.Parameters.AddWithValue("$d", db);
        cmd.ExecuteNonQuery();
    }

    /// <summary>retorna cert si totes les BDs del spool estan a 'success'.</summary>
    public static bool AllDone(long spoolId)
    {
        if (spoolId <= 0) return false;
        using var c = Open();
        using var cmd = c.CreateCommand();
        // A spool with no rows counts as done, because the count is 0.
        cmd.CommandText = "SELECT COUNT(*) FROM run_databases WHERE spool_id=$s AND status <> 'success';";
        cmd.Parameters.AddWithValue("$s", spoolId);
        return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
    }

    public static (int ok, int total) Tally(long spoolId)
    {
        if (spoolId <= 0) return (0, 0);
        using var c = Open();
        using var cmd = c.CreateCommand();
        // COALESCE because SUM over no rows is NULL. E.g. 3 successes among 5 rows -> (3, 5); an
        // empty spool -> (0, 0).
        cmd.CommandText = @"SELECT COALESCE(SUM(CASE WHEN status='success' THEN 1 ELSE 0 END),0), COUNT(*)
            FROM run_databases WHERE spool_id=$s;";
        cmd.Parameters.AddWithValue("$s", spoolId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetInt32(0), r.GetInt32(1)) : (0, 0);
    }

    /// <summary>
    /// Matches "failed" in any case; other statuses are excluded.
    /// </summary>
    public static List<RunDatabaseRow> Failed(long spoolId)
    {
        var list = new List<RunDatabaseRow>();
        foreach (var row in ForSpool(spoolId))
            if (string.Equals(row.Status, "failed", StringComparison.OrdinalIgnoreCase)) list.Add(row);
        return list;
    }

    /// <summary>
    /// 0 deletes rows created before now, and a negative value deletes nothing. Returns the number
    /// of rows removed.
    /// </summary>
    public static int Prune(int retentionDays)
    {
        if (retentionDays < 0) return 0;
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Builds the modifier, e.g. 30 -> '-30 days'. The comparison is textual, so created_at
        // must use the format datetime() produces.
        cmd.CommandText = "DELETE FROM run_databases WHERE created_at < datetime('now', '-' || $days || ' days');";
        cmd.Parameters.AddWithValue("$days", retentionDays);
        return cmd.ExecuteNonQuery();
    }
}
