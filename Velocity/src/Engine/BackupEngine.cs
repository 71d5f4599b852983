using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Velocity.Services;

namespace Velocity.Engine;

/// <summary>Request object for a single backup execution.</summary>
public sealed class BackupRequest
{
    public long JobId { get; init; }
    public string JobName { get; init; } = "";
    public IBackupDestination Destination { get; init; }
    public IExecutionRecorder Recorder { get; init; }
    public IRunLog Log { get; init; } = NullRunLog.Instance;
    public ISnapshotProvider Snapshot { get; init; } = new NullSnapshotProvider();
    public string ArchiveBaseName { get; init; } = "backup";
    public bool VerifyAfter { get; init; }
    public string BackupType { get; init; } = "full";
    public IBackupSource Source { get; init; }
}

/// <summary>
/// Super simple engine logic. We delegate to Source and Destination capability providers.
/// </summary>
public sealed class BackupEngine
{
    private const int MaxLoggedSkips = 200;

    /// <summary>
    /// Never throws for backup failures: errors and cancellation become an unsuccessful outcome.
    /// The execution is marked failed only if it has already begun (executionId not 0).
    /// </summary>
    public RunOutcome Run(BackupRequest req, System.IProgress<EngineProgress> progress, System.Threading.CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        long executionId = 0;
        // Optional. When present, the run is opened before writing and completed or aborted
        // afterwards, and the sidecar is written before the recorder completes the execution.
        IRunScopedProvider runScoped = req.Destination.Provider as IRunScopedProvider;
        var scopedStarted = false;

        try
        {
            progress?.Report(new EngineProgress { Phase = RunPhase.Enumerating, Message = "Scanning source" });
            req.Log.Info("scan", $"Enumerating source: {req.Source.Describe()}", jobId: req.JobId);
            var items = req.Source.Enumerate();
            // Copied so that skips from the pack and archive stages can be appended.
            var skips = new List<SourceSkip>(req.Source.Skipped);

            var normalized = (req.BackupType ?? "full").Trim().ToLowerInvariant();
            // Null, blank or unrecognised types are treated as full.
            if (normalized != "incremental" && normalized != "differential") normalized = "full";

            var baseline = req.Recorder.GetBaselineManifest(req.JobId, normalized);
            var prev = BackupManifest.FromJson(baseline.ManifestJson);
            string brokenLink = null;

            // Every file in the chain must still exist at the destination; the first missing one
            // breaks the chain.
            if (normalized != "full" && prev != null && baseline.ChainFiles.Count > 0)
            {
                foreach (var anchor in baseline.ChainFiles)
                {
                    bool present;
                    try { present = req.Destination.Provider.Exists(anchor); }
                    catch { present = true; }
                    if (!present)
                    {
                        brokenLink = anchor;
                        break;
                    }
                }
            }

            // A run-scoped provider must also still hold the baseline set itself.
            if (brokenLink == null && runScoped != null && normalized != "full" && prev != null && baseline.BaselineSetId.HasValue)
            {
                if (!runScoped.HasBase(baseline.BaselineSetId.Value))
                {
                    brokenLink = string.IsNullOrEmpty(baseline.ParentArchiveFile) ? "the previous backup" : baseline.ParentArchiveFile;
                }
            }

            string requestedType = normalized;
            IReadOnlyList<SourceItem> exec;

            // Only new files, or files whose size or mtime differ from the baseline manifest, are
            // packed.
            if (requestedType != "full" && prev != null && brokenLink == null)
            {
                var changed = new List<SourceItem>();
                foreach (var it in items) if (prev.IsChanged(it)) changed.Add(it);
                exec = changed;
            }
            else
            {
                if (requestedType != "full")
                {
                    var why = brokenLink != null
                        ? $"the backup chain is broken — \"{System.IO.Path.GetFileName(brokenLink)}\" is no longer at the destination"
                        : "there is no previous backup to build on";
                    req.Log.Warn("engine", $"A {requestedType} backup is not possible because {why}. Taking a FULL backup instead; " +
                        $"the next run returns to {requestedType} automatically.", jobId: req.JobId);
                }
                // Falls back to full. requestedType keeps the original request for the warning and
                // for BaselineUsed.
                normalized = "full";
                exec = items;
            }

            long runTotal = 0;
            foreach (var it in exec) runTotal += it.Length;

            // A run counts as "no change" only if nothing changed and nothing was skipped, so
            // skips always get a recorded execution and log lines.
            if (normalized != "full" && exec.Count == 0 && skips.Count == 0)
            {
                executionId = req.Recorder.BeginExecution(req.JobId, 0);
                req.Log.Info("engine", $"{normalized}: no changes since last backup ({items.Count} files scanned); nothing to archive", executionId, req.JobId);
                req.Recorder.CompleteNoChange(executionId, req.JobId);
                sw.Stop();
                return new RunOutcome
                {
                    Success = true,
                    ArchivePath = null,
                    BytesTotal = 0,
                    Elapsed = sw.Elapsed,
                    ExecutionId = executionId,
                    BackupType = normalized,
                    FilesWritten = 0,
                    FilesTotal = items.Count,
                    BaselineUsed = true,
                    Message = "No changes since the last backup; nothing to back up."
                };
            }

            // Begun before the skips are logged, so those lines carry the execution id.
            executionId = req.Recorder.BeginExecution(req.JobId, runTotal);
            LogSkips(req, executionId, skips);
            req.Log.Info("engine", $"Backup started: {normalized}, {exec.Count}/{items.Count} file(s), {runTotal} byte(s)", executionId, req.JobId);

            // Reached for a full run of an empty source, or a non-full run where nothing changed
            // but paths were skipped.
            if (exec.Count == 0)
            {
                sw.Stop();
                return FinishEmpty(req, executionId, scanned: items.Count, skips, sw.Elapsed, normalized, progress);
            }

            ArchiveResult archive;
            // The snapshot covers only the files that will be packed.
            var snap = req.Snapshot.Begin(exec.Select(i => i.AbsolutePath), ct);
            try
            {
                IReadOnlyList<SourceItem> pack = exec;
                if (snap.IsShadowed)
                {
                    req.Log.Info("vss", $"Shadow copy active; reading {exec.Count} file(s) from snapshot (read-only)", executionId, req.JobId);
                    // Only the read path is remapped. RelativePath is kept, so archive entries and
                    // manifest keys match the live tree.
                    pack = exec.Select(i => new SourceItem
                    {
                        RelativePath = i.RelativePath,
                        AbsolutePath = snap.MapPath(i.AbsolutePath),
                        Length = i.Length,
                        Mtime = i.Mtime
                    }).ToList();
                }
                else
                {
                    req.Log.Info("vss", "Shadow copy not used; reading live files directly", executionId, req.JobId);
                }

                var stillGone = new List<SourceSkip>();
                var readable = new List<SourceItem>(pack.Count);
                // Checked again because a file can vanish between the scan and the pack, or be
                // absent from the shadow copy.
                foreach (var it in pack)
                {
                    bool isfile;
                    try { isfile = File.Exists(it.AbsolutePath); }
                    catch { isfile = false; }

                    if (isfile) readable.Add(it);
                    else stillGone.Add(new SourceSkip
                    {
                        Path = it.RelativePath,
                        Reason = snap.IsShadowed
                            ? "not present in the shadow copy (deleted or renamed before the snapshot was taken)"
                            : "deleted or renamed after the scan",
                        Stage = "pack"
                    });
                }

                if (stillGone.Count > 0)
                {
                    skips.AddRange(stillGone);
                    LogSkips(req, executionId, stillGone);
                }

                if (readable.Count == 0)
                {
                    sw.Stop();
                    return FinishEmpty(req, executionId, scanned: items.Count, skips, sw.Elapsed, normalized, progress);
                }

                // Recomputed after dropping missing files. For example, 10, 20 and 30 bytes with
                // the 20-byte file gone gives 40.
                runTotal = readable.Sum(i => i.Length);
                if (runScoped != null)
                {
                    // Opened only once something will definitely be written. scopedStarted lets
                    // the catch blocks abort it.
                    runScoped.BeginRun(new RunScope
                    {
                        JobId = req.JobId,
                        JobName = req.JobName ?? "",
                        IsDatabase = false,
                        ExecutionId = executionId,
                        BackupType = normalized,
                        ParentSetId = normalized == "full" ? null : baseline.BaselineSetId,
                        ChainId = normalized == "full" ? null : baseline.ChainId,
                        SourceBytes = runTotal,
                        FileCount = readable.Count
                    }, ct);
                    scopedStarted = true;
                }

                archive = req.Destination.Write(req.ArchiveBaseName, readable, progress, ct);
                // From here on, counts reflect what was actually packed.
                exec = readable;
            }
            finally
            {
                // The snapshot is released before verification and recording.
                snap?.Dispose();
            }

            if (archive.SkippedEntries?.Count > 0)
            {
                skips.AddRange(archive.SkippedEntries);
                LogSkips(req, executionId, archive.SkippedEntries);
            }

            req.Log.Info("compress", $"Archive written: {archive.FileName} ({archive.SizeBytes} byte(s))", executionId, req.JobId);

            if (req.VerifyAfter)
            {
                // Deep verification covers only a single archive; split archives just log their
                // part count.
                if (archive.Chunks == null || archive.Chunks.Count == 0)
                {
                    var v = BackupVerifier.Verify(req.Destination.Provider, archive.FilePath, archive.Checksum, progress, ct);
                    req.Log.Info("verify", v.Message, executionId, req.JobId);
                    // Throwing routes through the general catch, so the run is failed and any open
                    // scope is aborted.
                    if (!v.Ok) throw new System.InvalidOperationException(v.Message);
                }
                else
                {
                    req.Log.Info("verify", $"Skipped deep verify for split archive ({archive.Chunks.Count} part(s)); per-part checksums recorded.", executionId, req.JobId);
                }
            }

            // Built from every scanned item, not just the packed ones, so the next run compares
            // against the whole tree. A file left out at pack time keeps only the baseline's entry
            // (the copy the chain already holds), so the next run packs it.
            var notPacked = new HashSet<string>(skips.Where(s => s.Stage == "pack").Select(s => s.Path));
            var manifest = BackupManifest.Build(items.Where(i => !notPacked.Contains(i.RelativePath)).ToList());
            if (normalized != "full" && prev != null)
                foreach (var rel in notPacked) if (prev.Files.TryGetValue(rel, out var old)) manifest.Files[rel] = old;
            var manifestJson = manifest.ToJson();
            // A non-full run whose baseline has no chain id gets a fresh one.
            var chainId = normalized == "full" ? System.Guid.NewGuid().ToString("n") : (baseline.ChainId ?? System.Guid.NewGuid().ToString("n"));
            var parentSetId = normalized == "full" ? null : baseline.BaselineSetId;
            var partial = skips.Count > 0;
            var skipSummary = partial ? SummariseSkips(skips, archive.FileName) : null;

            var sidecar = new BackupSidecar
            {
                JobId = req.JobId,
                JobName = req.JobName ?? "",
                Type = normalized,
                ChainId = chainId,
                ParentSetId = parentSetId,
                ParentArchiveFile = normalized == "full" ? "" : (baseline.ParentArchiveFile ?? ""),
                CreatedUtc = System.DateTime.UtcNow.ToString("o"),
                ArchiveFile = archive.FileName,
                ArchiveSize = archive.SizeBytes,
                ArchiveSha256 = archive.Checksum,
                FilesInArchive = exec.Count,
                BytesInArchive = runTotal,
                Manifest = manifest
            };

            if (runScoped != null)
            {
                BackupSidecar.TryWrite(req.Destination.Provider, archive.FilePath, sidecar);
                runScoped.CompleteRun(ct);
                // Cleared so that a later exception does not abort a run that has already
                // completed.
                scopedStarted = false;
            }

            sw.Stop();

            req.Recorder.CompleteExecution(executionId, req.JobId, new ExecutionResult
            {
                BytesTotal = runTotal,
                Elapsed = sw.Elapsed,
                Archive = archive,
                Partial = partial,
                Message = skipSummary,
                BackupType = normalized,
                ManifestJson = manifestJson,
                ParentSetId = parentSetId,
                ChainId = chainId
            });

            // Without a run-scoped provider, the sidecar is written only after the recorder has
            // completed the execution.
            if (runScoped == null)
            {
                BackupSidecar.TryWrite(req.Destination.Provider, archive.FilePath, sidecar);
            }

            progress?.Report(new EngineProgress
            {
                Phase = RunPhase.Done,
                Message = partial ? $"Done with {skips.Count} skipped" : "Done",
                FilesDone = exec.Count,
                FilesTotal = exec.Count,
                BytesDone = runTotal,
                BytesTotal = runTotal
            });

            if (partial) req.Log.Warn("engine", $"Backup completed with skips: {normalized}; {skips.Count} path(s) skipped", executionId, req.JobId);
            else req.Log.Info("engine", $"Backup completed successfully: {normalized}", executionId, req.JobId);

            return new RunOutcome
            {
                Success = true,
                Partial = partial,
                FilesSkipped = skips.Count,
                ArchivePath = archive.FilePath,
                BytesTotal = runTotal,
                Elapsed = sw.Elapsed,
                ExecutionId = executionId,
                BackupType = normalized,
                FilesWritten = exec.Count,
                FilesTotal = items.Count,
                BaselineUsed = requestedType != "full" && prev != null,
                Message = skipSummary
            };
        }
        catch (System.OperationCanceledException)
        {
            sw.Stop();
            req.Log.Warn("engine", "Backup cancelled", executionId, req.JobId);
            // Cleanup errors are swallowed so they cannot replace the original outcome.
            if (scopedStarted) { try { runScoped.AbortRun("Cancelled"); } catch { } }
            if (executionId != 0) { try { req.Recorder.FailExecution(executionId, "cancelled", "Cancelled"); } catch { } }
            return new RunOutcome { Success = false, Message = "Cancelled", Elapsed = sw.Elapsed, ExecutionId = executionId };
        }
        catch (System.Exception ex)
        {
            sw.Stop();
            req.Log.Error("engine", $"Backup failed: {ex.Message}", executionId, req.JobId);
            if (scopedStarted) { try { runScoped.AbortRun(ex.Message); } catch { } }
            if (executionId != 0) { try { req.Recorder.FailExecution(executionId, "failed", ex.Message); } catch { } }
            progress?.Report(new EngineProgress { Phase = RunPhase.Failed, Message = ex.Message });
            return new RunOutcome { Success = false, Message = ex.Message, Elapsed = sw.Elapsed, ExecutionId = executionId };
        }
    }

    /// <summary>
    /// Records the execution with status "partial" but returns Success = true and Partial = true,
    /// with no archive.
    /// </summary>
    private RunOutcome FinishEmpty(BackupRequest req, long executionId, int scanned, List<SourceSkip> skips, System.TimeSpan elapsed, string type, System.IProgress<EngineProgress> progress)
    {
        // skips[0] is read only when at least one skip exists.
        var msg = skips.Count > 0
            ? $"Nothing was backed up — no files could be read from the source. {skips.Count} path(s) skipped; first: {skips[0].Path} ({skips[0].Reason})."
            : "Nothing was backed up — the source contains no files to archive.";
        req.Log.Warn("engine", msg, executionId, req.JobId);
        try { req.Recorder.FailExecution(executionId, "partial", msg); } catch { }
        progress?.Report(new EngineProgress
        {
            Phase = RunPhase.Done,
            Message = "Nothing to back up"
        });
        return new RunOutcome
        {
            Success = true,
            Partial = true,
            FilesSkipped = skips.Count,
            ArchivePath = null,
            BytesTotal = 0,
            Elapsed = elapsed,
            ExecutionId = executionId,
            BackupType = type,
            FilesWritten = 0,
            FilesTotal = scanned,
            Message = msg
        };
    }

    /// <summary>
    /// At most MaxLoggedSkips lines are logged per call, then one summary line; for example, 250
    /// skips gives 200 lines plus "…and 50".
    /// </summary>
    private static void LogSkips(BackupRequest req, long executionId, IReadOnlyList<SourceSkip> skips)
    {
        if (skips == null || skips.Count == 0) return;
        var toList = System.Math.Min(skips.Count, MaxLoggedSkips);
        for (int i = 0; i < toList; i++)
        {
            var s = skips[i];
            var kind = s.IsDirectory ? "folder" : "item";
            // A skip with no stage is logged under "scan".
            req.Log.Warn(string.IsNullOrEmpty(s.Stage) ? "scan" : s.Stage, $"Skipped {kind}: {s.Path} — {s.Reason}", executionId, req.JobId);
        }
        if (skips.Count > toList)
        {
            req.Log.Warn("scan", $"…and {skips.Count - toList} further skipped path(s) not listed individually.", executionId, req.JobId);
        }
    }

    /// <summary>
    /// Requires a non-empty list; it is called only when the run is partial.
    /// </summary>
    private static string SummariseSkips(List<SourceSkip> skips, string archiveFileName)
    {
        var folders = skips.Count(s => s.IsDirectory);
        var kind = folders > 0 ? $"{skips.Count} path(s) skipped ({folders} folder(s))" : $"{skips.Count} path(s) skipped";
        return $"{archiveFileName} — {kind}; first: {skips[0].Path} ({skips[0].Reason})";
    }
}
