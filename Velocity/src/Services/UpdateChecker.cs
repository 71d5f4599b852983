namespace Velocity.Services;

/// <summary>Result of an update check.</summary>
public sealed class UpdateCheckResult
{
    public UpdateOutcome Outcome { get; }
    /// <summary>
    /// Info can be null; Detail defaults to an empty string.
    /// </summary>
    public UpdateInfo? Info { get; }
    public string Detail { get; }

    public UpdateCheckResult(UpdateOutcome outcome, UpdateInfo? info = null, string detail = "")
    {
        Outcome = outcome; Info = info; Detail = detail;
    }
}

/// <summary>An update manifest: a versioned offer with trust fields.</summary>
public sealed class UpdateInfo
{
    public System.Version Version { get; }
    public string Url { get; }
    public string Sha256 { get; }
    public bool Mandatory { get; }
    public string Notes { get; }

    /// <summary>
    /// Without arguments, SizeBytes is 0 and KeyId and Signature are null.
    /// </summary>
    public long SizeBytes { get; }          // size of the offer
    public string? KeyId { get; }           // id of the signing key
    public string? Signature { get; }           // manifest signature
    public string Channel { get; } // normalized delivery channel

    public UpdateInfo(System.Version version, string url, string sha256, bool mandatory, string notes,
        long sizeBytes = 0, string? keyId = null, string? signature = null, string channel = "stable")
    {
        Version = version; Url = url; Sha256 = sha256; Mandatory = mandatory; Notes = notes;
        SizeBytes = sizeBytes; KeyId = keyId; Signature = signature;
        // Channel is always stored normalized, including the "stable" default, so comparisons
        // never see the raw value.
        Channel = Velocity.Services.ReleaseTrust.NormalizeChannel(channel);
    }
}
