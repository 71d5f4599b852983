using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Weltalio.Drive.Client;

/// <summary>
/// Exchanges a device JWT for a storage-worker token: <c>POST {platform}/v1/storage/token</c>
/// with the device token in the Authorization header and an empty JSON object as the body.
///
/// This class talks to the Platform API, which lives outside Weltalio.Drive, so it is told the
/// platform's address and nothing else about it.
/// </summary>
public static class PlatformTokens
{
    public static async Task<StorageToken> ExchangeAsync(string platformBase, string deviceToken,
        HttpClient? http = null, CancellationToken ct = default)
    {
        // Only a client created here is disposed. A client passed in by the caller is left open.
        var own = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                platformBase.TrimEnd('/') + "/v1/storage/token");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
            req.Content = JsonContent.Create(new { });
            using var res = await http.SendAsync(req, ct);
            // The body is read before the status check, so an error body can supply the code and
            // message.
            var body = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
            {
                var code = "http_" + (int)res.StatusCode;
                var message = $"Platform API answered HTTP {(int)res.StatusCode}.";
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    // A JSON null leaves the status-based default in place.
                    if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString() ?? code;
                    if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
                }
                catch (JsonException)
                {
                    // Not the platform's shape; the status already says what happened.
                }
                throw new DriveApiException((int)res.StatusCode, code, message);
            }
            // A body of literal `null` deserializes to null and is reported as a 502.
            return JsonSerializer.Deserialize<StorageToken>(body, DriveClient.Json)
                   ?? throw new DriveApiException(502, "empty", "The Platform API returned no token.");
        }
        finally
        {
            if (own) http.Dispose();
        }
    }
}

/// <summary>
/// A storage-worker bearer that exchanges once and keeps it: asks the device for a token, trades
/// it at the Platform API, and reuses the trade until it is inside one minute of its own expiry.
/// </summary>
public sealed class StorageTokenSource
{
    private readonly string _platformBase;
    private readonly Func<CancellationToken, Task<string>> _deviceToken;
    private readonly HttpClient? _http;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private StorageToken? _current;
    private DateTime _expires = DateTime.MinValue;

    /// <param name="platformBase">The Platform API, e.g. <c>http://localhost:5081</c>.</param>
    /// <param name="deviceToken">Asks the device store for a current device token.</param>
    public StorageTokenSource(string platformBase, Func<CancellationToken, Task<string>> deviceToken,
        HttpClient? http = null)
    {
        _platformBase = platformBase;
        _deviceToken = deviceToken;
        _http = http;
    }

    /// <summary>The most recent exchange, whether or not it has since expired; null before the
    /// first call. For a caller that wants to look at the claims it was handed.</summary>
    public StorageToken? Current => _current;

    /// <summary>A current storage token, exchanging again only when the cached one is spent.</summary>
    public async Task<string> GetAsync(CancellationToken ct = default)
    {
        // The fast path skips the gate while the cached token is still live.
        if (_current is not null && DateTime.UtcNow < _expires)
            return _current.AccessToken;

        await _gate.WaitAsync(ct);
        try
        {
            // Checked again under the gate, since a caller that waited may find the token already
            // renewed.
            if (_current is null || DateTime.UtcNow >= _expires)
            {
                var device = await _deviceToken(ct);
                _current = await PlatformTokens.ExchangeAsync(_platformBase, device, _http, ct);
                // Renews 60 seconds early with a 30-second floor. A 3600 s token is kept for 3540
                // s, and a 60 s or 80 s token for 30 s.
                _expires = DateTime.UtcNow.AddSeconds(Math.Max(30, _current.ExpiresInSeconds - 60));
            }
            return _current.AccessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drops the cached token; the next <see cref="GetAsync"/> exchanges again.</summary>
    public void Invalidate() => _expires = DateTime.MinValue;
}

/// <summary>
/// The capability a storage worker answered with. <c>Scope</c> is space-delimited
/// (<c>"storage.read storage.write"</c>); <c>Audience</c> names the worker it is valid at.
/// </summary>
public sealed record StorageToken(string AccessToken, int ExpiresInSeconds, string Scope, string Audience,
    string LicenseStatus)
{
    /// <summary>The scope carries the ability to write.</summary>
    public bool CanWrite => Scope.Split(' ').Contains("storage.write");
}
