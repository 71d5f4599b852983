using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Weltalio.Drive.Client;
using Weltalio.Drive.Contracts;
using Microsoft.Data.Sqlite;
using Velocity.Engine;
using Velocity.Licensing;

namespace Velocity.Services.WeltalioDrive;

/// <summary>
/// The Weltalio Drive destination: a backup archive as a set with a retention lock, stored
/// by the Weltalio Drive API. Velocity writes a set incrementally (volumes uploaded while the
/// backup runs, the manifest and sidecars before commit, commit at the end) and reads sets
/// back with full, verified sha-256.
/// </summary>
public sealed class WeltalioDriveStorageProvider : IStorageProvider, IRunScopedProvider
{
    /// <summary>All MB and MB/s wording shown in logs uses the 1024 based scale of Windows Explorer.</summary>
    private const long MiB = 1048576L;

    private readonly string _root;
    private readonly DriveTransfer _transfer;
    private Session? _run;
    private string? _lastRunKey;
    private long _lastSetId;
    private long _logJob;
    private long _logExec;

    public WeltalioDriveStorageProvider(string? root)
    {
        _root = Norm(root);
        _transfer = new DriveTransfer(Api);
    }

    private static DriveClient Api => WeltalioDriveConnection.Client;

    public StorageKind Kind => StorageKind.WeltalioDrive;

    public string Describe() => "Weltalio Drive" + (_root.Length > 0 ? " /" + _root : "");

    private void Note(string message, string level = "info")
    {
        // Nothing is logged until a run or a restore has set an execution id.
        if (_logExec <= 0) return;
        try
        {
            new SqliteRunLog().Write(level, "datomidrive", message, _logExec, _logJob);
        }
        catch
        {
            // Losing a log line must never fail a backup or a restore.
        }
    }

    /// <summary>
    /// Sizes under 1 KiB show as "1 KB". 5 MiB shows as "5.0 MB", and anything from 1 GiB up uses
    /// GB with two decimals.
    /// </summary>
    private static string Mb(long b) => b < 1 << 30
        ? (b < MiB ? (Math.Max(1L, b / 1024) + " KB") : (b / (double)MiB).ToString("0.0") + " MB")
        : (b / (double)(1L << 30)).ToString("0.00") + " GB";

    /// <summary>
    /// The rate is left out when less than 0.05 s has passed.
    /// </summary>
    private static string Rate(long b, TimeSpan t) =>
        t.TotalSeconds > 0.05 ? ", " + ((b / (double)MiB) / t.TotalSeconds).ToString("0.0") + " MB/s" : "";

    // ---- remote index ------------------------------------------------------------------

    private static void EnsureRegistered()
    {
        if (_registered) return;
        try
        {
            Run(() => Api.RegisterAsync(new RegisterMachineRequest(MachineFingerprint.GetMachineHash(), Environment.MachineName, RuntimeInformation.OSDescription, AppSettings.ClientVersion)));
        }
        catch (IOException)
        {
            // Listing goes on; a failed registration is not retried here.
        }
        // This is set after a failure too, so registration is tried at most once through this
        // path.
        _registered = true;
    }

    /// <summary>
    /// Lists the sets of every job visible to the tenant. Detail is fetched only for sets not
    /// already cached: a committed set does not change, so detail fetched once stays valid.
    /// Paging of a job stops at the first page that holds a set already known.
    /// </summary>
    private static void EnsureIndex(bool force)
    {
        lock (IndexGate)
        {
            if (!force && DateTime.UtcNow - _builtAt < TimeSpan.FromSeconds(30)) return;
            // A forced refresh is still skipped within 5 seconds of the last build, so repeated
            // misses in Find or HasBase cost at most one listing per 5 seconds.
            if (force && DateTime.UtcNow - _builtAt < TimeSpan.FromSeconds(5)) return;
            EnsureRegistered();

            // Jobs are listed only after registration has been tried.
            foreach (var job in Run(() => Api.JobsAsync()).Jobs)
            {
                long? cursor = null;
                do
                {
                    var page = Run(() => Api.JobSetsAsync(job.Key, null, cursor, 200));
                    var reachedKnown = false;
                    foreach (var set in page.Items)
                    {
                        // This runs before the cache check, so an expire requested elsewhere is
                        // noted even for sets whose detail is already cached, but only for sets on
                        // the pages read.
                        if (set.ExpireRequested) Released.Add(set.SetId);
                        if (SetCache.TryGetValue(set.SetId, out var known) && known.State != SetStates.Open)
                        {
                            reachedKnown = true;
                            continue;
                        }
                        // A set not seen before: its detail is fetched once here and then cached.
                        var id = set.SetId;
                        SetCache[id] = Run(() => Api.GetSetAsync(id));
                    }
                    // The page holding a known set is still read in full, so unknown sets on it
                    // are fetched. Later pages of this job are not read.
                    cursor = reachedKnown ? null : page.NextCursor;
                }
                while (cursor != null);
            }

            Rebuild();
            _builtAt = DateTime.UtcNow;
        }
    }

    private static void Rebuild()
    {
        var files = new Dictionary<string, FileRef>(StringComparer.OrdinalIgnoreCase);
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Oldest first, so a file present in several sets resolves to the newest committed set.
        foreach (var set in SetCache.Values.Where(x => x.State == SetStates.Committed && !Released.Contains(x.SetId)).OrderBy(x => x.SetId))
        {
            // A set with no commit time takes its start time.
            var when = set.CommittedAt ?? set.StartedAt;
            foreach (var a in set.Archives)
            {
                var key = Norm(a.Name);
                files[key] = new FileRef
                {
                    Key = key, SetId = set.SetId, ArchiveId = a.ArchiveId, Volumes = a.Volumes,
                    Length = PlainLength(a.Volumes), Modified = when,
                };
                AddDirs(dirs, key);

                // A set with a manifest serves one <name>.manifest.json sidecar per data file,
                // read from that manifest.
                if (set.HasManifest)
                {
                    var sidecar = ChangeExt(key, ".manifest.json");
                    // A sidecar entry replaces only an older sidecar entry, never a data file. A
                    // data file of a later set with the same name does replace it.
                    if (!files.TryGetValue(sidecar, out var existing) || existing.Sidecar)
                        files[sidecar] = new FileRef { Key = sidecar, SetId = set.SetId, Sidecar = true, Modified = when };
                }
            }
        }
        _files = files;
        _dirs = dirs;
    }

    private static void AddDirs(HashSet<string> dirs, string key)
    {
        // Adds every parent of the key: "a/b/c.bak" adds "a/b" and "a". The loop stops at index 0
        // because normalised keys have no leading slash.
        for (int i = key.LastIndexOf('/'); i > 0; i = key.LastIndexOf('/', i - 1))
            dirs.Add(key[..i]);
    }

    private FileRef? Find(string key)
    {
        // Files of the open run come before the committed index.
        if (_run != null && _run.Files.TryGetValue(key, out var f)) return f;
        EnsureIndex(false);
        if (_files.TryGetValue(key, out f)) return f;

        // Not in the cached index: check the tenant once more, forced past the 30 second interval
        // but not past the 5 second floor.
        EnsureIndex(true);
        return _files.TryGetValue(key, out f) ? f : null;
    }

    /// <summary>
    /// Plain length of an archive from its encrypted volume sizes: each volume carries a 45 byte
    /// header and 16 extra bytes per 4 MiB chunk.
    /// </summary>
    private static long PlainLength(IReadOnlyList<VolumeInfo> volumes)
    {
        long total = 0;
        // Each volume carries 45 header bytes plus 16 bytes per chunk, and k is the chunk count,
        // ceil(p / 4194320). For a 16 MiB plain volume, Bytes = 45 + 16777216 + 64 = 16777325, p =
        // 16777280, k = 4, and the result is 16777216. A 45 byte volume gives k = 1 and adds 0.
        foreach (var v in volumes) { var p = v.Bytes - DdFormat.HeaderSize; var k = Math.Max(1, (p + DdFormat.DefaultSegmentSize + DdFormat.TagSize - 1) / (DdFormat.DefaultSegmentSize + DdFormat.TagSize)); total += Math.Max(0, p - k * DdFormat.TagSize); }
        return total;
    }

    // ---- storage provider --------------------------------------------------------------

    public bool Exists(string path)
    {
        var key = Norm(path);
        // The root always exists.
        if (key.Length == 0) return true;

        // Files of the open run are answered from the run itself.
        if (_run != null && _run.Files.ContainsKey(key)) return true;
        EnsureIndex(false);
        return _files.ContainsKey(key) || _dirs.Contains(key);
    }

    public StorageEntry? Stat(string path)
    {
        var key = Norm(path);
        var f = Find(key);
        if (f != null) return new StorageEntry { Path = "/" + key, Name = Leaf(key), Length = f.Length, LastWriteUtc = f.Modified };
        if (key.Length == 0 || _dirs.Contains(key)) return new StorageEntry { Path = "/" + key, Name = Leaf(key), IsDirectory = true };
        return null;
    }

    public IEnumerable<StorageEntry> List(string path, bool recursive)
    {
        var dir = Norm(path);
        EnsureIndex(false);
        var prefix = dir.Length == 0 ? "" : dir + "/";

        var results = new List<StorageEntry>();
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<FileRef> all = _files.Values;
        // In a listing, a committed file wins over a run file with the same key, which is the
        // opposite of Find.
        if (_run != null) all = all.Concat(_run.Files.Values.Where(x => !_files.ContainsKey(x.Key)));

        foreach (var f in all.Where(x => x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            var rest = f.Key[prefix.Length..];
            var slash = rest.IndexOf('/');
            if (slash < 0 || recursive)
            {
                results.Add(new StorageEntry { Path = "/" + f.Key, Name = Leaf(f.Key), Length = f.Length, LastWriteUtc = f.Modified });
                if (recursive)
                {
                    var dirKey = f.Key;
                    // Adds the parents of the file that lie below dir, so a recursive listing also
                    // shows each subdirectory once.
                    for (int i = dirKey.LastIndexOf('/'); i > prefix.Length - 1 && i > 0; i = dirKey.LastIndexOf('/', i - 1))
                    {
                        var d = dirKey[..i];
                        if (d.Length <= dir.Length) break;
                        if (shown.Add(d)) results.Add(new StorageEntry { Path = "/" + d, Name = Leaf(d), IsDirectory = true });
                    }
                }
            }
            else
            {
                var d = prefix + rest[..slash];
                if (shown.Add(d)) results.Add(new StorageEntry { Path = "/" + d, Name = Leaf(d), IsDirectory = true });
            }
        }
        return results;
    }

    public Stream OpenRead(string path)
    {
        var key = Norm(path);
        var file = Find(key) ?? throw new FileNotFoundException("Not on Weltalio Drive: " + path);

        if (file.Sidecar)
        {
            var sidecars = Sidecars(file.SetId);
            if (!sidecars.TryGetValue(key, out var bytes))
                throw new FileNotFoundException("No sidecar on Weltalio Drive for " + path);
            return new MemoryStream(Encoding.UTF8.GetBytes(bytes), false);
        }

        // Volumes are downloaded and decrypted into a local scratch file, returned as a seekable
        // read only stream; the file is removed when the caller disposes it.
        var temp = TempFile();
        try
        {
            var total = Stopwatch.StartNew();
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                // Volumes are appended to one output in Seq order, so the scratch file holds the
                // plain archive from start to end.
                foreach (var v in file.Volumes.OrderBy(v => v.Seq))
                {
                    var setId = file.SetId;
                    var volumeId = v.VolumeId;
                    var one = Stopwatch.StartNew();
                    var link = Run(() => Api.VolumeDownloadAsync(setId, volumeId));
                    string actual = Run(() => _transfer.DownloadAsync(link.Url!, output, ver => Api.KeyAsync(ver)));

                    // Each volume is checked as soon as it is downloaded, so a mismatch names the broken volume.
                    var expected = link.Sha256 ?? v.Sha256;
                    // When neither the link nor the cached record has a checksum, the volume is
                    // accepted without a check.
                    if (expected != null && !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        Note($"Volume {v.Seq + 1}/{file.Volumes.Count} of {Leaf(key)} does not match its upload checksum (expected {expected[..16]}..., got {actual[..16]}...)", "error");
                        throw new IOException($"Weltalio Drive: volume {v.Seq + 1} of {Leaf(key)} does not match the checksum recorded at upload.");
                    }

                    Note($"Downloaded {Leaf(key)} volume {v.Seq + 1}/{file.Volumes.Count} from set {setId}: {Mb(v.Bytes)} in {one.Elapsed.TotalSeconds:0.0} s{Rate(v.Bytes, one.Elapsed)}, SHA-256 {actual[..16]}... matches the upload");
                }
            }
            Note($"Decrypted {Leaf(key)}: {Mb(new FileInfo(temp).Length)} in {total.Elapsed.TotalSeconds:0.0} s");

            // The writer is closed before this point. FileShare.Delete lets DeleteOnClose remove
            // the file while other handles are open.
            return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20, FileOptions.DeleteOnClose);
        }
        catch
        {
            // Whatever fails, the scratch file goes and the original exception is rethrown.
            try { File.Delete(temp); } catch { /* ignored */ }
            throw;
        }
    }

    /// <summary>
    /// Static and keyed by set id, so every provider instance shares it for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<long, Dictionary<string, string>> SidecarCache = new();

    private Dictionary<string, string> Sidecars(long setId)
    {
        // The lock covers only the lookup. Two threads may both download the same manifest, and
        // the later store replaces the earlier one.
        lock (SidecarCache) if (SidecarCache.TryGetValue(setId, out var c)) return c;

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var link = Run(() => Api.ManifestDownloadAsync(setId));
        var raw = Run(() => _transfer.DownloadBytesAsync(link.Url!, ver => Api.KeyAsync(ver)));

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("sidecars", out var sc) && sc.ValueKind == JsonValueKind.Object)
                foreach (var item in sc.EnumerateObject())
                    result[Norm(item.Name)] = item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString() ?? "" : item.Value.GetRawText();
        }
        catch (JsonException)
        {
            // An unreadable manifest yields no sidecars.
        }

        // An unreadable manifest is cached as empty, so it is not downloaded again in this
        // process.
        lock (SidecarCache) SidecarCache[setId] = result;
        return result;
    }

    // ---- retention coordination (the engine asks before it deletes) ---------------------

    /// <summary>
    /// True when a committed set on Weltalio Drive, not released for deletion, holds the run of
    /// this local backup set.
    /// </summary>
    public bool HasBase(long localSetId)
    {
        var runKey = RunKeyOfLocalSet(localSetId);
        if (runKey == null) return false;
        try
        {
            EnsureIndex(false);
            // Read under IndexGate: another thread may rebuild the cache meanwhile.
            lock (IndexGate)
            {
                if (SetCache.Values.Any(s => s.State == SetStates.Committed && !Released.Contains(s.SetId) && s.RunKey == runKey))
                    return true;
            }

            // The cached index can be up to 30 seconds old; check once more, forced.
            EnsureIndex(true);
            lock (IndexGate)
                return SetCache.Values.Any(s => s.State == SetStates.Committed && !Released.Contains(s.SetId) && s.RunKey == runKey);
        }
        catch (IOException)
        {
            return false; // if there's any doubt, keep the local; a kept copy is safe, a destroyed base is not
        }
    }

    // ---- backup set lifecycle (IRunScopedProvider) --------------------------------------

    public void BeginRun(RunScope scope, CancellationToken ct)
    {
        // A run left open is aborted on the server before a new set is opened.
        if (_run != null) AbortRun("A new run started before the previous one finished");

        var machine = Run(() => Api.RegisterAsync(new RegisterMachineRequest(MachineFingerprint.GetMachineHash(), Environment.MachineName, RuntimeInformation.OSDescription, AppSettings.ClientVersion), ct));
        // A successful registration here stops EnsureRegistered from registering again.
        _registered = true;

        // The licence is checked only after registration has refreshed the connection, and before
        // any set exists.
        if (WeltalioDriveConnection.Token is { } tok && !tok.CanWrite)
            throw new IOException("Weltalio Drive: the Velocity licence is " + tok.LicenseStatus + ", so backups are paused. Restores still work. Renew the licence to back up again.");
        var key = Run(() => Api.KeyAsync(null, ct));
        var localType = (scope.BackupType ?? "full").ToLowerInvariant();
        var type = localType switch
        {
            "incremental" => SetTypes.Incremental,
            "differential" => SetTypes.Differential,
            "log" => SetTypes.SqlLog,
            _ => SetTypes.Full,
        };

        // A backup that is not full builds on the remote run of this job's own parent set;
        // without one it becomes a full backup.
        var baseRun = type != SetTypes.Full && scope.ParentSetId is { } p ? RunKeyOfLocalSet(p) : null;
        // With no remote run key for the parent, the set is opened as full, even if the engine
        // asked for incremental, differential or log.
        if (baseRun == null) type = SetTypes.Full;

        var job = new JobRef("velocity-" + scope.JobId, !string.IsNullOrWhiteSpace(scope.JobName) ? Cut(scope.JobName!, 120) : "Job " + scope.JobId,
             scope.IsDatabase ? JobKinds.SqlServer : JobKinds.Files, null, null);
        // The run key is "e" plus the execution id, the same form RunKeyOfLocalSet returns, so
        // HasBase can match this set later.
        var set = Run(() => Api.BeginSetAsync(new BeginSetRequest(
            job, "e" + scope.ExecutionId, type, baseRun, Cut(scope.ChainId, 64), MiB,
            Math.Max(0L, scope.SourceBytes), Math.Max(0, scope.FileCount), null, null), ct));

        // A set of this run that is still open is resumed; a closed one cannot be written again.
        if (set.State != SetStates.Open)
            throw new IOException($"Weltalio Drive already holds run {scope.ExecutionId} as a closed set ({set.State}); start the backup again.");

        _run = new Session { SetId = set.SetId, Machine = machine, Key = key };
        // These stay set after the run ends, so ReportBackupRun can attach the log to the
        // committed set.
        _lastRunKey = "e" + scope.ExecutionId;
        _lastSetId = set.SetId;
        _logJob = scope.JobId;
        _logExec = scope.ExecutionId;
        Note($"Weltalio Drive {WeltalioDriveConnection.ApiUrl}: set {set.SetId} opened for run e{scope.ExecutionId}, {(scope.BackupType ?? "full").ToLowerInvariant()}" +
             (baseRun != null ? " building on run " + baseRun : "") +
             $"; {machine.CustomerName} has {Mb(machine.FreeBytes)} free of {Mb(machine.AllocatedBytes)}; Tenant key v{key.Version}");

        // Archives the API already reported for this set are known before anything is uploaded, so
        // Exists can answer about them.
        foreach (var a in set.Archives)
            _run.Files[Norm(a.Name)] = new FileRef
            {
                Key = Norm(a.Name), SetId = set.SetId, ArchiveId = a.ArchiveId, Volumes = a.Volumes,
                Length = PlainLength(a.Volumes), Modified = DateTime.UtcNow,
            };
    }

    public void CompleteRun(CancellationToken ct)
    {
        var run = _run;
        if (run == null) return;

        // Sidecars go up as part of the manifest and are embedded in it, so every sidecar
        // the run produced is covered by one SHA-256 on the commit line.
        var sidecars = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in run.Sidecars)
        {
            // Clone is needed because the JsonDocument is disposed at the end of this statement.
            // Text that is not JSON is embedded as a string.
            try { using var doc = JsonDocument.Parse(kv.Value); sidecars[kv.Key] = doc.RootElement.Clone(); }
            catch (JsonException) { sidecars[kv.Key] = kv.Value; }
        }

        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = "velocity-sidecars/1",
            app = "Velocity",
            appVersion = AppSettings.ClientVersion,
            machine = Environment.MachineName,
            createdUtc = DateTime.UtcNow.ToString("o"),
            files = run.Files.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
            sidecars,
        });

        // The manifest must be uploaded before commit, because commit takes its SHA-256.
        var sha = Run(() => _transfer.UploadManifestAsync(run.SetId, manifest, run.Key, ct));
        Note($"Manifest uploaded: {run.Sidecars.Count} sidecar(s), {run.Files.Count} file(s), SHA-256 {sha[..16]}...");

        var committed = Run(() => Api.CommitAsync(run.SetId, sha, ct));
        Note($"Set {run.SetId} committed: {Mb(committed.StoredBytes)} stored, locked until {committed.LockUntil:yyyy-MM-dd HH:mm} UTC (nobody can delete it before), kept until {committed.RetainUntil:yyyy-MM-dd HH:mm} UTC");

        // _run is cleared only after a successful commit. If commit throws, the run stays open and
        // AbortRun or Dispose closes it.
        _run = null;
        // MinValue puts the next refresh, forced or not, past both intervals, so the new set shows
        // up at once.
        lock (IndexGate) _builtAt = DateTime.MinValue;
    }

    public void AbortRun(string reason)
    {
        var run = _run;
        // _run is cleared before the server call, so a failed abort still leaves no open run.
        _run = null;
        if (run == null) return;

        Note($"Set {run.SetId} aborted: {reason}. Volumes already uploaded stay locked and count as used space until the lock ends.", "warn");
        try { Run(() => Api.AbortAsync(run.SetId, Cut(reason, 300))); }
        catch { /* the set is simply abandoned server side */ }
    }

    public void EnsureDirectory(string path)
    {
        // Weltalio Drive has no directories; a set holds flat names.
    }

    public Stream OpenWrite(string path)
    {
        var key = Norm(path);
        // Sidecars are buffered even without an open run, but then their content is dropped on
        // dispose.
        if (key.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase))
            return new SidecarStream(this, key);
        if (_run == null)
            throw new NotSupportedException("Weltalio Drive accepts backups only: files are written as part of a backup run.");
        return new UploadStream(this, key, TempFile());
    }

    public void Delete(string path)
    {
        // Files of the open run are not deleted, nor are sidecars on their own. Deleting an
        // archive of a committed set asks Weltalio Drive to expire the whole set; the server
        // deletes it once its lock and retention have passed.
        var key = Norm(path);
        if (_run != null && _run.Files.ContainsKey(key)) return;

        var file = Find(key);
        if (file == null || file.Sidecar) return;

        // Claim the release under IndexGate, so two deletes of the same set expire it only once.
        bool claimed;
        // Add returns false when the set is already claimed, so only one caller calls ExpireAsync.
        lock (IndexGate)
            claimed = Released.Add(file.SetId);

        if (claimed)
        {
            try
            {
                Run(() => Api.ExpireAsync(file.SetId));
                Note($"Retention: Velocity no longer needs set {file.SetId} ({Leaf(key)}); Weltalio Drive deletes it after its lock and retention end");
            }
            catch (IOException)
            {
                // A failed expire must not keep the claim, or the set would never be released.
                lock (IndexGate)
                    Released.Remove(file.SetId);
                throw;
            }

            // The rebuild leaves out released sets, so their files disappear from Exists, Stat and
            // List.
            lock (IndexGate) Rebuild();
        }
    }

    // ---- reporting to Weltalio Drive ------------------------------------------------------

    public long? ReportRestoreStarted(IReadOnlyList<string> chainKeys, long executionId, byte kind, byte targetKind, string targetPath, string summary, long jobId = 0)
    {
        _logJob = jobId;
        _logExec = executionId;

        try
        {
            // Only the sets that hold the chain's files are reported; unknown keys are skipped.
            var sets = new List<long>();
            foreach (var k in chainKeys)
            {
                var f = Find(Norm(k));
                if (f != null && !sets.Contains(f.SetId)) sets.Add(f.SetId);
            }
            // Null means no restore was reported; none of the keys maps to a known set.
            if (sets.Count == 0) return null;

            var report = Run(() => Api.StartRestoreAsync(new StartRestoreRequest(
                sets[^1], sets.ToArray(), "r" + executionId, kind, targetKind, Cut(targetPath, 400), Cut(summary, 200))));
            Note($"Weltalio Drive {WeltalioDriveConnection.ApiUrl}: restore {report.RestoreId} reported; reading {sets.Count} set(s): {string.Join(", ", sets)}");
            return report.RestoreId;
        }
        catch
        {
            // Any failure returns null, so reporting can never stop a restore.
            return null;
        }
    }

    public void ReportRestoreFinished(long restoreId, bool ok, bool partial, int files, long bytes, string message, IReadOnlyList<RunLogEntry> log)
    {
        try
        {
            // The restore's run log and stage timing, under its execution id.
            var lines = CollectLog(log, _logExec);

            Run(() => Api.FinishRestoreAsync(restoreId, new FinishRestoreRequest(
                ok, partial, Math.Max(0, files), Math.Max(0L, bytes), Cut(message, 400), lines)));
        }
        catch
        {
            // Reporting back is best effort.
        }
    }

    /// <summary>
    /// Reports a backup run to Weltalio Drive. When this provider committed the run's set, the
    /// run log is attached to that set; otherwise the run is reported on its own.
    /// </summary>
    public void ReportBackupRun(long jobId, string jobName, bool isDatabase, long executionId, string backupType, bool? success, string message, int files, long bytes, DateTime? startedUtc = null)
    {
        try
        {
            var log = executionId > 0 ? new SqliteRunLog().GetForExecution(executionId) : Array.Empty<RunLogEntry>();
            var lines = CollectLog(log, executionId);

            // The set that committed this run takes its log; no second report.
            if (executionId > 0 && _lastSetId > 0 && _lastRunKey == "e" + executionId)
            {
                var staged = _lastSetId;
                Run(() => Api.SetLogAsync(staged, new RunLogUpload(lines)));
                return;
            }

            var ok = success == true;
            if (!ok && string.IsNullOrWhiteSpace(message))
                message = log.OrderByDescending(l => l.Id).FirstOrDefault(l => l.Level == "error")?.Message;

            var type = (backupType ?? "full").ToLowerInvariant() switch
            {
                "incremental" => SetTypes.Incremental,
                "differential" => SetTypes.Differential,
                "log" => SetTypes.SqlLog,
                _ => SetTypes.Full,
            };
            // Without an execution id, the run key comes from the UTC time to the millisecond. The
            // "f" prefix keeps it apart from "e" keys.
            var runKey = executionId > 0 ? "e" + executionId : "f" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");

            var job = new JobRef("velocity-" + jobId, string.IsNullOrWhiteSpace(jobName) ? "Job " + jobId : Cut(jobName!, 120),
                 isDatabase ? JobKinds.SqlServer : JobKinds.Files, null, null);
            Run(() => Api.RunReportAsync(new RunReportRequest(
                job, runKey, type, ok ? RunOutcomes.NoChanges : RunOutcomes.FailedBeforeUpload,
                Cut(message, 400), startedUtc, Math.Max(0, files), Math.Max(0L, bytes), lines)));
        }
        catch
        {
            // Reporting back is best effort.
        }
    }

    /// <summary>
    /// The run log and the run's stage timing as log lines, in time order, with times
    /// normalised to UTC.
    /// </summary>
    private static List<RunLogLine> CollectLog(IReadOnlyList<RunLogEntry> entries, long executionId)
    {
        var staged = new List<(DateTime When, long Order, RunLogLine Line)>();

        foreach (var e in entries)
            staged.Add((ParseUtc(e.Ts), e.Id, new RunLogLine(
                Fmt(ParseUtc(e.Ts), e.Ts), string.IsNullOrEmpty(e.Level) ? "info" : e.Level,
                e.Category ?? "", e.Message ?? "")));

        // Stage timing of the run, from the local database, as extra info lines.
        if (executionId > 0)
        {
            try
            {
                using var con = VelocityDb.Open(null, false);
                using var cmd = con.CreateCommand();
                cmd.CommandText = "SELECT id, stage, title, ended_utc, duration_ms, bytes, mbps FROM run_stage WHERE execution_id=$e ORDER BY id;";
                cmd.Parameters.AddWithValue("$e", executionId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var stage = r.IsDBNull(1) ? "" : r.GetString(1);
                    var title = r.IsDBNull(2) ? "" : r.GetString(2);
                    var whenText = r.IsDBNull(3) ? "" : r.GetString(3);
                    var dur = r.IsDBNull(4) ? 0L : r.GetInt64(4);
                    var by = r.IsDBNull(5) ? 0L : r.GetInt64(5);
                    var mbps = r.IsDBNull(6) ? 0d : r.GetDouble(6);
                    var when = ParseUtc(whenText);

                    var msg = $"Stage {stage}" + (title.Length > 0 && !string.Equals(title, stage, StringComparison.OrdinalIgnoreCase) ? " (" + title + ")" : "")
                        + $" took {dur / 1000.0:0.0} s" + (by > 0 ? ", " + Mb(by) + (mbps > 0 ? $" at {mbps:0.0} MB/s" : "") : "");
                    // The order value starts at long.MaxValue >> 1, so a stage line sorts after
                    // every log entry with the same time, as long as log ids stay below that
                    // value.
                    staged.Add((when, (long.MaxValue >> 1) + r.GetInt64(0), new RunLogLine(Fmt(when, whenText), "info", "stage", msg)));
                }
            }
            catch
            {
                // The timing table is extra detail; the log without it still explains the run.
            }
        }

        // At most 5,000 lines, in time order.
        return staged.OrderBy(x => x.When).ThenBy(x => x.Order).Take(5000).Select(x => x.Line).ToList();
    }

    /// <summary>
    /// Text that does not parse becomes DateTime.MinValue, which sorts first. Fmt then shows the
    /// raw text.
    /// </summary>
    private static DateTime ParseUtc(string? s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;

    private static string Fmt(DateTime d, string? raw) => d == DateTime.MinValue ? raw ?? "" : d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The remote run key of a local backup set: "e" plus its execution id, or null when it is unknown.</summary>
    private static string? RunKeyOfLocalSet(long setId)
    {
        try
        {
            using var con = VelocityDb.Open(null, false);
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT execution_id FROM backup_sets WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", setId);
            var value = cmd.ExecuteScalar();
            return value is null or DBNull ? null : "e" + Convert.ToInt64(value);
        }
        catch
        {
            return null;
        }
    }

    // ---- plumbing ------------------------------------------------------------------------

    private static T Run<T>(Func<Task<T>> call)
    {
        // Task.Run keeps the wait off the caller's synchronisation context, so blocking on the
        // result cannot deadlock on it.
        try { return Task.Run(call).GetAwaiter().GetResult(); }
        catch (DriveApiException ex)
        {
            // A 401 drops the connection, so the next call gets a new token.
            if (ex.Status == 401) WeltalioDriveConnection.Reset(); // the token was rejected, not the network failed
            throw new IOException("Weltalio Drive: " + ex.Message, ex);
        }
        catch (HttpRequestException ex) { throw new IOException("Weltalio Drive is not reachable: " + ex.Message, ex); }
    }

    /// <summary>
    /// " \\a\\b\\ " becomes "a/b". An empty or null path becomes the root, "".
    /// </summary>
    private static string Norm(string? path) => (path ?? "").Replace('\\', '/').Trim().Trim('/');

    private static string Leaf(string key)
    {
        var i = key.LastIndexOf('/');
        return i >= 0 ? key[(i + 1)..] : key;
    }

    private static string? Cut(string? v, int max) => v == null ? null : v.Length <= max ? v : v[..max];

    private static string ChangeExt(string path, string ext)
    {
        var slash = path.LastIndexOf('/');
        var dot = path.LastIndexOf('.');
        // Only a dot after the last slash counts as an extension: "a.b/c" becomes
        // "a.b/c.manifest.json".
        var stem = dot > slash ? path[..dot] : path;
        return stem + (ext.StartsWith('.') ? ext : "." + ext);
    }

    /// <summary>
    /// A scratch file in the configured staging folder, or in the temp folder when that
    /// cannot be used.
    /// </summary>
    private static string TempFile()
    {
        var name = "Velocity_dd_" + Guid.NewGuid().ToString("n") + ".tmp";
        try
        {
            var dir = VelocityPaths.EffectiveStaging();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
        catch
        {
            return Path.Combine(Path.GetTempPath(), name);
        }
    }

    public string Combine(params string[] parts)
    {
        var sb = new StringBuilder();
        // The result is absolute only when the first part starts with '/'. Empty parts are
        // skipped.
        bool absolute = parts.Length > 0 && (parts[0] ?? "").StartsWith('/');
        foreach (var p in parts)
        {
            if (string.IsNullOrEmpty(p)) continue;
            var x = p.Replace('\\', '/').Trim('/');
            if (x.Length == 0) continue;
            if (sb.Length > 0) sb.Append('/');
            sb.Append(x);
        }
        return (absolute ? "/" : "") + sb;
    }

    public string GetFileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var s = path.Replace('\\', '/').TrimEnd('/');
        var i = s.LastIndexOf('/');
        return i < 0 ? s : s[(i + 1)..];
    }

    public string GetDirectoryName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var s = path.Replace('\\', '/').TrimEnd('/');
        var i = s.LastIndexOf('/');
        if (i < 0) return "";
        // "/a" gives "/", and "a" gives "".
        return i == 0 ? "/" : s[..i];
    }

    public string ChangeExtension(string path, string newExtension)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var p = path.Replace('\\', '/');
        var slash = p.LastIndexOf('/');
        var dot = p.LastIndexOf('.');
        if (dot > slash) p = p[..dot];
        if (string.IsNullOrEmpty(newExtension)) return p;
        return p + (newExtension.StartsWith('.') ? newExtension : "." + newExtension);
    }

    public void Dispose()
    {
        if (_run != null) AbortRun("Velocity closed the destination before the run finished");
    }

    // ---- shared connection state -------------------------------------------------------

    private static readonly object IndexGate = new();
    /// <summary>
    /// These are shared by all instances and guarded by IndexGate.
    /// </summary>
    private static readonly Dictionary<long, SetInfo> SetCache = new();
    private static readonly HashSet<long> Released = new();
    /// <summary>
    /// Rebuild replaces these whole rather than changing them, so a reader outside the lock sees
    /// either the old index or the new one.
    /// </summary>
    private static Dictionary<string, FileRef> _files = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _dirs = new(StringComparer.OrdinalIgnoreCase);
    private static DateTime _builtAt = DateTime.MinValue;

    private static bool _registered;

    private sealed class FileRef
    {
        public long SetId;
        public long ArchiveId;
        public long Length;
        public DateTime Modified;
        public bool Sidecar;
        public string Key = "";
        public IReadOnlyList<VolumeInfo> Volumes = Array.Empty<VolumeInfo>();
    }

    private sealed class Session
    {
        public long SetId;
        public MachineInfo Machine = null!;
        public DriveKey Key = null!;
        public readonly Dictionary<string, FileRef> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Sidecars = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An archive written to a scratch file. Once committed, it is uploaded in volumes when the
    /// stream is disposed; the scratch file is removed either way.
    /// </summary>
    private sealed class UploadStream : FileStream, ICommittableStream
    {
        private readonly WeltalioDriveStorageProvider _owner;
        private readonly string _key;
        private readonly string _temp;
        private bool _committed, _done;
        private CancellationToken _ct;

        public UploadStream(WeltalioDriveStorageProvider owner, string key, string temp)
            : base(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20)
        {
            _owner = owner; _key = key; _temp = temp;
        }

        public void Commit(CancellationToken ct) { _committed = true; _ct = ct; }

        protected override void Dispose(bool disposing)
        {
            // The handle is closed first, so UploadFile can reopen the scratch file and it can
            // then be deleted.
            base.Dispose(disposing);
            // The upload runs once, and only on an explicit dispose, never from a finaliser.
            if (!disposing || _done) return;
            _done = true;
            try
            {
                // A stream disposed without Commit is dropped, and nothing is uploaded.
                if (_committed) _owner.UploadFile(_key, _temp, _ct);
            }
            finally
            {
                try { File.Delete(_temp); } catch { /* ignored */ }
            }
        }
    }

    private sealed class SidecarStream : MemoryStream, ICommittableStream
    {
        private readonly WeltalioDriveStorageProvider _owner;
        private readonly string _key;
        private bool _committed, _done;

        public SidecarStream(WeltalioDriveStorageProvider owner, string key) { _owner = owner; _key = key; }

        public void Commit(CancellationToken ct) => _committed = true;

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_done)
            {
                _done = true;
                // Sidecar content is kept only while a run is open, and a later write of the same
                // key replaces it.
                if (_committed && _owner._run != null)
                    _owner._run.Sidecars[_key] = Encoding.UTF8.GetString(ToArray());
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>A read only window of a given length over another stream, from its current position.</summary>
    private sealed class SliceStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _size;
        private long _left;

        public SliceStream(Stream inner, long size) { _inner = inner; _size = size; _left = size; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_left <= 0) return 0;
            // count is an int, so the minimum with _left always fits the cast.
            var read = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _size;

        public override long Position
        {
            get => _size - _left;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private void UploadFile(string key, string localPath, CancellationToken ct)
    {
        var run = _run ?? throw new IOException("Weltalio Drive: the backup run is no longer open.");
        var length = new FileInfo(localPath).Length;
        // Volumes are never smaller than 16 MiB. With 16 MiB, a 40 MiB file gives 3 volumes of 16,
        // 16 and 8 MiB.
        var volume = Math.Max(16 * MiB, run.Machine.VolumeBytes);
        var count = Math.Max(1L, (length + volume - 1) / volume);
        // Below 1000 volumes, so the short casts below cannot overflow.
        if (count > 999) throw new IOException($"Weltalio Drive: {Leaf(key)} is too large ({length:n0} bytes) for one archive.");

        var archive = Run(() => Api.AddArchiveAsync(run.SetId, new AddArchiveRequest(key, null, (short)count), ct));

        // Volumes that an earlier attempt already stored are kept and skipped: the retry
        // uploads only what is missing.
        var done = archive.Volumes
            .Where(v => v.State is VolumeStates.Uploaded or VolumeStates.Verified)
            .Select(v => v.Seq).ToHashSet();

        for (int seq = 0; seq < count; seq++)
        {
            ct.ThrowIfCancellationRequested();
            if (done.Contains((short)seq)) continue;

            // volume is a long, so the offset is computed in 64 bits.
            var offset = seq * volume;
            var len = Math.Min(volume, length - offset);
            // Each volume opens its own stream, so a failed volume leaves no open handle behind.
            using var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            fileStream.Position = offset;
            using var slice = new SliceStream(fileStream, len);

            // Timed and reported per volume: this is what tells you whether the path to Weltalio Drive
            // or the server is the slow part of a backup (the run log already has the total).
            var took = Stopwatch.StartNew();
            var result = Run(() => _transfer.UploadVolumeAsync(run.SetId, archive.ArchiveId, (short)seq, slice, len, run.Key, null, ct));
            Note($"Uploaded {Leaf(key)} volume {seq + 1}/{count}: {Mb(len)} ({Mb(result.Bytes)} encrypted) in {took.Elapsed.TotalSeconds:0.0} s{Rate(result.Bytes, took.Elapsed)}, SHA-256 {(result.Sha256 ?? "").PadRight(16)[..16]}...");
        }
        if (done.Count > 0) Note($"{Leaf(key)}: {done.Count} volume(s) were already on Weltalio Drive from an earlier attempt and were kept");

        // The archive's volumes as the server recorded them.
        var refreshed = Run(() => Api.GetSetAsync(run.SetId, ct)).Archives.FirstOrDefault(x => string.Equals(Norm(x.Name), key, StringComparison.OrdinalIgnoreCase));
        // Length is the local plain size, not PlainLength. Volumes is empty when the server lists
        // no archive with this name.
        run.Files[key] = new FileRef { Key = key, SetId = run.SetId, ArchiveId = archive.ArchiveId, Volumes = refreshed?.Volumes ?? Array.Empty<VolumeInfo>(), Length = length, Modified = DateTime.UtcNow };
    }
}
