using Microsoft.Data.Sqlite;
using Velocity.Engine;

namespace Velocity.Services;

/// <summary>
/// SQLite persistence for scheduler executions (executions / backup_sets / archives /
/// restore_history), the audit trail and the compliance log. Every connection enables
/// foreign keys and a busy timeout.
/// </summary>
public sealed class SqliteExecutionRecorder : IExecutionRecorder
{
    private readonly string _dbPath;

    public SqliteExecutionRecorder(string? dbPath = null)
    {
        // With no path given, the workspace database is used.
        _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
    }

    private SqliteConnection Open()
    {
        var conn = VelocityDb.Open(_dbPath);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // SQLite keeps foreign_keys per connection and it is off by default, so every connection
        // sets it; the ON DELETE CASCADE used by retention depends on it. busy_timeout 30000 waits
        // up to 30 seconds for another connection's lock before failing with a busy error.
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=30000;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    public long BeginExecution(long jobId, long bytesTotal)
        => BeginExecution(jobId, bytesTotal, 0);

    public long BeginExecution(long jobId, long bytesTotal, long spoolId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO executions (job_id, spool_id, direction, status, started_at, bytes_total)
VALUES ($job,$spool,'backup','running',datetime('now'),$bt);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$job", jobId);
        // A spool id of 0 or less is stored as NULL, and the two-argument overload passes 0.
        // GatherRunFacts LEFT JOINs spool, so such runs get no trigger.
        cmd.Parameters.AddWithValue("$spool", spoolId > 0 ? spoolId : DBNull.Value);
        cmd.Parameters.AddWithValue("$bt", bytesTotal);
        var id = (long)cmd.ExecuteScalar()!;
        Audit(conn, null, "execution.start", $"job:{jobId}", $"{{\"execution\":{id}}}");
        return id;
    }

    public void CompleteExecution(long executionId, long jobId, ExecutionResult r)
    {
        using var conn = Open();
        // The set, archives, parts, status update, audit and compliance rows commit together. If
        // anything throws before Commit, disposing the transaction rolls all of it back and the
        // execution stays 'running'.
        using var tx = conn.BeginTransaction();

        var endpointId = FindDestinationEndpoint(conn, tx, jobId);
        // Throughput is in MiB per second. For example, 524,288,000 bytes in 10 s is 500 MiB / 10
        // = 50. A zero elapsed time gives 0 instead of a division by zero.
        var mbps = r.Elapsed.TotalSeconds > 0
            ? (r.BytesTotal / 1_048_576.0) / r.Elapsed.TotalSeconds
            : 0;

        // Normalise: a single-DB job still records one archive row.
        var archives = r.Archives is { Count: > 0 } ? r.Archives : new List<ArchiveResult> { r.Archive };

        long setId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO backup_sets (job_id, execution_id, type, parent_set_id, chain_id, size_bytes, status, manifest_json)
VALUES ($job,$exec,$type,$parent,$chain,$size,'complete',$manifest);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$exec", executionId);
            cmd.Parameters.AddWithValue("$type", r.BackupType);
            cmd.Parameters.AddWithValue("$parent", (object?)r.ParentSetId ?? DBNull.Value);
            // With no ChainId the set starts a new chain under a fresh 32-hex-digit id, so
            // retention treats it as its own group until a later set reuses that id.
            cmd.Parameters.AddWithValue("$chain", r.ChainId ?? Guid.NewGuid().ToString("n"));
            cmd.Parameters.AddWithValue("$size", r.Archive.SizeBytes);
            cmd.Parameters.AddWithValue("$manifest", (object?)r.ManifestJson ?? DBNull.Value);
            setId = (long)cmd.ExecuteScalar()!;
        }

        foreach (var archive in archives)
        {
            long archiveId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO archives (backup_set_id, endpoint_id, file_name, size_bytes, checksum, db_name)
VALUES ($set,$ep,$fn,$size,$sum,$db);
SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("$set", setId);
                // A job with no destination endpoint stores NULL rather than 0.
                cmd.Parameters.AddWithValue("$ep", endpointId > 0 ? endpointId : DBNull.Value);
                cmd.Parameters.AddWithValue("$fn", archive.FileName);
                cmd.Parameters.AddWithValue("$size", archive.SizeBytes);
                cmd.Parameters.AddWithValue("$sum", (object?)archive.Checksum ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$db", (object?)archive.DbName ?? DBNull.Value);
                archiveId = (long)cmd.ExecuteScalar()!;
            }

            // Real per-part rows when chunked, otherwise one representative part.
            var chunks = archive.Chunks;
            // Parts are stored with uploaded=1 at insert. An unchunked archive gets one part with
            // seq 0 and the archive's own path, which is the row the restore-chain lookups read.
            if (chunks is { Count: > 0 })
            {
                foreach (var ck in chunks)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
INSERT INTO archive_chunks (archive_id, seq, size_bytes, checksum, uploaded, remote_path)
VALUES ($a,$seq,$size,$sum,1,$path);";
                    cmd.Parameters.AddWithValue("$a", archiveId);
                    cmd.Parameters.AddWithValue("$seq", ck.Seq);
                    cmd.Parameters.AddWithValue("$size", ck.SizeBytes);
                    cmd.Parameters.AddWithValue("$sum", (object?)ck.Checksum ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$path", ck.FilePath);
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO archive_chunks (archive_id, seq, size_bytes, checksum, uploaded, remote_path)
VALUES ($a,0,$size,$sum,1,$path);";
                cmd.Parameters.AddWithValue("$a", archiveId);
                cmd.Parameters.AddWithValue("$size", archive.SizeBytes);
                cmd.Parameters.AddWithValue("$sum", (object?)archive.Checksum ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$path", archive.FilePath);
                cmd.ExecuteNonQuery();
            }
        }

        // archives always has at least one entry after the normalisation above, so index 0 exists.
        // When r.Message is blank, the first archive's file name becomes the message.
        var first = archives[0];
        var statusStr = r.Partial ? "partial" : "success";
        var message = string.IsNullOrWhiteSpace(r.Message) ? first.FileName : r.Message!;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // bytes_total is overwritten with the bytes actually written, replacing the figure
            // given to BeginExecution.
            cmd.CommandText = @"
UPDATE executions SET status=$st, finished_at=datetime('now'), duration_ms=$ms,
bytes_done=$bd, bytes_total=$bd, throughput_mbps=$mbps, message=$msg WHERE id=$id;";
            cmd.Parameters.AddWithValue("$st", statusStr);
            cmd.Parameters.AddWithValue("$ms", (long)r.Elapsed.TotalMilliseconds);
            cmd.Parameters.AddWithValue("$bd", r.BytesTotal);
            cmd.Parameters.AddWithValue("$mbps", mbps);
            cmd.Parameters.AddWithValue("$msg", message);
            cmd.Parameters.AddWithValue("$id", executionId);
            cmd.ExecuteNonQuery();
        }

        Audit(conn, tx, "execution." + statusStr, $"job:{jobId}",
            $"{{\"execution\":{executionId},\"bytes\":{r.BytesTotal},\"archives\":{archives.Count}}}");
        WriteCompliance(conn, tx, executionId, jobId, "backup", r.BackupType, statusStr,
            first.FilePath, null, r.BytesTotal, message);
        tx.Commit();
    }

    public void FailExecution(long executionId, string status, string message)
    {
        using var conn = Open();
        using (var cmd = conn.CreateCommand())
        {
            // COALESCE keeps a duration that is already stored. Otherwise the julianday difference
            // in days is multiplied by 86,400,000 ms per day. For example, a run started 90 s ago
            // gives 0.00104167 × 86,400,000 ≈ 90,000.
            cmd.CommandText = @"
UPDATE executions SET status=$st, finished_at=datetime('now'),
duration_ms=COALESCE(duration_ms,
CAST((julianday('now') - julianday(started_at)) * 86400000 AS INTEGER)),
message=$msg WHERE id=$id;";
            cmd.Parameters.AddWithValue("$st", status);
            cmd.Parameters.AddWithValue("$msg", message);
            cmd.Parameters.AddWithValue("$id", executionId);
            cmd.ExecuteNonQuery();
        }
        // The caller's status becomes the suffix of the audit action, and the audit row has no
        // target here.
        Audit(conn, null, "execution." + status, null, $"{{\"execution\":{executionId}}}");

        // Compliance source: job + direction for the failed run.
        long jobId = 0;
        string direction = "backup";
        using (var q = conn.CreateCommand())
        {
            q.CommandText = "SELECT job_id, direction FROM executions WHERE id=$id;";
            q.Parameters.AddWithValue("$id", executionId);
            using var r = q.ExecuteReader();
            if (r.Read())
            {
                jobId = r.IsDBNull(0) ? 0 : r.GetInt64(0);
                direction = r.IsDBNull(1) ? "backup" : r.GetString(1);
            }
        }
        // A compliance row is written only when the execution row exists and has a job_id above 0.
        // For an unknown id the update does nothing, the audit row is still written and no
        // compliance row follows. These steps do not share a transaction.
        if (jobId > 0)
            WriteCompliance(conn, null, executionId, jobId, direction, null, status, null,
                fileCount: null, bytes: null, message);
    }

    public void StampAttempt(long executionId, int attempt, int maxAttempts)
    {
        // Ids of 0 or less are ignored. Errors are swallowed, so a failed stamp leaves the
        // previous attempt values in place.
        if (executionId <= 0) return;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE executions SET attempt=$a, max_attempts=$m WHERE id=$id;";
            cmd.Parameters.AddWithValue("$a", attempt);
            cmd.Parameters.AddWithValue("$m", maxAttempts);
            cmd.Parameters.AddWithValue("$id", executionId);
            cmd.ExecuteNonQuery();
        }
        catch { /* stamping is best-effort */ }
    }

    public void MarkFinalFailure(long executionId)
    {
        if (executionId <= 0) return;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE executions SET final_failure=1 WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", executionId);
            cmd.ExecuteNonQuery();
        }
        catch { /* best-effort */ }
    }

    public void WriteMilestone(long executionId, string stage, string? title, int? pct, string? message)
    {
        if (executionId <= 0) return;
        try
        {
            using var conn = Open();
            // The transaction keeps the milestone history and the execution's last stage in step.
            // A null title or pct overwrites the stored value with NULL rather than keeping the
            // old one.
            using var tx = conn.BeginTransaction();
            using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO run_milestones (execution_id, stage, title, progress_pct, message) VALUES ($e,$s,$t,$p,$m);";
                ins.Parameters.AddWithValue("$e", executionId);
                ins.Parameters.AddWithValue("$s", stage);
                ins.Parameters.AddWithValue("$t", (object?)title ?? DBNull.Value);
                ins.Parameters.AddWithValue("$p", (object?)pct ?? DBNull.Value);
                ins.Parameters.AddWithValue("$m", (object?)message ?? DBNull.Value);
                ins.ExecuteNonQuery();
            }
            using (var upd = conn.CreateCommand())
            {
                upd.Transaction = tx;
                upd.CommandText = "UPDATE executions SET last_stage=$s, step_title=$t, last_progress_pct=$p WHERE id=$e;";
                upd.Parameters.AddWithValue("$s", stage);
                upd.Parameters.AddWithValue("$t", (object?)title ?? DBNull.Value);
                upd.Parameters.AddWithValue("$p", (object?)pct ?? DBNull.Value);
                upd.Parameters.AddWithValue("$e", executionId);
                upd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { /* progress reporting must never fail a run */ }
    }

    public BaselineInfo GetBaselineManifest(long jobId, string? mode)
    {
        // Full backups are always self-contained: nothing for the engine to consume.
        if (string.Equals(mode, "full", StringComparison.OrdinalIgnoreCase))
            return new BaselineInfo();

        long setId;
        string? manifestJson;
        string? chainId;
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            // A differential builds on the latest complete full. Any other mode, including null or
            // an unrecognised value, builds on the latest complete set of any type, so an
            // incremental follows the previous incremental.
            cmd.CommandText = string.Equals(mode, "differential", StringComparison.OrdinalIgnoreCase)
                ? "SELECT id, manifest_json, chain_id FROM backup_sets WHERE job_id=$j AND status='complete' AND type='full' " +
                  "ORDER BY created_at DESC, id DESC LIMIT 1;"
                : "SELECT id, manifest_json, chain_id FROM backup_sets WHERE job_id=$j AND status='complete' " +
                  "ORDER BY created_at DESC, id DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("$j", jobId);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return new BaselineInfo();
            setId = r.GetInt64(0);
            manifestJson = r.IsDBNull(1) ? null : r.GetString(1);
            chainId = r.IsDBNull(2) ? null : r.GetString(2);
        }

        // No baseline manifest: treat like a full.
        if (string.IsNullOrWhiteSpace(manifestJson))
            return new BaselineInfo();

        // The chain starts from the baseline set, so chain[^1] is the baseline's own seq-0 part
        // when it has one.
        var chain = GetRestoreChain(setId);
        if (chain.Count == 0)
            return new BaselineInfo();

        // The newest archive of the baseline's chain is the parent this backup builds on.
        return new BaselineInfo
        {
            BaselineSetId = setId,
            ManifestJson = manifestJson,
            ChainId = chainId,
            ParentArchiveFile = System.IO.Path.GetFileName(chain[^1]),
            ChainFiles        = chain
        };
    }

    public List<string> GetRestoreChain(long setId)
    {
        // Walks from the given set back to its oldest ancestor, then reverses so the result is the restore chain from oldest to newest.
        var chain = new List<string>();
        using var conn = Open();
        long? cur = setId;
        int guard = 0;
        // The guard of 1000 hops ends the walk if parent_set_id ever forms a cycle.
        while (cur.HasValue && guard++ < 1000)
        {
            long? parent = null;
            string? path = null;
            // When a set has several archives there is no ORDER BY, so LIMIT 1 takes whichever
            // joined row SQLite returns first.
            using (var cmd = conn.CreateCommand())
            {
                // First chunk of the backup set's first archive is the representative.
                cmd.CommandText = "SELECT bs.parent_set_id, ac.remote_path FROM backup_sets bs " +
                                  "LEFT JOIN archives a ON a.backup_set_id = bs.id " +
                                  "LEFT JOIN archive_chunks ac ON ac.archive_id = a.id AND ac.seq = 0 WHERE bs.id=$id LIMIT 1;";
                cmd.Parameters.AddWithValue("$id", cur.Value);
                using var r = cmd.ExecuteReader();
                // A set id that is missing from backup_sets ends the walk and keeps what was
                // gathered so far; an unknown starting id gives an empty list.
                if (!r.Read()) break;
                parent = r.IsDBNull(0) ? null : r.GetInt64(0);
                path   = r.IsDBNull(1) ? null : r.GetString(1);
            }
            // A set with no seq-0 part adds no path, but the walk still goes on to its parent.
            if (!string.IsNullOrEmpty(path))
                chain.Add(path);
            cur = parent;
        }
        // The walk collects newest first. For example, starting from set 3 with parent 2 and root
        // 1 gives [3, 2, 1], which becomes [1, 2, 3], the full first.
        chain.Reverse();
        return chain;
    }

    public List<string> GetRestoreChainByArchive(string archivePath)
    {
        long? setId = null;
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            // This matches the path of any part of the archive, and the lowest seq wins. An
            // unknown path gives an empty list.
            cmd.CommandText = "SELECT a.backup_set_id FROM archive_chunks ac JOIN archives a ON a.id = ac.archive_id " +
                              "WHERE ac.remote_path = $p ORDER BY ac.seq LIMIT 1;";
            cmd.Parameters.AddWithValue("$p", archivePath);
            var o = cmd.ExecuteScalar();
            if (o != null && o != DBNull.Value) setId = Convert.ToInt64(o);
        }
        return setId.HasValue ? GetRestoreChain(setId.Value) : new List<string>();
    }

    public (long? setId, string? chainId) GetLatestFullSet(long jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, chain_id FROM backup_sets " +
                          "WHERE job_id=$j AND status='complete' AND type='full' " +
                          "ORDER BY created_at DESC, id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$j", jobId);
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? (r.IsDBNull(0) ? null : r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1))
            : (null, null);
    }

    public long GetLatestArchiveSize(long jobId)
    {
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // This takes the newest set whatever its status or type, and the largest archive in
            // it. It returns 0 when there are no sets or archives, or on any error.
            cmd.CommandText =
                "SELECT COALESCE(MAX(a.size_bytes),0) FROM archives a " +
                "WHERE a.backup_set_id = (SELECT bs.id FROM backup_sets bs WHERE bs.job_id=$j " +
                "ORDER BY bs.created_at DESC, bs.id DESC LIMIT 1);";
            cmd.Parameters.AddWithValue("$j", jobId);
            var o = cmd.ExecuteScalar();
            return o == null || o == DBNull.Value ? 0L : Convert.ToInt64(o);
        }
        catch { return 0L; }
    }

    public string? GetLatestFullArchiveFile(long jobId, string database)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // This returns the stored file_name, not the remote path, and only for a full whose
        // db_name matches.
        cmd.CommandText =
            "SELECT a.file_name FROM archives a " +
            "JOIN backup_sets bs ON bs.id = a.backup_set_id " +
            "WHERE bs.job_id=$j AND bs.status='complete' AND bs.type='full' AND a.db_name=$db " +
            "ORDER BY bs.created_at DESC, bs.id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$j", jobId);
        cmd.Parameters.AddWithValue("$db", database);
        var o = cmd.ExecuteScalar();
        return o == null || o == DBNull.Value ? null : o.ToString();
    }

    public void CompleteNoChange(long executionId, long jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // No backup_sets row is written, so baselines, chains and retention ignore this run.
        // executions records 'success' while the compliance row records 'nochange'.
        cmd.CommandText =
            "UPDATE executions SET status='success', finished_at=datetime('now'), " +
            "bytes_total=0, message='No changes since last backup' WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", executionId);
        cmd.ExecuteNonQuery();
        Audit(conn, null, "execution.nochange", $"job:{jobId}", $"{{\"execution\":{executionId}}}");
        WriteCompliance(conn, null, executionId, jobId, "backup", null, "nochange", null, 0, 0L,
            "No changes since last backup");
    }

    public LatestArchive? GetLatestArchive(long jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // seq ASC picks the first part of the newest set. Sets that share a created_at have no
        // further tie-break.
        cmd.CommandText =
            "SELECT bs.id, ac.remote_path, bs.created_at FROM backup_sets bs " +
            "JOIN archives a ON a.backup_set_id = bs.id " +
            "JOIN archive_chunks ac ON ac.archive_id = a.id " +
            "WHERE bs.job_id=$job AND bs.status='complete' " +
            "ORDER BY bs.created_at DESC, ac.seq ASC LIMIT 1;";
        cmd.Parameters.AddWithValue("$job", jobId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new LatestArchive
        {
            SetId       = r.GetInt64(0),
            Path        = r.IsDBNull(1) ? "" : r.GetString(1),
            PointInTime = r.IsDBNull(2) ? "" : r.GetString(2),
        };
    }

    public LatestExecution? GetLatestExecution(long jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // id DESC returns the most recently started run, restores included.
        cmd.CommandText =
            "SELECT id, direction, status, last_stage, step_title FROM executions " +
            "WHERE job_id=$job ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$job", jobId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new LatestExecution
        {
            Id        = r.GetInt64(0),
            Direction = r.IsDBNull(1) ? "backup" : r.GetString(1),
            Status    = r.IsDBNull(2) ? "" : r.GetString(2),
            LastStage = r.IsDBNull(3) ? null : r.GetString(3),
            StepTitle = r.IsDBNull(4) ? null : r.GetString(4),
        };
    }

    public void RecordRestore(long jobId, long? sourceSetId, string pointInTime, string targetFolder, RestoreOutcome outcome)
    {
        using var conn = Open();
        using (var cmd = conn.CreateCommand())
        {
            // This writes history without an execution row. A partial outcome can only be recorded
            // as 'success' or 'failed', and a failure without a message stores NULL.
            cmd.CommandText = @"
INSERT INTO restore_history (job_id, source_set_id, point_in_time, status, finished_at, message)
VALUES ($job,$set,$pit,$status,datetime('now'),$msg);";
            cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$set", (object?)sourceSetId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pit", string.IsNullOrEmpty(pointInTime) ? DBNull.Value : pointInTime);
            cmd.Parameters.AddWithValue("$status", outcome.Success ? "success" : "failed");
            cmd.Parameters.AddWithValue("$msg", outcome.Success
                ? $"Restored {outcome.FilesRestored} file(s) to {targetFolder}"
                : (outcome.Message ?? (object)DBNull.Value));
            cmd.ExecuteNonQuery();
        }
        Audit(conn, null, outcome.Success ? "restore.success" : "restore.failed", $"job:{jobId}",
            $"{{\"set\":{sourceSetId?.ToString() ?? "null"},\"files\":{outcome.FilesRestored}}}");
    }

    public long BeginRestore(long jobId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO executions (job_id, direction, status, started_at) " +
                          "VALUES ($job,'restore','running',datetime('now')); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$job", jobId);
        var id = (long)cmd.ExecuteScalar()!;
        Audit(conn, null, "restore.start", $"job:{jobId}", $"{{\"execution\":{id}}}");
        return id;
    }

    public void CompleteRestore(long executionId, long jobId, long? sourceSetId, string pointInTime,
                                string targetFolder, RestoreOutcome outcome)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        // Partial wins over Success for both the message and the status string.
        var msg = outcome.Partial
            ? (outcome.Message ?? "Partial restore")
            : (outcome.Success ? $"Restored {outcome.FilesRestored} file(s) to {targetFolder}"
                               : (outcome.Message ?? "Restore failed"));

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The failure branch leaves bytes_total, last_stage and step_title as they were.
            cmd.CommandText = outcome.Success
                ? "UPDATE executions SET status=$st, finished_at=datetime('now'), duration_ms=$ms, bytes_done=$bd, bytes_total=$bd, last_stage='done', step_title='Done', message=$msg WHERE id=$id;"
                : "UPDATE executions SET status='failed', finished_at=datetime('now'), duration_ms=$ms, bytes_done=$bd, message=$msg WHERE id=$id;";
            cmd.Parameters.AddWithValue("$st", outcome.Partial ? "partial" : "success");
            cmd.Parameters.AddWithValue("$ms", (long)outcome.Elapsed.TotalMilliseconds);
            cmd.Parameters.AddWithValue("$bd", outcome.BytesRestored);
            cmd.Parameters.AddWithValue("$msg", msg);
            cmd.Parameters.AddWithValue("$id", executionId);
            cmd.ExecuteNonQuery();
        }

        var statusStr = outcome.Partial ? "partial" : (outcome.Success ? "success" : "failed");
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // target_endpoint_id is the first destination by sort_order, or NULL when the job has
            // none.
            cmd.CommandText = "INSERT INTO restore_history (job_id, execution_id, source_set_id, point_in_time, status, finished_at, message, target_endpoint_id) " +
                              "VALUES ($job,$exec,$set,$pit,$status,datetime('now'),$msg, " +
                              "(SELECT endpoint_id FROM job_endpoints WHERE job_id=$job AND role='destination' ORDER BY sort_order LIMIT 1));";
            cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$exec", executionId);
            cmd.Parameters.AddWithValue("$set", (object?)sourceSetId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pit", string.IsNullOrEmpty(pointInTime) ? DBNull.Value : pointInTime);
            cmd.Parameters.AddWithValue("$status", statusStr);
            cmd.Parameters.AddWithValue("$msg", msg);
            cmd.ExecuteNonQuery();
        }
        Audit(conn, tx, "restore." + statusStr, $"job:{jobId}",
            $"{{\"execution\":{executionId},\"files\":{outcome.FilesRestored},\"missing\":{outcome.MissingCount}}}");
        WriteCompliance(conn, tx, executionId, jobId, "restore", null, statusStr, targetFolder,
            outcome.FilesRestored, outcome.BytesRestored, msg);
        tx.Commit();
    }

    // ---------------------------------------------------- Retention pruning

    /// <summary>
    /// Age/version based retention. Backups are grouped by chain (or by set when a set has no
    /// chain id). A chain is "expired" when its latest set is BOTH outside the age window
    /// AND beyond the newest <paramref name="retentionVersions"/> chains. Every set of an expired
    /// chain is removed together with its stored archive parts. The most recent chain is always
    /// protected so a job never prunes itself empty, and sets that a kept set builds on are never
    /// pruned, so what remains stays restorable.
    /// <para>
    /// Source of truth is the catalogue (backup_sets/archives) so it only ever removes parts
    /// the catalogue knows Velocity wrote. Without a <paramref name="provider"/> paths are deleted
    /// from disk; otherwise they go through the provider. Deletion failures are
    /// per-file and non-fatal, and a set is only dropped once every file of it is gone.
    /// </para></summary>
    public int ApplyRetention(long jobId, int? retentionDays, int? retentionVersions,
                              IStorageProvider? provider = null, IRunLog? log = null,
                              long executionId = 0)
    {
        // Zero days is a valid age rule (older than now), but versions must be at least 1. Null or
        // negative days, and null or non-positive versions, switch that rule off.
        var byAge = retentionDays is not null && retentionDays >= 0;
        var byVersions = retentionVersions is not null && retentionVersions > 0;

        // No retention rule means nothing to do.
        if (!byAge && !byVersions)
            return 0;

        using var conn = Open();

        // (set, parent, chain key, created) for every set of the job.
        var sets = new List<(long id, long? parent, string grp, string created)>();
        using (var cmd = conn.CreateCommand())
        {
            // A set without a chain_id forms its own group, so set 42 becomes 'set:42' and expires
            // on its own. Ordering by created_at, then id, makes the last row the newest set, and
            // that row decides the protected group.
            cmd.CommandText =
                "SELECT id, parent_set_id, COALESCE(chain_id, 'set:' || id) AS grp, created_at " +
                "FROM backup_sets WHERE job_id=$job ORDER BY created_at, id;";
            cmd.Parameters.AddWithValue("$job", jobId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                sets.Add((r.GetInt64(0), r.IsDBNull(1) ? (long?)null : r.GetInt64(1),
                          r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3)));
        }
        // Always keep the most recent backup group, so a retention window can never prune away
        // everything and leave the job with no usable backups.
        if (sets.Count <= 1)
            return 0;

        // Age cutoff as SQLite computes it, so the comparison matches created_at.
        var cutoff = "";
        if (byAge)
        {
            using var cmd = conn.CreateCommand();
            // SQLite builds the cutoff with datetime() itself, so it has the same text form as
            // created_at values that SQLite wrote, and the ordinal comparison below lines up. With
            // retentionDays 0 the cutoff is now, so the age rule holds for every chain.
            cmd.CommandText = "SELECT datetime('now', '-' || $days || ' days');";
            cmd.Parameters.AddWithValue("$days", retentionDays!.Value);
            cutoff = Convert.ToString(cmd.ExecuteScalar()) ?? "";
        }

        // The group of the newest set is never selected, so a job always keeps its latest chain
        // whatever the rules say.
        var protectedGrp = sets[^1].grp;

        // Each chain's newest set tells how old it is; chains are ranked newest first.
        var chainLatest = new Dictionary<string, string>();   // chain key -> latest set's created_at
        // Rank 0 is the chain holding the newest set. With retentionVersions 3, ranks 0 to 2 are
        // kept by the version rule and rank 3 onward can expire. All comparisons are ordinal on
        // the created_at text, so they order correctly only while every value uses the same
        // fixed-width format. An empty created_at sorts as the oldest.
        foreach (var (_, _, grp, created) in sets)
            if (!chainLatest.TryGetValue(grp, out var cur) || string.CompareOrdinal(created, cur) > 0)
                chainLatest[grp] = created;
        var rank = new Dictionary<string, int>();
        var ordered = new List<KeyValuePair<string, string>>(chainLatest);
        ordered.Sort((a, b) => string.CompareOrdinal(b.Value, a.Value));
        for (int i = 0; i < ordered.Count; i++) rank[ordered[i].Key] = i;

        // Select the expired chains in two steps.
        //   1. Collect the sets of chains that are outside both the age and the version window, never the most recent chain.
        //   2. Drop from that selection every set that a kept set builds on.
        var victimSets = new HashSet<long>();
        // A set is selected only when every active rule calls its chain expired, and a rule that
        // is switched off counts as met. For example, with 7 days and 3 versions, a chain ranked
        // 4th whose newest set is 10 days old is selected, while a chain ranked 2nd of the same
        // age stays. Age is judged by the chain's newest set, so all sets of a chain are selected
        // together.
        foreach (var (id, _, grp, created) in sets)
        {
            if (grp == protectedGrp || !chainLatest.TryGetValue(grp, out var latest)) continue;
            var outsideAge  = !byAge      || string.CompareOrdinal(latest, cutoff) < 0;
            var beyondVer   = !byVersions || (rank.TryGetValue(grp, out var r) && r >= retentionVersions!.Value);
            if (outsideAge && beyondVer)
                victimSets.Add(id);
        }
        if (victimSets.Count == 0)
            return 0;

        var byId = new Dictionary<long, long?>();                 // every set -> its parent pointer
        foreach (var s in sets) byId[s.id] = s.parent;

        // Every kept set walks its parent pointers up to the root and removes each ancestor from
        // the victims, even one that sits in an expired chain, because restoring the kept set
        // needs that whole chain. The walk also passes through victims, so a kept incremental
        // protects its full and every set between them. It stops at a parent id that is not one of
        // this job's sets. The 100,000-hop cap only bounds a cycle in parent_set_id.
        foreach (var (id, _, grp, _) in sets)
        {
            if (victimSets.Contains(id)) continue;
            var p = byId[id];
            int hops = 0;
            while (p.HasValue && byId.TryGetValue(p.Value, out var pp) && hops++ < 100_000)
            {
                victimSets.Remove(p.Value);
                p = pp;
            }
        }
        if (victimSets.Count == 0)
            return 0;

        // Delete the expired sets' stored parts.
        var victims = new List<long>(victimSets);
        var pruned = 0;
        // Local folders that may now be empty, tidied after the sets are dropped.
        var emptyDirCandidates = new HashSet<string>();

        foreach (var setId in victims)
        {
            // Every part Velocity holds for this set.
            var paths = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT ac.remote_path FROM archive_chunks ac JOIN archives a ON a.id=ac.archive_id " +
                    "WHERE a.backup_set_id=$set;";
                cmd.Parameters.AddWithValue("$set", setId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    if (!r.IsDBNull(0)) paths.Add(r.GetString(0));
            }

            var failures = new List<string>();
            var deletedNames = new List<string>();

            // A part that is already gone counts as removed. The sidecar or .manifest.json beside
            // it is deleted even when the part itself is missing. An exception from either delete
            // goes into failures, so a leftover sidecar also keeps the set. Only local parts that
            // still existed add their folder to the cleanup list.
            foreach (var p in paths)
            {
                try
                {
                    if (provider is not null)
                    {
                        if (provider.Exists(p))
                        {
                            provider.Delete(p);
                            deletedNames.Add(provider.GetFileName(p));
                        }
                        // Drop the manifest stored beside the part.
                        var manifestPath = provider.ChangeExtension(p, ".manifest.json");
                        if (provider.Exists(manifestPath)) provider.Delete(manifestPath);
                    }
                    else
                    {
                        if (File.Exists(p))
                        {
                            var dir = Path.GetDirectoryName(p);
                            if (dir is not null) emptyDirCandidates.Add(dir);
                            File.Delete(p);
                            deletedNames.Add(Path.GetFileName(p));
                        }
                        var sidecar = BackupSidecar.PathFor(p);
                        if (File.Exists(sidecar)) File.Delete(sidecar);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add((provider is not null ? provider.GetFileName(p) : Path.GetFileName(p)) + " (" + ex.Message + ")");
                }
            }

            // Keep the record whenever any part could not be removed.
            if (failures.Count > 0)
            {
                // The set row and its archive rows stay, so the next retention run lists the same
                // paths and retries them. Parts removed this time are then simply not found. This
                // set is not counted in pruned.
                if (log is not null)
                    log.Warn("retention",
                        $"Could not remove {failures.Count} expired archive file(s); " +
                        "the backup record has been kept so it will be retried: " + string.Join("; ", failures),
                        executionId, jobId);
                Audit(conn, null, "retention.prune.failed", $"set:{setId}",
                    JsonEscape($"{{\"job\":{jobId},\"files\":{failures.Count}}}"));
                continue;
            }

            // The row is deleted only after every path is gone, so the catalogue never loses the
            // path of a part still in storage. The cascade works only because Open turns
            // foreign_keys on for this connection.
            using (var cmd = conn.CreateCommand())
            {
                // archives/archive_chunks/restore_history are ON DELETE CASCADE.
                cmd.CommandText = "DELETE FROM backup_sets WHERE id=$set;";
                cmd.Parameters.AddWithValue("$set", setId);
                cmd.ExecuteNonQuery();
            }
            pruned++;
            if (deletedNames.Count > 0 && log is not null)
                log.Info("retention",
                    $"Retention removed expired backup set {setId} ({deletedNames.Count} file(s)): " +
                    string.Join(", ", deletedNames),
                    executionId, jobId);
        }

        // Remove folders the deleted parts left empty.
        foreach (var dir in emptyDirCandidates)
        {
            try
            {
                // Only a folder that is now empty is removed, and only one level; a parent folder
                // emptied in turn is left in place.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch { /* a non-empty or locked folder is simply left in place */ }
        }

        var rule = byAge && byVersions
            ? $"{retentionDays} day(s) and the newest {retentionVersions} version(s)"
            : byAge ? $"{retentionDays} day(s)"
            : $"the newest {retentionVersions} version(s)";
        // This row is written whenever at least one set was selected, including when every
        // deletion failed and pruned is 0.
        Audit(conn, null, "retention.prune", $"job:{jobId}",
            $"{{\"pruned\":{pruned},\"retention_days\":{(retentionDays is null ? "null" : retentionDays.Value.ToString())}," +
            $"\"retention_versions\":{(retentionVersions is null ? "null" : retentionVersions.Value.ToString())}}}");
        if (pruned > 0 && log is not null)
            log.Info("retention",
                $"Retention complete: {pruned} expired backup set(s) removed (keeping {rule}; " +
                "the most recent chain is always kept).",
                executionId, jobId);
        return pruned;
    }

    private static long FindDestinationEndpoint(SqliteConnection conn, SqliteTransaction tx, long jobId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // This takes the first destination by sort_order and returns 0 when there is none.
        cmd.CommandText = "SELECT endpoint_id FROM job_endpoints WHERE job_id=$job AND role='destination' ORDER BY sort_order LIMIT 1;";
        cmd.Parameters.AddWithValue("$job", jobId);
        var o = cmd.ExecuteScalar();
        return o == null || o is DBNull ? 0 : Convert.ToInt64(o);
    }

    // Doubles backslashes and turns tabs and line breaks into spaces.
    private static string JsonEscape(string s)
        => s.Replace("\\", "\\\\").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

    private static void Audit(SqliteConnection conn, SqliteTransaction? tx,
                              string action, string? target, string detail)
    {
        // When tx is given, the audit row commits or rolls back with it. The actor is the OS user
        // of this process and the category is always 'execution'.
        try
        {
            using var cmd = conn.CreateCommand();
            if (tx is not null) cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO audit_log (category, actor, action, target, level, detail_json) " +
                "VALUES ('execution',$actor,$action,$target,'info',$detail);";
            cmd.Parameters.AddWithValue("$actor", Environment.UserName);
            cmd.Parameters.AddWithValue("$action", action);
            cmd.Parameters.AddWithValue("$target", (object?)target ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$detail", detail);
            cmd.ExecuteNonQuery();
        }
        catch { /* auditing must never break a run */ }
    }

    /// <summary>
    /// Job name, source name/detail and destination name/detail for compliance reporting,
    /// captured at write time so later job edits can't rewrite history.
    /// </summary>
    private static (string jobName, string? sourceName, string? sourceDetail,
                    string? destName, string? destDetail, string? declaredType,
                    string? dataKind) GatherComplianceContext(
        SqliteConnection conn, SqliteTransaction? tx, long jobId)
    {
        // A missing job row leaves jobName empty and skips the source lookup.
        string jobName = ""; long? sourceEp = null; string? dataKind = null;
        using (var c = conn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "SELECT name, source_endpoint_id, data_kind FROM jobs WHERE id=$j;";
            c.Parameters.AddWithValue("$j", jobId);
            using var r = c.ExecuteReader();
            if (r.Read())
            {
                jobName = r.IsDBNull(0) ? "" : r.GetString(0);
                sourceEp = r.IsDBNull(1) ? null : r.GetInt64(1);
                dataKind = r.IsDBNull(2) ? null : r.GetString(2);
            }
        }
        string? sourceName = null, sourceDetail = null, declaredType = null;
        if (sourceEp is not null)
        {
            using var c = conn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "SELECT name, provider_id, config_json FROM endpoints WHERE id=$e;";
            c.Parameters.AddWithValue("$e", sourceEp.Value);
            using var r = c.ExecuteReader();
            if (r.Read())
            {
                sourceName   = r.IsDBNull(0) ? null : r.GetString(0);
                var provider = r.IsDBNull(1) ? null : r.GetString(1);
                var cfg      = r.IsDBNull(2) ? null : r.GetString(2);
                sourceDetail = SummarizeConfig(provider, cfg);
                declaredType = ExtractDeclaredBackupType(cfg);
            }
        }
        string? destName = null, destDetail = null;
        {
            using var c = conn.CreateCommand();
            c.Transaction = tx;
            c.CommandText =
                "SELECT e.name, e.provider_id, e.config_json FROM job_endpoints je " +
                "JOIN endpoints e ON e.id=je.endpoint_id WHERE je.job_id=$j AND je.role='destination' " +
                "ORDER BY je.sort_order LIMIT 1;";
            c.Parameters.AddWithValue("$j", jobId);
            using var r = c.ExecuteReader();
            if (r.Read())
            {
                destName   = r.IsDBNull(0) ? null : r.GetString(0);
                destDetail = LocationPrefix(
                                r.IsDBNull(1) ? null : r.GetString(1),
                                r.IsDBNull(2) ? null : r.GetString(2));
            }
        }
        return (jobName, sourceName, sourceDetail, destName, destDetail, declaredType, dataKind);
    }

    private static string? ExtractDeclaredBackupType(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // The property name must match "backuptype" exactly. A value such as " Copy_Only "
            // comes back as "copy_only".
            if (!doc.RootElement.TryGetProperty("backuptype", out var el)) return null;
            if (el.ValueKind != System.Text.Json.JsonValueKind.String) return null;
            var raw = el.GetString();
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().ToLowerInvariant();
        }
        catch { return null; }
    }

    private static string? ResolveComplianceBackupType(string? direction, string? engineType, string? declaredType)
    {
        if (string.Equals(direction, "restore", StringComparison.OrdinalIgnoreCase))
            return null;

        var isCopyOnly =
            string.Equals(declaredType, "copyonly", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(declaredType, "copy_only", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(declaredType, "copy-only", StringComparison.OrdinalIgnoreCase);

        // When the engine reports no type, the type declared on the source endpoint is used.
        if (string.IsNullOrWhiteSpace(engineType))
            return declaredType;

        // Only a full is relabelled. With "copy-only" declared, an engine "full" becomes
        // "copyonly", while "differential" stays as it is.
        if (isCopyOnly && string.Equals(engineType, "full", StringComparison.OrdinalIgnoreCase))
            return "copyonly";

        return engineType;
    }

    /// <summary>
    /// Matching is done on the trimmed, lower-cased value, so " GDrive " gives "Google Drive". An
    /// unknown provider is returned as given, untrimmed.
    /// </summary>
    private static string ProviderLabel(string? provider)
        => (provider ?? "").Trim().ToLowerInvariant() switch
        {
            "gdrive"       => "Google Drive",
            "datomidrive"  => "Weltalio Drive",
            "onedrive"     => "OneDrive",
            "dropbox"      => "Dropbox",
            "ftp"          => "FTP",
            "sftp"         => "SFTP",
            "azure"        => "Azure Blob",
            "s3"           => "S3",
            "file" or "files" or "local" => "Local",
            ""             => "",
            _              => provider!,
        };

    /// <summary>
    /// Provider + destination identifier for the compliance log.
    /// </summary>
    private static string? LocationPrefix(string? provider, string? configJson)
    {
        // The destination is the host first, then bucket or container, then account. The port is
        // used only when it is a JSON string, so a numeric port is dropped. For example, provider
        // "sftp" with host "nas" and port "22" gives "SFTP nas:22".
        var label = ProviderLabel(provider);
        string? host = null, port = null, bucket = null, kind = null, account = null;
        if (!string.IsNullOrWhiteSpace(configJson))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(configJson);
                var r = doc.RootElement;
                if (r.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    host    = ReadString("host", r);
                    port    = ReadString("port", r);
                    bucket  = ReadString("bucket", r) ?? ReadString("container", r);
                    kind    = ReadString("sourceKind", r);    // wrapped backend
                    account = ReadString("account", r);
                }
            }
            catch { /* LocationPrefix is best-effort */ }
        }

        // An endpoint that wraps another backend names it in sourceKind; label by that backend.
        if (!string.IsNullOrWhiteSpace(kind)) label = ProviderLabel(kind);

        var dest = "";
        if (!string.IsNullOrWhiteSpace(host))          // server-style: FTP / SFTP / Azure
            dest = host + (string.IsNullOrWhiteSpace(port) ? "" : ":" + port);
        else if (!string.IsNullOrWhiteSpace(bucket))   // bucket/container
            dest = bucket!;
        else if (!string.IsNullOrWhiteSpace(account))  // account-backed endpoints
            dest = account!;

        // Label and destination are joined by one space only when both are present; if both are
        // empty the result is null.
        var combined = (label + (string.IsNullOrWhiteSpace(dest) ? "" : (string.IsNullOrWhiteSpace(label) ? "" : " ") + dest)).Trim();
        return string.IsNullOrWhiteSpace(combined) ? null : combined;
    }

    /// <summary>
    /// Compact "what this job reads" summary from the source endpoint's ConfigJson.
    /// </summary>
    private static string? SummarizeConfig(string? provider, string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(configJson);
            var r = doc.RootElement;
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var parts = new List<string>();

            // Multi-source paths first, then the server, bucket or folder the source points at,
            // labelled by the wrapped backend (sourceKind) when there is one.
            var hasMulti = false;
            // "paths" must be a JSON string that itself holds a JSON array, because ReadString
            // ignores a real array.
            var multi = ExtractPaths(ReadString("paths", r));
            if (multi.Count > 0) { parts.Add(string.Join("; ", multi)); hasMulti = true; }
            var host = ReadString("host", r);
            var kind = ReadString("sourceKind", r);
            var label = !string.IsNullOrWhiteSpace(kind) ? ProviderLabel(kind) : ProviderLabel(provider);
            // In the host branch the "user" value is shown as the account.
            if (!string.IsNullOrWhiteSpace(host))                    // server-style: FTP / SFTP
            {
                var dest = host;
                var port = ReadString("port", r);
                if (!string.IsNullOrWhiteSpace(port)) dest += ":" + port;
                var connFolder = ReadString("archivePath", r) ?? ReadString("root", r) ?? ReadString("folder", r) ?? "";
                var endpointFull = ((string.IsNullOrWhiteSpace(label) ? "" : label + " ") + dest +
                                    (string.IsNullOrWhiteSpace(connFolder) ? "" : " " + connFolder)).Trim();
                var user = ReadString("user", r);
                if (!string.IsNullOrWhiteSpace(user))
                    endpointFull += " (account: " + user + ")";
                parts.Add(endpointFull);
            }
            else                                                     // bucket / container / local folder
            {
                var bucket = ReadString("bucket", r) ?? ReadString("container", r);
                var folder = ReadString("folder", r);
                var account = ReadString("account", r);
                var accountSuffix = string.IsNullOrWhiteSpace(account) ? "" : " (account: " + account + ")";
                // A bucket is listed even beside multi-source paths, but a folder only when there
                // are none.
                if (!string.IsNullOrWhiteSpace(bucket))
                    parts.Add(((string.IsNullOrWhiteSpace(label) ? "" : label + " ") + bucket + accountSuffix).Trim());
                else if (!string.IsNullOrWhiteSpace(folder) && !hasMulti)
                {
                    var archivePath = ReadString("archivePath", r);
                    var loc = folder + (string.IsNullOrWhiteSpace(archivePath) ? "" : " " + archivePath);
                    parts.Add(((string.IsNullOrWhiteSpace(label) ? "" : label + " ") + loc + accountSuffix).Trim());
                }
            }

            var flags = new List<string>();
            // Only the string "1" turns the VSS flag on; true or the number 1 is ignored.
            if (ReadString("vss", r) == "1") flags.Add("VSS on");
            var exclude = ReadString("exclude", r);
            if (!string.IsNullOrWhiteSpace(exclude)) flags.Add("exclude " + exclude.Trim());
            if (flags.Count > 0) parts.Add(string.Join(", ", flags));

            // Sections are joined with " | ", for example "D:\Data (Folder) | VSS on, exclude
            // *.tmp".
            var s = string.Join(" | ", parts).Trim();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        catch { return null; }
    }

    /// <summary>Pull "Path (Type)" strings out of a multi-source paths JSON array.</summary>
    private static List<string> ExtractPaths(string? pathsValue)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(pathsValue)) return list;
        try
        {
            // Both Path/path and Type/type spellings are accepted. A non-string value makes
            // GetString throw, and the catch returns the entries gathered before it.
            using var doc = System.Text.Json.JsonDocument.Parse(pathsValue);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var p = el.TryGetProperty("Path", out var pv) ? pv.GetString()
                          : el.TryGetProperty("path", out var pv2) ? pv2.GetString() : null;
                    var t = el.TryGetProperty("Type", out var tv) ? tv.GetString()
                          : el.TryGetProperty("type", out var tv2) ? tv2.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(p))
                        list.Add(string.IsNullOrWhiteSpace(t) ? p! : p + " (" + t + ")");
                }
                return list;
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Append a compliance-log row. Best-effort and never throws — compliance is extra
    /// visibility, not a blocker on the run. Called at the tail of each write path, inside
    /// the open transaction when there is one.
    /// </summary>
    private void WriteCompliance(SqliteConnection conn, SqliteTransaction? tx,
                                 long executionId, long jobId, string direction,
                                 string? backupType, string status,
                                 string? destDetail, int? fileCount, long? bytes, string? message)
    {
        try
        {
            var (jobName, sourceName, sourceDetail, destName, destPrefix, declaredType, dataKind) =
                GatherComplianceContext(conn, tx, jobId);

            // Keep the destination endpoint prefix so rows are self-describing in the log.
            var dest = Combine(destPrefix, destDetail);
            var resolvedType = ResolveComplianceBackupType(direction, backupType, declaredType);

            var ctx = SafeRunContext();   // host / ip / site / geo
            var (startedAt, finishedAt, durationMs, itemCount, trigger, attempt) =
                GatherRunFacts(conn, tx, executionId);   // timing, trigger, attempt, per-DB items

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO compliance_log (execution_id, job_id, job_name, direction, backup_type, " +
                "status, source_name, source_detail, dest_name, dest_detail, file_count, bytes, message, " +
                "host_name, os_user, local_ip, public_ip, site_label, site_lat, site_lon, geo_city, geo_source, " +
                "started_at, finished_at, duration_ms, item_count, trigger_kind, attempt, data_kind) " +
                "VALUES ($exec,$job,$jn,$dir,$bt,$st,$sn,$sd,$dn,$dd,$fc,$by,$msg,$host,$user,$lip,$pip," +
                "$slabel,$slat,$slon,$gcity,$gsrc,$sat,$fat,$dur,$items,$trig,$att,$dk);";
            // Ids of 0 or less are stored as NULL.
            cmd.Parameters.AddWithValue("$exec", executionId > 0 ? executionId : DBNull.Value);
            cmd.Parameters.AddWithValue("$job", jobId > 0 ? jobId : DBNull.Value);
            cmd.Parameters.AddWithValue("$jn", jobName ?? "");
            cmd.Parameters.AddWithValue("$dir", direction);
            cmd.Parameters.AddWithValue("$bt", (object?)resolvedType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$st", status);
            cmd.Parameters.AddWithValue("$sn", (object?)sourceName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sd", (object?)sourceDetail ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dn", (object?)destName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dd", (object?)dest ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fc", (object?)fileCount ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$by", (object?)bytes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$msg", (object?)message ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$host", (object?)ctx.HostName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$user", (object?)ctx.OsUser ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$lip", (object?)ctx.LocalIp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pip", (object?)ctx.PublicIp ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$slabel", (object?)ctx.SiteLabel ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$slat", ctx.SiteLat.HasValue ? ctx.SiteLat.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$slon", ctx.SiteLon.HasValue ? ctx.SiteLon.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$gcity", (object?)ctx.GeoCity ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$gsrc", ctx.GeoSource);
            cmd.Parameters.AddWithValue("$sat", (object?)startedAt ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fat", (object?)finishedAt ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dur", durationMs.HasValue ? durationMs.Value : DBNull.Value);
            // When run_databases holds no rows for the run, item_count falls back to fileCount.
            cmd.Parameters.AddWithValue("$items", (object?)(itemCount ?? fileCount) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$trig", (object?)trigger ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$att", attempt.HasValue ? attempt.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$dk", (object?)dataKind ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        catch { /* compliance logging must never fail a run */ }
    }

    private static RunContext SafeRunContext()
    {
        try { return RunContextProbe.Current(); } catch { return RunContext.Empty; }
    }

    /// <summary>
    /// Enrichment read from the rows the engine already wrote for this execution (timing, trigger,
    /// attempt) plus a per-database restorable-item count. Non-fatal by design: any shortfall just
    /// degrades to the columns being NULL, never to a failed compliance row.
    /// </summary>
    private static (string? startedAt, string? finishedAt, long? durationMs,
                    int? itemCount, string? trigger, int? attempt)
        GatherRunFacts(SqliteConnection conn, SqliteTransaction? tx, long executionId)
    {
        if (executionId <= 0)
            return (null, null, null, null, null, null);
        try
        {
            string? started = null, finished = null, trigger = null;
            long? durationMs = null;
            int? attempt = null, itemCount = null;

            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText =
                    "SELECT e.started_at, e.finished_at, e.duration_ms, e.attempt, s.trigger " +
                    "FROM executions e LEFT JOIN spool s ON s.id = e.spool_id WHERE e.id=$id;";
                c.Parameters.AddWithValue("$id", executionId);
                using var r = c.ExecuteReader();
                if (r.Read())
                {
                    started    = r.IsDBNull(0) ? null : r.GetString(0);
                    finished   = r.IsDBNull(1) ? null : r.GetString(1);
                    durationMs = r.IsDBNull(2) ? null : r.GetInt64(2);
                    attempt    = r.IsDBNull(3) ? null : r.GetInt32(3);
                    trigger    = r.IsDBNull(4) ? null : r.GetString(4);
                }
            }

            using (var c = conn.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "SELECT COUNT(*) FROM run_databases WHERE execution_id=$id;";
                c.Parameters.AddWithValue("$id", executionId);
                var n = c.ExecuteScalar();
                var cnt = n == null || n is DBNull ? 0 : Convert.ToInt32(n);
                // A count of 0 stays null so that the fileCount fallback applies.
                if (cnt > 0) itemCount = cnt;
            }

            return (started, finished, durationMs, itemCount, trigger, attempt);
        }
        catch { return (null, null, null, null, null, null); }
    }

    /// <summary>
    /// Age out compliance_log rows older than retentionDays. 0 or negative disables (keep
    /// forever).
    /// </summary>
    public int PruneComplianceLog(int retentionDays)
    {
        if (retentionDays <= 0) return 0;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // With 90 days, this deletes rows whose ts text sorts before now minus 90 days.
            cmd.CommandText = "DELETE FROM compliance_log WHERE ts < datetime('now', '-' || $d || ' days');";
            cmd.Parameters.AddWithValue("$d", retentionDays);
            return cmd.ExecuteNonQuery();
        }
        catch { return 0; }
    }

    /// <summary>
    /// Backfill: re-render existing raw-JSON source_detail rows so old entries show
    /// the same compact summary as new ones. Idempotent — only rows whose source_detail still
    /// starts with a JSON object are rewritten.
    /// </summary>
    public int BackfillComplianceLog()
    {
        // There is no transaction: each update commits on its own, and an error midway returns 0
        // even though earlier rows were already rewritten.
        try
        {
            using var conn = Open();
            // Collect candidates first — can't mutate the table while reading it.
            var candidates = new List<(long Id, string Raw)>();
            // All candidates are read first, because the reader would otherwise still be open on
            // this connection during the updates.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT id, source_detail FROM compliance_log " +
                    "WHERE source_detail LIKE '{%';";
                using var r = cmd.ExecuteReader();
                while (r.Read()) candidates.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
            }
            var updated = 0;
            foreach (var (id, raw) in candidates)
            {
                // With no provider, the label comes only from sourceKind. A row that cannot be
                // summarised becomes NULL, so it no longer matches the LIKE and a rerun skips it.
                var pretty = SummarizeConfig(null, raw);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE compliance_log SET source_detail=$v WHERE id=$id;";
                cmd.Parameters.AddWithValue("$v", (object?)pretty ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$id", id);
                updated += cmd.ExecuteNonQuery();
            }
            return updated;
        }
        catch { return 0; }
    }

    // Light JSON string-property reader; returns null for missing keys and non-string values.
    private static string? ReadString(string k, System.Text.Json.JsonElement root)
    {
        return root.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() : null;
    }

    /// <summary>Join the destination endpoint prefix and the per-run destination detail.</summary>
    private static string? Combine(string? prefix, string? tail)
    {
        prefix = string.IsNullOrWhiteSpace(prefix) ? null : prefix.Trim();
        tail   = string.IsNullOrWhiteSpace(tail)   ? null : tail.Trim();
        // With prefix "SFTP nas:22", a tail of "/backups" gives "SFTP nas:22 /backups", and a tail
        // of "sftp nas:22 /backups" is returned as it stands.
        if (prefix is null) return tail;
        if (tail is null)   return prefix;
        // If tail already begins with the prefix, don't duplicate it.
        if (tail.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return tail;
        return prefix + " " + tail;
    }
}
