namespace Weltalio.Drive.Contracts;

/// <summary>One job on a machine.</summary>
public sealed record JobSummary(
    long JobId,
    string Key,
    string Name,
    byte Kind,
    string DbName,
    long StoredBytes,
    DateTime? LastRunAt,
    byte? LastStatus,
    DateTime? LastGoodAt,
    int Sets);           // set count

/// <summary>One machine with its jobs.</summary>
public sealed record JobList(
    long MachineId,
    string HostName,
    IReadOnlyList<JobSummary> Jobs);
