using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Velocity.Services;

namespace Velocity.Engine
{
    /// <summary>
    /// Backup destination that packs job items into a .7z archive via SevenZipPacker and puts it onto
    /// a storage provider.
    ///
    /// Packs into a local staging file and only then streams the finished archive to the destination,
    /// so any storage provider works unchanged. Archives go into a dated subfolder of the destination
    /// root. ArchiveResult.FilePath is the provider key and .Checksum is a SHA-256 computed by reading
    /// the uploaded copy back.
    /// </summary>
    public sealed class ZipLocalDestination : IBackupDestination
    {
        private readonly IStorageProvider _provider;
        private readonly string _root;
        private readonly int _level;
        private readonly string? _password;   // null = not encrypted
        private readonly bool _encryptNames;  // true → also encrypt file names (header), so they can't be read/listed without the password
        private readonly long _chunkBytes;

        /// <param name="mx">7-Zip MX compression level 0..9 (0=stored, 9=ultra); null derives one from <paramref name="level"/>.</param>
        /// <param name="chunkBytes">When &gt; 0 and the archive exceeds this size, it is written as
        /// fixed-size parts (.001, .002, …) so each upload stays within a hosting file-size cap.</param>
        public ZipLocalDestination(string destinationRoot,
                                   CompressionLevel level = CompressionLevel.Optimal,
                                   string? password = null, bool encryptFileNames = false, int? mx = null, long chunkBytes = 0)
            : this(new LocalStorageProvider(destinationRoot), destinationRoot, level, password, encryptFileNames, mx, chunkBytes)
        {
        }

        public ZipLocalDestination(IStorageProvider provider, string destinationRoot,
                                   CompressionLevel level = CompressionLevel.Optimal,
                                   string? password = null, bool encryptFileNames = false, int? mx = null, long chunkBytes = 0)
        {
            _provider = provider;
            _root = destinationRoot;
            // An explicit mx is clamped: 12 becomes 9 and -1 becomes 0.
            _level = mx.HasValue ? Math.Clamp(mx.Value, 0, 9) : MxFromCompressionLevel(level);
            // An empty password is treated the same as none, so the archive is not encrypted.
            _password = string.IsNullOrEmpty(password) ? null : password;
            _encryptNames = encryptFileNames;
            // Zero or negative disables splitting.
            _chunkBytes = chunkBytes > 0 ? chunkBytes : 0;
        }

        /// <summary>The destination storage provider (used by preflight and retention).</summary>
        public IStorageProvider Provider => _provider;

        public ArchiveResult Write(string archiveBaseName, IReadOnlyList<SourceItem> items,
                                   IProgress<EngineProgress>? progress, CancellationToken ct)
        {
            // Archives go into a dated subfolder of the destination root.
            var dateFolder = _provider.Combine(_root, DateTime.Now.ToString("yyyy-MM-dd"));
            _provider.EnsureDirectory(dateFolder);

            var fileName = archiveBaseName + ".7z";
            var fullPath = _provider.Combine(dateFolder, fileName);
            int suffix = 1;
            // Existing archives are never overwritten. If "Nightly.7z" exists, the name tries
            // "Nightly (1).7z", then "Nightly (2).7z", and so on.
            while (_provider.Exists(fullPath)
                   || _provider.Exists(_provider.Combine(dateFolder, fileName + ChunkSplitter.SuffixFor(0))))
            {
                fileName = $"{archiveBaseName} ({suffix++}).7z";
                fullPath = _provider.Combine(dateFolder, fileName);
            }

            long totalBytes = 0;
            // This sums the source lengths for progress only; the packed archive size differs.
            foreach (var it in items) totalBytes += it.Length;

            // Pack into a temp file on the staging volume first.
            var stagingDir = VelocityPaths.EffectiveStaging();
            Directory.CreateDirectory(stagingDir);
            // A GUID name keeps concurrent runs that share the staging folder from colliding.
            var tempArchive = Path.Combine(stagingDir, "pack_" + Guid.NewGuid().ToString("n") + ".7z");

            // Relay packer progress as compression progress.
            var relay = new SyncProgress<SevenZipPacker.Progress>(p =>
                progress?.Report(new EngineProgress
                {
                    Phase = RunPhase.Compressing,
                    FilesTotal = items.Count,
                    BytesDone = totalBytes > 0 ? (long)(totalBytes * (p.Percent / 100.0)) : 0,
                    BytesTotal = totalBytes,
                    CurrentFile = p.CurrentFile,
                    Message = $"Compressing {p.Percent}%",
                }));

            var skipSink = new List<SourceSkip>();
            try
            {
                var opts = new SevenZipPacker.Options
                {
                    CompressionLevel = _level,                 // 0 = Stored
                    Password = _password,                      // null → no encryption
                    EncryptFileNames = _encryptNames,
                    VolumeSizeBytes = 0,                       // split DECISION happens HERE, not in the packer
                    TempFolder = stagingDir,
                    SkipSink = skipSink,                       // unreadable source files come back here, not as a whole-run failure
                };
                // Unreadable sources land in skipSink instead of aborting the run.
                SevenZipPacker.CreateToFile(tempArchive, items, opts, relay, ct);

                var archiveLen = new FileInfo(tempArchive).Length;
                // Splitting happens only when the archive is strictly larger than the chunk size;
                // an archive exactly equal to it is uploaded as one file.
                ArchiveResult result = _chunkBytes > 0 && archiveLen > _chunkBytes
                    ? UploadSplit(tempArchive, dateFolder, fileName, progress, ct)
                    : UploadSingle(tempArchive, dateFolder, fileName, fullPath, items.Count, totalBytes, progress, ct);
                return WithSkips(result, skipSink);
            }
            finally
            {
                // The temp archive is removed on success, failure and cancellation. Deletion
                // errors are swallowed so they do not replace the original exception.
                try { if (File.Exists(tempArchive)) File.Delete(tempArchive); } catch { }
            }
        }

        private static ArchiveResult WithSkips(ArchiveResult result, List<SourceSkip> skips)
        {
            // When there are no skips, the same instance is returned unchanged.
            if (skips.Count == 0) return result;
            return new ArchiveResult
            {
                FilePath = result.FilePath,
                FileName = result.FileName,
                FolderPath = result.FolderPath,
                SizeBytes = result.SizeBytes,
                Checksum = result.Checksum,
                DbName = result.DbName,
                Chunks = result.Chunks,
                SkippedEntries = skips,
            };
        }

        private ArchiveResult UploadSingle(string tempArchive, string dateFolder, string fileName, string fullPath,
                                           int fileCount, long totalBytes, IProgress<EngineProgress>? progress,
                                           CancellationToken ct)
        {
            progress?.Report(new EngineProgress
            {
                Phase = RunPhase.Finalizing,
                Message = "Uploading archive",
                FilesDone = fileCount, FilesTotal = fileCount,
                BytesDone = totalBytes, BytesTotal = totalBytes,
            });

            // The local length is the ground truth the remote copy must match.
            var localLength = new FileInfo(tempArchive).Length;

            using (var upstream = _provider.OpenWrite(fullPath))
            {
                using (var fs = new FileStream(tempArchive, FileMode.Open, FileAccess.Read, FileShare.Read))
                    CopyToDestination(fs, upstream, ct);
                // Commit runs inside the using block, before dispose, so the upload is finalized
                // before Stat and the read-back.
                if (upstream is ICommittableStream cs) cs.Commit(ct); // force the upload to finalize
            }

            progress?.Report(new EngineProgress
            {
                Phase = RunPhase.Finalizing,
                Message = "Computing checksum",
                FilesDone = fileCount, FilesTotal = fileCount,
                BytesDone = totalBytes, BytesTotal = totalBytes,
            });

            // A null Stat gives 0, and ConfirmSize treats 0 as unknown and skips the check.
            var remoteSize = _provider.Stat(fullPath)?.Length ?? 0;
            ConfirmSize(fullPath, remoteSize, localLength);

            // Download + hash for an authoritative SHA-256 independent of the provider.
            var checksum = Sha256(fullPath);
            return new ArchiveResult
            {
                FilePath = fullPath,
                FileName = fileName,
                FolderPath = dateFolder,
                SizeBytes = remoteSize,
                Checksum = checksum,
            };
        }

        /// <summary>
        /// Writes a split archive (.001, .002, … via ChunkSplitter) so each upload stays within a hosting
        /// per-file cap. Every part is uploaded, size-checked and hashed independently, and
        /// the first part becomes the run's headline file.
        /// Local temp parts are deleted on both the success and the failure path.
        /// </summary>
        private ArchiveResult UploadSplit(string tempArchive, string dateFolder, string fileName,
                                          IProgress<EngineProgress>? progress, CancellationToken ct)
        {
            // Parts are new local files. The unsplit temp archive is still deleted by Write's
            // finally.
            var parts = ChunkSplitter.Split(tempArchive, _chunkBytes);
            var chunks = new List<ArchiveChunkInfo>(parts.Count);
            var firstPath = "";
            var firstName = "";
            long totalBytes = 0;

            try
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    // Cancellation is checked between parts. Parts already uploaded remain at the
                    // destination.
                    ct.ThrowIfCancellationRequested();
                    var partFile = parts[i];
                    var name = fileName + ChunkSplitter.SuffixFor(i);
                    var full = _provider.Combine(dateFolder, name);

                    progress?.Report(new EngineProgress
                    {
                        Phase = RunPhase.Finalizing,
                        Message = $"Uploading part {i + 1}/{parts.Count}",
                    });

                    // Each part's local length is checked against its own remote Stat.
                    var sentLen = new FileInfo(partFile).Length;
                    using (var upstream = _provider.OpenWrite(full))
                    {
                        using (var fs = new FileStream(partFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                            CopyToDestination(fs, upstream, ct);
                        if (upstream is ICommittableStream cs) cs.Commit(ct);
                    }

                    var remoteSize = _provider.Stat(full)?.Length ?? 0;
                    ConfirmSize(full, remoteSize, sentLen);

                    var checksum = Sha256(full);
                    // The total sums remote sizes, so a part with unknown size (0) adds nothing.
                    totalBytes += remoteSize;
                    chunks.Add(new ArchiveChunkInfo { Seq = i, FileName = name, FilePath = full, SizeBytes = remoteSize, Checksum = checksum });
                    if (i == 0) { firstPath = full; firstName = name; }
                }
            }
            finally
            {
                foreach (var p in parts)
                    try { if (File.Exists(p)) File.Delete(p); } catch { }
            }

            return new ArchiveResult
            {
                FilePath = firstPath,
                FileName = firstName,
                FolderPath = dateFolder,
                SizeBytes = totalBytes,
                Checksum = null,
                Chunks = chunks,
            };
        }

        /// <summary>
        /// Local destinations, and any destination while the network throttle is off, get a plain
        /// copy with a 1 MB buffer; everything else goes through the network throttle.
        /// </summary>
        private void CopyToDestination(Stream src, Stream dst, CancellationToken ct)
        {
            if (_provider.Kind == StorageKind.Local || !NetworkThrottle.Enabled)
            {
                // A plain copy with a 1 MB buffer.
                src.CopyTo(dst, 1048576);
                return;
            }
            NetworkThrottle.Copy(src, dst, ct);
        }

        /// <summary>
        /// A disagreement between the bytes sent and the store's own Stat means a bad upload: the copy
        /// is removed and the failure names the file. An unknown (zero) remote size is not checked.
        /// </summary>
        private void ConfirmSize(string key, long remote, long sent)
        {
            // A zero or negative remote size is treated as unknown and accepted.
            if (remote <= 0 || remote == sent) return;
            // A failed delete is ignored so that the size-mismatch IOException is still thrown.
            try { _provider.Delete(key); } catch { }
            throw new IOException(
                $"The uploaded copy of '{_provider.GetFileName(key)}' is {remote:n0} bytes but {sent:n0} bytes were sent; the incomplete copy was removed and the backup will be sent again.");
        }

        /// <summary>Streaming SHA-256 of anything the destination can read.</summary>
        private string Sha256(string key)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var st = _provider.OpenRead(key);
            // Gives 64 lowercase hex characters.
            return Convert.ToHexString(sha.ComputeHash(st)).ToLowerInvariant();
        }

        private static int MxFromCompressionLevel(CompressionLevel level) => level switch
        {
            CompressionLevel.NoCompression => 0, // Stored
            CompressionLevel.Fastest => 3,       // Fast
            CompressionLevel.SmallestSize => 9,  // Ultra
            _ => 6,                              // Normal
        };

        /// <summary>Forwards each report straight to the callback.</summary>
        private sealed class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> _on;
            public SyncProgress(Action<T> on) => _on = on;
            /// <summary>
            /// The callback runs synchronously on the reporting thread; nothing is posted to a
            /// synchronization context.
            /// </summary>
            public void Report(T value) => _on.Invoke(value);
        }
    }
}
