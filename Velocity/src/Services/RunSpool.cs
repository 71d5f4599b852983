using System.Collections.Generic;
using System.Data.Common;
using System;
using Microsoft.Data.Sqlite;

namespace Velocity.Services
{
    /// <summary>
    /// The single launch point for job work.
    ///
    /// Every run of every kind - manual, scheduled, cloud-triggered - enters
    /// through <see cref="Enqueue"/> and is executed by the worker through here.
    ///
    /// The spool also gives us what live memory never could: interrupted runs.
    /// A service that dies mid-backup leaves a 'running' row behind, and the
    /// orphan pass puts it back to run again after a delay.
    /// </summary>
    public static class RunSpool
    {
        /// <summary>How long an interrupted run waits before it is allowed to
        /// run again. Long enough that a reboot or a fix has time to settle, short
        /// enough that "service stopped mid-backup" stops meaning "that backup is
        /// dead for the day".</summary>
        public const int RecoveryDelaySeconds = 180;

        /// <summary>
        /// Put a job into the spool. Refuses if that job is already queued or
        /// running - one copy of a job at a time is the whole point.
        /// </summary>
        public static void Enqueue(string dbPath, long jobId, string priority = "high", string trigger = "manual")
        {
            using var conn = Open(dbPath);

            // Refuse to queue the same job twice while one is in flight.
            using (var chk = conn.CreateCommand())
            {
                // Any in-flight state counts, including 'delayed' and 'retry', so a job waiting
                // out a retry delay cannot be queued a second time. A refused enqueue returns
                // silently and the caller is not told.
                chk.CommandText = "SELECT COUNT(*) FROM spool WHERE job_id = $j AND state IN ('queued','running','delayed','retry');";
                chk.Parameters.AddWithValue("$j", jobId);
                if (Convert.ToInt64(chk.ExecuteScalar()) > 0) return;
            }

            using var cmd = conn.CreateCommand();
            // The priority string is stored as given; ClaimNext ranks anything other than
            // 'critical', 'high' or 'normal' last.
            cmd.CommandText = "INSERT INTO spool (job_id, state, priority, trigger) VALUES ($j,'queued',$p,$t);";
            cmd.Parameters.AddWithValue("$j", jobId);
            cmd.Parameters.AddWithValue("$p", priority);
            cmd.Parameters.AddWithValue("$t", trigger);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Take the oldest highest-priority item and mark it running. Returns
        /// (spoolId, jobId, trigger, attempt) or null when the queue is empty.
        /// The claim is atomic so two workers cannot take the same item.
        /// </summary>
        public static (long id, long jobId, string trigger, int attempt)? ClaimNext(string dbPath)
        {
            using var conn = Open(dbPath);
            // The select and the state change commit together, so the row read here is the row
            // marked 'running'.
            using var tx = conn.BeginTransaction();

            long id; long jobId; string trig; int attempt;
            using (var sel = conn.CreateCommand())
            {
                sel.Transaction = tx;
                // Ranks critical=0, high=1, normal=2, anything else=3, then oldest enqueued_at
                // first within a rank.
                sel.CommandText =
                    "SELECT id, job_id, trigger, attempt FROM spool WHERE state = 'queued' " +
                    "ORDER BY CASE priority WHEN 'critical' THEN 0 WHEN 'high' THEN 1 WHEN 'normal' THEN 2 ELSE 3 END, enqueued_at LIMIT 1;";
                using var r = sel.ExecuteReader();
                // An empty queue rolls back and returns null with nothing changed.
                if (!r.Read()) { tx.Rollback(); return null; }
                id      = r.GetInt64(0);
                jobId   = r.GetInt64(1);
                trig    = r.IsDBNull(2) ? "manual" : r.GetString(2);
                attempt = r.IsDBNull(3) ? 0 : (int)r.GetInt64(3);
            }

            using (var upd = conn.CreateCommand())
            {
                upd.Transaction = tx;
                // A cancel flag left from an earlier run is cleared here, so it cannot cancel this
                // new attempt. A null attempt counts as 0, so the first claim stores 1.
                upd.CommandText = "UPDATE spool SET state = 'running', attempt = $a, cancel_requested = 0 WHERE id = $id;";
                upd.Parameters.AddWithValue("$a", attempt + 1);
                upd.Parameters.AddWithValue("$id", id);
                upd.ExecuteNonQuery();
            }

            tx.Commit();
            return (id, jobId, trig, attempt + 1);
        }

        public static void Complete(string dbPath, long spoolId, bool success)
        {
            using var conn = Open(dbPath);
            using (var cmd = conn.CreateCommand())
            {
                // Clearing the flag keeps a late cancel request from hanging on a finished row.
                cmd.CommandText = "UPDATE spool SET state = $s, cancel_requested = 0 WHERE id = $id;";
                cmd.Parameters.AddWithValue("$s", success ? "done" : "failed");
                cmd.Parameters.AddWithValue("$id", spoolId);
                cmd.ExecuteNonQuery();
            }
            // Keep the spool tidy - finished rows past their useful life go away.
            using (var cmd = conn.CreateCommand())
            {
                // Unlike Prune, this sweep leaves 'cancelled' rows in place.
                cmd.CommandText = "DELETE FROM spool WHERE state IN ('done','failed') AND enqueued_at < datetime('now','-3 days');";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Recover runs the worker died on.
        ///
        /// A 'running' row whose status file is inactive or gone stale (or, when
        /// asked, missing) means the process that owned it is dead - the service
        /// was stopped, it crashed, the machine rebooted.
        ///
        /// While attempts remain and no cancel was requested they go to
        /// 'delayed' to run again after <see cref="RecoveryDelaySeconds"/>;
        /// otherwise they are closed as 'failed'. The interrupted execution row
        /// remains as the record that it happened.
        /// </summary>
        public static List<long> ReclaimOrphans(string dbPath, int staleSeconds = 20, bool includeMissing = false)
        {
            var detailed = ReclaimOrphansDetailed(dbPath, staleSeconds, includeMissing);
            var list = new List<long>();
            foreach (var orphan in detailed) list.Add(orphan.jobId);
            return list;
        }

        /// Like <see cref="ReclaimOrphans"/>, but also reports whether each job
        /// was put back to retry or closed as failed.
        public static List<(long jobId, bool retried)> ReclaimOrphansDetailed(string dbPath, int staleSeconds = 20, bool includeMissing = false)
        {
            var recoveries = new List<(long jobId, bool retried)>();
            using var conn = Open(dbPath);
            // Rows are copied out first so the reader is closed before per-row transactions open
            // on this same connection.
            var orphans = new List<(long id, long jobId, int attempt, int maxAttempts, bool cancelRequested)>();
            using (var q = conn.CreateCommand())
            {
                q.CommandText = "SELECT id, job_id, attempt, max_attempts, cancel_requested FROM spool WHERE state = 'running';";
                using var r = q.ExecuteReader();
                while (r.Read())
                    orphans.Add((r.GetInt64(0), r.GetInt64(1),
                        r.IsDBNull(2) ? 0 : (int)r.GetInt64(2),
                        r.IsDBNull(3) ? 1 : (int)r.GetInt64(3),
                        !r.IsDBNull(4) && r.GetInt64(4) != 0));
            }
            if (orphans.Count == 0) return recoveries;

            foreach (var o in orphans)
            {
                var st = RunStatusStore.Read(o.jobId);
                // With no status file the answer rests on includeMissing. Otherwise the run is
                // dead if marked inactive or not updated within staleSeconds (20 by default).
                bool dead = st == null
                    ? includeMissing
                    : !st.Active || !IsFresh(st.UpdatedUtc, staleSeconds);

                if (!dead) continue;   // genuinely running somewhere - leave it alone

                // With attempt 2 and max 3 the run is retried. With attempt 3 and max 3 it is
                // closed as failed. A requested cancel is never retried.
                bool shouldRetry = !o.cancelRequested && o.attempt < o.maxAttempts;
                using (var tx = conn.BeginTransaction())
                {
                    using (var u = conn.CreateCommand())
                    {
                        u.Transaction = tx;
                        if (shouldRetry)
                        {
                            u.CommandText = "UPDATE spool SET state='delayed', cancel_requested=0, " +
                                "run_after=datetime('now', $off), " +
                                "last_error='Interrupted - service stopped before completion; queued to run again' WHERE id=$id;";
                            // Becomes a modifier such as '+180 seconds' for SQLite's datetime().
                            u.Parameters.AddWithValue("$off", $"+{RecoveryDelaySeconds} seconds");
                        }
                        else
                            u.CommandText = "UPDATE spool SET state='failed', cancel_requested=0, last_error=COALESCE(NULLIF(last_error,''),'Interrupted - service stopped before completion') WHERE id=$id;";
                        u.Parameters.AddWithValue("$id", o.id);
                        u.ExecuteNonQuery();
                    }
                    // The execution row for that run - close it out so history
                    // does not show it as still running either.
                    using (var e = conn.CreateCommand())
                    {
                        e.Transaction = tx;
                        e.CommandText = "UPDATE executions SET status='interrupted', " +
                            "finished_at=datetime('now'), " +
                            "duration_ms=CAST((julianday('now')-julianday(started_at))*86400000 AS INTEGER), " +
                            "message=COALESCE(NULLIF(message,''),'Interrupted - service stopped before completion') " +
                            "WHERE status='running' AND (spool_id=$sid OR (spool_id IS NULL AND job_id=$jid));";
                        e.Parameters.AddWithValue("$sid", o.id);
                        e.Parameters.AddWithValue("$jid", o.jobId);
                        e.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                // Done only after the commit, so a failed commit leaves the status file in place
                // for the next pass.
                RunStatusStore.Clear(o.jobId);
                recoveries.Add((o.jobId, shouldRetry));
            }
            // Prune once per pass so the spool does not accumulate dead rows.
            Prune(conn);
            return recoveries;
        }

        /// <summary>The error recorded on a spool row, or null.</summary>
        public static string LastError(string dbPath, long spoolId)
        {
            try
            {
                using var conn = Open(dbPath);
                using var sel = conn.CreateCommand();
                sel.CommandText = "SELECT last_error FROM spool WHERE id=$id;";
                sel.Parameters.AddWithValue("$id", spoolId);
                var v = sel.ExecuteScalar();
                return v == null || v is DBNull ? null : v.ToString();
            }
            catch { return null; }
        }

        private static bool IsFresh(string updatedUtc, int withinSeconds)
        {
            // An empty or unparsable timestamp counts as stale, never as fresh.
            if (string.IsNullOrWhiteSpace(updatedUtc)) return false;
            if (!DateTime.TryParse(updatedUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var ts)) return false;
            return (DateTime.UtcNow - ts).TotalSeconds <= withinSeconds;
        }

        /// <summary>Success, failure and completed cancellation rows older than
        /// three days are pruned together.</summary>
        private static void Prune(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            // Age is measured from enqueued_at, not from when the row finished, so a row queued
            // three days ago goes on the next prune once it ends.
            cmd.CommandText = "DELETE FROM spool WHERE state IN ('done','failed','cancelled') AND enqueued_at < datetime('now','-3 days');";
            cmd.ExecuteNonQuery();
        }

        /// <summary>Ids of jobs with anything queued or running, so the scheduler
        /// can never launch a second instance over the top.</summary>
        public static HashSet<long> RunningJobIds(string dbPath)
        {
            var ids = new HashSet<long>();
            using var conn = Open(dbPath);
            using var cmd = conn.CreateCommand();
            // Only 'queued' and 'running' rows are listed here; rows in 'delayed' or 'retry' do
            // not appear.
            cmd.CommandText = "SELECT DISTINCT job_id FROM spool WHERE state IN ('queued','running');";
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
            return ids;
        }

        public static int RunningCount(string dbPath)
        {
            using var conn = Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM spool WHERE state = 'running';";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }


        /// <summary>
        /// Request cancellation for a job. Queued / delayed / retry / recovery rows are
        /// marked cancelled immediately (no bytes in flight). A running row is flagged;
        /// the worker's cooperative checkpoints observe the flag and unwind.
        /// </summary>
        public static void RequestCancel(string dbPath, long jobId)
        {
            using var conn = Open(dbPath);
            using (var cmd = conn.CreateCommand())
            {
                // These rows hold no worker, so they go straight to 'cancelled'. A 'running' row
                // is only flagged below and keeps its state until the worker unwinds.
                cmd.CommandText = "UPDATE spool SET state='cancelled' WHERE job_id=$j AND state IN ('queued','delayed','retry','recovery');";
                cmd.Parameters.AddWithValue("$j", jobId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE spool SET cancel_requested=1 WHERE job_id=$j AND state='running';";
                cmd.Parameters.AddWithValue("$j", jobId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Worker calls this between units to see if it should unwind.</summary>
        public static bool IsCancelRequested(string dbPath, long spoolId)
        {
            using var conn = Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT cancel_requested FROM spool WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", spoolId);
            var v = cmd.ExecuteScalar();
            // A spool row that no longer exists reads as not cancelled.
            return v != null && v != DBNull.Value && Convert.ToInt64(v) != 0;
        }

        /// <summary>
        /// Worker marks this spool row cancelled after observing a cancel request.
        /// Writes state='cancelled' so the UI is never left with 'running' while
        /// history already says cancelled.
        /// </summary>
        public static void MarkCancelled(string dbPath, long spoolId)
        {
            using var conn = Open(dbPath);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE spool SET state='cancelled', cancel_requested=0 WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", spoolId);
                cmd.ExecuteNonQuery();
            }
            // Prune runs right away, so rows older than three days may be deleted in the same
            // call.
            Prune(conn);
        }

        public static void ScheduleRetry(string dbPath, long spoolId, TimeSpan delay, string? message)
        {
            using var conn = Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE spool SET state='delayed', run_after=datetime('now', $off), last_error=$e WHERE id=$id;";
            // Negative delays clamp to 0 and fractions are dropped: 90.7 seconds becomes '+90
            // seconds'.
            cmd.Parameters.AddWithValue("$off", $"+{(long)Math.Max(0, delay.TotalSeconds)} seconds");
            // A null message clears any earlier last_error.
            cmd.Parameters.AddWithValue("$e", (object?)message ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$id", spoolId);
            cmd.ExecuteNonQuery();
        }

        public static void Fail(string dbPath, long spoolId, string? message)
        {
            using var conn = Open(dbPath);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE spool SET state='failed', last_error=$e WHERE id=$id;";
                cmd.Parameters.AddWithValue("$e", (object?)message ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$id", spoolId);
                cmd.ExecuteNonQuery();
            }
            Prune(conn);
        }

        public static void PromoteDue(string dbPath)
        {
            using var conn = Open(dbPath);
            using var cmd = conn.CreateCommand();
            // A row with no run_after is promoted straight away. Both sides come from datetime(),
            // so the text comparison orders the same way the times do.
            cmd.CommandText = "UPDATE spool SET state='queued' WHERE state IN ('delayed','retry') AND (run_after IS NULL OR run_after <= datetime('now'));";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The id of the most recent execution that reached a terminal state,
        /// 0 when there is none, or -1 when the history could not be read.
        /// </summary>
        public static long LatestCompletedExecutionId(string dbPath)
        {
            try
            {
                using var conn = Open(dbPath);
                using var cmd = conn.CreateCommand();
                // COALESCE turns an empty history into 0, leaving -1 free to mean the read failed.
                cmd.CommandText = "SELECT COALESCE(MAX(id), 0) FROM executions WHERE status <> 'running';";
                var v = cmd.ExecuteScalar();
                return v == null || v is DBNull ? 0 : Convert.ToInt64(v);
            }
            catch
            {
                return -1;   // a real read failure, not an empty history - callers hold the line
            }
        }

        public static Dictionary<long, (int attempt, int maxAttempts)> RetryingJobs(string dbPath)
        {
            var byJob = new Dictionary<long, (int attempt, int maxAttempts)>();
            using var conn = Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT job_id, attempt, max_attempts FROM spool WHERE state IN ('delayed','retry');";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var job = r.GetInt64(0);
                // The defaults differ from ReclaimOrphans: a missing attempt counts as 1 and a
                // missing max as 3.
                var attempted = r.IsDBNull(1) ? 1 : r.GetInt32(1);
                var max = r.IsDBNull(2) ? 3 : r.GetInt32(2);
                // The next attempt is attempted+1 clamped to between 1 and max: attempted 1 with
                // max 3 gives 2, and attempted 3 with max 3 stays 3.
                var next = Math.Min(Math.Max(attempted + 1, 1), Math.Max(max, 1));
                // When one job has several such rows, the last one read wins.
                byJob[job] = (next, Math.Max(max, 1));
            }
            return byJob;
        }

        private static SqliteConnection Open(string dbPath)
        {
            var conn = VelocityDb.Open(dbPath, false, false);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // SQLite keeps this setting per connection, so every connection opened here sets it
            // again.
            cmd.CommandText = "PRAGMA foreign_keys=ON;";
            cmd.ExecuteNonQuery();
            return conn;
        }
    }
}
