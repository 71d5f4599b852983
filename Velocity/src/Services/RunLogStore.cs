using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;

namespace Velocity.Services;

// One persisted line of an agent run, as stored in the workspace's run_log table.
public sealed class RunLogEntry
{
    /// <summary>
    /// Ts is kept as the stored text. It is not parsed into a date.
    /// </summary>
    public long Id { get; init; }
    public long? ExecutionId { get; init; }
    public long? JobId { get; init; }
    public string JobName { get; init; } = "";
    public string Ts { get; init; } = "";
    public string Level { get; init; } = "info";
    public string Category { get; init; } = "";
    public string Message { get; init; } = "";
}

// Short per-level helpers so call sites read naturally.
public static class RunLogExtensions
{
    /// <summary>
    /// A jobId or executionId of 0 is passed to Write as-is. These helpers never pass null.
    /// </summary>
    public static void Debug(this IRunLog log, string category, string message, long executionId = 0, long jobId = 0) => log.Write("debug", category, message, executionId, jobId);
    public static void Info (this IRunLog log, string category, string message, long executionId = 0, long jobId = 0) => log.Write("info", category, message, executionId, jobId);
    public static void Warn (this IRunLog log, string category, string message, long executionId = 0, long jobId = 0) => log.Write("warn", category, message, executionId, jobId);
    public static void Error(this IRunLog log, string category, string message, long executionId = 0, long jobId = 0) => log.Write("error", category, message, executionId, jobId);
}

// A portable backup of job *definitions* (not databases, not run history).

public class JobConfig
{
    /// <summary>
    /// Property names are snake_case so that System.Text.Json, with default options, writes the
    /// export keys exactly as spelled here.
    /// </summary>
    public int Velocity_config_version { get; set; } = 1;
    public string name { get; set; } = "Imported job";
    public string direction { get; set; } = "backup";
    public string data_kind { get; set; } = "database";    // database | filesystem
    public string backup_mode { get; set; } = "full";      // full | differential | incremental
    public JobConfigSettings settings { get; set; } = new JobConfigSettings();
    public JobConfigEndpoint? source { get; set; }
    /// <summary>
    /// This starts as an empty list, so it is never null unless the JSON sets it to null.
    /// </summary>
    public List<JobConfigEndpoint> destinations { get; set; } = new List<JobConfigEndpoint>();
    public JobConfigSchedule? schedule { get; set; }
    public string? alert_email { get; set; }
}

public class JobConfigSettings
{
    public int chunk_size_mb { get; set; }
    public string cpu_throttle { get; set; } = "normal";
    public int compression_level { get; set; } = 5;         // 0..9
    public bool verify_after { get; set; } = true;
    public int upload_bw_mb { get; set; }
    public int? retention_days { get; set; }
    public bool encrypt_names { get; set; }
}

public class JobConfigEndpoint
{
    public string kind { get; set; } = "storage";           // storage | database
    public string provider_id { get; set; } = "";
    public string group { get; set; } = "";
    public Dictionary<string, string> config { get; set; } = new Dictionary<string, string>();
}

public class JobConfigSchedule
{
    public string frequency { get; set; } = "daily";        // daily | weekly | monthly | nth_weekday
    /// <summary>
    /// Example: Mon, Wed and Fri are bits 0, 2 and 4, so 1 + 4 + 16 = 21. This numbering differs
    /// from nth_weekday, where Sunday is 0.
    /// </summary>
    public int weekdays_mask { get; set; }                  // weekly: Mon=bit0 ... Sun=bit6
    public string monthdays_csv { get; set; } = "";         // monthly: "1,15"
    public string? nth_ordinal { get; set; }                // nth_weekday: 1st|2nd|3rd|4th|5th|last
    public int? nth_weekday { get; set; }                   // nth_weekday: 0=Sun .. 6=Sat
    /// <summary>
    /// The times use a 24-hour clock, e.g. "18:30:00".
    /// </summary>
    public List<string> times { get; set; } = new List<string>();   // "HH:mm:ss"
    public string? email { get; set; }
}
