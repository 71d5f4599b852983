using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velocity.Services;
using static Velocity.Services.UsnJournal;

namespace Velocity.Engine
{
    /// <summary>
    /// Wraps <see cref="MultiPathSource"/> and replaces the full directory walk with a change-journal read
    /// when it is safe to do so. Correctness is the whole contract: this must never produce a file set
    /// that differs from what a plain enumeration would give, because the incremental engine
    /// treats "absent from the set" as "deleted from the target".
    ///
    /// Flow:
    ///   full backup      → enumerate normally, reseed the baseline afterwards.
    ///   incremental/diff → if a baseline + checkpoints exist for this job, build the candidate set from
    ///                      USN records and apply them to the baseline; otherwise enumerate normally.
    ///
    /// Anything the journal cannot answer (a directory rename or removal, a recreated
    /// journal, an unavailable volume) falls back to the full walk, which is the universal fallback.
    /// </summary>
    public sealed class UsnAcceleratedSource : IBackupSource
    {
        // Rename reasons in a USN record; a directory change carrying either forces a full walk.
        private const uint USN_REASON_RENAME_OLD_NAME = 0x00001000;
        /// <summary>
        /// A directory record carrying either rename bit forces a full walk.
        /// </summary>
        private const uint USN_REASON_RENAME_NEW_NAME = 0x00002000;

        private readonly MultiPathSource _inner;
        private readonly long _jobId;
        private readonly string _dbPath;
        private readonly string _mode;
        private readonly IRunLog _log;
        private readonly string _include;
        private readonly string _exclude;

        private JobFileSnapshot? _stagedSnapshot;
        /// <summary>
        /// Staged state is persisted only by CommitOnSuccess, so a failed run leaves the last
        /// committed baseline and checkpoints in place.
        /// </summary>
        private List<(string volume, long journalId, long usn)>? _stagedCheckpoints;

        public UsnAcceleratedSource(MultiPathSource inner, long jobId, string dbPath, string mode, IRunLog log,
                                    string include = "", string exclude = "")
        {
            _inner = inner;
            _jobId = jobId;
            _dbPath = dbPath;
            // A null mode is treated as "full". Trimming and lowercasing let "Incremental " match
            // below.
            _mode = (mode ?? "full").Trim().ToLowerInvariant();
            _log = log;
            _include = include ?? "";
            _exclude = exclude ?? "";
        }

        public string Describe() => _inner.Describe();

        private readonly List<SourceSkip> _skipped = new();
        /// <summary>Files skipped because they were unreadable during the last full walk of this run.</summary>
        public IReadOnlyList<SourceSkip> Skipped => _skipped;

        public IReadOnlyList<SourceItem> Enumerate()
        {
            // Cleared on each call so the skips describe this run only. The journal path never
            // adds to the list.
            _skipped.Clear();
            try
            {
                return EnumerateCore();
            }
            catch (Exception ex)
            {
                // Anything unexpected degrades to the plain walk; it is exact, only slower.
                _log.Warn("usn", $"USN accelerator error ({ex.Message}); falling back to full scan", jobId: _jobId);
                return SeedFullWalk("recovering from an accelerator error", CurrentSignature());
            }
        }

        /// <summary>Call only after the run succeeds. Persists the staged baseline + checkpoints.</summary>
        public void CommitOnSuccess()
        {
            // Nothing is written when Enumerate has not staged anything.
            if (_stagedSnapshot != null) JobFileSnapshot.Save(_jobId, _stagedSnapshot);
            if (_stagedCheckpoints != null)
                foreach (var (volume, journalId, usn) in _stagedCheckpoints)
                    UsnCheckpointStore.Save(_dbPath, _jobId, volume, journalId, usn);
        }

        // ---- core ----

        private IReadOnlyList<SourceItem> EnumerateCore()
        {
            // Group entries by the volume their resolved path lives on.
            var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in _inner.Entries)
            {
                try
                {
                    var vol = UsnJournal.VolumeGuidPath(e.Path);
                    // The first entry seen on each volume is the path used to read that volume's
                    // journal. Volume keys compare case-insensitively.
                    if (!roots.ContainsKey(vol)) roots[vol] = e.Path;
                }
                catch { /* unresolved volume — that volume is simply not accelerated */ }
            }

            // Any mode other than incremental or differential counts as full.
            bool full = _mode != "incremental" && _mode != "differential";
            string sig = CurrentSignature();
            var snap = JobFileSnapshot.Load(_jobId);
            // This is an ordinal comparison, so even a case-only edit to a path or filter counts
            // as a change and forces a reseed.
            bool changed = snap != null && !string.Equals(snap.SourceSig, sig, StringComparison.Ordinal);

            if (full || snap == null || changed || roots.Count == 0)
            {
                string why = full ? "full backup re-seeds the change baseline"
                    : snap == null ? "first run — seeding the change baseline"
                    : changed ? "source paths or filters changed — rebuilding the change baseline"
                    : "no NTFS volume available to track";
                // A configuration change invalidates the checkpoints too.
                if (changed) { try { UsnCheckpointStore.Clear(_dbPath, _jobId); } catch { } }
                return SeedFullWalk(why, sig);
            }

            // Apply the journal delta to the old baseline.
            var changes = new List<UsnChange>();
            var nextCheckpoints = new List<(string, long, long)>();
            foreach (var kv in roots)
            {
                var prior = UsnCheckpointStore.Get(_dbPath, _jobId, kv.Key);
                // One volume without a checkpoint abandons the whole delta, including changes
                // already read from other volumes.
                if (prior == null)
                {
                    // New source or new volume since the last seed — its baseline is unknown.
                    return SeedFullWalk("no checkpoint yet for a source volume", sig);
                }

                // Item1 is the stored journal id and Item2 is the USN from the last committed run.
                var read = UsnJournal.ReadChanges(kv.Value, prior.Value.Item1, prior.Value.Item2);
                if (read.Status != UsnStatus.OK)
                {
                    string why = read.Status == UsnStatus.JournalChanged
                        ? "the journal was recreated or the checkpoint aged out"
                        : $"the journal is unavailable ({read.Error})";
                    return SeedFullWalk(why, sig);
                }
                changes.AddRange(read.Changes);
                // Next checkpoints are only staged here; they become durable in CommitOnSuccess.
                nextCheckpoints.Add((kv.Key, read.JournalId, read.NextUsn));
            }

            // A renamed/removed directory: the journal gives us no reliable way to recompute every
            // descendant's final path — fall back.
            if (changes.Any(c => c.IsDirectory && (c.Deleted || (c.Reason & (USN_REASON_RENAME_OLD_NAME | USN_REASON_RENAME_NEW_NAME)) != 0)))
            {
                return SeedFullWalk("a tracked directory was renamed or removed", sig);
            }

            // Map changed paths to job-relative paths, keeping only records that land inside an included
            // entry. The old baseline came from this very method, so it never contains excluded files.
            var prevByRel = new Dictionary<string, JobFileSnapshot.Item>(StringComparer.OrdinalIgnoreCase);
            // Keys are case-insensitive, so a record whose path differs only in case replaces the
            // existing entry.
            foreach (var i in snap!.Items) prevByRel[i.Rel] = i;

            int applied = 0;
            foreach (var c in changes)
            {
                if (c.IsDirectory) continue;                    // files only; directory names matter solely for the cases above
                if (!_inner.TryMap(c.FullPath, out var rel)) continue;   // outside the selection / excluded

                // A record for a file that no longer exists is treated as a deletion even without
                // the Deleted flag, for example a file created and removed between runs. applied
                // counts only removals of tracked files.
                if (c.Deleted || !File.Exists(c.FullPath))
                {
                    if (prevByRel.Remove(rel)) applied++;
                    continue;
                }

                long len = 0, ticks = 0;
                try
                {
                    var fi = new FileInfo(c.FullPath);
                    len = fi.Length;
                    ticks = fi.LastWriteTimeUtc.Ticks;
                }
                catch { return SeedFullWalk("a changed file could not be read", sig); }   // locked / gone — the full walk reports it

                // This is an upsert: it counts as applied even when length and mtime are
                // unchanged.
                prevByRel[rel] = new JobFileSnapshot.Item { Rel = rel, Abs = c.FullPath, Len = len, Mtime = ticks };
                applied++;
            }

            var final = prevByRel.Values.Select(i => new SourceItem
            {
                RelativePath = i.Rel,
                AbsolutePath = i.Abs,
                Length = i.Len,
                Mtime = i.Mtime,
            }).ToList();

            _stagedSnapshot = JobFileSnapshot.From(final);
            // The signature is stored with the baseline so the next run can detect a configuration
            // change.
            _stagedSnapshot.SourceSig = sig;
            _stagedCheckpoints = nextCheckpoints;

            _log.Info("usn", $"Incremental via USN journal: {applied} change(s) across {roots.Count} volume(s); " +
                             $"full directory walk skipped ({final.Count} files tracked)", jobId: _jobId);
            return final;
        }

        private IReadOnlyList<SourceItem> SeedFullWalk(string reason, string sig)
        {
            // Checkpoints are read before the walk, so a change made during it is read again next time.
            var checkpoints = new List<(string, long, long)>();
            foreach (var e in _inner.Entries)
            {
                try
                {
                    var vol = UsnJournal.VolumeGuidPath(e.Path);
                    // Only one checkpoint is taken per volume, however many entries share it.
                    if (checkpoints.Any(x => string.Equals(x.Item1, vol, StringComparison.OrdinalIgnoreCase))) continue;
                    var info = UsnJournal.Query(e.Path);
                    // A volume whose journal is unavailable gets no checkpoint. The next
                    // incremental run finds none for it and walks in full again.
                    if (info.Available) checkpoints.Add((vol, info.JournalId, info.NextUsn));
                }
                catch { }
            }

            var items = _inner.Enumerate();
            // Skip reports from the wrapped source reflect the same files we just enumerated — copy
            // rather than alias so a later Clear() on the inner source doesn't change what we report.
            _skipped.Clear();
            // Copied rather than aliased.
            _skipped.AddRange(_inner.Skipped);

            _stagedSnapshot = JobFileSnapshot.From(items);
            _stagedSnapshot.SourceSig = sig;
            _stagedCheckpoints = checkpoints;

            var tail = checkpoints.Count > 0
                ? $"; USN baseline seeded ({items.Count} files)"
                : "; USN journal not available on the source volume (will keep full-scanning)";
            _log.Info("usn", "Full scan: " + reason + tail, jobId: _jobId);
            return items;
        }

        /// <summary>Everything that can change the file set: entries, their excludes and the include/exclude filters.</summary>
        private string CurrentSignature()
        {
            // Blank excludes are dropped, and both excludes and entries are sorted
            // case-insensitively, so reordering them leaves the signature unchanged. Example:
            // excludes "tmp" and "Logs" on C:\Data give "<Type>|C:\Data|x=Logs,tmp".
            var srcSig = string.Join(";", _inner.Entries
                .Select(e => e.Type + "|" + e.Path + "|x=" + string.Join(",", (e.Excludes ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                ).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            return srcSig + "||inc=" + _include + "||exc=" + _exclude;
        }
    }
}
