using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Velocity.Mvvm;
using Velocity.Services;

namespace Velocity.ViewModels
{
    // A single row in the job list. Built from a JobInfo (db-backed or sample data).
    public class JobViewModel : ObservableObject
    {
        public long Id { get; init; }
        public string Direction { get; init; } = "backup"; // "backup" or "restore"
        public string DataKind { get; init; } = "file";    // "file" or "database"

        public bool IsRestore =>
            string.Equals(Direction, "restore", StringComparison.OrdinalIgnoreCase);
        public string RunLabel => IsRestore ? "Restore now" : "Run now";

        // Footer-button visibility: backup jobs get Destination + Backup methodology;
        // restore jobs get Restore target with the backup-methodology button swapped out
        // (a restore isn't a backup).
        public Visibility BackupOnlyVisibility => IsRestore ? Visibility.Collapsed : Visibility.Visible;
        public Visibility RestoreOnlyVisibility => IsRestore ? Visibility.Visible : Visibility.Collapsed;

        // Backup methodology is folder-kind only (incremental/full folder walk, compression,
        // CPU throttle). A database job has its own methodology, so the button (and its
        // popover) are hidden for database jobs.
        public bool IsDatabase =>
            string.Equals(DataKind, "database", StringComparison.OrdinalIgnoreCase);

        // The folder "Backup methodology" button + its popover are folder-only: a restore
        // already configures its own source/target, and a database job has its own
        // methodology with no folder compression or CPU throttle.
        public Visibility FileMethodologyVisibility =>
            (IsRestore || IsDatabase) ? Visibility.Collapsed : Visibility.Visible;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                // Read the old value before SetProperty overwrites _isRunning; comparing
                // afterwards could never see the idle→running or running→idle edge.
                var wasRunning = _isRunning;
                SetProperty(ref _isRunning, value);
                // Stamp the stage clock on the idle→running edge so the step line can
                // show elapsed time; drop it once the run finishes.
                if (value && !wasRunning)
                {
                    // A clock already stamped by TickStage before the row was flagged running is
                    // kept, so the elapsed time isn't restarted.
                    if (_stageStartUtc == default) _stageStartUtc = DateTime.UtcNow;
                    RefreshStageElapsed();
                }
                else if (!value && wasRunning)
                {
                    // Only a real running→idle change clears the clock; setting false on an idle
                    // row leaves it alone.
                    ClearStage();
                }
            }
        }

        // StepTitle = the step's base wording; the composed step line (StageSuffix appended)
        // is recomputed whenever either the base or Progress changes — so the compress
        // step's ETA refreshes as progress arrives — and additionally on each
        // RefreshStageElapsed call, which also clocks the elapsed timer on steps that
        // emit no progress.
        private string _stepBase = "";
        private string _stepTitle = "";
        public string StepTitle
        {
            get => _stepTitle;
            // Null becomes "" so ComposeStep's empty checks and concatenation never see null. The
            // getter returns the composed line, not the raw value set here.
            set { _stepBase = value ?? ""; ComposeStep(); }
        }
        private void ComposeStep()
        {
            var suffix = StageSuffix();
            // No separator when either half is empty. Example: base "Compressing" with suffix
            // "0:42" gives "Compressing  ·  0:42"; an empty base gives "" even while a clock runs.
            _stepTitle = string.IsNullOrEmpty(_stepBase) || string.IsNullOrEmpty(suffix)
                ? _stepBase
                : _stepBase + "  ·  " + suffix;
            OnPropertyChanged(nameof(StepTitle));   // fires even when the base wording is unchanged
        }

        // Per-stage elapsed + ETA suffix for the running step line. The clock resets when
        // the stage key changes. The compress phase gets an ETA once the rate has had ~2s
        // to settle at percent ≥ 4; other phases show elapsed only.
        private string _stageKey = "";
        private DateTime _stageStartUtc;

        private string StageSuffix()
        {
            // A default start time is the "no clock running" marker shared with StageElapsed,
            // TickStage and ClearStage.
            if (_stageStartUtc == default) return "";
            var elapsed = DateTime.UtcNow - _stageStartUtc;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;      // system clock moved backwards
            if (string.Equals(_stageKey, "compress", StringComparison.Ordinal)
                && _progress >= 4 && _progress < 100 && elapsed.TotalSeconds >= 2)
            {
                // Linear extrapolation from the stage's own rate. Example: 30 s elapsed at 20%
                // gives 30 × 80 / 20 = 120 s, shown as "~2:00 left". The floor of 4 also keeps the
                // divisor away from zero.
                var remaining = elapsed.TotalSeconds * (100 - _progress) / _progress;
                return "~" + Fmt(TimeSpan.FromSeconds(Math.Max(0, remaining))) + " left";
            }
            return Fmt(elapsed);
        }

        /// <summary>
        /// Hours appear only from one hour up and don't wrap at a day. Examples: 95 s gives "1:35",
        /// 3725 s gives "1:02:05", 26 h gives "26:00:00".
        /// </summary>
        private static string Fmt(TimeSpan e)
            => e.TotalHours >= 1 ? $"{(int)e.TotalHours}:{e.Minutes:00}:{e.Seconds:00}" : $"{e.Minutes}:{e.Seconds:00}";

        public int Progress
        {
            get => _progress;
            // ComposeStep runs on every set, even with an unchanged value, so each progress report
            // also refreshes the elapsed suffix.
            set { SetProperty(ref _progress, value); ComposeStep(); }   // ETA refreshes as compress %s arrive
        }
        private int _progress;

        // Running elapsed ("M:SS" / "H:MM:SS") for the elapsed-time label. Empty when
        // no stage clock is running.
        public string StageElapsed => _stageStartUtc == default ? "" : Fmt(DateTime.UtcNow - _stageStartUtc);

        // Reports the stage being worked on; resets the clock whenever it changes and
        // stamps it if no clock is running yet.
        public void TickStage(string stage)
        {
            stage ??= "";
            // Any tick starts a clock if none is running, even when the stage is empty.
            if (_stageStartUtc == default) _stageStartUtc = DateTime.UtcNow;
            // An empty stage never replaces the current key, so the running clock carries on;
            // repeating the same stage never resets it.
            if (!string.IsNullOrEmpty(stage) && !string.Equals(stage, _stageKey, StringComparison.Ordinal))
            {
                _stageKey = stage;
                _stageStartUtc = DateTime.UtcNow;
            }
            ComposeStep();
        }

        // Recompose the elapsed suffix from the stage clock.
        public void RefreshStageElapsed() => ComposeStep();

        /// <summary>
        /// Called by the IsRunning setter on the running→idle edge; being public, it can also be
        /// called while the row is still running.
        /// </summary>
        public void ClearStage()
        {
            _stageKey = "";
            _stageStartUtc = default;
            ComposeStep();   // back to the base wording, no suffix
        }

        // Step that failed on the last run — feeds the status tooltip.
        private string _failedStep = "";
        public string FailedStep
        {
            get => _failedStep;
            set => SetProperty(ref _failedStep, value);
        }

        public string StatusText { get; init; } = "";
        public Brush StatusAccent { get; init; } = Brushes.Gray;
        // "What this is / what it shows" tooltip on the status badge.
        public string StatusReason { get; init; } = "";
        /// <summary>
        /// Falls back to the status text when no reason is set, so the badge tooltip isn't blank
        /// while StatusText has a value.
        /// </summary>
        public string StatusToolTip =>
            string.IsNullOrWhiteSpace(StatusReason) ? StatusText : StatusReason;

        public string SourceHeading => IsRestore ? "Backup archive" : SourceLine;
        public string SourceLine { get; init; } = "";
        // Local folder path of the job's source — the archive to restore (shown on a restore
        // job's footer), when there is one.
        public string SourcePath { get; init; }
        // What the Source footer shows. A database source shows "configured"; a folder/file
        // source shows the configured path, or "not configured — Run will prompt".
        public string SourceDetail => IsDatabase ? "configured"
            : (string.IsNullOrWhiteSpace(SourcePath) ? "not configured — Run will prompt" : SourcePath);
        public string DestinationLine { get; init; } = "";

        // Local folder path of the job's destination.
        public string DestinationPath { get; init; }
        // The restore footer's target line: the configured folder path, or a prompt when
        // there is none.
        public string RestoreTarget =>
            string.IsNullOrWhiteSpace(DestinationPath) ? "Click to choose where to restore" : DestinationPath;

        // Engine settings from the job's settings row — the Backup methodology popover
        // seeds from these when opened.
        public int ChunkSizeMb { get; init; }
        public int UploadBwMb { get; init; }
        public int? RetentionDays { get; init; }
        public bool EncryptNames { get; init; }
        public bool VerifyAfter { get; init; }
        public string AlertEmail { get; init; }

        public string ScheduleSummary { get; init; } = "";
        public ScheduleEdit Schedule { get; init; }

        // Chain pointer — the id of the job this one runs after (the predecessor), or null
        // for a root job. Set by the page's ViewModel after Map()/Reload from the job
        // dependency store; never persisted from here.
        public long? RunAfterJobId { get; set; }

        // Latest executions — feed the job page's Execution history panel.
        public IReadOnlyList<ExecutionInfo> History { get; init; } = new List<ExecutionInfo>();

        // Backup methodology — seeds the methodology popover.
        public string BackupMode { get; init; } = "full";

        // Backup methodology advanced — CompressionLevel defaults to 5; CpuThrottle to "normal".
        public int CompressionLevel { get; init; } = 5;
        public string CpuThrottle { get; init; } = "normal";

        private string _name = "";
        private bool _isRunning;

        // Zip-password lock indicator (Zip file protection). For a BACKUP job it checks
        // whether the job row holds a zip secret (workspace.db); for a RESTORE job it probes
        // the local source archive itself. Cached — computed at most once per row (the
        // ViewModel rebuilds rows on Reload). Drives the padlock badge on the job-card header.
        public bool HasZipPassword => _hasZipPassword ??= ComputeHasZipPassword();
        private bool? _hasZipPassword;
        /// <summary>
        /// Restore rows probe the archive at SourcePath; backup rows query the jobs table by Id.
        /// </summary>
        private bool ComputeHasZipPassword() => IsRestore ? IsLocalEncryptedArchive(SourcePath) : ReadHasZipPassword(Id);

        // Asks the archive packer whether the local .7z is encrypted, so the badge reflects
        // the archive as it currently sits on disk. Any failure counts as "not encrypted".
        private static bool IsLocalEncryptedArchive(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                // Only .7z files are probed; any other extension reads as unencrypted without the
                // file being opened.
                if (!path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)) return false;
                if (!System.IO.File.Exists(path)) return false;
                return Engine.SevenZipPacker.IsEncrypted(path);
            }
            catch { return false; }
        }

        // Best-effort read-only check: a missing DB, missing job row, or unreadable value
        // is treated as "no password" (no exception surfaces to the card).
        private static bool ReadHasZipPassword(long jobId)
        {
            try
            {
                var dbPath = VelocityPaths.WorkspaceDb;
                if (!System.IO.File.Exists(dbPath)) return false;
                using var conn = VelocityDb.Open(dbPath, readOnly: true);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The IS NOT NULL test yields 1 or 0 for a matching row; with no matching row
                // ExecuteScalar returns null, which the check below turns into false.
                cmd.CommandText = "SELECT zip_secret_blob IS NOT NULL FROM jobs WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", jobId);
                var result = cmd.ExecuteScalar();
                // SQLite returns integers as Int64, hence the ToInt64 conversion before comparing
                // with zero.
                return result != null && result != DBNull.Value && Convert.ToInt64(result) != 0;
            }
            catch { return false; }
        }

        // Tooltip for the padlock badge: a restore job's source archive needs its zip
        // password; a backup job's archives are written encrypted with the job's password.
        public string ZipLockToolTip => IsRestore
            ? "Zip file protection\n\nThe backup archive this job restores is password-protected (AES-256 encrypted .7z).\nThe archive's zip password is required to restore it."
            : "Zip file protection\n\n"
              + "This job's backup archives are password-protected (AES-256 encrypted .7z).\n"
              + (EncryptNames ? "File and folder names inside the archive are encrypted too.\n"
                              : "File and folder names inside the archive remain visible; only the contents are encrypted.\n")
              + "The same zip password is needed to restore or open them - keep it safe, it cannot be recovered.\n"
              + "Change it under Job settings.";
    }
}
