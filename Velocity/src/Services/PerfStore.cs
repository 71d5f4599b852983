using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Velocity.Services
{
    /// <summary>
    /// Records per-stage timings and resource samples in the workspace database. Any exception
    /// inside a write is caught, so recording never throws to the caller.
    /// </summary>
    public static class PerfStore
    {
        /// <summary>
        /// Maps job id to display name for runs in progress. OthersThan reads it to record which
        /// other jobs overlapped a sample.
        /// </summary>
        private static readonly ConcurrentDictionary<long, string> _active =
            new ConcurrentDictionary<long, string>();

        /// <summary>
        /// Maps execution id to (TickCount64 of the last sample, stage) to throttle Sample. Entries
        /// stay until Forget removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<long,
            System.ValueTuple<long, string>> _last =
            new ConcurrentDictionary<long, (long, string)>();

        /// <summary>
        /// Minimum spacing between two unforced samples of the same execution and stage.
        /// </summary>
        private const long MinIntervalMs = 1500;

        public static void RunStarted(long jobId, string name)
        {
            // A blank name is stored as "Job " plus the id, e.g. "Job 42", so the overlap list
            // never holds an empty entry.
            _active[jobId] = string.IsNullOrWhiteSpace(name) ? ("Job " + jobId) : name.Trim();
        }

        public static void RunEnded(long jobId)
        {
            _active.TryRemove(jobId, out _);
        }

        /// <summary>
        /// Drops the throttle state for an execution. Without it, a later unforced sample in the
        /// same stage within 1.5 s would be skipped.
        /// </summary>
        public static void Forget(long executionId)
        {
            _last.TryRemove(executionId, out _);
        }

        public static void StageDone(long executionId, long jobId, string stage,
            string title, string startedUtc, long durationMs, long bytes)
        {
            // Non-positive execution ids and negative durations are not recorded.
            if (executionId <= 0 || durationMs < 0) return;
            try
            {
                // Throughput in MiB/s, or zero when either duration or bytes is zero. For example,
                // 52428800 bytes in 2000 ms gives 50 / 2 = 25.0.
                double mbps = durationMs > 0 && bytes > 0
                    ? (bytes / 1048576.0) / (durationMs / 1000.0) : 0;
                using (var con = VelocityDb.Open(VelocityPaths.WorkspaceDb))
                {
                    con.Open();
                    // Waits up to 4 s for a lock held by another writer instead of failing at
                    // once.
                    using (var busyTimeout = con.CreateCommand())
                    { busyTimeout.CommandText = "PRAGMA busy_timeout=4000;"; busyTimeout.ExecuteNonQuery(); }
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO run_stage (execution_id, job_id, stage, title," +
                            " started_utc, ended_utc, duration_ms, bytes, mbps) VALUES" +
                            " ($e,$j,$s,$t,$su,$eu,$d,$b,$m);";
                        cmd.Parameters.AddWithValue("$e", executionId);
                        cmd.Parameters.AddWithValue("$j", jobId);
                        cmd.Parameters.AddWithValue("$s", stage ?? "");
                        cmd.Parameters.AddWithValue("$t", title ?? "");
                        cmd.Parameters.AddWithValue("$su", startedUtc ?? "");
                        cmd.Parameters.AddWithValue("$eu", System.DateTime.UtcNow.ToString("o"));
                        cmd.Parameters.AddWithValue("$d", durationMs);
                        cmd.Parameters.AddWithValue("$b", bytes);
                        cmd.Parameters.AddWithValue("$m", System.Math.Round(mbps, 1));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        private static (string names, int count) OthersThan(long jobId)
        {
            var names = _active.Where(kv => kv.Key != jobId)
                .Select(kv => kv.Value).ToList();
            return (string.Join(", ", names), names.Count);
        }

        public static void Sample(long executionId, long jobId, string stage, string title, bool force)
        {
            if (executionId <= 0) return;
            try
            {
                PerfSampler.EnsureStarted();
                // TickCount64 is monotonic, so wall-clock changes do not affect the interval
                // check.
                long now = System.Environment.TickCount64;
                // A sample is skipped only when the stage is unchanged and less than 1500 ms have
                // passed. A new stage or force always records.
                if (!force && _last.TryGetValue(executionId, out var prev))
                    if (prev.Item2 == stage && now - prev.Item1 < MinIntervalMs) return;
                _last[executionId] = (now, stage ?? "");

                // Lists the other running jobs as comma-separated names plus a count, excluding
                // this job.
                var (others, count) = OthersThan(jobId);
                using (var con = VelocityDb.Open(VelocityPaths.WorkspaceDb))
                {
                    con.Open();
                    using (var busyTimeout = con.CreateCommand())
                    { busyTimeout.CommandText = "PRAGMA busy_timeout=4000;"; busyTimeout.ExecuteNonQuery(); }
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO run_perf (execution_id, job_id, stage, title," +
                            " ts_utc, sys_cpu_pct, sys_ram_pct, proc_cpu_pct, proc_ram_mb," +
                            " parallel_jobs, parallel_count)" +
                            " VALUES ($e,$j,$s,$t,$ts,$sc,$sr,$pc,$pm,$pj,$pn);";
                        cmd.Parameters.AddWithValue("$e", executionId);
                        cmd.Parameters.AddWithValue("$j", jobId);
                        cmd.Parameters.AddWithValue("$s", stage ?? "");
                        cmd.Parameters.AddWithValue("$t", title ?? "");
                        cmd.Parameters.AddWithValue("$ts", System.DateTime.UtcNow.ToString("o"));
                        cmd.Parameters.AddWithValue("$sc", System.Math.Round(PerfSampler.SystemCpuPercent, 1));
                        cmd.Parameters.AddWithValue("$sr", System.Math.Round(PerfSampler.SystemRamPercent, 1));
                        cmd.Parameters.AddWithValue("$pc", System.Math.Round(PerfSampler.ProcessCpuPercent, 1));
                        cmd.Parameters.AddWithValue("$pm", System.Math.Round(PerfSampler.ProcessRamMb(), 1));
                        cmd.Parameters.AddWithValue("$pj", others);
                        cmd.Parameters.AddWithValue("$pn", count);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }
    }
}
