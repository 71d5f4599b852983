/*
 * Immutable record contracts that describe a request to begin a set and an archive with its
 * volumes; record equality compares values, but the nested Volumes list compares with the list's
 * own Equals.
 */
using System;
using System.Collections.Generic;

namespace Weltalio.Drive.Contracts;

#pragma warning disable CS1591, CA1720, CA1508, CA1020

/// <summary>
/// Both coverage bounds are nullable, so either end of the covered time range can be left unset.
/// </summary>
public sealed record BeginSetRequest(
    JobRef Job,
    string RunKey,
    byte SetType,
    string BaseRunKey,
    string ChainId,
    long EstimatedBytes,
    long SourceBytes,
    int FileCount,
    DateTime? CoversFrom,
    DateTime? CoversTo);

public sealed record VolumeInfo(long VolumeId, short Seq, long Bytes, byte State, string Sha256);

public sealed record ArchiveInfo(
    long ArchiveId, string Name, string DbName, short VolumeCount, long Bytes,
    IReadOnlyList<VolumeInfo> Volumes);
