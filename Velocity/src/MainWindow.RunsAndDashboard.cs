using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Velocity.Dialogs;
using Velocity.Licensing;
using Velocity.Reports;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity;

public partial class MainWindow : Window
{
    // Startup license gate.
    private async void GateLicenseOnLaunch()
    {
        try
        {
            await LicenseValidator.RevalidateAsync();
            RefreshLicenseStatus();

            // The gate is evaluated only after RevalidateAsync completes, so the verdict reflects
            // the fresh result. If revalidation throws, the gate is skipped and only the error is
            // logged.
            var verdict = LicenseGate.Evaluate();
            if (!verdict.Allowed)
            {
                _scheduler.Note("license gate: " + verdict);
                OpenLicenseActivation(enforce: true);
            }
        }
        catch (Exception ex)
        {
            _scheduler.Note("license gate error: " + ex.Message);
        }
    }

    // Scheduler tick: keeps run state, license, marquee and announcement live.
    private void OnScheduleTick(object? sender, EventArgs e)
    {
        PollRunState();
        MaybeUiLicenseRecheck();
        RefreshMarqueeProducers(force: false);
        RefreshAnnouncement(force: false);
    }

    
    // UI-driven recurring license check + update check (~hourly).
    private async void MaybeUiLicenseRecheck()
    {
        // The timestamp is set before the first await, so ticks that arrive while the check is
        // still pending return here instead of starting another one. A failed check also waits a
        // full hour before it is retried.
        if ((DateTime.UtcNow - _lastUiLicenseCheckUtc).TotalHours < 1) return;
        _lastUiLicenseCheckUtc = DateTime.UtcNow;

        // A failed/unreachable check must never throw out of the timer tick —
        // the update prompt below still runs even if the license ping failed.
        try
        {
            await LicenseValidator.RevalidateAsync();
            RefreshLicenseStatus();
        }
        catch
        {
            /* best-effort */
        }

        // This runs in its own try so that a failed licence ping still lets the update prompt run,
        // and neither failure escapes this async void method into the timer.
        try { await MaybePromptUpdateAsync(manual: false); } catch { }
    }

    // Live run state from RunSpool/RunStatusStore. "Queued…" before the first
    // status is written.
    private void PollRunState()
    {
        try
        {
            // --- Read the shared spool DB first; tolerate a transient failure -
            // If the read throws, keep the last-known state rather than clearing
            // every job's "running" flag.
            HashSet<long> running;
            Dictionary<long, (int Attempt, int MaxAttempts)> retrying;
            // The service status refreshes even on ticks where the spool read below fails and
            // returns early.
            RefreshServiceStatus();
            try
            {
                running = RunSpool.RunningJobIds(VelocityPaths.WorkspaceDb);
                retrying = RunSpool.RetryingJobs(VelocityPaths.WorkspaceDb);
            }
            catch
            {
                // Returning here also skips completion detection, the worker refresh and the Stop
                // button sync for this tick.
                return;   // keep current UI state; next tick will recover
            }

            // --- Apply the run state to every running job ---------------------
            foreach (long id in running)
            {
                var jvm = _vm.Jobs.FirstOrDefault(x => x.Id == id);
                if (jvm != null)
                {
                    jvm.IsRunning = true;
                    var st = RunStatusStore.Read(id);
                    // A pending Stop request overrides whatever step title the worker last wrote.
                    jvm.StepTitle = _cancelling.Contains(id) ? "Cancelling…" : (st?.StepTitle ?? "Queued…");
                    jvm.Progress = st?.Pct ?? 0;
                    jvm.TickStage(_cancelling.Contains(id) ? "" : (st?.Stage ?? ""));
                }
                // The id is watched even when no matching row is loaded, so the finish is still
                // detected and still triggers a reload.
                _spoolWatched.Add(id);   // observing this run — used for detection
            }

            // Retrying — keep the row flagged busy so Run stays disabled.
            foreach (var kv in retrying)
            {
                // A job reported as both running and retrying keeps its live progress from the
                // loop above.
                if (running.Contains(kv.Key)) continue;
                var jvm = _vm.Jobs.FirstOrDefault(x => x.Id == kv.Key);
                if (jvm != null)
                {
                    jvm.IsRunning = true;
                    jvm.StepTitle = $"Retrying ({kv.Value.Attempt}/{kv.Value.MaxAttempts})…";
                    jvm.Progress = 0;
                    jvm.ClearStage();
                }
                _spoolWatched.Add(kv.Key);
            }

            // --- Edge-detect completion with PERSISTENT state -------------------
            // _spoolWatched (not _vm.Jobs) is the source of truth: a watched job
            // that is neither running nor retrying any more has finished.
            var finished = _spoolWatched.Where(id => !running.Contains(id) && !retrying.ContainsKey(id)).ToList();
            foreach (long id in finished)
            {
                _spoolWatched.Remove(id);
                _cancelling.Remove(id);     // a Stop request has now resolved
                var jvm = _vm.Jobs.FirstOrDefault(x => x.Id == id);
                if (jvm != null)
                {
                    jvm.IsRunning = false;
                    jvm.StepTitle = "";
                    jvm.Progress = 0;
                    jvm.ClearStage();
                }
            }

            // Reload the selected job's data once a run has finished, so its
            // status / result / history reflect the committed outcome.
            bool reloaded = false;
            if (finished.Count > 0)
            {
                // The reloaded flag stops the execution-id check below from reloading the same
                // finish a second time.
                try { _vm.Reload(_vm.SelectedJob?.Id); reloaded = true; } catch { /* next tick retries */ }
            }

            // --- Completed-execution check -------------------------------------
            // A newer completed execution ID than last seen means the selected
            // job's totals may have changed.
            try
            {
                long latest = RunSpool.LatestCompletedExecutionId(VelocityPaths.WorkspaceDb);
                if (latest >= 0)
                {
                    // A negative value means no baseline has been taken yet, and a negative latest
                    // means no completed execution exists. The first id seen this session is only
                    // recorded and triggers no reload.
                    if (_lastCompletedExecId < 0)
                    {
                        // First observation this session — adopt as baseline.
                        _lastCompletedExecId = latest;
                    }
                    else if (latest > _lastCompletedExecId)
                    {
                        _lastCompletedExecId = latest;
                        // Only reload when the finish wasn't already handled above.
                        if (!reloaded) { try { _vm.Reload(_vm.SelectedJob?.Id); } catch { } }
                    }
                }
            }
            catch { /* best-effort */ }

            // --- Worker-state cargo ---------------------------------------
            // Show only states with a fresh heartbeat.
            try
            {
                var fresh = RunStatusStore.ReadAllActive().Where(s => IsFreshStatus(s.UpdatedUtc)).ToList();
                _vm.UpdateWorkers(fresh);
                SetActiveWorkers(fresh.Count);
            }
            catch { /* cargo glow is best-effort */ }

            RefreshCargo();
            ReflectStopButton();

            // Live-refresh the component matrix while it's open.
            if (ComponentMatrixPopup.Visibility == Visibility.Visible)
                RenderComponentMatrix();
        }
        catch (Exception ex)
        {
            // Surface failures in the Diagnostics log instead of swallowing them.
            try { _scheduler.Note("poll error: " + ex.Message); } catch { }
        }
    }

    // Sync the Stop button with the selected job's running flag.
    private void ReflectStopButton()
    {
        try
        {
            var job = _vm.SelectedJob;
            bool running = job != null && job.IsRunning;
            bool cancelling = job != null && _cancelling.Contains(job.Id);
            if (StopBtn != null)
            {
                StopBtn.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
                // The button stays visible but disabled while a cancel is pending, which prevents
                // duplicate requests.
                StopBtn.IsEnabled  = running && !cancelling;
            }
            if (StopBtnText != null)
                StopBtnText.Text = cancelling ? "Cancelling…" : "Stop";
        }
        catch { }
    }

    // Stop — ask for a clean shutdown of the selected job's run.
    private void OnStopRun(object sender, RoutedEventArgs e)
    {
        var job = _vm.SelectedJob;
        if (job == null || !job.IsRunning) return;

        var dlg = new ConfirmDialog(
            "Stop run",
            $"Stop the current run of “{job.Name}”?\n\nThe run will be cancelled and will not be retried.",
            primaryText: "Stop run",
            secondaryText: null,
            cancelText: "Keep running",
            tone: ConfirmTone.Warning);

        ShowDialog(dlg, _ =>
        {
            if (dlg.Choice != ConfirmChoice.Primary) return;
            try
            {
                // The job is marked cancelling only after RequestCancel succeeds, so a throw
                // leaves the row and button unchanged. The job used here is the one captured when
                // Stop was clicked, even if the selection changes while the dialog is open.
                RunSpool.RequestCancel(VelocityPaths.WorkspaceDb, job.Id);
                _cancelling.Add(job.Id);
                job.StepTitle = "Cancelling…";
                ReflectStopButton();
            }
            catch (Exception ex) { ShowError("Stop run", ex); }
        });
    }

    private void QueueRun(long jobId)
    {
        if (!EnsureLicensedForWork("Running a backup or restore")) return;
        VelocityServiceState state;
        // If the service state cannot be read, the run is queued without prompting.
        try { state = WindowsServiceManager.GetState(); } catch { EnqueueNow(jobId); return; }

        // StartPending counts as running because the service is already on its way up.
        if (state == VelocityServiceState.Running || state == VelocityServiceState.StartPending)
        {
            EnqueueNow(jobId);
            return;
        }

        bool notInstalled = state == VelocityServiceState.NotInstalled;
        var dlg = new ConfirmDialog(
            "Background service is off",
            (notInstalled
                ? "The background service (Velocity Enterprise Backup Suite) isn't installed."
                : "The background service (Velocity Enterprise Backup Suite) isn't running.")
            + "\n\nWith it off, this run proceeds only while Velocity stays open, and scheduled or unattended backups won't fire.",
            primaryText: notInstalled ? "Install & run" : "Start & run",
            secondaryText: "Run anyway",
            cancelText: "Cancel",
            tone: ConfirmTone.Warning);

        ShowDialog(dlg, _ =>
        {
            switch (dlg.Choice)
            {
                case ConfirmChoice.Primary:
                    var (ok, svcMsg) = notInstalled ? WindowsServiceManager.Install()
                                                     : WindowsServiceManager.Start();
                    // The cached service state is cleared before refreshing, because Install or
                    // Start has just changed it.
                    _lastSvcState = null;
                    RefreshServiceStatus();
                    // On failure nothing is queued. The Cancel choice has no case, so it does
                    // nothing at all.
                    if (ok) EnqueueNow(jobId);
                    else ShowServiceResult(notInstalled ? "Install background service" : "Start service", ok, svcMsg);
                    break;
                case ConfirmChoice.Secondary:
                    // Without the service, this process drives the run while Velocity stays open.
                    (Application.Current as App)?.EnsureAgent();
                    EnqueueNow(jobId);
                    break;
            }
        });
    }

    private void EnqueueNow(long jobId)
    {
        // Direct RunSpool enqueue with high priority and producer "manual".
        try
        {
            RunSpool.Enqueue(VelocityPaths.WorkspaceDb, jobId, "high", "manual");
            var jvm = _vm.Jobs.FirstOrDefault(x => x.Id == jobId);
            // The row is marked busy immediately so Run is disabled before the next poll. Watching
            // the id also means a run that finishes before any poll sees it running is still reset
            // by the finished check.
            if (jvm != null) jvm.IsRunning = true;
            _spoolWatched.Add(jobId);   // arm completion detection immediately
        }
        catch (Exception ex) { ShowError("Queue run", ex); }
    }

    // Titlebar.
    private void OnMinimize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeRestore(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // Modal host. onClosed fires once when the dialog host closes.
    private void ShowDialog(DialogControl dialog, Action<bool?>? onClosed = null)
    {
        EventHandler<bool?>? handler = null;
        // The handler removes itself before invoking the callback, so it fires once per dialog and
        // never accumulates on Dialogs.Closed. It is declared first so the lambda can refer to
        // itself.
        handler = (_, result) =>
        {
            Dialogs.Closed -= handler;
            onClosed?.Invoke(result);
        };
        Dialogs.Closed += handler;
        Dialogs.Show(dialog);
    }

    // Factory variant — the host is handed a factory instead of a built dialog.
    private void ShowDialog(Func<DialogControl> factory, Action<bool?>? onClosed = null)
    {
        EventHandler<bool?>? handler = null;
        handler = (_, result) =>
        {
            Dialogs.Closed -= handler;
            onClosed?.Invoke(result);
        };
        Dialogs.Closed += handler;
        Dialogs.Show(factory);
    }

    // Top-menu dropdowns.
    private void CloseMenus()
    {
        JobMenu.IsOpen = false;
        ToolsMenu.IsOpen = false;
        UtilityMenu.IsOpen = false;
        HelpMenu.IsOpen = false;
    }

    private void OnJobMenu(object sender, RoutedEventArgs e) { JobMenu.IsOpen = true; }
    private void OnUtilityMenu(object sender, RoutedEventArgs e) { UtilityMenu.IsOpen = true; }
    private void OnToolsMenu(object sender, RoutedEventArgs e) { ToolsMenu.IsOpen = true; }
    private void OnHelpMenu(object sender, RoutedEventArgs e) { HelpMenu.IsOpen = true; }

    // Reports page
    private (DateTime fromUtc, DateTime toUtc) RangeUtc()
    {
        var fromUtc = DateTime.SpecifyKind(_fromDate.Date, DateTimeKind.Local).ToUniversalTime();
        // The range is half-open: it starts at local midnight of the from-day and ends at local
        // midnight after the to-day. A from-day equal to the to-day therefore spans 24 local
        // hours.
        var toUtc = DateTime.SpecifyKind(_toDate.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime(); // inclusive day
        return (fromUtc, toUtc);
    }

    private void OnMenuReports(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        try
        {
            if (_fromDate == default || _toDate == default)
            {
                _toDate = DateTime.Today;
                // The default range is 30 days back to today, inclusive, which gives a 31-day span
                // once RangeUtc adds the extra day.
                _fromDate = _toDate.AddDays(-30);
            }
            // The flag stops OnRangeChanged from running ApplyRange while the pickers are set in
            // code.
            _suppressRange = true;
            ReportFrom.SelectedDate = _fromDate;
            ReportTo.SelectedDate = _toDate;
            _suppressRange = false;

            _activeReportKey = "dashboard";
            _currentReport = null;
            ReportPanel.Visibility = Visibility.Collapsed;
            ReportSearchBox.Visibility = Visibility.Collapsed;
            ReportsHeaderTitle.Text = "Mission Overview";
            HighlightNav("dashboard");
            LoadDashboard();

            ReportsOverlay.Visibility = Visibility.Visible;
            ReportsOverlay.Focus();
        }
        catch (Exception ex) { ShowError("Reports", ex); }
    }

    private void LoadDashboard()
    {
        var (fromUtc, toUtc) = RangeUtc();
        var span = toUtc - fromUtc;                    // e.g. 30 days
        var store = new ReportsStore(null);
        var k = store.GetDashboard(fromUtc, toUtc);
        // The comparison window has the same length as the current one and ends exactly where it
        // starts, so the two never overlap. For a 31-day span it covers the 31 days before
        // fromUtc.
        var prev = store.GetDashboard(fromUtc - span, fromUtc);   // previous period

        _reportsKpis = k;
        ReportsRangeText.Text = "Real-time intelligence about your backup environment";

        KpiSuccessRate.Text = $"{k.SuccessRatePct:0.0}%";
        // The success-rate delta is a difference in percentage points, not a relative change. For
        // example, 92.0% against 90.5% shows "▲ 1.5 pts".
        KpiSuccessRateSub.Text = DeltaPct(k.SuccessRatePct, prev.SuccessRatePct);
        ColorDelta(KpiSuccessRateSub);

        KpiFailedJobs.Text = k.FailedJobs.ToString("N0");
        KpiFailedJobsSub.Text = DeltaCount(k.FailedJobs, prev.FailedJobs);
        ColorDelta(KpiFailedJobsSub, riseIsGood: false);

        KpiRestores.Text = k.Restores.ToString("N0");
        KpiRestoresSub.Text = DeltaCount(k.Restores, prev.Restores);
        ColorDelta(KpiRestoresSub);

        KpiProtected.Text = FormatBytes(k.ProtectedBytes);
        KpiProtectedSub.Text = $"{k.BackupSuccess:N0} successful sets";

        KpiEndpoints.Text = k.TotalEndpoints.ToString("N0");
        // The online count is derived as total minus offline.
        KpiEndpointsSub.Text = $"{(k.TotalEndpoints - k.OfflineEndpoints):N0} online";

        KpiOffline.Text = k.OfflineEndpoints.ToString("N0");
        KpiOfflineSub.Text = $"of {k.TotalEndpoints:N0} total";

        KpiAlerts.Text = k.CriticalAlerts.ToString("N0");
        KpiAlertsSub.Text = $"{k.NewAlerts} new unread";

        KpiStorage.Text = FormatBytes(k.StorageUsedBytes);
        // The pattern requires a non-null, positive capacity. Zero or missing capacity shows the
        // fallback text instead of a percentage.
        KpiStorageSub.Text = k.StorageCapacityBytes is long cap && cap > 0
            ? $"{k.StorageUsedPct:0.#}% of {FormatBytes(cap)}" : "capacity not set";

        BuildTrend(store.GetDailyTrend(fromUtc, toUtc));
        BuildAlerts(store.RecentAlerts(8));

        var sp = store.GetSparklines(fromUtc, toUtc);
        BuildSpark(SparkSuccess, sp.Success, Color.FromRgb(52, 211, 153));
        BuildSpark(SparkFailed, sp.Failed, Color.FromRgb(248, 113, 113));
        BuildSpark(SparkRestores, sp.Restores, Color.FromRgb(167, 139, 250));
        BuildSpark(SparkProtected, sp.Protected, Color.FromRgb(96, 165, 250));
        // Endpoint and offline cards have no series and always draw the flat line.
        BuildSpark(SparkEndpoints, null, Color.FromRgb(96, 165, 250));
        BuildSpark(SparkOffline, null, Color.FromRgb(251, 191, 36));
        BuildSpark(SparkAlerts, sp.Alerts, Color.FromRgb(248, 113, 113));
        BuildSpark(SparkStorage, sp.Storage, Color.FromRgb(52, 211, 153));
    }

    private static void ColorDelta(TextBlock tb, bool riseIsGood = true)
    {
        var t = tb.Text;
        // The colour depends on the arrow prefix that DeltaPct and DeltaCount produce: green for the
        // good direction (a rise, or a fall where fewer is better). Any other text gets the dim brush.
        if (t.StartsWith(riseIsGood ? "▲" : "▼")) tb.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
        else if (t.StartsWith(riseIsGood ? "▼" : "▲")) tb.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        else tb.Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
    }

    // Inline trend sparkline. The Polyline is placed as the Viewbox child,
    // which scales it to the host's box. With no data (or a single point)
    // a flat line is drawn.
    private void BuildSpark(Viewbox host, double[]? series, Color color)
    {
        // Fewer than two points are replaced by two zeros. This gives a flat line and keeps the
        // division by (Length - 1) below from hitting zero.
        if (series == null || series.Length < 2) series = new double[2];
        double min = series[0], max = series[0];
        foreach (var v in series) { if (v < min) min = v; if (v > max) max = v; }
        var range = max - min;
        // A constant series gets a range of 1, so every point lands at y = 26.
        if (range < 1e-9) range = 1;
        var pts = new PointCollection();
        for (int i = 0; i < series.Length; i++)
        {
            double x = 100.0 * i / (series.Length - 1);        // Viewbox scales
            // The y value runs from 26 at the minimum to 2 at the maximum. For example, series [0,
            // 5, 10] gives points (0,26), (50,14) and (100,2).
            double y = 26 - 24 * (series[i] - min) / range;    // 2px headroom
            pts.Add(new Point(x, y));
        }
        host.Child = new Polyline
        {
            Points = pts,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
    }

    private void LoadReport(string key)
    {
        var (fromUtc, toUtc) = RangeUtc();
        var store = new ReportsStore(null);
        var r = store.GetReport(key, fromUtc, toUtc);
        _currentReport = r;
        ReportsHeaderTitle.Text = r.Title;
        ReportsRangeText.Text = $"{r.Subtitle} · {_fromDate:dd MMM yyyy} – {_toDate:dd MMM yyyy}";
        _suppressSearch = true;
        // Search is suppressed while the text is cleared, so the report renders once below instead
        // of twice.
        ReportSearch.Text = "";
        _suppressSearch = false;
        ReportSearchBox.Visibility = Visibility.Visible;
        RenderCurrentReport();
        ReportPanel.Visibility = Visibility.Visible;
    }

    private void OnReportSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSearch) return;
        RenderCurrentReport();
    }

    // Renders the loaded report, optionally filtered by the search box. Filtering
    // copies matching rows into a view table and carries rowKeys along so
    // drilldown keeps working on filtered rows.
    private void RenderCurrentReport()
    {
        var r = _currentReport;
        // With no report loaded, both the table and the insights band are cleared.
        if (r == null) { ReportTableHost.Children.Clear(); RenderInsights(null); return; }
        RenderInsights(r.Insights);
        var q = (ReportSearch?.Text ?? "").Trim();
        if (q.Length == 0) { RenderReportTable(r); return; }

        var filtered = new TableReport
        {
            Title = r.Title, Subtitle = r.Subtitle,
            Headers = r.Headers, Insights = r.Insights
        };
        // Row keys are carried only when they line up one-to-one with the rows. Otherwise the
        // filtered table gets no keys, rather than keys that point at the wrong rows.
        bool hasKeys = r.RowKeys != null && r.RowKeys.Count == r.Rows.Count;
        for (int i = 0; i < r.Rows.Count; i++)
        {
            var row = r.Rows[i];
            bool hit = false;
            foreach (var c in row)
                if (c != null && c.ToString()!.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                { hit = true; break; }
            if (hit)
            {
                filtered.Rows.Add(row);
                if (hasKeys) filtered.RowKeys.Add(r.RowKeys![i]);
            }
        }
        RenderReportTable(filtered);
    }

    // Render (or clear) the Key Insights band. Display-only text lines; the
    // card collapses fully when a report has no insights.
    private void RenderInsights(List<string>? insights)
    {
        ReportInsights.Children.Clear();
        if (insights == null || insights.Count == 0)
        {
            ReportInsightsCard.Visibility = Visibility.Collapsed;
            return;
        }

        var mono = (FontFamily)FindResource("FontMono");
        var text = (Brush)FindResource("TxtBrush");
        bool first = true;
        foreach (var line in insights)
        {
            ReportInsights.Children.Add(new TextBlock
            {
                Text = (first ? "" : "•  ") + line,
                FontFamily = mono,
                FontSize = 11,
                Foreground = text,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = first ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, first ? 0 : 3, 0, 0)
            });
            first = false;
        }
        ReportInsightsCard.Visibility = Visibility.Visible;
    }

    private void OnRangeApply(object sender, RoutedEventArgs e) { ApplyRange(); }
    private void OnRangeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRange) return;
        ApplyRange();
    }

    private void ApplyRange()
    {
        // Each date falls back first to the stored value, then to the 30-day default.
        var f = ReportFrom.SelectedDate?.Date ?? _fromDate;
        var t = ReportTo.SelectedDate?.Date ?? _toDate;
        if (f == default) f = DateTime.Today.AddDays(-30);
        if (t == default) t = DateTime.Today;
        // Reversed picks are swapped rather than rejected.
        if (t < f) (f, t) = (t, f);                   // sanity swap
        _fromDate = f;
        _toDate = t;
        _suppressRange = true;
        ReportFrom.SelectedDate = _fromDate;
        ReportTo.SelectedDate = _toDate;
        _suppressRange = false;

        try
        {
            if (_activeReportKey == "dashboard") LoadDashboard();
            else LoadReport(_activeReportKey);
        }
        catch (Exception ex) { ShowError("Apply range", ex); }
    }

    private static string DeltaPct(double cur, double prev)
    {
        var d = cur - prev;
        // A difference below 0.05 would print as 0.0, so it reads as no change. For example, 0.04
        // gives "no change" and 0.05 gives "▲ 0.1 pts" or "▼ 0.1 pts".
        if (Math.Abs(d) < 0.05) return "no change vs prev period";
        return $"{(d > 0 ? "▲" : "▼")} {Math.Abs(d):0.0} pts vs prev period";
    }

    private static string DeltaCount(int cur, int prev)
    {
        var d = cur - prev;
        if (d == 0) return "no change vs prev period";
        return $"{(d > 0 ? "▲" : "▼")} {Math.Abs(d)} vs prev period";
    }

    private void BuildTrend(List<TrendDay> days)
    {
        TrendBars.Children.Clear();
        if (days == null || days.Count == 0) return;

        // Peak starts at 1, so a range with no runs still divides safely and draws only the
        // neutral stubs. Bar heights scale by Total, not by Success plus Failed.
        int peak = 1;
        foreach (var d in days) if (d.Total > peak) peak = d.Total;

        TrendYMax.Text = peak.ToString();
        TrendYMid.Text = (peak / 2.0).ToString("0.#");
        TrendXFirst.Text = FmtDay(days[0].Date);
        // The middle label uses index Count / 2, so 31 days picks the 16th day.
        TrendXMid.Text = FmtDay(days[days.Count / 2].Date);
        TrendXLast.Text = FmtDay(days[days.Count - 1].Date);

        const double maxH = 170;
        var succBrush = new SolidColorBrush(Color.FromRgb(52, 211, 153));
        var failBrush = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        var neutralBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));

        // Two-segment bar: Failed (red) on top over Success (mint) below;
        // per column the first child added is the top segment.
        foreach (var d in days)
        {
            // For example, with a peak of 10 and a day with 6 successes and 2 failures, the
            // segments are 102 and 34 px tall.
            double succH = maxH * d.Success / peak;
            double failH = maxH * d.Failed / peak;

            var col = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 13,
                Margin = new Thickness(2.5, 0, 2.5, 0),
                ToolTip = $"{d.Date}\nSuccess {d.Success}  ·  Failed {d.Failed}"
            };
            if (failH > 0)
                col.Children.Add(new Border { Height = failH, Background = failBrush, CornerRadius = new CornerRadius(2, 2, 0, 0) });
            if (succH > 0)
                col.Children.Add(new Border { Height = succH, Background = succBrush, CornerRadius = failH > 0 ? new CornerRadius(0) : new CornerRadius(2, 2, 0, 0) });
            if (failH <= 0 && succH <= 0)
                col.Children.Add(new Border { Height = 2, Background = neutralBrush, CornerRadius = new CornerRadius(1) });

            TrendBars.Children.Add(col);
        }
    }

    private static string FmtDay(string ymd)
    {
        // A value that does not parse is shown as the raw string.
        return DateTime.TryParseExact(ymd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("MMM dd") : ymd;
    }
}
