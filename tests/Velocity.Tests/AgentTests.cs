/*
 * Drives the scheduling and running path without the window: jobs are written through
 * SqliteJobWriter, then put through ScheduleService, ScheduleAgent, ScheduledRunner, RunSpool,
 * RetryPolicyStore, JobDependencyStore, SystemChecker and BundleInspector. Each outcome is read
 * back with raw SQL through Scalar, filtered by the job or execution id the test itself created.
 * Each test works in its own temporary folder, removed in Dispose, while its rows stay in the
 * shared workspace database.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Velocity.Engine;
using Velocity.Licensing;
using Velocity.Services;
using Velocity.Services.Health;

namespace Velocity.Tests;

/// <summary>
/// Runs without the window: due schedules, the agent's licence gate, the runner (jobs written as the
/// window writes them, run against the workspace database), the agent's retry step, the system check
/// and the database restore chain. No licence verifies here, so the agent never gets past its gate;
/// work behind the gate is driven from the runner on.
/// </summary>
[Collection("workspace")]
public sealed class AgentTests : IDisposable
{
    private static string Ws => VelocityPaths.WorkspaceDb;
    private readonly WorkspaceFixture _ws;
    /// <summary>
    /// xUnit builds a new instance for every test, so every test gets a fresh folder for its
    /// sources, destinations and blocking files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vt-agent-").FullName;

    public AgentTests(WorkspaceFixture ws) { _ws = ws; }

    /// <summary>
    /// Errors from the delete are swallowed, so a leftover file that is still held open cannot fail
    /// a test whose assertions already passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>
    /// Builds a file backup job and returns its id. The folders go in as a JSON array of
    /// SourcePathEntry under the "paths" key, and the local destination goes under "path".
    /// </summary>
    private static long FileJob(SqliteJobWriter w, string name, string dest, params string[] folders)
    {
        long job = w.CreateJob(new JobDraft
        {
            Name = name, DataKind = "file",
            Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config =
            {
                ["paths"] = JsonSerializer.Serialize(folders.Select(f => new SourcePathEntry { Path = f }).ToList())
            } },
        });
        w.SetDestination(job, new EndpointSpec { ProviderId = "local", Config = { ["path"] = dest } }, "destination");
        return job;
    }

    /// <summary>
    /// Opens a new connection for each query, so it sees whatever the runner or agent wrote. The
    /// SQL must use $id as its only parameter.
    /// </summary>
    private static object? Scalar(string sql, long id)
    {
        using var c = VelocityDb.Open(Ws);
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar();
    }

    [Fact]
    public void Schedules_fall_due_once_at_their_times_on_the_days_they_name()
    {
        // Only this test uses a fresh database from the fixture, so no schedules saved by other
        // tests can fall due here.
        var db = _ws.NewDb();
        var w = new SqliteJobWriter(db);
        long Job(string name, ScheduleSpec s, bool enabled = true)
        {
            long id = w.CreateJob(new JobDraft { Name = name, DataKind = "file" });
            w.SaveSchedule(id, s);
            if (!enabled) w.SetScheduleEnabled(id, false);
            return id;
        }
        // As the scheduler dialog writes them: weekdays 0 = Monday, times "HH:mm:ss", lower-case ordinals.
        long daily = Job("daily", new ScheduleSpec { Frequency = "daily", Times = { "10:00:00" } });
        // Under the numbering above, 1 is bit 0 (Monday) and 16 is bit 4 (Friday).
        long monFri = Job("mon+fri", new ScheduleSpec { Frequency = "weekly", WeekdaysMask = 1 | 16, Times = { "08:30:00" } });
        long monthly = Job("1st+15th", new ScheduleSpec { Frequency = "monthly", MonthDaysCsv = "1,15", Times = { "12:00:00" } });
        // With 0 as Monday, NthWeekday 4 is Friday.
        long thirdFri = Job("third friday", new ScheduleSpec { Frequency = "nth_weekday", Ordinal = "third", NthWeekday = 4, Times = { "18:00:00" } });
        long lastFri = Job("last friday", new ScheduleSpec { Frequency = "nth_weekday", Ordinal = "last", NthWeekday = 4, Times = { "18:00:00" } });
        Job("disabled", new ScheduleSpec { Frequency = "daily", Times = { "10:00:00" } }, enabled: false);

        var s = new ScheduleService(db);
        // DueJobs keeps state between calls: the same 10:00 slot is due at 10:00:04 and no longer
        // at 10:00:09. The asserts below therefore form one timeline, and their order matters.
        long[] Due(string local) => s.DueJobs(DateTime.ParseExact(local, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Order().ToArray();

        // 2026-05-14 is a Thursday, the 15th the third Friday of May, the 29th its last.
        Assert.Empty(Due("2026-05-14 00:00:00"));
        // The daily 10:00 slot has passed since the first call. Thursday is neither Monday nor
        // Friday, so monFri does not fire.
        Assert.Equal(new[] { daily }, Due("2026-05-14 23:59:59"));
        Assert.Empty(Due("2026-05-15 08:29:59"));
        Assert.Equal(new[] { monFri }, Due("2026-05-15 08:30:00"));
        // This is the first call since the 15th's 10:00 slot passed, so daily fires here and only
        // here.
        Assert.Equal(new[] { daily }, Due("2026-05-15 10:00:04"));
        Assert.Empty(Due("2026-05-15 10:00:09"));
        // The clock goes back (daylight saving's fall-back): the repeated slot does not fire again.
        Assert.Empty(Due("2026-05-15 09:30:00"));
        Assert.Empty(Due("2026-05-15 10:00:01"));
        // The 15th is both a listed day of the month and the third Friday, so by 23:59:59 both the
        // 12:00 slot and the 18:00 slot have passed.
        Assert.Equal(new[] { monthly, thirdFri }, Due("2026-05-15 23:59:59"));
        // After a gap (no agent running), each job with a missed slot fires once.
        Assert.Equal(new[] { daily, monFri, lastFri }, Due("2026-05-29 18:00:00"));
        // A clock that was days ahead is put right: the schedules go on from the corrected time.
        Assert.Empty(Due("2026-05-20 09:00:00"));
        // Once the clock is corrected back to the 20th, the next 10:00 after it fires again.
        Assert.Equal(new[] { daily }, Due("2026-05-20 10:00:00"));
    }

    [Fact]
    public void Agent_without_a_licence_cancels_queued_runs_and_halts_without_running_them()
    {
        var w = new SqliteJobWriter();
        long job = FileJob(w, "Unlicensed", Path.Combine(_dir, "dest"), _dir);
        // This queued run is what the licence gate must cancel. The last argument is stored in the
        // spool's trigger column, as the dependency test below reads back.
        RunSpool.Enqueue(Ws, job, "high", "manual");

        var agent = new ScheduleAgent();
        LicenseVerdict? halted = null;
        agent.LicenseHalted += v => halted = v;
        agent.Start(3600);   // the first tick runs inside Start
        agent.Stop();

        Assert.NotNull(halted);
        Assert.False(halted!.Allowed);
        // The cancelled row's last_error is built from the verdict's headline, so this assertion
        // follows the licence text, whatever it says.
        Assert.Equal("cancelled|Not run - " + halted.Headline, Scalar("SELECT state || '|' || last_error FROM spool WHERE job_id=$id;", job));
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM executions WHERE job_id=$id;", job));
        // The halt is recorded as a setting whose value begins with the UTC date.
        Assert.StartsWith(DateTime.UtcNow.ToString("yyyy-MM-dd"), SettingsStore.Get(Ws, ScheduleAgent.LicenseHaltKey));
    }

    [Fact]
    public void Runner_backs_up_a_job_written_by_the_window_and_a_restore_job_brings_it_back()
    {
        var src = Directory.CreateDirectory(Path.Combine(_dir, "src")).FullName;
        Directory.CreateDirectory(Path.Combine(src, "docs", "sub"));
        Directory.CreateDirectory(Path.Combine(src, "pics"));
        File.WriteAllText(Path.Combine(src, "docs", "a.txt"), "alpha");
        // The pattern (byte)(i * 7) wraps around modulo 256, which gives a 70,000-byte binary file
        // next to the short text files.
        File.WriteAllBytes(Path.Combine(src, "docs", "sub", "b.bin"), Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray());
        File.WriteAllText(Path.Combine(src, "pics", "c.jpg"), "jpeg");
        var dest = Path.Combine(_dir, "dest");
        var w = new SqliteJobWriter();
        long job = FileJob(w, "Agent files", dest, Path.Combine(src, "docs"), Path.Combine(src, "pics"));
        w.SaveSettings(job, new SettingsSpec { BackupMode = "full", ZipPassword = "s3cret", EncryptNames = true, VerifyAfter = true });

        var run = new ScheduledRunner().RunJob(job);

        Assert.True(run.Success, run.Message);
        // Assert.Single also proves that exactly one archive was written, at whatever depth under
        // dest.
        var archive = Assert.Single(Directory.GetFiles(dest, "*.7z", SearchOption.AllDirectories));
        Assert.StartsWith("Agent files_", Path.GetFileName(archive));
        Assert.True(SevenZipPacker.IsEncrypted(archive));
        // The join runs from the execution through its backup set to its archive. It proves the
        // run was recorded as a full backup of exactly this file.
        Assert.Equal("success|full|" + Path.GetFileName(archive), Scalar("SELECT e.status || '|' || s.type || '|' || a.file_name FROM executions e " +
            "JOIN backup_sets s ON s.execution_id=e.id JOIN archives a ON a.backup_set_id=s.id WHERE e.id=$id;", run.ExecutionId));
        Assert.Equal("Agent files|backup|success", Scalar("SELECT job_name || '|' || direction || '|' || status FROM compliance_log WHERE execution_id=$id;", run.ExecutionId));

        // The restore job has no password of its own: the backup job's is found through the sidecar.
        var target = Path.Combine(_dir, "restored");
        long restore = w.CreateJob(new JobDraft
        {
            Name = "Agent restore", Direction = "restore", DataKind = "file",
            Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["archivePath"] = archive } },
        });
        w.SetDestination(restore, new EndpointSpec { ProviderId = "local", Config = { ["path"] = target } }, "destination");

        // The restore job's source is the archive path alone; its target is a folder that does not
        // exist yet.
        var back = new ScheduledRunner().RunJob(restore);

        Assert.True(back.Success, back.Message);
        // The relative path from src keeps the docs and pics prefixes, so the restore must
        // recreate both folders under target with identical bytes.
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(target, Path.GetRelativePath(src, f))));
        Assert.Equal("restore|success", Scalar("SELECT direction || '|' || status FROM executions WHERE id=$id;", back.ExecutionId));
    }

    [Fact]
    public void A_job_without_a_source_fails_with_its_message_and_a_failed_run_is_retried_per_the_jobs_policy()
    {
        var w = new SqliteJobWriter();
        var runner = new ScheduledRunner();
        // A job with no source fails with execution id 0, before any execution is recorded.
        Assert.Equal(new RunResult(false, 0, "no source paths configured"), runner.RunJob(w.CreateJob(new JobDraft { Name = "No source", DataKind = "file" })));

        // The destination folder cannot be made: a file of that name is in the way.
        var blocked = Path.Combine(_dir, "blocked");
        // An empty file at the destination path is what makes creating the destination folder
        // fail.
        File.WriteAllText(blocked, "");
        long job = FileJob(w, "Blocked destination", blocked, _dir);
        var run = runner.RunJob(job);
        Assert.False(run.Success, run.Message + "|" + run.ExecutionId);
        Assert.Equal("failed|" + run.Message, Scalar("SELECT status || '|' || message FROM executions WHERE id=$id;", run.ExecutionId));

        // Two attempts with a single two-hour delay: the first failure puts the run back by 120
        // minutes, and the second ends it.
        RetryPolicyStore.SaveJobPolicy(Ws, job, new RetryPolicy { MaxAttempts = 2, Delays = new() { "2h" } }.ToJson());
        RunSpool.Enqueue(Ws, job, "critical", "manual");
        var (spool, claimedJob, _, attempt) = RunSpool.ClaimNext(Ws)!.Value;
        Assert.Equal((job, 1), (claimedJob, attempt));
        // DrainOne is private and is found by name, so renaming it makes GetMethod return null and
        // the test fail with a null reference. Its arguments are the spool id, the job id and the
        // attempt number.
        var drain = typeof(ScheduleAgent).GetMethod("DrainOne", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var agent = new ScheduleAgent();

        drain.Invoke(agent, new object[] { spool, job, 1 });
        // The julianday difference is in days; multiplied by 1440 it gives minutes. Rounding
        // absorbs the moments the call took, so two hours reads as 120.
        Assert.Equal("delayed|120", Scalar("SELECT state || '|' || CAST(round((julianday(run_after) - julianday('now')) * 1440) AS INTEGER) FROM spool WHERE id=$id;", spool));
        // The second call passes attempt 2, which equals MaxAttempts, so no further retry is
        // scheduled.
        drain.Invoke(agent, new object[] { spool, job, 2 });
        Assert.Equal("failed", Scalar("SELECT state FROM spool WHERE id=$id;", spool));
        // The latest execution records attempt 2 of 2, with final_failure stored as 1.
        Assert.Equal("2|2|1", Scalar("SELECT attempt || '|' || max_attempts || '|' || final_failure FROM executions WHERE job_id=$id ORDER BY id DESC LIMIT 1;", job));
    }

    [Fact]
    public void A_successful_run_queues_the_jobs_that_run_after_it()
    {
        var w = new SqliteJobWriter();
        var src = Directory.CreateDirectory(Path.Combine(_dir, "chain-src")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "a");
        long first = FileJob(w, "First", Path.Combine(_dir, "chain-out"), src);
        long after = FileJob(w, "After", Path.Combine(_dir, "chain-out2"), src);
        // This makes "After" depend on "First": a success of "First" should queue "After".
        JobDependencyStore.SetRunAfter(after, first);

        RunSpool.Enqueue(Ws, first, "high", "manual");
        var (spool, job, _, attempt) = RunSpool.ClaimNext(Ws)!.Value;
        typeof(ScheduleAgent).GetMethod("DrainOne", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(new ScheduleAgent(), new object[] { spool, job, attempt });

        Assert.Equal("done", Scalar("SELECT state FROM spool WHERE id=$id;", spool));
        // The dependent job is only queued, with trigger "dependency"; draining "First" does not
        // run it.
        Assert.Equal("queued|dependency", Scalar("SELECT state || '|' || trigger FROM spool WHERE job_id=$id;", after));
    }

    [Fact]
    public void System_check_reports_each_item_with_its_status_and_leaves_remote_storage_to_the_full_check()
    {
        var w = new SqliteJobWriter();
        long job = w.CreateJob(new JobDraft { Name = "Ftp job", DataKind = "file" });
        using (var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            l.Start();
            // Binding to port 0 gets a free port from the OS. Stopping the listener right away
            // leaves a port nothing listens on, so the FTP check cannot connect.
            int closed = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            w.SetDestination(job, new EndpointSpec { ProviderId = "ftp", Name = "Closed ftp", Config = { ["host"] = "127.0.0.1", ["port"] = closed.ToString(), ["root"] = "/" } }, "destination");
        }

        var seen = new List<CheckResult>();
        // The quick check reports each item through the callback as it goes. The full check, asked
        // for with true, also tries remote storage.
        var quick = SystemChecker.Run(false, CancellationToken.None, seen.Add);
        var full = SystemChecker.Run(true);

        Assert.Equal(quick.Items, seen);
        CheckResult Item(SystemCheckReport r, string title) => Assert.Single(r.Items, i => i.Title == title);
        var svc = Item(quick, "Velocity service installed");
        // The service is reported as an essential failure, with "service.install" as its fix
        // action.
        Assert.Equal((CheckStatus.Fail, "service.install", true), (svc.Status, svc.FixAction, svc.Essential));
        Assert.Equal(CheckStatus.Skip, Item(quick, "Velocity service running").Status);
        Assert.Equal(CheckStatus.Fail, Item(quick, "Licence allows backups").Status);
        Assert.Equal(CheckStatus.Ok, Item(quick, "Workspace database").Status);
        // The quick check skips remote storage; only the full check tries the closed port and
        // fails.
        Assert.Equal(CheckStatus.Skip, Item(quick, "Storage: Closed ftp").Status);
        Assert.Equal(CheckStatus.Fail, Item(full, "Storage: Closed ftp").Status);
        Assert.Contains("FAIL  Velocity service installed", full.ToText());
        Assert.True(full.HasProblems);
    }

    [Fact]
    public void Bundle_names_give_the_restore_chain_full_plus_differential_or_full_plus_logs()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "bundles")).FullName;
        // The names follow the pattern database_type_yyyyMMdd_HHmmss. "Other" belongs to another
        // database, and the 9 May log is older than any full backup.
        foreach (var n in new[] { "Sales_full_20260510_200000", "Sales_log_20260510_203000", "Sales_copyonly_20260510_210000",
                     "Sales_log_20260510_213000", "Sales_differential_20260510_220000", "Sales_log_20260510_233000",
                     "Sales_full_20260511_010000", "Other_full_20260510_215000", "Sales_log_20260509_230000" })
            File.WriteAllText(Path.Combine(folder, n + ".7z"), "");
        // Each link is given as its archive name without extension plus its type. The copy-only
        // bundle is reported with type full.
        string[] Chain(string name) => BundleInspector.ResolveChain(folder, null!, Path.Combine(folder, name), name, out _)!
            .Select(p => Path.GetFileNameWithoutExtension(p.ArchiveName) + ":" + p.Type).ToArray();

        // A copy-only full starts no differential chain; a log chain may start from it.
        Assert.Equal(new[] { "Sales_full_20260510_200000:full", "Sales_differential_20260510_220000:differential" },
            Chain("Sales_differential_20260510_220000.7z"));
        // The log chain starts from the latest full-type bundle before it, the copy-only one at
        // 21:00. It skips the 20:30 log before that point and the differential.
        Assert.Equal(new[] { "Sales_copyonly_20260510_210000:full", "Sales_log_20260510_213000:log", "Sales_log_20260510_233000:log" },
            Chain("Sales_log_20260510_233000.7z"));
        Assert.Equal(new[] { "Sales_full_20260511_010000:full" }, Chain("Sales_full_20260511_010000.7z"));
        // No full bundle comes before the 9 May log, so there is no chain, and the problem text
        // names the missing base full backup.
        Assert.Null(BundleInspector.ResolveChain(folder, null!, Path.Combine(folder, "Sales_log_20260509_230000.7z"), "Sales_log_20260509_230000.7z", out var problem));
        Assert.Contains("base full backup", problem);
    }
}
