/*
 * Records job log lines and dashboard alerts in the workspace SQLite database and reads log lines
 * back for one run, one job or across all runs. Every call opens its own connection through Open,
 * which first turns on foreign keys and a busy timeout, so no connection is shared between calls.
 * Writes swallow all errors. Reads return whatever list was built before a failure. All three
 * readers select the same eight columns and map NULLs to the same defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>
/// SQLite-backed run log in the workspace database. Writes are best-effort: a failed write never fails a job.
/// Reads are ordered newest-first (highest id = most recent).
/// </summary>
public sealed class SqliteRunLog : IRunLog
{
    private readonly string _dbPath;

    public SqliteRunLog(string? dbPath = null)
    {
        // A null path uses VelocityPaths.WorkspaceDb.
        _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
    }

    private SqliteConnection Open()
    {
        var con = VelocityDb.Open(_dbPath, readOnly: false);
        con.Open();
        using (SqliteCommand cmd = con.CreateCommand())
        {
            cmd.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=30000;";
            cmd.ExecuteNonQuery();
        }
        return con;
    }

    public void Write(string level, string category, string message, long executionId = 0, long jobId = 0)
    {
        try
        {
            using SqliteConnection con = Open();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = "INSERT INTO run_log (execution_id, job_id, level, category, message) VALUES ($e,$j,$l,$c,$m);";
            // Ids of 0 or less are stored as NULL rather than as a zero id, so the row links to no
            // execution or job.
            cmd.Parameters.AddWithValue("$e", executionId > 0 ? executionId : DBNull.Value);
            cmd.Parameters.AddWithValue("$j", jobId > 0 ? jobId : DBNull.Value);
            // An empty level is stored as info and a null message as an empty string. A null
            // category stays NULL and reads back as empty.
            cmd.Parameters.AddWithValue("$l", string.IsNullOrEmpty(level) ? "info" : level);
            cmd.Parameters.AddWithValue("$c", category is null ? DBNull.Value : category);
            cmd.Parameters.AddWithValue("$m", message ?? "");
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // never fail a job over a log write
        }
    }

    /// <summary>Adds an unread alert to the notifications the dashboard reads, the job's name (if any) heading the title.
    /// ts takes its default, UTC "yyyy-MM-dd HH:mm:ss" as the dashboard compares it. Best-effort, like Write.</summary>
    public void Notify(string level, string title, string? message, long jobId = 0)
    {
        try
        {
            using SqliteConnection con = Open();
            using SqliteCommand cmd = con.CreateCommand();
            // The job name is looked up in the same statement. With jobId 0 or a missing job the
            // subquery is NULL, COALESCE yields an empty string and the title stands alone. With a
            // job named Nightly and title Backup failed, the stored title is Nightly: Backup
            // failed.
            cmd.CommandText = "INSERT INTO notifications (level, title, message) VALUES ($l, COALESCE((SELECT name FROM jobs WHERE id=$j) || ': ', '') || $t, $m);";
            cmd.Parameters.AddWithValue("$l", level);
            cmd.Parameters.AddWithValue("$t", title);
            cmd.Parameters.AddWithValue("$m", message is null ? DBNull.Value : message);
            cmd.Parameters.AddWithValue("$j", jobId);
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // never fail a job over an alert write
        }
    }

    /// <summary>
    /// All lines of one execution, newest first by id; unlike the other reads there is no limit.
    /// </summary>
    public IReadOnlyList<RunLogEntry> GetForExecution(long executionId)
    {
        var list = new List<RunLogEntry>();
        try
        {
            using SqliteConnection con = Open();
            using SqliteCommand cmd = con.CreateCommand();
            // The LEFT JOIN keeps lines whose job is missing or NULL; their JobName comes back
            // empty.
            cmd.CommandText =
                "SELECT rl.id, rl.execution_id, rl.job_id, rl.ts, rl.level, rl.category, rl.message, j.name " +
                "FROM run_log rl LEFT JOIN jobs j ON j.id = rl.job_id " +
                "WHERE rl.execution_id = $e ORDER BY rl.id DESC;";
            cmd.Parameters.AddWithValue("$e", executionId);
            using SqliteDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // NULL columns map to defaults: an absent level reads as info, other text as
                // empty, and the two ids as null.
                list.Add(new RunLogEntry
                {
                    Id = rd.GetInt64(0),
                    ExecutionId = rd.IsDBNull(1) ? null : rd.GetInt64(1),
                    JobId = rd.IsDBNull(2) ? null : rd.GetInt64(2),
                    Ts = rd.IsDBNull(3) ? "" : rd.GetString(3),
                    Level = rd.IsDBNull(4) ? "info" : rd.GetString(4),
                    Category = rd.IsDBNull(5) ? "" : rd.GetString(5),
                    Message = rd.IsDBNull(6) ? "" : rd.GetString(6),
                    JobName = rd.IsDBNull(7) ? "" : rd.GetString(7),
                });
            }
        }
        catch
        {
            // best-effort; a read failure just returns an empty list
        }
        // After a failure partway through, the rows read so far are returned.
        return list;
    }

    /// <summary>Recent run-log entries across all runs and jobs, newest first (highest id = most recent), capped at <paramref name="limit"/>.
    /// Best-effort; a read failure returns an empty list.</summary>
    public IReadOnlyList<RunLogEntry> GetRecent(int limit = 2000)
    {
        // A zero or negative limit becomes 2000, so the query never returns nothing or runs
        // without a limit on that account.
        if (limit <= 0) limit = 2000;
        var list = new List<RunLogEntry>();
        try
        {
            using SqliteConnection con = Open();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT rl.id, rl.execution_id, rl.job_id, rl.ts, rl.level, rl.category, rl.message, j.name " +
                "FROM run_log rl LEFT JOIN jobs j ON j.id = rl.job_id " +
                "ORDER BY rl.id DESC LIMIT $n;";
            cmd.Parameters.AddWithValue("$n", limit);
            using SqliteDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                list.Add(new RunLogEntry
                {
                    Id = rd.GetInt64(0),
                    ExecutionId = rd.IsDBNull(1) ? null : rd.GetInt64(1),
                    JobId = rd.IsDBNull(2) ? null : rd.GetInt64(2),
                    Ts = rd.IsDBNull(3) ? "" : rd.GetString(3),
                    Level = rd.IsDBNull(4) ? "info" : rd.GetString(4),
                    Category = rd.IsDBNull(5) ? "" : rd.GetString(5),
                    Message = rd.IsDBNull(6) ? "" : rd.GetString(6),
                    JobName = rd.IsDBNull(7) ? "" : rd.GetString(7),
                });
            }
        }
        catch
        {
            // best-effort
        }
        return list;
    }

    /// <summary>Recent run-log entries for one job, newest first (highest id = most recent), capped at <paramref name="limit"/>.
    /// A read failure returns an empty list.</summary>
    public IReadOnlyList<RunLogEntry> GetRecentForJob(long jobId, int limit = 2000)
    {
        // Same limit rule as GetRecent.
        if (limit <= 0) limit = 2000;
        var list = new List<RunLogEntry>();
        try
        {
            using SqliteConnection con = Open();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT rl.id, rl.execution_id, rl.job_id, rl.ts, rl.level, rl.category, rl.message, j.name " +
                "FROM run_log rl LEFT JOIN jobs j ON j.id = rl.job_id " +
                "WHERE rl.job_id = $j ORDER BY rl.id DESC LIMIT $n;";
            // Lines stored with a NULL job_id never match, so lines written with jobId 0 appear
            // only in GetRecent and GetForExecution.
            cmd.Parameters.AddWithValue("$j", jobId);
            cmd.Parameters.AddWithValue("$n", limit);
            using SqliteDataReader rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                list.Add(new RunLogEntry
                {
                    Id = rd.GetInt64(0),
                    ExecutionId = rd.IsDBNull(1) ? null : rd.GetInt64(1),
                    JobId = rd.IsDBNull(2) ? null : rd.GetInt64(2),
                    Ts = rd.IsDBNull(3) ? "" : rd.GetString(3),
                    Level = rd.IsDBNull(4) ? "info" : rd.GetString(4),
                    Category = rd.IsDBNull(5) ? "" : rd.GetString(5),
                    Message = rd.IsDBNull(6) ? "" : rd.GetString(6),
                    JobName = rd.IsDBNull(7) ? "" : rd.GetString(7),
                });
            }
        }
        catch
        {
            // best-effort
        }
        return list;
    }
}
