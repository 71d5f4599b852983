using System.Net.Http.Json;
using System.Text.Json;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Client;

/// <summary>
/// The Weltalio Drive API: machines, jobs, sets, archives, volumes, keys and reports, each call
/// one route under <c>{baseUrl}/v1/</c> with the storage token as bearer. Presigned storage URLs
/// are reached through <see cref="Storage"/>, which sends no token. A non-2xx answer becomes a
/// <see cref="DriveApiException"/> from the API's <see cref="ApiProblem"/> body.
/// </summary>
public sealed class DriveClient
{
    /// <summary>camelCase, case-insensitive: the shape of every body the API sends and takes.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _api;

    public DriveClient(string baseUrl, StorageTokenSource tokens) : this(baseUrl, tokens.GetAsync) { }

    /// <param name="baseUrl">The API root, e.g. <c>http://127.0.0.1:5087</c>.</param>
    /// <param name="bearer">Hands over the storage token for each request.</param>
    public DriveClient(string baseUrl, Func<CancellationToken, Task<string>> bearer)
    {
        _api = new HttpClient(new BearerHandler(bearer) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
        };
    }

    /// <summary>For presigned URLs only: no bearer, and long enough for a large part.</summary>
    public HttpClient Storage { get; } = new() { Timeout = TimeSpan.FromMinutes(30) };

    // ---- machine ----

    public Task<MachineInfo> MachineAsync(CancellationToken ct = default) =>
        SendAsync<MachineInfo>(HttpMethod.Get, "v1/machine", null, ct);

    public Task<MachineInfo> RegisterAsync(RegisterMachineRequest request, CancellationToken ct = default) =>
        SendAsync<MachineInfo>(HttpMethod.Post, "v1/machine", request, ct);

    public async Task<DriveKey> KeyAsync(int? version = null, CancellationToken ct = default)
    {
        var key = await SendAsync<TenantKeyResponse>(HttpMethod.Get,
            version is { } v ? "v1/key?version=" + v : "v1/key", null, ct);
        return new DriveKey(key.KeyVersion, Convert.FromBase64String(key.Key));
    }

    // ---- jobs and sets ----

    public Task<JobList> JobsAsync(CancellationToken ct = default) =>
        SendAsync<JobList>(HttpMethod.Get, "v1/jobs", null, ct);

    /// <summary>Sets of one job, newest first; <paramref name="state"/> null lists every state.</summary>
    public Task<SetPage> JobSetsAsync(string jobKey, byte? state, long? cursor, int limit, CancellationToken ct = default) =>
        SendAsync<SetPage>(HttpMethod.Get, $"v1/jobs/{Uri.EscapeDataString(jobKey)}/sets?limit={limit}"
            + (state is { } s ? "&state=" + s : "") + (cursor is { } c ? "&cursor=" + c : ""), null, ct);

    public Task<SetInfo> GetSetAsync(long setId, CancellationToken ct = default) =>
        SendAsync<SetInfo>(HttpMethod.Get, $"v1/sets/{setId}", null, ct);

    /// <summary>Opens the set of a run, or returns the one already held for the same job and run key.</summary>
    public Task<SetInfo> BeginSetAsync(BeginSetRequest request, CancellationToken ct = default) =>
        SendAsync<SetInfo>(HttpMethod.Post, "v1/sets", request, ct);

    public Task<ArchiveInfo> AddArchiveAsync(long setId, AddArchiveRequest request, CancellationToken ct = default) =>
        SendAsync<ArchiveInfo>(HttpMethod.Post, $"v1/sets/{setId}/archives", request, ct);

    public Task<CommitSetResponse> CommitAsync(long setId, string manifestSha256, CancellationToken ct = default) =>
        SendAsync<CommitSetResponse>(HttpMethod.Post, $"v1/sets/{setId}/commit", new CommitSetRequest(manifestSha256), ct);

    public Task<SetInfo> AbortAsync(long setId, string reason, CancellationToken ct = default) =>
        SendAsync<SetInfo>(HttpMethod.Post, $"v1/sets/{setId}/abort", new AbortSetRequest(reason), ct);

    public Task<SetInfo> ExpireAsync(long setId, CancellationToken ct = default) =>
        SendAsync<SetInfo>(HttpMethod.Post, $"v1/sets/{setId}/expire", null, ct);

    public Task<SetInfo> SetLogAsync(long setId, RunLogUpload log, CancellationToken ct = default) =>
        SendAsync<SetInfo>(HttpMethod.Post, $"v1/sets/{setId}/log", log, ct);

    // ---- volumes and manifest ----

    public Task<BeginVolumeResponse> BeginVolumeAsync(long setId, long archiveId, BeginVolumeRequest request,
        CancellationToken ct = default) =>
        SendAsync<BeginVolumeResponse>(HttpMethod.Post, $"v1/sets/{setId}/archives/{archiveId}/volumes", request, ct);

    public Task<PartUrlsResponse> PartUrlsAsync(long setId, long volumeId, int[] parts, CancellationToken ct = default) =>
        SendAsync<PartUrlsResponse>(HttpMethod.Post, $"v1/sets/{setId}/volumes/{volumeId}/part-urls",
            new PartUrlsRequest(parts), ct);

    public Task<VolumeInfo> CompleteVolumeAsync(long setId, long volumeId, CompleteVolumeRequest request,
        CancellationToken ct = default) =>
        SendAsync<VolumeInfo>(HttpMethod.Post, $"v1/sets/{setId}/volumes/{volumeId}/complete", request, ct);

    public Task<UrlResponse> ManifestUrlAsync(long setId, long bytes, CancellationToken ct = default) =>
        SendAsync<UrlResponse>(HttpMethod.Post, $"v1/sets/{setId}/manifest-url", new ManifestUrlRequest(bytes), ct);

    public Task<DownloadUrlResponse> VolumeDownloadAsync(long setId, long volumeId, CancellationToken ct = default) =>
        SendAsync<DownloadUrlResponse>(HttpMethod.Get, $"v1/sets/{setId}/volumes/{volumeId}/download", null, ct);

    public Task<DownloadUrlResponse> ManifestDownloadAsync(long setId, CancellationToken ct = default) =>
        SendAsync<DownloadUrlResponse>(HttpMethod.Get, $"v1/sets/{setId}/manifest/download", null, ct);

    // ---- reports ----

    public Task<RestoreReport> StartRestoreAsync(StartRestoreRequest request, CancellationToken ct = default) =>
        SendAsync<RestoreReport>(HttpMethod.Post, "v1/restores", request, ct);

    public Task<RestoreReport> FinishRestoreAsync(long restoreId, FinishRestoreRequest request, CancellationToken ct = default) =>
        SendAsync<RestoreReport>(HttpMethod.Post, $"v1/restores/{restoreId}/finish", request, ct);

    public Task<RunReportResult> RunReportAsync(RunReportRequest request, CancellationToken ct = default) =>
        SendAsync<RunReportResult>(HttpMethod.Post, "v1/runs", request, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var res = await _api.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            var status = (int)res.StatusCode;
            ApiProblem? problem = null;
            try { problem = JsonSerializer.Deserialize<ApiProblem>(text, Json); }
            catch (JsonException) { /* not the API's envelope; the status says enough */ }
            throw new DriveApiException(status, problem?.Error ?? "http_" + status,
                problem?.Message ?? $"Weltalio Drive answered HTTP {status}.");
        }
        return JsonSerializer.Deserialize<T>(text, Json)
               ?? throw new DriveApiException(502, "empty", $"Weltalio Drive sent no body for {path}.");
    }
}

/// <summary>An API or storage refusal: the HTTP status, the API's error code and its message.</summary>
public sealed class DriveApiException : Exception
{
    public DriveApiException(int status, string error, string message) : base(message)
    {
        Status = status;
        Error = error;
    }

    public int Status { get; }
    public string Error { get; }
}
