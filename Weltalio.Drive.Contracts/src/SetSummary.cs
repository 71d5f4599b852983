namespace Weltalio.Drive.Contracts;

/// <summary>One backup set as the client needs it.</summary>
public sealed record SetSummary(
    long SetId,
    string RunKey,
    string? BaseRunKey,
    string ChainId,
    byte SetType,
    byte State,
    long? BaseSetId,
    long? ChainRootSetId,
    DateTime StartedAt,
    DateTime? CommittedAt,
    DateTime? CoversFrom,
    DateTime? CoversTo,
    long StoredBytes,
    long SourceBytes,
    int FileCount,
    int KeyVersion,
    DateTime? LockUntil,
    DateTime? RetainUntil,
    bool ExpireRequested);
