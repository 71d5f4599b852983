using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Velocity.Mvvm;
using Velocity.Services;

namespace Velocity.ViewModels
{
    // The page's single ViewModel: owns the job list + every job-page save. Rows are
    // JobViewModel; saves go through IJobWriter.
    public class MainViewModel : ObservableObject
    {
        private readonly IJobStore _store;
        private readonly IJobWriter _writer;

        /// <summary>
        /// Default wiring onto the SQLite-backed store and writer; the other constructor accepts
        /// any IJobStore/IJobWriter.
        /// </summary>
        public MainViewModel() : this(new SqliteJobStore(), new SqliteJobWriter()) { }

        public MainViewModel(IJobStore store, IJobWriter writer)
        {
            _store = store; _writer = writer;
            // Schema setup runs before the first Reload so the initial read sees the tables; a
            // failure here is left for Reload's LoadError to report.
            try { _writer.EnsureSchema(); }
            catch { /* store unreachable — Reload surfaces LoadError */ }
            // Make sure the job-dependency column exists (no-op once present) so the
            // chain pointer can be read; silent if it can't.
            try { JobDependencyStore.EnsureColumn(); } catch { }
            // With nothing selected yet, this selects the first row, or nothing when the list is
            // empty.
            Reload(null);
        }

        public ObservableCollection<JobViewModel> Jobs { get; } = new();

        public int JobCount => Jobs.Count;

        private JobViewModel? _selectedJob;
        public JobViewModel? SelectedJob
        {
            get => _selectedJob;
            set => SetProperty(ref _selectedJob, value);
        }

        public string? LoadError { get; private set; }

        public void Reload(long? selectId)
        {
            // Captured before Jobs.Clear, since removing the rows can null SelectedJob through a
            // bound list control. An explicit selectId wins over the current selection.
            var keep = selectId ?? SelectedJob?.Id;
            Jobs.Clear();
            try
            {
                // If GetJobs throws partway, the rows added before the failure stay in the list
                // alongside LoadError.
                foreach (var j in _store.GetJobs())
                    Jobs.Add(Map(j));
                LoadError = null;
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
            }

            // Chain pointer in its own guarded step so a missing/odd dependency store can
            // never take down the job list above.
            try
            {
                var links = JobDependencyStore.AllLinks();
                // A job missing from the link map is a root job and gets null.
                foreach (var j in Jobs) j.RunAfterJobId = links.TryGetValue(j.Id, out var pred) ? pred : null;
            }
            catch { /* chain pointers stay unset */ }

            // Falls back to the first row when the kept id is gone, for example after a delete,
            // and to null when the list is empty.
            SelectedJob = (keep is null
                               ? Jobs.FirstOrDefault()
                               : Jobs.FirstOrDefault(j => j.Id == keep.Value) ?? Jobs.FirstOrDefault());
            // JobCount is derived from Jobs and raises no notification of its own, so it is raised
            // here after every rebuild.
            OnPropertyChanged(nameof(JobCount));
        }

        public long CreateJob(JobDraft draft)
        {
            var id = _writer.CreateJob(draft);
            Reload(selectId: id);
            return id;
        }
        public void Rename(long id, string name)          { _writer.RenameJob(id, name); Reload(selectId: id); }
        public void Delete(long id)
        {
            // Drop the chain pointers that depend on this job BEFORE the delete.
            // Best-effort: a failure here is swallowed.
            try { JobDependencyStore.ClearDependentsOf(id); } catch { }
            _writer.DeleteJob(id);
            // Reload(null) keeps the current selection if that row still exists, otherwise selects
            // the first row.
            Reload(null);
        }
        public void SetEnabled(long id, bool on)          { _writer.SetEnabled(id, on); Reload(selectId: id); }
        public void SetBackupMode(long id, string mode)   { _writer.SetBackupMode(id, mode); Reload(selectId: id); }
        public void SetAlertEmail(long id, string email)  { _writer.SetAlertEmail(id, email); Reload(selectId: id); }
        public void SetDestinationLocation(long jobId, long endpointId, string role)
        {
            _writer.SetDestinationLink(jobId, endpointId, role);
            Reload(selectId: jobId);
        }

        // Live execution state — marks the matching row as running or idle.
        public void SetRunning(long jobId, bool running)
        {
            // Only the first row with this id is touched; an unknown id does nothing. Flipping
            // IsRunning also starts or clears that row's stage clock.
            foreach (var j in Jobs)
                if (j.Id == jobId) { j.IsRunning = running; return; }
        }

        // Defensive: clear any row left running.
        public void ClearRunning()
        {
            foreach (var j in Jobs)
                if (j.IsRunning) j.IsRunning = false;
        }

        // One row per running engine, updated from the active-run snapshot: rows for
        // finished runs are dropped, existing rows are updated in place and new runs get
        // a new row. Accent + glow track the current stage.
        public ObservableCollection<WorkerRowVm> Workers { get; } = new();

        // Drives the empty-state strip visibility.
        public bool HasWorkers => Workers.Count > 0;

        public void UpdateWorkers(IReadOnlyList<RunStatus> active)
        {
            // Drop rows whose run is no longer active (finished/cancelled).
            for (int i = Workers.Count - 1; i >= 0; i--)
                if (!active.Any(a => a.JobId == Workers[i].JobId))
                    Workers.RemoveAt(i);

            foreach (var a in active)
            {
                var (accent, glow) = WorkerRowVm.Palette(a.Stage);
                // The 48 passed here matches the Total set on new rows below; both describe the
                // same bar.
                var filled = WorkerRowVm.FilledFor(a.Pct, 48);
                var label = string.IsNullOrWhiteSpace(a.StepTitle) ? a.Stage : a.StepTitle;
                // Rows are matched by JobId, so a job has at most one row; a second active entry
                // with the same JobId updates the row the first one added.
                var existing = Workers.FirstOrDefault(w => w.JobId == a.JobId);
                if (existing == null)
                {
                    Workers.Add(new WorkerRowVm
                    {
                        JobId = a.JobId,
                        Total = 48,
                        Label = label,
                        Filled = filled,
                        PercentText = a.Pct + "%",
                        Accent = accent,
                        GlowColor = glow,
                    });
                }
                else
                {
                    existing.Label = label;
                    existing.Filled = filled;
                    existing.Accent = accent;
                    existing.GlowColor = glow;
                    existing.PercentText = a.Pct + "%";
                }
            }
            // HasWorkers is derived from Workers.Count, so it is raised by hand after every
            // update.
            OnPropertyChanged(nameof(HasWorkers));
        }

        public void SaveSource(long id, EndpointSpec source) { _writer.SaveSource(id, source); Reload(selectId: id); }
        // Backup destination edit — keeps the position the job was added at; a
        // placeholder row becomes a real configured one on the first save.
        public void SetDestination(long id, EndpointSpec dest, string role) { _writer.SetDestination(id, dest, role); Reload(selectId: id); }
        // Adds a destination link with the given role, then reloads so the row picks up
        // the new destination.
        public void AddDestination(long id, EndpointSpec dest, string role)  { _writer.AddDestination(id, dest, role); Reload(selectId: id); }
        public void SaveSchedule(long id, ScheduleSpec spec)     { _writer.SaveSchedule(id, spec); Reload(selectId: id); }
        public void SetScheduleEnabled(long id, bool on)  { _writer.SetScheduleEnabled(id, on); Reload(selectId: id); }
        public void ClearSchedule(long id)                { _writer.DeleteSchedule(id); Reload(selectId: id); }

        // Sets the chain pointer for a job, enforcing the cycle prevention BEFORE writing,
        // so a job never becomes the predecessor of one of its own ancestors. Returns false
        // (nothing written) when the candidate predecessor would close a cycle.
        // Setting a predecessor also clears that job's standalone schedule (a chained job
        // has no standalone schedule), then reloads so the page re-renders.
        public bool SetRunAfter(long jobId, long? predecessorJobId)
        {
            // A null predecessor clears the pointer and needs no cycle check.
            if (predecessorJobId is long pred && JobDependencyStore.WouldCycle(jobId, pred)) return false;
            JobDependencyStore.SetRunAfter(jobId, predecessorJobId);
            if (predecessorJobId is not null)
            {
                // Runs only after the pointer is written; a failed schedule delete is swallowed
                // and the method still returns true.
                try { _writer.DeleteSchedule(jobId); } catch { }
            }
            Reload(selectId: jobId);
            return true;
        }

        // The picker's choices: every other BACKUP job that wouldn't close a cycle
        // (WouldCycle). Restore jobs aren't offered as predecessors.
        public IReadOnlyList<JobViewModel> RunAfterCandidates(long jobId)
            => Jobs.Where(j => j.Id != jobId && !j.IsRestore)
                   .Where(j => !JobDependencyStore.WouldCycle(jobId, j.Id))
                   .ToList();

        // Persists the job's settings, then reloads so the job page re-renders from the
        // store's fresh values.
        public void SaveSettings(long id, SettingsSpec spec)
        {
            _writer.SaveSettings(id, spec);
            Reload(selectId: id);
        }

        public JobConfig? GetConfig(long id) => _store.GetJobConfig(id);

        public void MergeEndpointConfig(long id, string role, IDictionary<string, string> values)
            => _writer.MergeEndpointConfig(id, role, values);

        // Imports a job-config file → a NEW job (never overwrites): source, destinations,
        // settings, schedule. Returns the new id.
        public long ImportConfig(JobConfig cfg)
        {
            // The job is created first and each later step writes to it separately; an exception
            // in a later step leaves the new job with the steps already written and skips the
            // Reload.
            var draft = new JobDraft
            {
                Name = string.IsNullOrWhiteSpace(cfg.name) ? "Imported job" : cfg.name,
                Direction = cfg.direction,
                DataKind = cfg.data_kind,
                Source = cfg.source == null ? null : ToSpec(cfg.source),
            };
            var id = _writer.CreateJob(draft);

            _writer.SaveSettings(id, new SettingsSpec
            {
                BackupMode = cfg.backup_mode,
                CompressionLevel = cfg.settings.compression_level,
                ChunkSizeMb = cfg.settings.chunk_size_mb,
                CpuThrottle = cfg.settings.cpu_throttle,
                UploadBwMb = cfg.settings.upload_bw_mb,
                RetentionDays = cfg.settings.retention_days,
                EncryptNames = cfg.settings.encrypt_names,
                VerifyAfter = cfg.settings.verify_after,
            });

            if (!string.IsNullOrEmpty(cfg.alert_email))
                _writer.SetAlertEmail(id, cfg.alert_email);

            // The export holds the endpoints of role destination (a restore job's "Restore to"
            // target), so they come back as destinations in every direction.
            foreach (var d in cfg.destinations)
                _writer.AddDestination(id, ToSpec(d), "destination");

            if (cfg.schedule is { } s)
                _writer.SaveSchedule(id, new ScheduleSpec
                {
                    Frequency = s.frequency,
                    WeekdaysMask = s.weekdays_mask,
                    MonthDaysCsv = s.monthdays_csv ?? "",
                    Ordinal = s.nth_ordinal,
                    NthWeekday = s.nth_weekday,
                    Email = s.email,
                    Times = s.times ?? new(),
                });

            Reload(selectId: id);
            return id;
        }

        /// <summary>
        /// An empty kind imports as "storage"; a null group or config becomes empty.
        /// </summary>
        static EndpointSpec ToSpec(JobConfigEndpoint e) => new()
        {
            Kind = string.IsNullOrEmpty(e.kind) ? "storage" : e.kind,
            ProviderId = e.provider_id,
            Group = e.group ?? "",
            // The endpoint is named after its provider id.
            Name = e.provider_id,
            Config = e.config ?? new(),
        };

        // Row projection — flat so the page XAML keeps resolving its {Binding} paths.
        private static JobViewModel Map(JobInfo j) => new()
        {
            Id = j.Id,
            Direction = j.Direction,
            DataKind = j.DataKind,
            Name = j.Name,
            StatusText = j.StatusText,
            StatusAccent = j.AccentBrush,
            FailedStep = j.FailedStep,
            StatusReason = j.StatusReason,
            SourceLine = j.SourceLine,
            SourcePath = j.SourcePath,
            DestinationPath = j.DestinationPath,
            DestinationLine = j.DestinationLine,
            ScheduleSummary = j.ScheduleSummary,
            History = j.History,
            BackupMode = j.BackupMode,
            CompressionLevel = j.CompressionLevel,
            ChunkSizeMb = j.ChunkSizeMb,
            CpuThrottle = j.CpuThrottle,
            UploadBwMb = j.UploadBwMb,
            RetentionDays = j.RetentionDays,
            EncryptNames = j.EncryptNames,
            VerifyAfter = j.VerifyAfter,
            AlertEmail = j.AlertEmail,
            Schedule = j.Schedule,
        };
    }

    // A job row as the store returns it.
    public class JobInfo
    {
        public long Id { get; set; }                 // workspace job id — keys execution history
        public string Name { get; set; } = "";
        public string Direction { get; set; } = "backup";   // "backup" | "restore"
        /// <summary>
        /// Defaults to "database", unlike JobViewModel's "file"; a row whose DataKind is never set
        /// maps to a database row with the folder methodology button hidden.
        /// </summary>
        public string DataKind { get; set; } = "database";  // "file" | "database"
        public string BackupMode { get; set; } = "full";
        public bool Enabled { get; set; } = true;
        public string SourceLine { get; set; } = "";
        public string DestinationLine { get; set; } = "";
        public string ScheduleSummary { get; set; } = "";
        public string StatusText { get; set; } = "IDLE";
        public Brush AccentBrush { get; set; } = Brushes.Gray;
        public string FailedStep { get; set; } = "";   // step that failed on last run → status tooltip
        public string StatusReason { get; set; } = ""; // why the badge is that state — status tooltip

        // Source/destination paths — also feed the restore page's footer buttons
        // (backup source archive / restore target).
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }

        // Engine settings — drive the job-page details and seed the methodology popover.
        public int ChunkSizeMb { get; set; }
        public int UploadBwMb { get; set; }
        public int? RetentionDays { get; set; }
        public bool EncryptNames { get; set; }
        public bool VerifyAfter { get; set; }
        public string AlertEmail { get; set; }
        public ScheduleEdit Schedule { get; set; }

        // Backup methodology advanced controls. CompressionLevel defaults to 5;
        // CpuThrottle to "normal". Seed the methodology popover's sliders/combos.
        public int CompressionLevel { get; set; } = 5;
        public string CpuThrottle { get; set; } = "normal";

        // Execution history — feeds the status and the Execution history panel.
        // Empty when the job has never run.
        public List<ExecutionInfo> History { get; set; } = new();
    }

    // One milestone attached to an execution: Stage = the step it belongs to, Title =
    // its wording, ProgressPct = % complete at that point (null when there is none).
    public class MilestoneInfo
    {
        // Label shows the Title, falling back to the Stage when there is no title.
        public string Stage { get; set; } = "";
        public string Title { get; set; } = "";
        public int? ProgressPct { get; set; }
        public string Label => !string.IsNullOrWhiteSpace(Title) ? Title : Stage;
    }

    // A schedule (frequency + run times + extras), seeded from the persisted schedule
    // and consumed by the on-page schedule-edit popover when opened.
    public class ScheduleEdit
    {
        public string Frequency { get; set; } = "daily";
        public int WeekdaysMask { get; set; }            // weekly day bits
        public string MonthDaysCsv { get; set; } = "";   // monthly days, e.g. "1,15"
        public string Ordinal { get; set; }              // monthly-on-the-nth ordinal
        public int? NthWeekday { get; set; }             // monthly-on-the-nth weekday
        public string Email { get; set; }
        public bool Enabled { get; set; } = true;
        public List<string> Times { get; set; } = new(); // "HH:mm" 24h
    }

    public class ExecutionInfo
    {
        public long ExecutionId { get; set; }
        public string WhenText { get; set; } = "";
        public string StatusText { get; set; } = "";
        public Brush AccentBrush { get; set; } = Brushes.Gray;
        public string DetailLabel { get; set; } = "database";
        public string Detail { get; set; } = "";
        public string Throughput { get; set; } = "";
        public string Duration { get; set; } = "";

        // Failure reason: "Reason: <title>" sub-row + the multi-line reason text.
        // Rows without a reason show neither.
        public string ReasonTitle { get; set; } = "";
        public string ReasonText { get; set; } = "";

        /// <summary>
        /// HasReason ignores whitespace-only text, while HasThroughput counts any non-empty string
        /// as present.
        /// </summary>
        public bool HasReason => !string.IsNullOrWhiteSpace(ReasonText);

        public bool HasThroughput => !string.IsNullOrEmpty(Throughput);

        // Milestones attached to this execution, in order.
        public List<MilestoneInfo> Milestones { get; set; } = new();
        public bool HasMilestones => Milestones.Count > 0;
    }
}
