// Stands in for the Google Drive v3 API (www.googleapis.com/drive/v3 and /upload/drive/v3), answering
// only the calls GoogleDriveStorageProvider makes through Google.Apis.Drive.v3: files.list (q, orderBy
// createdTime, pageSize, pageToken), files.create of a folder, files.create by resumable upload,
// files.get with alt=media, files.delete. It listens on 127.0.0.1 only and keeps the files on disk.
// The `fields` mask is not applied: the whole file resource is returned. No sign-in is checked.
// Start: dotnet run --project stubs/GoogleDriveServer -- --port 8790 --data /tmp/gdrive
// (port 0 picks a free one); it prints "listening on http://127.0.0.1:PORT/". Point a DriveService at it
// with BaseClientService.Initializer.BaseUri = "http://127.0.0.1:PORT/drive/v3/".
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using GoogleDriveServer;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(Arg("--port", "0"))));
builder.Services.AddRequestDecompression();   // the client gzips its JSON bodies
var app = builder.Build();
app.UseRequestDecompression();

var store = new DriveStore(Arg("--data", "gdrive-data"));
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

// Runs a handler and turns its failures into Drive's error body.
async Task<IResult> Drive(Func<Task<IResult>> handler)
{
    try { return await handler(); }
    catch (Exception ex) when (ex is DriveError or FormatException or JsonException)
    {
        var (code, reason) = ex is DriveError de ? (de.Code, de.Reason) : (400, "invalid");
        var error = new { code, message = ex.Message, errors = new[] { new { domain = "global", reason, message = ex.Message } } };
        return Results.Json(new { error }, json, statusCode: code);
    }
}

object Resource(DriveItem f) => new
{
    kind = "drive#file", id = f.Id, name = f.Name, mimeType = f.MimeType, parents = f.Parents,
    size = f.MimeType == DriveStore.FolderMime ? null : f.Size.ToString(),   // int64 travels as a string
    createdTime = f.CreatedTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
    modifiedTime = f.ModifiedTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
    trashed = f.Trashed,
};

async Task<DriveItem> Metadata(HttpRequest req)
    => req.ContentLength == 0 ? new DriveItem() : await JsonSerializer.DeserializeAsync<DriveItem>(req.Body, json) ?? new DriveItem();

app.MapGet("/drive/v3/files", (HttpRequest req) => Drive(() =>
{
    var match = DriveQuery.Parse(req.Query["q"]);
    var order = ((string?)req.Query["orderBy"] ?? "createdTime").Trim();
    if (order != "createdTime") throw new FormatException("Invalid Value: orderBy (" + order + ")");
    var size = Math.Clamp(int.TryParse(req.Query["pageSize"], out var ps) ? ps : 100, 1, 1000);
    var token = (string?)req.Query["pageToken"];
    var skip = string.IsNullOrEmpty(token) ? 0 : int.TryParse(token, out var t) && t >= 0 ? t : throw new FormatException("Invalid Value: pageToken");
    var hits = store.Query(match);
    var next = skip + size < hits.Count ? (skip + size).ToString() : null;
    return Task.FromResult(Results.Json(new { kind = "drive#fileList", nextPageToken = next, files = hits.Skip(skip).Take(size).Select(Resource) }, json));
}));

app.MapPost("/drive/v3/files", (HttpRequest req) => Drive(async () => Results.Json(Resource(store.Create(await Metadata(req))), json)));

app.MapGet("/drive/v3/files/{id}", (string id, HttpRequest req) => Drive(() =>
{
    if (req.Query["alt"] != "media") throw new FormatException("Only alt=media is served here.");
    var f = store.Get(id);
    if (f.MimeType == DriveStore.FolderMime) throw new DriveError(403, "fileNotDownloadable", "Only files with binary content can be downloaded.");
    return Task.FromResult(Results.File(store.BlobPath(id), f.MimeType, enableRangeProcessing: true));
}));

app.MapDelete("/drive/v3/files/{id}", (string id) => Drive(() =>
{
    store.Delete(id);
    return Task.FromResult(Results.NoContent());
}));

// Resumable upload: the POST carries the metadata and opens a session; PUTs to the session URI carry the
// bytes with Content-Range "bytes a-b/total" (total "*" until the last chunk) or ask "bytes */total".
app.MapPost("/upload/drive/v3/files", (HttpRequest req, HttpResponse res) => Drive(async () =>
{
    if (req.Query["uploadType"] != "resumable") throw new FormatException("Only uploadType=resumable is served here.");
    long? total = long.TryParse(req.Headers["X-Upload-Content-Length"], out var n) ? n : null;
    var sid = store.BeginUpload(await Metadata(req), req.Headers["X-Upload-Content-Type"], total);
    res.Headers.Location = $"{req.Scheme}://{req.Host}/upload/drive/v3/files?uploadType=resumable&upload_id={sid}";
    return Results.Ok();
}));

app.MapPut("/upload/drive/v3/files", (HttpRequest req, HttpResponse res, CancellationToken ct) => Drive(async () =>
{
    var sid = (string?)req.Query["upload_id"] ?? throw new FormatException("upload_id is missing.");
    var header = (string?)req.Headers.ContentRange;
    if (header == null) await store.AppendAsync(sid, 0, req.ContentLength, req.Body, ct);
    else if (!ContentRangeHeaderValue.TryParse(header, out var range)) throw new FormatException("Invalid Content-Range: " + header);
    else if (range.HasRange) await store.AppendAsync(sid, range.From!.Value, range.Length, req.Body, ct);
    else if (range.HasLength) await store.AppendAsync(sid, store.Received(sid), range.Length, Stream.Null, ct);
    var done = store.TryFinish(sid);
    if (done != null) return Results.Json(Resource(done), json);
    var have = store.Received(sid);
    if (have > 0) res.Headers["Range"] = "bytes=0-" + (have - 1);
    return Results.StatusCode(308);
}));

await app.StartAsync();
Console.WriteLine("listening on " + app.Urls.First().TrimEnd('/') + "/");
await app.WaitForShutdownAsync();
