/*
 * Holds the shared workspace fixture and the database tests that depend on it. WorkspaceFixture
 * moves any existing workspace database and its side files aside, runs DatabaseBootstrap.Ensure
 * once, and on Dispose deletes its copies and restores the saved files. NewDb gives a test a
 * private copy of the bootstrapped database, so most tests can write freely and run in any order.
 * Tests that touch VelocityPaths.WorkspaceDb directly move the file aside themselves and put it
 * back in a finally block.
 */
using Microsoft.Data.Sqlite;
using Velocity.Engine;
using Velocity.Services;

namespace Velocity.Tests;

/// <summary>
/// Tests that use the machine-wide workspace (VelocityPaths.WorkspaceDb has no override) run in this
/// collection: one at a time, after the parallel tests. The fixture keeps an existing workspace
/// database aside, bootstraps a fresh one and puts the old one back at the end.
/// </summary>
[CollectionDefinition("workspace", DisableParallelization = true)]
public sealed class WorkspaceCollection : ICollectionFixture<WorkspaceFixture> { }

public sealed class WorkspaceFixture : IDisposable
{
    /// <summary>
    /// The main file plus the WAL, SHM and plaintext-backup companions. Move and Dispose always
    /// handle all four together, so a stale WAL is never paired with another main file.
    /// </summary>
    private static readonly string[] Suffixes = { "", "-wal", "-shm", ".plain.bak" };
    /// <summary>
    /// Where the pre-existing workspace waits while the collection runs.
    /// </summary>
    private readonly string _keep = VelocityPaths.WorkspaceDb + ".testkeep";
    /// <summary>
    /// Copies made by NewDb, which are deleted on Dispose.
    /// </summary>
    private readonly List<string> _temp = new();

    /// <summary>What the first DatabaseBootstrap.Ensure() returned (false = it created the workspace).</summary>
    public bool FirstEnsureFoundExisting { get; }

    public WorkspaceFixture()
    {
        Move(VelocityPaths.WorkspaceDb, _keep);
        try
        {
            FirstEnsureFoundExisting = DatabaseBootstrap.Ensure();
            // Compliance rows read the site settings here; no public-IP lookups from tests.
            SettingsStore.SetBool(VelocityPaths.WorkspaceDb, RunContextProbe.KeyGeoLookup, false);
        }
        catch
        {
            // Puts the saved workspace back before the exception propagates. A fixture whose
            // constructor threw is never constructed, so no later Dispose would run.
            Dispose();
            throw;
        }
    }

    /// <summary>A private copy of the bootstrapped workspace database.</summary>
    public string NewDb()
    {
        // Closes pooled connections first so that no open handle holds the file during the
        // checkpoint and copy.
        SqliteConnection.ClearAllPools();
        var path = Path.Combine(Path.GetTempPath(), "velocity-test-" + Guid.NewGuid().ToString("n") + ".db");
        using (var c = VelocityDb.Open(VelocityPaths.WorkspaceDb))
        using (var cmd = c.CreateCommand())
        {
            // The TRUNCATE checkpoint folds the WAL into the main file, so copying the main file
            // alone carries every committed change.
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cmd.ExecuteNonQuery();
        }
        File.Copy(VelocityPaths.WorkspaceDb, path);
        _temp.Add(path);
        return path;
    }

    /// <summary>
    /// For each suffix, deletes the target and then moves the source if it exists. A missing source
    /// therefore only deletes the target, and a missing target is simply created.
    /// </summary>
    public static void Move(string from, string to)
    {
        SqliteConnection.ClearAllPools();
        foreach (var s in Suffixes)
        {
            if (File.Exists(to + s)) File.Delete(to + s);
            if (File.Exists(from + s)) File.Move(from + s, to + s);
        }
    }

    /// <summary>
    /// Best effort: deletion failures are swallowed so that the original workspace is still moved
    /// back at the end.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var p in _temp) try { File.Delete(p); } catch { }
        foreach (var s in Suffixes) try { File.Delete(VelocityPaths.WorkspaceDb + s); } catch { }
        Move(_keep, VelocityPaths.WorkspaceDb);
    }
}

[Collection("workspace")]
public class DatabaseTests
{
    private readonly WorkspaceFixture _ws;
    public DatabaseTests(WorkspaceFixture ws) { _ws = ws; }

    /// <summary>
    /// Runs one statement with named parameters and returns the first column of the first row, with
    /// DBNull mapped to null. The tests also pass an UPDATE here and ignore the result.
    /// </summary>
    private static object? Scalar(string db, string sql, params (string, object)[] args)
    {
        using var c = VelocityDb.Open(db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        var value = cmd.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Convert.ToInt64 turns a null result, such as MAX over no rows, into 0.
    /// </summary>
    private static long Count(string db, string sql, params (string, object)[] args) => Convert.ToInt64(Scalar(db, sql, args));

    /// <summary>
    /// Fingerprints every schema object and the whole migration history, including applied_at,
    /// joined by '#'. A repeat Ensure that reapplied a migration or changed any object would change
    /// this string.
    /// </summary>
    private static string SchemaDump(string db)
    {
        using var c = VelocityDb.Open(db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT group_concat(type || ':' || name || ':' || COALESCE(sql,''), '|') FROM (SELECT * FROM sqlite_master ORDER BY name);" +
                          "SELECT group_concat(version || '/' || name || '/' || applied_at, '|') FROM schema_migrations;";
        using var r = cmd.ExecuteReader();
        r.Read(); var schema = r.GetString(0);
        r.NextResult(); r.Read();
        return schema + "#" + r.GetString(0);
    }

    /// <summary>
    /// Opens with no key and no pooling. Reading sqlite_master fails on a file that is not plain
    /// SQLite, so false means the file is encrypted.
    /// </summary>
    private static bool OpensWithoutKey(string db)
    {
        try
        {
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString());
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
            cmd.ExecuteScalar();
            return true;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// Creates a job with a file source, an empty paths list and no destination, and returns its
    /// id.
    /// </summary>
    private static long NewJob(string db, string name = "job", string kind = "file")
        => new SqliteJobWriter(db).CreateJob(new JobDraft
        {
            Name = name, DataKind = kind,
            Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["paths"] = "[]" } }
        });

    [Fact]
    public void Ensure_creates_an_encrypted_workspace_at_the_latest_migration_and_a_second_run_changes_nothing()
    {
        var db = VelocityPaths.WorkspaceDb;
        // False because the fixture moved the workspace aside before its first Ensure, so that
        // Ensure had to create the database.
        Assert.False(_ws.FirstEnsureFoundExisting);
        Assert.True(VelocityDb.IsEncryptedWithOurKey(db));
        Assert.False(OpensWithoutKey(db));
        // 18 is the expected latest migration, which the plaintext-conversion test checks as well.
        Assert.Equal(18L, Count(db, "SELECT MAX(version) FROM schema_migrations;"));
        Assert.Equal(1L, Count(db, "SELECT COUNT(*) FROM sqlite_master WHERE name='announcements';"));
        Assert.Equal(1L, Count(db, "SELECT COUNT(*) FROM retry_policy_global WHERE id=1;"));

        // A second Ensure on an existing database returns true and must leave the schema and the
        // migration history unchanged.
        var before = SchemaDump(db);
        Assert.True(DatabaseBootstrap.Ensure());
        Assert.Equal(before, SchemaDump(db));
    }

    [Fact]
    public void Ensure_converts_a_plaintext_workspace_and_keeps_its_rows()
    {
        var db = VelocityPaths.WorkspaceDb;
        var aside = db + ".testaside";
        WorkspaceFixture.Move(db, aside);
        try
        {
            // Writes an unencrypted database with one settings row at the workspace path. Pooling
            // is off so the file is released when the connection is disposed.
            using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString()))
            {
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT); INSERT INTO settings VALUES ('k', 'plain');";
                cmd.ExecuteNonQuery();
            }

            // Ensure must encrypt the file, keep a .plain.bak copy, preserve the row and migrate
            // it to the latest version.
            Assert.True(DatabaseBootstrap.Ensure());

            Assert.True(VelocityDb.IsEncryptedWithOurKey(db));
            Assert.False(OpensWithoutKey(db));
            Assert.True(File.Exists(db + ".plain.bak"));
            Assert.Equal("plain", SettingsStore.Get(db, "k"));
            Assert.Equal(18L, Count(db, "SELECT MAX(version) FROM schema_migrations;"));
        }
        finally
        {
            // Releases pooled handles on the converted file before deleting it and restoring the
            // saved workspace.
            SqliteConnection.ClearAllPools();
            foreach (var s in new[] { "", "-wal", "-shm", ".plain.bak" }) File.Delete(db + s);
            WorkspaceFixture.Move(aside, db);
        }
    }

    [Fact]
    public void Settings_without_a_database_fall_back_and_refuse_writes()
    {
        // No database: reads fall back, writes refuse, and no empty file is left behind.
        var missing = _ws.NewDb() + ".missing";
        Assert.Equal("x", SettingsStore.Get(missing, "k", "x"));
        // The write must throw rather than create an empty database at the path.
        Assert.ThrowsAny<Exception>(() => SettingsStore.Set(missing, "k", "v"));
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void A_written_job_reads_back_and_deleting_it_removes_its_links()
    {
        var db = _ws.NewDb();
        var w = new SqliteJobWriter(db);
        w.EnsureSchema();
        long job = NewJob(db, "Docs");
        w.SetDestination(job, new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["path"] = "/old" } }, "destination");
        // The second SetDestination replaces the first, and the endpoint holding /old is expected
        // to disappear.
        long dest = w.SetDestination(job, new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["path"] = "/backups" } }, "destination");
        // ZipPassword is expected back as UTF-8 bytes in zip_secret_blob.
        w.SaveSettings(job, new SettingsSpec { CompressionLevel = 7, ZipPassword = "s3cret", EncryptNames = true, RetentionDays = 30 });
        w.SaveSchedule(job, new ScheduleSpec { Frequency = "weekly", WeekdaysMask = 0b101, Times = { "02:00:00", "14:30:00" } });
        // Disables the weekly schedule before replacing it, to show that the replacement inherits
        // enabled = 0.
        w.SetScheduleEnabled(job, false);
        w.SaveSchedule(job, new ScheduleSpec { Frequency = "daily", Times = { "03:00:00" } });
        // Merging adds the user key to the destination's JSON config and keeps the existing path.
        w.MergeEndpointConfig(job, "destination", new Dictionary<string, string> { ["user"] = "bob" });

        Assert.Equal("Docs", Scalar(db, "SELECT name FROM jobs WHERE id=$j;", ("$j", job)));
        Assert.Equal(7L, Scalar(db, "SELECT compression_level FROM jobs WHERE id=$j;", ("$j", job)));
        Assert.Equal("s3cret", System.Text.Encoding.UTF8.GetString((byte[])Scalar(db, "SELECT zip_secret_blob FROM jobs WHERE id=$j;", ("$j", job))!));
        // Replacing the destination drops the endpoint nothing uses any more.
        Assert.Equal(dest, Scalar(db, "SELECT endpoint_id FROM job_endpoints WHERE job_id=$j AND role='destination';", ("$j", job)));
        Assert.Equal(0L, Count(db, "SELECT COUNT(*) FROM endpoints WHERE config_json LIKE '%/old%';"));
        Assert.Equal("{\"path\":\"/backups\",\"user\":\"bob\"}", Scalar(db, "SELECT config_json FROM endpoints WHERE id=$e;", ("$e", dest)));
        // A saved schedule replaces the old one and keeps its enabled flag.
        Assert.Equal("daily|0|03:00:00", Scalar(db,
            "SELECT s.frequency || '|' || s.enabled || '|' || group_concat(t.run_time) FROM schedules s JOIN schedule_times t ON t.schedule_id = s.id WHERE s.job_id=$j;", ("$j", job)));
        // Every write above is audited with target "job:{id}"; at least five rows are required.
        Assert.True(Count(db, "SELECT COUNT(*) FROM audit_log WHERE target=$t;", ("$t", $"job:{job}")) >= 5);

        // Queues the job first so that the deletion checks below cover its spool row too.
        RunSpool.Enqueue(db, job);
        w.DeleteJob(job);
        foreach (var t in new[] { "jobs WHERE id", "job_endpoints WHERE job_id", "schedules WHERE job_id", "spool WHERE job_id" })
            Assert.Equal(0L, Count(db, $"SELECT COUNT(*) FROM {t}=$j;", ("$j", job)));
        // All schedule_times rows belonged to this job, so the table must be empty after the
        // delete.
        Assert.Equal(0L, Count(db, "SELECT COUNT(*) FROM schedule_times;"));
    }

    [Fact]
    public void A_storage_location_in_use_cannot_be_deleted()
    {
        // StorageLocationStore and the parameterless SqliteJobWriter act on the workspace database
        // itself, so the test removes both the job and the location again.
        var store = new StorageLocationStore();
        long loc = store.Save(new StorageLocationRow { Name = "NAS", ProviderId = "ftp", ConfigJson = "{\"host\":\"127.0.0.1\"}" });
        long job = NewJob(VelocityPaths.WorkspaceDb);
        new SqliteJobWriter().SetDestinationLink(job, loc, "destination");

        Assert.Contains(store.List(), r => r.Id == loc && r.Name == "NAS");
        // ReferencingJobs yields (job name, role) pairs; here that is the one destination link.
        Assert.Equal(("job", "destination"), Assert.Single(store.ReferencingJobs(loc)));
        // Delete is refused while a job still links to the location.
        Assert.False(store.Delete(loc));

        new SqliteJobWriter().DeleteJob(job);
        Assert.True(store.Delete(loc));
        Assert.Null(store.Get(loc));
    }

    [Fact]
    public void Spool_queues_one_copy_claims_by_priority_and_retries_cancels_completes()
    {
        var db = _ws.NewDb();
        long a = NewJob(db, "a"), b = NewJob(db, "b"), c = NewJob(db, "c");
        RunSpool.Enqueue(db, a, "normal", "schedule");
        RunSpool.Enqueue(db, a, "high", "manual");   // refused: a is already queued
        RunSpool.Enqueue(db, b, "high", "manual");
        RunSpool.Enqueue(db, c, "critical", "dependency");
        Assert.Equal(3L, Count(db, "SELECT COUNT(*) FROM spool;"));

        // Claims follow priority (critical, then high, then normal), not enqueue order, and each
        // claim marks its row running.
        var first = RunSpool.ClaimNext(db)!.Value;
        // The trigger is preserved and a first claim is attempt 1.
        Assert.Equal((c, "dependency", 1), (first.jobId, first.trigger, first.attempt));
        var second = RunSpool.ClaimNext(db)!.Value;
        Assert.Equal(b, second.jobId);
        var third = RunSpool.ClaimNext(db)!.Value;
        Assert.Equal((a, "schedule"), (third.jobId, third.trigger));
        // No queued row remains, and all three claimed jobs now count as running.
        Assert.Null(RunSpool.ClaimNext(db));
        Assert.Equal(new HashSet<long> { a, b, c }, RunSpool.RunningJobIds(db));

        // c succeeds.
        RunSpool.Complete(db, first.id, true);
        Assert.Equal("done", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", first.id)));

        // b fails and waits out a retry delay; a is retried at once and promoted, then claimed as attempt 2.
        RunSpool.ScheduleRetry(db, second.id, TimeSpan.FromHours(1), "connection reset");
        RunSpool.ScheduleRetry(db, third.id, TimeSpan.Zero, "timeout");
        RunSpool.Enqueue(db, b);                      // refused while delayed
        RunSpool.PromoteDue(db);
        Assert.Equal("delayed", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", second.id)));
        Assert.Equal("connection reset", RunSpool.LastError(db, second.id));
        // b is on attempt 2 of 3, the default maximum.
        Assert.Equal((b, 2, 3), (RunSpool.RetryingJobs(db).Single().Key, RunSpool.RetryingJobs(db)[b].attempt, RunSpool.RetryingJobs(db)[b].maxAttempts));
        var retry = RunSpool.ClaimNext(db)!.Value;
        // The retry reuses a's spool row, and its attempt count rises to 2.
        Assert.Equal((third.id, a, 2), (retry.id, retry.jobId, retry.attempt));

        // Cancelling: a running row is flagged, a delayed one is cancelled outright.
        RunSpool.RequestCancel(db, a);
        RunSpool.RequestCancel(db, b);
        Assert.True(RunSpool.IsCancelRequested(db, retry.id));
        Assert.Equal("cancelled", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", second.id)));
        // MarkCancelled clears the flag. With c done, b cancelled and a cancelled, nothing is
        // running.
        RunSpool.MarkCancelled(db, retry.id);
        Assert.False(RunSpool.IsCancelRequested(db, retry.id));
        Assert.Equal(0, RunSpool.RunningCount(db));
    }

    [Fact]
    public void Orphan_reclaim_requeues_dead_runs_and_leaves_live_ones()
    {
        var db = _ws.NewDb();
        var rec = new SqliteExecutionRecorder(db);
        // dead has an inactive status file, live has an active and fresh one, spent has an active
        // but stale one plus no attempts left, and unknown has no status file at all.
        long dead = NewJob(db), live = NewJob(db), spent = NewJob(db), unknown = NewJob(db);
        var spool = new Dictionary<long, long>();
        foreach (var j in new[] { dead, live, spent, unknown })
        {
            RunSpool.Enqueue(db, j);
            spool[j] = RunSpool.ClaimNext(db)!.Value.id;
            // Removes any status file left over for the same job id from an earlier run, since
            // status files live outside the database copy.
            RunStatusStore.Clear(j);
        }
        // Only dead gets an execution row linked to its spool row, so that reclaim can mark it
        // interrupted.
        long exec = rec.BeginExecution(dead, 100, spool[dead]);
        // Attempt 3 equals the default maximum, so spent has no retry left.
        Scalar(db, "UPDATE spool SET attempt=3 WHERE id=$id;", ("$id", spool[spent]));
        var now = DateTime.UtcNow.ToString("o");
        RunStatusStore.Write(new RunStatus { JobId = dead, Active = false, UpdatedUtc = now });
        RunStatusStore.Write(new RunStatus { JobId = live, Active = true, UpdatedUtc = now });
        // Five minutes is well past the 20-second staleness limit used below.
        RunStatusStore.Write(new RunStatus { JobId = spent, Active = true, UpdatedUtc = DateTime.UtcNow.AddMinutes(-5).ToString("o") });
        try
        {
            // With includeMissing false, unknown is left running. Each result pairs a reclaimed
            // job with whether it was queued for another attempt.
            var result = RunSpool.ReclaimOrphansDetailed(db, staleSeconds: 20, includeMissing: false);

            // Ordering by a bool puts dead (false) before spent (true), which makes the array
            // comparison deterministic.
            Assert.Equal(new[] { (dead, true), (spent, false) }, result.OrderBy(r => r.jobId == spent).ToArray());
            Assert.Equal("delayed", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", spool[dead])));
            Assert.Equal("failed", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", spool[spent])));
            Assert.Equal("running", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", spool[live])));
            Assert.Equal("running", Scalar(db, "SELECT state FROM spool WHERE id=$id;", ("$id", spool[unknown])));
            Assert.Equal("interrupted", Scalar(db, "SELECT status FROM executions WHERE id=$id;", ("$id", exec)));
            // Reclaiming also deletes dead's status file.
            Assert.Null(RunStatusStore.Read(dead));

            // The owner taking over also reclaims runs without any status file.
            Assert.Equal(unknown, Assert.Single(RunSpool.ReclaimOrphansDetailed(db, includeMissing: true)).jobId);
        }
        finally
        {
            // Status files are not part of the database copy, so they are cleared by hand.
            foreach (var j in new[] { dead, live, spent, unknown }) RunStatusStore.Clear(j);
        }
    }

    [Fact]
    public void Retry_policy_of_a_job_wins_over_the_global_one()
    {
        var db = _ws.NewDb();
        long a = NewJob(db), b = NewJob(db);
        // With no policy saved, the default allows 3 attempts.
        Assert.Equal(3, RetryPolicyStore.Resolve(db, a).MaxAttempts);

        RetryPolicyStore.SaveGlobal(db, new RetryPolicy { MaxAttempts = 5, Delays = { "1h" } }.ToJson());
        // The job's JSON policy overrides the global one for a only; b still resolves to the
        // global 5.
        RetryPolicyStore.SaveJobPolicy(db, a, "{\"maxAttempts\":2,\"transientOnly\":false}");
        var pa = RetryPolicyStore.Resolve(db, a);
        Assert.Equal((2, false), (pa.MaxAttempts, pa.TransientOnly));
        Assert.Equal(5, RetryPolicyStore.Resolve(db, b).MaxAttempts);
        Assert.Equal(5, RetryPolicyStore.GetGlobal(db).MaxAttempts);

        // Saving null removes a's own policy, so a falls back to the global 5.
        RetryPolicyStore.SaveJobPolicy(db, a, null!);
        Assert.Equal(5, RetryPolicyStore.Resolve(db, a).MaxAttempts);
    }

    [Fact]
    public void Retry_policy_delays_attempts_and_error_classes()
    {
        var p = new RetryPolicy();   // 3 attempts, "15m" then "1d"
        // Attempt 1 has no delay and attempt 2 takes the first delay. Attempts beyond the list
        // reuse the last one, so attempt 4 waits 1d.
        Assert.Equal(TimeSpan.Zero, p.DelayBefore(1));
        Assert.Equal(TimeSpan.FromMinutes(15), p.DelayBefore(2));
        Assert.Equal(TimeSpan.FromDays(1), p.DelayBefore(4));
        // With 3 attempts, another follows attempt 2 but none follows attempt 3, and a disabled
        // policy allows none at all.
        Assert.True(p.HasAttemptAfter(2));
        Assert.False(p.HasAttemptAfter(3));
        Assert.False(new RetryPolicy { Enabled = false }.HasAttemptAfter(1));
        // 1.5h parses as 90 minutes and 2w as 14 days, while the unknown unit in 5x yields 15
        // minutes.
        Assert.Equal(TimeSpan.FromMinutes(90), RetryPolicy.ParseDelay("1.5h"));
        Assert.Equal(TimeSpan.FromDays(14), RetryPolicy.ParseDelay("2w"));
        Assert.Equal(TimeSpan.FromMinutes(15), RetryPolicy.ParseDelay("5x"));
        // maxAttempts 0 is raised to 1. Resolve gives the default 3, not the 7 of its second
        // argument, when the first argument is not JSON.
        Assert.Equal(1, RetryPolicy.FromJson("{\"maxAttempts\":0}").MaxAttempts);
        Assert.Equal(3, RetryPolicy.Resolve("not json", "{\"maxAttempts\":7}").MaxAttempts);

        // An empty message counts as transient, and a transient phrase anywhere in a message
        // outweighs a non-transient one.
        Assert.True(RetryClassifier.IsTransient("The operation timed out"));
        Assert.True(RetryClassifier.IsTransient(""));
        Assert.False(RetryClassifier.IsTransient("invalid socket handle"));
        Assert.True(RetryClassifier.IsTransient("access denied; connection reset by peer"));
    }

    [Fact]
    public void Recorder_catalogues_runs_and_reads_back_baseline_and_restore_chain()
    {
        var db = _ws.NewDb();
        var w = new SqliteJobWriter(db);
        long job = NewJob(db, "Files");
        long dest = w.SetDestination(job, new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["path"] = "/b" } }, "destination");
        var rec = new SqliteExecutionRecorder(db);

        // Before any full backup exists there is no baseline set.
        Assert.Null(rec.GetBaselineManifest(job, "incremental").BaselineSetId);

        // A full backup split into two parts.
        long e1 = rec.BeginExecution(job, 300);
        Assert.Equal("running", Scalar(db, "SELECT status FROM executions WHERE id=$id;", ("$id", e1)));
        rec.CompleteExecution(e1, job, new ExecutionResult
        {
            BackupType = "full", BytesTotal = 300, Elapsed = TimeSpan.FromSeconds(3), ManifestJson = "{\"Files\":{}}",
            Archive = new ArchiveResult
            {
                FileName = "full.7z", FilePath = "/b/full.7z", SizeBytes = 300,
                Chunks = new[]
                {
                    new ArchiveChunkInfo { Seq = 0, FileName = "full.7z.001", FilePath = "/b/full.7z.001", SizeBytes = 200 },
                    new ArchiveChunkInfo { Seq = 1, FileName = "full.7z.002", FilePath = "/b/full.7z.002", SizeBytes = 100 },
                }
            }
        });
        // A completed full backup records bytes_done equal to bytes_total.
        Assert.Equal("success|300|300", Scalar(db, "SELECT status || '|' || bytes_done || '|' || bytes_total FROM executions WHERE id=$id;", ("$id", e1)));
        // The archive row takes the job's destination endpoint, and each chunk gets its own row.
        Assert.Equal(dest, Scalar(db, "SELECT endpoint_id FROM archives;"));
        Assert.Equal(2L, Count(db, "SELECT COUNT(*) FROM archive_chunks;"));
        // Every execution also leaves a compliance_log row that carries the job name.
        Assert.Equal("backup|full|success|Files", Scalar(db, "SELECT direction || '|' || backup_type || '|' || status || '|' || job_name FROM compliance_log WHERE execution_id=$id;", ("$id", e1)));

        // An incremental builds on it.
        var baseline = rec.GetBaselineManifest(job, "incremental");
        Assert.Equal("{\"Files\":{}}", baseline.ManifestJson);
        // The chain lists only the first chunk of the split full archive.
        Assert.Equal(new[] { "/b/full.7z.001" }, baseline.ChainFiles);
        long e2 = rec.BeginExecution(job, 10);
        rec.CompleteExecution(e2, job, new ExecutionResult
        {
            BackupType = "incremental", BytesTotal = 10, ParentSetId = baseline.BaselineSetId, ChainId = baseline.ChainId,
            ManifestJson = "{\"Files\":{\"a\":{}}}", Partial = true, Message = "1 file skipped",
            Archive = new ArchiveResult { FileName = "inc.7z", FilePath = "/b/inc.7z", SizeBytes = 10 }
        });
        // Partial = true records the run as partial rather than success.
        Assert.Equal("partial", Scalar(db, "SELECT status FROM executions WHERE id=$id;", ("$id", e2)));
        // The restore chain for the incremental walks back to the full backup's first chunk.
        Assert.Equal(new[] { "/b/full.7z.001", "/b/inc.7z" }, rec.GetRestoreChainByArchive("/b/inc.7z"));
        Assert.Equal(new[] { "/b/full.7z.001", "/b/inc.7z" }, rec.GetBaselineManifest(job, "incremental").ChainFiles);
        // A differential still builds on the full.
        Assert.Equal(baseline.BaselineSetId, rec.GetBaselineManifest(job, "differential").BaselineSetId);
        Assert.Equal(baseline.BaselineSetId, rec.GetLatestFullSet(job).setId);
        Assert.Null(rec.GetBaselineManifest(job, "full").BaselineSetId);

        // A failed run.
        long e3 = rec.BeginExecution(job, 0);
        // A failed run is logged for compliance but adds no backup set, so the count stays at 2.
        rec.FailExecution(e3, "failed", "disk full");
        Assert.Equal("failed|disk full", Scalar(db, "SELECT status || '|' || message FROM executions WHERE id=$id;", ("$id", e3)));
        Assert.Equal("failed", Scalar(db, "SELECT status FROM compliance_log WHERE execution_id=$id;", ("$id", e3)));
        Assert.Equal(2L, Count(db, "SELECT COUNT(*) FROM backup_sets;"));
    }

    [Fact]
    public void Announcements_dismissed_scheduled_expired_and_newer_version_rows_are_passed_over()
    {
        var db = _ws.NewDb();
        var now = DateTime.UtcNow;
        AnnouncementRecord Row(string id, int prio) => new() { AnnouncementId = id, Headline = id, Priority = prio };

        Assert.True(AnnouncementStore.Upsert(db, Row("dismissed", 9)));
        AnnouncementStore.Dismiss(db, "dismissed");
        Assert.True(AnnouncementStore.Upsert(db, Row("dismissed", 9)));   // arriving again keeps the dismissal
        var scheduled = Row("scheduled", 8); scheduled.StartsAtUtc = now.AddHours(1);
        var expired = Row("expired", 7); expired.EndsAtUtc = now.AddMinutes(-1);
        // A MinVersion of 99.0 is above any client version passed here.
        var newer = Row("newer", 6); newer.MinVersion = "99.0";
        var current = Row("current", 1); current.StartsAtUtc = now.AddDays(-1); current.EndsAtUtc = now.AddDays(1); current.MinVersion = "1.2";
        foreach (var r in new[] { scheduled, expired, newer, current }) Assert.True(AnnouncementStore.Upsert(db, r));

        Assert.Equal(5, AnnouncementStore.LoadAll(db).Count);
        // Only current is eligible despite its low priority. Its MinVersion of 1.2 accepts 1.2.0
        // but not 1.1.9.
        Assert.Equal("current", AnnouncementStore.SelectActive(db, "1.2.0")?.AnnouncementId);
        Assert.Null(AnnouncementStore.SelectActive(db, "1.1.9"));
        // Upsert records a fetch time, so LastFetchedUtc is set.
        Assert.NotNull(AnnouncementStore.LastFetchedUtc(db));

        // Once current is dismissed, no eligible row is left.
        AnnouncementStore.Dismiss(db, "current");
        Assert.Null(AnnouncementStore.SelectActive(db, "1.2.0"));
    }
}
