using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Velocity.Engine;

namespace Velocity.Services;

/// <summary>
/// Headless execution core: runs a configured job end-to-end (backup or restore) and records
/// it in the shared workspace database.
/// </summary>
public sealed class ScheduledRunner
{
  private readonly string _dbPath;
  private readonly string _logPath;

  public ScheduledRunner(string? dbPath = null)
  {
    // A null path uses the shared workspace database.
    _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
    _logPath = VelocityPaths.SchedulerLog;
  }

  /// <summary>Records an exception visibly, since the scheduled path otherwise has no console.</summary>
  private void Note(string msg)
  {
    try { File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}"); }
    catch { /* logging must never fail a run */ }
  }

  public RunResult RunBackup(long jobId, CancellationToken ct = default, long spoolId = 0, int attempt = 1)
  {
    ResourceGovernor.ApplyProcessPolicy();
    // This stays 0 until recording begins. The handlers below treat 0 as no execution row.
    long executionId = 0;
    try
    {
      // Job settings (name, source selection, mode, verify, CPU throttle, I/O cap, zip secret),
      // read with a short-lived connection.
      string name;
      string kind;
      int comp;
      int? retDays, retVersions;
      long? srcEpId;
      string mode;
      bool verifyAfter, encryptNames;
      string throttle;
      long ioCapBytesPerSec;
      long chunkSizeBytes;
      string? zipPwd;
      {
      // The braces scope this connection and reader, so they close before the long run starts
      // instead of staying open for its whole duration.
      using var rc = OpenRead(); using var cmd = rc.CreateCommand();
      cmd.CommandText = "SELECT name, data_kind, COALESCE(compression_level,5), retention_days, source_endpoint_id, COALESCE(backup_mode,'full'), COALESCE(verify_after,0), COALESCE(cpu_throttle,'normal'), COALESCE(encrypt_names,0), zip_secret_blob, COALESCE(upload_bw_mb,0), COALESCE(chunk_size_mb,0), retention_versions FROM jobs WHERE id=$id;";
      cmd.Parameters.AddWithValue("$id", jobId);
      using var rj = cmd.ExecuteReader();
      if (!rj.Read()) { Note($"   run job={jobId} SKIPPED (job not found)"); return new RunResult(false, 0, "job not found"); }
      name = rj.IsDBNull(0) ? $"job{jobId}" : rj.GetString(0);
      kind = rj.IsDBNull(1) ? "" : rj.GetString(1);
      // The COALESCE clauses make these columns non-null, so they are read without null checks.
      comp = (int)rj.GetInt64(2);
      retDays = rj.IsDBNull(3) ? null : (int?)rj.GetInt64(3);
      retVersions = rj.IsDBNull(12) ? null : (int?)rj.GetInt64(12);
      srcEpId = rj.IsDBNull(4) ? null : rj.GetInt64(4);
      mode = rj.IsDBNull(5) ? "full" : rj.GetString(5);
      verifyAfter = rj.GetInt64(6) != 0;
      throttle = rj.IsDBNull(7) ? "normal" : rj.GetString(7);
      encryptNames = rj.GetInt64(8) != 0;
      // Example: 10 gives 10,485,760 B/s.
      ioCapBytesPerSec = rj.GetInt64(10) * 1024L * 1024L; // MB/s setting -> B/s (0 = unlimited)
      long chunkMb = rj.GetInt64(11);
      // Example: 4 gives 4,194,304. Zero or negative gives 0.
      chunkSizeBytes = chunkMb > 0 ? chunkMb * 1024L * 1024L : 0; // 0 = engine default
      zipPwd = null;
      if (!rj.IsDBNull(9))
      {
        var b = rj.GetValue(9) as byte[];
        if (b is { Length: > 0 })
        {
          var p = System.Text.Encoding.UTF8.GetString(b).Trim();
          if (p.Length > 0) zipPwd = p;
        }
      }
      }

      // CPU throttle and upload bandwidth cap stay in force for the whole run.
      using var throttleScope = CpuThrottleScope.Apply(throttle);
      // Both scopes are disposed when RunBackup returns. The database path, dispatched below,
      // therefore runs under them too. The CPU setting affects only the current thread.
      using var uploadCap = UploadThrottle.Apply(ioCapBytesPerSec);

      // Backup router: dispatch by what the job protects. "file" = files/folders (below,
      // through BackupEngine); "database" = SQL Server (self-contained path below).
      if (string.Equals(kind, "database", StringComparison.OrdinalIgnoreCase))
        return RunDatabaseBackup(jobId, name, comp, srcEpId, verifyAfter, zipPwd, encryptNames, spoolId, attempt, retDays, retVersions, ct);
      if (!string.Equals(kind, "file", StringComparison.OrdinalIgnoreCase))
      { Note($"   run job={jobId} SKIPPED (engine backs up file/folder sources only; data_kind='{kind}')"); return new RunResult(false, 0, $"unsupported source data_kind='{kind}'"); }

      // Source paths (1..N, with per-path excludes): JSON array under `paths`, or legacy
      // single `path`.
      var entries = new List<MultiPathSource.Entry>();
      string include = "", exclude = "";
      if (srcEpId.HasValue)
      {
        var cfg = ReadConfig(srcEpId.Value);
        if (cfg != null) { ReadPaths(cfg, entries); if (cfg.TryGetValue("include", out var jobInclude)) include = jobInclude ?? ""; if (cfg.TryGetValue("exclude", out var jobExclude)) exclude = jobExclude ?? ""; }
      }
      // Also reached when the job has no source endpoint or its config is unreadable.
      if (entries.Count == 0)
      { Note($"   run job={jobId} SKIPPED (no source paths configured)"); return new RunResult(false, 0, "no source paths configured"); }

      // Destination: a LAN/local folder, or an FTP / Google Drive provider endpoint.
      var (destProvider, destCfg) = ReadDestinationEndpoint(jobId);
      IBackupDestination destination;
      string root;
      // Every provider other than "files" or "local" goes to the factory, but only when its config
      // was read. A remote provider whose config is missing or malformed falls through to the
      // local branch.
      if (!string.IsNullOrEmpty(destProvider) && !destProvider.Equals("files", StringComparison.OrdinalIgnoreCase) && !destProvider.Equals("local", StringComparison.OrdinalIgnoreCase) && destCfg != null)
      {
        destination = DestinationFactory.Build(destProvider, destCfg, CompressionLevel.Optimal, zipPwd, encryptNames, comp, chunkSizeBytes);
        destCfg.TryGetValue("root", out var destRoot);
        // Here root is only a label for the log, e.g. "ftp:/backups". A blank root shows as "/".
        root = destProvider + ":" + (string.IsNullOrWhiteSpace(destRoot) ? "/" : destRoot);
      }
      else
      {
        // Local/NAS: job override else per-folder default — with the repository name
        // appended when the destination endpoint sets one.
        root = ReadDestinationPath(jobId) ?? VelocityPaths.DefaultBackupRootFor(SafeName(name));
        // A null config leaves the root unchanged.
        root = ApplyLocalRepositoryRoot(root, destCfg);
        destination = new ZipLocalDestination(root, CompressionLevel.Optimal, zipPwd, encryptNames, comp, chunkSizeBytes);
      }

      var source = new MultiPathSource(entries, include, exclude);
      var recorder = new SqliteExecutionRecorder();
      var runLog = new SqliteRunLog(null);

      // Weltalio Drive may pause a job; skip quietly while paused.
      if (string.Equals(destProvider, "datomidrive", StringComparison.OrdinalIgnoreCase))
      {
        var gated = WeltalioDriveGate(jobId, recorder, runLog, spoolId);
        if (gated != null) return gated.Value;
      }

      // Incremental source acceleration: NTFS change-journal filter.
      var usnSource = new UsnAcceleratedSource(source, jobId, VelocityPaths.WorkspaceDb, mode, runLog, include, exclude);

      var engine = new BackupEngine();
      string archiveBase = $"{SafeName(name)}_{DateTime.Now:HHmmss}";
      // The engine needs execution id before it begins; capture it via a small wrapper.
      var capturing = new CapturingRecorder(recorder, id => executionId = id);

      Note($"   run job={jobId} ({name}) STARTED -> {root}");

      // VSS snapshot isolation is armed for every engine-backed run.
      var vss = new VssSnapshotProvider(runLog, jobId, 120);

      // The progress bridge reads executionId through a lambda. It sees 0 until the engine begins
      // recording, and durable milestone rows are skipped until then.
      var outcome = ResourceGovernor.RunHeavy(
        () => engine.Run(new BackupRequest
        {
          JobId = jobId,
          JobName = name,
          ArchiveBaseName = archiveBase,
          BackupType = mode,
          VerifyAfter = verifyAfter,
          Source = usnSource,
          Destination = destination,
          Recorder = capturing,      // pass through, but remember execution id key
          Log = runLog,
          Snapshot = vss
        }, MakeProgress(jobId, "backup", () => executionId, recorder), ct), ct);
      Note($"   run job={jobId} {(outcome.Success ? (outcome.Partial ? "PARTIAL: " + outcome.Message : "OK") : "FAILED: " + outcome.Message)}");

      // Advance the incremental-accelerator checkpoint only when the run committed (a failed
      // run must not move it past unprocessed changes).
      if (outcome.Success)
      {
        // A failed checkpoint commit is only a warning. The run keeps its success, and the next
        // run rescans from the old checkpoint.
        try { usnSource.CommitOnSuccess(); }
        catch (Exception cx) { runLog.Warn("usn", "USN checkpoint commit failed: " + cx.Message, executionId, jobId); }
      }

      if (outcome.Success)
      {
        // Retention pass: trim per-job execution history past the configured limits.
        if (retDays != null || retVersions != null)
        {
          // Retention runs only after a successful run and only when at least one limit is set.
          // Its failure never changes the run's outcome.
          try { recorder.ApplyRetention(jobId, retDays, retVersions, destination.Provider, runLog, executionId); }
          catch (Exception rex) { runLog.Warn("retention", "Retention pass failed: " + rex.Message, executionId, jobId); Note($"   run job={jobId} retention failed: {rex.Message}"); }
        }
      }

      // A cancellation surfaces as a failed outcome; keep the execution record explicit.
      bool wasCancelled = !outcome.Success && ct.IsCancellationRequested;
      // The engine reports a cancel as a failed outcome. The execution row is rewritten as
      // "cancelled" so it is not left as a plain failure.
      if (wasCancelled && executionId != 0)
      {
        try { new SqliteExecutionRecorder().FailExecution(executionId, "cancelled", "Cancelled by user"); } catch { }
      }

      // An unavailable snapshot always counts as an issue. A lost snapshot counts only if files
      // were skipped.
      bool vssIssue = vss.Degraded || (vss.SnapshotLost && outcome.FilesSkipped > 0);
      if (vssIssue)
      {
        Health.VssIssueStore.Record(new Health.VssIssue
        {
          JobId = jobId, JobName = name, WhenUtc = DateTime.UtcNow,
          Kind = vss.Degraded ? "unavailable" : "lost",
          Reason = vss.Problem ?? "", FilesSkipped = outcome.FilesSkipped
        });
      }
      else if (vss.Shadowed && outcome.Success)
      {
        // A stored issue is cleared only by a successful run that actually used a snapshot. Other
        // runs leave it as it is.
        Health.VssIssueStore.Clear(jobId);
      }
      // A successful run whose partial state only comes from the VSS issue is reported as partial.
      bool retryVss = vssIssue && outcome.Success && outcome.Partial && !wasCancelled;

      // Weltalio Drive only: log this run (size + duration) for admin reporting. No-op for
      // other destinations.
      if (destination.Provider is WeltalioDrive.WeltalioDriveStorageProvider dd)
        dd.ReportBackupRun(jobId, name, isDatabase: false, executionId: executionId, backupType: outcome.BackupType,
          success: outcome.Success, message: wasCancelled ? "Cancelled by user" : outcome.Message, files: outcome.FilesTotal, bytes: outcome.BytesTotal,
          startedUtc: DateTime.UtcNow - outcome.Elapsed);

      // RunResult arguments: success, execution id, message, cancelled, fatal, and RetryVss: a
      // success left partial by the VSS issue (locked files skipped), which the agent retries once.
      return new RunResult(outcome.Success, executionId, wasCancelled ? "Cancelled by user" : outcome.Message ?? "", wasCancelled, false, RetryVss: retryVss);
    }
    catch (OperationCanceledException)
    {
      Note($"   run job={jobId} CANCELLED");
      try { if (executionId != 0) new SqliteExecutionRecorder().FailExecution(executionId, "cancelled", "Cancelled by user"); } catch { }
      return new RunResult(false, executionId, "Cancelled by user", true, false, false);
    }
    catch (Exception ex)
    {
      Note($"   run job={jobId} EXCEPTION {ex.Message}");
      return new RunResult(false, executionId, ex.Message, false, false, false);
    }
    finally
    {
      // Whatever else happens, never leave the per-job status row active.
      try { RunStatusStore.Clear(jobId); } catch { }
    }
  }

  /// <summary>
  /// Direction-aware router: "backup" runs the source → destination run, "restore" runs the
  /// chain back into the job's configured restore target.
  /// </summary>
  public RunResult RunJob(long jobId, CancellationToken ct = default, long spoolId = 0, int attempt = 1)
  {
    ResourceGovernor.ApplyProcessPolicy();
    // Identify the job so the performance view names it.
    string direction = "backup", jobName = $"Job {jobId}";
    try
    {
      using var rc = OpenRead();
      using var cmd = rc.CreateCommand();
      // The name fallback matches the C# default above.
      cmd.CommandText = "SELECT COALESCE(direction,'backup'), COALESCE(name,'Job '||id) FROM jobs WHERE id=$id;";
      cmd.Parameters.AddWithValue("$id", jobId);
      using var r = cmd.ExecuteReader();
      // A missing job keeps the defaults, and the backup path then reports it as not found.
      if (r.Read()) { direction = r.GetString(0); jobName = r.GetString(1); }
    }
    catch { /* keep defaults; the run still proceeds */ }

    Velocity.Services.PerfStore.RunStarted(jobId, jobName);
    try
    {
      // Any direction other than "restore" (any case) runs a backup.
      return string.Equals(direction, "restore", StringComparison.OrdinalIgnoreCase)
        ? RunRestore(jobId, ct) : RunBackup(jobId, ct, spoolId, attempt);
    }
    finally
    {
      // RunEnded always pairs with RunStarted, and its errors never replace the run's result.
      try { Velocity.Services.PerfStore.RunEnded(jobId); } catch { }
    }
  }

  // ------------------------------
  // database backup (self-contained path for data_kind='database')
  // ------------------------------

  /// <summary>
  /// Per database: BACKUP DATABASE (full or differential) → one bundle holding that
  /// database's .bak plus a manifest.json member describing it (type, chain id, parent
  /// set) → upload to the destination. One job, N bundles, each independently restorable.
  /// </summary>
  private RunResult RunDatabaseBackup(long jobId, string name, int comp, long? srcEpId, bool verifyAfter, string? zipPwd, bool encryptNames, long spoolId, int attempt, int? retentionDays, int? retentionVersions, CancellationToken ct)
  {
    // Set at BeginExecution. The handlers skip FailExecution while it is 0.
    long executionId = 0;
    var recorder = new SqliteExecutionRecorder();
    var createdStagings = new List<string>();
    var createdBundles = new List<string>();
    IStorageProvider? provider = null;
    IRunScopedProvider? activeRun = null;
    string dbBackupType = "full";
    var archives = new List<ArchiveResult>();
    long totalBytes = 0;
    try
    {
      var srcCfg = srcEpId.HasValue ? ReadConfig(srcEpId.Value) : null;
      if (srcCfg == null) { Note($"   run job={jobId} SKIPPED (no database source configured)"); return new RunResult(false, 0, "no database source configured"); }
      // A missing or blank engine defaults to SqlServer.
      var engineName = srcCfg.TryGetValue("engine", out var e) && !string.IsNullOrWhiteSpace(e) ? e : "SqlServer";
      if (!engineName.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
      { Note($"   run job={jobId} SKIPPED ({engineName} backup engine coming soon)"); return new RunResult(false, 0, engineName + " backup engine coming soon"); }

      // Archiver: decided once, up front. An unavailable archiver fails the run as fatal:
      // every re-attempt would fail the same way, so the remaining attempts are skipped.
      var archiver = Archivers.Active;
      // This is checked before any execution row exists, so the result carries execution id 0.
      if (!archiver.Available)
      {
        Note($"   run job={jobId} FAILED (archiver '{archiver.Id}' unavailable)");
        return new RunResult(false, 0, $"The '{archiver.Id}' archiver is unavailable; ensure its binaries are deployed beside Velocity.", false, true, false);
      }

      // The value is lower-cased. Only "differential", "log" and "incremental" are treated as
      // deltas; every other value follows the full path.
      dbBackupType = srcCfg.TryGetValue("backuptype", out var requestedType) && !string.IsNullOrWhiteSpace(requestedType) ? requestedType.Trim().ToLowerInvariant() : "full";
      // Compression is on unless the value is "false" (trimmed, any case). A missing key means on.
      bool compression = !srcCfg.TryGetValue("compression", out var ce) || !"false".Equals(ce?.Trim(), StringComparison.OrdinalIgnoreCase);
      string sqlServer = srcCfg.TryGetValue("host", out var inst) ? (inst ?? "") : "";

      // Destination: LAN/local folder, or FTP / Google Drive / Weltalio Drive. Bundles are
      // stage-then-upload, so non-local providers work the same as local.
      string root;
      var (destP, destC) = ReadDestinationEndpoint(jobId);
      // Only ftp, gdrive and the gated drive provider are remote here. Any other provider name is
      // written to the local root.
      if (!string.IsNullOrEmpty(destP) && (destP.Equals("ftp", StringComparison.OrdinalIgnoreCase) || destP.Equals("gdrive", StringComparison.OrdinalIgnoreCase) || destP.Equals("datomidrive", StringComparison.OrdinalIgnoreCase)) && destC != null)
      { provider = DestinationFactory.BuildProvider(destP, destC); root = DestinationFactory.BuildLocation(destP, destC).Root; }
      else
      {
        // Local/NAS: job override else per-folder default — with the repository name
        // appended when the destination endpoint sets one.
        root = ReadDestinationPath(jobId) ?? VelocityPaths.DefaultBackupRootFor(SafeName(name));
        root = ApplyLocalRepositoryRoot(root, destC);
        provider = DestinationFactory.BuildProvider("local", new Dictionary<string, string> { ["root"] = root });
      }

      // Databases to back up: every database on that SQL Server (minus the excluded ones),
      // an explicit list ("databases"), or a single "database".
      var databases = new List<string>();
      if (srcCfg.TryGetValue("selectAll", out var sa) && sa.Equals("true", StringComparison.OrdinalIgnoreCase))
      {
        // The databases are listed through a master connection. A listing failure returns before
        // any execution row exists.
        try { databases = SqlServerProbe.ListDatabases(SqlServerProbe.Build(srcCfg, null, "master")); }
        catch (Exception dex) { Note($"   run job={jobId} FAILED (list databases: {dex.Message})"); return new RunResult(false, 0, "could not list databases: " + dex.Message); }
        // Exclusions are exact names, matched case-insensitively.
        var excluded = ParseNameList(srcCfg.TryGetValue("excludeDatabases", out var exd) ? exd : null);
        if (excluded is { Count: > 0 })
        {
          int before = databases.Count;
          databases.RemoveAll(d => excluded.Contains(d));
          if (databases.Count < before) Note($"   run job={jobId} excluded {before - databases.Count} database(s) by job setting");
        }
      }
      else if (srcCfg.TryGetValue("databases", out var list) && !string.IsNullOrWhiteSpace(list))
        databases = new List<string>(list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
      else if (srcCfg.TryGetValue("database", out var single) && !string.IsNullOrWhiteSpace(single))
        databases.Add(single);
      if (databases.Count == 0) { Note($"   run job={jobId} SKIPPED (no database selected)"); return new RunResult(false, 0, "no database selected"); }

      // Per-database progress: group this run's spool items under its own id, so a retried
      // attempt redoes only the leftovers. Spool 0 = manual path: this run alone defines the entry.
      RunDatabaseStore.BeginRun(spoolId, jobId, databases);
      // With a spool id, the store returns only the databases not yet stored by an earlier
      // attempt. Spool 0 takes the whole selection.
      var pending = spoolId > 0 ? RunDatabaseStore.Pending(spoolId) : new List<string>(databases);
      // Run-scoped providers rebuild every database bundle on a retry instead of reusing
      // files from an earlier attempt.
      if (provider is IRunScopedProvider)
        pending = new List<string>(databases);
      // Every database already finished (a prior attempt stored them): nothing to redo.
      if (pending.Count == 0)
      { Note($"   run job={jobId} OK (all databases already backed up on an earlier attempt)"); return new RunResult(true, 0, ""); }
      // Example: 5 selected and 2 stored on an earlier attempt gives pending 3 and alreadyDone 2.
      // For run-scoped providers pending was reset, so this is always 0.
      int alreadyDone = databases.Count - pending.Count;
      if (alreadyDone > 0)
        Note($"   run job={jobId} resuming: {alreadyDone} database(s) already done, {pending.Count} to go");

      var runLog = new SqliteRunLog(null);
      var engine = new SqlServerBackupEngine();
      var prog = MakeProgress(jobId, "backup", () => executionId, recorder);
      // The stopwatch starts before the gate, promotion checks and preflight, so Elapsed includes
      // them.
      var wall = System.Diagnostics.Stopwatch.StartNew();
      // Weltalio Drive may pause a job; skip quietly while paused.
      if (provider is WeltalioDrive.WeltalioDriveStorageProvider)
      {
        // The gate runs before BeginExecution, so a paused run records only the gate's own row.
        var gated = WeltalioDriveGate(jobId, recorder, runLog, spoolId);
        if (gated != null) return gated.Value;
      }
      executionId = recorder.BeginExecution(jobId, 0, spoolId);

      // Differential/log availability is per database: a database without a usable base
      // full would make BACKUP DIFFERENTIAL fail. The WHOLE backup set is promoted to full
      // whenever any of its databases lacks a base, so bases are never mixed across databases.
      if (dbBackupType == "differential" || dbBackupType == "log" || dbBackupType == "incremental")
      {
        var promoted = new List<string>();
        string srcConnString = "";
        // If the connection string cannot be built, it stays empty. The server-side base checks
        // below are then skipped, and only the recorded-full checks decide promotion.
        try { srcConnString = SqlServerProbe.Build(srcCfg, null, "master"); } catch { }

        // Archive names present at the destination, listed once and only when needed.
        HashSet<string>? presentArchives = null;
        bool listingFailed = false;
        // Lists the destination at most once per run. listingFailed latches, so a failing listing
        // is not retried for each database. A null result skips the presence check.
        HashSet<string>? PresentArchives()
        {
          if (presentArchives != null || listingFailed) return presentArchives;
          try
          {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The listing is recursive. Names are compared without their folder,
            // case-insensitively, and only names with the active archiver's extension are collected.
            foreach (var entry in provider!.List(root, true))
              if (!entry.IsDirectory && entry.Name.EndsWith(archiver.Extension, StringComparison.OrdinalIgnoreCase)) names.Add(entry.Name);
            presentArchives = names;
          }
          catch (Exception lex)
          {
            listingFailed = true;
            runLog.Warn("db", "Could not list the destination to confirm the base full is still there (" + lex.Message + "); continuing without that check.", executionId, jobId);
          }
          return presentArchives;
        }

        // The checks run in order, and each runs only while no reason has been found. The
        // server-base check applies to log and incremental as well as differential. The
        // foreign-full check applies only to differential.
        foreach (var pendingDb in pending)
        {
          string? reason = null;
          string? fullName = recorder.GetLatestFullArchiveFile(jobId, pendingDb);
          if (fullName == null)
            reason = "Velocity holds no full backup of it yet";
          else if (PresentArchives() is { } fullNames && !fullNames.Contains(fullName))
            reason = "its full backup \"" + fullName + "\" is no longer present at the destination";
          // SQL Server keeps the differential base per database, so BACKUP DIFFERENTIAL can
          // fail after a restore/reattach/recreate even when the destination still holds a full.
          if (reason == null && srcConnString.Length > 0 && !SqlServerProbe.HasDifferentialBase(srcConnString, pendingDb))
            reason = "the server has no differential base for it (it was restored, reattached or recreated since the last full)";
          // A full made outside this job becomes the server's differential base, although
          // Velocity holds no full to restore it from.
          if (reason == null && dbBackupType == "differential" && srcConnString.Length > 0)
          {
            string? foreignFull = SqlServerProbe.ForeignDifferentialBase(srcConnString, pendingDb, jobId);
            if (foreignFull != null)
              reason = "the server's current differential base is a full backup made outside this job (\"" + foreignFull + "\"), so a differential taken now could not be restored from Velocity's backups";
          }

          if (reason != null)
          {
            promoted.Add(pendingDb);
            runLog.Warn("db", $"[{pendingDb}]: a {dbBackupType} backup is not possible because {reason}. A FULL backup will be taken instead.", executionId, jobId);
          }
        }
        // Run-wide promotion: when ANY database cannot take the requested base, the whole
        // run becomes a full backup, so the run produces one coherent backup set and the
        // next run returns to the requested type with a fresh full as base.
        if (promoted.Count > 0)
        {
          string was = dbBackupType;
          dbBackupType = "full";
          runLog.Warn("db", $"Backup type promoted from {was} to full for this run: {promoted.Count} of {pending.Count} database(s) had no base full " +
            $"({string.Join(", ", promoted)}). Every database in the run is taken in full so the backup set stays internally consistent " +
            $"and every archive is restorable; the next run returns to {was} automatically.", executionId, jobId);
          Note($"   run job={jobId} PROMOTED {was} -> full (no base full for: {string.Join(", ", promoted)})");
        }
      }

      // Lineage: every bundle carries the id of the full backup it was taken against
      // (parent) and the id of the backup set it belongs to (chain). Without a base full a
      // new chain id is minted for this backup set.
      long? parentSetId; string? latestChainId;
      // This is evaluated after promotion, so a promoted run has no parent and mints a new chain
      // id. Only delta types inherit the latest full set's chain.
      if (dbBackupType == "differential" || dbBackupType == "log" || dbBackupType == "incremental")
      { (parentSetId, latestChainId) = recorder.GetLatestFullSet(jobId); }
      else { parentSetId = null; latestChainId = null; }
      // The "n" format gives 32 hex digits with no dashes. A full run always starts a fresh chain.
      string chainId = latestChainId ?? Guid.NewGuid().ToString("n");

      // Run-scoped providers are told about the run once, before the first upload.
      if (provider is IRunScopedProvider runScoped)
      {
        // FileCount equals the full selection here, since pending was reset for run-scoped
        // providers.
        runScoped.BeginRun(new RunScope
        {
          JobId = jobId,
          JobName = name,
          IsDatabase = true,
          ExecutionId = executionId,
          BackupType = dbBackupType,
          ParentSetId = parentSetId,
          ChainId = chainId,
          FileCount = pending.Count
        }, ct);
        // Set only after BeginRun returns, so a BeginRun that throws is not aborted. From here
        // until CompleteRun, the finally aborts the run.
        activeRun = runScoped;
      }

      var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
      var day = DateTime.Now.ToString("yyyy-MM-dd");
      var backupDir = provider.Combine(root, day);
      provider.EnsureDirectory(backupDir);
      Note($"   run job={jobId} ({name}) DB STARTED -> {destP ?? "local"}:{root} · {pending.Count} database(s)");
      if (alreadyDone > 0)
        runLog.Info("db", $"Resuming run: {alreadyDone} database(s) already backed up on an earlier attempt; {pending.Count} remaining.", executionId, jobId);

      // Disk-space preflight: the .bak is staged locally before packing, so a thin staging
      // volume must fail the run cleanly rather than truncate a dump mid-write. A hard floor
      // of 100 MB, and a warning when less than about three times this job's last archive is free.
      string stagingRoot = SqlStagingRoot();
      // 100 MB = 104,857,600 bytes.
      const long minFreeBytes = 100L * 1024 * 1024;
      long free = FreeBytes(stagingRoot);
      // A free value of -1 (UNC or unknown volume) skips both space checks.
      if (free >= 0 && free < minFreeBytes)
      {
        string space = $"Not enough disk space to stage the backup: {free / 1048576.0:0} MB free on {Path.GetPathRoot(stagingRoot)} " +
          $"({stagingRoot}). Free up space or choose a staging folder on a larger drive in Settings.";
        runLog.Error("db", space, executionId, jobId);
        // BeginExecution has already run, so the row must be closed as failed here.
        recorder.FailExecution(executionId, "failed", space);
        return new RunResult(false, executionId, space);
      }
      long lastArchive = recorder.GetLatestArchiveSize(jobId);
      // Example: a last archive of 2 GB warns below 6 GB free. This is only a warning; the run
      // continues.
      if (free >= 0 && lastArchive > 0 && free < lastArchive * 3)
        runLog.Warn("db", $"Low disk space for staging: {free / 1.073741824e9:0.0} GB free on {Path.GetPathRoot(stagingRoot)}; " +
          $"this job's last archive was {lastArchive / 1.073741824e9:0.0} GB and staging needs about three times that.", executionId, jobId);

      var manifestBundles = new List<object>();
      var failures = new List<string>();
      int n = 0;

      foreach (var db in pending)
      {
        ct.ThrowIfCancellationRequested();
        n++;
        // FilesDone is n-1, so the bar counts databases already finished, not the one in progress.
        prog.Report(new EngineProgress { Phase = RunPhase.Enumerating, FilesDone = n - 1, FilesTotal = pending.Count, CurrentFile = db, Message = $"Backing up {db} ({n}/{pending.Count})" });
        Note($"   run job={jobId} db [{n}/{pending.Count}] {db}");
        RunDatabaseStore.MarkRunning(spoolId, db, executionId, attempt);
        string? liveStaging = null;
        string? liveArchive = null;
        try
        {
          // 1) BACKUP DATABASE -> this database's .bak in its own local staging dir.
          liveStaging = Path.Combine(stagingRoot, $"db_{jobId}_{SafeName(db)}_{ts}");
          Directory.CreateDirectory(liveStaging);
          // The folder is registered before anything is written, so the run-level finally can
          // delete it even if the per-database cleanup fails.
          createdStagings.Add(liveStaging);

          // Example: database "Sales", full type gives "Sales_full.bak".
          string bakPath = Path.Combine(liveStaging, SafeName(db) + "_" + dbBackupType + ".bak");
          var produced = engine.ProduceLocalBackup(srcCfg, db, dbBackupType, compression, bakPath, runLog, jobId, ct);

          var bundleEntry = new { name = Path.GetFileName(produced.LocalPath), kind = "database", database = produced.Database, type = produced.BackupType, size = produced.Size, checksum = produced.Checksum };
          manifestBundles.Add(bundleEntry);

          // 2) Bundle = this database's .bak + manifest.json -> <job>_<db>_<type>_<ts>.<ext>.
          string archiveName = $"{SafeName(name)}_{SafeName(db)}_{dbBackupType}_{ts}{archiver.Extension}";
          // parentManifest is the archive name of the full this backup is based on (empty for full).
          string parentManifest = dbBackupType == "differential" || dbBackupType == "log" || dbBackupType == "incremental" ? recorder.GetLatestFullArchiveFile(jobId, db) ?? "" : "";
          // Each bundle's manifest describes only its own database. chain, parent and
          // parentManifest let a restore find the base full. Both backupType and type carry the
          // same value.
          string manifestJson = JsonSerializer.Serialize(new
          {
            jobName = name,
            jobId,
            mode = "SqlServer",
            sourceEndpoint = sqlServer,
            backupType = dbBackupType,
            compression,
            createdUtc = DateTime.UtcNow.ToString("o"),
            type = dbBackupType,
            chain = chainId,
            parent = parentSetId,
            parentManifest,
            bundle = archiveName,
            databases = new[] { bundleEntry }
          }, new JsonSerializerOptions { WriteIndented = true });
          // The manifest is written into the staging folder so it is packed as a member of the
          // bundle.
          File.WriteAllText(Path.Combine(liveStaging, "manifest.json"), manifestJson);
          var memberNames = new List<string> { Path.GetFileName(produced.LocalPath), "manifest.json" };

          // The bundle is created in the staging root, outside the folder being packed.
          liveArchive = Path.Combine(stagingRoot, archiveName);
          createdBundles.Add(liveArchive);
          long dbBytes = produced.Size;

          prog.Report(new EngineProgress { Phase = RunPhase.Compressing, BytesTotal = dbBytes, BytesDone = 0, FilesTotal = pending.Count, Message = "Packing " + db });
          // Every CPU/IO-heavy archive pass runs under ResourceGovernor.RunHeavy.
          ResourceGovernor.RunHeavy(() =>
          {
            if (string.Equals(archiver.Id, "7z", StringComparison.OrdinalIgnoreCase))
            {
              // Stream the member files straight into the 7z archive.
              var sevenZItems = new System.Collections.Generic.List<SourceItem>(memberNames.Count);
              foreach (var mn in memberNames) sevenZItems.Add(new SourceItem { RelativePath = mn, AbsolutePath = Path.Combine(liveStaging!, mn) });
              // When the .bak size is 0, BytesDone carries the raw percent instead of a byte
              // count.
              SevenZipPacker.CreateToFile(liveArchive!, sevenZItems, new SevenZipPacker.Options
              {
                CompressionLevel = Math.Clamp(comp, 0, 9),
                Password = string.IsNullOrEmpty(zipPwd) ? null : zipPwd,
                EncryptFileNames = encryptNames,
                TempFolder = Path.GetDirectoryName(liveArchive),
              }, new InlineProgress<SevenZipPacker.Progress>(pr => prog.Report(new EngineProgress { Phase = RunPhase.Compressing, BytesTotal = dbBytes, BytesDone = dbBytes > 0 ? (long)(dbBytes * (pr.Percent / 100.0)) : (long)pr.Percent, FilesTotal = pending.Count, Message = "Compressing " + db })), ct);
            }
            else
              archiver.Create(liveArchive!, liveStaging!, memberNames, comp, zipPwd, encryptNames);
          }, ct);
          // The size and checksum are taken from the local bundle before upload. The checksum
          // covers the packed archive, not the .bak.
          long bytes = new FileInfo(liveArchive!).Length;
          string checksum = Sha256OfFile(liveArchive!);
          runLog.Info("db", $"Packed {db} into {archiveName} ({bytes:n0} bytes)", executionId, jobId);

          if (verifyAfter)
          {
            using var ls = new LocalStorageProvider(Path.GetDirectoryName(liveArchive!) ?? stagingRoot);
            var vr = BackupVerifier.Verify(ls, liveArchive!, checksum, prog, ct, zipPwd);
            runLog.Info("verify", vr.Message, executionId, jobId);
            // A failed verification throws into the per-database catch, so that bundle is never
            // uploaded.
            if (!vr.Ok) throw new IOException("verification failed: " + vr.Message);
          }

          // 3) Upload the bundle to the destination via the provider stream.
          ct.ThrowIfCancellationRequested();
          prog.Report(new EngineProgress { Phase = RunPhase.Finalizing, BytesTotal = bytes, BytesDone = 0, CurrentFile = archiveName, Message = "Uploading " + db });
          string key = provider.Combine(backupDir, archiveName);
          using (var fsIn = File.OpenRead(liveArchive!))
          using (var outStream = provider.OpenWrite(key))
          {
            fsIn.CopyTo(outStream, 1048576);
            // Commit runs inside the using block, while the stream is still open.
            if (outStream is ICommittableStream cs) cs.Commit(ct);
          }
          // This runs after both streams close. A size mismatch removes the remote copy and
          // throws, failing only this database.
          ConfirmUploadedSize(provider, key, archiveName, bytes, runLog, executionId, jobId);
          runLog.Info("db", "Uploaded: " + archiveName + " -> " + key, executionId, jobId);
          // The manifest is also uploaded as a small sidecar beside the archive; a failure
          // here does not fail the backup.
          try
          {
            string manifestKey = provider.ChangeExtension(key, ".manifest.json");
            var manifestBytes = System.Text.Encoding.UTF8.GetBytes(manifestJson);
            using var manifestStream = provider.OpenWrite(manifestKey);
            manifestStream.Write(manifestBytes, 0, manifestBytes.Length);
            if (manifestStream is ICommittableStream mcs) mcs.Commit(ct);
          }
          catch (Exception mex)
          {
            runLog.Warn("db", $"Could not write the manifest sidecar for {db} ({mex.Message}); the archive itself is unaffected.", executionId, jobId);
          }

          // Added only after upload and the size check pass.
          archives.Add(new ArchiveResult
          {
            FileName = archiveName,
            FilePath = key,
            FolderPath = backupDir,
            SizeBytes = bytes,
            Checksum = checksum,
            DbName = db
          });
          // totalBytes sums the .bak sizes, while each ArchiveResult carries the packed size.
          totalBytes += produced.Size;

          // This database is now at the destination: remember it so a retried attempt redoes
          // only what is missing.
          RunDatabaseStore.MarkSuccess(spoolId, db, executionId, archiveName, bytes);
        }
        catch (OperationCanceledException)
        {
          // The database is marked cancelled, then the exception is rethrown. The outer handler
          // fails the execution, and the finally below still cleans up.
          RunDatabaseStore.MarkFailed(spoolId, db, executionId, "Cancelled by user", status: "cancelled");
          throw;
        }
        catch (Exception ex)
        {
          // Other errors are recorded, and the loop continues with the next database.
          failures.Add(db + ": " + ex.Message);
          runLog.Error("db", "Backup of " + db + " failed: " + ex.Message, executionId, jobId);
          Note($"   run job={jobId} db FAILED {db}: {ex.Message}");
          RunDatabaseStore.MarkFailed(spoolId, db, executionId, ex.Message);
        }
        finally
        {
          // Per-database cleanup keeps only one database's staging on disk at a time. The
          // run-level finally repeats it for anything left over.
          try { if (liveStaging != null && Directory.Exists(liveStaging)) Directory.Delete(liveStaging, true); } catch { }
          try { if (liveArchive != null && File.Exists(liveArchive)) File.Delete(liveArchive); } catch { }
        }
      }

      wall.Stop();

      // This also covers every database failing.
      if (archives.Count == 0)
      {
        string failed = failures.Count > 0 ? string.Join("; ", failures) : "no database could be backed up";
        recorder.FailExecution(executionId, "failed", failed);
        Note($"   run job={jobId} DB FAILED (0/{pending.Count} databases)");
        return new RunResult(false, executionId, failed);
      }

      string manifest = JsonSerializer.Serialize(new
      {
        jobName = name,
        jobId,
        mode = "SqlServer",
        sourceEndpoint = sqlServer,
        backupType = dbBackupType,
        compression,
        createdUtc = DateTime.UtcNow.ToString("o"),
        databases = manifestBundles
      }, new JsonSerializerOptions { WriteIndented = true });

      // With a spool, completion is judged across all attempts. Without one, it depends only on
      // this run's failures.
      bool allDone = spoolId > 0 ? RunDatabaseStore.AllDone(spoolId) : failures.Count == 0;
      // Example without a spool: 4 selected, 3 archived and 1 failed gives "3 of 4".
      var (dbDone, dbTotal) = spoolId > 0
        ? RunDatabaseStore.Tally(spoolId) : (archives.Count, databases.Count);
      string resultMessage = allDone
        ? $"{archives.Count} database(s) archived"
        : $"{dbDone} of {dbTotal} database(s) archived; failed: {string.Join("; ", failures)}";
      // CompleteRun runs before the execution is completed. Clearing activeRun stops the finally
      // from aborting a finished run. If CompleteRun throws, activeRun stays set and is aborted.
      if (activeRun != null)
      {
        activeRun.CompleteRun(ct);
        activeRun = null;
      }
      // Archive is the first uploaded bundle; Archives holds them all.
      recorder.CompleteExecution(executionId, jobId, new ExecutionResult
      {
        BytesTotal = totalBytes,
        Elapsed = wall.Elapsed,
        Archive = archives[0],
        Archives = archives,
        Partial = !allDone,
        Message = resultMessage,
        BackupType = dbBackupType,
        ManifestJson = manifest,
        ParentSetId = parentSetId,
        ChainId = chainId
      });
      prog.Report(new EngineProgress { Phase = RunPhase.Done, BytesTotal = totalBytes, BytesDone = totalBytes });
      // Retention runs only when every database is stored.
      if (allDone)
      {
        // Retention pass for database executions (same limits as file jobs).
        if (retentionDays != null || retentionVersions != null)
        {
          try { recorder.ApplyRetention(jobId, retentionDays, retentionVersions, provider, runLog, executionId); }
          catch (Exception rex) { runLog.Warn("retention", "Retention pass failed: " + rex.Message, executionId, jobId); Note($"   run job={jobId} retention failed: {rex.Message}"); }
        }
        Note($"   run job={jobId} OK ({archives.Count} archive(s) -> {backupDir})");
        return new RunResult(true, executionId, "", false, false, false);
      }
      else
      {
        string msg = $"{dbDone} of {dbTotal} database(s) backed up; failed: {string.Join("; ", failures)}";
        runLog.Warn("db", msg, executionId, jobId);
        Note($"   run job={jobId} DB PARTIAL ({dbDone}/{dbTotal})");
        // A partial run completes its execution row as Partial, yet it reports failure to the
        // caller.
        return new RunResult(false, executionId, msg, false, false, false);
      }
    }
    catch (OperationCanceledException)
    {
      Note($"   run job={jobId} DB CANCELLED");
      try { if (executionId != 0) recorder.FailExecution(executionId, "cancelled", "Cancelled by user"); } catch { }
      return new RunResult(false, executionId, "Cancelled by user", true, false, false);
    }
    catch (Exception ex)
    {
      Note($"   run job={jobId} DB EXCEPTION {ex.Message}");
      try { if (executionId != 0) recorder.FailExecution(executionId, "failed", ex.Message); } catch { }
      return new RunResult(false, executionId, ex.Message, false, false, false);
    }
    finally
    {
      // A run begun on a run-scoped provider that did not complete is aborted.
      if (activeRun != null)
      {
        try { activeRun.AbortRun("The run did not complete"); } catch { }
      }
      // Weltalio Drive: report the run whatever its outcome.
      if (provider is WeltalioDrive.WeltalioDriveStorageProvider dd)
        dd.ReportBackupRun(jobId, name, isDatabase: true, executionId: executionId, backupType: dbBackupType,
          success: executionId != 0 && recorder.GetLatestExecution(jobId)?.Status is "success" or "partial", message: "", files: archives.Count, bytes: totalBytes);
      try { provider?.Dispose(); } catch { }
      // These repeat the per-database cleanup for any staging left after an exception.
      foreach (var p in createdStagings) { try { if (Directory.Exists(p)) Directory.Delete(p, true); } catch { } }
      foreach (var f in createdBundles) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
      try { RunStatusStore.Clear(jobId); } catch { }
    }
  }

  /// <summary>
  /// Weltalio Drive service state check. Returns a RunResult to skip the run when backups are
  /// paused or switched off, or null to proceed (also when the service is unreachable).
  /// </summary>
  private RunResult? WeltalioDriveGate(long jobId, SqliteExecutionRecorder recorder, SqliteRunLog runLog, long spoolId)
  {
    Weltalio.Drive.Contracts.MachineInfo? status;
    try
    {
      // The async status call runs on a pool thread and is waited on synchronously, so it does not
      // resume on the caller's context.
      status = System.Threading.Tasks.Task.Run(() =>
        WeltalioDrive.WeltalioDriveConnection.StatusAsync(System.TimeSpan.Zero)
      ).GetAwaiter().GetResult();
    }
    catch { return null; }
    if (WeltalioDrive.WeltalioDriveConnection.LastError != null) return null;
    // A missing status lets the run proceed. So does any state the contract says can back up.
    if (status == null || Weltalio.Drive.Contracts.ServiceStates.CanBackUp(status.ServiceState))
    {
      // Service state 2 with a message only logs that message as a warning, and the run goes
      // ahead.
      if (status?.ServiceState == 2 &&
          !string.IsNullOrEmpty(status.ServiceMessage))
        runLog.Warn("datomidrive", status.ServiceMessage, 0, jobId);
      return null;
    }
    // The service's own message wins. Without one, state 4 gets the "off" text and every other
    // blocking state gets the "paused" text.
    string msg = status.ServiceMessage
      ?? (status.ServiceState == 4
        ? "Weltalio Drive is off for you. Contact your reseller."
        : "Your backups to Weltalio Drive are paused. Contact your reseller.");
    // A skipped run still gets an execution row, closed as "partial". It returns success, so the
    // caller does not treat the skip as a failure.
    long executionId = recorder.BeginExecution(jobId, 0, spoolId);
    runLog.Warn("datomidrive", "Backup skipped: " + msg, executionId, jobId);
    try { recorder.FailExecution(executionId, "partial", "Skipped: " + msg); } catch { }
    Note($"   run job={jobId} SKIPPED (Weltalio Drive: {msg})");
    return new RunResult(true, executionId, "Skipped: " + msg);
  }

  private static HashSet<string>? ParseNameList(string? csv)
  {
    // Blank input gives null, which means no filter. Example: " a, B ,,c" gives {a, B, c}, matched
    // case-insensitively.
    if (string.IsNullOrWhiteSpace(csv)) return null;
    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) set.Add(part);
    return set;
  }

  // ------------------------------
  // restore
  // ------------------------------

  /// <summary>
  /// Restores the job's backup archive into the job's configured restore target. Source
  /// reads go through an IStorageProvider when the archive lives behind FTP, Google Drive or
  /// Weltalio Drive. The chain may hold several parts — the engine applies them in order.
  /// </summary>
  public RunResult RunRestore(long jobId, CancellationToken ct = default)
  {
    long executionId = 0;
    SqliteExecutionRecorder? recorder = null;
    IStorageProvider? src = null;
    string? stageRoot = null;
    // Weltalio Drive sources report the restore's start and finish.
    WeltalioDrive.WeltalioDriveStorageProvider? ddReporter = null;
    long? ddReportId = null;
    // Reports the finish at most once. Clearing ddReportId makes later calls no-ops, and nothing
    // is reported unless the start report returned an id.
    void ddFinish(bool ok, bool partial, int files, long bytes, string? message)
    {
      if (ddReporter != null && ddReportId is { } dd)
        ddReporter.ReportRestoreFinished(dd, ok, partial, files, bytes, message,
          new SqliteRunLog(null).GetForExecution(executionId));
      ddReportId = null;
    }
    try
    {
      // Database jobs restore through their own path.
      if (IsDatabaseJob(jobId)) return RunDatabaseRestore(jobId, ct);

      var srcCfg = ReadSourceConfig(jobId);
      var (destProvider, destCfg) = ReadDestinationEndpoint(jobId);
      string? restoreRoot;
      // Remote restore target: the restore target's own endpoint config names its kind;
      // the destination provider is the fallback.
      string targetRef = "";
      // A targetKind key wins even when blank, which makes the target local. The destination
      // provider is used only when the key is absent.
      if (destCfg != null && destCfg.TryGetValue("targetKind", out var tKind)) targetRef = (tKind ?? "").Trim().ToLowerInvariant();
      else if (!string.IsNullOrEmpty(destProvider)) targetRef = destProvider.Trim().ToLowerInvariant();
      // Only ftp and gdrive are remote targets. Everything else restores straight into a local
      // path.
      bool remoteTarget = targetRef == "ftp" || targetRef == "gdrive";
      string targetRelUrl = "/";
      if (remoteTarget)
      {
        if (destCfg!.TryGetValue("targetPath", out var tp) && !string.IsNullOrWhiteSpace(tp)) targetRelUrl = tp;
        // Restored files are staged locally, then uploaded to the remote target.
        stageRoot = Path.Combine(VelocityPaths.EffectiveStaging(), $"restore_out_{jobId}_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(stageRoot);
        restoreRoot = stageRoot;
      }
      else
      {
        restoreRoot = ReadDestinationPath(jobId);
      }
      if (string.IsNullOrWhiteSpace(restoreRoot))
      { Note($"   restore job={jobId} SKIPPED (no restore target set)"); return new RunResult(false, 0, "no restore target set"); }

      // Source archive (set-aware chain; legacy single file = chain of one).
      string? srcArchive;
      // A remote source needs both a remote sourceKind and a non-blank archivePath. Otherwise the
      // archive is resolved locally.
      if (srcCfg != null && srcCfg.TryGetValue("sourceKind", out var srk) &&
          (string.Equals(srk, "ftp", StringComparison.OrdinalIgnoreCase) || string.Equals(srk, "gdrive", StringComparison.OrdinalIgnoreCase) || string.Equals(srk, "datomidrive", StringComparison.OrdinalIgnoreCase)) &&
          srcCfg.TryGetValue("archivePath", out var rap) && !string.IsNullOrWhiteSpace(rap))
      { src = DestinationFactory.BuildProvider(srk, srcCfg); ddReporter = src as WeltalioDrive.WeltalioDriveStorageProvider; srcArchive = rap; }
      else
        srcArchive = ResolveLocalArchive(srcCfg);
      if (string.IsNullOrWhiteSpace(srcArchive))
      { Note($"   restore job={jobId} SKIPPED (no backup archive set)"); return new RunResult(false, 0, "no backup archive set"); }

      // ---- resolve phase
      var resolveStatus = new RunStatus { JobId = jobId, Direction = "restore", Stage = "resolve", StepTitle = "Resolving backup chain…" };
      resolveStatus.UpdatedUtc = DateTime.UtcNow.ToString("o");
      // This status is written before any execution row exists.
      RunStatusStore.Write(resolveStatus);

      recorder = new SqliteExecutionRecorder();

      // Resolve the backup chain from the archive's sidecar set listing.
      var resolution = src != null
        ? SidecarChainResolver.Resolve(src, srcArchive)
        : SidecarChainResolver.Resolve(srcArchive);
      List<string> chain;
      string? chainFallback = null;
      // The sidecar chain is used only when it resolved and is non-empty.
      if (resolution is { Ok: true, ArchivePaths.Count: > 0 })
      {
        chain = resolution.ArchivePaths;
      }
      else
      {
        // Fallback: rebuild the chain from the backup database when the sidecar set is
        // missing, unreadable or incomplete; otherwise restore the selected archive alone.
        List<string> dbChain;
        // A failed database lookup is treated as an empty chain.
        try { dbChain = recorder!.GetRestoreChainByArchive(srcArchive); }
        catch { dbChain = new List<string>(); }
        if (dbChain.Count > 0)
        {
          chain = dbChain;
          chainFallback = resolution != null && !resolution.Ok && !string.IsNullOrEmpty(resolution.Problem)
            ? $"Sidecar chain incomplete ({resolution.Problem}); rebuilt a {dbChain.Count}-part chain from the database"
            : $"Rebuilt a {dbChain.Count}-part chain from the database";
        }
        else
        {
          // Last resort: a chain of one. No note is logged when the resolver reported no problem.
          chain = new List<string> { srcArchive! };
          if (resolution != null && !resolution.Ok && !string.IsNullOrEmpty(resolution.Problem))
            chainFallback = "Chain incomplete (" + resolution.Problem + ") and not in the database; restoring the selected archive only";
        }
      }
      Note($"   restore job={jobId} STARTED -> {restoreRoot} ({chain.Count} part(s))");
      // The execution row starts only after the chain is known. Earlier skips leave no row.
      executionId = recorder.BeginRestore(jobId);

      // ---- fetch phase
      var fetchStatus = new RunStatus { JobId = jobId, Direction = "restore", Stage = "fetch", StepTitle = "Preparing restore…" };
      fetchStatus.UpdatedUtc = DateTime.UtcNow.ToString("o");
      RunStatusStore.Write(fetchStatus);
      recorder.WriteMilestone(executionId, "fetch", "Preparing restore…", 0, null);
      if (ddReporter != null)
      {
        ddReportId = ddReporter.ReportRestoreStarted(chain, executionId, kind: 1,
          targetKind: remoteTarget ? (byte)2 : (byte)1,
          targetPath: remoteTarget ? $"{targetRef}:{targetRelUrl}" : restoreRoot!,
          summary: chain.Count == 1 ? "1 archive" : $"{chain.Count} archives (chain)", jobId);
      }

      var runLog = new SqliteRunLog(null);
      if (chainFallback != null)
        runLog.Info("restore", chainFallback, executionId, jobId);
      var engine = new RestoreEngine();
      bool allowPartial = SettingsStore.GetBool(_dbPath, "restore.allow_partial", false);
      // Archive password: the restore job's own secret wins; the secret of the job that
      // captured the archive is the fallback.
      string? jobPwd = ReadJobZipSecret(jobId);
      string pwdSource = jobPwd != null ? "this restore job" : "none";
      if (jobPwd == null)
      {
        try
        {
          // The leaf's sidecar names the job that captured the archive. That job's secret is used
          // only when it is another job and has one.
          string leaf = chain[^1];
          var manifest = src != null
            ? BackupSidecar.TryRead(src, src.ChangeExtension(leaf, ".manifest.json"))
            : BackupSidecar.TryRead(BackupSidecar.PathFor(leaf));
          if (manifest is { JobId: > 0 } && manifest.JobId != jobId && ReadJobZipSecret(manifest.JobId) is { } capturerPwd)
          { jobPwd = capturerPwd; pwdSource = $"backup job {manifest.JobId}"; }
        }
        catch { /* plain restore; an encrypted archive then fails authentication */ }
      }
      runLog.Info("restore", "Archive password: " + pwdSource, executionId, jobId);
      var outcome = engine.RestoreChain(chain, restoreRoot!,
        MakeProgress(jobId, "restore", () => executionId, recorder), ct, src, runLog, jobId, executionId, allowPartial, jobPwd);
      // The engine may return a failed outcome on cancel rather than throw, so this case is
      // handled here.
      if (!outcome.Success && ct.IsCancellationRequested)
      {
        recorder.FailExecution(executionId, "cancelled", "Cancelled by user");
        ddFinish(false, false, 0, 0, "Cancelled by user");
        Note($"   restore job={jobId} CANCELLED");
        return new RunResult(false, executionId, "Cancelled by user", true, false, false);
      }

      var concreteTarget = restoreRoot!;
      // Files are uploaded only after a successful restore. A failed restore leaves staged files,
      // which the finally deletes.
      if (remoteTarget && outcome.Success)
      {
        concreteTarget = targetRef + ":" + targetRelUrl;
        var upStatus = new RunStatus { JobId = jobId, Direction = "restore", Stage = "upload", StepTitle = "Uploading restored files…", Pct = 0 };
        upStatus.UpdatedUtc = DateTime.UtcNow.ToString("o"); upStatus.Active = true;
        RunStatusStore.Write(upStatus);
        recorder.WriteMilestone(executionId, "upload", "Uploading restored files…", 0, null);
        using var dst = DestinationFactory.BuildProvider(targetRef, destCfg!);
        var files = Directory.GetFiles(stageRoot!, "*", SearchOption.AllDirectories);
        long upBytes = 0;
        for (int fi = 0; fi < files.Length; fi++)
        {
          ct.ThrowIfCancellationRequested();
          // Example: targetRelUrl "/restores/" and "docs\a.txt" give "/restores/docs/a.txt".
          string rel = Path.GetRelativePath(stageRoot!, files[fi]).Replace('\\', '/');
          string dstPath = targetRelUrl.TrimEnd('/') + "/" + rel;
          using (var o = File.OpenRead(files[fi]))
          using (var s = dst.OpenWrite(dstPath)) { o.CopyTo(s); if (s is ICommittableStream dcs) dcs.Commit(ct); }
          upBytes += new FileInfo(files[fi]).Length;
          // Example: file 3 of 8 gives 37.
          int pct = (int)(100L * (fi + 1) / Math.Max(1, files.Length));
          var ups = new RunStatus { JobId = jobId, Direction = "restore", Stage = "upload", StepTitle = $"Uploading restored files… ({fi + 1}/{files.Length})", Pct = pct };
          ups.UpdatedUtc = DateTime.UtcNow.ToString("o"); ups.Active = true;
          RunStatusStore.Write(ups);
        }
        runLog.Info("restore", $"Uploaded {files.Length} restored file(s) to {concreteTarget} ({upBytes:n0} bytes)", executionId, jobId);
      }

      recorder.CompleteRestore(executionId, jobId, null, "", concreteTarget, outcome);
      ddFinish(ok: outcome.Success, partial: outcome.Partial, files: outcome.FilesRestored, bytes: outcome.BytesRestored, message: outcome.Message);
      Note($"   restore job={jobId} {(outcome.Success ? "OK -> " + concreteTarget : "FAILED: " + outcome.Message)}");
      return new RunResult(outcome.Success, executionId, outcome.Message ?? "", false, outcome.Fatal, false);
    }
    catch (OperationCanceledException)
    {
      Note($"   restore job={jobId} CANCELLED");
      try { if (executionId != 0) recorder?.FailExecution(executionId, "cancelled", "Cancelled by user"); } catch { }
      ddFinish(false, false, 0, 0, "Cancelled by user");
      return new RunResult(false, executionId, "Cancelled by user", true, false, false);
    }
    catch (Exception ex)
    {
      Note($"   restore job={jobId} EXCEPTION {ex.Message}");
      try { if (executionId != 0) recorder?.FailExecution(executionId, "failed", ex.Message); } catch { }
      ddFinish(false, false, 0, 0, ex.Message);
      return new RunResult(false, executionId, ex.Message, false, false, false);
    }
    finally
    {
      try { src?.Dispose(); } catch { }
      // The staged restore output is deleted on every exit.
      try { if (stageRoot != null && Directory.Exists(stageRoot)) Directory.Delete(stageRoot, true); } catch { }
      try { RunStatusStore.Clear(jobId); } catch { }
    }
  }

  /// <summary>True when the job's source is a database.</summary>
  private bool IsDatabaseJob(long jobId)
  {
    using var rc = OpenRead();
    using var cmd = rc.CreateCommand();
    cmd.CommandText = "SELECT data_kind FROM jobs WHERE id=$id;";
    cmd.Parameters.AddWithValue("$id", jobId);
    // A missing job or a NULL data_kind gives false, so the file restore path runs.
    return string.Equals(cmd.ExecuteScalar()?.ToString(), "database", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Database restore: with a restore folder, the selected databases are located in the
  /// folder's archives and each is restored with its backup chain; without one, the single
  /// configured archive is restored whole. The target must be a SQL Server.
  /// </summary>
  private RunResult RunDatabaseRestore(long jobId, CancellationToken ct)
  {
    long executionId = 0;
    IStorageProvider? src = null;
    SqliteExecutionRecorder? recorder = null;
    string? stageRoot = null;
    try
    {
      // Target: the restore endpoint MUST be a SQL Server; this path never falls through
      // to the file restore.
      var (_, destCfg) = ReadDestinationEndpoint(jobId);
      // No destination config means the run is skipped.
      if (destCfg == null) { Note($"   restore job={jobId} SKIPPED (no target SQL Server set)"); return new RunResult(false, 0, "no target SQL Server set"); }
      // && binds tighter than ||. A targetKind, when present, must be "database". Only when
      // targetKind is absent does a non-blank "engine" key mark the target as a SQL Server.
      bool targetIsSql = destCfg.TryGetValue("targetKind", out var targetKind) && string.Equals(targetKind, "database", StringComparison.OrdinalIgnoreCase) ||
                         (!destCfg.ContainsKey("targetKind") && destCfg.TryGetValue("engine", out var engineName) && !string.IsNullOrWhiteSpace(engineName));
      if (!targetIsSql) { Note($"   restore job={jobId} SKIPPED (restore target is not a SQL Server)"); return new RunResult(false, 0, "This database restore job's target is not a SQL Server. Click “Restore to” on the job and choose a SQL Server target."); }

      // Source: a remote storage kind on the source endpoint names where the archives live.
      var srcCfg = ReadSourceConfig(jobId);
      bool srcRemote = srcCfg != null && srcCfg.TryGetValue("sourceKind", out var srkDb) &&
        (string.Equals(srkDb, "ftp", StringComparison.OrdinalIgnoreCase) || string.Equals(srkDb, "gdrive", StringComparison.OrdinalIgnoreCase) || string.Equals(srkDb, "datomidrive", StringComparison.OrdinalIgnoreCase));
      if (srcRemote && srcCfg != null) { src = DestinationFactory.BuildProvider(srcCfg["sourceKind"], srcCfg); }
      var archiver = Archivers.Active;
      if (!archiver.Available) { Note($"   restore job={jobId} FAILED (archiver '{archiver.Id}' unavailable)"); return new RunResult(false, 0, $"The '{archiver.Id}' archiver is unavailable; ensure its binaries are deployed beside Velocity.", false, true, false); }
      // Only this job's own secret is used here. There is no fallback to the capturing job's
      // secret.
      string? zipPwd = ReadJobZipSecret(jobId);

      string? restoreFolder = srcCfg != null && srcCfg.TryGetValue("restoreFolder", out var rff) && !string.IsNullOrWhiteSpace(rff) ? rff : null;
      // A local source without restoreFolder falls back to the first "folder" entry. A remote
      // source without one restores a single archive.
      if (restoreFolder == null && !srcRemote) restoreFolder = ResolveLocalFolder(srcCfg);
      var want = BundleInspector.ParseSelection(srcCfg != null && srcCfg.TryGetValue("restoreDatabases", out var rd) ? rd : null);

      List<(string archivePath, string archiveName, List<string> databases)> archiveList;
      if (restoreFolder != null)
      {
        var matches = BundleInspector.ResolveSelection(restoreFolder, src, zipPwd, want, out var scan);
        // These failures return before any execution row exists.
        if (!scan.Ok) { var no = scan.Problem ?? "no backups were found in the restore folder"; Note($"   restore job={jobId} FAILED ({no})"); return new RunResult(false, 0, no); }
        if (matches.Count == 0) { var names = string.Join(", ", scan.Databases.ConvertAll(d => d.Database)); var sel = want != null ? string.Join(", ", want) : "(all)"; var no = $"None of the selected databases ({sel}) are in the restore folder (it holds: {names}). Re-pick the backup folder to choose from what is actually there."; Note($"   restore job={jobId} FAILED (selection matches nothing in the folder)"); return new RunResult(false, 0, no); }

        // Candidates are grouped by archive key, case-insensitively, so an archive holding several
        // selected databases is fetched once.
        var arc = new Dictionary<string, (string name, List<string> dbs)>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in matches) { if (!arc.TryGetValue(c.ArchiveKey, out var e)) arc[c.ArchiveKey] = e = (c.ArchiveName, new List<string>()); e.dbs.Add(c.Database); }
        archiveList = new List<(string, string, List<string>)>();
        foreach (var kv in arc) archiveList.Add((kv.Key, kv.Value.name, kv.Value.dbs));
        if (want != null)
        {
          // A selected name missing from the folder is only noted. It is not counted as a failure.
          foreach (var selectedName in want)
          {
            if (!matches.Exists(c => string.Equals(c.Database, selectedName, StringComparison.OrdinalIgnoreCase)))
              Note($"   restore job={jobId} selected database '{selectedName}' is not in the folder; skipping");
          }
        }
      }
      else
      {
        string? onlyArchive = srcRemote && srcCfg != null && srcCfg.TryGetValue("archivePath", out var oap) && !string.IsNullOrWhiteSpace(oap) ? oap : ResolveLocalArchive(srcCfg);
        if (string.IsNullOrWhiteSpace(onlyArchive)) { Note($"   restore job={jobId} SKIPPED (no backup folder or archive set)"); return new RunResult(false, 0, "no backup folder set — click “Backup archive” on the job and choose the folder holding the backups"); }
        string onlyName = src != null ? src.GetFileName(onlyArchive) : Path.GetFileName(onlyArchive);
        // An empty database list means every database in the archive.
        archiveList = new List<(string, string, List<string>)> { (onlyArchive, onlyName, new List<string>()) };
      }

      recorder = new SqliteExecutionRecorder();
      var runLog = new SqliteRunLog(null);
      var sw = System.Diagnostics.Stopwatch.StartNew();
      // Earlier returns leave no execution row.
      executionId = recorder.BeginRestore(jobId);

      void Milestone(string stage, string title, int? pct) =>
        recorder!.WriteMilestone(executionId, stage, title, pct, null);

      // The port "1433" is a display default only. targetLabel is recorded with the run.
      string targetLabel = "SQL Server · " + (destCfg.TryGetValue("host", out var host) ? host : "") + ":" + (destCfg.TryGetValue("port", out var port) ? port : "1433");
      // One timestamp per run: staging folder name and the rename suffix for taken names.
      var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
      stageRoot = Path.Combine(SqlStagingRoot(), $"restore_{jobId}_{ts}");
      Directory.CreateDirectory(stageRoot);

      int restoreDbCount = 0;
      foreach (var e in archiveList) restoreDbCount += e.databases.Count;
      Note($"   restore job={jobId} DB STARTED · {archiveList.Count} archive(s), {(restoreDbCount > 0 ? restoreDbCount + " database(s)" : "all databases")} -> {targetLabel}");

      // ---- milestone timeline: connect → resolve → fetch → extract → restore → done.
      string sourceDetail = DescribeRestoreSource(srcCfg, restoreFolder);
      Milestone("connect", "Connected to " + sourceDetail, 0);
      Milestone("resolve", $"Found {archiveList.Count} archive(s), {(restoreDbCount > 0 ? restoreDbCount + " database(s)" : "all databases")} to restore", 5);

      var cargoItems = new System.Collections.Generic.List<string>();
      // Items is copied, so the store gets a snapshot, not the live list.
      void FlushCargo(bool active) => CargoManifestStore.Write(new CargoManifest
      {
        JobId = jobId, Direction = "restore", Items = new System.Collections.Generic.List<string>(cargoItems),
        Total = cargoItems.Count, Capacity = 150, UpdatedUtc = DateTime.UtcNow.ToString("o"), Active = active
      });
      var engine = new SqlServerRestoreEngine();
      var restored = new List<string>();
      var failures = new List<string>();
      long totalBytes = 0;
      int ai = 0;
      foreach (var a in archiveList)
      {
        string archivePath = a.archivePath, archiveName = a.archiveName;
        var archiveDbs = a.databases;
        ct.ThrowIfCancellationRequested();
        ai++;
        string stageDir = Path.Combine(stageRoot!, $"a{ai}");
        Directory.CreateDirectory(stageDir);

        var fetchStatus = new RunStatus { JobId = jobId, Direction = "restore", Stage = "fetch", StepTitle = $"Fetching {archiveName} ({ai}/{archiveList.Count})…" };
        fetchStatus.UpdatedUtc = DateTime.UtcNow.ToString("o"); fetchStatus.Active = true;
        RunStatusStore.Write(fetchStatus);
        // Example: 4 archives with ai = 3 gives 50.
        recorder.WriteMilestone(executionId, "fetch", "Fetching " + archiveName + "…", (int)(100L * (ai - 1) / archiveList.Count), null);

        // The bundle keeps the archive's extension. An extensionless name takes the archiver's
        // extension.
        var bundle = Path.Combine(stageDir, "bundle" + Path.GetExtension(archiveName));
        if (string.IsNullOrEmpty(Path.GetExtension(bundle))) bundle = Path.Combine(stageDir, "bundle" + archiver.Extension);
        if (src != null) { using var bs = src.OpenRead(archivePath); using var bo = File.Create(bundle); bs.CopyTo(bo, 1048576); }
        else File.Copy(archivePath, bundle, true);
        long bundleBytes = 0; try { bundleBytes = new FileInfo(bundle).Length; } catch { }
        totalBytes += bundleBytes;
        runLog.Info("restore", $"Fetched {archiveName} ({bundleBytes:n0} bytes)", executionId, jobId);

        var extractStatus = new RunStatus { JobId = jobId, Direction = "restore", Stage = "extract", StepTitle = "Extracting " + archiveName + "…" };
        extractStatus.UpdatedUtc = DateTime.UtcNow.ToString("o"); extractStatus.Active = true;
        RunStatusStore.Write(extractStatus);
        recorder.WriteMilestone(executionId, "extract", "Extracting " + archiveName + "…", (int)(100L * (ai - 1) / archiveList.Count), null);

        var extractDir = Path.Combine(stageDir, "x");
        archiver.Extract(bundle, extractDir, zipPwd);
        var members = ReadBundleMembers(extractDir);
        // An archive with no readable members counts as a failure and is skipped.
        if (members.Count == 0)
        {
          failures.Add(archiveName + ": no databases inside"); runLog.Warn("restore", archiveName + " contained no databases; skipping.", executionId, jobId); continue;
        }
        if (archiveDbs.Count > 0)
        {
          var part = new List<(string nameInBundle, string dbName)>();
          foreach (var m in members) if (archiveDbs.Exists(w => string.Equals(w, m.dbName, StringComparison.OrdinalIgnoreCase))) part.Add(m);
          members = part;
        }
        // An archive with none of the selected databases is skipped without a failure.
        if (members.Count == 0) continue;

        // Target name per database: a name already taken on the target gets the run's
        // timestamp suffix; a free name is kept as is.
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
          using var targetConn = new Microsoft.Data.SqlClient.SqlConnection(SqlServerProbe.Build(destCfg!, null, "master"));
          targetConn.Open();
          foreach (var m in members)
          {
            string sourceName = m.dbName;
            using var ec = new Microsoft.Data.SqlClient.SqlCommand("SELECT DB_ID(@n);", targetConn);
            ec.Parameters.AddWithValue("@n", sourceName);
            object? existing = ec.ExecuteScalar();
            bool nameTaken = existing != null && existing != DBNull.Value;
            // DB_ID returns NULL for a free name. A taken name gets the run's suffix, e.g. "Sales"
            // becomes "Sales_" plus ts, so a restore never writes over an existing database.
            resolved[sourceName] = nameTaken ? sourceName + "_" + ts : sourceName;
          }
        }
        catch
        {
          // If the name check itself fails, every database gets the suffix rather than risking a
          // restore onto a live name.
          foreach (var m in members) resolved[m.dbName] = m.dbName + "_" + ts;
        }

        foreach (var m in members)
        {
          string member = m.nameInBundle, dbName = m.dbName;
          ct.ThrowIfCancellationRequested();
          string targetDb, titleName;
          targetDb = resolved.TryGetValue(dbName, out var resolvedName) ? resolvedName : dbName + "_" + ts;
          if (string.Equals(targetDb, dbName, StringComparison.OrdinalIgnoreCase)) titleName = "Restoring " + dbName;
          else titleName = "Restoring " + dbName + " as " + targetDb;
          int pctDb = (int)(100L * (ai - 1) / archiveList.Count);
          var rstatus = new RunStatus { JobId = jobId, Direction = "restore", Stage = "restore", StepTitle = titleName, Pct = pctDb };
          rstatus.UpdatedUtc = DateTime.UtcNow.ToString("o"); rstatus.Active = true;
          RunStatusStore.Write(rstatus);
          recorder.WriteMilestone(executionId, "restore", titleName, pctDb, null);

          var stagesToCleanup = new List<string>(); // chain temps only
          try
          {
            List<BundleInspector.ChainPart>? chain = null;
            string? chainProblem = null;
            // Chains are resolved only in folder mode. Single-archive mode restores each member
            // directly.
            if (restoreFolder != null)
              chain = BundleInspector.ResolveChain(restoreFolder, src, archivePath, archiveName, out chainProblem);
            if (restoreFolder != null && chain == null)
            {
              failures.Add(dbName + ": " + chainProblem);
              runLog.Error("restore", "Restore of " + dbName + " failed: " + chainProblem, executionId, jobId);
              Note($"   restore job={jobId} db FAILED {dbName}: {chainProblem}");
              // continue inside the try still runs the finally below.
              continue;
            }

            if (chain == null || chain.Count <= 1)
            {
              string memberPath = Path.Combine(extractDir, member);
              engine.RestoreDatabase(destCfg, targetDb, memberPath, false, runLog, jobId, ct);
            }
            else
            {
              // Example: a 3-part chain reads "full + 2 delta".
              runLog.Info("restore", $"Restoring {dbName} from a {chain.Count}-part chain (full + {chain.Count - 1} delta)", executionId, jobId);
              var steps = new List<(string, string)>();
              foreach (var cp in chain)
              {
                string partDir;
                // The part that is the current archive reuses its extracted folder. Every other
                // part is fetched into its own unique folder.
                if (string.Equals(cp.ArchiveKey, archivePath, StringComparison.OrdinalIgnoreCase))
                { partDir = extractDir; }
                else
                {
                  partDir = Path.Combine(stageDir, $"chain_{steps.Count}_{Guid.NewGuid():n}");
                  Directory.CreateDirectory(partDir);
                  stagesToCleanup.Add(partDir);
                  var partBundle = Path.Combine(partDir, "bundle" + Path.GetExtension(cp.ArchiveName));
                  var ext = Path.GetExtension(cp.ArchiveName);
                  if (string.IsNullOrEmpty(ext)) partBundle = Path.Combine(partDir, "bundle" + archiver.Extension);
                  if (src != null) { using var ps = src.OpenRead(cp.ArchiveKey); using var po = File.Create(partBundle); ps.CopyTo(po, 1048576); }
                  else File.Copy(cp.ArchiveKey, partBundle, true);
                  partDir = Path.Combine(partDir, "x");
                  archiver.Extract(partBundle, partDir, zipPwd);
                  runLog.Info("restore", "Fetched chain part " + cp.ArchiveName, executionId, jobId);
                }
                string? partMember = null;
                foreach (var pm in ReadBundleMembers(partDir))
                  if (string.Equals(pm.dbName, dbName, StringComparison.OrdinalIgnoreCase)) { partMember = Path.Combine(partDir, pm.nameInBundle); break; }
                // A part missing this database fails this database only.
                if (partMember == null) throw new InvalidOperationException("chain part " + cp.ArchiveName + " does not contain " + dbName);
                // Steps keep chain order, each paired with its part type.
                steps.Add((partMember, cp.Type));
              }
              engine.RestoreChain(destCfg, targetDb, steps, runLog, jobId, ct);
            }
            // restored holds target names; the cargo list holds source names.
            restored.Add(targetDb);
            cargoItems.Add(dbName);
            FlushCargo(active: true);
          }
          catch (OperationCanceledException) { throw; }
          catch (Exception dex)
          {
            failures.Add(dbName + ": " + dex.Message);
            runLog.Error("restore", "Restore of " + dbName + " failed: " + dex.Message, executionId, jobId);
            Note($"   restore job={jobId} db FAILED {dbName}: {dex.Message}");
          }
          finally
          {
            foreach (var p in stagesToCleanup) { try { Directory.Delete(p, true); } catch { } }
          }
        }

        // Each archive's staging is removed once its databases are done.
        try { Directory.Delete(stageDir, true); } catch { }
      }

      sw.Stop();
      if (restored.Count == 0)
      {
        string failed = failures.Count > 0 ? string.Join("; ", failures) : "no database was restored";
        recorder.FailExecution(executionId, "failed", failed);
        FlushCargo(active: false);
        Note($"   restore job={jobId} DB FAILED (0 restored)");
        return new RunResult(false, executionId, failed);
      }

      bool allOk = failures.Count == 0;
      // Success stays true with Partial set, yet the caller gets failure whenever any database
      // failed. BytesRestored counts fetched bundle bytes.
      var outcome = new RestoreOutcome
      {
        Success = true,
        Partial = !allOk,
        Message = allOk ? "" : $"restored {restored.Count}; failed: {string.Join("; ", failures)}",
        FilesRestored = restored.Count,
        BytesRestored = totalBytes,
        Elapsed = sw.Elapsed,
        TargetFolder = targetLabel
      };
      recorder.CompleteRestore(executionId, jobId, null, "", targetLabel, outcome);
      recorder.WriteMilestone(executionId, "done", allOk ? "Done" : $"Done · {restored.Count} restored, {failures.Count} failed", 100, null);
      FlushCargo(active: false);

      if (!allOk)
      {
        string partialMsg = $"{restored.Count} database(s) restored; failed: {string.Join("; ", failures)}";
        runLog.Warn("restore", partialMsg, executionId, jobId);
        Note($"   restore job={jobId} DB PARTIAL ({restored.Count} restored, {failures.Count} failed)");
        return new RunResult(false, executionId, partialMsg, false, false, false);
      }
      Note($"   restore job={jobId} OK ({restored.Count} database(s) -> {targetLabel})");
      return new RunResult(true, executionId, "", false, false, false);
    }
    catch (OperationCanceledException)
    {
      Note($"   restore job={jobId} DB CANCELLED");
      try { if (executionId != 0) recorder?.FailExecution(executionId, "cancelled", "Cancelled by user"); } catch { }
      return new RunResult(false, executionId, "Cancelled by user", true, false, false);
    }
    catch (Exception ex)
    {
      Note($"   restore job={jobId} DB EXCEPTION {ex.Message}");
      try { if (executionId != 0) recorder?.FailExecution(executionId, "failed", ex.Message); } catch { }
      return new RunResult(false, executionId, ex.Message, false, false, false);
    }
    finally
    {
      try { src?.Dispose(); } catch { }
      try { if (stageRoot != null && Directory.Exists(stageRoot)) Directory.Delete(stageRoot, true); } catch { }
      try { RunStatusStore.Clear(jobId); } catch { }
    }
  }

  // Restore connect-card detail line (local: folder; remote: kind · endpoint).
  private static string DescribeRestoreSource(IReadOnlyDictionary<string, string>? srcCfg, string? folder)
  {
    string kind = srcCfg != null && srcCfg.TryGetValue("sourceKind", out var k) ? (k ?? "").Trim().ToLowerInvariant() : "";
    string where = kind switch
    {
      "gdrive" => "Google Drive",
      "datomidrive" => "Weltalio Drive",
      "ftp" => "FTP" + (srcCfg!.TryGetValue("host", out var h) && !string.IsNullOrWhiteSpace(h) ? " · " + h : ""),
      _ => "local folder",
    };
    // A blank, "/" or "\" folder is left out of the label.
    return string.IsNullOrWhiteSpace(folder) || folder == "/" || folder == "\\" ? where : where + " · " + folder;
  }

  /// <summary>
  /// The (member name, database) pairs of a database backup bundle, read from the
  /// manifest.json entries of kind "database" whose .bak is present. A bundle without a
  /// usable manifest falls back to its *.bak file names, stripping the
  /// "_full|_differential|_diff|_log|_copyonly" suffixes. Never throws on a bad manifest.
  /// </summary>
  private static List<(string nameInBundle, string dbName)> ReadBundleMembers(string extractDir)
  {
    var entries = new List<(string nameInBundle, string dbName)>();
    var manifest = Path.Combine(extractDir, "manifest.json");
    if (File.Exists(manifest))
    {
      try
      {
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifest));
        // "members" is preferred over "databases". A missing kind counts as "database".
        if ((doc.RootElement.TryGetProperty("members", out var dbs) || doc.RootElement.TryGetProperty("databases", out dbs)) && dbs.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
          foreach (var e in dbs.EnumerateArray())
          {
            string kind = e.TryGetProperty("kind", out var k) ? (k.GetString() ?? "") : "database";
            if (!string.Equals(kind, "database", StringComparison.OrdinalIgnoreCase)) continue;
            string bak = e.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
            string db  = e.TryGetProperty("database", out var d) ? (d.GetString() ?? "") : "";
            // Entries whose .bak is not in the extract folder are skipped.
            if (!string.IsNullOrWhiteSpace(bak) && !string.IsNullOrWhiteSpace(db)
                && File.Exists(Path.Combine(extractDir, bak))) entries.Add((bak, db));
          }
        }
      }
      catch { /* fall through to the legacy file-name reading */ }
    }
    // The fallback also applies when a manifest lists no present members.
    if (entries.Count == 0)
    {
      foreach (var path in Directory.GetFiles(extractDir, "*.bak"))
      {
        string member = Path.GetFileName(path);
        string baseName = Path.GetFileNameWithoutExtension(member);
        // Only the first matching suffix is removed. "_differential" is tested before "_diff".
        // Example: "Sales_log.bak" gives "Sales".
        foreach (var suffix in new[] { "_full", "_differential", "_diff", "_log", "_copyonly" })
        {
          if (baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
          { baseName = baseName[..^suffix.Length]; break; }
        }
        entries.Add((member, baseName)); // manifest-less fallback: member = database
      }
    }
    return entries;
  }

  private string ReadDirection(long jobId)
  {
    using var rc = OpenRead();
    using var cmd = rc.CreateCommand();
    cmd.CommandText = "SELECT direction FROM jobs WHERE id=$id;";
    cmd.Parameters.AddWithValue("$id", jobId);
    return cmd.ExecuteScalar()?.ToString() ?? "backup";
  }

  /// <summary>Reads the job's linked source endpoint config (null if none / missing link).</summary>
  private Dictionary<string, string>? ReadSourceConfig(long jobId)
  {
    long? ep;
    using (var rc = OpenRead())
    using (var cmd = rc.CreateCommand())
    {
      cmd.CommandText = "SELECT source_endpoint_id FROM jobs WHERE id=$id;";
      // The live values overwrite keys in the snapshot dictionary itself, which is then returned.
      // Only connection and location keys are copied, and a blank live value never replaces a
      // snapshot value. The provider kind and every other key keep the snapshot's values.
      cmd.Parameters.AddWithValue("$id", jobId);
      object? sv = cmd.ExecuteScalar();
      ep = sv is null || sv is DBNull ? null : Convert.ToInt64(sv);
    }
    // The restore_source link, if any, overlays live location values onto the snapshot.
    return OverlayLiveLocation(jobId, ep.HasValue ? ReadConfig(ep.Value) : null, "restore_source");
  }
  /// <summary>Overlays the effective location's config onto a config snapshot:
  /// the job_endpoints link by <paramref name="linkRole"/> first, else the snapshot's
  /// locationId. The provider kind stays the snapshot's.</summary>
  private Dictionary<string, string>? OverlayLiveLocation(long jobId, Dictionary<string, string>? snapshot, string? linkRole)
  {
    if (snapshot == null) return null;
    try
    {
      long? epv = null;
      // With no link role (the destination case), only the snapshot's locationId can select a live
      // location.
      if (!string.IsNullOrEmpty(linkRole))
      {
        using var rc = OpenRead();
        using var cmd = rc.CreateCommand();
        cmd.CommandText = "SELECT endpoint_id FROM job_endpoints WHERE job_id=$id AND role=$role ORDER BY sort_order LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", jobId);
        cmd.Parameters.AddWithValue("$role", linkRole);
        object? sv = cmd.ExecuteScalar();
        if (sv != null && sv is not DBNull) epv = Convert.ToInt64(sv);
      }
      if (!epv.HasValue && snapshot.TryGetValue("locationId", out var lid) && long.TryParse(lid, out var lidv)) epv = lidv;
      if (!epv.HasValue) return snapshot;
      var live = ReadConfig(epv.Value);
      if (live == null) return snapshot;

      foreach (var key in new[] { "host", "port", "user", "username", "credentialRef", "encryption", "validateAnyCert", "root", "folder", "account", "scope", "authmode" })
        if (live.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) snapshot[key] = v;
    }
    catch { /* live lookup is best effort: the snapshot is used as is */ }
    return snapshot;
  }

  /// <summary>Picks the database-backup folder (or the legacy path=folder entry).</summary>
  private static string? ResolveLocalFolder(Dictionary<string, string>? cfg)
  {
    if (cfg == null) return null;
    if (cfg.TryGetValue("restoreFolder", out var rf) && !string.IsNullOrWhiteSpace(rf)) return rf;
    if (cfg.TryGetValue("paths", out var p) && !string.IsNullOrWhiteSpace(p))
    {
      try
      {
        using var doc = System.Text.Json.JsonDocument.Parse(p);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
          var type = e.TryGetProperty("Type", out var t) ? t.GetString() : null;
          var path = e.TryGetProperty("Path", out var ph) ? ph.GetString() : null;
          // Returns the first "folder" entry. Property names are matched case-sensitively.
          if (string.Equals(type, "folder", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(path)) return path;
        }
      }
      catch { /* malformed */ }
    }
    return null;
  }

  /// <summary>Picks the backup archive a restore should run on this machine.</summary>
  private static string? ResolveLocalArchive(Dictionary<string, string>? cfg)
  {
    if (cfg == null) return null;
    if (cfg.TryGetValue("archivePath", out var ap) && !string.IsNullOrWhiteSpace(ap)) return ap;
    if (cfg.TryGetValue("paths", out var p) && !string.IsNullOrWhiteSpace(p))
    {
      try
      {
        using var doc = System.Text.Json.JsonDocument.Parse(p);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
          var path = e.TryGetProperty("Path", out var ph) ? ph.GetString() : null;
          // Returns the first path ending in .zip or .7z.
          if (!string.IsNullOrWhiteSpace(path) && (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)))
            return path;
        }
      }
      catch { /* malformed */ }
    }
    return null;
  }

  /// <summary>Opens a read connection on the workspace database.</summary>
  private SqliteConnection OpenRead()
  {
    var conn = VelocityDb.Open(_dbPath, true, false);
    conn.Open();
    return conn;
  }

  private Dictionary<string, string>? ReadConfig(long endpointId)
  {
    using var rc = OpenRead();
    using var cmd = rc.CreateCommand();
    cmd.CommandText = "SELECT config_json FROM endpoints WHERE id=$id;";
    cmd.Parameters.AddWithValue("$id", endpointId);
    var json = cmd.ExecuteScalar();
    if (json == null || json is DBNull) return null;
    // A non-string JSON value fails the string dictionary and yields null.
    try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json.ToString()!); } catch { return null; }
  }

  /// <summary>Reads the destination endpoint linked to a job: (provider_id, flat config).</summary>
  private (string? provider, Dictionary<string, string>? cfg) ReadDestinationEndpoint(long jobId)
  {
    var (pv, c) = ReadDestinationEndpointRaw(jobId);
    return (pv, OverlayLiveLocation(jobId, c, null));
  }
  private (string? provider, Dictionary<string, string>? cfg) ReadDestinationEndpointRaw(long jobId)
  {
    using var rc = OpenRead();
    using var cmd = rc.CreateCommand();
    // Uses the destination link with the lowest sort_order.
    cmd.CommandText = "SELECT e.provider_id, e.config_json FROM job_endpoints je JOIN endpoints e ON e.id=je.endpoint_id WHERE je.job_id=$id AND je.role='destination' ORDER BY je.sort_order LIMIT 1;";
    cmd.Parameters.AddWithValue("$id", jobId);
    using var r = cmd.ExecuteReader();
    if (!r.Read()) return (null, null);
    string? pv = r.IsDBNull(0) ? null : r.GetString(0);
    Dictionary<string, string>? c = null;
    // A malformed config gives a null config while the provider id is kept.
    if (!r.IsDBNull(1)) { try { c = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(1)); } catch { /* malformed */ } }
    return (pv, c);
  }
  private static void ConfirmUploadedSize(IStorageProvider provider, string key, string archiveName, long expected, IRunLog runLog, long executionId, long jobId)
  {
    long actual;
    // A null stat counts as size 0, and the upload is accepted unconfirmed.
    try { actual = provider.Stat(key)?.Length ?? 0; }
    catch (Exception ex) { runLog.Warn("db", $"Could not confirm the uploaded size of {archiveName} ({ex.Message}).", executionId, jobId); return; }
    if (actual <= 0)
    {
      runLog.Warn("db", $"The destination did not report a size for {archiveName}; upload accepted unconfirmed.", executionId, jobId);
      return;
    }
    if (actual == expected) return;
    try { provider.Delete(key); }
    catch { /* the mismatch is what matters */ }
    // Throwing fails this database, so a retried attempt uploads it again.
    throw new IOException($"The uploaded copy of {archiveName} is {actual:n0} bytes but the archive is {expected:n0} bytes; " +
      "the incomplete copy was removed and will be sent again.");
  }

  /// <summary>
  /// Database staging root: the effective staging folder when it can be created, else the
  /// default staging folder.
  /// </summary>
  private static string SqlStagingRoot()
  {
    string root;
    try { root = VelocityPaths.EffectiveStaging(); }
    catch { root = VelocityPaths.Staging; }
    try { Directory.CreateDirectory(root); }
    catch { root = VelocityPaths.Staging; Directory.CreateDirectory(root); }
    return root;
  }

  /// <summary>Free bytes on the volume holding <paramref name="path"/>; -1 when it can't be determined (UNC, unreadable).</summary>
  private static long FreeBytes(string path)
  {
    try
    {
      string? root = Path.GetPathRoot(Path.GetFullPath(path));
      if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return -1; // no DriveInfo for UNC
      return new DriveInfo(root).AvailableFreeSpace;
    }
    catch { return -1; }
  }

  /// <summary>
  /// Appends the configured repository name to a local destination root.
  /// </summary>
  private static string ApplyLocalRepositoryRoot(string root, IDictionary<string, string>? destConfig)
  {
    string rr = destConfig != null && destConfig.TryGetValue("repositoryRoot", out var v) && !string.IsNullOrWhiteSpace(v)
      ? v.Trim().Trim('/', '\\') : "";
    return rr.Length > 0 ? Path.Combine(root, rr) : root;
  }

  private string? ReadDestinationPath(long jobId)
  {
    using var rc = OpenRead();
    using var cmd = rc.CreateCommand();
    // Destination endpoint first, then any link as a fallback.
    cmd.CommandText = "SELECT e.config_json FROM job_endpoints je JOIN endpoints e ON e.id=je.endpoint_id WHERE je.job_id=$id ORDER BY CASE WHEN je.role='destination' THEN 0 ELSE 1 END, je.sort_order LIMIT 1;";
    cmd.Parameters.AddWithValue("$id", jobId);
    var json = cmd.ExecuteScalar();
    if (json == null || json is DBNull) return null;
    try
    {
      var cfg = JsonSerializer.Deserialize<Dictionary<string, string>>(json.ToString()!);
      if (cfg == null) return null;
      // The first non-blank key wins, in this order.
      foreach (var key in new[] { "path", "folder", "root", "directory" })
        if (cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
    }
    catch { }
    return null;
  }

  private static void ReadPaths(Dictionary<string, string> cfg, List<MultiPathSource.Entry> entries)
  {
    if (cfg.TryGetValue("paths", out var j) && !string.IsNullOrWhiteSpace(j))
    {
      try
      {
        using var doc = JsonDocument.Parse(j);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
          // A missing Type means "folder", and blank paths are skipped.
          string type = e.TryGetProperty("Type", out var t) ? (t.GetString() ?? "folder") : "folder";
          string path = e.TryGetProperty("Path", out var p) ? (p.GetString() ?? "") : "";
          if (string.IsNullOrWhiteSpace(path)) continue;
          var excl = new List<string>();
          if (e.TryGetProperty("Excludes", out var ex) && ex.ValueKind == JsonValueKind.Array)
            foreach (var x in ex.EnumerateArray()) { var s = x.GetString(); if (!string.IsNullOrWhiteSpace(s)) excl.Add(s); }
          entries.Add(new MultiPathSource.Entry { Type = type, Path = path, Excludes = excl });
        }
      }
      catch { /* malformed; fall back to single path */ }
    }
    // The legacy single path is used only when "paths" gave nothing, including when it was
    // malformed.
    if (entries.Count == 0 && cfg.TryGetValue("path", out var single) && !string.IsNullOrWhiteSpace(single))
      entries.Add(new MultiPathSource.Entry { Type = "folder", Path = single });
  }

  private static string Sha256OfFile(string path)
  {
    using var fs = File.OpenRead(path); using var sha = System.Security.Cryptography.SHA256.Create();
    // The result is 64 lower-case hex digits.
    return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
  }

  private static string SafeName(string s)
  {
    // Invalid characters depend on the platform. On Windows, "a/b:c" becomes "a_b_c". A blank
    // result becomes "job".
    foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
    return string.IsNullOrWhiteSpace(s) ? "job" : s;
  }

  /// <summary>Archive password from the job's zip_secret_blob (UTF-8 text).</summary>
  private string? ReadJobZipSecret(long jobId)
  {
    try
    {
      using var rc = OpenRead(); using var cmd = rc.CreateCommand();
      cmd.CommandText = "SELECT zip_secret_blob FROM jobs WHERE id=$id;";
      cmd.Parameters.AddWithValue("$id", jobId);
      using var r = cmd.ExecuteReader(); // the column is a byte[], never declare it string
      if (r.Read() && !r.IsDBNull(0))
      {
        var blob = r.GetValue(0) as byte[];
        if (blob != null && blob.Length > 0)
        {
          // Whitespace-only text counts as no password.
          string p = System.Text.Encoding.UTF8.GetString(blob).Trim();
          if (p.Length > 0) return p;
        }
      }
    }
    catch { /* best effort - an unreadable credential blob just leaves the archive unencrypted */ }
    return null;
  }

  /// <summary>Bridges engine progress to the running_jobs presentation row, throttled (last wins).</summary>
  private IProgress<EngineProgress> MakeProgress(long jobId, string direction, Func<long> executionId, SqliteExecutionRecorder recorder)
  {
    long lastWriteTick = 0;
    string lastStage = "";
    // The cargo window shipped to the panel's manifest view (rotating, capped).
    var cargo = new System.Collections.Generic.List<string>(150);
    int cargoTotal = 0;
    string lastCargoItem = "";
    // Per-stage milestone: the stage that just ended, how long it took and the text the
    // progress bar showed for it. Written only on a stage TRANSITION; the terminal
    // stage's milestone is written at done/failed.
    string lastStageTitle = ""; int lastStagePct = 0; string? lastStageMsg = null;
    long stageStartTick = 0; string stageStartUtc = ""; long stageBytes = 0;
    return new InlineProgress(p =>
    {
      try
      {
        string stage = MapStage(direction, p.Phase);
        bool terminal = p.Phase == RunPhase.Done || p.Phase == RunPhase.Failed;
        bool transitioned = stage != lastStage;
        long now = Environment.TickCount64;

        // Push this file onto the cargo window BEFORE computing what we ship, so a snapshot taken
        // the instant a new file starts includes that file.
        if (!string.IsNullOrEmpty(p.CurrentFile) && p.CurrentFile != lastCargoItem
            && p.Phase != RunPhase.Finalizing) // finalizing piece is the archive, not a cargo item
        {
          lastCargoItem = p.CurrentFile;
          cargoTotal++;
          cargo.Add(p.CurrentFile);
          // The oldest item is dropped, so the window keeps the latest 150, while cargoTotal keeps
          // counting.
          if (cargo.Count > 150) cargo.RemoveAt(0);
        }

        // Example: 250 of 1,000 bytes gives 25. Without byte totals, the file counts are used.
        int pct = p.BytesTotal > 0 ? (int)(100L * p.BytesDone / p.BytesTotal)
                : p.FilesTotal > 0 ? (int)(100L * p.FilesDone / p.FilesTotal) : 0;
        pct = Math.Clamp(pct, 0, 100);
        string title = StepTitle(stage, p);

        // On a transition, close out the stage that just ended with one durable milestone row.
        if (transitioned && lastStage.Length > 0)
        {
          long execId = executionId();
          // With no execution id yet, no durable rows are written, but stage timing still resets.
          if (execId > 0)
          {
            recorder.WriteMilestone(execId, lastStage, lastStageTitle, lastStagePct, lastStageMsg);
            PerfStore.StageDone(execId, jobId, lastStage, lastStageTitle,
              stageStartUtc, stageStartTick > 0 ? now - stageStartTick : 0, stageBytes);
          }
          stageStartTick = now;
          stageStartUtc = DateTime.UtcNow.ToString("o");
          stageBytes = 0;
        }
        else if (stageStartTick == 0)
        {
          stageStartTick = now;
          stageStartUtc = DateTime.UtcNow.ToString("o");
        }
        // stageBytes keeps the largest BytesTotal seen in the stage.
        if (p.BytesTotal > stageBytes) stageBytes = p.BytesTotal;
        lastStageTitle = title; lastStagePct = pct; lastStageMsg = p.Message;

        // Performance feed: one sample per progress report.
        long sampleExecId = executionId();
        if (sampleExecId > 0)
        {
          PerfStore.Sample(sampleExecId, jobId, stage, title, transitioned || terminal);
        }

        // Writes are throttled to one every 400 ms. Transitions and terminal reports are always
        // written.
        if (!terminal && !transitioned && now - lastWriteTick < 400) { return; }

        RunStatusStore.Write(new RunStatus
        {
          JobId = jobId,
          Direction = direction,
          Stage = stage,
          StepTitle = title,
          Pct = pct,
          BytesDone = p.BytesDone,
          BytesTotal = p.BytesTotal,
          FilesDone = p.FilesDone,
          FilesTotal = p.FilesTotal,
          CurrentFile = p.CurrentFile,
          UpdatedUtc = DateTime.UtcNow.ToString("o"),
          // The run is in flight until the runner's finally clears this file (retention and reports
          // follow Done), so the agent's orphan reclaim never takes a finishing run for a dead one.
          Active = true
        });

        // Ship the cargo window alongside.
        CargoManifestStore.Write(new CargoManifest
        {
          JobId = jobId,
          Direction = direction,
          Items = new System.Collections.Generic.List<string>(cargo),
          Total = cargoTotal,
          Capacity = 150,
          UpdatedUtc = DateTime.UtcNow.ToString("o"),
          Active = !terminal
        });

        // Terminal stage: write its durable milestone (last values of this visit).
        if (terminal)
        {
          long execId = executionId();
          if (execId > 0)
          {
            recorder.WriteMilestone(execId, stage, title, pct, p.Message);
            // A terminal report that is also a transition already closed the previous stage above.
            // In that case the terminal stage gets only its milestone.
            if (!transitioned)
            {
              PerfStore.StageDone(execId, jobId, stage, title,
                stageStartUtc, stageStartTick > 0 ? now - stageStartTick : 0, stageBytes);
            }
            // Run complete: drop the performance mirror's run context.
            PerfStore.Forget(execId);
          }
        }

        // lastStage moves only after a write. Throttled reports are never transitions, so none are
        // lost.
        lastStage = stage;
        lastWriteTick = now;
      }
      catch { /* presentation only; never fail the run */ }
    });
  }

  /// <summary>Engine stages mapped onto the workspace's stage strings (per direction).</summary>
  private static string MapStage(string direction, RunPhase phase) => phase switch
  {
    RunPhase.Enumerating => "scan",
    RunPhase.Compressing => direction == "restore" ? "extract" : "compress",
    RunPhase.Finalizing => direction == "restore" ? "extract" : "finalize",
    RunPhase.Done => "done",
    RunPhase.Failed => "failed",
    _ => "running",
  };

  /// <summary>
  /// Files processed for the progress display: the reported count, or one paced from the
  /// byte counts when none is reported yet; all files once the bytes are done.
  /// </summary>
  private static long DisplayFileCount(EngineProgress p)
  {
    if (p.FilesTotal <= 0) return 0L;
    long done = p.FilesDone;
    if (done <= 0 && p.BytesTotal > 0)
      done = (long)Math.Round(p.FilesTotal * (double)p.BytesDone / p.BytesTotal);
    if (p.BytesTotal > 0 && p.BytesDone >= p.BytesTotal) done = p.FilesTotal;
    return Math.Clamp(done, 0L, p.FilesTotal);
  }

  /// <summary>Compact per-step progress line: "Compressing… 1,240/12,380".</summary>
  private static string StepTitle(string stage, EngineProgress p) => stage switch
  {
    "scan" => "Scanning source…",
    "compress" => p.FilesTotal > 0 ? $"Compressing… {DisplayFileCount(p)}/{p.FilesTotal}" : "Compressing…",
    "finalize" => "Finalizing…",
    "fetch" => "Preparing restore…",
    "extract" => p.FilesTotal > 0 ? $"Restoring… {DisplayFileCount(p)}/{p.FilesTotal}" : "Restoring…",
    "done" => "Done",
    "failed" => string.IsNullOrWhiteSpace(p.Message) ? "Failed" : p.Message!,
    _ => "Working…",
  };

  // --- CPU throttle: map the job's cpu_throttle setting to thread priority for the run ---

  private sealed class CpuThrottleScope : IDisposable
  {
    private readonly System.Threading.ThreadPriority _prev;
    private readonly bool _changed;
    private CpuThrottleScope(System.Threading.ThreadPriority prev, bool changed) { _prev = prev; _changed = changed; }
    public static CpuThrottleScope Apply(string? throttle)
    {
      // "normal" and unknown values leave the priority unchanged.
      System.Threading.ThreadPriority? want = (throttle ?? "normal").Trim().ToLowerInvariant() switch
      {
        "idle" => System.Threading.ThreadPriority.Lowest,
        "below" => System.Threading.ThreadPriority.BelowNormal,
        "above" => System.Threading.ThreadPriority.AboveNormal,
        "high" => System.Threading.ThreadPriority.Highest,
        _ => null
      };
      var prev = System.Threading.Thread.CurrentThread.Priority;
      if (want is { } wp && wp != prev)
      {
        // If the priority cannot be set, the scope does nothing and Dispose restores nothing.
        try { System.Threading.Thread.CurrentThread.Priority = wp; return new CpuThrottleScope(prev, true); }
        catch { }
      }
      return new CpuThrottleScope(prev, false);
    }
    /// <summary>
    /// Priority is per thread, so Dispose must run on the thread that called Apply.
    /// </summary>
    public void Dispose() { if (_changed) { try { System.Threading.Thread.CurrentThread.Priority = _prev; } catch { } } }
  }

  /// <summary>Inline synchronous IProgress implementation (invokes callback on caller thread) — avoids the SynchronizationContext Progress&lt;T&gt; uses.</summary>
  private sealed class InlineProgress : System.IProgress<EngineProgress>
  {
    private readonly System.Action<EngineProgress> _on;
    public InlineProgress(System.Action<EngineProgress> on) { _on = on; }
    public void Report(EngineProgress value) => _on(value);
  }

  private sealed class InlineProgress<T> : System.IProgress<T>
  {
    private readonly System.Action<T> _on;
    public InlineProgress(System.Action<T> on) { _on = on; }
    public void Report(T value) => _on(value);
  }

  /// <summary>Captures the execution id when the engine begins recording, then delegates every later write to the real recorder.</summary>
  private sealed class CapturingRecorder : IExecutionRecorder
  {
    private readonly IExecutionRecorder _inner;
    private readonly System.Action<long> _onBegin;
    public CapturingRecorder(IExecutionRecorder inner, System.Action<long> onBegin) { _inner = inner; _onBegin = onBegin; }
    public long BeginExecution(long jobId, long bytesTotal)
    {
      long id = _inner.BeginExecution(jobId, bytesTotal);
      // A throwing callback is swallowed, so the engine still gets its execution id.
      try { _onBegin(id); } catch { }
      return id;
    }
    public void CompleteExecution(long executionId, long jobId, ExecutionResult result) => _inner.CompleteExecution(executionId, jobId, result);
    public void FailExecution(long executionId, string status, string message) => _inner.FailExecution(executionId, status, message);
    public BaselineInfo? GetBaselineManifest(long jobId, string mode) => _inner.GetBaselineManifest(jobId, mode);
    public void CompleteNoChange(long executionId, long jobId) => _inner.CompleteNoChange(executionId, jobId);
  }
}
