using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Velocity.Services
{
    /// <summary>
    /// A live snapshot of one run, written by the service and read by the GUI.
    ///
    /// This is what makes the worker a process the GUI does NOT have to own.
    /// Each job has its own snapshot, so several jobs running at once never
    /// show each other's progress.
    /// </summary>
    public sealed class RunStatus
    {
        public long JobId { get; set; }
        public string Direction { get; set; } = "backup";
        public string Stage { get; set; } = "queued";
        public int Pct { get; set; }
        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
        public int FilesDone { get; set; }
        public int FilesTotal { get; set; }
        /// <summary>
        /// Null until a writer sets it; readers must allow for that.
        /// </summary>
        public string CurrentFile { get; set; }
        public string StepTitle { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";
        /// <summary>
        /// ReadAllActive skips snapshots with this false, and ReclaimOrphans treats them as dead.
        /// </summary>
        public bool Active { get; set; } = true;
    }

    /// <summary>
    /// One small JSON file per active run in the status directory.
    ///
    /// One file per job rather than one shared file: the pool can run several
    /// jobs at once and a single document would need a lock both sides respect.
    /// Files are replaced to prevent a reader ever seeing half of one.
    /// </summary>
    public static class RunStatusStore
    {
        private static readonly JsonSerializerOptions _opts = new JsonSerializerOptions { WriteIndented = false };

        public static void Write(RunStatus s)
        {
            try
            {
                System.IO.Directory.CreateDirectory(VelocityPaths.StatusDir);
                var path = VelocityPaths.StatusFileFor(s.JobId);
                var tmp = path + ".tmp";
                // Written beside the target and then moved over it, so a reader sees the whole old
                // file or the whole new one.
                System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(s, _opts));
                System.IO.File.Move(tmp, path, overwrite: true);
            }
            catch { /* a status file that loses a word is harmless */ }
        }

        public static RunStatus Read(long jobId)
        {
            try
            {
                var path = VelocityPaths.StatusFileFor(jobId);
                if (!System.IO.File.Exists(path)) return null;
                // A missing, unreadable or malformed file all come back as null, which
                // ReclaimOrphans cannot tell apart.
                return JsonSerializer.Deserialize<RunStatus>(System.IO.File.ReadAllText(path));
            }
            catch { return null; }
        }

        public static List<RunStatus> ReadAllActive()
        {
            var list = new List<RunStatus>();
            try
            {
                if (!System.IO.Directory.Exists(VelocityPaths.StatusDir)) return list;
                foreach (var f in System.IO.Directory.EnumerateFiles(VelocityPaths.StatusDir, "job_*.json"))
                {
                    // Each file gets its own try so one bad file does not hide the rest.
                    try
                    {
                        var s = JsonSerializer.Deserialize<RunStatus>(System.IO.File.ReadAllText(f));
                        if (s != null && s.Active) list.Add(s);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        public static void Clear(long jobId)
        {
            try
            {
                var path = VelocityPaths.StatusFileFor(jobId);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch { }
        }

        /// <summary>Refresh the timestamp on a run that is genuinely still going.
        /// Needed because the file keeps whatever stage and title the run was in
        /// until something writes it - and a run spending a long time in one unit
        /// must not look stale.</summary>
        public static void Touch(long jobId)
        {
            try
            {
                var cur = Read(jobId);
                // Touch never creates a file; a run with no snapshot stays without one.
                if (cur == null) return;
                // The round-trip "o" format carries its offset, which IsFresh parses back as UTC.
                cur.UpdatedUtc = DateTime.UtcNow.ToString("o");
                Write(cur);
            }
            catch { }
        }
    }
}
