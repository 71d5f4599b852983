using System.Collections.Generic;

namespace Velocity.Licensing.Models;

// The licence server's JSON, as LicenseClient writes it (web defaults, so camelCase) and reads it
// back (case-insensitive).

/// <summary>
/// What the licence server answers on activate, trial, heartbeat and token refresh. Only the
/// assertion is signed (Signature, KeyId); policy, licensee, tokens and announcement ride beside it.
/// </summary>
public sealed class LicenseResult
{
    public SignedAssertion? Assertion { get; set; }
    public string? Signature { get; set; }
    public string? KeyId { get; set; }
    public PolicyDto? Policy { get; set; }
    public LicenseeDto? Licensee { get; set; }
    public TokenDto? Tokens { get; set; }
    public AnnouncementDto? Announcement { get; set; }
    /// <summary>The server has remote tasks waiting for this machine.</summary>
    public bool TasksPending { get; set; }
}

/// <summary>The signed licence claim: which key, of what kind, in what state, for which product and machine.</summary>
public sealed class SignedAssertion
{
    public string? LicenseKey { get; set; }
    /// <summary>"TRIAL" for a trial; anything else is a paid licence.</summary>
    public string? LicenseType { get; set; }
    /// <summary>"active", "expired", "revoked" or "suspended".</summary>
    public string? Status { get; set; }
    public string? ProductCode { get; set; }
    public string? MachineHash { get; set; }
    public long ActivationId { get; set; }
    public DateTime IssuedUtc { get; set; }
    /// <summary>Null for a perpetual licence.</summary>
    public DateTime? ExpiryUtc { get; set; }
}

/// <summary>The server's grace and seat policy for a licence.</summary>
public sealed class PolicyDto
{
    public int PostExpiryGraceDays { get; set; }
    public int MaxActiveMachines { get; set; }
    /// <summary>How long a paid licence keeps working without the server confirming it.</summary>
    public int OfflineGraceDays { get; set; }
    /// <summary>The same allowance for a trial, counted in hours.</summary>
    public int TrialOfflineGraceHours { get; set; }

    /// <summary>Used when a cached licence carries no policy.</summary>
    public static PolicyDto Fallback() => new()
    {
        PostExpiryGraceDays = 14,
        MaxActiveMachines = 1,
        OfflineGraceDays = 7,
        TrialOfflineGraceHours = 24,
    };
}

public sealed class LicenseeDto
{
    public string? CustomerName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? TenantCode { get; set; }
}

public sealed class TokenDto
{
    public string AccessToken { get; set; } = "";
    /// <summary>Lifetime of the access token in seconds.</summary>
    public int ExpiresIn { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime RefreshExpiresUtc { get; set; }
}

/// <summary>The announcement a licensing response may carry, or an instruction to clear it.</summary>
public sealed class AnnouncementDto
{
    public string? AnnouncementId { get; set; }
    public bool Clear { get; set; }
    public string? Headline { get; set; }
    public string? Body { get; set; }
    public string? ImageUrl { get; set; }
    public string? ContentHash { get; set; }
    public DateTime? StartsUtc { get; set; }
    public DateTime? EndsUtc { get; set; }
    public int Priority { get; set; }
    public string? LinkUrl { get; set; }
    public string? MinClientVersion { get; set; }
}

// ── Request bodies ──────────────────────────────────────────────────

/// <summary>What every activate, trial, reset and heartbeat body says about this machine.</summary>
public abstract class MachineRequest
{
    public string MachineName { get; set; } = "";
    public string MachineIp { get; set; } = "";
    public CorroboratorSet? Corroborators { get; set; }
    public string ClientVersion { get; set; } = "";
}

public sealed class ActivateRequest : MachineRequest
{
    public string ProductCode { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string MachineHash { get; set; } = "";
    public bool ReplaceExisting { get; set; }
}

public sealed class TrialRequest : MachineRequest
{
    public string ProductCode { get; set; } = "";
    public string MachineHash { get; set; } = "";
    public string Email { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? CompanyName { get; set; }
}

public sealed class ResetRequest : MachineRequest
{
    public string ProductCode { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string MachineHash { get; set; } = "";
    public string? RequesterName { get; set; }
    public string? RequesterEmail { get; set; }
    public string? RequesterPhone { get; set; }
    public string? RequesterNote { get; set; }
}

public sealed class HeartbeatRequest : MachineRequest
{
    public string? CurrentAnnouncementId { get; set; }
    public DateTime? AnnouncementFetchedUtc { get; set; }
}

public sealed class RefreshRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class DeactivateRequest
{
    public string? Reason { get; set; }
}

// ── Answers ─────────────────────────────────────────────────────────

/// <summary>
/// The outcome of a reset request. The server's 2xx body gives Kind, AlreadyPending and Message;
/// the client fills Ok, StatusCode and, on a refusal, the error fields.
/// </summary>
public sealed class ResetRequestResult
{
    public bool Ok { get; set; }
    public string? Kind { get; set; }
    public bool AlreadyPending { get; set; }
    public string? Message { get; set; }
    public string? RequestId { get; set; }
    public int RetryAfterSeconds { get; set; }
    public int StatusCode { get; set; }
}

/// <summary>The error body of any non-2xx answer.</summary>
public sealed class ApiErrorDto
{
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? RequestId { get; set; }
    public Dictionary<string, string[]>? Details { get; set; }
    public int RetryAfterSeconds { get; set; }
}
