using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Velocity.Reports;
using Velocity.Services;

// <summary>
// AuditReportWindow — operator-produced audit report over the
// operations log. Choices are remembered per workspace so the same
// screen reopens the same way.
// </summary>
namespace Velocity.Dialogs;

public partial class AuditReportWindow : Window
{
    private const string KeyPrefReportType = "audit.report_type";
    private const string KeyPrefDirection = "audit.direction";
    private const string KeyPrefJobTypes = "audit.job_types";
    private const string KeyPrefStatuses = "audit.statuses";
    private const string KeyPrefCategories = "audit.categories";
    private const string KeyPrefDetail = "audit.include_detail";
    private const string KeyPrefItems = "audit.include_items";
    private const string KeyPrefRangeDays = "audit.range_days";
    private const string KeyPrefJobs = "audit.jobs"; // unit-separator-joined job keys

    private const char JobKeySeparator = '\u001F'; // unit separator

    private readonly string _dbPath;
    private bool _loading = true;
    private bool _busy;

    /// <summary>
    /// Loading runs in a fixed order. The job and category lists must be filled before
    /// LoadPreferences, which can only re-select items already present.
    /// </summary>
    public AuditReportWindow(string? dbPath = null)
    {
        InitializeComponent();
        _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
        LoadJobs();
        LoadCategories();
        LoadSiteIdentity();
        LoadPreferences();
        _loading = false;
        // The task is discarded on purpose. DetectAsync catches every exception, so it never
        // faults unobserved. Because it starts on the UI thread, its code after the await resumes
        // there and may touch controls.
        _ = DetectAsync();
    }

    // ── Sources ────────────────────────────────────────────────────

    /// <summary>Jobs that may be selected. Jobs that have since been
    /// deleted but are still recorded in the operations log are offered
    /// too (marked as such).</summary>
    private void LoadJobs()
    {
        var entries = new List<JobPick>();
        // Keys compare case-insensitively. Live jobs are read first, so a live job wins over a log
        // entry with the same key.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var conn = VelocityDb.Open(_dbPath, readOnly: true);
            conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, COALESCE(name,'Job '||id) FROM jobs ORDER BY name COLLATE NOCASE;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var key = AuditReportFilter.JobKey(r.GetInt64(0), null);
                    if (!seen.Add(key)) continue;
                    entries.Add(new JobPick { Key = key, Name = r.GetString(1) });
                }
            }

            // This has its own try so that a missing compliance_log keeps the live jobs already
            // collected.
            try
            {
                // Historical jobs: recorded in the log, no longer present.
                using var cmd = conn.CreateCommand();
                // Blank or null names become a placeholder, so GetString(1) never reads a null.
                // Rows with a null job_id are grouped by name alone.
                cmd.CommandText = "SELECT job_id, COALESCE(NULLIF(TRIM(job_name),''),'(job name not recorded)') AS nm, MAX(ts) " +
                                  "FROM compliance_log WHERE job_id IS NULL OR job_id NOT IN (SELECT id FROM jobs) " +
                                  "GROUP BY job_id, nm ORDER BY nm COLLATE NOCASE;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    long? id = r.IsDBNull(0) ? null : r.GetInt64(0);
                    string name = r.GetString(1);
                    string key = AuditReportFilter.JobKey(id, name);
                    if (!seen.Add(key)) continue;
                    entries.Add(new JobPick { Key = key, Name = name, Deleted = true });
                }
            }
            catch { /* compliance_log not present */ }
        }
        catch { /* no workspace — the picker simply offers all jobs */ }

        // If reading fails part-way, the list still shows whatever was collected before the
        // exception.
        foreach (var j in entries) JobList.Items.Add(j);
    }

    private void LoadCategories()
    {
        var names = new List<string>();
        try
        {
            using var conn = VelocityDb.Open(_dbPath, readOnly: false);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM job_categories ORDER BY name;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!r.IsDBNull(0)) names.Add(r.GetString(0));
            }
        }
        catch { /* table absent — the built-in bucket only */ }

        // "Uncategorised" is always offered. Distinct drops a stored name that differs from it
        // only by case. The final sort is case-insensitive and replaces the SQL ordering.
        names.Add("Uncategorised");
        foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            CategoryList.Items.Add(n);
        }
    }

    private void LoadSiteIdentity()
    {
        OrgNameBox.Text = SettingsStore.Get(_dbPath, "site.org_name", "") ?? "";
        SiteLabelBox.Text = SettingsStore.Get(_dbPath, "site.label", "") ?? "";
        SiteAddressBox.Text = SettingsStore.Get(_dbPath, "site.address", "") ?? "";
    }

    private void LoadPreferences()
    {
        // The range is inclusive of both ends. With days = 30, From is today − 29, so today − 29
        // through today covers 30 days. SavePreferences writes the same 30 back.
        int days = ReadInt(KeyPrefRangeDays, 30);
        ToDate.SelectedDate = DateTime.Today;
        FromDate.SelectedDate = DateTime.Today.AddDays(-(Math.Max(days, 1) - 1));

        string type = SettingsStore.Get(_dbPath, KeyPrefReportType, "summary") ?? "summary";
        // "comprehensive" is also accepted here, though SavePreferences only ever writes
        // "detailed" or "summary".
        bool comprehensive = type.Equals("detailed", StringComparison.OrdinalIgnoreCase)
                          || type.Equals("comprehensive", StringComparison.OrdinalIgnoreCase);
        TypeDetailed.IsChecked = comprehensive;
        TypeSummary.IsChecked = !comprehensive;

        string direction = SettingsStore.Get(_dbPath, KeyPrefDirection, "") ?? "";
        // Values are matched case-sensitively. Anything unrecognised, including the empty string,
        // selects both directions.
        DirectionBox.SelectedIndex = direction switch
        {
            "backup" => 1,
            "restore" => 2,
            _ => 0,
        };

        // A null set means the key was never saved, so the XAML defaults (all ticked) stay. An
        // empty stored value gives an empty set and unticks every box. BuildFilter reads that as
        // no restriction.
        var types = ReadSet(KeyPrefJobTypes);
        if (types != null)
        {
            TypeFull.IsChecked = types.Contains("full");
            TypeDiff.IsChecked = types.Contains("differential");
            TypeIncr.IsChecked = types.Contains("incremental");
            TypeCopy.IsChecked = types.Contains("copyonly");
            TypeLog.IsChecked = types.Contains("log");
        }
        var statuses = ReadSet(KeyPrefStatuses);
        if (statuses != null)
        {
            StatSuccess.IsChecked = statuses.Contains("success");
            StatPartial.IsChecked = statuses.Contains("partial");
            StatFailed.IsChecked = statuses.Contains("failed");
            StatCancel.IsChecked = statuses.Contains("cancelled");
            StatInterr.IsChecked = statuses.Contains("interrupted");
            StatNoChange.IsChecked = statuses.Contains("nochange");
        }

        var cats = ReadSet(KeyPrefCategories);
        if (cats != null && cats.Count > 0)
        {
            foreach (var o in CategoryList.Items)
            {
                if (o?.ToString() is { } s && cats.Contains(s)) CategoryList.SelectedItems.Add(o);
            }
        }

        // Job keys are joined with U+001F, not a comma like the other lists. Saved keys whose job
        // is no longer listed are silently dropped.
        string? jobs = SettingsStore.Get(_dbPath, KeyPrefJobs, null);
        if (!string.IsNullOrEmpty(jobs))
        {
            var keys = new HashSet<string>(jobs.Split(JobKeySeparator, StringSplitOptions.RemoveEmptyEntries),
                                           StringComparer.OrdinalIgnoreCase);
            foreach (var o in JobList.Items)
            {
                if (o is JobPick j && keys.Contains(j.Key)) JobList.SelectedItems.Add(o);
            }
        }
        // Called explicitly so the label is right even when no saved job matched and no
        // SelectionChanged fired.
        UpdateJobSelectionText();

        IncludeDetail.IsChecked = SettingsStore.GetBool(_dbPath, KeyPrefDetail, true);
        IncludeItems.IsChecked = SettingsStore.GetBool(_dbPath, KeyPrefItems, true);
    }

    private void SavePreferences()
    {
        try
        {
            SettingsStore.Set(_dbPath, KeyPrefReportType, TypeDetailed.IsChecked == true ? "detailed" : "summary");
            SettingsStore.Set(_dbPath, KeyPrefDirection, DirectionBox.SelectedIndex switch
            {
                1 => "backup",
                2 => "restore",
                _ => "",
            });
            // An empty string is written when nothing is ticked. That keeps "saved as none"
            // distinct from "never saved" (null) in ReadSet.
            SettingsStore.Set(_dbPath, KeyPrefJobTypes, string.Join(",", CheckedTypes()));
            SettingsStore.Set(_dbPath, KeyPrefStatuses, string.Join(",", CheckedStatuses()));
            SettingsStore.Set(_dbPath, KeyPrefCategories,
                string.Join(",", CategoryList.SelectedItems.Cast<object>()
                                              .Select(o => o?.ToString() ?? "")
                                              .Where(s => s.Length > 0)));
            SettingsStore.Set(_dbPath, KeyPrefJobs,
                string.Join(JobKeySeparator, SelectedJobs().Select(j => j.Key)));
            SettingsStore.SetBool(_dbPath, KeyPrefDetail, IncludeDetail.IsChecked == true);
            SettingsStore.SetBool(_dbPath, KeyPrefItems, IncludeItems.IsChecked == true);

            // These fallbacks match BuildFilter. Example: 1 Mar to 10 Mar stores 9 + 1 = 10 days.
            // A From date after To would give a negative count, so it is clamped to 1.
            var from = FromDate.SelectedDate?.Date ?? DateTime.Today.AddDays(-30);
            var to = ToDate.SelectedDate?.Date ?? DateTime.Today;
            SettingsStore.Set(_dbPath, KeyPrefRangeDays,
                Math.Max(1, (int)(to - from).TotalDays + 1).ToString(CultureInfo.InvariantCulture));
        }
        catch { /* preferences are a convenience; never fail generation on them */ }
    }

    private int ReadInt(string key, int fallback)
    {
        var v = SettingsStore.Get(_dbPath, key, null);
        // Unparsable, zero or negative values fall back.
        return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : fallback;
    }

    private HashSet<string>? ReadSet(string key)
    {
        var v = SettingsStore.Get(_dbPath, key, null);
        if (v == null) return null;
        return new HashSet<string>(v.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                                   StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The backup-type tokens currently ticked, returned in a
    /// stable order.</summary>
    private List<string> CheckedTypes()
    {
        var result = new List<string>();
        if (TypeFull.IsChecked == true) result.Add("full");
        if (TypeDiff.IsChecked == true) result.Add("differential");
        if (TypeIncr.IsChecked == true) result.Add("incremental");
        if (TypeCopy.IsChecked == true) result.Add("copyonly");
        if (TypeLog.IsChecked == true) result.Add("log");
        return result;
    }

    /// <summary>
    /// The tokens and their count must stay in step with LoadPreferences and the "&lt; 6" in
    /// BuildFilter.
    /// </summary>
    private List<string> CheckedStatuses()
    {
        var result = new List<string>();
        if (StatSuccess.IsChecked == true) result.Add("success");
        if (StatPartial.IsChecked == true) result.Add("partial");
        if (StatFailed.IsChecked == true) result.Add("failed");
        if (StatCancel.IsChecked == true) result.Add("cancelled");
        if (StatInterr.IsChecked == true) result.Add("interrupted");
        if (StatNoChange.IsChecked == true) result.Add("nochange");
        return result;
    }

    private List<JobPick> SelectedJobs() => JobList.SelectedItems.OfType<JobPick>().ToList();

    private void UpdateJobSelectionText()
    {
        var sel = SelectedJobs();
        JobSelectionText.Text = sel.Count == 0 ? "All jobs"
                              : sel.Count == 1 ? "1 job: " + sel[0].Name
                              : $"{sel.Count} jobs selected";
    }

    private void OnJobSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire before the named TextBlock field is connected.
        if (JobSelectionText is null) return;
        UpdateJobSelectionText();
    }

    private void OnAllJobs(object sender, RoutedEventArgs e)
    {
        JobList.UnselectAll();
        UpdateJobSelectionText();
    }

    /// <summary>Best-effort detection of the public IP and a rough
    /// location, shown as a hint in the dialog.</summary>
    private async Task DetectAsync()
    {
        if (!SettingsStore.GetBool(_dbPath, RunContextProbe.KeyGeoLookup, true)) return;
        try
        {
            CoordHint.Text = "detecting network address and location…";
            CoordHint.Foreground = (Brush)FindResource("Txt3Brush");

            // Items are IP, place text, latitude and longitude. Either coordinate may be null.
            var located = await RunContextProbe.DetectLocationAsync(_dbPath);
            string ip = located.Item1;
            string geo = located.Item2;
            double? lat = located.Item3;
            double? lon = located.Item4;

            // Detected coordinates are stored for later runs.
            if (lat.HasValue && lon.HasValue)
                RunContextProbe.PersistDetectedCoordinates(_dbPath, lat.Value, lon.Value);

            // The warning appears only when there is neither an IP nor a latitude.
            if (string.IsNullOrWhiteSpace(ip) && !lat.HasValue)
            {
                CoordHint.Text = "No network response — the report will show the local address only, and coordinates as not recorded.";
                CoordHint.Foreground = (Brush)FindResource("OrangeBrush");
                return;
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ip)) parts.Add("public IP " + ip);
            if (lat.HasValue && lon.HasValue)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0000}°{1}, {2:0.0000}°{3}",
                    Math.Abs(lat.Value), lat.Value >= 0 ? "N" : "S",
                    Math.Abs(lon.Value), lon.Value >= 0 ? "E" : "W"));
            if (!string.IsNullOrWhiteSpace(geo)) parts.Add(geo);
            CoordHint.Text = "Detected: " + string.Join("  ·  ", parts);
            CoordHint.Foreground = (Brush)FindResource("GreenBrush");
        }
        catch
        {
            CoordHint.Text = "Could not determine the network location; the report will record what it can.";
            CoordHint.Foreground = (Brush)FindResource("OrangeBrush");
        }
    }

    // ── Period shortcuts ───────────────────────────────────────────
    private void OnQuickRange(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // A Tag of 7 gives today − 6 through today, which is seven days inclusive.
        if (!int.TryParse(b.Tag?.ToString(), out int days)) return;
        ToDate.SelectedDate = DateTime.Today;
        FromDate.SelectedDate = DateTime.Today.AddDays(-(days - 1));
    }

    private void OnSaveSite(object sender, RoutedEventArgs e)
    {
        try
        {
            SettingsStore.Set(_dbPath, "site.org_name", (OrgNameBox.Text ?? "").Trim());
            SettingsStore.Set(_dbPath, "site.label", (SiteLabelBox.Text ?? "").Trim());
            SettingsStore.Set(_dbPath, "site.address", (SiteAddressBox.Text ?? "").Trim());
            // Reached only if all three writes succeed. If a write throws, nothing is invalidated
            // and the error is shown instead.
            RunContextProbe.Invalidate();
            SiteSavedText.Text = "Saved — applies to runs from now on";
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show("Could not save the site identity.\n\n" + ex.Message, "Site identity", MessageBoxButton.OK);
        }
    }

    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        // Modal dialogs below pump messages, so the handler could be re-entered. Every return
        // path, including a cancel and an exception before _busy is set, resets the flag in
        // finally.
        if (_busy) return;
        try
        {
            // Choices are saved even if the user then cancels or generation fails.
            SavePreferences();
            var filter = BuildFilter();

            _busy = true;
            GenerateButton.IsEnabled = false;
            StatusText.Text = "Reading the operations log…";

            var report = new AuditReportStore(_dbPath).Build(filter, null);

            if (report.Runs.Count == 0)
            {
                // Nothing in scope: still a valid thing to report ("no
                // operations in this period"), but say so plainly first.
                var go = ThemedMessageBox.Show(
                    "No backup or restore operations match the selected period and scope.\n\n" +
                    "A report can still be produced; it will formally record that the period contains no activity. Generate it?",
                    "No operations in scope", MessageBoxButton.YesNo);
                if (go != MessageBoxResult.Yes)
                {
                    StatusText.Text = "";
                    return;
                }
            }

            string kind = filter.ReportType == AuditReportType.Detailed ? "Detailed" : "Summary";
            // One job named "Nightly" gives "-Nightly". Three jobs give "-3Jobs".
            string jobTag = filter.JobLabels.Count == 1 ? "-" + filter.JobLabels[0] :
                            filter.JobLabels.Count > 1 ? $"-{filter.JobLabels.Count}Jobs" : "";
            string suggested = $"Velocity-Audit-{kind}{jobTag}-{report.FromLocal:yyyyMMdd}-{report.ToLocal:yyyyMMdd}.pdf";
            // Job names can contain characters invalid in file names. For example, "A/B" becomes
            // "A-B".
            foreach (var c in Path.GetInvalidFileNameChars()) suggested = suggested.Replace(c, '-');

            var save = new Microsoft.Win32.SaveFileDialog
            {
                FileName = suggested,
                DefaultExt = ".pdf",
                Filter = "PDF document (*.pdf)|*.pdf",
            };
            if (save.ShowDialog(this) != true)
            {
                StatusText.Text = "";
                return;
            }

            StatusText.Text = "Rendering…";
            // The status line shows only the first 16 characters of the returned hash. The message
            // box shows all of it.
            string hash = AuditPdfRenderer.Render(report, save.FileName);

            StatusText.Text =
                $"{kind} report · {report.Summary.TotalRuns:N0} operation(s) → {Path.GetFileName(save.FileName)}  ·  " +
                $"{report.ReportId}  ·  SHA-256 {hash[..16]}…";

            var open = ThemedMessageBox.Show(
                $"{kind} audit report generated.\n\n" +
                $"Operations: {report.Summary.TotalRuns:N0}\n" +
                $"Report ID: {report.ReportId}\n" +
                $"File SHA-256: {hash}\n\n" +
                "Open it now?",
                "Audit report", MessageBoxButton.YesNo);
            if (open == MessageBoxResult.Yes)
            {
                // On .NET 8, UseShellExecute defaults to false. It must be true to open a document
                // with its associated application.
                try { Process.Start(new ProcessStartInfo(save.FileName) { UseShellExecute = true }); }
                catch { /* no PDF handler — the file is still saved */ }
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            ThemedMessageBox.Show("Could not generate the audit report.\n\n" + ex.Message,
                "Audit report", MessageBoxButton.OK);
        }
        finally
        {
            _busy = false;
            GenerateButton.IsEnabled = true;
        }
    }

    private AuditReportFilter BuildFilter()
    {
        var f = new AuditReportFilter
        {
            FromLocal = FromDate.SelectedDate?.Date ?? DateTime.Today.AddDays(-30),
            ToLocal = ToDate.SelectedDate?.Date ?? DateTime.Today,
            ReportType = TypeDetailed.IsChecked == true ? AuditReportType.Detailed : AuditReportType.Summary,
            IncludeRunDetail = IncludeDetail.IsChecked == true,
            IncludeItemDetail = IncludeItems.IsChecked == true,
            Direction = DirectionBox.SelectedIndex switch
            {
                1 => "backup",
                2 => "restore",
                _ => null,
            },
        };

        // Only emit a type list when it is an actual restriction — an
        // empty list means "every type", so all ticked stays unrestricted.
        var types = CheckedTypes();
        // 5 and 6 are the numbers of checkboxes. Ticking none also leaves the list empty, so it is
        // unrestricted too.
        if (types.Count > 0 && types.Count < 5)
            foreach (var t in types) f.BackupTypes.Add(t);

        var statuses = CheckedStatuses();
        if (statuses.Count > 0 && statuses.Count < 6)
            foreach (var s in statuses) f.Statuses.Add(s);

        // Keys and labels are added in pairs and in the same order. The labels feed the suggested
        // file name.
        foreach (var j in SelectedJobs()) { f.JobKeys.Add(j.Key); f.JobLabels.Add(j.Name); }
        foreach (var c in CategoryList.SelectedItems)
            if (c?.ToString() is { } name && !string.IsNullOrWhiteSpace(name)) f.Categories.Add(name);

        return f;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        SavePreferences();
        Close();
    }

    /// <summary>
    /// The ListBox has no item template, so ToString supplies the visible text. Key, not Name, is
    /// what preferences store and match.
    /// </summary>
    private sealed class JobPick
    {
        public bool Deleted { get; init; }

        public string Display => Deleted ? Name + "   (deleted)" : Name;

        public override string ToString() => Display;

        public string Key { get; init; } = "";

        public string Name { get; init; } = "";
    }
}
