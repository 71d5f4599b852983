using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Google;
using Google.Apis.Drive.v3;
using Google.Apis.Download;
using Google.Apis.Upload;

namespace Velocity.Engine;

// A backup destination (and restore source) backed by Google Drive. The caller hands in
// an authorized DriveService. Drive is not a POSIX filesystem — files live under
// opaque IDs, not paths — so this adapter resolves the folder path to an ID chain,
// one segment at a time: '/A/B/c.zip' becomes base→A→B→'c.zip', with the folder IDs
// cached, starting at the configured base folder.
public sealed class GoogleDriveStorageProvider : IStorageProvider, IDisposable
{
    /// <summary>
    /// Drive marks a folder only by this MIME type, so every folder-versus-file test in this class
    /// compares against it.
    /// </summary>
    private const string FolderMime = "application/vnd.google-apps.folder";

    private readonly DriveService _svc;
    private readonly string _baseFolderName;
    private readonly string _describe;

    /// <summary>Folder ID of the base folder (see <see cref="BaseFolderId"/>), resolved lazily.</summary>
    private string? _baseFolderId;
    // path → folder ID cache, so a listing/job doesn't re-resolve every component.
    private readonly Dictionary<string, string> _dirIds = new(StringComparer.Ordinal);

    /// <summary>
    /// svc: an authorized Google Drive service. baseFolderName: where backups go — "Velocity" →
    /// My Drive/Velocity; but just "/" (or blank) → the My Drive ROOT (no folder created).
    /// </summary>
    public GoogleDriveStorageProvider(DriveService svc, string baseFolderName, string? describe = null)
    {
        _svc = svc ?? throw new ArgumentNullException(nameof(svc));
        _baseFolderName = (baseFolderName ?? "").Trim();
        // An explicit description takes precedence; otherwise it is derived from the base folder
        // name.
        _describe = !string.IsNullOrWhiteSpace(describe) ? describe! : RootIsMyDrive
            ? "Google Drive · My Drive" : "Google Drive · " + _baseFolderName;
    }

    public StorageKind Kind => StorageKind.GoogleDrive;
    public string Describe() => _describe;

    public bool Exists(string path)
    {
        // The base can only be a folder, so no file lookup is made for it.
        if (IsBase(path)) return BaseFolderId(create: false) != null;
        // The file lookup comes first. A path that names only a folder then costs a second
        // resolution.
        if (FindFile(path) != null) return true;
        return ResolveDirId(path, create: false) != null;
    }

    public StorageEntry? Stat(string path)
    {
        if (IsBase(path)) return BaseFolderId(false) != null ? new StorageEntry { Path = "/", Name = _baseFolderName, IsDirectory = true } : null;
        var file = FindFile(path);
        if (file != null) return ToEntry(path, file, isDir: false);
        // A folder reads back as a synthetic dir entry.
        return ResolveDirId(path, create: false) != null
            ? new StorageEntry { Path = Normalize(path), Name = GetFileName(path), IsDirectory = true }
            : null;
    }

    public IEnumerable<StorageEntry> List(string path, bool recursive)
    {
        var dirPath = Normalize(path);
        var dirId = ResolveDirId(dirPath, create: false);
        // A missing folder yields an empty sequence rather than throwing. Because this is an
        // iterator, no Drive call is made until enumeration starts.
        if (dirId == null) yield break;

        foreach (var child in ListUnder(dirId, dirPath, recursive))
            yield return child;
    }

    private IEnumerable<StorageEntry> ListUnder(string dirId, string dirPath, bool recursive)
    {
        foreach (var child in ListChildren(dirId))
        {
            var isDir = string.Equals(child.MimeType, FolderMime, StringComparison.Ordinal);
            var childPath = Combine(dirPath, child.Name);
            yield return ToEntry(childPath, child, isDir);
            // Depth-first: each folder's entry is yielded before its contents.
            if (recursive && isDir)
                foreach (var se in ListUnder(child.Id, childPath, recursive: true))
                    yield return se;
        }
    }

    public Stream OpenRead(string path)
    {
        var file = FindFile(path) ?? throw new FileNotFoundException("Google Drive: '" + Normalize(path) + "' was not found.", Normalize(path));
        var tmp = TempFile();
        try
        {
            using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            // The whole file is downloaded to disk before any stream is returned, so a read never
            // holds a Drive connection open. The using disposes the write handle before the reopen
            // below.
            var progress = _svc.Files.Get(file.Id).DownloadWithStatus(fs);
            // DownloadWithStatus reports failure through its result rather than by throwing.
            if (progress.Status == DownloadStatus.Failed)
                throw progress.Exception ?? new IOException("Google Drive download failed.");
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
        // DeleteOnClose removes the temp file when the caller disposes the returned stream.
        return new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    }

    public void EnsureDirectory(string path) => ResolveDirId(path, create: true);

    public Stream OpenWrite(string path)
    {
        var parent = GetDirectoryName(path);
        var name = GetFileName(path);
        // Missing parent folders are created immediately. The file itself appears on Drive only
        // when the returned stream is committed and disposed.
        var parentId = ResolveDirId(parent, create: true)
            ?? throw new IOException("Google Drive: could not resolve folder for '" + Normalize(path) + "'.");
        return new DriveUploadOnCloseStream(TempFile(), this, parentId, name);
    }

    public void Delete(string path)
    {
        // Drive allows same-named siblings, so the lookup is repeated (at most 20 times)
        // until no file with this path is found.
        for (var i = 0; i < 20; i++)
        {
            var f = FindFile(path);
            if (f == null) return;
            try { WithRetry(() => _svc.Files.Delete(f.Id).Execute()); }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound) { /* already gone */ }
        }
    }

    public string Combine(params string[] parts)
    {
        var sb = new StringBuilder();
        // Only the first part decides whether the result is absolute. Combine("/a/", "b\\c") gives
        // "/a/b/c", but Combine("", "/x") gives "x".
        var leading = parts.Length > 0 && parts[0]?.StartsWith("/") == true;
        foreach (var p in parts)
        {
            if (string.IsNullOrEmpty(p)) continue;
            var t = p.Replace('\\', '/').Trim('/');
            if (t.Length == 0) continue;
            if (sb.Length > 0) sb.Append('/');
            sb.Append(t);
        }
        var joined = sb.ToString();
        if (joined.Length == 0) return leading ? "/" : "";
        return leading ? "/" + joined : joined;
    }

    public string GetFileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var s = path.Replace('\\', '/').TrimEnd('/');
        var i = s.LastIndexOf('/');
        return i >= 0 ? s[(i + 1)..] : s;
    }

    public string GetDirectoryName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var s = path.Replace('\\', '/').TrimEnd('/');
        var i = s.LastIndexOf('/');
        if (i < 0) return "";
        // Examples: "/a" gives "/", "a" gives "", "/a/b/" gives "/a".
        return i == 0 ? "/" : s[..i];
    }

    public string ChangeExtension(string path, string newExtension)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var normalized = path.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        // A dot is an extension only if it comes after the last slash. "/v1.2/file" stays as it
        // is, while "a.zip" with ".manifest.json" becomes "a.manifest.json".
        var dot = normalized.LastIndexOf('.');
        if (dot > slash) normalized = normalized.Substring(0, dot);
        if (string.IsNullOrEmpty(newExtension)) return normalized;
        if (!newExtension.StartsWith(".")) newExtension = "." + newExtension;
        return normalized + newExtension;
    }

    public void Dispose()
    {
        try { _svc?.Dispose(); } catch { /* ignore */ }
    }

    // ---- path + Drive plumbing -------------------------------------------------

    /// <summary>True when path is the storage root (blank or "/").</summary>
    private static bool IsBase(string? path)
        => string.IsNullOrEmpty(path) || path!.Replace('\\', '/').Trim() is "" or "/";

    /// <summary>Normalize to an absolute '/'-separated path ("/" for root).</summary>
    private static string Normalize(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "/";
        var s = path!.Replace('\\', '/').Trim();
        if (s.Length == 0) return "/";
        // Example: "a/b/" becomes "/a/b", and "///" becomes "/".
        s = "/" + s.Trim('/');
        return s.Length == 0 ? "/" : s;
    }

    /// <summary>The folder ID of the base folder that backups/restores live under, created directly
    /// under the Drive root. A blank or "/" base → the Drive root itself. Created on demand (when
    /// create is set) and memoized.</summary>
    private string? BaseFolderId(bool create)
    {
        if (_baseFolderId != null) return _baseFolderId;
        // "root" is Drive's alias for the My Drive root folder ID.
        if (RootIsMyDrive) { _baseFolderId = "root"; return _baseFolderId; }
        var id = FindChildFolder("root", _baseFolderName);
        if (id == null && create) id = CreateFolderOrAdopt("root", _baseFolderName);
        // A null result is stored but not memoized, because the check above tests for non-null. So
        // a later create:true call can still find or make the folder.
        _baseFolderId = id;
        return id;
    }

    /// <summary>True when the configured base is just "/" or empty — use the Drive ROOT as-is.</summary>
    private bool RootIsMyDrive => string.IsNullOrWhiteSpace(_baseFolderName)
        || _baseFolderName == "/" || _baseFolderName == "\\";

    /// <summary>Resolve a remote folder path to its Drive folder ID, walking each component from the base
    /// folder; with create, missing folders are made. Cached per path. Null if any component is missing
    /// and create is false.</summary>
    private string? ResolveDirId(string path, bool create)
    {
        var target = Normalize(path);
        if (target == "/") return BaseFolderId(create);
        // Only resolved IDs are cached; every path that fails to resolve returns before reaching
        // the cache write.
        if (_dirIds.TryGetValue(target, out var cached)) return cached;

        var id = BaseFolderId(create);
        if (id == null) return null;
        // Each component costs one Drive query, or two plus a create when it is missing. That is
        // why resolved paths are cached.
        foreach (var part in target.Trim('/').Split('/'))
        {
            if (part.Length == 0) continue;
            var next = FindChildFolder(id, part);
            if (next == null)
            {
                if (!create) return null;
                next = CreateFolderOrAdopt(id, part);
            }
            id = next;
        }
        _dirIds[target] = id;
        return id;
    }

    /// <summary>The non-folder file at <paramref name="path"/>, or null (including a path that's a folder).</summary>
    private Google.Apis.Drive.v3.Data.File? FindFile(string path)
    {
        var dir = GetDirectoryName(path);
        var name = GetFileName(path);
        if (string.IsNullOrEmpty(name)) return null;
        var dirId = ResolveDirId(dir, create: false);
        if (dirId == null) return null;
        return FindChild(dirId, name, folder: false);
    }

    /// <summary>The first folder named <paramref name="name"/> directly under <paramref name="parentId"/>, or null.</summary>
    private string? FindChildFolder(string parentId, string name)
        => FindChild(parentId, name, folder: true)?.Id;

    /// <summary>The oldest child under <paramref name="parentId"/> with the given name (folder or not); null if absent.</summary>
    private Google.Apis.Drive.v3.Data.File? FindChild(string parentId, string name, bool folder)
    {
        var req = _svc.Files.List();
        // Drive's query language needs single quotes & backslashes escaped.
        req.Q = Quote(parentId) + " in parents and name = " + Quote(name)
            + " and trashed = false and " + (folder
                ? "mimeType = '" + FolderMime + "'"
                : "mimeType != '" + FolderMime + "'");
        req.Fields = "files(id,name,mimeType,size,modifiedTime)";
        // Only the first hit is used. The page just needs to be non-empty after ordering.
        req.PageSize = 10;
        req.SupportsAllDrives = false;
        // createdTime asc: when duplicate same-named siblings exist, the ORIGINAL folder wins,
        // so every write + listing lands on the same folder instead of flip-flopping per call.
        req.OrderBy = "createdTime";
        var res = WithRetry(() => req.Execute());
        return res.Files != null && res.Files.Count > 0 ? res.Files[0] : null;
    }

    /// <summary>Page through a folder's children.</summary>
    private IEnumerable<Google.Apis.Drive.v3.Data.File> ListChildren(string parentId)
    {
        string? pageToken = null;
        do
        {
            var req = _svc.Files.List();
            req.Q = Quote(parentId) + " in parents and trashed = false";
            req.Fields = "nextPageToken, files(id,name,mimeType,size,modifiedTime)";
            req.PageSize = 1000;
            req.PageToken = pageToken;
            req.SupportsAllDrives = false;
            var res = WithRetry(() => req.Execute());
            // A page without a files array is treated as empty, and null entries are skipped.
            foreach (var f in res.Files ?? new List<Google.Apis.Drive.v3.Data.File>())
                if (f != null) yield return f;
            // The loop stops when Drive returns no next-page token.
            pageToken = res.NextPageToken;
        } while (!string.IsNullOrEmpty(pageToken));
    }

    /// <summary>Create a folder under <paramref name="parentId"/> and return its ID.</summary>
    private string CreateFolder(string parentId, string name)
    {
        var meta = new Google.Apis.Drive.v3.Data.File
        {
            Name = name,
            MimeType = FolderMime,
            Parents = new List<string> { parentId },
        };
        var create = _svc.Files.Create(meta);
        create.Fields = "id";
        create.SupportsAllDrives = false;
        return WithRetry(() => create.Execute()).Id;
    }

    /// <summary>Create a folder — unless a race (a concurrent runner creating the same folder at
    /// the same instant) already produced one, in which case ours is deleted and theirs adopted.</summary>
    private string CreateFolderOrAdopt(string parentId, string name)
    {
        var mine = CreateFolder(parentId, name);
        try
        {
            var existing = FindChildFolder(parentId, name);
            if (existing != null && !string.Equals(existing, mine, StringComparison.Ordinal))
            {
                // The other creator's folder is older: ours is a late duplicate and is removed.
                try { _svc.Files.Delete(mine).Execute(); } catch { }
                return existing;
            }
        }
        catch { /* keep ours */ }
        return mine;
    }

    /// <summary>Runs a Drive call, retrying a few times on transient failures — rate limits
    /// (HTTP 429 / Drive's rate-limit 403s), 5xx server errors, and network hiccups — with a
    /// short backoff. Non-transient errors propagate at once; the final attempt's exception
    /// also propagates.</summary>
    private const int RetryAttempts = 3;
    private static T WithRetry<T>(Func<T> call)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return call(); }
            catch (Exception ex) when (attempt < RetryAttempts && IsTransientDriveError(ex))
            {
                // Waits 1 s after the first failure and 3 s after the second. The third failure
                // propagates, so at most 4 s of sleep is added per call.
                Thread.Sleep(attempt == 1 ? 1000 : 3000);
            }
        }
    }

    /// <summary>True for failures worth retrying: rate limits, 5xx, and transport-level errors.</summary>
    internal static bool IsTransientDriveError(Exception ex)
    {
        if (ex is GoogleApiException gae)
        {
            var code = (int)gae.HttpStatusCode;
            // Any 5xx status counts, including ones Drive never sends.
            if (code == 429 || code >= 500) return true;
            // A 403 is only retried when its message reports a rate limit.
            var text = (gae.Message ?? "").ToLowerInvariant();
            return code == 403 && (text.Contains("ratelimitexceeded") ||
                   text.Contains("userratelimitexceeded") || text.Contains("rate limit"));
        }
        // TaskCanceledException is included because HttpClient reports request timeouts that way.
        return ex is HttpRequestException || ex is IOException || ex is TaskCanceledException;
    }

    private static StorageEntry ToEntry(string path, Google.Apis.Drive.v3.Data.File f, bool isDir)
        => new()
        {
            Path = Normalize(path),
            Name = f.Name ?? "",
            IsDirectory = isDir,
            // Files without a byte size (folders, Google-native documents) report 0.
            Length = f.Size ?? 0,
            LastWriteUtc = ParseTime(f.ModifiedTimeRaw),
        };

    private static DateTime ParseTime(string? raw)
        => string.IsNullOrEmpty(raw) || !DateTimeOffset.TryParse(raw, null, DateTimeStyles.AdjustToUniversal, out var dto) ? DateTime.MinValue : dto.UtcDateTime;

    /// <summary>Quote a string for Drive's query language (single quotes, backslash-escaped).</summary>
    private static string Quote(string value)
    {
        // Backslashes are doubled before quotes are escaped; doing it the other way round would
        // double the backslash just added for each quote. Example: O'Brien becomes 'O\'Brien'.
        var esc = (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        return "'" + esc + "'";
    }

    /// <summary>A temp file under the Velocity staging directory (falls back to the system temp folder).</summary>
    private static string TempFile()
    {
        // The GUID in "n" format gives a unique 32-hex-digit name, so concurrent streams never
        // share a temp file.
        var name = "Velocity_gdrive_" + Guid.NewGuid().ToString("n") + ".tmp";
        try
        {
            string dir = Velocity.Services.VelocityPaths.EffectiveStaging();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
        catch { return Path.Combine(Path.GetTempPath(), name); }
    }

    // A Stream you upload to Drive when the write completes (i.e. on Dispose/Close). The caller
    // writes the archive into it; on close we hand the local temp file to Drive via a resumable
    // media upload, then delete the temp.
    /// <summary>
    /// Upload-on-close write stream. Only a committed stream is uploaded on disposal, using
    /// the cancellation token passed to <see cref="Commit"/>; an uncommitted one just
    /// deletes its temp file. The temp file is deleted after the upload either way.
    /// </summary>
    private sealed class DriveUploadOnCloseStream : FileStream, ICommittableStream
    {
        private readonly DriveService _svc;
        private readonly GoogleDriveStorageProvider _owner;
        private readonly string _parentId;
        private readonly string _name;
        private readonly string _tempPath;
        private bool _uploaded;
        private bool _committed;
        private CancellationToken _ct;

        public DriveUploadOnCloseStream(string tempPath, GoogleDriveStorageProvider owner, string parentId, string name)
            : base(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None)
        {
            _tempPath = tempPath;
            _owner = owner;
            _svc = owner._svc;
            _parentId = parentId;
            _name = name;
        }

        public void Commit(CancellationToken ct)
        {
            _committed = true;
            _ct = ct;
        }

        /// <summary>
        /// Closing the base stream first releases the FileShare.None handle, so the temp file can
        /// be reopened below for reading.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The _uploaded flag makes a second Dispose a no-op. A finalizer call (disposing
            // false) does nothing past closing the handle.
            if (!disposing || _uploaded) return;
            _uploaded = true;
            if (!_committed)
            {
                // Never committed: nothing is uploaded, the temp is discarded.
                try { File.Delete(_tempPath); } catch { /* ignore */ }
                return;
            }
            try
            {
                var meta = new Google.Apis.Drive.v3.Data.File
                {
                    Name = _name,
                    Parents = new List<string> { _parentId },
                };
                using var fs = new FileStream(_tempPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Throttle the UPLOAD stream itself (reads these bytes → shapes Drive bandwidth);
                // the temp file's own reads/writes stay unthrottled.
                Stream uploadStream = UploadThrottle.CreateLimiter().Wrap(fs);
                var create = _svc.Files.Create(meta, uploadStream, "application/zip");
                create.Fields = "id";
                create.SupportsAllDrives = false;
                // Blocking on the async upload is what makes Dispose return only once the bytes
                // are on Drive (or the upload has failed). The token comes from Commit; it
                // defaults to none.
                var progress = create.UploadAsync(_ct).GetAwaiter().GetResult();
                // UploadAsync reports failure through its progress result rather than by throwing,
                // so a failed upload is turned into an exception here.
                if (progress.Status == UploadStatus.Failed)
                    throw progress.Exception ?? new IOException("Google Drive upload failed.");
                // The new upload replaces any older file of the same name (reads find the oldest).
                foreach (var old in _owner.ListChildren(_parentId).Where(f => f.Name == _name && f.MimeType != FolderMime && f.Id != create.ResponseBody?.Id).ToList())
                    WithRetry(() => _svc.Files.Delete(old.Id).Execute());
            }
            catch (OperationCanceledException) { throw; }
            finally
            {
                try { File.Delete(_tempPath); } catch { /* ignore */ }
            }
        }
    }
}
