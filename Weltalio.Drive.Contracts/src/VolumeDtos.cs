/*
 * Immutable records that carry request and response data for uploading a volume in parts, getting
 * a manifest URL, committing or aborting a set, and fetching a download URL. They hold no logic of
 * their own.
 */
namespace Weltalio.Drive.Contracts;

// ----------------------------------------------------------------------
// Upload
// ----------------------------------------------------------------------

public sealed record PartUrlsRequest(int[] PartNumbers);

/// <summary>
/// One expiry time covers every URL in Parts.
/// </summary>
public sealed record PartUrlsResponse(
    IReadOnlyList<PartUrl> Parts,
    DateTime UrlsExpireAt);

public sealed record CompletedPart(int PartNumber, string ETag);

/// <summary>
/// The record does not check the hash string or the part list.
/// </summary>
public sealed record CompleteVolumeRequest(
    string Sha256,
    IReadOnlyList<CompletedPart> Parts);

// ----------------------------------------------------------------------
// Manifest
// ----------------------------------------------------------------------

public sealed record ManifestUrlRequest(long Bytes);

public sealed record UrlResponse(string Url, DateTime ExpiresAt);

// ----------------------------------------------------------------------
// Set + download
// ----------------------------------------------------------------------

public sealed record CommitSetRequest(string ManifestSha256);

/// <summary>
/// The record does not enforce any ordering between LockUntil and RetainUntil.
/// </summary>
public sealed record CommitSetResponse(
    long SetId,
    long StoredBytes,
    DateTime LockUntil,
    DateTime RetainUntil);

public sealed record AbortSetRequest(string Reason);

/// <summary>
/// Bytes and Sha256 travel with the URL, so a caller can compare them against what it downloads.
/// </summary>
public sealed record DownloadUrlResponse(
    string Url,
    long Bytes,
    string Sha256,
    DateTime ExpiresAt);
