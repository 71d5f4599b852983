using Microsoft.Data.Sqlite;
using System;

namespace Velocity.Services
{
    /// <summary>
    /// Reads and writes retry policies: per-job JSON in jobs.retry_policy_json, plus a single
    /// global row with id 1.
    /// </summary>
    public static class RetryPolicyStore
    {
        public static RetryPolicy Resolve(string dbPath, long jobId)
        {
            string jobJson = null, global = null;
            try
            {
                using (var con = VelocityDb.Open(dbPath))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT retry_policy_json FROM jobs WHERE id=$id;";
                        cmd.Parameters.AddWithValue("$id", jobId);
                        // A NULL column or a missing job row reads as null, which falls through to
                        // the global policy.
                        jobJson = cmd.ExecuteScalar() as string;
                    }
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT policy_json FROM retry_policy_global WHERE id=1;";
                        global = cmd.ExecuteScalar() as string;
                    }
                }
            }
            catch { }
            // If the database read fails partway, values already read are used and the rest fall
            // back to defaults.
            return RetryPolicy.Resolve(jobJson, global);
        }

        /// <summary>
        /// Returns the stored job JSON unchanged, with no fallback to the global policy. It returns
        /// null when the value is absent or unreadable.
        /// </summary>
        public static string GetRawJobPolicy(string dbPath, long jobId)
        {
            try
            {
                using (var con = VelocityDb.Open(dbPath)) { con.Open();
                    using (var cmd = con.CreateCommand())
                    { cmd.CommandText = "SELECT retry_policy_json FROM jobs WHERE id=$id;";
                      cmd.Parameters.AddWithValue("$id", jobId);
                      return cmd.ExecuteScalar() as string; } }
            }
            catch { return null; }
        }

        public static RetryPolicy GetGlobal(string dbPath)
        {
            try
            {
                using (var con = VelocityDb.Open(dbPath)) { con.Open();
                    using (var cmd = con.CreateCommand())
                    { cmd.CommandText = "SELECT policy_json FROM retry_policy_global WHERE id=1;";
                      // A missing row or NULL column gives the default policy.
                      return RetryPolicy.FromJson(cmd.ExecuteScalar() as string); } }
            }
            catch { return new RetryPolicy(); }
        }

        /// <summary>
        /// Unlike the readers, these writers let database errors propagate to the caller.
        /// </summary>
        public static void SaveJobPolicy(string dbPath, long jobId, string json)
        {
            using (var con = VelocityDb.Open(dbPath)) { con.Open();
                using (var cmd = con.CreateCommand())
                { cmd.CommandText = "UPDATE jobs SET retry_policy_json=$j, updated_at=datetime('now') WHERE id=$id;";
                  // Null clears the job override, so Resolve uses the global policy again.
                  cmd.Parameters.AddWithValue("$j", json ?? (object)DBNull.Value);
                  cmd.Parameters.AddWithValue("$id", jobId);
                  cmd.ExecuteNonQuery(); } }
        }

        public static void SaveGlobal(string dbPath, string json)
        {
            using (var con = VelocityDb.Open(dbPath)) { con.Open();
                using (var cmd = con.CreateCommand())
                { cmd.CommandText = "UPDATE retry_policy_global SET policy_json=$j WHERE id=1;";
                  cmd.Parameters.AddWithValue("$j", json);
                  cmd.ExecuteNonQuery(); } }
        }
    }
}
