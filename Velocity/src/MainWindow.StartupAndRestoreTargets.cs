using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Velocity.Dialogs;
using Velocity.Licensing;
using Velocity.Licensing.Services;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity;

public partial class MainWindow : Window
{
    private DateTime _announcementLastCheck = DateTime.MinValue;
    private readonly MarqueeQueue _marquee = new MarqueeQueue();
    private DateTime _marqueeProducersLastRun = DateTime.MinValue;
    private string _marqueeShownText = "";
    private readonly ScheduleService _scheduler = new ScheduleService(null);
    private readonly List<Border> _boltCells = new List<Border>();
    private readonly List<System.Windows.Shapes.Path> _boltPaths = new List<System.Windows.Shapes.Path>();
    private bool[] _boltOn = Array.Empty<bool>();
    private readonly HashSet<long> _spoolWatched = new HashSet<long>();
    private readonly HashSet<long> _cancelling = new HashSet<long>();
    private long _lastCompletedExecId = -1;
    private DateTime _lastUiLicenseCheckUtc = DateTime.UtcNow;
    private string _activeReportKey = "dashboard";
    private DateTime _holdReadUtc = DateTime.MinValue;
    private string _cargoSig = "";

    public MainWindow()
    {
        // Named elements such as HeaderSubtitle are null until InitializeComponent has run.
        InitializeComponent();
        // The footer reads "backup suite · vX" with X stamped from the build's own version.
        HeaderSubtitle.Text = "backup suite · v" + AppVersion();
        RefreshBrandLogo();
        _vm = new MainViewModel();
        DataContext = _vm;
        // A different selected job is reflected into the panels.
        _vm.PropertyChanged += OnVmPropertyChanged;
        Loaded += OnLoaded;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A different job is now selected -> rebuild every panel's UI from that job's record.
        if (e.PropertyName == nameof(MainViewModel.SelectedJob)) ReflectSelectedJob();
    }

    public void RefreshBrandLogo()
    {
        // Show the persisted brand logo (brand.logo setting = a file path) in place of the
        // default glyph; clear back to the default mark when it is absent or gone.
        try
        {
            var p = SettingsStore.Get(VelocityPaths.WorkspaceDb, "brand.logo", "") ?? "";
            if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit. Loading from an in-memory copy of
                // the bytes means the logo file is not held open afterwards.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(File.ReadAllBytes(p));
                bi.EndInit();
                // Freezing makes the image read-only so it can be shared without thread affinity.
                bi.Freeze();
                BrandLogoImage.Source = bi;
                BrandLogoImage.Visibility = Visibility.Visible;
                BrandLogoDefault.Visibility = Visibility.Collapsed;
                return;
            }
        }
        catch { /* fall through to the default */ }
        // Reached when the setting is empty, the file is gone, or decoding throws.
        BrandLogoImage.Source = null;
        BrandLogoImage.Visibility = Visibility.Collapsed;
        BrandLogoDefault.Visibility = Visibility.Visible;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateState.WriteStarted("ui");
        _scheduler.Note("==== Velocity UI poll started (1.5s); execution runs in the agent/service ====");
        _scheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };   // UI refreshes + notifications only - execution is the agent/service
        _scheduleTimer.Tick += OnScheduleTick;
        _scheduleTimer.Start();
        _uiTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };             // live current-step timer
        // Only running jobs are refreshed, once a second, so their current-step time keeps moving
        // between schedule ticks.
        _uiTicker.Tick += (_, __) => { foreach (var j in _vm.Jobs) if (j.IsRunning) j.RefreshStageElapsed(); };
        _uiTicker.Start();
        // UI setup errors are only logged, so the first tick, the licence gate and the update
        // check below still run.
        try
        {
            BuildPipelineBolts();
            ApplyCargoCollapsed();
            StartAmbientAnimations();
            ReflectSelectedJob();
            RefreshLicenseStatus();
            InitMarquee();
            InitAnnouncements();
        }
        catch (Exception ex)
        {
            _scheduler.Note("OnLoaded UI init error: " + ex.Message);
        }
        // Runs one tick immediately so the panels are filled without waiting the first 1.5 s.
        OnScheduleTick(this, EventArgs.Empty);
        GateLicenseOnLaunch();
        MaybePromptUpdateAsync(manual: false);   // startup check
        // The predicate lets the system check hold back while another dialog is open.
        try { SystemCheckWindow.MaybeAutoOpen(this, () => Dialogs.Visibility == Visibility.Visible); } catch { }
        try { ShowReleaseNoticesWhenFree(); } catch { }
    }

    private void ProduceLicenseMessage()
    {
        var cached = LicenseCache.Load();
        var status = LicenseRules.Evaluate(cached);

        if (status == LicenseStatus.RequiresActivation)
        {
            // All licence states share the "license" key, so publishing replaces the previous
            // licence message. Priority 100 keeps it ahead of service (80), failures (70) and
            // updates (50).
            _marquee.Publish("license", "LICENSE  ·  no active license — activate to run backups",
                MarqueeSeverity.Critical, priority: 100);
            return;
        }

        if (status == LicenseStatus.Blocked)
        {
            _marquee.Publish("license",
                "LICENSE  ·  blocked — " + LicenseGate.BlockedReason(cached, longForm: true),
                MarqueeSeverity.Critical, priority: 100);
            return;
        }

        if (status == LicenseStatus.TrialExpired)
        {
            _marquee.Publish("license", "TRIAL  ·  expired — enter a license key to continue",
                MarqueeSeverity.Critical, priority: 100);
            return;
        }

        bool trial = status == LicenseStatus.TrialValid;
        var days = LicenseRules.DaysUntilExpiry(cached);
        // A null day count means no expiry date, so no licence message is shown.
        if (days is null) { _marquee.Remove("license"); return; }   // lifetime

        string what = trial ? "TRIAL" : "LICENSE";
        if (days.Value < 0)
        {
            // Whether the licence is still in grace depends on the last time the server confirmed
            // it.
            bool inGrace = LicenseRules.WithinPostExpiryGrace(
                cached, LicenseHeartbeat.LastServerOkUtc());
            // days is negative here. Example: -3 gives "EXPIRED 3 days ago", and -1 gives the
            // singular "1 day".
            int ago = -days.Value;
            _marquee.Publish("license",
                inGrace
                    ? $"{what}  ·  EXPIRED {ago} day{(ago == 1 ? "" : "s")} ago — running on grace, renew now"
                    : $"{what}  ·  EXPIRED {ago} day{(ago == 1 ? "" : "s")} ago — renew to resume backups",
                MarqueeSeverity.Critical, priority: 100);
            return;
        }
        // From 0 to 2 days left the message is critical: 0 reads "EXPIRES TODAY", 1 reads "1 day
        // remaining", 2 reads "2 days remaining".
        if (days.Value <= 2)
        {
            _marquee.Publish("license",
                days.Value == 0
                    ? $"{what}  ·  EXPIRES TODAY"
                    : $"{what}  ·  {days.Value} day{(days.Value == 1 ? "" : "s")} remaining — renew now",
                MarqueeSeverity.Critical, priority: 100);
            return;
        }
        // >2 days - no message
        _marquee.Remove("license");
    }

    private void ProduceServiceMessage()
    {
        // A service state that is not yet known clears the message instead of guessing.
        if (_lastSvcState is null) { _marquee.Remove("service"); return; }
        switch (_lastSvcState.Value)
        {
            case VelocityServiceState.NotInstalled:
                // worth a critical banner - scheduled backups depend on the service.
                _marquee.Publish("service",
                    "BACKGROUND SERVICE  ·  not installed — scheduled backups will not run unless this window is open",
                    MarqueeSeverity.Critical, priority: 80);
                return;
            case VelocityServiceState.Stopped:
                _marquee.Publish("service",
                    "BACKGROUND SERVICE  ·  stopped — scheduled backups are not running",
                    MarqueeSeverity.Critical, priority: 80);
                return;
            case VelocityServiceState.Running:
                // A running service can still be holding backups for a licence check, and that is
                // reported just as loudly.
                if (_lastSvcHold)
                    _marquee.Publish("service",
                        "BACKGROUND SERVICE  ·  licence hold — backups are paused until the licence is confirmed; they resume automatically",
                        MarqueeSeverity.Critical, priority: 80);
                else
                    _marquee.Remove("service");
                return;
            default:
                // starting / stopping / unknown - the resulting state is not known yet
                _marquee.Remove("service");
                return;
        }
    }

    private void ProduceJobFailureMessage()
    {
        // Running jobs are left out, so a job being retried stops counting as failed.
        var failed = _vm.Jobs.Where(j => !j.IsRunning && !string.IsNullOrWhiteSpace(j.FailedStep)).ToList();
        if (failed.Count == 0) { _marquee.Remove("jobfail"); return; }
        // One failed job is shown by name; two or more are shown as a count.
        var text = failed.Count == 1
            ? "LAST RUN FAILED  ·  " + failed[0].Name
            : $"LAST RUN FAILED  ·  {failed.Count} jobs need attention";
        _marquee.Publish("jobfail", text, MarqueeSeverity.Critical, priority: 70);
    }

    /// <summary>Passive "all systems nominal" (priority 0) shown only when nothing else is on
    /// the strip.</summary>
    private void ProduceIdleMessage()
    {
        // idle only when nothing real needs the strip: any degradation OR an announcement
        bool realWork = _marquee.Snapshot().Any(m => m.Priority > 0);
        _marquee.Set(!realWork, "idle", "All systems nominal", MarqueeSeverity.Info, 0);
    }

    /// <summary>Publishes the "update available" message on the marquee.</summary>
    internal void PublishUpdateMarquee(string version)
    {
        // A blank version falls back to a generic text rather than "version  is available".
        var v = string.IsNullOrWhiteSpace(version) ? "UPDATE  ·  a newer version of Velocity is available"
                                                    : "UPDATE  ·  version " + version + " is available";
        // 50 keeps it above "All systems nominal" (priority 0) but below license/degradation (70+).
        _marquee.Publish("update", v, MarqueeSeverity.Warning, priority: 50);
    }

    /// <summary>Drops the "update available" marquee message.</summary>
    internal void ClearUpdateMarquee() => _marquee.Remove("update");

    private void RenderMarquee()
    {
        // If the strip's elements are absent, rendering is skipped.
        if (MarqueeText == null || MarqueeDot == null) return;
        var items = _marquee.Snapshot();
        if (items.Count == 0) { MarqueeText.Text = ""; return; }
        // The queue can shrink between renders, so a stale index wraps to the first message.
        // Example: index 2 with only 2 messages left shows item 0.
        if (_marqueeIndex >= items.Count) _marqueeIndex = 0;
        var shown = items[_marqueeIndex];

        // unchanged message -> keep it static (no animation). only animate on a real CHANGE.
        if (string.Equals(_marqueeShownText, shown.Text, StringComparison.Ordinal))
        {
            UpdateMarqueeNav(items);   // the count can change even when this message's text doesn't
            return;
        }
        // The shown text is recorded before animating, so the next render with the same text stays
        // still.
        _marqueeShownText = shown.Text;

        // The frozen brush is shared by the text and the dot.
        var brush = new SolidColorBrush(ColorFor(shown.Severity));
        brush.Freeze();
        MarqueeText.Text = shown.Text;
        MarqueeText.Foreground = brush;
        MarqueeDot.Fill = brush;
        UpdateMarqueeNav(items);
        AnimateMarqueeIn();
    }

    /// <summary>"1/3" and the arrows only when there is actually more than one message
    /// queued. A single message needs neither, and a counter that never changes is just
    /// noise on a strip that is supposed to be quiet.</summary>
    private void UpdateMarqueeNav(IReadOnlyList<MarqueeMessage> items)
    {
        bool several = items.Count > 1;
        var vis = several ? Visibility.Visible : Visibility.Collapsed;
        // The counter is 1-based: index 0 of 3 queued messages reads "1/3".
        if (MarqueeCounter != null) MarqueeCounter.Text = several ? $"{_marqueeIndex + 1}/{items.Count}" : "";
        if (MarqueePrev != null) MarqueePrev.Visibility = vis;
        if (MarqueeNext != null) MarqueeNext.Visibility = vis;
    }

    private void AnimateMarqueeIn()
    {
        try
        {
            // no fades over Remote Desktop
            if (SystemParameters.IsRemoteSession) { MarqueeText.Opacity = 1; return; }

            // A 260 ms ease-out fade from fully transparent.
            var anim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(260), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            MarqueeText.BeginAnimation(OpacityProperty, anim);
        }
        catch { try { MarqueeText.Opacity = 1; } catch { } }
    }

    /// <summary>
    /// Any severity not listed gets the info colour.
    /// </summary>
    private static System.Windows.Media.Color ColorFor(MarqueeSeverity s) => s switch { MarqueeSeverity.Critical => MarqueeCriticalColor, MarqueeSeverity.Warning => MarqueeWarningColor, MarqueeSeverity.Success => MarqueeSuccessColor, _ => MarqueeInfoColor };

    // A pending "updated to X" / "rolled back" note is shown once the window is usable, so it is
    // seen even when the update ran unattended. It waits while another dialog is open.
    private void ShowReleaseNoticesWhenFree()
    {
        try
        {
            int tries = 0;
            // ApplicationIdle priority lets the tick run only after pending layout and input work.
            var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, __) =>
            {
                try
                {
                    // The counter only advances while a dialog is visible, because the &&
                    // short-circuits. After 150 waits of 2 s (about 300 s), the notice is shown
                    // anyway, even over the dialog.
                    if (Dialogs.Visibility == Visibility.Visible && ++tries < 150) return; // a dialog is up - check again in 2 s
                    timer.Stop();
                    ShowReleaseNotice();
                }
                catch { timer.Stop(); }
            };
            timer.Start();
        }
        catch { }
    }

    private void ShowReleaseNotice()
    {
        try
        {
            var rb = UpdateState.TakeRollbackNotice();
            // A roll-back note takes precedence and returns early, so TakeWhatsNew is not called
            // in the same pass.
            if (rb is not null)
            {
                string how = rb.Kind == "auto"
                    ? $"Version {rb.From} did not start correctly, so Velocity went back to version {rb.To}."
                    : $"Velocity is back on version {rb.To}, as you asked.";
                string body = string.IsNullOrWhiteSpace(rb.Notes)
                    ? $"Changes that came with version {rb.From} are not in this version."
                    : $"Not in this version (these came with {rb.From}):\n" + UpdateState.Short(rb.Notes, 10);
                ShowDialog(new ConfirmDialog(
                    "Rolled back to version " + rb.To,
                    how + "\n\n" + body + "\n\nYour backups, jobs and settings are unchanged.\n\n" + AfterRollbackText(rb.From),
                    primaryText: "OK",
                    tone: rb.Kind == "auto" ? ConfirmTone.Warning : ConfirmTone.Neutral));
                _scheduler.Note($"release notice: rolled back {rb.From} -> {rb.To} ({rb.Kind})");
                return;
            }

            var wn = UpdateState.TakeWhatsNew();
            if (wn is not null)
            {
                ShowDialog(new ConfirmDialog(
                    "What's new in Velocity " + wn.Version,
                    UpdateState.Short(wn.Text, 12),
                    primaryText: "OK",
                    tone: ConfirmTone.Neutral));
                _scheduler.Note("release notice: what's new in " + wn.Version);
            }
        }
        catch (Exception ex) { try { _scheduler.Note("release notice skipped: " + ex.Message); } catch { } }
    }

    private void OnMenuRollback(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        try
        {
            string current = UpdateState.Current();
            var kept = UpdateState.Kept();
            Version cv, kv;
            // Refuses when nothing is kept, when either version fails to parse, or when the kept
            // version is not older. Example: kept 2.3 with current 2.4 goes on; kept 2.4 with
            // current 2.4 stops here.
            if (kept == null || !Version.TryParse(kept.Version, out kv)
                || !Version.TryParse(current, out cv) || kv >= cv)
            {
                Notice("Roll back", "There is no earlier version of Velocity kept on this computer to go back to.\n\n"
                    + "A copy of the current version is kept automatically the next time Velocity updates.");
                return;
            }

            // Only refuse when the earlier build cannot read the settings database as it is now.
            int schema = ReadDbSchema();
            // A kept schema of 0 means its schema is unknown, and ReadDbSchema returns 0 when the
            // database cannot be read. Either case lets the roll-back go ahead. Example: kept 7,
            // current 8 is refused; kept 7, current 7 is allowed.
            if (kept.Schema > 0 && schema > kept.Schema)
            {
                Notice("Roll back", $"Velocity cannot go back to version {kv}: this version has already upgraded Velocity's "
                    + $"settings database, which version {kv} cannot read.\n\nContact support if you need an earlier version.");
                return;
            }

            // Roll-back is refused while a backup or restore is running.
            if (UpdateService.HasActiveRun())
            {
                Notice("Roll back", "A backup or restore is running. Roll back after it has finished.");
                return;
            }

            string notes = UpdateState.InstalledNotes();
            string noted = string.IsNullOrWhiteSpace(notes)
                ? $"Changes that came with version {cv} will no longer be there."
                : $"These changes from version {cv} will no longer be there:\n" + UpdateState.Short(notes, 10);

            var dlg = new ConfirmDialog(
                $"Roll back to version {kv}?",
                $"Velocity will close, go back to version {kv} and open again. Your backups, jobs and settings are kept.\n\n"
                + noted + "\n\n" + AfterRollbackText(cv.ToString()),
                primaryText: "Roll back", secondaryText: null, cancelText: "Cancel",
                tone: ConfirmTone.Warning);
            // This runs after the dialog closes; anything but the primary button leaves the
            // version as it is.
            ShowDialog(dlg, _ =>
            {
                if (dlg.Choice != ConfirmChoice.Primary) return;
                _scheduler.Note($"rollback requested: {cv} -> {kv}");
                string why;
                // When the launch fails, its reason is shown to the user.
                if (!UpdateService.LaunchRollback(out why)) Notice("Roll back", why);
            });
        }
        catch (Exception ex) { ShowError("Roll back", ex); }
    }

    // Tells the user a rolled-back version is not reinstalled automatically, and how to get it back.
    private static string AfterRollbackText(string leftVersion)
        => $"Velocity will not reinstall version {leftVersion} by itself. Automatic updates continue as soon as a version "
           + $"newer than {leftVersion} is released. To get {leftVersion} back earlier, use Help > Check for updates.";

    private void OnMenuWhatsNew(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        try
        {
            string current = UpdateState.Current();
            string notes = UpdateState.InstalledNotes();
            Notice("What's new in Velocity " + current,
                string.IsNullOrWhiteSpace(notes)
                    ? "No release notes are available for version " + current + " on this computer.\n\n"
                      + "Notes are saved when Velocity updates; a version installed before release notes existed has none."
                    : UpdateState.Short(notes, 20));
        }
        catch (Exception ex) { ShowError("What's new", ex); }
    }

    // A short OK-only notice; a failure to show it is swallowed.
    private void Notice(string title, string message)
    {
        try { ShowDialog(new ConfirmDialog(title, message, primaryText: "OK", tone: ConfirmTone.Neutral)); }
        catch { }
    }

    /// <summary>Highest schema_migrations version in the workspace settings database; 0 when it
    /// cannot be read.</summary>
    private static int ReadDbSchema()
    {
        try
        {
            // Opened read-only, because only the migration version is read.
            using var cn = VelocityDb.Open(VelocityPaths.WorkspaceDb, readOnly: true);
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(MAX(version),0) FROM schema_migrations;";
            // COALESCE turns an empty table into 0. A missing table or an unopenable file throws,
            // and that also yields 0.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    private void BeginEditRestoreTarget(JobViewModel job)
    {
        var chooser = new RestoreTargetChooserView(job.IsDatabase);
        ShowDialog(chooser, r =>
        {
            if (r != true) return;
            switch (chooser.Choice)
            {
                // A choice not listed here does nothing.
                case "database": EditDatabaseRestoreTarget(job.Id); break;
                case "storage": PickStorageRestoreTarget(job.Id); break;
                case "local": PickLocalRestoreTargetFolder(job.Id, null); break;
            }
        });
    }

    private void EditDatabaseRestoreTarget(long jobId)
    {
        IReadOnlyDictionary<string, string>? previous = null;
        try
        {
            var dest = _vm.GetConfig(jobId).destinations.FirstOrDefault()?.config;
            // Only the job's first destination is read. It prefills the form only when its
            // targetKind is "database" in any letter case; otherwise the form opens empty.
            if (dest != null && dest.TryGetValue("targetKind", out var k)
                && string.Equals(k, "database", StringComparison.OrdinalIgnoreCase))
                previous = dest;
        }
        catch { }
        var dlg = new DatabaseTargetView(previous);
        ShowDialog(dlg, ok =>
        {
            if (ok != true || dlg.Result is null) return;
            try { _vm.SetDestination(jobId, dlg.Result, "destination"); }
            catch (Exception ex) { ShowError("Set restore target", ex); }
        });
    }

    private void PickLocalRestoreTargetFolder(long jobId, string? initialDir)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder to restore into" };
        // A given start folder is used only if it still exists.
        if (!string.IsNullOrWhiteSpace(initialDir) && Directory.Exists(initialDir)) dlg.InitialDirectory = initialDir;
        if (dlg.ShowDialog(this) != true) return;
        SaveLocalRestoreTarget(jobId, dlg.FolderName);
    }

    private void SaveLocalRestoreTarget(long jobId, string folder)
    {
        try
        {
            var ep = new EndpointSpec
            {
                Kind = "file",
                ProviderId = "files",
                Group = "Local",
                Name = "Restore target",
                Config = new Dictionary<string, string>
                {
                    ["targetKind"] = "local",
                    ["path"] = folder,
                }
            };
            _vm.SetDestination(jobId, ep, "destination");
        }
        catch (Exception ex) { ShowError("Set restore target", ex); }
    }

    // The remote storage locations are already configured endpoints, so the backup can go back to one
    // without re-entering anything.
    private void PickStorageRestoreTarget(long jobId)
    {
        long current = 0;
        try
        {
            var dest = _vm.GetConfig(jobId).destinations.FirstOrDefault()?.config;
            // long.TryParse leaves current at 0 when locationId is missing or not a number, so the
            // picker opens with no preselection.
            if (dest != null && dest.TryGetValue("locationId", out var lid)) long.TryParse(lid, out current);
        }
        catch { }

        var picker = new StorageLocationsView(true, current);
        ShowDialog(picker, r =>
        {
            if (r != true || picker.PickedEndpointId is not long id) return;
            StorageLocationRow? row;
            try { row = new StorageLocationStore().Get(id); }
            catch (Exception ex) { ShowError("Set restore target", ex); return; }
            if (row is null) { ThemedMessageBox.Show("That location could not be loaded.", "Restore", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // A local/network-DRIVE target is just a path: browse for it in the ordinary folder dialog.
            var prov = (row.ProviderId ?? "").Trim().ToLowerInvariant();
            // An empty provider id is treated as a local folder too.
            if (prov is "local" or "files" or "folder" or "")
            {
                var cfg = ParseEndpointConfig(row.ConfigJson);
                PickLocalRestoreTargetFolder(jobId,
                    Cfg(cfg, "path", Cfg(cfg, "root", "")));
                return;
            }
            // Weltalio Drive takes backup runs only (its provider refuses other writes): not a target.
            if (prov == "datomidrive") { ThemedMessageBox.Show("Weltalio Drive keeps backups only and can't be restored into. Choose a folder, an FTP server or Google Drive.", "Restore", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // A REMOTE target (FTP / Google Drive): browse the server's folders in the remote-folder
            // dialog.
            BrowseRemoteRestoreTargetFolder(jobId, row);
        });
    }

    // Browse the SERVER's folders for a restore target.
    private void BrowseRemoteRestoreTargetFolder(long jobId, StorageLocationRow row)
    {
        try
        {
            var cfg = ParseEndpointConfig(row.ConfigJson);
            var loc = DestinationFactory.BuildLocation(row.ProviderId, cfg);
            var secret = DestinationFactory.ResolveSecret(cfg);
            // An empty root starts the browser at "/".
            var win = new RemoteFolderWindow(loc!, secret, string.IsNullOrWhiteSpace(loc!.Root) ? "/" : loc.Root)
            {
                Owner = Window.GetWindow(this),
                Title = "Choose the folder to restore into",
            };
            // A cancelled dialog or an empty selection saves nothing and leaves the existing
            // target as it was.
            if (win.ShowDialog() != true || string.IsNullOrEmpty(win.SelectedPath)) return;
            SaveRemoteRestoreTarget(jobId, row, win.SelectedPath);
        }
        catch (Exception ex) { ShowError("Set restore target", ex); }
    }

    // The path comes from the folder browser. The stored spec uses the provider's own keys
    // (host/port/user/root), plus the chosen targetPath and the location it belongs to.
    private void SaveRemoteRestoreTarget(long jobId, StorageLocationRow row, string targetPath)
    {
        try
        {
            var cfg = ParseEndpointConfig(row.ConfigJson);
            // Only the credential reference is carried over; the secret itself is resolved at restore time.
            var isGoogleDriveProvider = (row.ProviderId ?? "").Trim().ToLowerInvariant() is "gdrive" or "googledrive";
            // Every provider that is not Google Drive is stored as an ftp target.
            var remoteCfg = isGoogleDriveProvider
                ? new Dictionary<string, string>
                {
                    ["targetKind"] = "gdrive",
                    ["folder"] = Cfg(cfg, "folder", ""),
                    ["account"] = Cfg(cfg, "account", ""),
                    ["scope"] = Cfg(cfg, "scope", "drive.file"),
                    ["credentialRef"] = Cfg(cfg, "credentialRef", ""),
                    ["targetPath"] = targetPath,
                    ["locationId"] = row.Id.ToString(),
                }
                : new Dictionary<string, string>
                {
                    ["targetKind"] = "ftp",
                    ["host"] = Cfg(cfg, "host", ""), ["port"] = Cfg(cfg, "port", "21"),
                    ["user"] = Cfg(cfg, "user", Cfg(cfg, "username", "")), ["root"] = Cfg(cfg, "root", Cfg(cfg, "path", "/")),
                    ["credentialRef"] = Cfg(cfg, "credentialRef", ""),
                    ["encryption"] = Cfg(cfg, "encryption", "Auto"), ["validateAnyCert"] = Cfg(cfg, "validateAnyCert", "false"),
                    ["targetPath"] = targetPath,
                    ["locationId"] = row.Id.ToString(),
                };
            var remote = new EndpointSpec
            {
                Kind = "storage", ProviderId = isGoogleDriveProvider ? "gdrive" : "ftp",
                Group = isGoogleDriveProvider ? "Cloud" : "Network", Name = "Restore target", Config = remoteCfg
            };
            _vm.SetDestination(jobId, remote, "destination");
        }
        catch (Exception ex) { ShowError("Set restore target", ex); }
    }

    // A restore target is set when a targetKind is present with somewhere to go, or when the flat
    // "engine"/path form is present.
    private static bool HasRestoreTarget(IDictionary<string, string>? destCfg)
    {
        if (destCfg is null) return false;
        if (destCfg.TryGetValue("targetKind", out var kind) && !string.IsNullOrWhiteSpace(kind))
        {
            // A database target needs no path at all - the server name is the thing it restores onto.
            if (string.Equals(kind, "database", StringComparison.OrdinalIgnoreCase))
                return destCfg.TryGetValue("host", out var host) && !string.IsNullOrWhiteSpace(host);
            // Otherwise a target folder or a path must be non-empty.
            if (destCfg.TryGetValue("targetPath", out var tp) && !string.IsNullOrWhiteSpace(tp)) return true;
            return FirstPath(destCfg) is not null;
        }
        // No targetKind: a non-empty "engine" value or any path counts as a target.
        if (destCfg.TryGetValue("engine", out var engine) && !string.IsNullOrWhiteSpace(engine)) return true;
        return FirstPath(destCfg) is not null;
    }

    private void OnMenuSystemCheck(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        SystemCheckWindow.ShowFor(this, null);
    }
}
