/*
 * Records for requesting URL links to chosen volumes, optionally with a manifest link.
 */
using System;
using System.Collections.Generic;

namespace Weltalio.Drive.Contracts;

public sealed record LinksRequest(long[] VolumeIds, bool Manifest);

public sealed record VolumeLink(long VolumeId, long ArchiveId, short Seq, string Url, long Bytes, string? Sha256);

/// <summary>
/// A single expiry time is given for the whole response, not one per link.
/// </summary>
public sealed record LinksResponse(long SetId, string ManifestUrl, IReadOnlyList<VolumeLink> Volumes, DateTime ExpiresAt);
