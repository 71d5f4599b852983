using Velocity.Licensing.Models;

namespace Velocity.Licensing;

// What the rest of the app hears back from each licence API call: either the
// activation result or a failure code with its details.
public sealed class LicenseApiResult
{
    public const string HttpErrorCode = "http_error";
    public LicenseResult Result { get; init; }
    public string ErrorCode { get; init; }
    public string ErrorMessage { get; init; }
    public string RequestId { get; init; }
    public System.Collections.Generic.Dictionary<string, string[]> Details { get; init; }

    /// <summary>
    /// Convenience accessor for the first value of a ValidationProblem detail
    /// field (e.g. <c>Detail("Username")</c>). Returns null when absent.
    /// </summary>
    public string Detail(string key)
    {
        // A whitespace-only first value is treated as absent, like a missing key or an empty
        // array.
        if (Details != null && Details.TryGetValue(key, out var arr) && arr?.Length > 0)
            return string.IsNullOrWhiteSpace(arr[0]) ? null : arr[0];
        return null;
    }
    public bool IsTransportFailure { get; init; }
    public int StatusCode { get; init; }
    public int RetryAfterSeconds { get; init; }

    /// <summary>
    /// Depends only on Result; anything built by Error or Transport has Result null.
    /// </summary>
    public bool Ok => Result != null;

    public static LicenseApiResult Success(LicenseResult r) => new() { Result = r };
    // RetryAfterSeconds is left at the default of 0 by callers that have no
    // retry delay to report.
    public static LicenseApiResult Error(string code, string message = null,
        string requestId = null, System.Collections.Generic.Dictionary<string, string[]> details = null,
        int retryAfterSeconds = 0, int statusCode = 0)
        => new()
        {
            ErrorCode = code,
            ErrorMessage = message,
            RequestId = requestId,
            Details = details,
            RetryAfterSeconds = retryAfterSeconds,
            StatusCode = statusCode
        };
    /// <summary>
    /// Transport failures carry no HTTP status: StatusCode stays 0, RetryAfterSeconds 0, ErrorCode
    /// "unreachable".
    /// </summary>
    public static LicenseApiResult Transport(string message)
        => new() { ErrorCode = "unreachable", ErrorMessage = message, IsTransportFailure = true };
}
