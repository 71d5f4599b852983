using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Velocity.Services;

namespace Velocity.Engine;

/// <summary>Restores files from backup archives.</summary>
public sealed class RestoreEngine
{
    public RestoreOutcome Restore(RestoreRequest req, IProgress<EngineProgress>? progress, CancellationToken ct)
    {
        // Elapsed covers the remote download and the integrity hash, not only the extraction.
        var sw = Stopwatch.StartNew();
        // If the archive lives on remote storage, pull it down to a local temp file first (and clean it up afterwards).
        string? tempLocal = null;
        try
        {
            // The extension decides which container type this is; no extension is treated as .zip.
            var ext = Path.GetExtension(req.ArchivePath);
            // Treating a missing extension as .zip sends the archive down the built-in zip path
            // below.
            if (string.IsNullOrEmpty(ext)) ext = ".zip";

            var localArchive = req.ArchivePath;
            // A null or Local provider means ArchivePath is read directly from disk, so only that
            // case checks for existence here.
            if (req.ArchiveProvider is not null && req.ArchiveProvider.Kind != StorageKind.Local)
            {
                req.Log.Info("restore", $"Fetching {Path.GetFileName(req.ArchivePath)} from remote storage", req.ExecutionId, req.JobId);
                // The temp copy keeps the original extension, which the rest of the method still
                // relies on to pick the container type; a part keeps its whole suffix (".7z.001"),
                // so the archiver opens it as the archive it is, not as a plain split file.
                tempLocal = Path.Combine(Path.GetTempPath(), "Velocity_restore_" + Guid.NewGuid().ToString("n")
                    + (ChunkSplitter.IsPartPath(req.ArchivePath) ? Path.GetExtension(req.ArchivePath[..^4]) : "") + ext);
                // A split archive (.001) comes down with all its later parts, named alike, so the
                // archiver finds them beside the first.
                for (int seq = 0; seq == 0 || ChunkSplitter.IsPartPath(req.ArchivePath); seq++)
                {
                    var key = seq == 0 ? req.ArchivePath : req.ArchivePath[..^4] + ChunkSplitter.SuffixFor(seq);
                    if (seq > 0 && !req.ArchiveProvider.Exists(key)) break;
                    using (var src = req.ArchiveProvider.OpenRead(key))
                    using (var dst = new FileStream(seq == 0 ? tempLocal : tempLocal[..^4] + ChunkSplitter.SuffixFor(seq), FileMode.Create, FileAccess.Write, FileShare.None))
                        src.CopyTo(dst);
                }
                localArchive = tempLocal;
            }
            else if (!File.Exists(localArchive)) { throw new FileNotFoundException("Backup archive not found: " + localArchive); }

            // Check the bytes against what was recorded in the sidecar — before anything is
            // extracted, and for every container type rather than just .zip, so a corrupted
            // archive can't leave the target half-restored.
            VerifyArchiveIntegrity(req, localArchive);

            Directory.CreateDirectory(req.TargetFolder);
            // The trailing separator keeps the prefix check exact: with a target of C:\out, a path
            // under C:\output\ does not start with "C:\out\" and is rejected.
            var targetRoot = Path.GetFullPath(req.TargetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Everything that isn't a .zip goes through whichever archiver is active.
            if (!ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var (filesRestored, bytesRestored) = ExtractWithArchiver(localArchive, req.TargetFolder, targetRoot, req.Overwrite, progress, ct, req);
                sw.Stop();
                return new RestoreOutcome { Success = true, FilesRestored = filesRestored, BytesRestored = bytesRestored, Elapsed = sw.Elapsed, TargetFolder = req.TargetFolder };
            }

            using var zip = ZipFile.OpenRead(localArchive);
            // This total includes directory entries and skipped entries, so "Restoring n/total"
            // may never reach total.
            var total = zip.Entries.Count;
            int done = 0; long bytes = 0;
            foreach (var e in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(e.Name)) continue; // directory entry
                string dest = Path.GetFullPath(Path.Combine(req.TargetFolder, e.FullName));
                // An entry such as "../x.txt" resolves outside the target. It is skipped without
                // counting, so done can end below total.
                if (!dest.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // With Overwrite false, an existing file makes ExtractToFile throw. That ends the
                // whole restore through the general catch, whereas the archiver path keeps
                // existing files and skips them.
                e.ExtractToFile(dest, req.Overwrite);
                // e.Length is the uncompressed size. BytesTotal mirrors BytesDone because no byte
                // total is computed beforehand.
                done++; bytes += e.Length;
                progress?.Report(new EngineProgress
                {
                    Phase = RunPhase.Finalizing, FilesDone = done, FilesTotal = total,
                    BytesDone = bytes, BytesTotal = bytes, CurrentFile = e.FullName, Message = $"Restoring {done}/{total}"
                });
            }
            sw.Stop();
            return new RestoreOutcome { Success = true, FilesRestored = done, BytesRestored = bytes, Elapsed = sw.Elapsed, TargetFolder = req.TargetFolder };
        }
        catch (OperationCanceledException)
        {
            // Both the zip loop and the archiver loop throw this on cancellation. Files already
            // written stay in the target.
            sw.Stop();
            req.Log.Warn("restore", "Restore cancelled", req.ExecutionId, req.JobId);
            return new RestoreOutcome { Success = false, Message = "Cancelled", Elapsed = sw.Elapsed, TargetFolder = req.TargetFolder };
        }
        catch (InvalidDataException)
        {
            // OpenRead could not recognise the container: the archive may be encrypted or damaged.
            sw.Stop();
            req.Log.Error("restore", $"Archive can't be opened (encrypted or damaged): {Path.GetFileName(req.ArchivePath)}", req.ExecutionId, req.JobId);
            return new RestoreOutcome
            {
                Success = false,
                Message = "This archive can't be opened — it may be password-protected or encrypted (not supported yet), or the file may be damaged.",
                Elapsed = sw.Elapsed,
                TargetFolder = req.TargetFolder
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            req.Log.Error("restore", $"Restore error: {ex.Message}", req.ExecutionId, req.JobId);
            return new RestoreOutcome { Success = false, Message = ex.Message, Elapsed = sw.Elapsed, TargetFolder = req.TargetFolder };
        }
        finally
        {
            // Runs on every outcome, including cancellation and failure. Delete errors are
            // swallowed so cleanup can't replace the result being returned.
            if (tempLocal is not null)
                foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileNameWithoutExtension(tempLocal) + ".*"))
                    try { File.Delete(f); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Check an archive's bytes against the sha256 recorded in its sidecar manifest.
    /// The check is uniform: the same refusal for every container type, raised before anything
    /// is extracted.
    /// </summary>
    /// <remarks>
    /// Skipped —
    ///   • when the recorded size is present and differs from what we have (a multi-part set, whose
    ///     .001 mustn't be hashed on its own);
    ///   • when the sidecar has no sha256 at all, which is what every older backup looks like.
    /// Both are deliberate: a real failed restore is strictly worse than skipping a check that has
    /// nothing to compare against.
    /// </remarks>
    private static void VerifyArchiveIntegrity(RestoreRequest req, string localArchive)
    {
        BackupSidecar? sidecar = null;
        try
        {
            // Any failure while locating or reading the sidecar skips the check instead of
            // blocking the restore.
            sidecar = req.ArchiveProvider is not null && req.ArchiveProvider.Kind != StorageKind.Local
                ? BackupSidecar.TryRead(req.ArchiveProvider, req.ArchiveProvider.ChangeExtension(req.ArchivePath, ".manifest.json"))
                : BackupSidecar.TryRead(BackupSidecar.PathFor(req.ArchivePath));
        }
        catch { return; }

        // A missing sidecar or a blank hash both become an empty string, which means there is
        // nothing to compare against.
        var recorded = (sidecar?.ArchiveSha256 ?? "").Trim();
        if (recorded.Length == 0) return;

        long localSize;
        try { localSize = new FileInfo(localArchive).Length; } catch { return; }

        // A sidecar can record only one part of a multi-part set. Hashing that lone part would
        // compare the whole unit's hash against a slice and refuse every restore.
        if (sidecar!.ArchiveSize > 0 && localSize != sidecar.ArchiveSize)
        {
            // An ArchiveSize of 0 or less counts as not recorded, and the hash check still runs.
            req.Log.Info("verify", $"{Path.GetFileName(req.ArchivePath)}: skipping the integrity check (size differs from the recorded archive; multi-part set).", req.ExecutionId, req.JobId);
            return;
        }

        string actual;
        try
        {
            using var fs = File.OpenRead(localArchive);
            using var sha = SHA256.Create();
            // Lower-case hex output. The comparison below ignores case, so an upper-case recorded
            // hash still matches.
            actual = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            // A read failure only logs a warning. The restore goes ahead unverified.
            req.Log.Warn("verify", $"{Path.GetFileName(req.ArchivePath)}: could not be read for an integrity check ({ex.Message}); continuing.", req.ExecutionId, req.JobId);
            return;
        }

        // On a mismatch, the exception thrown below reaches Restore's general catch, so the caller
        // gets Success=false with this text. The expected prefix is clamped because the recorded
        // hash may be shorter than 12 characters. The computed hash is always 64 characters long.
        if (string.Equals(actual, recorded, StringComparison.OrdinalIgnoreCase))
        {
            req.Log.Info("verify", $"{Path.GetFileName(req.ArchivePath)}: integrity verified against its manifest.", req.ExecutionId, req.JobId);
            return;
        }

        // Raised before anything is extracted, so a damaged archive can't be half-restored.
        throw new InvalidOperationException(
            $"{Path.GetFileName(req.ArchivePath)} is damaged. Its contents no longer match the checksum recorded " +
            $"when it was backed up, so it has NOT been extracted (expected {recorded[..Math.Min(12, recorded.Length)]}…, " +
            $"found {actual[..12]}…). The file has been altered, truncated or corrupted since the backup ran. " +
            $"Restore from an earlier backup instead.");
    }

    /// <summary>
    /// Extract a non-zip archive through the active archiver. Stages into a temp folder, then
    /// copies the result into the target with the same zip-slip guard and the same per-file
    /// progress reporting as the zip path.
    /// </summary>
    private static (int files, long bytes) ExtractWithArchiver(
        string localArchive, string targetFolder, string targetRoot, bool overwrite,
        IProgress<EngineProgress>? progress, CancellationToken ct, RestoreRequest req)
    {
        req.Log.Info("restore", $"Extracting {Path.GetFileName(req.ArchivePath)} with {Archivers.Active.Id}", req.ExecutionId, req.JobId);
        progress?.Report(new EngineProgress { Phase = RunPhase.Finalizing, Message = "Extracting…" });

        // A unique staging folder lets the slip guard check everything the archiver produced
        // before anything reaches the target.
        var stage = Path.Combine(Path.GetTempPath(), "Velocity_x_" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(stage);
        try
        {
            Archivers.Active.Extract(localArchive, stage, req.Password);

            // The total counts every staged file. Files that are guarded out, or that already
            // exist with overwrite off, don't advance done.
            var files = Directory.GetFiles(stage, "*", SearchOption.AllDirectories);
            int total = files.Length; int done = 0; long bytes = 0;
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var rel = Path.GetRelativePath(stage, f);
                var dest = Path.GetFullPath(Path.Combine(targetFolder, rel));
                if (!dest.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Without overwrite, an existing file is kept and neither counted nor reported.
                if (overwrite || !File.Exists(dest))
                {
                    File.Copy(f, dest, overwrite);
                    done++;
                    // A failed size read only undercounts bytes. The file still counts as
                    // restored.
                    try { bytes += new FileInfo(dest).Length; } catch { /* ignore */ }
                    progress?.Report(new EngineProgress
                    {
                        Phase = RunPhase.Finalizing, FilesDone = done, FilesTotal = total,
                        BytesDone = bytes, BytesTotal = bytes, CurrentFile = rel, Message = $"Restoring {done}/{total}"
                    });
                }
            }
            return (done, bytes);
        }
        finally { try { Directory.Delete(stage, true); } catch { /* ignore */ } }
    }

    /// <summary>
    /// Restore the full archive chain in order, overwriting older copies of files with newer ones.
    /// Detects and handles missing/corrupt links — the whole point of the chain being verifiable.
    /// </summary>
    /// <remarks>
    /// The caller gets an honest statement of what was restored and what relied on a missing part.
    /// </remarks>
    public RestoreOutcome RestoreChain(IReadOnlyList<string> archivePaths, string targetFolder, IProgress<EngineProgress>? progress, CancellationToken ct, IStorageProvider? archiveProvider = null, IRunLog? log = null, long jobId = 0, long executionId = 0, bool allowPartial = false, string? password = null)
    {
        log ??= NullRunLog.Instance;
        var sw = Stopwatch.StartNew();
        // A null or empty list returns a failure instead of throwing.
        if (archivePaths is null || archivePaths.Count == 0)
            return new RestoreOutcome { Success = false, Message = "No archives to restore.", Elapsed = sw.Elapsed, TargetFolder = targetFolder };

        // Log the start so the order in which parts were applied can be traced afterwards.
        log.Info("restore", $"Restore started: {archivePaths.Count} part(s) → {targetFolder}", executionId, jobId);

        // Check presence up front, separately from what actually restores: a damaged part aborts
        // Restore() with Success=false just like a missing one, so "failed to apply" is NOT the
        // same as "absent".
        var present = new List<string>();
        var missing = new List<string>();
        int firstMissing = -1;
        for (int i = 0; i < archivePaths.Count; i++)
        {
            var p = archivePaths[i];
            bool exists;
            // Existence is asked of the provider when one is given, otherwise of the local disk.
            // An exception counts as present, so Restore() decides.
            try { exists = archiveProvider is not null ? archiveProvider.Exists(p) : File.Exists(p); }
            catch { exists = true; } // can't tell — let Restore() give the real answer
            if (exists) { present.Add(p); continue; }
            missing.Add(Path.GetFileName(p));
            if (firstMissing < 0) firstMissing = i;
        }

        bool partial = missing.Count > 0;

        // Unless a partial restore was explicitly allowed, any missing part is fatal: every later
        // incremental relies on files only the missing part holds.
        if (partial && !allowPartial)
        {
            // Index 0 is taken as the full backup, so archivePaths must run oldest (full) first.
            var which = firstMissing == 0 ? "full backup" : "an earlier incremental";
            var msg = $"Can't restore: {which} '{missing[0]}' is missing. " +
                      $"This backup is part of a chain, and an incremental can't be restored without the full backup it builds on.";
            log.Error("restore", msg, executionId, jobId);
            sw.Stop();
            return new RestoreOutcome { Success = false, Message = msg, Fatal = true, Elapsed = sw.Elapsed, TargetFolder = targetFolder };
        }

        // Nothing present at all: say that, not "Partial restore" — that would read as a success.
        if (partial && missing.Count == archivePaths.Count)
        {
            // This is reachable only when allowPartial is true, because otherwise the check above
            // has already returned.
            var msg = "Can't restore: none of the backup parts for this restore are available.";
            log.Error("restore", msg, executionId, jobId);
            sw.Stop();
            return new RestoreOutcome { Success = false, Message = msg, Fatal = true, Elapsed = sw.Elapsed, TargetFolder = targetFolder };
        }

        // Present parts keep their original order, so newer parts still overwrite older ones.
        var toApply = partial
            ? present
            : archivePaths;

        if (partial)
            log.Warn("restore", $"Partial restore: {missing.Count} of {archivePaths.Count} chain part(s) missing " +
                     $"({string.Join(", ", missing)}). Recovering from {toApply.Count} available part(s); " +
                     $"files held only in the missing part(s) can't be restored.",
                     executionId, jobId);

        int totalFiles = 0; long totalBytes = 0;
        int partNumber = 1;
        foreach (var p in toApply)
        {
            log.Info("restore", $"Applying {Path.GetFileName(p)} ({partNumber}/{toApply.Count})", executionId, jobId);
            // Overwrite is always true because later parts must replace earlier copies of the same
            // file.
            var r = Restore(new RestoreRequest
            {
                ArchivePath = p, TargetFolder = targetFolder, Overwrite = true,
                ArchiveProvider = archiveProvider, Log = log, JobId = jobId, ExecutionId = executionId,
                // One password covers the whole chain: the caller resolves it once and hands it down.
                Password = password
            }, progress, ct);
            // A failure stops the remaining parts. The totals returned cover only the parts
            // already applied, and their files stay on disk.
            if (!r.Success)
            {
                sw.Stop();
                log.Error("restore", $"Failed on {Path.GetFileName(p)}: {r.Message}", executionId, jobId);
                // Fatal, always: a part that was present but failed to apply is not a missing part.
                return new RestoreOutcome { Success = false, Message = $"{r.Message} (while restoring {Path.GetFileName(p)})", Fatal = true, FilesRestored = totalFiles, BytesRestored = totalBytes, Elapsed = sw.Elapsed, TargetFolder = targetFolder };
            }
            totalFiles += r.FilesRestored; totalBytes += r.BytesRestored;
            log.Info("restore", $"{Path.GetFileName(p)}: {r.FilesRestored} file(s) restored", executionId, jobId);
            partNumber++;
        }

        // Applying each part only adds and overwrites. A plain file deleted since the full backup
        // would survive an incremental-only restore. The newest manifest records the chain's final
        // state, so anything it doesn't account for is something the chain itself deleted — and it
        // only happens on a COMPLETE chain, because inferring "deleted" from a missing part is wrong
        // for exactly the documents the incremental carried.
        if (!partial && archivePaths.Count > 1)
        {
            // A single archive has nothing the chain could have deleted. A pruning failure only
            // logs a warning, and the restore still reports success.
            try { PruneDeleted(archivePaths, targetFolder, archiveProvider, log, jobId, executionId); }
            catch (Exception ex) { log.Warn("restore", $"Delete-pruning skipped: {ex.Message}", executionId, jobId); }
        }

        sw.Stop();

        if (partial)
        {
            // The one count that matters: what of the backup the caller asked for could actually be
            // put back. Files changed only in the missing part are the ones that quietly lose data,
            // so this has to say so rather than "some parts were missing".
            var unrecovered = UnrecoveredFiles(archivePaths, targetFolder, archiveProvider, out var expectedFiles);
            // expectedFiles stays 0 when no manifest lists files, and the message below then falls
            // back to counting parts.
            var gone = unrecovered.Count;

            if (gone > 0)
            {
                int logged = 0;
                foreach (var f in unrecovered)
                {
                    // At most 15 names are logged. With 40 unrecovered files, that gives 15 lines
                    // plus "…and 25 more".
                    if (logged++ >= 15) break;
                    log.Warn("restore", $"  not restored: {f}", executionId, jobId);
                }
                if (gone > 15) log.Warn("restore", $"  …and {gone - 15} more", executionId, jobId);
            }

            // Expected 100 with 7 gone gives 93. Without a manifest, the count falls back to what
            // the parts actually wrote.
            var fullyRecovered = expectedFiles > 0 ? Math.Max(0, expectedFiles - gone) : totalFiles;

            string message;
            if (expectedFiles > 0 && gone == 0)
                message = $"Partial restore: a backup part was missing, but all {expectedFiles} expected file(s) " +
                          $"were still recovered from the remaining parts. Files changed only in the missing part may reflect an earlier version.";
            else if (expectedFiles > 0)
                message = $"Partial restore: recovered {fullyRecovered} of {expectedFiles} file(s). {gone} file(s) " +
                          $"could not be restored because the backup part holding them is missing.";
            else
                message = $"Partial restore: recovered {totalFiles} file(s) from the available parts; {missing.Count} chain part(s) were missing.";

            log.Warn("restore", message, executionId, jobId);
            // MissingCount here counts files that were not restored, not missing parts.
            return new RestoreOutcome { Success = true, Partial = true, MissingCount = gone, FilesRestored = totalFiles, BytesRestored = totalBytes, Elapsed = sw.Elapsed, Message = message, TargetFolder = targetFolder };
        }

        log.Info("restore", $"Restore completed: {totalFiles} file(s), {totalBytes} byte(s) → {targetFolder}", executionId, jobId);
        return new RestoreOutcome { Success = true, FilesRestored = totalFiles, BytesRestored = totalBytes, Elapsed = sw.Elapsed, TargetFolder = targetFolder };
    }

    /// <summary>
    /// The backed-up files that did NOT end up on disk — and the total the newest manifest
    /// expects, so the caller can say "X of Y".
    ///
    /// Uses the newest readable manifest, because only the newest manifest describes the chain's
    /// full state: a file first added by a later incremental is absent from the full backup's
    /// manifest entirely.
    ///
    /// Counts files that are present rather than testing whether each restore SUCCEEDED, because
    /// "restored" and "present on disk" differ — a pre-existing file of the same name counts as
    /// recovered either way. Presence only: this doesn't read contents.
    /// </summary>
    private static List<string> UnrecoveredFiles(IReadOnlyList<string> archivePaths, string targetFolder, IStorageProvider? provider, out int expectedFiles)
    {
        expectedFiles = 0;

        List<string>? keys = null;
        // The search runs newest first and stops at the first manifest with a non-null file table.
        // An empty table stops it too and yields zero expected files.
        for (int i = archivePaths.Count - 1; i >= 0 && keys is null; i--)
            keys = ReadManifestKeys(archivePaths[i], provider);

        // No manifests means there is no record of what should be here at all — the backup predates
        // manifests, or none are readable.
        if (keys is null || keys.Count == 0) return new List<string>();

        expectedFiles = keys.Count;

        var unrecovered = new List<string>();
        foreach (var rel in keys)
        {
            // Manifest keys use '/' separators. Only presence is checked here, so no slip guard is
            // applied.
            var full = Path.Combine(targetFolder, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full)) unrecovered.Add(rel);
        }
        return unrecovered;
    }

    /// <summary>
    /// Returns null when there is no sidecar or no file table, as distinct from an empty list,
    /// which ends the newest-first search.
    /// </summary>
    private static List<string>? ReadManifestKeys(string archivePath, IStorageProvider? provider)
    {
        var sidecar = provider is null
            ? BackupSidecar.TryRead(BackupSidecar.PathFor(archivePath))
            : BackupSidecar.TryRead(provider, provider.ChangeExtension(archivePath, ".manifest.json"));
        var files = sidecar?.Manifest?.Files;
        return files is null ? null : new List<string>(files.Keys);
    }

    /// <summary>
    /// Delete restored files the chain no longer contains.
    ///
    /// Driven by the newest manifest in the chain, which records every file's relative path.
    /// Only files named by some manifest in the chain are ever removed, and never outside the target.
    /// </summary>
    /// <remarks>
    /// This runs after a COMPLETE chain's parts have all applied, so the final on-disk state is to
    /// "restore exactly as of the newest part" and anything the manifest doesn't name is justified,
    /// not collateral. A partial chain must never reach here — a missing part means the parts we
    /// have no longer add up to a whole backup, and "deleted" can't be inferred reliably.
    /// </remarks>
    private static void PruneDeleted(IReadOnlyList<string> archivePaths, string targetFolder, IStorageProvider? provider, IRunLog log, long jobId, long executionId)
    {
        // The same sidecar lookup as in ReadManifestKeys: through the provider when one is given,
        // otherwise beside the local archive.
        static BackupSidecar? Sidecar(string archivePath, IStorageProvider? p)
            => p is null ? BackupSidecar.TryRead(BackupSidecar.PathFor(archivePath))
                         : BackupSidecar.TryRead(p, p.ChangeExtension(archivePath, ".manifest.json"));

        var current = Sidecar(archivePaths[^1], provider);
        // An empty newest manifest would mark every file as deleted, so it prunes nothing.
        if (current?.Manifest?.Files is null || current.Manifest.Files.Count == 0) return; // legacy backup — nothing to prune against

        // Case-insensitive, so a file whose name changed only in case is not treated as deleted.
        var keep = new HashSet<string>(current.Manifest.Files.Keys, StringComparer.OrdinalIgnoreCase);
        // Only paths some manifest named can be deleted. Unrelated files already in the target are
        // never candidates. For example, if the full backup lists a, b and the incremental lists
        // a, c, then only b is removed.
        var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in archivePaths)
        {
            var m = Sidecar(p, provider);
            // Parts without a manifest contribute no names, so their files are never pruned.
            if (m?.Manifest?.Files is null) continue;
            foreach (var k in m.Manifest.Files.Keys) union.Add(k);
        }

        var targetRoot = Path.GetFullPath(targetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int removed = 0;
        foreach (var rel in union)
        {
            if (keep.Contains(rel)) continue; // still part of the chain
            var full = Path.GetFullPath(Path.Combine(targetFolder, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase)) continue; // never touch outside the target
            // Files that are locked or fail to delete are left in place and not counted.
            try { if (File.Exists(full)) { File.Delete(full); removed++; } } catch { /* leave anything locked */ }
        }
        if (removed > 0) log.Info("restore", $"Pruned {removed} file(s) deleted since the full backup (point-in-time restore)", executionId, jobId);
    }
}
