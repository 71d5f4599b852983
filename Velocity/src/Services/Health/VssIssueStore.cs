using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Velocity.Services.Health
{
    /// <summary>
    /// A backup that finished, but partially because Windows could not hand out shadow copies.
    /// </summary>
    public sealed class VssIssue
    {
        public long JobId { get; set; }
        public string JobName { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Reason { get; set; } = "";
        public int FilesSkipped { get; set; }
        public DateTime WhenUtc { get; set; }
        public bool AfterRetry { get; set; }
    }

    /// <summary>
    /// Remembers, per job, the most recent backup that had to skip files because it could not get a
    /// shadow copy.
    /// </summary>
    public static class VssIssueStore
    {
        /// <summary>
        /// Keys are this prefix plus the invariant job id. The SQL in List builds the same key from
        /// jobs.id, so both must stay in step.
        /// </summary>
        private const string Prefix = "health.vss_issue.";

        public static void Record(VssIssue issue, string dbPath = null)
        {
            try
            {
                // There is one key per job, so a new issue overwrites the previous one and only
                // the latest is kept.
                SettingsStore.Set(dbPath ?? VelocityPaths.WorkspaceDb, Prefix + issue.JobId.ToString(CultureInfo.InvariantCulture),
                    JsonSerializer.Serialize(issue));
            }
            catch { }
        }

        /// <summary>Called after a backup that needed no fallback, so that a fixed job stops warning.</summary>
        public static void Clear(long jobId, string dbPath = null)
        {
            try
            {
                string db = dbPath ?? VelocityPaths.WorkspaceDb;
                string key = Prefix + jobId.ToString(CultureInfo.InvariantCulture);

                // Clearing writes an empty value instead of deleting the row, and List skips empty
                // values. It writes only when something is stored, so a clean backup costs no
                // write.
                if (!string.IsNullOrEmpty(SettingsStore.Get(db, key, "")))
                    SettingsStore.Set(db, key, "");
            }
            catch { }
        }

        /// <summary>Only issues for jobs that still exist, newest first. A deleted job's warning goes with it.</summary>
        public static List<VssIssue> List(string dbPath = null)
        {
            var result = new List<VssIssue>();
            try
            {
                using SqliteConnection cn = VelocityDb.Open(dbPath ?? VelocityPaths.WorkspaceDb, false, false);
                cn.Open();
                using SqliteCommand cmd = cn.CreateCommand();
                // EXISTS needs an exact match between the key and a current job id, so issues of
                // deleted jobs drop out without any cleanup.
                cmd.CommandText = "SELECT s.value FROM settings s WHERE s.key LIKE 'health.vss_issue.%' "
                                + "AND COALESCE(s.value,'') <> '' AND EXISTS (SELECT 1 FROM jobs j WHERE 'health.vss_issue.' || j.id = s.key);";
                using SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                    try
                    {
                        // An unreadable row is skipped without losing the rest of the list.
                        VssIssue? issue = JsonSerializer.Deserialize<VssIssue>(r.GetString(0));
                        if (issue != null) result.Add(issue);
                    }
                    catch { }
            }
            catch { }

            // The sort runs outside the try, so the rows read before a failure are still returned
            // newest first.
            result.Sort((a, b) => b.WhenUtc.CompareTo(a.WhenUtc));
            return result;
        }
    }
}
