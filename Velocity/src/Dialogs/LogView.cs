using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Velocity.Reports;
using Velocity.Services;

namespace Velocity.Dialogs;

/// <summary>
/// Read-only log viewer over the local run log.
///
/// Three scopes:
///  - <b>Run log</b> — a single execution.
///  - <b>Job log</b> — the entries of one job.
///  - <b>All logs</b> — everything across all jobs. The job is shown on each line.
///
/// Reads are capped at 5000 rows so the viewer stays responsive on long-lived installs.
///
/// Text filtering and level filtering both happen on the cached copy (no refetch) — every line
/// carries its pre-rendered display string plus its raw level/job for the level pull-down and for
/// the Excel export. "Export to Excel…" writes exactly what is currently shown.
/// </summary>
public partial class LogView : DialogControl
{
    /// <summary>
    /// Caps the job and all-jobs reads; the execution scope passes no row limit.
    /// </summary>
    private const int MaxRows = 5000;

    private enum Scope { AllJobs, Job, Execution }
    private readonly Scope _scope;
    private readonly long _id;
    private readonly bool _showJob;
    private readonly string _title, _subtitle;
    /// <summary>
    /// _all holds every loaded row; _filtered holds only what the list shows, so the export writes
    /// exactly the visible lines.
    /// </summary>
    private readonly List<Row> _all = new();
    private List<Row> _filtered = new();

    /// <summary>
    /// Display is built once at load time; the other fields keep raw values for the level filter
    /// and for export.
    /// </summary>
    private sealed class Row
    {
        public string Ts = "", Level = "info", Category = "", Message = "", Job = "", Display = "";
    }

    public LogView() : this(Scope.AllJobs, 0, "All logs",
        $"Exported {DateTime.Now:dd MMM yyyy · HH:mm}") { }

    /// <summary>Run log (a single execution).</summary>
    public LogView(long executionId) : this(Scope.Execution, executionId, "Run log", "") { }

    /// <summary>Run log (a single execution) with a custom title/subtitle.</summary>
    public LogView(long executionId, string title, string subtitle) : this(Scope.Execution, executionId, title, subtitle) { }

    /// <summary>Job log — every entry of one job, across all of its runs.</summary>
    public static LogView ForJob(long jobId, string jobName)
        => new(Scope.Job, jobId, string.IsNullOrWhiteSpace(jobName) ? "Run log" : jobName, $"All logs · exported {DateTime.Now:dd MMM yyyy · HH:mm}");

    private LogView(Scope scope, long id, string title, string subtitle)
    {
        InitializeComponent();
        _scope = scope;
        _id = id;
        // The job name is shown on each line, and exported as a column, only when the viewer spans
        // all jobs.
        _showJob = scope == Scope.AllJobs;
        _title = string.IsNullOrWhiteSpace(title) ? "Velocity log" : title;
        _subtitle = subtitle ?? "";
        HeaderTitle.Text = _title;
        HeaderSub.Text = _subtitle;
        HeaderSub.Visibility = string.IsNullOrWhiteSpace(_subtitle) ? Visibility.Collapsed : Visibility.Visible;
        // Setting the index can raise OnLevelChanged while _all is still empty; the explicit
        // ApplyFilter after LoadLog fills the list.
        LevelBox.SelectedIndex = 0;
        LoadLog();
        ApplyFilter();
    }

    private void LoadLog()
    {
        _all.Clear();
        try
        {
            var repo = new SqliteRunLog(null);
            IReadOnlyList<RunLogEntry> entries = _scope switch
            {
                Scope.Job => repo.GetRecentForJob(_id, MaxRows),
                Scope.Execution => repo.GetForExecution(_id),
                _ => repo.GetRecent(MaxRows),
            };
            foreach (var e in entries)
            {
                // A blank level counts as "info". Lowercasing here means Rank and the export
                // comparisons only ever see one case.
                var level = string.IsNullOrWhiteSpace(e.Level) ? "info" : e.Level.ToLowerInvariant();
                var cat = e.Category ?? "";
                var job = e.JobName ?? "";
                // Lines with no job name show "«—»" in the all-jobs scope, so the columns still
                // line up.
                var jobPart = _showJob ? $"«{(job.Length > 0 ? job : "—")}» " : "";
                _all.Add(new Row
                {
                    Ts = e.Ts ?? "", Level = level, Category = cat, Message = e.Message ?? "", Job = job,
                    Display = $"{e.Ts}  [{level.ToUpperInvariant(),-5}] {jobPart}{(cat.Length > 0 ? cat + ": " : "")}{e.Message}",
                });
            }
        }
        catch
        {
            // Logging store unavailable — show an empty viewer rather than erroring out.
        }
    }

    // ── Filter + level ─────────────────────────────────────────────

    private void OnFilterChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void OnLevelChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// The values match the LevelBox indexes (0 All, 1 Info, 2 Warnings, 3 Errors). An unknown
    /// level ranks as info: "Info" keeps it and "Warnings" drops it.
    /// </summary>
    private static int Rank(string level) => level switch
    {
        "debug" => 0, "info" => 1, "warn" or "warning" => 2, "error" or "fatal" => 3, _ => 1,
    };

    private void ApplyFilter()
    {
        string term = Filter?.Text ?? "";
        // An index of -1 (nothing selected) fails the > 0 test, so it shows every row, the same as
        // All.
        int min = LevelBox?.SelectedIndex ?? 0; // 0=All 1=Info 2=Warnings 3=Errors
        IEnumerable<Row> q = _all;
        if (min > 0) q = q.Where(r => Rank(r.Level) >= min);
        if (!string.IsNullOrWhiteSpace(term))
            q = q.Where(r => r.Display.Contains(term, StringComparison.OrdinalIgnoreCase));
        _filtered = q.ToList();
        LogList.ItemsSource = _filtered.Select(r => r.Display).ToList();
        if (CountText != null)
            CountText.Text = $"{_filtered.Count} of {_all.Count} lines";
    }

    // ── Export ─────────────────────────────────────────────────────

    private void OnExportExcel(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Export log to Excel",
            FileName = $"{SafeFile(_title)}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The header subtitle is reused when one exists, and the count of exported rows is
            // always appended.
            string sub = string.IsNullOrWhiteSpace(_subtitle)
                ? $"Exported {DateTime.Now:dd MMM yyyy · HH:mm}  ·  {_filtered.Count} entries"
                : $"{_subtitle}  ·  {_filtered.Count} entries";
            ReportSheet sheet;
            var rows = new List<IReadOnlyList<object?>>();
            if (_showJob)
            {
                sheet = new ReportSheet
                {
                    Name = "Log", Title = _title, Subtitle = sub, Rows = rows,
                    Headers = new[] { "Job", "Timestamp", "Level", "Category", "Message" },
                };
                foreach (var r in _filtered)
                    rows.Add(new[] { string.IsNullOrEmpty(r.Job) ? "—" : r.Job, r.Ts, r.Level.ToUpperInvariant(), r.Category, r.Message });
            }
            else
            {
                sheet = new ReportSheet
                {
                    Name = "Log", Title = _title, Subtitle = sub, Rows = rows,
                    Headers = new[] { "Timestamp", "Level", "Category", "Message" },
                };
                foreach (var r in _filtered)
                    rows.Add(new[] { r.Ts, r.Level.ToUpperInvariant(), r.Category, r.Message });
            }
            ExcelExporter.Save(dlg.FileName, sheet);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show("Could not write file:\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces invalid filename characters and spaces with '-', so "All logs" becomes "All-logs".
    /// </summary>
    private static string SafeFile(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "Velocity-log";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
        return s.Replace(' ', '-');
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close(true);
}
