using System.Net.Http.Headers;

namespace Weltalio.Drive.Client;

/// <summary>
/// Stamps whatever bearer the client's source hands over (<see cref="DriveClient"/>). Asked per
/// request rather than once, so a long transfer that outlives a token picks up a fresh one.
/// </summary>
internal sealed class BearerHandler : DelegatingHandler
{
    private readonly Func<CancellationToken, Task<string>> _bearer;

    public BearerHandler(Func<CancellationToken, Task<string>> bearer) => _bearer = bearer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The token is fetched on every request, so a cached source can renew it between parts of
        // a long transfer.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _bearer(ct));
        return await base.SendAsync(request, ct);
    }
}
