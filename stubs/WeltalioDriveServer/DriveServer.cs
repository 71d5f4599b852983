// Stand-in for the Weltalio Drive API and its S3-style object storage, on 127.0.0.1. The API
// routes are the ones Weltalio.Drive.Client's DriveClient calls (listed in the README); the
// storage routes are what its presigned URLs point at: multipart part PUTs answered with an ETag
// and checked against Content-MD5, the manifest PUT, and object GETs. A link past its expiry, or
// one whose signature does not match, is refused with 403. The bearer token is taken as given:
// the exchange that issues it (v1/storage/token) belongs to the licence server.
using System.Security.Cryptography;
using System.Text;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Stub;

public static class DriveServer
{
    /// <summary>
    /// Builds the server from command-line style arguments: <c>--urls</c>, <c>--data</c> (the
    /// folder for state and objects) and the optional sizes and periods read in
    /// <see cref="ReadOptions"/>.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var store = new DriveStore(ReadOptions(builder.Configuration));
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (DriveFault f)
            {
                // Storage routes send their errors through here too, so AccessDenied and BadDigest
                // arrive as a JSON ApiProblem. S3 answers such errors with an XML Error document.
                ctx.Response.StatusCode = f.Status;
                await ctx.Response.WriteAsJsonAsync(new ApiProblem(f.Error, f.Message));
            }
        });
        MapApi(app, store);
        MapStorage(app, store);
        return app;
    }

    private static DriveOptions ReadOptions(IConfiguration c) => new(
        Path.GetFullPath(c["data"] ?? "drive-data"),
        c.GetValue("part-bytes", 8 * 1024 * 1024),
        c.GetValue("volume-bytes", 64L * 1024 * 1024),
        c.GetValue("quota-gb", 1024L) << 30,
        c.GetValue("lock-days", 7),
        c.GetValue("retain-days", 30),
        c.GetValue("url-minutes", 15),
        c.GetValue("key-days", 90));

    private static string? Bearer(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    private static void MapApi(WebApplication app, DriveStore s)
    {
        var v1 = app.MapGroup("/v1");

        v1.MapGet("/machine", (HttpContext c) => s.Call(Bearer(c), t => s.Info(t, s.MachineOf(t))));
        v1.MapPost("/machine", (HttpContext c, RegisterMachineRequest r) => s.Call(Bearer(c), t => s.Register(t, r)));
        v1.MapGet("/key", (HttpContext c, int? version) => s.Call(Bearer(c), t => s.Key(t, version)));

        v1.MapGet("/jobs", (HttpContext c) => s.Call(Bearer(c), s.Jobs));
        v1.MapGet("/jobs/{jobKey}/sets", (HttpContext c, string jobKey, byte? state, long? cursor, int? limit) =>
            s.Call(Bearer(c), t => s.JobSets(t, jobKey, state, cursor, Math.Clamp(limit ?? 50, 1, 500))));

        v1.MapPost("/sets", (HttpContext c, BeginSetRequest r) => s.Call(Bearer(c), t => s.BeginSet(t, r)));
        v1.MapGet("/sets/{setId:long}", (HttpContext c, long setId) =>
            s.Call(Bearer(c), t => DriveStore.Info(s.Set(t, setId))));
        v1.MapPost("/sets/{setId:long}/archives", (HttpContext c, long setId, AddArchiveRequest r) =>
            s.Call(Bearer(c), t => s.AddArchive(t, setId, r)));
        v1.MapPost("/sets/{setId:long}/commit", (HttpContext c, long setId, CommitSetRequest r) =>
            s.Call(Bearer(c), t => s.Commit(t, setId, r.ManifestSha256)));
        v1.MapPost("/sets/{setId:long}/abort", (HttpContext c, long setId, AbortSetRequest r) =>
            s.Call(Bearer(c), t => s.Abort(t, setId, r.Reason)));
        v1.MapPost("/sets/{setId:long}/expire", (HttpContext c, long setId) =>
            s.Call(Bearer(c), t => s.Expire(t, setId)));
        v1.MapPost("/sets/{setId:long}/log", (HttpContext c, long setId, RunLogUpload r) =>
            s.Call(Bearer(c), t => s.SetLog(t, setId, r)));

        v1.MapPost("/sets/{setId:long}/archives/{archiveId:long}/volumes",
            (HttpContext c, long setId, long archiveId, BeginVolumeRequest r) => s.Call(Bearer(c), t =>
            {
                var v = s.BeginVolume(t, setId, archiveId, r);
                if (v.State != VolumeStates.Pending)
                    return new BeginVolumeResponse(v.Id, true, null, 0, 0, null, null);
                var urls = PartUrls(c, s, v, Enumerable.Range(1, v.PartCount));
                return new BeginVolumeResponse(v.Id, false, v.UploadId, v.PartBytes, v.PartCount, urls.Parts, urls.UrlsExpireAt);
            }));
        v1.MapPost("/sets/{setId:long}/volumes/{volumeId:long}/part-urls",
            (HttpContext c, long setId, long volumeId, PartUrlsRequest r) => s.Call(Bearer(c), t =>
            {
                var (_, v) = s.Volume(t, setId, volumeId);
                if (v.State != VolumeStates.Pending || r.PartNumbers.Any(n => n < 1 || n > v.PartCount))
                    throw new DriveFault(400, "invalid_part", $"Volume {volumeId} has no open parts {string.Join(",", r.PartNumbers)}.");
                return PartUrls(c, s, v, r.PartNumbers);
            }));
        v1.MapPost("/sets/{setId:long}/volumes/{volumeId:long}/complete",
            (HttpContext c, long setId, long volumeId, CompleteVolumeRequest r) =>
                s.Call(Bearer(c), t => s.CompleteVolume(t, setId, volumeId, r)));
        v1.MapPost("/sets/{setId:long}/manifest-url", (HttpContext c, long setId, ManifestUrlRequest r) =>
            s.Call(Bearer(c), t =>
            {
                s.ExpectManifest(t, setId, r.Bytes);
                var (url, expires) = Presign(c, s, "PUT", $"/storage/manifests/{setId}");
                return new UrlResponse(url, expires);
            }));
        v1.MapGet("/sets/{setId:long}/volumes/{volumeId:long}/download", (HttpContext c, long setId, long volumeId) =>
            s.Call(Bearer(c), t =>
            {
                var (_, v) = s.Volume(t, setId, volumeId);
                if (v.State != VolumeStates.Uploaded)
                    throw new DriveFault(409, "not_uploaded", $"Volume {volumeId} holds no object.");
                var (url, expires) = Presign(c, s, "GET", "/storage/objects/v" + v.Id);
                return new DownloadUrlResponse(url, v.Bytes, v.Sha256!, expires);
            }));
        v1.MapGet("/sets/{setId:long}/manifest/download", (HttpContext c, long setId) =>
            s.Call(Bearer(c), t =>
            {
                var set = s.Set(t, setId);
                if (set.ManifestSha is null || set.State == SetStates.Deleted)
                    throw new DriveFault(404, "manifest_missing", $"Set {setId} has no manifest.");
                var (url, expires) = Presign(c, s, "GET", "/storage/objects/m" + set.Id);
                return new DownloadUrlResponse(url, set.ManifestBytes, set.ManifestSha, expires);
            }));

        v1.MapPost("/restores", (HttpContext c, StartRestoreRequest r) => s.Call(Bearer(c), t => s.StartRestore(t, r)));
        v1.MapPost("/restores/{restoreId:long}/finish", (HttpContext c, long restoreId, FinishRestoreRequest r) =>
            s.Call(Bearer(c), t => s.FinishRestore(t, restoreId, r)));
        v1.MapPost("/runs", (HttpContext c, RunReportRequest r) => s.Call(Bearer(c), t => s.RunReport(t, r)));
    }

    private static PartUrlsResponse PartUrls(HttpContext c, DriveStore s, StoredVolume v, IEnumerable<int> parts)
    {
        var expires = DateTime.UtcNow;
        var list = parts.Select(n =>
        {
            var (url, at) = Presign(c, s, "PUT", $"/storage/parts/{v.Id}/{v.UploadId}/{n}");
            expires = at;
            return new PartUrl(n, url);
        }).ToList();
        return new PartUrlsResponse(list, expires);
    }

    // ---- object storage ----

    private static (string Url, DateTime ExpiresAt) Presign(HttpContext c, DriveStore s, string method, string path)
    {
        var expires = DateTimeOffset.UtcNow.AddMinutes(s.Options.UrlMinutes).ToUnixTimeSeconds();
        // The link carries only exp and sig, an HMAC-SHA256 over method, path and expiry second.
        // An S3 presigned URL carries the Signature Version 4 query parameters instead
        // (X-Amz-Algorithm, X-Amz-Credential, X-Amz-Date, X-Amz-Expires, X-Amz-Signature), so code
        // that reads those finds none here.
        return ($"{c.Request.Scheme}://{c.Request.Host}{path}?exp={expires}&sig={Sign(s, method, path, expires)}",
            DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime);
    }

    private static string Sign(DriveStore s, string method, string path, long expires) =>
        Convert.ToHexString(HMACSHA256.HashData(s.UrlSecret, Encoding.UTF8.GetBytes($"{method} {path} {expires}")));

    private static void CheckSigned(HttpContext c, DriveStore s)
    {
        long.TryParse(c.Request.Query["exp"], out var expires);
        var sig = Encoding.ASCII.GetBytes(c.Request.Query["sig"].ToString());
        var want = Encoding.ASCII.GetBytes(Sign(s, c.Request.Method, c.Request.Path, expires));
        if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || !CryptographicOperations.FixedTimeEquals(sig, want))
            throw new DriveFault(403, "AccessDenied", "The link has expired or its signature does not match.");
    }

    /// <summary>Streams a request body to a file, returning its length, MD5 and SHA-256; a Content-MD5 that differs refuses it.</summary>
    private static async Task<(long Length, string Md5, string Sha256)> Receive(HttpContext c, string path)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        await using (var file = File.Create(path))
        {
            var buffer = new byte[1 << 16];
            int n;
            while ((n = await c.Request.Body.ReadAsync(buffer)) > 0)
            {
                md5.AppendData(buffer, 0, n);
                sha.AppendData(buffer, 0, n);
                await file.WriteAsync(buffer.AsMemory(0, n));
                length += n;
            }
        }
        var digest = md5.GetHashAndReset();
        var sent = c.Request.Headers["Content-MD5"].ToString();
        if (sent.Length > 0 && sent != Convert.ToBase64String(digest))
        {
            File.Delete(path);
            throw new DriveFault(400, "BadDigest", "The Content-MD5 does not match the body.");
        }
        return (length, Convert.ToHexString(digest), Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant());
    }

    private static void MapStorage(WebApplication app, DriveStore s)
    {
        app.MapPut("/storage/parts/{volumeId:long}/{uploadId}/{part:int}",
            async (HttpContext c, long volumeId, string uploadId, int part) =>
            {
                CheckSigned(c, s);
                var tmp = Path.Combine(s.Options.DataDir, "parts", Guid.NewGuid().ToString("n") + ".tmp");
                var (length, md5, _) = await Receive(c, tmp);
                return s.Locked<IResult>(() =>
                {
                    try
                    {
                        var v = s.PendingUpload(volumeId, uploadId);
                        // A part longer than the volume's PartBytes is refused as soon as it is
                        // uploaded. S3 takes a single part of up to 5 GiB and only checks its 5
                        // MiB minimum for parts other than the last when the multipart upload is
                        // completed.
                        if (part < 1 || part > v.PartCount || length > v.PartBytes)
                            throw new DriveFault(400, "InvalidPart", $"Part {part} ({length} bytes) does not fit volume {volumeId}.");
                        Directory.CreateDirectory(s.PartDir(v));
                        File.Move(tmp, Path.Combine(s.PartDir(v), part.ToString()), true);
                    }
                    finally { File.Delete(tmp); }
                    c.Response.Headers.ETag = "\"" + md5.ToLowerInvariant() + "\"";
                    return TypedResults.Ok();
                });
            });

        app.MapPut("/storage/manifests/{setId:long}", async (HttpContext c, long setId) =>
        {
            CheckSigned(c, s);
            var tmp = s.ObjectPath("m" + setId + "." + Guid.NewGuid().ToString("n"));
            var (length, md5, sha) = await Receive(c, tmp);
            return s.Locked<IResult>(() =>
            {
                var set = s.SetById(setId);
                if (set.State != SetStates.Open || length != set.ManifestBytes)
                {
                    File.Delete(tmp);
                    throw new DriveFault(400, "InvalidRequest",
                        $"Set {setId} takes no manifest of {length} bytes (open: {set.State == SetStates.Open}, declared {set.ManifestBytes}).");
                }
                File.Move(tmp, s.ObjectPath("m" + setId), true);
                set.ManifestSha = sha;
                c.Response.Headers.ETag = "\"" + md5.ToLowerInvariant() + "\"";
                return TypedResults.Ok();
            });
        });

        app.MapGet("/storage/objects/{name}", (HttpContext c, string name) =>
        {
            CheckSigned(c, s);
            var path = s.ObjectPath(name);
            // Results.Stream is called without range processing, so a Range header still gets the
            // whole object with status 200. S3 answers such a request with 206 and only the bytes
            // asked for, and sends NoSuchKey as XML rather than JSON.
            return File.Exists(path)
                ? Results.Stream(File.OpenRead(path), "application/octet-stream")
                : Results.Json(new ApiProblem("NoSuchKey", $"Object {name} does not exist."), statusCode: 404);
        });
    }
}
