namespace Weltalio.Drive.Contracts;

/// <summary>Standard error envelope returned with 4xx/5xx HTTP codes.</summary>
public sealed record ApiProblem(string Error, string Message);

/// <summary>Registration data of a machine agent.</summary>
public sealed record RegisterMachineRequest(
    string MachineHash, string? HostName, string? OsName, string? VelocityVersion);

/// <summary>Allocation, quota usage, part size and segment size for the machine's customer.</summary>
public sealed record MachineInfo(
    long MachineId,
    int TenantId,
    int CustomerId,
    string CustomerName,
    byte EncryptionMode,
    long AllocatedBytes,
    long UsedBytes,
    long ReservedBytes,
    long FreeBytes,
    long VolumeBytes,
    int PartBytes,
    int SegmentBytes)
{
    /// <summary>
    /// Service state as known to agents:
    /// Active=1, Grace=2, Paused=3, Off=4 (<see cref="ServiceStates"/>).
    /// </summary>
    public byte ServiceState { get; init; } = ServiceStates.Active;

    /// <summary>State message (e.g. "Payment overdue — access suspended until payment is received.").</summary>
    public string? ServiceMessage { get; init; }

    /// <summary>Next planned write state; null when no change is planned.</summary>
    public byte? NextServiceState { get; init; }

    /// <summary>
    /// Nullable like NextServiceState, and the record does not require the two to be set together.
    /// </summary>
    public DateTime? NextServiceChangeAt { get; init; }
}

/// <summary>Known values of <see cref="MachineInfo.ServiceState"/>.</summary>
public static class ServiceStates
{
    /// <summary>
    /// Any byte outside these values blocks back-ups but still allows restores, because CanBackUp
    /// lists the allowed states while CanRestore excludes only Off.
    /// </summary>
    public const byte Active = 1;
    public const byte Grace = 2;
    public const byte Paused = 3;
    /// <summary>
    /// Off is the only state that stops restores. Paused stops back-ups only.
    /// </summary>
    public const byte Off = 4;

    /// <summary>Back-ups only proceed in these states.</summary>
    public static bool CanBackUp(byte s) => s is Active or Grace;
    /// <summary>Restore works in every state except Off.</summary>
    public static bool CanRestore(byte s) => s != Off;
}

/// <summary>Current key of the tenant.</summary>
public sealed record TenantKeyResponse(int KeyVersion, string Key);

/// <summary>Backup job reference.</summary>
public sealed record JobRef(
    string Key,
    string Name,
    byte Kind,
    string DbName,
    short? RetentionDays);
