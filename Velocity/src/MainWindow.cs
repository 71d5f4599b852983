using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Velocity.Dialogs;
using Velocity.Models;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity;

/// <summary>
/// The main Velocity window: help links, job settings dialogs, destinations,
/// configuration import/export, the Component Matrix popup, and the schedule
/// / telemetry toggles with their summary rows. State lives in MainViewModel.
/// </summary>
public partial class MainWindow : Window
{
    // ---- Help menu --------------------------------------------------------

    private void OnMenuTutorial(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/velocity/tutorial");
    private void OnMenuSupport(object sender, RoutedEventArgs e) => OpenUrl("https://support.vendor.example/portal");
    private void OnMenuVisitUs(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example");

    private void OpenUrl(string url)
    {
        CloseMenus();
        try { BrowserLauncher.OpenUrl(url); }
        catch (Exception ex) { ShowError("Open link", ex); }
    }

    /// <summary>The app's version, from the executing assembly (e.g. 1.0.0.10).</summary>
    private static string AppVersion()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();

            var fv = (AssemblyFileVersionAttribute?)Attribute.GetCustomAttribute(asm, typeof(AssemblyFileVersionAttribute));
            if (fv != null && !string.IsNullOrWhiteSpace(fv.Version))
                return fv.Version!;

            var loc = asm.Location;
            if (!string.IsNullOrEmpty(loc))
            {
                var f = FileVersionInfo.GetVersionInfo(loc).FileVersion;
                if (!string.IsNullOrWhiteSpace(f)) return f!;
            }

            var v = asm.GetName().Version;
            return v is not null ? v.ToString() : "1.0.0.0";
        }
        catch { return "1.0.0.0"; }
    }

    // ---- License dialog helpers ------------------------------------------

    private static string MaskKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        key = key.Trim();
        // Keys of four characters or fewer are fully masked. Longer keys show only their last
        // four, so a 9-character key gives five dots and then its last 4 characters.
        if (key.Length <= 4) return new string('•', key.Length);
        return new string('•', key.Length - 4) + key.Substring(key.Length - 4);
    }

    /// <summary>Human-readable expiry relative to today ("12 Jan 2027 (364 days left)").</summary>
    private static string LicenseExpiryDescription(string expiry)
    {
        // Parsing uses the invariant culture, so the result does not depend on the user's regional
        // settings.
        if (!DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return expiry; // show the raw string if it isn't a recognised date

        // Only dates are compared, so the time of day never changes the count. An expiry of
        // yesterday yields "Expired … (1 days ago)".
        var days = (parsed.Date - DateTime.Today).Days;
        var fmt = parsed.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        if (days < 0)   return $"Expired {fmt} ({-days} days ago)";
        if (days == 0)  return $"Expires today ({fmt})";
        return $"{fmt} ({days} days left)";
    }

    // ---- Status-bar clickable labels -------------------------------------

    private void OnMoreSettings(object sender, MouseButtonEventArgs e)
    {
        var current = _vm.SelectedJob;
        if (current == null) { InfoSelectJob(); return; }

        var candidates = _vm.RunAfterCandidates(current.Id)
                            .Select(j => (j.Id, j.Name)).ToList();
        var dlg = new JobSettingsTabsView(current.Id, candidates, current.RunAfterJobId);
        SeedSettings(dlg, current);
        ShowDialog(dlg, r =>
        {
            if (r != true) return;
            try
            {
                _vm.SaveSettings(current.Id, FromSettings(dlg.ViewModel));
                // Settings are saved before the run-after link. If SetRunAfter rejects the choice
                // because it would form a loop, the saved settings stay.
                if (!_vm.SetRunAfter(current.Id, dlg.SelectedJobId))
                    ShowError("Run after", new Exception("That choice would create a loop between jobs."));
            }
            catch (Exception ex) { ShowError("Save settings", ex); }
        });
    }

    private void OnEditRetryPolicy(object sender, MouseButtonEventArgs e)
    {
        var current = _vm.SelectedJob;
        if (current == null) { InfoSelectJob(); return; }
        ShowDialog(new RetryPolicyView(current.Id), null);
    }

    private void OnEditRunAfter(object sender, MouseButtonEventArgs e)
    {
        var current = _vm.SelectedJob;
        if (current == null) { InfoSelectJob(); return; }

        var candidates = _vm.RunAfterCandidates(current.Id)
                            .Select(j => (j.Id, j.Name)).ToList();
        var dlg = new RunAfterPickerView(candidates, current.RunAfterJobId);
        ShowDialog(dlg, r =>
        {
            if (r != true) return;
            try
            {
                if (!_vm.SetRunAfter(current.Id, dlg.SelectedJobId))
                    ShowError("Run after", new Exception("That choice would create a loop between jobs."));
            }
            catch (Exception ex) { ShowError("Run after", ex); }
        });
    }

    private void OnMenuRetryDefaults(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        ShowDialog(new RetryPolicyView(), null);
    }

    // ---- Destinations (source-like picker that saves to a job) ------------

    private void OnAddDestination(object sender, RoutedEventArgs e) => OpenDestinationPicker();
    private void OnEditDestinationPill(object sender, MouseButtonEventArgs e) => OpenDestinationPicker();

    private void OpenDestinationPicker()
    {
        var current = _vm.SelectedJob;
        if (current == null) { InfoSelectJob(); return; }

        // Restore jobs keep the picked location under role "restore_source"; every other direction
        // uses "destination".
        var role = current.Direction == "restore" ? "restore_source" : "destination";
        var initial = ReadDestinationEndpointId(current.Id, role);

        var picker = new StorageLocationsView(pickMode: true, preselectEndpointId: initial);
        ShowDialog(picker, r =>
        {
            // Nothing is saved when the picker is cancelled or no endpoint was picked.
            if (r != true || picker.PickedEndpointId is not { } epId) return;
            try { _vm.SetDestinationLocation(current.Id, epId, role); }
            catch (Exception ex) { ShowError("Set destination", ex); }
        });
    }

    private long ReadDestinationEndpointId(long jobId, string role)
    {
        try
        {
            using var cn = VelocityDb.Open(VelocityPaths.WorkspaceDb, readOnly: true);
            cn.Open();
            using var cmd = cn.CreateCommand();
            // When a job has several endpoints for the role, the one with the lowest sort_order is
            // taken.
            cmd.CommandText = "SELECT endpoint_id FROM job_endpoints WHERE job_id=$j AND role=$r ORDER BY sort_order LIMIT 1;";
            cmd.Parameters.AddWithValue("$j", jobId);
            cmd.Parameters.AddWithValue("$r", role);
            var v = cmd.ExecuteScalar();
            // Returns 0 when there is no row, a NULL value, an unparsable value or any error. The
            // picker then opens with 0 as its current endpoint.
            if (v != null && v is not DBNull && long.TryParse(v.ToString(), out var id)) return id;
        }
        catch { }
        return 0;
    }

    // ---- Import / export job configurations ------------------------------

    private void OnImportConfig(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Velocity config (*.json)|*.json|All files (*.*)|*.*",
            Title  = "Import job configuration"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var json = File.ReadAllText(dlg.FileName);
            var cfg  = System.Text.Json.JsonSerializer.Deserialize<JobConfig>(json,
                          new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The file is rejected when deserializing gives null (JSON "null") or when the name is
            // blank. Property names match without regard to case.
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.name))
            { ThemedMessageBox.Show("That file isn't a valid Velocity job configuration.", "Import", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var id = _vm.ImportConfig(cfg);
            ThemedMessageBox.Show($"Imported “{cfg.name}” as job #{id}.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("Import configuration", ex); }
    }

    private void OnMenuExportConfig(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var current = _vm.SelectedJob;
        if (current == null) { InfoSelectJob(); return; }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "Velocity config (*.json)|*.json",
            Title    = "Export job configuration",
            FileName = SafeFileName(current.Name) + ".json"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var cfg  = _vm.GetConfig(current.Id);
            var json = System.Text.Json.JsonSerializer.Serialize(cfg, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dlg.FileName, json);
            ThemedMessageBox.Show("Exported to:\n" + dlg.FileName, "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("Export configuration", ex); }
    }

    private static string SafeFileName(string s)
    {
        // Each invalid file-name character becomes '_', so "Daily/DB" becomes "Daily_DB". A blank
        // result falls back to "job".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return string.IsNullOrWhiteSpace(s) ? "job" : s;
    }

    // ---- Component Matrix launch popup ------------------------------------

    private void OnLaunchMatrix(object sender, RoutedEventArgs e)
    {
        RenderComponentMatrix();
        ComponentMatrixPopup.Visibility = Visibility.Visible;
    }

    private void OnMatrixClose(object sender, RoutedEventArgs e) =>
        ComponentMatrixPopup.Visibility = Visibility.Collapsed;

    private void OnMatrixBackdrop(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the deepest element hit, so this closes the popup only when the click
        // lands on the backdrop itself. Clicks on cards or other children inside it leave it open.
        if (ReferenceEquals(e.OriginalSource, ComponentMatrixPopup))
            ComponentMatrixPopup.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Draws the live worker pipeline into the Component Matrix popup: one glowing
    /// card per active or retrying job, dim idle slots for the rest.
    /// </summary>
    private void RenderComponentMatrix()
    {
        try
        {
            var display = (FontFamily)FindResource("FontDisplay");
            var dim     = (Brush)FindResource("Txt3Brush");

            // A positive _boltTotal wins; otherwise the configured maximum is read with 3 as its
            // fallback. The total is never below 1.
            var total = Math.Max(1, _boltTotal > 0 ? _boltTotal : ReadWorkerMax());
            var active = RunStatusStore.ReadAllActive()
                                       .Where(s => IsFreshStatus(s.UpdatedUtc)).ToList();

            // Parked jobs count as having a worker: they've claimed a job-level slot.
            Dictionary<long, (int failed, int attempts)> parked;
            // If the retry spool can't be read, it is treated as having no retrying jobs so the
            // board still draws.
            try { parked = RunSpool.RetryingJobs(VelocityPaths.WorkspaceDb); }
            catch { parked = new Dictionary<long, (int failed, int attempts)>(); }
            var runningIds = new HashSet<long>(active.Select(s => s.JobId));
            // Jobs that are already running are dropped from the retrying list, so one job never
            // takes two slots.
            var retrying = parked.Where(kv => !runningIds.Contains(kv.Key)).ToList();

            var inUse = active.Count + retrying.Count;
            MatrixSubtitle.Text = $"Live pipeline · {inUse} of {total} worker{(total == 1 ? "" : "s")} active";

            MatrixGrid.Children.Clear();

            var cyan  = (Color)ColorConverter.ConvertFromString("#22D3EE");
            var amber = (Color)ColorConverter.ConvertFromString("#FBBF24");

            foreach (var s in active)
            {
                var job   = _vm.Jobs.FirstOrDefault(j => j.Id == s.JobId);
                // Jobs missing from the loaded list are labelled by their id.
                var name  = job?.Name ?? $"Job {s.JobId}";
                var verb  = string.Equals(s.Direction, "restore", StringComparison.OrdinalIgnoreCase) ? "Restore" : "Backup";
                var sub   = string.IsNullOrEmpty(s.Stage) ? verb : $"{verb} · {s.Stage}";
                MatrixGrid.Children.Add(MakeWorkerCard(name, sub, s.StepTitle ?? "", s.Pct, cyan, idle:false));
            }

            foreach (var kv in retrying)
            {
                var job  = _vm.Jobs.FirstOrDefault(j => j.Id == kv.Key);
                var name = job?.Name ?? $"Job {kv.Key}";
                MatrixGrid.Children.Add(MakeWorkerCard(name, "Waiting to retry",
                                                       $"Attempt {kv.Value.failed} of {kv.Value.attempts}", 0, amber, idle:false));
            }

            // The in-use count can exceed the total, so idle slots are clamped at zero. For
            // example, 5 workers with 2 running and 1 retrying gives 2 idle cards, while 7 in use
            // gives none.
            var idleSlots = Math.Max(0, total - inUse);
            for (int i = 0; i < idleSlots; i++)
                MatrixGrid.Children.Add(MakeWorkerCard("Idle worker", "Available", "", 0, default, idle:true));

            if (inUse == 0 && idleSlots == 0)
                MatrixGrid.Children.Add(new TextBlock
                {
                    Text = "No workers configured.", FontFamily = display, FontSize = 12, Foreground = dim,
                    Margin = new Thickness(8)
                });
        }
        catch (Exception ex) { ShowError("Component Matrix", ex); }
    }

    private Border MakeWorkerCard(string name, string sub, string step, int pct, Color accent, bool idle)
    {
        var mono    = (FontFamily)FindResource("FontMono");
        var display = (FontFamily)FindResource("FontDisplay");
        var fg      = (Brush)FindResource("TxtBrush");
        var dim     = (Brush)FindResource("Txt3Brush");
        // Idle cards use the dim brush and never read the accent colour, so passing default is
        // fine for them.
        Brush accentBrush = idle ? dim : new SolidColorBrush(accent);

        var card = new Border
        {
            Width = 256,
            Margin = new Thickness(6),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(idle ? (byte)10 : (byte)24, 255, 255, 255)),
            BorderBrush = idle
                ? new SolidColorBrush(Color.FromArgb(34, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(13, 11, 13, 12)
        };

        var stack = new StackPanel();

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = accentBrush, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(dot);
        head.Children.Add(new TextBlock
        {
            Text = name, FontFamily = display, FontWeight = FontWeights.SemiBold, FontSize = 13,
            Foreground = idle ? dim : fg, Margin = new Thickness(7, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(head);

        stack.Children.Add(new TextBlock
        {
            Text = sub, FontFamily = mono, FontSize = 10, Foreground = dim, Margin = new Thickness(0, 5, 0, 0)
        });

        if (!string.IsNullOrEmpty(step))
            stack.Children.Add(new TextBlock
            {
                Text = step, FontFamily = mono, FontSize = 10, Foreground = idle ? dim : fg,
                Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
            });

        if (!idle)
        {
            // Progress is clamped to 0–100 before drawing. The bar fill is 230 × p / 100, so 40%
            // gives a 92-pixel fill.
            var p = Math.Clamp(pct, 0, 100);
            var track = new Grid { Margin = new Thickness(0, 9, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            track.Children.Add(new Border
            {
                Width = 230, Height = 5, CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255))
            });
            track.Children.Add(new Border
            {
                Width = 230 * p / 100.0, Height = 5, CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Left, Background = accentBrush
            });
            stack.Children.Add(track);

            stack.Children.Add(new TextBlock
            {
                Text = p + "%", FontFamily = mono, FontSize = 9, Foreground = dim, Margin = new Thickness(0, 3, 0, 0)
            });
        }

        card.Child = stack;
        return card;
    }

    // ---- Schedule toggle --------------------------------------------------

    private void OnScheduleToggle(object sender, RoutedEventArgs e)
    {
        if (_reflecting) return;
        var current = _vm.SelectedJob;
        if (current == null)
        {
            // Setting IsChecked raises Checked/Unchecked again. _reflecting makes that re-entry
            // return at once instead of acting on the job.
            _reflecting = true;
            ScheduleToggle.IsChecked = false;
            _reflecting = false;
            InfoSelectJob();
            return;
        }

        if (ScheduleToggle.IsChecked == true)
        {
            // With no schedule yet, turning the toggle on opens the scheduler. Cancelling that
            // dialog turns the toggle back off.
            if (current.Schedule == null)
                OpenScheduler(current);
            else
            {
                try { _vm.SetScheduleEnabled(current.Id, true); }
                catch (Exception ex) { ShowError("Schedule", ex); }
            }
        }
        else if (current.Schedule != null)
        {
            try { _vm.SetScheduleEnabled(current.Id, false); }
            catch (Exception ex) { ShowError("Schedule", ex); }
        }
    }

    private void OnEditSchedule(object sender, MouseButtonEventArgs e)
    {
        var current = _vm.SelectedJob;
        // A job chained to run after another takes its timing from that link, so its own schedule
        // can't be edited.
        if (current == null || current.RunAfterJobId is not null) return;   // RUN AFTER governs timing
        OpenScheduler(current);
    }

    private void OpenScheduler(Velocity.ViewModels.JobViewModel current)
    {
        var dlg = new SchedulerView();
        if (current.Schedule != null) SeedScheduler(dlg, current.Schedule);

        ShowDialog(dlg, r =>
        {
            if (r == true)
            {
                try { _vm.SaveSchedule(current.Id, FromScheduler(dlg.ViewModel)); }
                catch (Exception ex) { ShowError("Save schedule", ex); }
            }
            else if (current.Schedule == null)
            {
                _reflecting = true;
                ScheduleToggle.IsChecked = false;
                _reflecting = false;
                ScheduleSummary.Visibility = Visibility.Collapsed;
            }
        });
    }

    // ---- Telemetry toggle -------------------------------------------------

    private void OnTelemetryToggle(object sender, RoutedEventArgs e)
    {
        if (_reflecting) return;
        var current = _vm.SelectedJob;

        if (TelemetryToggle.IsChecked == true)
        {
            if (current == null)
            {
                TelemetryToggle.IsChecked = false;
                InfoSelectJob();
                return;
            }
            EditTelemetry(current, revertIfCancelled: true);
        }
        else
        {
            TelemetrySummary.Visibility = Visibility.Collapsed;
            if (current != null)
            {
                // Turning telemetry off clears the stored alert address by passing null.
                try { _vm.SetAlertEmail(current.Id, null); }
                catch (Exception ex) { ShowError("Telemetry email", ex); }
            }
        }
    }

    private void OnEditTelemetry(object sender, MouseButtonEventArgs e)
    {
        var current = _vm.SelectedJob;
        if (current == null) return;
        EditTelemetry(current, revertIfCancelled: false);
    }

    private void EditTelemetry(Velocity.ViewModels.JobViewModel current, bool revertIfCancelled)
    {
        var dlg = new InputDialog("Telemetry alerts", "Where should backup alerts be sent?",
                                  "Save", "name@company.example", current.AlertEmail ?? "", true);
        ShowDialog(dlg, r =>
        {
            if (r == true)
            {
                try { _vm.SetAlertEmail(current.Id, dlg.Value); }
                catch (Exception ex) { ShowError("Telemetry email", ex); }
            }
            else if (revertIfCancelled && string.IsNullOrEmpty(current.AlertEmail))
            {
                _reflecting = true;
                TelemetryToggle.IsChecked = false;
                _reflecting = false;
                TelemetrySummary.Visibility = Visibility.Collapsed;
            }
        });
    }

    // ---- shared mapping ---------------------------------------------------

    /// <summary>Builds an endpoint spec from the source picker's selection.</summary>
    private static EndpointSpec FromSource(SourcePickerViewModel vm)
    {
        if (vm.IsDatabaseMode)
        {
            // An engine not listed here is mapped to the "sqlserver" provider.
            var provider = vm.SelectedEngine switch
            {
                DatabaseEngine.SqlServer  => "sqlserver",
                DatabaseEngine.MySql      => "mysql",
                DatabaseEngine.PostgreSql => "postgres",
                DatabaseEngine.Sqlite     => "sqlite",
                _                         => "sqlserver"
            };
            var config = new Dictionary<string, string>
            {
                ["engine"]     = vm.SelectedEngine.ToString(),
                ["host"]       = vm.Host ?? "",
                ["port"]       = vm.Port ?? "",
                ["instance"]   = vm.Instance ?? "",
                ["auth"]       = vm.SelectedAuthMode.ToString(),
                ["username"]   = vm.Username ?? "",
                ["backuptype"] = MapBackupType(vm.SelectedBackupType),
                ["compression"]= vm.UseCompression ? "true" : "false"
            };
            string what;
            if (vm.SelectAllDatabases)
            {
                config["selectAll"] = "true";
                what = "all databases";
            }
            else
            {
                var dbs = vm.CheckedDatabaseNames;
                config["databases"] = string.Join(",", dbs);
                // With exactly one database its name is shown; otherwise the count is shown,
                // including "0 databases".
                what = dbs.Count == 1 ? dbs[0] : $"{dbs.Count} databases";
            }
            // The password never goes into the endpoint config. It is saved in CredentialStore
            // under a fresh reference, and only that reference is kept. Each call makes a new
            // reference, even for the same password.
            if (vm.SelectedAuthMode == DbAuthMode.UsernamePassword && !string.IsNullOrEmpty(vm.Password))
            {
                var credRef = CredentialStore.NewReference();
                CredentialStore.Save(credRef, vm.Password);
                config["credentialRef"] = credRef;
            }

            // A SQLite source always gets a fixed name. Others read "provider · host · selection",
            // with a blank host shown as localhost, for example "postgres · localhost · 3
            // databases".
            var displayName = vm.SelectedEngine == DatabaseEngine.Sqlite
                ? "SQLite source"
                : $"{provider} · {(string.IsNullOrWhiteSpace(vm.Host) ? "localhost" : vm.Host)} · {what}";

            return new EndpointSpec { Kind = "database", ProviderId = provider, Name = displayName, Config = config };
        }

        var fileConfig = new Dictionary<string, string>
        {
            ["include"] = vm.IncludeFilter ?? "",
            ["exclude"] = vm.ExcludeFilter ?? "",
            ["vss"]     = vm.UseVss ? "1" : "0",
            ["cbt"]     = vm.UseCbt ? "1" : "0"
        };
        return new EndpointSpec { Kind = "file", ProviderId = "files", Name = "Files & folders", Config = fileConfig };
    }
}
