using System.Collections.Generic;

namespace Velocity.Services;

/// <summary>
/// One side of a transfer (a source, or a destination) described as plain data.
/// <list type="bullet">
///   <item><b>storage</b> — a file-based source or destination.</item>
///   <item><b>database</b> — a database source or destination.</item>
/// </list>
/// </summary>
public class EndpointSpec
{
    /// <summary>"database" | "storage".</summary>
    public string Kind { get; set; } = "storage";
    /// <summary>The declared provider id.</summary>
    public string ProviderId { get; set; } = "";
    /// <summary>The provider's group, where it has one. Free text.</summary>
    public string Group { get; set; } = "";
    /// <summary>The provider's name, where it has one. Free text.</summary>
    public string Name { get; set; } = "";
    /// <summary>Provider settings, all free text. Which keys apply depends on the storage kind.</summary>
    public Dictionary<string, string> Config { get; set; } = new();
}

/// <summary>
/// When a scheduled plan runs, kept as plain data. A plan carries a list of run times and fires
/// at each of them on every qualifying day.
/// </summary>
public class ScheduleSpec
{
    // daily | weekly | monthly | monthly_nth
    public string Frequency { get; set; } = "daily";
    // weekly: bitmask of weekdays (Mon=1 … Sun=64)
    public int WeekdaysMask { get; set; }
    // monthly (by day): "1,15" or "last"
    public string MonthDaysCsv { get; set; } = "";
    // monthly_nth
    public string? Ordinal { get; set; } // first/second/third/fourth/last
    /// <summary>
    /// Numbered 1=Mon … 7=Sun, unlike .NET DayOfWeek, where Sunday is 0.
    /// </summary>
    public int? NthWeekday { get; set; } // 1=Mon … 7=Sun
    /// <summary>Times of day, "HH:mm" strings.</summary>
    public List<string> Times { get; set; } = new();
    // Optional email to notify when the plan's job finishes. Blank = no notification.
    public string? Email { get; set; }
}

/// <summary>
/// A job's processing settings: every knob that shapes <i>how</i> its data is archived, as
/// opposed to the source and destinations which say <i>what</i> and <i>where</i>.
/// </summary>
public class SettingsSpec
{
    public int ChunkSizeMb { get; set; }
    /// <summary>
    /// Only the comment limits the range; the setter accepts any int.
    /// </summary>
    public int CompressionLevel { get; set; } = 5;   // 0-9. 0 = store
    /// <summary>
    /// Stored as text, so an unlisted value isn't rejected here.
    /// </summary>
    public string BackupMode { get; set; } = "full"; // full | differential | incremental
    public string CpuThrottle { get; set; } = "normal";
    public int UploadBwMb { get; set; }              // 0 = unlimited
    /// <summary>
    /// Null means no value was set, which is distinct from 0.
    /// </summary>
    public int? RetentionDays { get; set; }          // keep archive copies this many days
    public string? ZipPassword { get; set; }         // archive password; null/empty = none
    public bool EncryptNames { get; set; }           // encrypt the in-zip filenames too
    public bool VerifyAfter { get; set; }            // run the verification after archiving
}

/// <summary>
/// A transfer as authored by the app: an ad-hoc transfer or a saved plan.
/// </summary>
public class JobDraft
{
    public string Name { get; set; } = "New job";
    /// <summary>"backup" | "restore".</summary>
    public string Direction { get; set; } = "backup";
    /// <summary>"database" | "file" - which path family the runner takes.</summary>
    public string DataKind { get; set; } = "database";
    /// <summary>The one source - a database, or the directory being archived.</summary>
    public EndpointSpec? Source { get; set; }
}
