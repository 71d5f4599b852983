using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Velocity.Dialogs;
using Velocity.Licensing;
using Velocity.Services;
using Velocity.ViewModels;

using DialogControl = Velocity.Dialogs.DialogControl;

namespace Velocity;

public partial class MainWindow
{
    // ── Restore-source picking: local + remote archive pickers ─────────────────────────────
    //
    // Both run on the UI thread. The picked location is written into the restore job's
    // "source" endpoint config under the keys the restore runner reads (`paths`,
    // `archivePath`, `restoreFolder`, `restoreDatabases`).

    /// <summary>
    /// Local selection mode. A file (the archive picker, which writes the archive path —
    /// one job restores one database), or a folder, which points the job at the whole
    /// backup folder so it can hold more than one database at once (Management Studio
    /// style) via the "Databases to restore" picker.
    /// </summary>
    private void PickLocalRestoreArchive(long jobId, Dictionary<string, string> cfg, bool isDatabase)
    {
        // The start folder is tried from path, then folder, then root. It is used only if it
        // exists as a directory, so a stored file path is ignored.
        var start = Cfg(cfg, "path", Cfg(cfg, "folder", Cfg(cfg, "root", "")));
        if (isDatabase)
        {
            var folderDialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose the folder holding the backups to restore",
            };
            if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
                folderDialog.InitialDirectory = start;
            if (folderDialog.ShowDialog(this) != true) return;

            var folder = folderDialog.FolderName;
            var entries = new List<SourcePathEntry>
            {
                new() { Type = "folder", Path = folder },
            };
            // archivePath and restoreDatabases are cleared so neither a single-archive pointer nor
            // the previous folder's database filter carries over to the new folder.
            var written = new Dictionary<string, string>
            {
                ["sourceKind"] = "local",
                ["paths"] = JsonSerializer.Serialize(entries),
                ["restoreFolder"] = folder,
                ["archivePath"] = "",
                ["restoreDatabases"] = "",
            };
            try
            {
                // The folder is saved before the scan. If the scan then finds nothing, the job
                // still points at this folder, as the message in PickRestoreDatabases says. A
                // failed save returns here, so no scan runs.
                _vm.MergeEndpointConfig(jobId, "source", written);
                _vm.Reload(jobId);
            }
            catch (Exception ex) { ShowError("Save restore source", ex); return; }
            PickRestoreDatabases(jobId, folder);
            return;
        }

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the backup to restore",
            Filter = "Backup archive (*.zip;*.7z)|*.zip;*.7z|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
            dlg.InitialDirectory = start;
        if (dlg.ShowDialog(this) != true) return;

        // The single-source shape: ONE entry in `paths`, sourceKind local, and `archivePath`
        // cleared so a stale remote pointer cannot outlive the switch.
        var fileEntries = new List<SourcePathEntry> { new() { Type = "file", Path = dlg.FileName } };
        var fileConfig = new Dictionary<string, string>
        {
            ["sourceKind"] = "local",
            ["paths"] = JsonSerializer.Serialize(fileEntries),
            ["archivePath"] = "",
        };
        try
        {
            _vm.MergeEndpointConfig(jobId, "source", fileConfig);
            _vm.Reload(jobId);
        }
        catch (Exception ex) { ShowError("Save restore source", ex); }
    }

    /// <summary>
    /// Opens the "Databases" picker for the backups found in <paramref name="folderKey"/>,
    /// read with the job's zip secret. OK stores the selection on the job: all rows checked
    /// → no filter (restore everything in the folder), otherwise the formatted selection;
    /// nothing checked leaves the job unchanged.
    /// <para/>
    /// <paramref name="provider"/> is for remote folders, which must be scanned through the
    /// storage provider rather than the local file system. It is disposed here, after the
    /// scan, on every path out of this method.
    /// </summary>
    private void PickRestoreDatabases(long jobId, string folderKey,
        Velocity.Engine.IStorageProvider? provider = null)
    {
        BundleInspector.FolderScan scan;
        try
        {
            scan = BundleInspector.ScanFolder(folderKey, provider, ReadJobZipSecret(jobId), true);
        }
        catch (Exception ex)
        {
            ShowError("Read backup folder", ex);
            return;
        }
        finally
        {
            // Disposal runs whether the scan succeeded or threw. The provider is not used after
            // the scan. A failing Dispose is swallowed so it cannot replace the scan's own result
            // or exception.
            try { provider?.Dispose(); } catch { /* best effort */ }
        }

        // A failed scan leaves the database filter untouched; only the folder was saved.
        if (!scan.Ok)
        {
            ThemedMessageBox.Show((scan.Problem ?? "No databases could be found in that folder.")
                + "\n\nThe folder is saved on the job; pick a different one, or run a backup into it first.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Remote folders are shown by their full key; local folders by their folder name.
        var folderName = provider is not null
            ? folderKey
            : Path.GetFileName(folderKey.TrimEnd('\\', '/'));
        // The name is empty for a root such as a drive, where no folder-name part is left after
        // trimming. The full key is used instead.
        if (string.IsNullOrWhiteSpace(folderName)) folderName = folderKey;
        var picker = new RestoreDatabasePickerView(folderName, scan);

        ShowDialog(picker, ok =>
        {
            if (ok != true) return;
            var picked = picker.SelectedDatabases;
            if (picked.Count == 0) return;

            // An empty filter means "restore everything". This is the same value a folder switch
            // writes, so "all checked" and "never filtered" are stored alike.
            var filter = picker.AllSelected ? "" : BundleInspector.FormatSelection(picked);
            try
            {
                _vm.MergeEndpointConfig(jobId, "source", new Dictionary<string, string>
                {
                    ["restoreDatabases"] = filter,
                });
                _vm.Reload(jobId);
            }
            catch (Exception ex) { ShowError("Save database selection", ex); }
        });
    }

    private void BrowseRemoteRestoreArchive(long jobId, StorageLocationRow row, bool isDatabase)
    {
        var cfg = ParseEndpointConfig(row.ConfigJson);
        var location = DestinationFactory.BuildLocation(row.ProviderId, cfg);
        var secret = DestinationFactory.ResolveSecret(cfg);
        // An empty root starts browsing at "/".
        var start = string.IsNullOrWhiteSpace(location.Root) ? "/" : location.Root;

        // In file mode the listing is limited to the same archive types as the local file filter.
        var dlg = isDatabase
            ? new RemoteFolderWindow(location, secret, start)
            : new RemoteFolderWindow(location, secret, start, ".zip,.7z");
        // Setting the owner keeps the remote browser above this window while it is open.
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() != true) return;

        // Folder mode takes the browsed folder, file mode the selected file. An empty value means
        // nothing was picked.
        var chosen = isDatabase ? dlg.SelectedPath : dlg.SelectedFilePath;
        if (string.IsNullOrEmpty(chosen)) return;

        // The single-source remote shape: the connection settings of the picked location,
        // `archivePath` for the file mode, and for the folder mode the listing's full path
        // in `restoreFolder` with `archivePath` cleared so a stale single-archive pointer
        // cannot shadow the picked folder.
        var providerId = (row.ProviderId ?? "").Trim().ToLowerInvariant();
        Dictionary<string, string> remoteCfg;
        if (providerId == "datomidrive")
        {
            remoteCfg = new Dictionary<string, string>
            {
                ["sourceKind"] = "datomidrive",
                ["repositoryRoot"] = Cfg(cfg, "repositoryRoot", ""),
                ["paths"] = "[]",
            };
        }
        else if (providerId is "gdrive" or "googledrive")
        {
            remoteCfg = new Dictionary<string, string>
            {
                ["sourceKind"] = "gdrive",
                ["folder"] = Cfg(cfg, "folder", ""),
                ["account"] = Cfg(cfg, "account", ""),
                ["scope"] = Cfg(cfg, "scope", "drive.file"),
                ["credentialRef"] = Cfg(cfg, "credentialRef", ""),
                ["paths"] = "[]",
            };
        }
        else
        {
            // FTP defaults: port 21, user falls back to "username", root to "path" and then "/",
            // encryption "Auto". An empty "paths" list drops entries left by a previous local
            // source.
            remoteCfg = new Dictionary<string, string>
            {
                ["sourceKind"] = "ftp",
                ["host"] = Cfg(cfg, "host", ""),
                ["port"] = Cfg(cfg, "port", "21"),
                ["user"] = Cfg(cfg, "user", Cfg(cfg, "username", "")),
                ["root"] = Cfg(cfg, "root", Cfg(cfg, "path", "/")),
                ["credentialRef"] = Cfg(cfg, "credentialRef", ""),
                ["encryption"] = Cfg(cfg, "encryption", "Auto"),
                ["validateAnyCert"] = Cfg(cfg, "validateAnyCert", "false"),
                ["paths"] = "[]",
            };
        }
        if (isDatabase)
        {
            remoteCfg["restoreFolder"] = chosen;
            remoteCfg["archivePath"] = "";
            // A different folder's database selection no longer applies.
            remoteCfg["restoreDatabases"] = "";
        }
        else
        {
            remoteCfg["archivePath"] = chosen;
        }
        try
        {
            _vm.MergeEndpointConfig(jobId, "source", remoteCfg);
            _vm.Reload(jobId);
        }
        catch (Exception ex) { ShowError("Save restore source", ex); return; }

        // Folder-of-databases mode: the picked remote folder was just stored as the job's
        // restore source — scan it and ask which database(s) to restore, exactly as the
        // local-folder path does.
        if (!isDatabase) return;

        // The remote folder must be scanned through the storage provider, not the local
        // file system.
        Velocity.Engine.IStorageProvider? sourceProvider = null;
        try
        {
            // The provider is built only after the source was saved, and ownership passes to
            // PickRestoreDatabases, which disposes it. If BuildProvider throws there is nothing to
            // dispose.
            sourceProvider = DestinationFactory.BuildProvider(row.ProviderId, cfg);
        }
        catch (Exception ex) { ShowError("Open storage location", ex); return; }
        PickRestoreDatabases(jobId, chosen, sourceProvider);
    }

    // ── Footer actions ─────────────────────────────────────────────────────────────────────

    private void OnSeeLog(object sender, MouseButtonEventArgs e)
    {
        // Opens the log for the job currently selected in the sidebar; falls back to the
        // app-wide log only when no job is selected at all.
        var job = _vm.SelectedJob;
        var view = job is not null ? LogView.ForJob(job.Id, job.Name) : new LogView();
        ShowDialog(view);
    }

    /// <summary>
    /// Clicking a history card drills straight into THAT execution's log. Cards without
    /// an execution id open the app-wide log.
    /// </summary>
    private void OnHistoryCardClick(object sender, MouseButtonEventArgs e)
    {
        var info = (sender as FrameworkElement)?.DataContext as ExecutionInfo;
        // This pattern also rejects a sender whose DataContext is not an ExecutionInfo, and
        // execution ids of zero or below.
        if (info is { ExecutionId: > 0 })
        {
            // Without a selected job the log is titled "Run log".
            var title = _vm.SelectedJob?.Name ?? "Run log";
            ShowDialog(new LogView(info.ExecutionId, title, info.WhenText));
            return;
        }
        ShowDialog(new LogView());
    }

    // ── Menu ↔ background service ──────────────────────────────────────────────────────────

    private void OnMenuInstallService(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // Menus are closed first so no popup stays open behind the result dialog.
        var (ok, msg) = WindowsServiceManager.Install();
        ShowServiceResult("Install background service", ok, msg);
    }

    private void OnMenuStartService(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var (ok, msg) = WindowsServiceManager.Start();
        ShowServiceResult("Start service", ok, msg);
    }

    private void OnMenuStopService(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var (ok, msg) = WindowsServiceManager.Stop();
        ShowServiceResult("Stop service", ok, msg);
    }

    private void OnMenuRestartService(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var (ok, msg) = WindowsServiceManager.Restart();
        ShowServiceResult("Restart service", ok, msg);
    }

    private void OnMenuUninstallService(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // Only removing the service asks for confirmation. Install, start, stop and restart run
        // straight away.
        var confirm = ThemedMessageBox.Show(
            "Remove the Velocity background service?\n\n"
            + "Scheduled backups will then only run while the app is open. Your backups and "
            + "database are kept.",
            "Remove background service", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;
        var (ok, msg) = WindowsServiceManager.Uninstall();
        ShowServiceResult("Remove background service", ok, msg);
    }

    private void ShowServiceResult(string title, bool ok, string msg)
    {
        // The status is read again after the action, so the dialog shows the state at that moment.
        // This may still be a pending state.
        var detail = $"{msg}\n\nService name: Velocity\n"
            + $"Service status: {WindowsServiceManager.StateText(WindowsServiceManager.GetState())}";
        ThemedMessageBox.Show(detail, title, MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    // ── Footer card reads the real licence from the offline cache/validator ───────────────

    /// <summary>
    /// Repaints the footer licence card from the offline licence cache + validator.
    /// No server call.
    /// </summary>
    private void RefreshLicenseStatus()
    {
        // It returns quietly while the footer text element is not yet available.
        if (LicensePlanText is null) return;

        var cached = Velocity.Licensing.LicenseCache.Load();
        var status = new LicenseValidator().ValidateStartup();

        var owner = "";
        try { owner = SettingsStore.Get(VelocityPaths.WorkspaceDb, "LICUserName", ""); }
        catch { /* settings read is best-effort */ }

        var tier = cached?.LicenseType ?? "";
        string line1;
        if (cached is null)
            line1 = "Not activated";
        else
        {
            // A missing tier shows "Licensed". With a tier "Pro" and an owner name the line reads
            // "Pro  ·  " followed by the name.
            line1 = string.IsNullOrWhiteSpace(tier) ? "Licensed" : tier;
            if (!string.IsNullOrWhiteSpace(owner)) line1 += "  ·  " + owner;
        }
        LicensePlanText.Text = line1;

        Color color;
        string line2;
        switch (status)
        {
            case LicenseStatus.RequiresActivation:
                color = SvcGrey;
                line2 = "No active license";
                break;
            case LicenseStatus.Blocked:
                color = SvcRed;
                line2 = "Blocked · " + LicenseGate.BlockedReason(cached, false);
                break;
            case LicenseStatus.TrialExpired:
                color = SvcRed;
                line2 = "Trial expired";
                break;
            default:
                // The default branch covers Valid, TrialValid and any other status. A trial
                // without an expiry date shows "Active"; a paid one shows "Perpetual license".
                bool isTrial = status == LicenseStatus.TrialValid;
                if (cached?.LicenseExpiry is null)
                {
                    color = SvcGreen;
                    line2 = isTrial ? "Active" : "Perpetual license";
                }
                else
                {
                    var expiry = Velocity.Licensing.Security.LicenseVerifier.AsUtc(cached.LicenseExpiry.Value);
                    // A null day count is treated as 0 and so shows "Expires today". Ranges: below
                    // 0 is red "Expired", 0 is red, 1–30 is amber, above 30 is green.
                    var days = Velocity.Licensing.Services.LicenseRules.DaysUntilExpiry(cached) ?? 0;
                    // The invariant culture keeps the month abbreviation in English whatever the
                    // user's locale is.
                    var date = expiry.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
                    if (days < 0)
                    {
                        color = SvcRed;
                        line2 = "Expired " + date;
                    }
                    else if (days == 0)
                    {
                        color = SvcRed;
                        line2 = "Expires today";
                    }
                    else if (days <= 30)
                    {
                        color = SvcAmber;
                        line2 = $"{date} · {days}d left";
                    }
                    else
                    {
                        color = SvcGreen;
                        line2 = $"{date} · {days}d left";
                    }
                }
                break;
        }

        // The frozen brush is immutable and is shared by the text and the shield outline.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        LicenseExpiryText.Text = line2;
        LicenseExpiryText.Foreground = brush;
        if (LicenseShield is not null) LicenseShield.Stroke = brush;
    }

    // ── Footer service-status LED ───────────────────────────────────────────────────────────

    private void RefreshServiceStatus()
    {
        VelocityServiceState state;
        try { state = WindowsServiceManager.GetState(); }
        catch { return; }   // transient SCM error: keep the last rendering

        // License GATE state: the service keeps RUNNING but holds work when the licence
        // is unusable. "Running · licence hold" is the amber state so the hold is never
        // mistaken for a fault. The reason lives in the settings (key
        // license.halt_reason); read it at most once per 10 s to keep the 1 s tick free
        // of needless settings reads.
        if (state == VelocityServiceState.Running
            && (DateTime.UtcNow - _holdReadUtc).TotalSeconds >= 10)
        {
            _holdCache = StoppedForLicense();
            _holdReadUtc = DateTime.UtcNow;
        }
        // A hold is only reported while the service is Running. A stale cached value cannot colour
        // any other state.
        var holding = state == VelocityServiceState.Running && _holdCache;

        // The LED is repainted only when the state or the hold flag changed. Setting _lastSvcState
        // to null elsewhere forces the next call to repaint even when nothing changed.
        if (_lastSvcState == state && _lastSvcHold == holding) return;
        _lastSvcState = state;
        _lastSvcHold = holding;

        // Order matters here: _lastSvcHold was assigned just above, and ApplyServiceVisuals reads
        // it rather than taking it as a parameter.
        ApplyServiceVisuals(state);
    }

    private void ApplyServiceVisuals(VelocityServiceState state)
    {
        Color color;
        string text;
        bool? toggle;
        bool actionEnabled;
        switch (state)
        {
            // The guarded Running case must stay above the plain Running case. Otherwise a licence
            // hold would never be painted amber. This method reads _lastSvcHold, so callers must
            // set it before calling here.
            case VelocityServiceState.Running when _lastSvcHold:
                color = SvcAmber;
                text = "Running · licence hold";
                toggle = true;
                actionEnabled = true;
                break;
            case VelocityServiceState.Running:
                color = SvcGreen;
                text = "Running";
                toggle = true;
                actionEnabled = true;
                break;
            case VelocityServiceState.StartPending:
                color = SvcAmber;
                text = "Starting…";
                toggle = true;
                actionEnabled = false;
                break;
            case VelocityServiceState.StopPending:
                color = SvcAmber;
                text = "Stopping…";
                toggle = false;
                actionEnabled = false;
                break;
            case VelocityServiceState.Stopped:
                color = SvcAmber;
                // This reads settings directly rather than the 10 s cache, which is only refreshed
                // while Running. Because of the change filter in RefreshServiceStatus, it runs
                // only when the state changes.
                text = StoppedForLicense() ? "Stopped · licence" : "Stopped";
                toggle = false;
                actionEnabled = true;
                break;
            case VelocityServiceState.NotInstalled:
                color = SvcGrey;
                text = "Not installed";
                toggle = false;
                actionEnabled = false;
                break;
            default:
                color = SvcGrey;
                text = "Unknown";
                toggle = false;
                actionEnabled = false;
                break;
        }

        var brush = new SolidColorBrush(color);
        brush.Freeze();
        if (SvcStatusLed is not null)
        {
            SvcStatusLed.Fill = brush;             // crisp edge; shadow tints via the effect
            if (SvcStatusLed.Effect is DropShadowEffect glow) glow.Color = color;
        }
        if (SvcStatusText is not null)
        {
            SvcStatusText.Text = text;
            SvcStatusText.Foreground = brush;
        }
        if (SvcToggle is not null)
        {
            // While this flag is set, the Checked/Unchecked handlers return at once. So mirroring
            // the real state into IsChecked never starts or stops the service by itself.
            _suppressSvcToggle = true;
            SvcToggle.IsEnabled = actionEnabled;
            SvcToggle.IsChecked = toggle;
            _suppressSvcToggle = false;
        }
    }

    private void OnServiceToggleChecked(object sender, RoutedEventArgs e)
    {
        if (_suppressSvcToggle) return;
        // Only starting is gated on the licence. Stopping the service is never blocked.
        if (!EnsureLicensedForWork("Starting the background service"))
        {
            // Revert the toggle to the service's real state.
            _lastSvcState = null;
            RefreshServiceStatus();
            return;
        }
        var (ok, msg) = WindowsServiceManager.Start();
        AfterToggleAction("Start service", ok, msg);
    }

    /// <summary>
    /// True when the service stopped itself for a licence reason — so an expired licence
    /// shows as "Stopped · licence", not as a crash.
    /// </summary>
    private static bool StoppedForLicense()
    {
        try
        {
            // Any non-empty halt reason counts. A failed settings read gives false, so the service
            // then shows as plain "Stopped".
            return !string.IsNullOrWhiteSpace(
                SettingsStore.Get(VelocityPaths.WorkspaceDb, "license.halt_reason", ""));
        }
        catch { return false; }
    }

    private void OnServiceToggleUnchecked(object sender, RoutedEventArgs e)
    {
        if (_suppressSvcToggle) return;
        var (ok, msg) = WindowsServiceManager.Stop();
        AfterToggleAction("Stop service", ok, msg);
    }

    /// <summary>
    /// Repaints the service state, then reports a failed action through the themed
    /// dialog. Success is visible through the LED, no prompt needed.
    /// </summary>
    private void AfterToggleAction(string title, bool ok, string msg)
    {
        // Forcing a repaint shows the real state even when the action left it unchanged, for
        // example after a failed Start.
        _lastSvcState = null;
        RefreshServiceStatus();
        if (!ok) ShowServiceResult(title, ok, msg);
    }

    // ── Menu: About ────────────────────────────────────────────────────────────────────────

    private void OnMenuAbout(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var dlg = new Velocity.Dialogs.ConfirmDialog(
            "About Velocity",
            $"Velocity — Backup Suite\nVersion {AppVersion()}\n\n"
            + "A premium backup & restore suite for managed service providers.\n\n"
            + Velocity.Dialogs.LicenseInfoDialog.CopyrightNoticePlain(),
            "Close", "calbetor.com", null, Velocity.Dialogs.ConfirmTone.Neutral);
        ShowDialog(dlg, _ =>
        {
            // The secondary button opens the vendor site; Close does nothing.
            if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Secondary)
                OpenUrl("https://calbetor.com");
        });
    }

    // ── License information / License update (menu) ───────────────────────────────────────

    /// <summary>
    /// Licensing > License information.
    /// </summary>
    private void OnMenuLicenseInfo(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var dlg = new Velocity.Dialogs.LicenseInfoDialog();
        ShowDialog(dlg, _ =>
        {
            // The dialog's "Enter a new licence key…" secondary asks us to swap to the
            // activation form — decided once the information dialog has closed.
            if (dlg.WantsUpdate) OpenLicenseActivation();
        });
    }

    /// <summary>
    /// Licensing > License update: the activation dialog. A successful activation
    /// repaints the footer.
    /// </summary>
    private void OnMenuLicenseUpdate(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        OpenLicenseActivation();
    }

    /// <summary>
    /// Opens the activation dialog. <paramref name="enforce"/> is the forced mode: a
    /// prompt the user dismissed with no usable license means Velocity has nothing
    /// legitimate to run — we EXPLAIN why before exiting. A successful activation keeps
    /// the app running; enforcement only applies when the verdict is still unusable when
    /// the dialog closes.
    /// </summary>
    private void OpenLicenseActivation(bool enforce = false)
    {
        var dlg = new LicenseActivationDialog();
        ShowDialog(dlg, ok =>
        {
            if (ok == true)
            {
                RefreshLicenseStatus();
                RestartServiceStoppedForLicense();
            }
            // In enforce mode the gate is re-evaluated even after a successful activation, because
            // the new licence may still be unusable.
            if (!enforce) return;
            var verdict = LicenseGate.Evaluate();
            if (verdict.Allowed) return;
            // closed (or failed to activate) with no usable license: explain, then exit.
            _scheduler.Note($"license gate: activation dismissed without a usable license — explaining, then exiting.");
            ExplainUnusableLicenseThenExit(verdict);
        });
    }

    /// <summary>
    /// A license activated while the service was stopped for a licence reason: once the
    /// shared gate says the app is usable, clear the service's halt reason and start it
    /// again so scheduled work resumes without a manual Service menu step.
    /// </summary>
    private void RestartServiceStoppedForLicense()
    {
        try
        {
            var db = VelocityPaths.WorkspaceDb;
            // Stopped FOR A LICENSE REASON only — a service stopped by the operator (no
            // note) is never touched.
            if (string.IsNullOrWhiteSpace(SettingsStore.Get(
                    db, "license.halt_reason", "")))
                return;
            // Never restart on an unusable license.
            if (!LicenseGate.Evaluate().Allowed)
                return;
            if (WindowsServiceManager.GetState() != VelocityServiceState.Stopped)
                return;             // leave an operator's intentional stop alone
            // The halt note is cleared before Start is called. It stays cleared even if Start
            // fails, and then the failure is shown.
            SettingsStore.Set(db, "license.halt_reason", "");
            var (ok, msg) = WindowsServiceManager.Start();
            _lastSvcState = null;
            RefreshServiceStatus();
            if (!ok) ShowServiceResult("Start service", ok, msg);
        }
        catch (Exception ex)
        {
            _scheduler.Note("restart service after activation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// True when live work (backups / restores / database push / scheduler Run) may
    /// proceed. False stops the action and explains via a clear dialog — never an
    /// internal error.
    /// </summary>
    private bool EnsureLicensedForWork(string actionTitle)
    {
        LicenseVerdict verdict;
        try { verdict = LicenseGate.Evaluate(); }
        catch { return true; }              // fail-open on the evaluator itself
        if (verdict.Allowed) return true;

        // The dialog is shown without waiting. This method has already returned false, so the
        // caller's action is abandoned, and activating here does not resume it.
        var dlg = new ConfirmDialog(verdict.Headline,
            $"{verdict.Detail}\n\n{actionTitle} is not available until a licence with "
            + "remaining days is active.",
            "Activate licence", null, "Close", Velocity.Dialogs.ConfirmTone.Warning);
        ShowDialog(dlg, _ =>
        {
            if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Primary) OpenLicenseActivation();
        });
        return false;
    }

    /// <summary>
    /// Velocity can no longer be used at all (e.g. vendor-blocked). Offer an update
    /// FIRST — the newer version is the likeliest fix — and only exit when that is
    /// declined. Bounded check so a slow network never stalls the explanation.
    /// </summary>
    private async void ExplainUnusableLicenseThenExit(LicenseVerdict v)
    {
        // It stays null when the check times out, throws, or finds no newer version.
        Services.UpdateInfo? update = null;
        try
        {
            var check = UpdateService.CheckAsync(manual: true);
            // The check is bounded at 25 s. After a timeout its result is ignored and the plain
            // dialog is shown instead.
            if (await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(25))) == check)
            {
                var result = await check;
                if (result.Outcome == Velocity.Services.UpdateOutcome.Available)
                    update = result.Info;
            }
        }
        catch { /* fall through to the plain unusable dialog */ }

        if (update is null)
        {
            ShowUnusableLicenseDialog(v);
            return;
        }

        try
        {
            Services.UpdateInfo info = update;
            var dlg = new ConfirmDialog(
                "Update Velocity to continue",
                (string.IsNullOrWhiteSpace(v.Detail)
                    ? "There is no usable licence on this computer." : v.Detail)
                + $"\n\nA newer Velocity (v{info.Version}) is available and is the most "
                + "likely fix. Velocity will close, update, and check the licence again.",
                "Update now", "Enter key", "Close", Velocity.Dialogs.ConfirmTone.Warning);
            ShowDialog(dlg, async _ =>
            {
                if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Primary)
                {
                    _scheduler.Note($"license gate: user chose Update now (v{info.Version}).");
                    try { await UpdateService.ApplyAsync(info, Services.UpdateRequestMode.Manual); }
                    catch (Exception ex) { _scheduler.Note("license gate: update failed: " + ex.Message); }
                    // After ApplyAsync returns or fails, the app shuts down either way.
                    ShutdownUnlicensed();
                }
                else if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Secondary)
                {
                    // Enforce mode brings a dismissed activation back here through
                    // ExplainUnusableLicenseThenExit. The user stays in this loop until a usable
                    // licence is active, the update runs, or they close.
                    OpenLicenseActivation(enforce: true);
                }
                // Any other choice: the update is declined and the app exits.
                else { _scheduler.Note("license gate: no usable license (" + v.Headline + "), update declined - exiting."); ShutdownUnlicensed(); }
            });
        }
        catch
        {
            // If building the update dialog fails, this falls back to the plain explanation.
            ShowUnusableLicenseDialog(v);
        }
    }

    /// <summary>The plain red explanation + exit — used when there is no update to offer.</summary>
    private void ShowUnusableLicenseDialog(LicenseVerdict v)
    {
        try
        {
            var dlg = new Velocity.Dialogs.ConfirmDialog(
                string.IsNullOrWhiteSpace(v.Headline) ? "Velocity needs a licence" : v.Headline,
                (string.IsNullOrWhiteSpace(v.Detail)
                    ? "There is no usable licence on this computer." : v.Detail)
                + "\n\nVelocity cannot run without a usable licence and will close. Enter a "
                + "licence key to continue, or contact support.",
                "Enter key", "Support", "Close", Velocity.Dialogs.ConfirmTone.Warning);
            ShowDialog(dlg, _ =>
            {
                if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Primary)
                {
                    OpenLicenseActivation(enforce: true);
                    return;
                }
                if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Secondary)
                {
                    try { OpenUrl("https://tickwise.calbetor.com/portal"); } catch { /* browser unavailable */ }
                }
                _scheduler.Note("license gate: no usable license (" + v.Headline + ") — exiting.");
                // Both Support and Close end in shutdown. Only "Enter key" keeps the app open.
                ShutdownUnlicensed();
            });
        }
        catch
        {
            ShutdownUnlicensed();
        }
    }

    private void ShutdownUnlicensed()
    {
        // If Application shutdown throws, this falls back to closing just this window. A failing
        // Close is swallowed.
        try { System.Windows.Application.Current.Shutdown(); }
        catch { try { Close(); } catch { } }
    }

    private static string LicenseStatusText(LicenseStatus s) => s switch
    {
        LicenseStatus.Valid => "Active (paid)",
        LicenseStatus.TrialValid => "Active (trial)",
        LicenseStatus.TrialExpired => "Trial expired",
        LicenseStatus.Blocked => "Blocked (" + LicenseGate.BlockedReason(Velocity.Licensing.LicenseCache.Load(), false) + ")",
        _ => "Not activated",
    };

    // ── Check for updates (menu) + silent startup check ────────────────────────────────────

    private async void OnMenuCheckUpdates(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        await MaybePromptUpdateAsync(manual: true);
    }

    /// <summary>
    /// Runs the update check; when a newer release is available it shows the release
    /// notes and offers to update NOW via <see cref="UpdateService.ApplyAsync"/>. Silent
    /// (manual=false) checks never show a dialog when there is nothing new.
    /// </summary>
    private async Task MaybePromptUpdateAsync(bool manual)
    {
        Services.UpdateCheckResult result;
        try
        {
            result = await UpdateService.CheckAsync(manual);
        }
        catch (Exception ex)
        {
            // Errors from silent startup checks are swallowed so nothing appears at launch.
            if (manual) ShowError("Check for updates", ex);
            return;
        }

        if (result.Outcome != Services.UpdateOutcome.Available)
        {
            if (result.Outcome == Services.UpdateOutcome.UpToDate) ClearUpdateMarquee();
            // Manual check only: confirm "up to date" and explain non-update outcomes.
            // Silent startup checks stay invisible when there is nothing to say.
            if (manual)
            {
                ShowDialog(new Velocity.Dialogs.ConfirmDialog(
                    "Check for updates",
                    Services.UpdateService.DescribeNonUpdate(result),
                    "OK", null, null,
                    result.Outcome == Services.UpdateOutcome.UpToDate
                    || result.Outcome == Services.UpdateOutcome.DevBuild
                        ? Velocity.Dialogs.ConfirmTone.Neutral : Velocity.Dialogs.ConfirmTone.Warning));
            }
            return;
        }
        var info = result.Info!;

        // This guard is set before the prompt is shown and reset in its callback whatever the
        // choice. While it is set, further update checks return silently.
        if (_updatePromptOpen) return;       // never stack update prompts

        // Never interrupt a running backup/restore — defer until the job has finished.
        if (Services.UpdateService.HasActiveRun())
        {
            if (manual)
            {
                ShowDialog(new Velocity.Dialogs.ConfirmDialog(
                    "Update available",
                    $"A required update (v{info.Version}) is ready, but a backup or restore is "
                    + "running.\n\nIt will install automatically once the current job finishes.",
                    "OK", null, null, Velocity.Dialogs.ConfirmTone.Neutral));
            }
            return;
        }

        _updatePromptOpen = true;
        var notes = Services.UpdateState.Short(info.Notes, 8);
        var dlg = new Velocity.Dialogs.ConfirmDialog(
            "Update available",
            $"A required update to v{info.Version} is ready.\n\n"
            + (notes.Length > 0 ? $"What's new:\n{notes}\n\n" : "")
            + "Velocity will close, update, and reopen automatically — this only takes a moment.",
            "Update now", null, "Later", Velocity.Dialogs.ConfirmTone.Neutral);
        ShowDialog(dlg, _result =>
        {
            _updatePromptOpen = false;
            if (dlg.Choice == Velocity.Dialogs.ConfirmChoice.Primary)
                _ = Services.UpdateService.ApplyAsync(info, Services.UpdateRequestMode.Manual);
            else PublishUpdateMarquee(info.Version.ToString());   // "Later": the strip keeps it in view
        });
    }
}
