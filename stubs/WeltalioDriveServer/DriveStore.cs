// Stand-in for the Weltalio Drive API's logic: machines, jobs, sets, archives, multipart volumes,
// manifest, commit, abort, expire, versioned tenant keys, download links, restore and run reports.
// Everything is answered from DriveData and the object files on disk, and answered again the same
// way when a client repeats a call, so a resumed run continues where it stopped.
using System.Security.Cryptography;
using System.Text.Json;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Stub;

/// <summary>A refusal in the API's envelope (<see cref="ApiProblem"/>).</summary>
internal sealed class DriveFault(int status, string error, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Error { get; } = error;
}

internal sealed record DriveOptions(
    string DataDir, int PartBytes, long VolumeBytes, long QuotaBytes,
    int LockDays, int RetainDays, int UrlMinutes, int KeyDays);

internal sealed class DriveStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly object _gate = new();
    private readonly DriveData _data;
    private readonly string _statePath;

    public DriveStore(DriveOptions options)
    {
        Options = options;
        Directory.CreateDirectory(Path.Combine(options.DataDir, "objects"));
        Directory.CreateDirectory(Path.Combine(options.DataDir, "parts"));
        _statePath = Path.Combine(options.DataDir, "state.json");
        _data = File.Exists(_statePath)
            ? JsonSerializer.Deserialize<DriveData>(File.ReadAllText(_statePath), Json) ?? new DriveData()
            : new DriveData();
    }

    public DriveOptions Options { get; }
    public byte[] UrlSecret => Convert.FromBase64String(_data.UrlSecret);

    public string ObjectPath(string name) => Path.Combine(Options.DataDir, "objects", name);
    public string PartDir(StoredVolume v) => Path.Combine(Options.DataDir, "parts", v.Id + "-" + v.UploadId);

    /// <summary>Runs one API call for the bearer's tenant under the store's lock and saves after it.</summary>
    public T Call<T>(string? bearer, Func<Tenant, T> call)
    {
        if (string.IsNullOrWhiteSpace(bearer))
            throw new DriveFault(401, "unauthorized", "A bearer token is required.");
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bearer)));
        lock (_gate)
        {
            var tenant = _data.Tenants.FirstOrDefault(t => t.TokenHash == hash);
            if (tenant is null)
                _data.Tenants.Add(tenant = new Tenant { Id = (int)NextId(), TokenHash = hash });
            var result = call(tenant);
            Save();
            return result;
        }
    }

    /// <summary>For the storage routes, which carry no bearer: the signature stood for it.</summary>
    public T Locked<T>(Func<T> call)
    {
        lock (_gate)
        {
            var result = call();
            Save();
            return result;
        }
    }

    private long NextId() => _data.NextId++;

    private void Save()
    {
        var tmp = _statePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_data, Json));
        File.Move(tmp, _statePath, true);
    }

    // ---- machine and keys ----

    public Machine MachineOf(Tenant t) =>
        _data.Machines.FirstOrDefault(m => m.TenantId == t.Id)
        ?? throw new DriveFault(404, "not_registered", "This device is not registered with Weltalio Drive.");

    public MachineInfo Register(Tenant t, RegisterMachineRequest r)
    {
        var m = _data.Machines.FirstOrDefault(x => x.TenantId == t.Id);
        if (m is null) _data.Machines.Add(m = new Machine { Id = NextId(), TenantId = t.Id });
        m.Hash = r.MachineHash;
        m.HostName = r.HostName;
        m.OsName = r.OsName;
        m.Version = r.VelocityVersion;
        return Info(t, m);
    }

    public MachineInfo Info(Tenant t, Machine m)
    {
        var sets = SetsOf(t).Where(s => s.State is not (SetStates.Deleted or SetStates.Expired)).ToList();
        var used = sets.Sum(StoredBytes);
        var reserved = sets.Where(s => s.State == SetStates.Open).Sum(s => s.ReservedBytes);
        return new MachineInfo(m.Id, t.Id, t.Id, "Tenant " + t.Id, 1, Options.QuotaBytes, used, reserved,
            Math.Max(0, Options.QuotaBytes - used - reserved), Options.VolumeBytes, Options.PartBytes,
            DdFormat.DefaultSegmentSize);
    }

    /// <summary>The current key, or the one asked for; a key older than KeyDays is followed by a new version.</summary>
    public TenantKeyResponse Key(Tenant t, int? version)
    {
        var current = t.Keys.LastOrDefault();
        if (current is null || current.CreatedAt.AddDays(Options.KeyDays) <= DateTime.UtcNow)
            t.Keys.Add(current = new TenantKey
            {
                Version = (current?.Version ?? 0) + 1,
                Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                CreatedAt = DateTime.UtcNow,
            });
        var key = version is { } v ? t.Keys.FirstOrDefault(k => k.Version == v) : current;
        if (key is null) throw new DriveFault(404, "key_not_found", $"The tenant has no key v{version}.");
        return new TenantKeyResponse(key.Version, key.Key);
    }

    // ---- jobs and sets ----

    private IEnumerable<StoredSet> SetsOf(Tenant t)
    {
        var jobs = _data.Jobs.Where(j => _data.Machines.Any(m => m.Id == j.MachineId && m.TenantId == t.Id))
            .Select(j => j.Id).ToHashSet();
        return _data.Sets.Where(s => jobs.Contains(s.JobId));
    }

    private Job UpsertJob(Tenant t, JobRef r)
    {
        var m = MachineOf(t);
        var job = _data.Jobs.FirstOrDefault(j => j.MachineId == m.Id && j.Key == r.Key);
        if (job is null) _data.Jobs.Add(job = new Job { Id = NextId(), MachineId = m.Id, Key = r.Key });
        job.Name = r.Name;
        job.Kind = r.Kind;
        job.DbName = r.DbName;
        job.RetentionDays = r.RetentionDays;
        return job;
    }

    public JobList Jobs(Tenant t)
    {
        Sweep(t);
        var m = MachineOf(t);
        var jobs = _data.Jobs.Where(j => j.MachineId == m.Id).Select(j =>
        {
            var sets = _data.Sets.Where(s => s.JobId == j.Id).ToList();
            return new JobSummary(j.Id, j.Key, j.Name, j.Kind, j.DbName ?? "", sets.Sum(StoredBytes),
                j.LastRunAt, j.LastStatus, j.LastGoodAt, sets.Count);
        }).ToList();
        return new JobList(m.Id, m.HostName ?? "", jobs);
    }

    /// <summary>Newest first; the cursor is the last set id of the page before.</summary>
    public SetPage JobSets(Tenant t, string jobKey, byte? state, long? cursor, int limit)
    {
        var m = MachineOf(t);
        var job = _data.Jobs.FirstOrDefault(j => j.MachineId == m.Id && j.Key == jobKey)
                  ?? throw new DriveFault(404, "job_not_found", $"No job {jobKey} on this machine.");
        var page = _data.Sets.Where(s => s.JobId == job.Id && (state is null || s.State == state)
                                      && (cursor is null || s.Id < cursor))
            .OrderByDescending(s => s.Id).Take(limit + 1).ToList();
        var more = page.Count > limit;
        if (more) page.RemoveAt(limit);
        return new SetPage(job.Id, page.Select(Summary).ToList(), more ? page[^1].Id : null);
    }

    public StoredSet Set(Tenant t, long setId) =>
        SetsOf(t).FirstOrDefault(s => s.Id == setId)
        ?? throw new DriveFault(404, "set_not_found", $"Set {setId} does not exist.");

    private static StoredSet Open(StoredSet s) => s.State == SetStates.Open ? s
        : throw new DriveFault(409, "set_closed", $"Set {s.Id} is no longer open (state {s.State}).");

    /// <summary>The same job and run key give back the set already held, whatever its state.</summary>
    public SetInfo BeginSet(Tenant t, BeginSetRequest r)
    {
        var job = UpsertJob(t, r.Job);
        var set = _data.Sets.FirstOrDefault(s => s.JobId == job.Id && s.RunKey == r.RunKey);
        if (set is not null) return Info(set);

        var baseSet = r.BaseRunKey is null ? null
            : _data.Sets.FirstOrDefault(s => s.JobId == job.Id && s.RunKey == r.BaseRunKey && s.State == SetStates.Committed);
        set = new StoredSet
        {
            Id = NextId(), JobId = job.Id, RunKey = r.RunKey, BaseRunKey = baseSet?.RunKey,
            SetType = baseSet is null ? SetTypes.Full : r.SetType, State = SetStates.Open,
            BaseSetId = baseSet?.Id, KeyVersion = Key(t, null).KeyVersion,
            ReservedBytes = Math.Max(0, r.EstimatedBytes), SourceBytes = r.SourceBytes, FileCount = r.FileCount,
            StartedAt = DateTime.UtcNow, CoversFrom = r.CoversFrom, CoversTo = r.CoversTo,
        };
        set.ChainRootSetId = baseSet is null ? set.Id : baseSet.ChainRootSetId ?? baseSet.Id;
        set.ChainId = r.ChainId ?? baseSet?.ChainId ?? Guid.NewGuid().ToString("n");
        _data.Sets.Add(set);
        return Info(set);
    }

    /// <summary>The same name gives back the archive already held, with its volumes' states.</summary>
    public ArchiveInfo AddArchive(Tenant t, long setId, AddArchiveRequest r)
    {
        var set = Open(Set(t, setId));
        var a = set.Archives.FirstOrDefault(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
        if (a is null)
        {
            if (r.VolumeCount < 1) throw new DriveFault(400, "invalid_request", "An archive has at least one volume.");
            set.Archives.Add(a = new StoredArchive { Id = NextId(), Name = r.Name, DbName = r.DbName, VolumeCount = r.VolumeCount });
        }
        return Info(a);
    }

    public SetInfo Abort(Tenant t, long setId, string reason)
    {
        var set = Set(t, setId);
        if (set.State == SetStates.Open)
        {
            set.State = SetStates.Failed;
            set.AbortReason = reason;
            set.ReservedBytes = 0;
        }
        return Info(set);
    }

    public SetInfo Expire(Tenant t, long setId)
    {
        Set(t, setId).ExpireRequested = true;
        Sweep(t);
        return Info(Set(t, setId));
    }

    /// <summary>Deletes the objects of every set released for expiry whose lock and retention have ended.</summary>
    private void Sweep(Tenant t)
    {
        var now = DateTime.UtcNow;
        foreach (var s in SetsOf(t).Where(s => s.ExpireRequested && s.State == SetStates.Committed
                                               && s.LockUntil <= now && s.RetainUntil <= now))
        {
            foreach (var v in s.Archives.SelectMany(a => a.Volumes))
            {
                File.Delete(ObjectPath("v" + v.Id));
                v.State = VolumeStates.Deleted;
            }
            File.Delete(ObjectPath("m" + s.Id));
            s.State = SetStates.Deleted;
        }
    }

    public SetInfo SetLog(Tenant t, long setId, RunLogUpload log)
    {
        var set = Set(t, setId);
        set.Log = log.Lines?.ToList();
        return Info(set);
    }

    public CommitSetResponse Commit(Tenant t, long setId, string manifestSha)
    {
        var set = Set(t, setId);
        if (set.State == SetStates.Committed && string.Equals(set.ManifestSha, manifestSha, StringComparison.OrdinalIgnoreCase))
            return new CommitSetResponse(set.Id, StoredBytes(set), set.LockUntil!.Value, set.RetainUntil!.Value);
        Open(set);
        if (set.ManifestSha is null)
            throw new DriveFault(409, "manifest_missing", $"Set {set.Id} has no manifest yet.");
        if (!string.Equals(set.ManifestSha, manifestSha, StringComparison.OrdinalIgnoreCase))
            throw new DriveFault(400, "checksum_mismatch",
                $"The manifest of set {set.Id} has SHA-256 {set.ManifestSha}, not {manifestSha}.");
        foreach (var a in set.Archives)
        {
            var stored = a.Volumes.Count(v => v.State == VolumeStates.Uploaded);
            if (stored < a.VolumeCount)
                throw new DriveFault(409, "archive_incomplete", $"Archive {a.Name} has {stored} of {a.VolumeCount} volumes.");
        }

        var job = _data.Jobs.First(j => j.Id == set.JobId);
        var now = DateTime.UtcNow;
        set.State = SetStates.Committed;
        set.CommittedAt = now;
        set.ReservedBytes = 0;
        set.LockUntil = now.AddDays(Options.LockDays);
        set.RetainUntil = now.AddDays(job.RetentionDays ?? Options.RetainDays);
        job.LastRunAt = job.LastGoodAt = now;
        return new CommitSetResponse(set.Id, StoredBytes(set), set.LockUntil.Value, set.RetainUntil.Value);
    }

    // ---- volumes and manifest ----

    public (StoredSet Set, StoredVolume Volume) Volume(Tenant t, long setId, long volumeId)
    {
        var set = Set(t, setId);
        var v = set.Archives.SelectMany(a => a.Volumes).FirstOrDefault(x => x.Id == volumeId)
                ?? throw new DriveFault(404, "volume_not_found", $"Set {setId} has no volume {volumeId}.");
        return (set, v);
    }

    /// <summary>
    /// A volume already uploaded is reported so and not taken again. Otherwise the volume gets a
    /// new upload: parts of an earlier one are dropped.
    /// </summary>
    public StoredVolume BeginVolume(Tenant t, long setId, long archiveId, BeginVolumeRequest r)
    {
        var set = Open(Set(t, setId));
        var a = set.Archives.FirstOrDefault(x => x.Id == archiveId)
                ?? throw new DriveFault(404, "archive_not_found", $"Set {setId} has no archive {archiveId}.");
        if (r.Seq < 0 || r.Seq >= a.VolumeCount)
            throw new DriveFault(400, "invalid_request", $"Archive {a.Name} has no volume {r.Seq}.");
        if (r.Bytes < DdFormat.CipherLength(0))
            throw new DriveFault(400, "invalid_request", $"{r.Bytes} bytes is shorter than an empty DDE1 object.");

        var v = a.Volumes.FirstOrDefault(x => x.Seq == r.Seq);
        if (v is null) a.Volumes.Add(v = new StoredVolume { Id = NextId(), Seq = r.Seq, State = VolumeStates.Pending });
        if (v.State != VolumeStates.Pending) return v;
        if (v.UploadId.Length > 0 && Directory.Exists(PartDir(v))) Directory.Delete(PartDir(v), true);
        v.Bytes = r.Bytes;
        v.PartBytes = Options.PartBytes;
        v.UploadId = Guid.NewGuid().ToString("n");
        return v;
    }

    /// <summary>
    /// Joins the parts in order into the stored object. Each part must carry the ETag it was given,
    /// the object the declared length, and its SHA-256 the one the client computed.
    /// </summary>
    public VolumeInfo CompleteVolume(Tenant t, long setId, long volumeId, CompleteVolumeRequest r)
    {
        var (set, v) = Volume(t, setId, volumeId);
        var name = $"volume {v.Seq} of archive {set.Archives.First(a => a.Volumes.Contains(v)).Name} in set {set.Id}";
        if (v.State == VolumeStates.Uploaded && string.Equals(v.Sha256, r.Sha256, StringComparison.OrdinalIgnoreCase))
            return Info(v);
        Open(set);
        if (v.State != VolumeStates.Pending)
            throw new DriveFault(409, "volume_closed", $"The {name} is no longer open.");
        var numbers = r.Parts.Select(p => p.PartNumber).ToList();
        if (!numbers.SequenceEqual(Enumerable.Range(1, v.PartCount)))
            throw new DriveFault(400, "invalid_part", $"The {name} needs parts 1 to {v.PartCount} in order.");

        var target = ObjectPath("v" + v.Id);
        string sha;
        long length;
        using (var output = File.Create(target))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            foreach (var p in r.Parts)
            {
                var file = Path.Combine(PartDir(v), p.PartNumber.ToString());
                var bytes = File.Exists(file) ? File.ReadAllBytes(file) : null;
                if (bytes is null || !string.Equals(p.ETag.Trim('"'), Convert.ToHexString(MD5.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
                    throw new DriveFault(400, "invalid_part", $"Part {p.PartNumber} of the {name} is missing or has another ETag.");
                hash.AppendData(bytes);
                output.Write(bytes);
            }
            sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            length = output.Length;
        }
        if (length != v.Bytes || !string.Equals(sha, r.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(target);
            throw new DriveFault(400, "checksum_mismatch", length != v.Bytes
                ? $"The {name} holds {length:n0} bytes, not the {v.Bytes:n0} declared."
                : $"The {name} has SHA-256 {sha}, not {r.Sha256}.");
        }
        Directory.Delete(PartDir(v), true);
        v.State = VolumeStates.Uploaded;
        v.Sha256 = sha;
        return Info(v);
    }

    public StoredSet SetById(long setId) => _data.Sets.FirstOrDefault(s => s.Id == setId)
        ?? throw new DriveFault(404, "NoSuchKey", $"Set {setId} does not exist.");

    public StoredVolume PendingUpload(long volumeId, string uploadId) =>
        _data.Sets.SelectMany(s => s.Archives).SelectMany(a => a.Volumes)
            .FirstOrDefault(v => v.Id == volumeId && v.UploadId == uploadId && v.State == VolumeStates.Pending)
        ?? throw new DriveFault(404, "NoSuchUpload", $"Upload {uploadId} of volume {volumeId} is not open.");

    public void ExpectManifest(Tenant t, long setId, long bytes) => Open(Set(t, setId)).ManifestBytes = bytes;

    // ---- reports ----

    public RestoreReport StartRestore(Tenant t, StartRestoreRequest r)
    {
        foreach (var id in r.ChainSetIds.Append(r.SetId)) Set(t, id);
        var restore = new Restore { Id = NextId(), TenantId = t.Id, Request = r, State = RestoreStates.Running };
        _data.Restores.Add(restore);
        return new RestoreReport(restore.Id, restore.State);
    }

    public RestoreReport FinishRestore(Tenant t, long restoreId, FinishRestoreRequest r)
    {
        var restore = _data.Restores.FirstOrDefault(x => x.Id == restoreId && x.TenantId == t.Id)
                      ?? throw new DriveFault(404, "restore_not_found", $"Restore {restoreId} does not exist.");
        restore.Result = r;
        restore.State = r.Ok ? RestoreStates.Finished : RestoreStates.Failed;
        return new RestoreReport(restore.Id, restore.State);
    }

    public RunReportResult RunReport(Tenant t, RunReportRequest r)
    {
        var job = UpsertJob(t, r.Job);
        var run = new RunRecord { Id = NextId(), JobId = job.Id, Request = r, At = DateTime.UtcNow };
        _data.Runs.Add(run);
        job.LastRunAt = r.StartedAt ?? run.At;
        job.LastStatus = r.Outcome;
        return new RunReportResult(run.Id);
    }

    // ---- shapes ----

    private static long StoredBytes(StoredSet s) =>
        s.Archives.SelectMany(a => a.Volumes).Where(v => v.State == VolumeStates.Uploaded).Sum(v => v.Bytes)
        + (s.ManifestSha is null ? 0 : s.ManifestBytes);

    public static VolumeInfo Info(StoredVolume v) => new(v.Id, v.Seq, v.Bytes, v.State, v.Sha256!);

    private static ArchiveInfo Info(StoredArchive a) => new(a.Id, a.Name, a.DbName!, a.VolumeCount,
        a.Volumes.Where(v => v.State == VolumeStates.Uploaded).Sum(v => v.Bytes),
        a.Volumes.OrderBy(v => v.Seq).Select(Info).ToList());

    public static SetInfo Info(StoredSet s) => new(s.Id, s.JobId, s.RunKey, s.SetType, s.State, s.BaseSetId,
        s.ChainRootSetId, s.KeyVersion, s.ReservedBytes, StoredBytes(s), s.StartedAt, s.CommittedAt, null,
        s.LockUntil, s.RetainUntil, s.ManifestSha is not null, s.Archives.Select(Info).ToList());

    private static SetSummary Summary(StoredSet s) => new(s.Id, s.RunKey, s.BaseRunKey, s.ChainId, s.SetType,
        s.State, s.BaseSetId, s.ChainRootSetId, s.StartedAt, s.CommittedAt, s.CoversFrom, s.CoversTo,
        StoredBytes(s), s.SourceBytes, s.FileCount, s.KeyVersion, s.LockUntil, s.RetainUntil, s.ExpireRequested);
}
