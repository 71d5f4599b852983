namespace Velocity.Services;

/// <summary>
/// Per job and volume, the change-journal position a file job's last successful run read up to
/// (<c>usn_checkpoints</c> in the workspace database). Errors reach the caller, which walks the folders instead.
/// </summary>
public static class UsnCheckpointStore
{
    public static (long journalId, long usn)? Get(string dbPath, long jobId, string volumeKey)
    {
        using var conn = VelocityDb.Open(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT journal_id, next_usn FROM usn_checkpoints WHERE job_id=$j AND volume=$v;";
        cmd.Parameters.AddWithValue("$j", jobId);
        cmd.Parameters.AddWithValue("$v", volumeKey);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetInt64(0), r.GetInt64(1)) : null;
    }

    public static void Save(string dbPath, long jobId, string volumeKey, long journalId, long usn)
    {
        using var conn = VelocityDb.Open(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO usn_checkpoints (job_id, volume, journal_id, next_usn) VALUES ($j, $v, $id, $u) " +
                          "ON CONFLICT(job_id, volume) DO UPDATE SET journal_id=excluded.journal_id, next_usn=excluded.next_usn, updated_at=datetime('now');";
        cmd.Parameters.AddWithValue("$j", jobId);
        cmd.Parameters.AddWithValue("$v", volumeKey);
        cmd.Parameters.AddWithValue("$id", journalId);
        cmd.Parameters.AddWithValue("$u", usn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Forgets every volume of the job (its sources or filters changed).</summary>
    public static void Clear(string dbPath, long jobId)
    {
        using var conn = VelocityDb.Open(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM usn_checkpoints WHERE job_id=$j;";
        cmd.Parameters.AddWithValue("$j", jobId);
        cmd.ExecuteNonQuery();
    }
}
