using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using Velocity.Dialogs;
using Velocity.Services;
using Velocity.ViewModels;

namespace Velocity;

public partial class MainWindow : Window
{
    /// <summary>
    /// Levels at or below 0 mean no compression, 1–3 map to Fastest, 4–7 to Optimal, and 8 and
    /// above to SmallestSize. For example, 5 gives Optimal and 9 gives SmallestSize.
    /// </summary>
    private static System.IO.Compression.CompressionLevel CompressionFrom(int level) => level switch
    {
        <= 0 => System.IO.Compression.CompressionLevel.NoCompression,
        <= 3 => System.IO.Compression.CompressionLevel.Fastest,
        <= 7 => System.IO.Compression.CompressionLevel.Optimal,
        _ => System.IO.Compression.CompressionLevel.SmallestSize
    };

    private static string Human(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double d = bytes; int i = 0;
        // Division stops at TB, so very large values stay in TB. For example, 1536 gives "1.5 KB"
        // and 1024 gives "1 KB", since the format drops a zero decimal.
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        return $"{d:0.#} {u[i]}";
    }

    private void OnEditSource(object sender, MouseButtonEventArgs e)
    {
        var job = _vm.SelectedJob;
        if (job == null) { InfoSelectJob(); return; }
        JobConfig cfg = _vm.GetConfig(job.Id);

        // Backup and restore each have their own source. A database backup gets the server
        // browser; restore opens a location picker that browses the chosen server.
        if (!job.IsRestore && string.Equals(cfg.source?.kind, "database", StringComparison.OrdinalIgnoreCase))
        { EditDatabaseSource(job.Id, cfg); return; }
        // Restore jobs always leave here, so the rest of this method only edits backup sources.
        if (job.IsRestore) { BeginPickRestoreSource(job.Id, job.IsDatabase); return; }

        var dlg = new Velocity.Dialogs.SourceEditorView();
        dlg.ViewModel.RestoreMode = job.IsRestore;
        dlg.ViewModel.Eyebrow = job.IsRestore ? "RESTORE SOURCE" : "BACKUP SOURCE";
        dlg.ViewModel.Title = job.IsRestore
            ? "Which backup (.zip) should this job restore?"
            : "What should this job back up?";

        var entries = ReadSourceEntries(cfg);
        if (job.IsRestore)
        {
            // Restore = pick the .zip directly (auto-resolve when a folder is set, so existing jobs
            // that point at their backup folder still work).
            var picked = ResolveRestoreArchive(entries);
            if (picked != null)
                dlg.ViewModel.Items.Add(new Velocity.ViewModels.SourceEntry { Type = "file", Path = picked });
        }
        else
        {
            foreach (var en in entries)
                dlg.ViewModel.Items.Add(new Velocity.ViewModels.SourceEntry { Type = en.Type, Path = en.Path, Excludes = en.Excludes ?? new List<string>() });
            dlg.ViewModel.RefreshExcludeSummary();
            if (cfg.source != null)
            {
                if (cfg.source.config.TryGetValue("include", out var inc)) dlg.ViewModel.Include = inc;
                if (cfg.source.config.TryGetValue("exclude", out var exc)) dlg.ViewModel.Exclude = exc;
            }
        }

        ShowDialog(dlg, result =>
        {
            if (result != true) return;
            var paths = dlg.ViewModel.Items.Select(i => new SourcePathEntry { Type = i.Type, Path = i.Path, Excludes = i.Excludes }).ToList();
            var cfgValues = new Dictionary<string, string>
            {
                ["paths"] = System.Text.Json.JsonSerializer.Serialize(paths),
                ["include"] = dlg.ViewModel.Include ?? "",
                ["exclude"] = dlg.ViewModel.Exclude ?? ""
            };
            try { _vm.MergeEndpointConfig(job.Id, "source", cfgValues); _vm.Reload(job.Id); }
            catch (Exception ex) { ShowError("Save source", ex); }
        });
    }

    private static List<SourcePathEntry> ReadSourceEntries(JobConfig cfg)
    {
        var list = new List<SourcePathEntry>();
        var dict = cfg?.source?.config;
        if (dict == null) return list;
        if (dict.TryGetValue("paths", out var p) && !string.IsNullOrWhiteSpace(p))
        {
            // Malformed paths JSON yields an empty list instead of throwing, which then lets the
            // legacy key apply.
            try { list = System.Text.Json.JsonSerializer.Deserialize<List<SourcePathEntry>>(p) ?? new List<SourcePathEntry>(); }
            catch { list = new List<SourcePathEntry>(); }
        }
        // The legacy single "path" value is used only when no paths list is present or it parsed
        // empty. It is always treated as a folder.
        if (list.Count == 0 && dict.TryGetValue("path", out var legacy) && !string.IsNullOrWhiteSpace(legacy))
            list.Add(new SourcePathEntry { Type = "folder", Path = legacy });
        return list;
    }

    private void RunRestoreJob(JobViewModel job)
    {
        var cfg = _vm.GetConfig(job.Id);
        var sourceConfig = cfg.source?.config;
        bool localRestore = sourceConfig != null && sourceConfig.TryGetValue("restoreFolder", out var rf)
                            && !string.IsNullOrWhiteSpace(rf);
        // Remote restore (FTP / Google Drive): restores from its own location, not the legacy local source.
        bool remoteRestore = sourceConfig != null && sourceConfig.TryGetValue("sourceKind", out var rk)
                            && (string.Equals(rk, "ftp", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(rk, "gdrive", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(rk, "datomidrive", StringComparison.OrdinalIgnoreCase));

        // Remote restore with an archive already browsed to.
        bool hasBrowsed = remoteRestore && sourceConfig != null
                          && sourceConfig.TryGetValue("archivePath", out var browsedArchivePath) && !string.IsNullOrWhiteSpace(browsedArchivePath);
        string? archivePath = localRestore || remoteRestore ? null : ResolveRestoreArchive(ReadSourceEntries(cfg));
        // When restoreFolder or a remote sourceKind is set, the legacy source entries are never
        // resolved. A remote job then needs a browsed archivePath, and a local-folder job needs
        // nothing more here.
        if (!localRestore && !hasBrowsed && archivePath == null)
        {
            ThemedMessageBox.Show("This restore job has no backup archive set.\nClick “Backup archive” and choose the folder (or .zip/.7z) to restore, then run again.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            // OnEditSource never reads its event args, so passing null is harmless here; the same
            // holds for OnEditRestoreTarget below.
            OnEditSource(this, null!);
            return;
        }

        // Destination must be chosen explicitly each time — restoring is destructive (overwrites),
        // so we never assume "back to the original location".
        if (!HasRestoreTarget(cfg.destinations.FirstOrDefault()?.config))
        {
            ThemedMessageBox.Show("Choose where to restore to first: click “Restore to” on the job and pick a folder, a storage location" +
                                  (job.IsDatabase ? ", or a SQL Server" : "") + " — then click Restore now.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            OnEditRestoreTarget(this, null!);
            return;
        }

        // Encrypted .7z archives need their password at restore time — prompt here, on the UI thread,
        // then store it for the runner to use.
        if (!remoteRestore && archivePath != null &&
            archivePath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) &&
            Velocity.Engine.SevenZipPacker.IsEncrypted(archivePath))
        {
            var dlg = new Velocity.Dialogs.PasswordPromptDialog(
                "Restore",
                "“" + System.IO.Path.GetFileName(archivePath) + "” is password-protected. Enter its password to restore.");
            ShowDialog(dlg, ok =>
            {
                if (ok != true) return;   // cancelled — leave the job untouched
                var pwd = dlg.Password;
                // Local encrypted archives need a non-empty password. The remote prompt further
                // down accepts blank, because the archive there was not inspected.
                if (string.IsNullOrEmpty(pwd))
                {
                    ThemedMessageBox.Show("No password entered — the encrypted backup can't be restored without it.",
                        "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                SetJobZipSecret(job.Id, pwd);
                QueueRun(job.Id);
            });
            return;
        }

        // Remote browsed archive: ask for its password too (blank = unencrypted).
        if (remoteRestore && sourceConfig != null && sourceConfig.TryGetValue("archivePath", out var ap) &&
            !string.IsNullOrWhiteSpace(ap) && ap.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
        {
            var rdlg = new Velocity.Dialogs.PasswordPromptDialog(
                "Restore",
                "If “" + System.IO.Path.GetFileName(ap.Replace('/', '\\')) + "” is password-protected, enter its password. Leave it blank if the backup has no password.");
            ShowDialog(rdlg, ok =>
            {
                if (ok != true) return;
                SetJobZipSecret(job.Id, rdlg.Password ?? "");
                QueueRun(job.Id);
            });
            return;
        }

        // Local archive: make sure no stale password lingers from a previous job/attempt.
        if (!remoteRestore && archivePath != null) SetJobZipSecret(job.Id, "");
        QueueRun(job.Id);
    }

    // Store (or clear, when password is empty) the job's zip/7z password as a blob.
    private static void SetJobZipSecret(long jobId, string password)
    {
        using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE jobs SET zip_secret_blob=$blob WHERE id=$id;";
        // An empty password is stored as NULL, not as a zero-length blob, so ReadJobZipSecret sees
        // it as unset.
        cmd.Parameters.AddWithValue("$blob", string.IsNullOrEmpty(password) ? DBNull.Value
                                                : System.Text.Encoding.UTF8.GetBytes(password));
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.ExecuteNonQuery();
    }

    // Reads the stored job password (nullable when unset) for unlocking encrypted archives.
    private static string? ReadJobZipSecret(long jobId)
    {
        try
        {
            using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb, true, true);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT zip_secret_blob FROM jobs WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", jobId);
            using var r = cmd.ExecuteReader();
            // A stored value that is whitespace only comes back as null after trimming. Any
            // database error also yields null rather than throwing.
            if (r.Read() && !r.IsDBNull(0) && r.GetValue(0) is byte[] blob && blob.Length > 0)
            {
                var s = System.Text.Encoding.UTF8.GetString(blob).Trim();
                if (s.Length > 0) return s;
            }
        }
        catch { }
        return null;
    }

    // For a restore job: use an explicit archive entry, else find the most recent .zip / .7z backup
    // in its backup folder. Returns null if none exists yet.
    private static string? ResolveRestoreArchive(List<SourcePathEntry> entries)
    {
        bool IsArchive(string p) => p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                                 || p.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);

        // An explicit archive file wins, the first existing one in list order. Folders are only
        // scanned when no file entry exists on disk.
        foreach (var e in entries)
            if (e.Type == "file" && IsArchive(e.Path) && System.IO.File.Exists(e.Path)) return e.Path;

        string? best = null; DateTime bestTime = DateTime.MinValue;
        foreach (var e in entries)
        {
            if (e.Type != "folder" || !Directory.Exists(e.Path)) continue;
            foreach (var f in Directory.EnumerateFiles(e.Path, "*.*", System.IO.SearchOption.AllDirectories))
            {
                if (!IsArchive(f)) continue;
                var t = File.GetLastWriteTime(f);
                // The comparison is strict, so on equal write times the first archive enumerated
                // is kept. The scan is recursive and covers every folder entry.
                if (t > bestTime) { bestTime = t; best = f; }
            }
        }
        return best;
    }

    private void OnEditRestoreTarget(object sender, MouseButtonEventArgs e)
    {
        var job = _vm.SelectedJob;
        if (job == null) { InfoSelectJob(); return; }
        BeginEditRestoreTarget(job);
    }

    // Restores the *latest* backup for the selected job into a folder the user picks.
    // Uses the recorded backup-set chain so incremental sets are resolved to full + only the changed files.
    private async void OnMenuRestoreLatest(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var job = _vm.SelectedJob;
        if (job == null) { InfoSelectJob(); return; }

        var recorder = new Velocity.Services.SqliteExecutionRecorder(null);
        var latest = recorder.GetLatestArchive(job.Id);
        if (latest == null || string.IsNullOrEmpty(latest.Path) || !File.Exists(latest.Path))
        {
            ThemedMessageBox.Show("No completed backup was found for this job to restore.\nRun a backup first.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A null result means the archive has no sidecar manifest, so the chain falls back to the
        // recorded set chain, or to the archive alone. A non-null result that is not Ok always
        // stops the restore here.
        var sidecarChain = Velocity.Engine.SidecarChainResolver.Resolve(latest.Path);
        if (sidecarChain != null && !sidecarChain.Ok)
        {
            ThemedMessageBox.Show(
                "This backup is part of a chain that can't be fully reconstructed:\n\n" + sidecarChain.Problem +
                "\n\nMake sure the full backup and every delta up to this point are present, each with its .manifest.json, then try again.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var chain = sidecarChain is { Ok: true }
            ? sidecarChain.ArchivePaths
            : (recorder.GetRestoreChain(latest.SetId) is { Count: > 0 } c ? c : new List<string> { latest.Path });

        // Validate every link in the chain exists before letting the user pick a destination.
        var missing = new List<string>();
        foreach (var p in chain) if (!File.Exists(p)) missing.Add(System.IO.Path.GetFileName(p));
        // The missing-file check applies only to the recorded chain. A sidecar chain that resolved
        // Ok has already been checked by the resolver.
        if (sidecarChain is not { Ok: true } && missing.Count > 0)
        {
            ThemedMessageBox.Show(
                "This backup can't be fully restored — part of its chain is missing:\n\n" + string.Join("\n", missing) +
                "\n\nRestore an earlier backup, or put the missing file(s) back and try again.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Pick the destination now — restores are explicit (and overwrite), never auto-target.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder to restore into"
        };
        if (dlg.ShowDialog(this) != true) return;
        string target = dlg.FolderName;

        // Confirmation comes after the folder is picked, so the message can name the exact target
        // and the chain length.
        string chainNote = chain.Count > 1 ? $"\n\nThis restores a {chain.Count}-part chain (full + increments) to reconstruct the latest state." : "";
        if (ThemedMessageBox.Show(
                $"Restore the backup from {latest.PointInTime} into:\n{target}{chainNote}\n\nExisting files with the same names will be overwritten.",
                "Restore", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        string originalTitle = Title;
        long jobId = job.Id;
        // The Progress object is created on the UI thread, so its callback updates Title on that
        // thread while the restore runs on the pool.
        var progress = new Progress<Velocity.Engine.EngineProgress>(p => Title = $"Velocity — restoring {p.FilesDone}/{p.FilesTotal}…");
        SetRunEnabled(false);
        _vm.SetRunning(jobId, true);
        try
        {
            var outcome = await Task.Run(() =>
                new Velocity.Engine.RestoreEngine().RestoreChain(chain, target, progress, CancellationToken.None, password: ReadJobZipSecret(jobId)));
            // The title is put back before any message box, so the restore counter does not stay
            // on screen behind it.
            Title = originalTitle;
            // A failure to record the restore is swallowed, so the user still sees the restore
            // outcome.
            try
            {
                recorder.RecordRestore(jobId, latest.SetId, latest.PointInTime,
                    target, outcome);
            }
            catch { }
            _vm.Reload(jobId);
            if (outcome.Success)
                ThemedMessageBox.Show(
                    $"Restored {outcome.FilesRestored} file(s) ({Human(outcome.BytesRestored)}) in {outcome.Elapsed.TotalSeconds:0.0}s to:\n{target}",
                    "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                ThemedMessageBox.Show("Restore did not complete:\n\n" + outcome.Message, "Restore",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Title = originalTitle;
            ShowError("Restore", ex);
        }
        finally { _vm.SetRunning(jobId, false); SetRunEnabled(true); }
    }

    // ---------- Menu ----------
    private void OnMenuSettings(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        ShowDialog(() => new Velocity.Dialogs.SystemSettingsView(), ok =>
        {
            if (ok == true) { BuildPipelineBolts(); RefreshBrandLogo(); }
        });
    }
    private void OnMenuLogs(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        ShowDialog(new Velocity.Dialogs.LogView(), null);
    }
    private void OnMenuStorageLocations(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // Plain manager (no picker).
        ShowDialog(new Velocity.Dialogs.StorageLocationsView(), null);
    }

    private void OnMenuRemoteTasks(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // This window is opened directly as a modal child of this window, not through the shared
        // dialog host.
        new Velocity.Dialogs.RemoteTasksWindow { Owner = this }.ShowDialog();
    }

    // Restore backup from server. Reuses the saved-locations dialog in picker mode and browses the
    // chosen location for an archive to restore.
    private void OnMenuRestoreFromServer(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        // Passing true opens the saved-locations dialog in picker mode.
        var picker = new Velocity.Dialogs.StorageLocationsView(true);
        ShowDialog(picker, r =>
        {
            // A dialog that is cancelled, or one that closes without a picked id, does nothing.
            if (r != true || picker.PickedEndpointId is not long epId) return;
            BeginRestoreFromLocation(epId);
        });
    }

    private void BeginRestoreFromLocation(long endpointId)
    {
        Services.StorageLocationRow? row;
        try { row = new Services.StorageLocationStore().Get(endpointId); }
        catch (Exception ex) { ShowError("Restore from server", ex); return; }
        if (row == null) { ThemedMessageBox.Show("That location could not be loaded.", "Restore", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var cfg = ParseEndpointConfig(row.ConfigJson);
        var loc = Velocity.Services.DestinationFactory.BuildLocation(row.ProviderId, cfg);
        var secret = Velocity.Services.DestinationFactory.ResolveSecret(cfg);
        // A blank location root starts browsing at "/". Only .zip and .7z files are offered for
        // picking.
        var browser = new Velocity.Dialogs.RemoteFolderWindow(loc, secret, string.IsNullOrWhiteSpace(loc.Root) ? "/" : loc.Root, ".zip,.7z")
        { Owner = Window.GetWindow(this) };
        if (browser.ShowDialog() != true || string.IsNullOrEmpty(browser.SelectedFilePath)) return;
        string archiveKey = browser.SelectedFilePath!;

        var folder = new Microsoft.Win32.OpenFolderDialog { Title = "Restore into which folder?" };
        if (folder.ShowDialog(this) != true) return;

        // Fire-and-forget is used here; RestoreFromServerAsync catches its own exceptions and
        // shows them.
        _ = RestoreFromServerAsync(row.ProviderId, cfg, archiveKey, folder.FolderName);
    }

    private async Task RestoreFromServerAsync(string providerId, Dictionary<string, string> config, string archiveKey, string target)
    {
        string originalTitle = Title;
        SetRunEnabled(false);
        Velocity.Engine.IStorageProvider? provider = null;
        try
        {
            provider = Velocity.Services.DestinationFactory.BuildProvider(providerId, config);
            var p = provider;
            Title = "Velocity — reading backup chain…";
            // The provider is copied into p so the lambdas capture a non-null local. The same
            // provider instance serves both the chain lookup and the restore, and it is disposed
            // in finally.
            var sidecarChain = await Task.Run(() => Velocity.Engine.SidecarChainResolver.Resolve(p, archiveKey));
            Title = originalTitle;
            if (sidecarChain is { Ok: false })
            {
                ThemedMessageBox.Show(
                    "This backup is part of a chain that can't be fully reconstructed:\n\n" + sidecarChain.Problem +
                    "\n\nMake sure the full backup and every delta up to this point are present on the server, each with its .manifest.json.",
                    "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An unresolved or empty sidecar chain restores just the picked archive key.
            var chain = sidecarChain is { Ok: true, ArchivePaths.Count: > 0 }
                ? sidecarChain.ArchivePaths
                : new List<string> { archiveKey };
            string chainNote = chain.Count > 1 ? $"\n\nThis is a {chain.Count}-part chain; the full state will be reconstructed (full + deltas)." : "";
            // Cancelling here still runs the finally block, so the provider is disposed and Run is
            // re-enabled.
            if (ThemedMessageBox.Show(
                    $"Restore from server:\n{archiveKey}\n\ninto:\n{target}{chainNote}\n\nExisting files with the same names will be overwritten.",
                    "Restore", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            var progress = new Progress<Velocity.Engine.EngineProgress>(pr => Title = $"Velocity — restoring {pr.FilesDone}/{pr.FilesTotal}…");
            // As in a restore run: the leaf's sidecar names the job that captured it, whose password opens it.
            var leaf = await Task.Run(() => Velocity.Engine.BackupSidecar.TryRead(p, p.ChangeExtension(chain[^1], ".manifest.json")));
            var password = leaf is { JobId: > 0 } ? ReadJobZipSecret(leaf.JobId) : null;
            var outcome = await Task.Run(() =>
                new Velocity.Engine.RestoreEngine().RestoreChain(chain, target, progress, CancellationToken.None, p, password: password));
            Title = originalTitle;
            if (outcome.Success)
                ThemedMessageBox.Show($"Restored {outcome.FilesRestored} file(s) ({Human(outcome.BytesRestored)}) in {outcome.Elapsed.TotalSeconds:0.0}s to:\n{target}",
                    "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                ThemedMessageBox.Show("Restore did not complete:\n\n" + outcome.Message, "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Title = originalTitle;
            ShowError("Restore from server", ex);
        }
        finally
        {
            try { provider?.Dispose(); } catch { }
            SetRunEnabled(true);
        }
    }

    private static Dictionary<string, string> ParseEndpointConfig(string? json)
    {
        // Blank or malformed JSON gives an empty dictionary, so callers never receive null.
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// A key that is present but holds null returns the fallback, the same as an absent key.
    /// </summary>
    private static string Cfg(IDictionary<string, string> d, string key, string fallback = "") =>
        d.TryGetValue(key, out var v) && v != null ? v : fallback;

    // ---------- restore source: pick a storage location, then the backup to restore ----------

    private void BeginPickRestoreSource(long jobId, bool isDatabase)
    {
        // This preselects the location last saved for this job's restore source.
        long preselect = ReadDestinationEndpointId(jobId, "restore_source");
        var picker = new Velocity.Dialogs.StorageLocationsView(true, preselect);
        ShowDialog(picker, r =>
        {
            if (r != true || picker.PickedEndpointId is not long epId) return;
            AfterRestoreLocationPicked(jobId, epId, isDatabase);
        });
    }

    private void AfterRestoreLocationPicked(long jobId, long endpointId, bool isDatabase)
    {
        // A failure to save the chosen location is ignored, so browsing for the archive still goes
        // ahead.
        try { _vm.SetDestinationLocation(jobId, endpointId, "restore_source"); } catch { }

        StorageLocationRow? row;
        try { row = new StorageLocationStore().Get(endpointId); }
        catch (Exception ex) { ShowError("Choose backup", ex); return; }
        if (row == null) { ThemedMessageBox.Show("That location could not be loaded.", "Restore", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var pid = (row.ProviderId ?? "").Trim().ToLowerInvariant();
        // A blank provider id counts as local. The id is trimmed and lower-cased first, so " Local
        // " also matches.
        bool isLocal = pid is "local" or "files" or "folder" or "";

        if (isLocal) { PickLocalRestoreArchive(jobId, ParseEndpointConfig(row.ConfigJson), isDatabase); return; }
        BrowseRemoteRestoreArchive(jobId, row, isDatabase);
    }
}
