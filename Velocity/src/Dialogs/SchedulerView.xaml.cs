using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Velocity.ViewModels;

namespace Velocity.Dialogs;

public partial class SchedulerView : DialogControl
{
    public SchedulerViewModel ViewModel { get; } = new();

    public SchedulerView()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    private void OnSelectAllWeek(object sender, RoutedEventArgs e)
    {
        // The checkbox's new state is applied to every day, so unchecking clears them all.
        bool on = (sender as CheckBox)?.IsChecked == true;
        foreach (var d in ViewModel.Weekdays) d.IsOn = on;
    }
    private void OnSelectAllMonth(object sender, RoutedEventArgs e)
    {
        bool on = (sender as CheckBox)?.IsChecked == true;
        foreach (var d in ViewModel.MonthDays) d.IsOn = on;
    }

    private void OnAddTime(object sender, RoutedEventArgs e)
    {
        // Rejects negative values and anything of a day or more, e.g. "1.02:00" (one day two
        // hours).
        if (!TimeSpan.TryParse(ViewModel.NewTime, out var ts) || ts < TimeSpan.Zero || ts.TotalDays >= 1)
        {
            ThemedMessageBox.Show("Enter a time as HH:mm or HH:mm:ss (e.g. 19:00:00).",
                "Invalid time", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Zero-padded hh:mm:ss makes "7:05" and "07:05:00" the same entry, which the duplicate
        // check relies on.
        var norm = ts.ToString(@"hh\:mm\:ss");
        if (!ViewModel.Times.Contains(norm))
        {
            ViewModel.Times.Add(norm);
            // Because every entry has a fixed width, string order equals time order.
            var sorted = ViewModel.Times.OrderBy(t => t).ToList();
            ViewModel.Times.Clear();
            foreach (var t in sorted) ViewModel.Times.Add(t);
        }
    }

    private void OnDeleteTime(object sender, RoutedEventArgs e)
    {
        if (TimesList.SelectedItem is string t) ViewModel.Times.Remove(t);
    }

    private void OnClearAll(object sender, RoutedEventArgs e) => ViewModel.Times.Clear();

    private void OnPreview(object sender, RoutedEventArgs e)
    {
        string times = ViewModel.Times.Count == 0 ? "(no times set)" : string.Join(", ", ViewModel.Times);
        ThemedMessageBox.Show($"Schedule preview\n\n{ViewModel.Summary}\n\nExecution times: {times}",
            "Preview", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Save only closes; the caller reads the choices from ViewModel.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);
}
