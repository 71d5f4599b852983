/*
 * Response records for starting a volume: each PartUrl pairs a part number with a URL.
 */
namespace Weltalio.Drive.Contracts;

public sealed record PartUrl(int PartNumber, string Url);

/// <summary>
/// UploadId, Parts and UrlsExpireAt are nullable, and the record does not tie them to
/// AlreadyUploaded.
/// </summary>
public sealed record BeginVolumeResponse(
    long VolumeId,
    bool AlreadyUploaded,
    string? UploadId,
    int PartBytes,
    int PartCount,
    IReadOnlyList<PartUrl>? Parts,
    DateTime? UrlsExpireAt);
