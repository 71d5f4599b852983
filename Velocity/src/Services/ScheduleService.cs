using System.Globalization;

namespace Velocity.Services;

/// <summary>
/// The schedules as the window writes them (SqliteJobWriter.SaveSchedule): one schedules row per job
/// with its run times in schedule_times, and the scheduler log the agent and the window append to.
/// </summary>
public sealed class ScheduleService
{
    /// <summary>Settings key holding the local time up to which schedules were last evaluated.</summary>
    public const string LastCheckKey = "schedule.last_check";

    private static readonly object LogGate = new();
    private readonly string _dbPath;

    public ScheduleService(string? dbPath = null) => _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;

    /// <summary>Appends "yyyy-MM-dd HH:mm:ss  msg" to the scheduler log; never throws.</summary>
    public void Note(string msg)
    {
        try { lock (LogGate) File.AppendAllText(VelocityPaths.SchedulerLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}"); }
        catch { /* logging must never fail the caller */ }
    }

    /// <summary>
    /// Jobs with a run time that fell due since the previous evaluation, up to and including
    /// <paramref name="localNow"/>. The evaluation point is kept in the settings, so each slot fires
    /// once, a new scheduler owner continues where the last one stopped, and a slot missed while no
    /// agent ran fires once when one starts. The point holds across a clock set back by up to an hour
    /// (daylight saving's fall-back), so no slot fires twice; a larger correction evaluates from the
    /// corrected time. The very first evaluation looks back to nothing earlier.
    /// </summary>
    public IEnumerable<long> DueJobs(DateTime localNow)
    {
        DateTime from = DateTime.TryParseExact(SettingsStore.Get(_dbPath, LastCheckKey), "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var last) ? last : localNow.AddTicks(-1);
        var due = new List<long>();
        if (from < localNow)
        {
            using var conn = VelocityDb.Open(_dbPath, true);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT s.job_id, s.frequency, s.weekdays_mask, COALESCE(s.monthdays_csv,''), COALESCE(s.nth_ordinal,''), " +
                "s.nth_weekday, t.run_time FROM schedules s JOIN jobs j ON j.id = s.job_id " +
                "JOIN schedule_times t ON t.schedule_id = s.id WHERE s.enabled = 1 AND j.enabled = 1;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long job = r.GetInt64(0);
                if (due.Contains(job) || !TimeSpan.TryParse(r.GetString(6), CultureInfo.InvariantCulture, out var at)) continue;
                for (var day = from.Date; day <= localNow.Date; day = day.AddDays(1))
                {
                    var slot = day + at;
                    if (slot > from && slot <= localNow
                        && Matches(day, r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetString(4), r.IsDBNull(5) ? -1 : r.GetInt64(5)))
                    { due.Add(job); break; }
                }
            }
        }
        try { SettingsStore.Set(_dbPath, LastCheckKey, (from > localNow && from - localNow <= TimeSpan.FromHours(1) ? from : localNow).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
        catch (Exception ex) { Note("schedule: could not store the evaluation time: " + ex.Message); }
        return due;
    }

    /// <summary>
    /// Whether a schedule runs on <paramref name="day"/>. Weekdays are numbered 0 = Monday … 6 = Sunday
    /// (weekly: bit n of the mask), month days are "1,15,…", the ordinal is first … fourth or last.
    /// </summary>
    private static bool Matches(DateTime day, string frequency, long weekdaysMask, string monthDays, string ordinal, long nthWeekday)
    {
        int weekday = ((int)day.DayOfWeek + 6) % 7;
        switch (frequency.Trim().ToLowerInvariant())
        {
            case "daily":
                return true;
            case "weekly":
                return (weekdaysMask & (1L << weekday)) != 0;
            case "monthly":
                return monthDays.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(d => int.TryParse(d, out var n) && n == day.Day);
            case "nth_weekday":
                if (weekday != nthWeekday) return false;
                return ordinal.Trim().ToLowerInvariant() switch
                {
                    "first" => day.Day <= 7,
                    "second" => day.Day is > 7 and <= 14,
                    "third" => day.Day is > 14 and <= 21,
                    "fourth" => day.Day is > 21 and <= 28,
                    "last" => day.Day + 7 > DateTime.DaysInMonth(day.Year, day.Month),
                    _ => false,
                };
            default:
                return false;
        }
    }
}

/// <summary>
/// Elects the one process (the service or a background agent) that launches scheduled work: the
/// owner holds the workspace's scheduler.lock open and exclusive for as long as it lives; the
/// operating system releases it when the owner exits or dies.
/// </summary>
public static class SchedulerLock
{
    private static readonly object Gate = new();
    private static FileStream? _held;

    public static bool TryBecomeOwner()
    {
        lock (Gate)
        {
            if (_held != null) return true;
            try
            {
                var fs = new FileStream(Path.Combine(VelocityPaths.Workspace, "scheduler.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var pid = System.Text.Encoding.ASCII.GetBytes(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                fs.SetLength(0);
                fs.Write(pid, 0, pid.Length);
                fs.Flush();
                _held = fs;
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
