using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity.Dialogs;

/// <summary>
/// The per-job settings surface as ONE task window with three themed
/// tabs: Archive (password), Retry (full per-job override), and
/// Run after (predecessor for the wait-then-run dependency). Tabs swap the
/// inner panel in place — we never push modal frames from inside the dialog.
/// Save hands the password to the view model and persists the retry
/// override; the chain target surfaces through <see cref="SelectedJobId"/>
/// for the caller to write to <c>jobs.run_after_job_id</c>.
/// </summary>
public partial class JobSettingsTabsView : DialogControl
{
    /// <summary>
    /// Job whose retry override is read and written, and whose stored archive password seeds the
    /// Archive tab.
    /// </summary>
    private readonly long _jobId;
    /// <summary>
    /// One entry per row in RunAfterList, including the "None" row with a null Id, in display
    /// order.
    /// </summary>
    private readonly List<(long? Id, Border Row)> _runAfterRows = new();
    /// <summary>
    /// Null selects the "None" row. Clicking a row changes only this field; SelectedJobId takes it
    /// on Save.
    /// </summary>
    private long? _runAfterSel;
    private Border _tabArchive = null!, _tabRetry = null!, _tabRunAfter = null!;
    private bool _pwRevealed;

    /// <summary>The picked predecessor (null = "None — use a time schedule").
    /// Meaningful only after Save.</summary>
    public long? SelectedJobId { get; private set; }

    public JobSettingsViewModel ViewModel { get; }
    public RetryPolicyEditViewModel RetryVm { get; }

    public JobSettingsTabsView(long jobId,
        IReadOnlyList<(long Id, string Name)> runAfterCandidates,
        long? currentRunAfter)
    {
        InitializeComponent();
        _jobId = jobId;
        _runAfterSel = currentRunAfter;
        // Seeded so a cancelled dialog still reports the incoming value.
        SelectedJobId = currentRunAfter;

        ViewModel = new JobSettingsViewModel();
        ArchiveHost.DataContext = ViewModel;
        SeedPassword();

        RetryVm = new RetryPolicyEditViewModel(isGlobal: false);
        RetryHost.DataContext = RetryVm;
        // RetryVm must exist before seeding, because SeedRetry writes straight into it.
        SeedRetry();

        // Tabs must be built before ShowTab, which styles _tabArchive and the other tab fields.
        BuildTabs();
        BuildRunAfter(runAfterCandidates);
        ShowTab(0);
    }

    // ---- tabs ----

    private void BuildTabs()
    {
        _tabArchive = MakeTab("Archive", () => ShowTab(0));
        _tabRetry = MakeTab("Retry", () => ShowTab(1));
        _tabRunAfter = MakeTab("Run after", () => ShowTab(2));
        TabStrip.Children.Add(_tabArchive);
        TabStrip.Children.Add(_tabRetry);
        TabStrip.Children.Add(_tabRunAfter);
    }

    private Border MakeTab(string text, Action onClick)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = Font("FontMono"),
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            Child = tb
        };
        b.MouseLeftButtonUp += (_, _) => onClick();
        return b;
    }

    private void ShowTab(int index)
    {
        // The three hosts share one grid cell. Hidden rather than Collapsed keeps every panel in
        // layout, so the dialog keeps one size when tabs switch.
        ArchiveHost.Visibility = index == 0 ? Visibility.Visible : Visibility.Hidden;
        RetryHost.Visibility = index == 1 ? Visibility.Visible : Visibility.Hidden;
        RunAfterHost.Visibility = index == 2 ? Visibility.Visible : Visibility.Hidden;
        StyleTab(_tabArchive, index == 0);
        StyleTab(_tabRetry, index == 1);
        StyleTab(_tabRunAfter, index == 2);
    }

    private void StyleTab(Border tab, bool active)
    {
        // Safe cast only because MakeTab always sets a TextBlock as the Child.
        var tb = (TextBlock)tab.Child;
        if (active)
        {
            tab.Background = new SolidColorBrush(Color.FromArgb(34, 4, 129, 123));
            tab.BorderBrush = Brush("GreenBrush", Color.FromRgb(4, 129, 123));
            tab.BorderThickness = new Thickness(1);
            tb.Foreground = Brush("TxtBrush", Color.FromRgb(234, 238, 248));
        }
        else
        {
            tab.Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
            tab.BorderBrush = Brush("GlassLineBrush", Color.FromArgb(34, 255, 255, 255));
            tab.BorderThickness = new Thickness(1);
            tb.Foreground = Brush("Txt3Brush", Color.FromRgb(138, 147, 168));
        }
    }

    // ---- retry tab data ----

    private void SeedRetry()
    {
        var path = VelocityPaths.WorkspaceDb;
        try
        {
            var raw = RetryPolicyStore.GetRawJobPolicy(path, _jobId);
            // A blank stored value means the job has no override of its own, so the global policy
            // is shown.
            if (string.IsNullOrWhiteSpace(raw))
            {
                RetryVm.InheritGlobal = true;
                ApplyRetry(RetryPolicyStore.GetGlobal(path));
            }
            else
            {
                RetryVm.InheritGlobal = false;
                ApplyRetry(RetryPolicy.FromJson(raw));
            }
        }
        catch { ApplyRetry(new RetryPolicy()); }
    }

    private void ApplyRetry(RetryPolicy p)
    {
        RetryVm.Enabled = p.Enabled;
        RetryVm.TransientOnly = p.TransientOnly;
        // Attempts are held at one or more, so 0 or -3 shows as 1.
        RetryVm.MaxAttempts = Math.Max(1, p.MaxAttempts);
        // Joined with ", " so SaveRetry's split and trim reads it back as the same list.
        RetryVm.DelaysText = string.Join(", ", p.Delays);
    }

    private void SaveRetry()
    {
        var path = VelocityPaths.WorkspaceDb;
        if (RetryVm.InheritGlobal)
        {
            // Inherit passes null instead of JSON, and the custom fields are not saved.
            RetryPolicyStore.SaveJobPolicy(path, _jobId, null);
            return;
        }
        var p = new RetryPolicy
        {
            Enabled = RetryVm.Enabled,
            TransientOnly = RetryVm.TransientOnly,
            MaxAttempts = Math.Max(1, RetryVm.MaxAttempts),
            Delays = (RetryVm.DelaysText ?? "")
                .Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList()
        };
        RetryPolicyStore.SaveJobPolicy(path, _jobId, p.ToJson());
    }

    // ---- run-after tab ----

    private void BuildRunAfter(IReadOnlyList<(long Id, string Name)> candidates)
    {
        // The "None" row is always first, even when there are no candidates.
        RunAfterList.Children.Add(BuildRow(null, "None  ·  use a time schedule instead"));
        if (candidates.Count == 0)
        {
            RunAfterList.Children.Add(new TextBlock
            {
                Text = "No other backup jobs are available to run after.",
                FontFamily = Font("FontMono"),
                FontSize = 10.5,
                Margin = new Thickness(2, 8, 0, 2),
                Foreground = Brush("Txt3Brush", Color.FromRgb(138, 147, 168))
            });
        }
        else
        {
            foreach (var c in candidates)
                RunAfterList.Children.Add(BuildRow(c.Id, string.IsNullOrWhiteSpace(c.Name) ? $"Job {c.Id}" : c.Name));
        }
        RestyleRunAfter();
    }

    private Border BuildRow(long? id, string label)
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11, 9, 11, 9),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = label,
                FontFamily = Font("FontMono"),
                FontSize = 12,
                Foreground = Brush("TxtBrush", Color.FromRgb(234, 238, 248)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        row.MouseLeftButtonUp += (_, _) => { _runAfterSel = id; RestyleRunAfter(); };
        _runAfterRows.Add((id, row));
        return row;
    }

    private void RestyleRunAfter()
    {
        // Only rows whose id equals _runAfterSel are highlighted. A null selection matches the
        // "None" row. If the incoming id is not listed, no row lights up and Save returns it
        // unchanged.
        foreach (var (id, row) in _runAfterRows)
        {
            if (id == _runAfterSel)
            {
                row.Background = new SolidColorBrush(Color.FromArgb(34, 4, 129, 123));
                row.BorderBrush = Brush("GreenBrush", Color.FromRgb(4, 129, 123));
                row.BorderThickness = new Thickness(1);
            }
            else
            {
                row.Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0));
                row.BorderBrush = Brush("GlassLineBrush", Color.FromArgb(34, 255, 255, 255));
                row.BorderThickness = new Thickness(1);
            }
        }
    }

    // ---- save / cancel ----

    private void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // Read through CurrentPassword because either box may be the visible one.
            ViewModel.Password = CurrentPassword();
            // If SaveRetry throws, SelectedJobId keeps its old value and the dialog stays open.
            // ViewModel.Password has already been set by then.
            SaveRetry();
            SelectedJobId = _runAfterSel;
            Close(true);
        }
        catch (System.Exception ex)
        {
            ThemedMessageBox.Show("Couldn’t save these settings.\n\n" + ex.Message, "Job settings",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);

    // ---- password (Archive tab) ----

    private void SeedPassword()
    {
        try
        {
            var path = VelocityPaths.WorkspaceDb;
            // With no workspace file, the password box stays empty.
            if (!System.IO.File.Exists(path)) return;
            using var c = VelocityDb.Open(path, readOnly: true);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT zip_secret_blob FROM jobs WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", _jobId);
            // A NULL column and an empty blob both leave the box empty. Otherwise the bytes are
            // decoded as UTF-8.
            if (cmd.ExecuteScalar() is byte[] blob && blob.Length > 0)
                PwBox.Password = Encoding.UTF8.GetString(blob);
        }
        catch { /* seed is best-effort */ }
    }

    private void OnTogglePwReveal(object sender, RoutedEventArgs e)
    {
        // Text is copied into the box being shown, so edits made while revealed or hidden carry
        // over.
        _pwRevealed = !_pwRevealed;
        if (_pwRevealed)
        {
            PwPlain.Text = PwBox.Password;
            PwPlain.Visibility = Visibility.Visible;
            PwBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            PwBox.Password = PwPlain.Text;
            PwPlain.Visibility = Visibility.Collapsed;
            PwBox.Visibility = Visibility.Visible;
        }
        PwEyeSlash.Visibility = _pwRevealed ? Visibility.Visible : Visibility.Collapsed;
    }

    private string CurrentPassword() => _pwRevealed ? PwPlain.Text : PwBox.Password;

    // ---- theme helpers ----

    private static Brush Brush(string key, Color fallback)
    {
        if (Application.Current?.TryFindResource(key) is Brush found) return found;
        var brush = new SolidColorBrush(fallback);
        // A frozen brush can be shared and skips change tracking.
        brush.Freeze();
        return brush;
    }

    private static FontFamily Font(string key) =>
        Application.Current?.TryFindResource(key) as FontFamily
        ?? new FontFamily(key.Contains("Mono") ? "Consolas" : "Segoe UI");
}
