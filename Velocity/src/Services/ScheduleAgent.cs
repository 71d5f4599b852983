using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Data.Sqlite;
using Velocity.Licensing;
using Timer = System.Timers.Timer;

namespace Velocity.Services;

/// <summary>
/// Background host that runs due scheduled backups and replays failed/interrupted runs.
/// </summary>
public sealed class ScheduleAgent
{
    private readonly ScheduleService _scheduler = new();
    private readonly ScheduledRunner _runner = new();
    private readonly SqliteExecutionRecorder _recorder = new();
    private readonly SqliteRunLog _runLog = new();
    private readonly EmailSender _email = new();
    private readonly string _dbPath = VelocityPaths.WorkspaceDb;

    private Timer? _timer;
    private bool _busy;
    private bool _wasOwner; // owned the scheduler on the previous tick
    private int _running; // worker pool: number of runs currently executing (capped by setting)
    private DateTime _lastCompliancePruneUtc = DateTime.MinValue;

    private DateTime _lastLicenseCheckUtc = DateTime.MinValue;

    /// <summary>Settings key written when the agent halts for a licence; the UI notifier listens for it. Cleared on recovery.</summary>
    public const string LicenseHaltKey = "license.halt_reason";

    /// <summary>Last licence verdict seen by the gate (for status/diagnostics). Null until the first tick evaluates it.</summary>
    private LicenseVerdict? _verdict;

    /// <summary>Tick of the last gate evaluation; while allowed, the gate is re-evaluated at most once per minute.</summary>
    private long? _lastGateTick;

    /// <summary>Tick of the last server-side re-verify of a failing verdict (at most every 10 minutes).</summary>
    private long? _lastServerRecheckTick;

    /// <summary>Set once pending spool rows have been cancelled for the current unavailable period (re-armed on recovery).</summary>
    private bool _pendingCancelled;

    /// <summary>Set once the halt callback has been raised for the current unavailable period (re-armed on recovery).</summary>
    private bool _haltRaised;

    /// <summary>Interlock so only one update check runs at a time within this instance.</summary>
    private int _updateCheckRunning;
    private DateTime _lastUpdateCheckUtc = DateTime.MinValue;

    /// <summary>Marker prefixed to the spool error of a run that is retried once because VSS could not be used.</summary>
    private const string VssRetryMarker = "VSS:";

    /// <summary>True when running as the Windows service.</summary>
    private static readonly bool IsServiceProcess = ReleaseTrust.IsSystem;

    /// <summary>Raised (once per outage) when the licence stops allowing work. Subscribe to raise in-app notifications.</summary>
    public event Action<LicenseVerdict>? LicenseHalted;
    public LicenseVerdict? LastLicenseVerdict => _verdict;

    public void Start(double intervalSeconds = 5)
    {
        _scheduler.Note("==== Velocity background agent started ====");
        // A clock failure at start is swallowed so it cannot stop the agent from starting.
        try { _ = TrustedClock.UtcNow; } catch { }
        JobDependencyStore.EnsureColumn();
        _timer = new Timer(intervalSeconds * 1000) { AutoReset = true };
        _timer.Elapsed += OnElapsed;
        _timer.Start();
        OnElapsed(this, null!); // process any due work immediately, don't wait a full tick
    }

    public void Stop()
    {
        try { _timer?.Stop(); _timer?.Dispose(); } catch { }
    }

    // One-time backfill of historical runs/restores into the Compliance Index.
    // Gated by a setting so it does not re-scan the run history on every tick.
    private void MaybeBackfillComplianceLog()
    {
        if (SettingsStore.GetBool(_dbPath, "compliance.backfilled", false)) return;
        try { _recorder.BackfillComplianceLog(); } catch { }
        // The flag is set even when the backfill throws, so a failing backfill is not re-attempted
        // on every tick.
        SettingsStore.SetBool(_dbPath, "compliance.backfilled", true);
    }

    // Retention for audit evidence is a setting ("compliance.retention_days", default 365);
    // the prune is throttled to run at most once per 6 hours.
    private void MaybePruneComplianceLog()
    {
        var nowUtc = DateTime.UtcNow;
        if ((nowUtc - _lastCompliancePruneUtc).TotalHours < 6) return;
        // The stamp moves before the try, so a failed prune also waits 6 hours. The MinValue start
        // makes the first tick prune.
        _lastCompliancePruneUtc = nowUtc;
        try
        {
            // Only unparsable text falls back to 365. A parsed 0 or negative value is passed
            // through unchanged.
            if (!int.TryParse(SettingsStore.Get(_dbPath, "compliance.retention_days", "365"), out int days)) days = 365;
            _recorder.PruneComplianceLog(days);

            // Same retention applied to the per-run captures; guarded on its own so a failure there is ignored.
            try { RunDatabaseStore.Prune(days); } catch { }
        }
        catch { }
    }

    /// <summary>Re-validate the stored licence at most hourly, off the poll loop. Failures are ignored.</summary>
    private void MaybeRevalidateLicense()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastLicenseCheckUtc).TotalHours < 1) return;
        // The stamp is set before launch, so at most one revalidation starts per hour whether or
        // not it succeeds.
        _lastLicenseCheckUtc = now;
        _ = Task.Run(async () => { try { await LicenseValidator.RevalidateAsync(); } catch { } });
    }

    /// <summary>Periodic self-update check, at most hourly, or every 10 minutes when soon is true
    /// (used while the licence stops work). Dev builds never self-update.</summary>
    private void MaybeAutoUpdate(bool soon = false)
    {
        if (IsServiceDevBuild()) return;
        var now = DateTime.UtcNow;
        var interval = soon ? TimeSpan.FromMinutes(10) : TimeSpan.FromHours(1);
        if (now - _lastUpdateCheckUtc < interval) return; // not yet; don't even grab the interlock
        if (Interlocked.CompareExchange(ref _updateCheckRunning, 1, 0) != 0) return;
        // The stamp is set only after winning the interlock. The finally releases the interlock
        // even when the check throws.
        _lastUpdateCheckUtc = now;
        _ = Task.Run(async () =>
        {
            try { await UpdateService.CheckAndUpdateAsync(UpdateRequestMode.Automatic); }
            catch { }
            finally { Interlocked.Exchange(ref _updateCheckRunning, 0); }
        });
    }

    private static bool IsServiceDevBuild() => UpdateService.IsDevBuild();

    private void EnqueueDependents(long jobId)
    {
        try { foreach (var dependent in JobDependencyStore.Dependents(jobId)) RunSpool.Enqueue(_dbPath, dependent, "normal", "dependency"); }
        catch { }
    }

    /// <summary>Dispatch a failure/recovery alert after the result is classified: the dashboard's alert row here
    /// (a final failure only), the mail off the poll loop.</summary>
    private void FireAlert(long jobId, bool success, string? message)
    {
        if (!success) _runLog.Notify("failure", "Run failed", message, jobId);
        _ = Task.Run(() =>
        {
            try
            {
                var err = _email.SendJobAlert(jobId, success, message);
                if (err != null) { try { _runLog.Warn("alert", err, 0, jobId); } catch { } }
            }
            catch (Exception ex) { try { _runLog.Warn("alert", "alert dispatch error: " + ex.Message, 0, jobId); } catch { } }
        });
    }

    private void OnElapsed(object? sender, ElapsedEventArgs e)
    {
        // Elapsed fires on the thread pool and Start also calls this handler directly, so ticks
        // can overlap. A tick that finds another still running simply skips.
        if (_busy) return;
        _busy = true;
        // The system check and the service's update and remote-task steps run before the licence
        // gate, so they continue while the licence stops work.
        try
        {
            // The System check snapshot is maintained here as well, not just by the GUI.
            Health.SystemCheckScheduler.MaybeRunInBackground(_dbPath);

            // The Windows service checks for updates and runs remote tasks on its own.
            if (IsServiceProcess || _wasOwner) MaybeAutoUpdate();
            if (IsServiceProcess) RemoteTasks.RemoteTaskRunner.MaybeRun();

            // Licence gate first: an invalid / expired / grace-exceeded licence stops backups and restores.
            if (!LicenseAllowsWork()) return;

            // Only the elected owner launches work; everyone else is a passive viewer that polls the run store.
            if (!SchedulerLock.TryBecomeOwner())
            {
                _wasOwner = false;
                _scheduler.Note("agent tick: another process owns the scheduler; idle");
                return;
            }
            // True on the first owning tick after start, because _wasOwner begins false, and on
            // every tick that regains ownership.
            bool becameOwner = !_wasOwner;
            _wasOwner = true;

            ReclaimOrphanedRuns(includeMissing: becameOwner);

            // Promote due backoffs, enqueue due schedules, then process up to N runs concurrently.
            // Each queued/retry/recovery run is claimed atomically (single owner) and drained on a
            // thread-pool task; the cap is a worker setting (default 3, max 5).
            RunSpool.PromoteDue(_dbPath);
            // Schedules are matched against local time, unlike the UTC throttles.
            foreach (var jid in _scheduler.DueJobs(DateTime.Now)) RunSpool.Enqueue(_dbPath, jid, "normal", "schedule");
            int max = ReadWorkerCap();
            // Workers decrement this counter on other threads, so it is read with Volatile.Read.
            // With a cap of 3 and 2 runs in flight, at most one more run is claimed this tick.
            while (Volatile.Read(ref _running) < max)
            {
                var claimed = RunSpool.ClaimNext(_dbPath);
                if (claimed is null) break;
                // The counter is raised before the task starts so the next loop pass already
                // counts this run. The decrement sits in a finally, so a DrainOne that throws
                // still frees its slot.
                Interlocked.Increment(ref _running);
                var (spoolId, jobId, _, attempt) = claimed.Value;
                _ = Task.Run(() => { try { DrainOne(spoolId, jobId, attempt); } finally { Interlocked.Decrement(ref _running); } });
            }

            MaybeBackfillComplianceLog();
            MaybePruneComplianceLog();
            // Prime the run-context probe so the Dashboard overview opens quickly.
            try { Velocity.Services.RunContextProbe.Prime(_dbPath); } catch { }
            MaybeRevalidateLicense();
        }
        catch { }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Evaluate the licence gate. Returns true if the agent may service the queue this tick.
    /// On a change it logs; while not allowed it cancels queued runs once and, once no run is in flight,
    /// raises <see cref="LicenseHalted"/> once.</summary>
    private bool LicenseAllowsWork()
    {
        try
        {
            long now = Environment.TickCount64;
            // Re-verify at most once a minute while allowed; a failing verdict is re-evaluated every tick.
            if (_verdict is null || !_verdict.Allowed || !_lastGateTick.HasValue || now - _lastGateTick.Value >= 60_000)
            {
                _lastGateTick = now;
                var verdict = LicenseGate.Evaluate();
                if (!verdict.Allowed)
                {
                    // Before backups are stopped, let the server confirm the verdict, at most every
                    // 10 minutes and within a bounded timeout; a failure keeps the offline verdict.
                    if (!_lastServerRecheckTick.HasValue || now - _lastServerRecheckTick.Value >= 600_000)
                    {
                        // The stamp is set before the call, so a server check that fails or times
                        // out is not retried for 10 minutes. The call blocks this tick for up to
                        // srvSec seconds, e.g. a timeout setting of 30 gives 35 s and a setting of
                        // 2 gives the 10 s floor.
                        _lastServerRecheckTick = now;
                        int srvSec = Math.Max(10, AppSettings.TimeoutSeconds + 5);
                        try { verdict = LicenseGate.EvaluateWithServerAsync(TimeSpan.FromSeconds(srvSec)).GetAwaiter().GetResult(); }
                        catch { /* keep the offline verdict */ }
                    }
                }
                // The first evaluation always counts as a change, so an allowed first verdict also
                // clears any halt reason left in settings.
                bool changed = _verdict is null || _verdict.Allowed != verdict.Allowed || _verdict.Headline != verdict.Headline;
                _verdict = verdict;
                if (changed) OnLicenseVerdictChanged(verdict);
            }

            // The branch above always assigns the verdict when it is null, so it is non-null here.
            if (_verdict.Allowed) return true;

            // A licence-stopped client still checks for updates, more often, so it can heal itself.
            if (IsServiceProcess || _wasOwner) MaybeAutoUpdate(soon: true);

            // Pending rows are cancelled once per unavailable period. The latch is re-armed only
            // when an allowed verdict arrives.
            if (!_pendingCancelled)
            {
                _pendingCancelled = true;
                CancelPendingRuns(_verdict);
            }
            // Halt the machine only once no run is executing; an in-flight run finishes first.
            if (!_haltRaised && Volatile.Read(ref _running) == 0)
            {
                _haltRaised = true;
                _scheduler.Note("licence: no run in flight - halting agent (" + _verdict.Headline + ")");
                _runLog.Notify("license", "Backups and restores stopped: " + _verdict.Headline, _verdict.Detail);
                try { LicenseHalted?.Invoke(_verdict); } catch { }
            }
            return false;
        }
        catch (Exception ex)
        {
            try { _scheduler.Note("licence gate error: " + ex.Message); } catch { }
            return false; // fail safe: a broken gate must not run unlicensed
        }
    }

    private void OnLicenseVerdictChanged(LicenseVerdict v)
    {
        if (v.Allowed)
        {
            // Licence (re)gained: clear the stop latches so the next unavailable period cancels and halts afresh.
            _pendingCancelled = false;
            _haltRaised = false;
            try { SettingsStore.Set(_dbPath, LicenseHaltKey, ""); } catch { } // lets the notifier retract its alert
            _scheduler.Note("licence: " + v.Headline + (v.InPostExpiryGrace ? " - " + v.Detail : ""));
            if (v.InPostExpiryGrace) { try { _runLog.Warn("license", v.ToString()); } catch { } }
        }
        else
        {
            // Violation: stop creating backups and restores, and record the reason so the notifier can
            // alert the user and Details can show why.
            string reason = v.ToString();
            _scheduler.Note("licence: NOT ALLOWED - " + reason);
            try { _runLog.Error("license", "Backups and restores stopped: " + reason); } catch { }
            // Stored as "yyyy-MM-dd HH:mm:ss|headline|detail" in UTC. The invariant culture keeps
            // the text independent of the machine locale.
            try { SettingsStore.Set(_dbPath, LicenseHaltKey, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "|" + v.Headline + "|" + v.Detail); } catch { }
        }
    }

    /// <summary>Cancel run requests that have not started, using the existing spool cancellation state.</summary>
    private void CancelPendingRuns(LicenseVerdict v)
    {
        try
        {
            using var con = VelocityDb.Open(_dbPath, false, false);
            con.Open();
            // SQLite waits up to 30 s for a lock held by another connection instead of failing at
            // once with SQLITE_BUSY.
            using (var wp = con.CreateCommand()) { wp.CommandText = "PRAGMA busy_timeout=30000;"; wp.ExecuteNonQuery(); }
            using var cmd = con.CreateCommand();
            // Rows in any other state, including a run already executing, are left untouched, so
            // in-flight runs finish.
            cmd.CommandText = "UPDATE spool SET state='cancelled', last_error=$e WHERE state IN ('queued','delayed','retry','recovery');";
            cmd.Parameters.AddWithValue("$e", "Not run - " + v.Headline);
            int n = cmd.ExecuteNonQuery();
            if (n > 0) _scheduler.Note($"licence: cancelled {n} pending run request(s)");
        }
        catch (Exception ex)
        {
            try { _scheduler.Note("licence: could not cancel pending runs: " + ex.Message); } catch { }
        }
    }

    /// <summary>Read the worker pool cap (setting "worker.max", 1..5, default 3).</summary>
    private int ReadWorkerCap()
    {
        // "8" gives 5, "0" gives 1, and unparsable text gives 3.
        try { var m = SettingsStore.Get(_dbPath, "worker.max", "3"); if (int.TryParse(m, out var v)) return Math.Clamp(v, 1, 5); } catch { }
        return 3;
    }

    private void ReclaimOrphanedRuns(bool includeMissing)
    {
        try
        {
            // includeMissing=true only on the ownership handoff; same-owner ticks pass false so they do not reclaim another worker's live run.
            var reclaimed = RunSpool.ReclaimOrphansDetailed(_dbPath, staleSeconds: 20, includeMissing: includeMissing);
            foreach (var (jid, retried) in reclaimed)
                _runLog.Warn("reclaim",
                    retried ? "Recovered a run stranded by a stopped agent/service; marked interrupted and queued to run again in 3 minutes."
                          : "Recovered a run stranded by a stopped agent/service; marked interrupted (not re-run: stop was requested or no attempts left).",
                    jobId: jid);
            // Job 4 requeued and job 7 not requeued read "[4+requeued,7]".
            if (reclaimed.Count > 0) _scheduler.Note($"reclaimed {reclaimed.Count} orphaned run(s): [{string.Join(",", reclaimed.ConvertAll(r => r.jobId + (r.retried ? "+requeued" : "")))}]");
        }
        catch (Exception ex) { _scheduler.Note("reclaim error: " + ex.Message); }
    }

    /// <summary>Flag this job's not yet flagged VSS issues as still occurring after the automatic retry.</summary>
    private void MarkVssIssueAfterRetry(long jobId)
    {
        try
        {
            foreach (var issue in Health.VssIssueStore.List(_dbPath))
            {
                if (issue.JobId == jobId && !issue.AfterRetry)
                {
                    issue.AfterRetry = true;
                    Health.VssIssueStore.Record(issue, _dbPath);
                }
            }
        }
        catch { }
    }

    private void DrainOne(long spoolId, long jobId, int attempt)
    {
        // Seed the live-status record before the runner starts so the dashboard shows "Starting…"
        // instead of the previous run's stage.
        RunStatusStore.Write(new RunStatus
        {
            JobId = jobId,
            Stage = "queued",
            StepTitle = "Starting…",
            Active = true,
            UpdatedUtc = DateTime.UtcNow.ToString("o"),
        });

        RunResult run;
        using (var cancelCts = new CancellationTokenSource())
        using (var poll = new Timer(250) { AutoReset = true })
        {
            long lastBeat = Environment.TickCount64;
            poll.Elapsed += (_, _) =>
            {
                try { if (RunSpool.IsCancelRequested(_dbPath, spoolId)) cancelCts.Cancel(); }
                catch { }
                // Keep the live-status record fresh while the run is going.
                long nowTick = Environment.TickCount64;
                // Polling runs every 250 ms, but the heartbeat is written only every 4000 ms, i.e.
                // roughly every 16th poll.
                if (nowTick - lastBeat >= 4000)
                {
                    lastBeat = nowTick;
                    try { RunStatusStore.Touch(jobId); } catch { }
                }
            };
            poll.Start();
            KeepAwake.Begin();
            try { run = _runner.RunJob(jobId, cancelCts.Token, spoolId, attempt); }
            catch (OperationCanceledException) { run = new RunResult(false, 0, "Cancelled by user", Cancelled: true); }
            catch (Exception ex) { run = new RunResult(false, 0, ex.Message); }
            finally { KeepAwake.End(); try { poll.Stop(); } catch { } }
        }

        // Retry classification: disabled jobs and non-transient failures stop immediately; transient
        // ones back off exponentially. DelayBefore(attempt +1) is the wait before attempt number attempt + 1.
        var policy = RetryPolicyStore.Resolve(_dbPath, jobId);
        // MaxAttempts of 0 or less still allows one attempt. With a cap of 1, attempt 1 is final.
        var cap = Math.Max(1, policy.MaxAttempts);
        if (run.ExecutionId != 0) _recorder.StampAttempt(run.ExecutionId, attempt, cap);

        // Cancellation is handled before the VSS and success checks. A cancelled run is never
        // retried and raises no alert.
        if (run.Cancelled)
        {
            RunSpool.MarkCancelled(_dbPath, spoolId);
            _runLog.Warn("cancel", $"Attempt {attempt}/{cap} cancelled by user", jobId: jobId, executionId: run.ExecutionId);
            return;
        }

        // A run that succeeded without Volume Shadow Copy skipped locked files. Outside an interactive
        // session it is retried once; the marker on the spool error tells the retry apart.
        if (run.Success && run.RetryVss)
        {
            // A VSS retry is scheduled with an error starting with the marker, so finding the
            // marker here means this run is that retry. That limits it to a single retry.
            bool alreadyRetried = (RunSpool.LastError(_dbPath, spoolId) ?? "").StartsWith(VssRetryMarker, StringComparison.Ordinal);
            if (!alreadyRetried && !System.Environment.UserInteractive)
            {
                RunSpool.ScheduleRetry(_dbPath, spoolId, TimeSpan.FromMinutes(15), VssRetryMarker + " locked files were skipped; running again in 15 minutes");
                _runLog.Warn("vss", $"Attempt {attempt}: Volume Shadow Copy could not be used, so locked files were skipped. The backup will run once more in 15 minutes.", jobId: jobId, executionId: run.ExecutionId);
                return;
            }

            // After logging, control falls through to the success path. The run is completed as a
            // success, an alert is sent and dependents are enqueued.
            _runLog.Error("vss", alreadyRetried
                ? "Volume Shadow Copy still could not be used after the retry; locked files were not backed up in this run. Check the System check (Help > System check) and the Windows 'Volume Shadow Copy' service."
                : "Volume Shadow Copy could not be used; locked files were not backed up in this run (no automatic retry when running inside the app). Check the System check (Help > System check).", jobId: jobId, executionId: run.ExecutionId);
            if (alreadyRetried) MarkVssIssueAfterRetry(jobId);
        }

        if (run.Success)
        {
            RunSpool.Complete(_dbPath, spoolId, success: true);
            FireAlert(jobId, true, null); // recovery notice if the job had been failing
            EnqueueDependents(jobId);
            return;
        }

        // An ExecutionId of 0 is treated as a run that never started. Such a run is never retried
        // and raises no alert.
        bool wasExecutionFailure = run.ExecutionId != 0;
        // When TransientOnly is off, every failure message counts as retryable.
        bool transientOk = !policy.TransientOnly || RetryClassifier.IsTransient(run.Message);
        // With a cap of 3, attempts 1 and 2 can be retried and attempt 3 is final.
        bool willRetry = wasExecutionFailure && policy.Enabled && transientOk && !run.Fatal && attempt < cap;
        if (willRetry)
        {
            var backoff = policy.DelayBefore(attempt + 1);
            RunSpool.ScheduleRetry(_dbPath, spoolId, backoff, run.Message);
            // This label is informational. With TransientOnly off, a non-transient failure is
            // still retried and logged as non-transient.
            var kind = RetryClassifier.IsTransient(run.Message) ? "transient" : "non-transient";
            _runLog.Warn("retry", $"Attempt {attempt}/{cap} failed ({kind}): {Short(run.Message)}; retry in {Human(backoff)}", jobId: jobId, executionId: run.ExecutionId);
        }
        else
        {
            RunSpool.Fail(_dbPath, spoolId, run.Message);
            if (wasExecutionFailure)
            {
                _recorder.MarkFinalFailure(run.ExecutionId);
                // The first matching reason wins: fatal, then non-transient, then exhausted
                // attempts, otherwise retries are disabled in the policy.
                var reason = run.Fatal ? "unrecoverable error"
                           : (!transientOk ? "permanent error"
                           : (attempt >= cap ? $"retries exhausted ({attempt}/{cap})"
                           : "retry disabled"));
                _runLog.Error("retry", $"Attempt {attempt}/{cap} failed; {reason} — permanent failure: {Short(run.Message)}", jobId: jobId, executionId: run.ExecutionId);
                FireAlert(jobId, false, run.Message); // failure alert on the final outcome only, not transient retries
            }
            else
            {
                _runLog.Error("retry", "Run not started: " + Short(run.Message), jobId: jobId);
            }
        }
    }

    private static string Short(string? msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) return "(no detail)";
        msg = msg.Replace("\r", " ").Replace("\n", " ").Trim();
        // A 200-character message becomes its first 157 characters plus "…".
        return msg.Length > 160 ? msg[..157] + "…" : msg;
    }

    private static string Human(TimeSpan d)
    {
        // 36 h gives "1.5d", 90 min gives "1.5h", 90 s gives "1.5m", and 45 s gives "45s".
        if (d.TotalDays >= 1) return $"{d.TotalDays:0.#}d";
        if (d.TotalHours >= 1) return $"{d.TotalHours:0.#}h";
        if (d.TotalMinutes >= 1) return $"{d.TotalMinutes:0.#}m";
        return $"{d.TotalSeconds:0}s";
    }
}
