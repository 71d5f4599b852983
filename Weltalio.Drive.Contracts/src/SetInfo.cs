/*
 * Immutable record describing one set: its ids, byte-coded type and state, key version, byte
 * totals, timestamps, manifest flag and archive list.
 */
namespace Weltalio.Drive.Contracts;

/// <summary>
/// Nullable members such as BaseSetId and CommittedAt may be absent, and the record itself checks
/// no values.
/// </summary>
public sealed record SetInfo(
    long SetId,
    long JobId,
    string RunKey,
    byte SetType,
    byte State,
    long? BaseSetId,
    long? ChainRootSetId,
    int KeyVersion,
    long ReservedBytes,
    long StoredBytes,
    DateTime StartedAt,
    DateTime? CommittedAt,
    DateTime? HoldUntil,
    DateTime? LockUntil,
    DateTime? RetainUntil,
    bool HasManifest,
    IReadOnlyList<ArchiveInfo> Archives);
