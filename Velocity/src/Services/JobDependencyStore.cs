using Microsoft.Data.Sqlite;

namespace Velocity.Services;

// Job chains: jobs.run_after_job_id names the job that must finish
// before this one is queued. Stored directly in the workspace jobs table, with
// the column created on demand, so older clients opening this workspace keep
// working (the column is simply NULL for them).
public static class JobDependencyStore
{
    private static string Db => VelocityPaths.WorkspaceDb;

    // Create the column if a workspace predates it. Harmless to call repeatedly.
    public static void EnsureColumn()
    {
        try
        {
            using var conn = Open();
            // This check comes first because SQLite's ADD COLUMN has no IF NOT EXISTS form.
            // Failures such as a missing jobs table are swallowed.
            if (ColumnExists(conn, "jobs", "run_after_job_id")) return;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE jobs ADD COLUMN run_after_job_id INTEGER;";
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    // The predecessor of one job, or null.
    public static long? GetRunAfter(long jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT run_after_job_id FROM jobs WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", jobId);
        var v = cmd.ExecuteScalar();
        // ExecuteScalar gives null when the job doesn't exist and DBNull when it has no link. Both
        // become null.
        return v == null || v is DBNull ? null : Convert.ToInt64(v);
    }

    // jobId -> predecessorJobId for every linked job (one query, for bulk reads).
    public static Dictionary<long, long> AllLinks()
    {
        var map = new Dictionary<long, long>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, run_after_job_id FROM jobs WHERE run_after_job_id IS NOT NULL;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) map[rd.GetInt64(0)] = rd.GetInt64(1);
        return map;
    }

    public static void SetRunAfter(long jobId, long? predecessorJobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET run_after_job_id=$p, updated_at=datetime('now') WHERE id=$id;";
        // A null predecessor clears the link. No cycle check is done here; WouldCycle is separate.
        cmd.Parameters.AddWithValue("$p", (object?)predecessorJobId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
    }

    // Direct, enabled dependents of one job.
    public static List<long> Dependents(long jobId)
    {
        var list = new List<long>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Disabled dependents are left out, so a chain stops at them.
        cmd.CommandText = "SELECT id FROM jobs WHERE run_after_job_id=$j AND enabled=1;";
        cmd.Parameters.AddWithValue("$j", jobId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(rd.GetInt64(0));
        return list;
    }

    // When a predecessor is deleted, its chain must not dangle.
    public static void ClearDependentsOf(long predecessorId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // This can touch any number of rows, including none.
        cmd.CommandText = "UPDATE jobs SET run_after_job_id=NULL WHERE run_after_job_id=$p;";
        cmd.Parameters.AddWithValue("$p", predecessorId);
        cmd.ExecuteNonQuery();
    }

    // Would linking <candidate -> <jobId> close a cycle? True when <jobId> is
    // reachable from <candidate> by walking run_after links (or when jobId == candidateId).
    public static bool WouldCycle(long jobId, long candidateId)
    {
        // Linking a job to itself is treated as a cycle.
        if (jobId == candidateId) return true;
        var links = AllLinks();
        // Walks from the candidate through predecessors. Example: if 2 runs after 1 and 3 runs
        // after 2, then WouldCycle(1, 3) visits 3, 2 and 1 and returns true.
        long? cur = candidateId;
        var seen = new HashSet<long>();
        while (cur.HasValue)
        {
            if (cur.Value == jobId) return true;
            if (!seen.Add(cur.Value)) return true;   // defensive: already-cyclic data
            cur = links.TryGetValue(cur.Value, out var next) ? next : null;
        }
        return false;
    }

    private static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM pragma_table_info($t);";
        cmd.Parameters.AddWithValue("$t", table);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            if (string.Equals(rd.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static SqliteConnection Open()
    {
        var conn = VelocityDb.Open(Db, readOnly: false);
        conn.Open();
        // In SQLite foreign_keys is a per-connection setting, so it has to be turned on at every
        // open.
        using (var pragma = conn.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON;"; pragma.ExecuteNonQuery(); }
        return conn;
    }
}
