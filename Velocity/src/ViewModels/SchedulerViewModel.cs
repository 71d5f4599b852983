using System;
using System.Collections.ObjectModel;
using System.Linq;
using Velocity.Mvvm;

namespace Velocity.ViewModels;

/// <summary>
/// Schedule picker state. Frequency is the single source of truth; IsDaily, IsWeekly, IsMonthly and
/// IsNth are views of it for radio buttons.
/// </summary>
public class SchedulerViewModel : ObservableObject
{
    public ObservableCollection<CheckItem> Weekdays { get; } = new();
    public ObservableCollection<CheckItem> MonthDays { get; } = new();
    public string[] Ordinals { get; } = { "First", "Second", "Third", "Fourth", "Last" };
    private string _ordinal = "First";
    public string[] WeekdayNames { get; } = { "Monday","Tuesday","Wednesday","Thursday","Friday","Saturday","Sunday" };
    private string _nthWeekday = "Monday";

    public ObservableCollection<string> Times { get; } = new();   // "HH:mm:ss"
    private string _newTime = "19:00:00";
    public string NewTime { get => _newTime; set => SetProperty(ref _newTime, value); }
    private string _email = "";
    public string Email { get => _email; set => SetProperty(ref _email, value); }

    public SchedulerViewModel()
    {
        // Monday, Wednesday and Friday start checked.
        foreach (var n in WeekdayNames) Weekdays.Add(new CheckItem(n, n is "Monday" or "Wednesday" or "Friday"));
        for (int d = 1; d <= 31; d++) MonthDays.Add(new CheckItem(d.ToString(), false));
        Times.Add("15:00:00");
        Times.Add("19:00:00");
        // Summary is computed, so every input it reads raises it.
        Times.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Summary));
        foreach (var c in Weekdays.Concat(MonthDays)) c.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Summary));
        PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Frequency) or nameof(Ordinal) or nameof(NthWeekday)) OnPropertyChanged(nameof(Summary)); };
    }

    private string _frequency = "Weekly";
    public string Frequency { get => _frequency;
        // All four flags are raised so every radio button follows a change of Frequency, whichever
        // side made it.
        set { if (SetProperty(ref _frequency, value)) { OnPropertyChanged(nameof(IsDaily)); OnPropertyChanged(nameof(IsWeekly)); OnPropertyChanged(nameof(IsMonthly)); OnPropertyChanged(nameof(IsNth)); } } }
    /// <summary>
    /// A false write is ignored, because the newly checked button sets the new Frequency itself.
    /// </summary>
    public bool IsDaily { get => Frequency == "Daily";   set { if (value) Frequency = "Daily"; } }
    public bool IsWeekly { get => Frequency == "Weekly";  set { if (value) Frequency = "Weekly"; } }
    public bool IsMonthly { get => Frequency == "Monthly"; set { if (value) Frequency = "Monthly"; } }
    public bool IsNth { get => Frequency == "Each Nth Weekday"; set { if (value) Frequency = "Each Nth Weekday"; } }
    public string Ordinal { get => _ordinal; set => SetProperty(ref _ordinal, value); }
    public string NthWeekday { get => _nthWeekday; set => SetProperty(ref _nthWeekday, value); }

    /// <summary>Short text for the Main-screen Scheduled row, e.g. "weekly Mon,Wed · 19:00".</summary>
    public string Summary
    {
        get
        {
            // Each time must be at least five characters, since [..5] keeps "HH:mm". For
            // "15:00:00" and "19:00:00" this gives "15:00 +1"; with no times it is empty.
            string at = Times.Count == 0 ? "" : (Times.Count == 1 ? Times[0][..5] : $"{Times[0][..5]} +{Times.Count - 1}");
            return Frequency switch
            {
                "Daily" => $"daily · {at}",
                "Weekly" => $"weekly {WeekdayCsv()} · {at}",
                "Monthly" => $"monthly {MonthCsv()} · {at}",
                "Each Nth Weekday" => $"{Ordinal.ToLower()} {NthWeekday.ToLower()} · {at}",
                _ => at
            };
        }
    }

    private string WeekdayCsv()
    {
        // Labels are cut to three letters, so "Monday" becomes "Mon". All seven checked gives
        // "all" and none gives "—".
        var days = Weekdays.Where(d => d.IsOn).Select(d => d.Label[..3]).ToList();
        return days.Count == 7 ? "all" : days.Count == 0 ? "—" : string.Join(",", days);
    }
    private string MonthCsv()
    {
        var days = MonthDays.Where(d => d.IsOn).Select(d => d.Label).ToList();
        // Up to four days are listed. More collapse to a count, so six checked days give "6 days".
        return days.Count == 0 ? "—" : days.Count <= 4 ? string.Join(",", days) : $"{days.Count} days";
    }
}
