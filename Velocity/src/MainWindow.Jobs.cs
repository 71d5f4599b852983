using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Velocity.Dialogs;
using Velocity.Engine;
using Velocity.Services;

namespace Velocity;

public partial class MainWindow
{
    // ---------- Jobs (Job Creation Wizard + source picker) ----------
    private void OnCreateJob(object sender, RoutedEventArgs e) => StartNewJob();
    /// <summary>
    /// Menus are closed first so the open menu does not remain over the dialog.
    /// </summary>
    private void OnMenuNewJob(object sender, RoutedEventArgs e) { CloseMenus(); StartNewJob(); }

    /// <summary>Sidebar "Create Job" opens the Job Creation Wizard: a chooser for the direction
    /// and data kind, then the matching source step. Restore picks the storage location the
    /// backup is restored from.</summary>
    private void StartNewJob()
    {
        var chooser = new NewJobView();
        ShowDialog(chooser, r =>
        {
            if (r != true) return;
            var dir  = chooser.Direction;
            var kind = chooser.Kind;

            if (dir == Velocity.Models.JobDirection.Backup)
            {
                if (kind == Velocity.Models.DataKind.Database)
                {
                    // Database backup: browse existing databases (source only).
                    var spv = new SourcePickerView();
                    spv.LockMode(true);
                    // The next step is queued on the dispatcher rather than opened inside the
                    // chooser's callback, so it opens only after the chooser's close has finished.
                    Dispatcher.BeginInvoke(new Action(() => ShowDialog(spv, ok =>
                    {
                        if (ok == true) CreateJobFrom(dir, kind, FromSource(spv.ViewModel));
                    })));
                }
                else
                {
                    // File & folder backup: pick the file(s)/folder(s).
                    var dlg = new SourceEditorView();
                    // The editor is configured before it is shown, so it opens in backup mode with
                    // these texts.
                    dlg.ViewModel.RestoreMode = false;
                    dlg.ViewModel.Eyebrow = "BACKUP SOURCE";
                    dlg.ViewModel.Title   = "What should this job back up?";
                    Dispatcher.BeginInvoke(new Action(() => ShowDialog(dlg, ok =>
                    {
                        if (ok == true) CreateJobFrom(dir, kind, FileSourceSpecFrom(dlg));
                    })));
                }
            }
            else
            {
                // Restore: the restore source (where the backup we restore FROM is stored).
                var picker = new StorageLocationsView(true);
                Dispatcher.BeginInvoke(new Action(() => ShowDialog(picker, ok =>
                {
                    // A cancelled picker, or a confirmed one with no endpoint picked, ends without
                    // creating any job.
                    if (ok != true || picker.PickedEndpointId == null) return;
                    long srcEndpointId = picker.PickedEndpointId.Value;
                    long newJobId;
                    // The job is created first because the restore-location step needs its id. If
                    // creation fails, that step never runs.
                    try { newJobId = CreateMinimalRestoreJob(kind); }
                    catch (Exception ex) { ShowError("Create job", ex); return; }
                    AfterRestoreLocationPicked(newJobId, srcEndpointId, kind == Velocity.Models.DataKind.Database);
                })));
            }
        });
    }

    /// <summary>
    /// Any non-Database kind is stored as "file", and any non-Backup direction as "restore". The
    /// job gets a fixed placeholder name for the user to rename.
    /// </summary>
    private void CreateJobFrom(Velocity.Models.JobDirection dir, Velocity.Models.DataKind kind, EndpointSpec source)
    {
        try
        {
            var draft = new JobDraft
            {
                Name = dir == Velocity.Models.JobDirection.Backup ? "New backup job" : "New restore job",
                Direction = dir == Velocity.Models.JobDirection.Backup ? "backup" : "restore",
                DataKind  = kind == Velocity.Models.DataKind.Database ? "database" : "file",
                Source    = source
            };
            _vm.CreateJob(draft);
        }
        catch (Exception ex) { ShowError("Create job", ex); }
    }

    /// <summary>The file-source spec from the editor: all entries (so multi-row entries are
    /// stored wholesale) plus the editor's include/exclude values.</summary>
    private static EndpointSpec FileSourceSpecFrom(SourceEditorView dlg)
    {
        // Entries are stored as one JSON string under "paths", since the config only holds
        // strings. Null include or exclude values become "".
        var entries = dlg.ViewModel.Items.Select(i => new SourcePathEntry { Type = i.Type, Path = i.Path, Excludes = i.Excludes }).ToList();
        return new EndpointSpec
        {
            Kind = "file",
            ProviderId = "files",
            Name = "Files & folders",
            Config = new Dictionary<string, string>
            {
                ["paths"]   = System.Text.Json.JsonSerializer.Serialize(entries),
                ["include"] = dlg.ViewModel.Include ?? "",
                ["exclude"] = dlg.ViewModel.Exclude ?? ""
            }
        };
    }

    /// <summary>
    /// Database restore jobs get an empty provider id and an empty config. Exceptions propagate to
    /// the caller, which reports them.
    /// </summary>
    private long CreateMinimalRestoreJob(Velocity.Models.DataKind kind)
    {
        var draft = new JobDraft
        {
            Name      = "New restore job",
            Direction = "restore",
            DataKind  = kind == Velocity.Models.DataKind.Database ? "database" : "file",
            Source    = new EndpointSpec
            {
                Kind       = kind == Velocity.Models.DataKind.Database ? "database" : "file",
                ProviderId = kind == Velocity.Models.DataKind.Database ? "" : "files",
                Name       = "Restore source",
                Config     = new Dictionary<string, string>()
            }
        };
        return _vm.CreateJob(draft);
    }

    /// <summary>Create a backup job from a saved storage location: the location's path (path,
    /// root or folder setting) becomes a single folder entry of the file source.</summary>
    private void CreateFileBackupFromLocation(Velocity.Models.DataKind kind, long endpointId)
    {
        try
        {
            StorageLocationRow? saved;
            // A load failure is reported and stops here. A missing location is handled separately
            // below with a warning.
            try { saved = new StorageLocationStore().Get(endpointId); }
            catch (Exception ex) { ShowError("Create job", ex); return; }
            if (saved is null)
            {
                ThemedMessageBox.Show("That location could not be loaded.", "New backup job",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var cfg   = ParseEndpointConfig(saved.ConfigJson);
            // Precedence is path, then root, then folder. Path and root must be non-blank to win,
            // while folder is taken as stored. If none exists the result is "".
            string root = cfg.TryGetValue("path", out var p) && !string.IsNullOrWhiteSpace(p) ? p
                        : cfg.TryGetValue("root", out var r) && !string.IsNullOrWhiteSpace(r) ? r
                        : cfg.TryGetValue("folder", out var f) ? f : "";
            var entries = new List<SourcePathEntry>();
            // A blank root leaves an empty entry list ("[]"), and RunNow then asks the user to add
            // sources before running.
            if (!string.IsNullOrWhiteSpace(root))
                entries.Add(new SourcePathEntry { Type = "folder", Path = root });
            var source = new EndpointSpec
            {
                Kind = "file",
                ProviderId = "files",
                Name = string.IsNullOrWhiteSpace(saved.Name) ? "Files & folders" : saved.Name,
                Config = new Dictionary<string, string>
                {
                    ["paths"]   = System.Text.Json.JsonSerializer.Serialize(entries),
                    ["include"] = "",
                    ["exclude"] = ""
                }
            };

            CreateJobFrom(Velocity.Models.JobDirection.Backup, kind, source);
        }
        catch (Exception ex) { ShowError("Create job", ex); }
    }

    /// <summary>A mouse press on the job title opens the rename dialog.</summary>
    private void OnRenameJob(object sender, MouseButtonEventArgs e) => RenameJob();
    private void OnMenuRenameJob(object sender, RoutedEventArgs e) { CloseMenus(); RenameJob(); }
    private void RenameJob()
    {
        var current = _vm.SelectedJob;
        if (current is null) { InfoSelectJob(); return; }
        var dlg = new InputDialog("Rename job", "Enter a new name for this job.", "Save", "", current.Name, false);
        // The job is captured before the dialog opens, so the rename targets it even if the
        // selection changes while the dialog is open.
        ShowDialog(dlg, r =>
        {
            if (r != true) return;
            try { _vm.Rename(current.Id, dlg.Value); } catch (Exception ex) { ShowError("Rename job", ex); }
        });
    }

    private void OnMenuDeleteJob(object sender, RoutedEventArgs e)
    {
        CloseMenus();
        var current = _vm.SelectedJob;
        if (current is null) { InfoSelectJob(); return; }
        var confirm = ThemedMessageBox.Show(
            $"Delete \"{current.Name}\"?\n\nThis removes the job and its destinations, schedule and history.",
            "Delete job", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        // Only an explicit OK deletes. Cancel or closing the box keeps the job.
        if (confirm != MessageBoxResult.OK) return;
        try { _vm.Delete(current.Id); } catch (Exception ex) { ShowError("Delete job", ex); }
    }

    private void OnRunNow(object sender, RoutedEventArgs e) => RunNow();
    private void OnMenuRunNow(object sender, RoutedEventArgs e) { CloseMenus(); RunNow(); }
    private void RunNow()
    {
        var current = _vm.SelectedJob;
        if (current is null) { InfoSelectJob(); return; }
        // Restore jobs skip the backup-source checks below.
        if (current.IsRestore) { RunRestoreJob(current); return; }

        var cfg = _vm.GetConfig(current.Id);
        var kind = cfg.source?.kind ?? "";
        // Database jobs are queued without checking their entries. The kind comparison ignores
        // case.
        if (string.Equals(kind, "database", StringComparison.OrdinalIgnoreCase))
        {
            QueueRun(current.Id);
            return;
        }
        // A missing source, or a kind other than file or database, cannot run.
        if (cfg.source == null || !string.Equals(kind, "file", StringComparison.OrdinalIgnoreCase))
        {
            ThemedMessageBox.Show("This job has no usable backup source configured yet.", "Run backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A file job with no entries shows a message and then opens the source editor directly,
        // with no event args.
        if (ReadSourceEntries(cfg).Count == 0)
        {
            ThemedMessageBox.Show(
                "This job has no backup source yet.\nClick the source area (“Files & folders”) to add folders or files.",
                "Run backup", MessageBoxButton.OK, MessageBoxImage.Information);
            OnEditSource(this, null);
            return;
        }
        QueueRun(current.Id);
    }

    // ---------- The Run pipeline ----------

    /// <summary>Enable / disable Run Now. Turning on also clears the running badge.</summary>
    private void SetRunEnabled(bool on)
    {
        if (RunNowBtn != null) RunNowBtn.IsEnabled = on;
        // Only enabling clears the running badge. Disabling leaves it as it is.
        if (on) _vm.ClearRunning();
    }

    /// <summary>Build the destination for a backup run from the job's first destination
    /// endpoint: its provider id picks the provider. "files"/"local" (or no provider) = ZIP
    /// archive at the endpoint's folder; other ids resolve via DestinationFactory. With no
    /// folder configured, the default backup folder for the job is used and remembered.</summary>
    private IBackupDestination BuildDestination(JobConfig cfg, string jobName, int compressionLevel, long jobId)
    {
        // Only the first destination is used. With none, ep is null and the run falls through to a
        // local ZIP.
        var ep = cfg.destinations.FirstOrDefault();
        var pid = (ep?.provider_id ?? "").Trim();
        if (pid.Length > 0 && !pid.Equals("files", StringComparison.OrdinalIgnoreCase) &&
            !pid.Equals("local", StringComparison.OrdinalIgnoreCase) && ep != null)
        {
            return DestinationFactory.Build(pid, ep.config, CompressionFrom(compressionLevel));
        }
        // FirstPath checks keys in the order path, folder, root, directory and takes the first
        // non-blank one.
        var root = FirstPath(ep?.config);
        if (string.IsNullOrWhiteSpace(root))
        {
            // The default folder is derived from the sanitized job name and saved, so later runs
            // reuse it. If saving fails, this run still writes to the folder it just derived.
            root = VelocityPaths.DefaultBackupRootFor(SafeFileName(jobName));
            try { _vm.MergeEndpointConfig(jobId, "destination", new Dictionary<string, string> { ["path"] = root }); }
            catch { /* best effort — the run still works in memory */ }
        }
        return new ZipLocalDestination(root, CompressionFrom(compressionLevel));
    }

    private static string? FirstPath(IDictionary<string, string>? cfg)
    {
        if (cfg is null) return null;
        foreach (var k in new[] { "path", "folder", "root", "directory" })
            if (cfg.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }
}
