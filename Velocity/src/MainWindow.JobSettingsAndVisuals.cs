using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Velocity.Dialogs;
using Velocity.Models;
using Velocity.ViewModels;

namespace Velocity;

public partial class MainWindow : Window
{
    /// <summary>
    /// Labels are trimmed and lower-cased before matching, so "Copy Only" and "copy-only" both map
    /// to "copyonly". Null, empty or unknown labels fall back to "full". ReverseMapBackupType below
    /// is the inverse.
    /// </summary>
    private static string MapBackupType(string label) => (label ?? "Full").Trim().ToLowerInvariant() switch
    {
        "differential" => "differential",
        "transaction log" => "log",
        "copy-only" or "copy only" => "copyonly",
        _ => "full",
    };

    /// <summary>
    /// Maps the stored config value back to the picker label, e.g. "log" → "Transaction Log".
    /// Missing or unrecognised values show as "Full".
    /// </summary>
    private static string ReverseMapBackupType(string cfgValue) => (cfgValue ?? "").Trim().ToLowerInvariant() switch
    {
        "differential" => "Differential",
        "log" => "Transaction Log",
        "copyonly" => "Copy-Only",
        _ => "Full",
    };

    private void EditDatabaseSource(long jobId, Velocity.Services.JobConfig cfg)
    {
        // A source with no config still opens the dialog, with every field at its empty default.
        var d = cfg.source?.config ?? new System.Collections.Generic.Dictionary<string, string>();
        var dlg = new Velocity.Dialogs.SourcePickerView();
        var picker = dlg.ViewModel;
        picker.IsDatabaseMode = true;
        dlg.LockMode(databaseMode: true);

        // Parsing ignores case. An engine or auth value that does not parse leaves the picker's
        // own default selected.
        if (System.Enum.TryParse<Velocity.Models.DatabaseEngine>(Cfg(d, "engine", ""), true, out var eng))
            picker.SelectedEngine = eng;
        picker.Host = Cfg(d, "host", "");
        picker.Port = Cfg(d, "port", "");
        picker.Instance = Cfg(d, "instance", "");
        if (System.Enum.TryParse<Velocity.Models.DbAuthMode>(Cfg(d, "auth", ""), true, out var auth))
            picker.SelectedAuthMode = auth;
        picker.Username = Cfg(d, "username", "");
        picker.SelectedBackupType = ReverseMapBackupType(Cfg(d, "backuptype", ""));
        // Compression defaults to on. Only an explicit "false" turns it off, so a missing key
        // reads as enabled.
        picker.UseCompression = !string.Equals(Cfg(d, "compression", ""), "false", System.StringComparison.OrdinalIgnoreCase);
        // Select-all is the opposite: only an explicit "true" enables it.
        picker.SelectAllDatabases = string.Equals(Cfg(d, "selectAll", ""), "true", System.StringComparison.OrdinalIgnoreCase);
        picker.Preselect.Clear();
        // The database list is CSV, with entries trimmed and empty entries dropped. For example,
        // "a, ,b" preselects "a" and "b".
        foreach (var name in Cfg(d, "databases", "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            picker.Preselect.Add(name);

        // The password is prefilled only when a credential reference exists and the store returns
        // a non-empty value. Otherwise the field stays blank.
        var credRef = Cfg(d, "credentialRef", "");
        if (!string.IsNullOrEmpty(credRef))
        {
            var pwd = Velocity.Services.CredentialStore.Get(credRef);
            if (!string.IsNullOrEmpty(pwd)) dlg.PrefillPassword(pwd);
        }

        ShowDialog(dlg, ok =>
        {
            // A cancelled or closed dialog saves nothing. A save failure is shown to the user and
            // not rethrown.
            if (ok != true) return;
            try { _vm.SaveSource(jobId, FromSource(picker)); }
            catch (System.Exception ex) { ShowError("Edit source", ex); }
        });
    }

    private static Velocity.Services.ScheduleSpec FromScheduler(SchedulerViewModel vm)
    {
        var freq = vm.Frequency switch
        {
            "Daily" => "daily",
            "Weekly" => "weekly",
            "Monthly" => "monthly",
            "Each Nth Weekday" => "nth_weekday",
            _ => "daily",
        };
        var mask = 0;
        // Only the first seven toggles count. For example, Mon + Fri gives 1 + 16 = 17.
        // SeedScheduler decodes the same layout.
        for (var i = 0; i < vm.Weekdays.Count && i < 7; i++)
            if (vm.Weekdays[i].IsOn) mask |= 1 << i;                   // Mon=bit0 … Sun=bit6

        // An unknown weekday name gives -1, which is clamped to 0 below. Ordinal and NthWeekday
        // are only sent for "nth_weekday" and are null for every other frequency.
        var nth = System.Array.IndexOf(vm.WeekdayNames, vm.NthWeekday);
        return new Velocity.Services.ScheduleSpec
        {
            Frequency = freq,
            WeekdaysMask = mask,
            MonthDaysCsv = string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(vm.MonthDays, d => d.IsOn), d => d.Label)),
            Ordinal = freq == "nth_weekday" ? vm.Ordinal.ToLowerInvariant() : null,
            NthWeekday = freq == "nth_weekday" ? (nth < 0 ? 0 : nth) : null,
            Email = string.IsNullOrWhiteSpace(vm.Email) ? null : vm.Email,
            Times = System.Linq.Enumerable.ToList(vm.Times),
        };
    }

    /// <summary>
    /// Upload bandwidth with no digits saves as 0. Retention with no digits stays null, so it
    /// remains distinct from 0.
    /// </summary>
    private static Velocity.Services.SettingsSpec FromSettings(JobSettingsViewModel vm) => new()
    {
        BackupMode = (vm.BackupMode ?? "full").ToLowerInvariant(),
        CompressionLevel = ParseMx(vm.CompressionLevel),
        ChunkSizeMb = ParseChunk(vm.ChunkSize),
        CpuThrottle = MapThrottle(vm.CpuThrottle),
        UploadBwMb = DigitsToInt(vm.UploadBandwidth) ?? 0,
        RetentionDays = DigitsToInt(vm.RetentionDays),
        ZipPassword = vm.Password,
        EncryptNames = vm.EncryptFilenames,
        VerifyAfter = vm.VerifyAfter,
    };

    /// <summary>"Maximum (-mx=9 …)" → 9.</summary>
    private static int ParseMx(string? s)
    {
        // Level 5 is used when the text is empty, has no "-mx=" marker, or has no digits right
        // after it. For example, "Maximum (-mx=9 …)" → 9.
        if (string.IsNullOrEmpty(s)) return 5;
        var i = s.IndexOf("-mx=", System.StringComparison.Ordinal);
        if (i >= 0 && int.TryParse(new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.TakeWhile(s[(i + 4)..], char.IsDigit))), out var lvl))
            return lvl;
        return 5;
    }

    /// <summary>"500 MB" → 500, "2 GB" → 2048, "No splitting…" → 0.</summary>
    private static int ParseChunk(string? s)
    {
        if (string.IsNullOrEmpty(s) || s.StartsWith("No", System.StringComparison.OrdinalIgnoreCase)) return 0;
        // Only leading digits are read. "2 GB" → 2 × 1024 = 2048, and "1.5 GB" → 1 × 1024 = 1024.
        // A label that does not start with a digit gives 0.
        if (!int.TryParse(new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.TakeWhile(s, char.IsDigit))), out var n)) return 0;
        return s.Contains("GB", System.StringComparison.OrdinalIgnoreCase) ? n * 1024 : n;
    }

    private static string MapThrottle(string? s) => s switch
    {
        "Idle" => "idle",
        "Below normal" => "below",
        "Above normal" => "above",
        "High" => "high",
        _ => "normal",
    };

    private static int? DigitsToInt(string? s)
    {
        // Every digit in the string is joined, wherever it sits. For example, "1,000 MB/s" → 1000.
        // No digits, or a value too large for an int, returns null.
        var d = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s ?? "", char.IsDigit)));
        return int.TryParse(d, out var n) ? n : null;
    }

    // ---- small helpers

    private static void ShowError(string title, System.Exception ex)
        => ThemedMessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    private void InfoSelectJob()
        => ThemedMessageBox.Show("Select or create a job first.", "No job selected", MessageBoxButton.OK, MessageBoxImage.Information);

    // ---- cargo esplanade (the always-on scrolling item row above the statusbar)

    /// <summary>Restore the cargo esplanade's collapsed/expanded state.</summary>
    private void ApplyCargoCollapsed()
    {
        try
        {
            _cargoCollapsed = Velocity.Services.SettingsStore.GetBool(Velocity.Services.VelocityPaths.WorkspaceDb, "ui.cargo.collapsed", false);
            if (CargoBody is not null)
                CargoBody.Visibility = _cargoCollapsed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
        catch { /* nice-to-have */ }
    }

    /// <summary>Expand/contract the cargo board and remember the choice.</summary>
    private void OnToggleCargo(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            // The state flips and the UI updates before persisting. A failed save still leaves the
            // toggle working for this session.
            _cargoCollapsed = !_cargoCollapsed;
            if (CargoBody is not null)
                CargoBody.Visibility = _cargoCollapsed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            Velocity.Services.SettingsStore.SetBool(Velocity.Services.VelocityPaths.WorkspaceDb, "ui.cargo.collapsed", _cargoCollapsed);
        }
        catch { /* nice-to-have */ }
    }

    /// <summary>Refresh the cargo board from the selected job's manifest. Rebinds only
    /// when contents or totals change, and scrolls to the newest item while a backup runs.</summary>
    private void RefreshCargo()
    {
        try
        {
            if (CargoList is null) return;
            var job = _vm.SelectedJob;
            if (job is null)
            {
                // _cargoSig records what is currently painted: "none" for no job, "<id>:empty" for
                // an empty manifest, or the manifest signature. The list is only reset when that
                // state changes, not on every refresh.
                if (_cargoSig != "none")
                {
                    CargoList.ItemsSource = null;
                    CargoSummary.Text = "";
                    CargoEmpty.Visibility = System.Windows.Visibility.Visible;
                    _cargoSig = "none";
                }
                return;
            }
            var m = Velocity.Services.CargoManifestStore.Read(job.Id);
            if (m is null || m.Items is null || m.Items.Count == 0)
            {
                var sig = job.Id + ":empty";
                if (_cargoSig != sig)
                {
                    CargoList.ItemsSource = null;
                    CargoSummary.Text = "";
                    CargoEmpty.Visibility = System.Windows.Visibility.Visible;
                    _cargoSig = sig;
                }
                return;
            }
            // A change to the items that keeps the same job, total, count and update time will not
            // repaint. Any new write has to move at least one of these.
            var newSig = m.JobId + ":" + m.Total + ":" + m.Items.Count + ":" + m.UpdatedUtc;
            if (newSig == _cargoSig) return;        // nothing changed since last paint
            _cargoSig = newSig;

            var rows = new System.Collections.Generic.List<CargoRow>(m.Items.Count);
            foreach (var item in m.Items)
            {
                var name = item;
                var folder = "";
                // The path is split at the last separator of either kind. For example, "a/b\c.txt"
                // → name "c.txt", folder "a/b". With no separator the folder is empty and its line
                // collapses.
                var slash = item.LastIndexOfAny(new[] { '/', '\\' });
                if (slash >= 0) { name = item.Substring(slash + 1); folder = item.Substring(0, slash); }
                rows.Add(new CargoRow { Name = name, Folder = folder, FolderVisibility = folder.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed });
            }
            CargoList.ItemsSource = rows;
            CargoEmpty.Visibility = System.Windows.Visibility.Collapsed;
            var state = m.Active ? "live" : "last run";
            // The manifest can hold fewer items than the run's total. For example, Total 1200 with
            // 200 items reads "1200 items · last 200".
            CargoSummary.Text = m.Total > m.Items.Count
                ? $"· {state} · {m.Total} items · last {m.Items.Count}"
                : $"· {state} · {m.Total} item{(m.Total == 1 ? "" : "s")}";
            // Auto-scroll happens only during a live run, so a finished list keeps the user's
            // scroll position.
            if (m.Active) CargoScroll?.ScrollToEnd();
        }
        catch { /* nice-to-have */ }
    }

    // ---- mutual exclusivity + settings-view round-trip

    /// <summary>Sync the three methodology radios + settings tabs to the selected job's stored values.</summary>
    private void ReflectSelectedJob()
    {
        if (RbFull is null) return;                                // methodology controls not built yet (startup)
        // Clearing the signature makes RefreshCargo repaint even if the new job's manifest
        // signature matches the stored one.
        _cargoSig = "";                                            // force a cargo rebind on the next refresh tick
        RefreshCargo();
        var job = _vm.SelectedJob;
        // While this flag is set, OnMethodologyChanged ignores the IsChecked writes below, so
        // syncing never saves a mode. The finally block clears it even if a control update throws.
        _reflecting = true;
        try
        {
            var mode = job?.BackupMode ?? "full";
            RbIncremental.IsChecked = mode == "incremental";
            RbDifferential.IsChecked = mode == "differential";
            // Any mode other than incremental or differential, including null, shows as Full.
            RbFull.IsChecked = mode != "incremental" && mode != "differential";

            // The schedule is a pill + quiet inline summary built from the stored schedule.
            if (job?.Schedule is { } sc)
            {
                ScheduleToggle.IsChecked = sc.Enabled;
                ScheduleSummary.Text = ScheduleSummaryText(sc) + (sc.Enabled ? "" : "  ·  paused");
                ScheduleSummary.Visibility = Visibility.Visible;
            }
            else
            {
                ScheduleToggle.IsChecked = false;
                ScheduleSummary.Visibility = Visibility.Collapsed;
            }

            // Chained jobs surface a one-line hint instead of scheduling themselves.
            if (job?.RunAfterJobId is { } preId)
            {
                // This runs after the schedule block, so for a chained job the hint replaces the
                // schedule summary. A predecessor that is not in the list shows as "job <id>".
                var preName = System.Linq.Enumerable.FirstOrDefault(_vm.Jobs, x => x.Id == preId)?.Name ?? $"job {preId}";
                ScheduleSummary.Text = $"↳ runs after {preName}";
                ScheduleSummary.Visibility = Visibility.Visible;
                ScheduleToggle.IsChecked = false;
            }
            // With no job selected the pill stays enabled. It is disabled only for chained jobs.
            ScheduleToggle.IsEnabled = job is null || job.RunAfterJobId is null;  // a chained job keeps its pill off + inert

            if (!string.IsNullOrEmpty(job?.AlertEmail))
            {
                TelemetryToggle.IsChecked = true;
                TelemetrySummary.Text = job!.AlertEmail;
                TelemetrySummary.Visibility = Visibility.Visible;
            }
            else
            {
                TelemetryToggle.IsChecked = false;
                TelemetrySummary.Visibility = Visibility.Collapsed;
            }
        }
        finally { _reflecting = false; }
        ReflectStopButton();
    }

    private void OnMethodologyChanged(object sender, RoutedEventArgs e)
    {
        if (_reflecting) return;                     // ignore the IsChecked sync done by ReflectSelectedJob
        var job = _vm.SelectedJob;
        if (job is null) return;

        var mode = RbDifferential.IsChecked == true ? "differential"
                 : RbIncremental.IsChecked == true ? "incremental" : "full";
        // Re-selecting the stored mode saves nothing.
        if (mode == job.BackupMode) return;

        try { _vm.SetBackupMode(job.Id, mode); }     // VM persists + refreshes jobs (→ ReflectSelectedJob)
        catch (System.Exception ex) { ShowError("Backup mode", ex); }
    }

    private static void SeedScheduler(SchedulerView dlg, Velocity.ViewModels.ScheduleEdit s)
    {
        var vm = dlg.ViewModel;
        vm.Frequency = s.Frequency switch
        {
            "weekly" => "Weekly",
            "monthly" => "Monthly",
            "nth_weekday" => "Each Nth Weekday",
            _ => "Daily",
        };
        for (var i = 0; i < vm.Weekdays.Count && i < 7; i++)
            vm.Weekdays[i].IsOn = (s.WeekdaysMask & (1 << i)) != 0;   // Mon=bit0 … Sun=bit6
        var days = (s.MonthDaysCsv ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                         .Select(x => x.Trim()).ToHashSet();
        foreach (var d in vm.MonthDays) d.IsOn = days.Contains(d.Label);
        // This restores the capitalised label from the lower-cased value FromScheduler stores,
        // e.g. "second" → "Second".
        if (!string.IsNullOrEmpty(s.Ordinal)) vm.Ordinal = Cap(s.Ordinal);
        // A NthWeekday that is null or outside 0–6 leaves the dialog's current weekday unchanged.
        if (s.NthWeekday is >= 0 and <= 6) vm.NthWeekday = vm.WeekdayNames[s.NthWeekday.Value];
        vm.Times.Clear();
        foreach (var t in s.Times) vm.Times.Add(t);
        vm.Email = s.Email ?? "";
    }

    private static void SeedSettings(JobSettingsTabsView dlg, JobViewModel j)
    {
        var vm = dlg.ViewModel;
        vm.BackupMode = Cap(j.BackupMode);                          // "full" → "Full"
        // If no label ends with the stored level, the dialog's existing selection is kept.
        vm.CompressionLevel = System.Linq.Enumerable.FirstOrDefault(vm.CompressionLevels,
            c => c.EndsWith("-mx=" + j.CompressionLevel, System.StringComparison.Ordinal)) ?? vm.CompressionLevel;
        // A size not offered in the list reads back as "No splitting", which ParseChunk turns into
        // 0 on save.
        vm.ChunkSize = ChunkLabel(j.ChunkSizeMb, vm.ChunkSizes);
        vm.CpuThrottle = ThrottleLabel(j.CpuThrottle);
        vm.UploadBandwidth = j.UploadBwMb.ToString();
        vm.RetentionDays = j.RetentionDays?.ToString() ?? "";
        vm.EncryptFilenames = j.EncryptNames;
        vm.VerifyAfter = j.VerifyAfter;
    }

    /// <summary>Compact one-liner for the closed Schedule summary: "daily · 17:12".</summary>
    private static string ScheduleSummaryText(Velocity.ViewModels.ScheduleEdit s)
    {
        // For example, times "17:12:00", "08:00" → "17:12 +1".
        var at = s.Times.Count == 0 ? "" : s.Times.Count == 1 ? Hm(s.Times[0]) : $"{Hm(s.Times[0])} +{s.Times.Count - 1}";
        // Only weekly schedules list days. For example, mask 17 → "weekly Mon,Fri · 17:12".
        var days = s.Frequency == "weekly" ? " " + WeekdaysFromMask(s.WeekdaysMask) : "";
        return (s.Frequency + days + " · " + at).Trim();
    }
    private static string Hm(string t) => t.Length >= 5 ? t[..5] : t;     // "17:12:00" → "17:12"

    /// <summary>Mon=0 … Sun=6 bitmask → "Mon,Fri" CSV of the set days (config wire form).</summary>
    private static string WeekdaysFromMask(int mask)
    {
        string[] names = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
        var days = new System.Collections.Generic.List<string>();
        for (var i = 0; i < 7; i++) if ((mask & (1 << i)) != 0) days.Add(names[i]);
        return string.Join(",", days);
    }

    /// <summary>
    /// Only the first character changes case, e.g. "full" → "Full".
    /// </summary>
    private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];

    /// <summary>Config MB (500, 2048, 0) → the matching ComboBox label ("500 MB", "2 GB", "No splitting").</summary>
    private static string ChunkLabel(int mb, string[] options)
    {
        if (mb == 0) return "No splitting";
        var want = mb % 1024 == 0 ? $"{mb / 1024} GB" : $"{mb} MB";
        return options.Contains(want) ? want : "No splitting";
    }

    /// <summary>Config key (normal/below/above/high) → the ComboBox label.</summary>
    private static string ThrottleLabel(string t) => t switch
    {
        "idle" => "Idle",
        "below" => "Below normal",
        "above" => "Above normal",
        "high" => "High",
        _ => "Normal (balanced)",
    };

    // ---- chrome taper: flush, square, hairline border when maximized ----
    private void OnWindowStateChanged(object sender, System.EventArgs e)
    {
        var max = WindowState == System.Windows.WindowState.Maximized;
        RootShell.Margin = max ? new System.Windows.Thickness(7) : new System.Windows.Thickness(0);
        if (WindowBorder is not null)
            WindowBorder.BorderThickness = max ? new System.Windows.Thickness(0) : new System.Windows.Thickness(1);
    }

    // ---- lightning feedback for active workers ---------------------------------
    // Each worker thread gets one bolt that TAKES COLOUR while that thread is ON.
    // Total bolts = the Resources "threads" cap (worker.max), NOT the detected hardware
    // count. Pure status signal — independent of the velocity cap.

    /// <summary>How many worker threads are allowed (the threads cap / bolt count = worker.max).</summary>
    private int ReadWorkerMax(int fallback = 3)
    {
        try
        {
            using var cn = Velocity.Services.VelocityDb.Open(Velocity.Services.VelocityPaths.WorkspaceDb, readOnly: true);
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key='worker.max';";
            var v = cmd.ExecuteScalar();
            // A missing, non-numeric or below-1 value uses the fallback; as in the agent, at most 5.
            if (v is not null && v is not System.DBNull && int.TryParse(v.ToString(), out var m) && m >= 1)
                return System.Math.Min(m, 5);
        }
        catch { /* best-effort — fall through */ }
        return fallback;
    }

    private void BuildPipelineBolts()
    {
        PipelineBolts.Children.Clear();
        _boltCells.Clear();
        _boltPaths.Clear();

        // The Max keeps at least one bolt even if the fallback is 0 or negative.
        _boltTotal = System.Math.Max(1, ReadWorkerMax());
        // All entries start false, which matches the dim bolts built below. This lets
        // SetActiveWorkers compare against real state from its first call.
        _boltOn = new bool[_boltTotal];
        if (WorkerCountText is not null)
            WorkerCountText.Text = $"0 of {_boltTotal} worker{(_boltTotal == 1 ? "" : "s")} active";

        var dimBg = (Brush)FindResource("Txt3Brush");
        var stoneLine = (Brush)FindResource("GlassLineBrush");

        for (var i = 0; i < _boltTotal; i++)
        {
            var cell = new Border
            {
                Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent, BorderBrush = stoneLine, BorderThickness = new Thickness(1),
            };
            var bolt = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M13,2 L3,14 L10,14 L9,22 L19,10 L12,10 Z"),
                Stretch = Stretch.Uniform,
                Margin = new Thickness(3),
                Fill = Brushes.Transparent, Stroke = dimBg, StrokeThickness = 1.4,
            };
            cell.Child = bolt;
            PipelineBolts.Children.Add(cell);
            _boltCells.Add(cell);
            _boltPaths.Add(bolt);
        }
    }

    /// <summary>True unless the snapshot is plainly stale. A snapshot with no timestamp is
    /// treated as fresh (legacy writers) — we only reject an explicit old "updatedUtc".</summary>
    private static bool IsFreshStatus(string? updatedUtc)
    {
        // Timestamps without an offset are read as UTC. Anything 15 seconds old or more counts as
        // stale.
        if (string.IsNullOrWhiteSpace(updatedUtc)) return true;
        if (!System.DateTime.TryParse(updatedUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var t)) return true;   // unparseable → don't penalise
        return System.DateTime.UtcNow - t < System.TimeSpan.FromSeconds(15);
    }

    /// <summary>Take colour on the first N bolts (lit = Orange, un-shaded), fade the rest.
    /// Only flips a bolt when its on/off state actually changes, so nothing flickers.</summary>
    private void SetActiveWorkers(int active)
    {
        // The count is clamped to 0.._boltTotal. For example, 8 active with 5 bolts lights 5, and
        // -1 lights none.
        active = System.Math.Max(0, System.Math.Min(active, _boltTotal));
        if (WorkerCountText is not null)
            WorkerCountText.Text = $"{active} of {_boltTotal} worker{(_boltTotal == 1 ? "" : "s")} active";
        // The count text updates even before the bolts are built. Only the per-bolt styling waits
        // for them.
        if (_boltCells.Count == 0) return;

        var orange = ((SolidColorBrush)FindResource("OrangeBrush")).Color;
        var orangeBrush = (Brush)FindResource("OrangeBrush");
        var dimBg = (Brush)FindResource("Txt3Brush");
        var stoneLine = (Brush)FindResource("GlassLineBrush");

        for (var i = 0; i < _boltTotal; i++)
        {
            var on = i < active;
            if (on == _boltOn[i]) continue;              // no change → no flicker
            _boltOn[i] = on;

            var cell = _boltCells[i];
            var bolt = _boltPaths[i];
            if (on)
            {
                // Alpha 0x1A is about 10% and 0x4D about 30% of the theme orange, giving a faint
                // fill and a stronger border.
                cell.Background = new SolidColorBrush(Color.FromArgb(0x1A, orange.R, orange.G, orange.B));
                cell.BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, orange.R, orange.G, orange.B));
                cell.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = orange, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.25,
                };
                bolt.Fill = orangeBrush;
                bolt.Stroke = null; bolt.StrokeThickness = 0;
                // With reduced effects, any running pulse is removed and the bolt holds full
                // opacity.
                if (Velocity.Services.GraphicsCapability.ReducedEffects)
                {
                    bolt.BeginAnimation(UIElement.OpacityProperty, null); bolt.Opacity = 1;
                }
                else
                {
                    // Each leg takes 0.6 s, so a full dim-and-back cycle takes 1.2 s.
                    var pulse = new DoubleAnimation(1, 0.35, new Duration(System.TimeSpan.FromSeconds(0.6)))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                    bolt.BeginAnimation(UIElement.OpacityProperty, pulse);    // lively blink while working
                }
            }
            else
            {
                bolt.BeginAnimation(UIElement.OpacityProperty, null);          // also clears completed fills so opacity sticks
                bolt.Opacity = 1;                                              // reset — the pulse leaves 0.35 behind otherwise
                cell.Effect = null;
                cell.Background = Brushes.Transparent;
                cell.BorderBrush = stoneLine;
                bolt.Fill = Brushes.Transparent;
                bolt.Stroke = dimBg; bolt.StrokeThickness = 1.4;
            }
        }
    }

    // ---- ambient motion (Graphics mode policy: full / reduced / off) ----------

    private void StartAmbientAnimations()
    {
        try
        {
            SvcStatusLed.Opacity = 1;   // steady at rest
        }
        catch { /* ambient motion is best-effort */ }
    }

    /// <summary>Forever opacity breathe between <paramref name="from"/> and
    /// <paramref name="to"/>. With reduced effects it settles at
    /// <paramref name="to"/> and never starts an animation.</summary>
    private static void Breathe(UIElement target, double from, double to, double seconds)
    {
        if (Velocity.Services.GraphicsCapability.ReducedEffects)
        {
            target.Opacity = to;
            return;
        }
        // The animation starts at `to`, which is the same value the reduced-effects path rests on.
        // Each leg takes half of `seconds`, so seconds = 4 gives 2 s down and 2 s back.
        var a = new DoubleAnimation(to, from, new Duration(System.TimeSpan.FromSeconds(seconds / 2.0)))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        target.BeginAnimation(UIElement.OpacityProperty, a);
    }
}
