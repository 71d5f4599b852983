// Stand-in for the Weltalio Drive service's database (tenants, machines, jobs, sets, archives,
// volumes, tenant keys, restore and run reports). Kept as one JSON file, state.json, in the data
// folder; the stored objects lie beside it in objects/ and parts/.
using System.Security.Cryptography;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Stub;

internal sealed class DriveData
{
    public long NextId { get; set; } = 1;
    /// <summary>Signs presigned URLs; kept on disk so links survive a restart.</summary>
    public string UrlSecret { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public List<Tenant> Tenants { get; set; } = new();
    public List<Machine> Machines { get; set; } = new();
    public List<Job> Jobs { get; set; } = new();
    public List<StoredSet> Sets { get; set; } = new();
    public List<Restore> Restores { get; set; } = new();
    public List<RunRecord> Runs { get; set; } = new();
}

/// <summary>A bearer token stands for one device of its own tenant (the real service reads both
/// from the token's claims).</summary>
internal sealed class Tenant
{
    public int Id { get; set; }
    public string TokenHash { get; set; } = "";
    public List<TenantKey> Keys { get; set; } = new();
}

internal sealed class TenantKey
{
    public int Version { get; set; }
    public string Key { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

internal sealed class Machine
{
    public long Id { get; set; }
    public int TenantId { get; set; }
    public string Hash { get; set; } = "";
    public string? HostName { get; set; }
    public string? OsName { get; set; }
    public string? Version { get; set; }
}

internal sealed class Job
{
    public long Id { get; set; }
    public long MachineId { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public byte Kind { get; set; }
    public string? DbName { get; set; }
    public short? RetentionDays { get; set; }
    public DateTime? LastRunAt { get; set; }
    public byte? LastStatus { get; set; }
    public DateTime? LastGoodAt { get; set; }
}

internal sealed class StoredSet
{
    public long Id { get; set; }
    public long JobId { get; set; }
    public string RunKey { get; set; } = "";
    public string? BaseRunKey { get; set; }
    public string ChainId { get; set; } = "";
    public byte SetType { get; set; }
    public byte State { get; set; }
    public long? BaseSetId { get; set; }
    public long? ChainRootSetId { get; set; }
    public int KeyVersion { get; set; }
    public long ReservedBytes { get; set; }
    public long SourceBytes { get; set; }
    public int FileCount { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public DateTime? CoversFrom { get; set; }
    public DateTime? CoversTo { get; set; }
    public DateTime? LockUntil { get; set; }
    public DateTime? RetainUntil { get; set; }
    public bool ExpireRequested { get; set; }
    public long ManifestBytes { get; set; }
    public string? ManifestSha { get; set; }
    public string? AbortReason { get; set; }
    public List<RunLogLine>? Log { get; set; }
    public List<StoredArchive> Archives { get; set; } = new();
}

internal sealed class StoredArchive
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? DbName { get; set; }
    public short VolumeCount { get; set; }
    public List<StoredVolume> Volumes { get; set; } = new();
}

internal sealed class StoredVolume
{
    public long Id { get; set; }
    public short Seq { get; set; }
    public long Bytes { get; set; }
    public byte State { get; set; }
    public string? Sha256 { get; set; }
    public string UploadId { get; set; } = "";
    public int PartBytes { get; set; }
    public int PartCount => (int)Math.Max(1, (Bytes + PartBytes - 1) / PartBytes);
}

internal sealed class Restore
{
    public long Id { get; set; }
    public int TenantId { get; set; }
    public StartRestoreRequest Request { get; set; } = null!;
    public byte State { get; set; }
    public FinishRestoreRequest? Result { get; set; }
}

internal sealed class RunRecord
{
    public long Id { get; set; }
    public long JobId { get; set; }
    public RunReportRequest Request { get; set; } = null!;
    public DateTime At { get; set; }
}
