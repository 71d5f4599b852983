// Stands in for the Google Drive v3 API: the files a Drive account holds, as GoogleDriveStorageProvider
// sees them (id, name, mimeType, parents, size, times, trashed). File bytes are kept on disk under
// <data>/blobs/<id>, the metadata in <data>/index.json; resumable upload sessions under <data>/uploads.
using System.Text.Json;

namespace GoogleDriveServer;

public sealed class DriveItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string MimeType { get; set; } = "";
    public List<string> Parents { get; set; } = new();
    public long Size { get; set; }
    public DateTime CreatedTime { get; set; }
    public DateTime ModifiedTime { get; set; }
    public bool Trashed { get; set; }
}

/// <summary>An error that Drive reports as {"error":{"code","message","errors":[{reason}]}}.</summary>
public sealed class DriveError(int code, string reason, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string Reason { get; } = reason;
}

public sealed class DriveStore
{
    public const string FolderMime = "application/vnd.google-apps.folder";
    /// <summary>Drive's alias for the My Drive root folder.</summary>
    public const string Root = "root";

    private readonly string _dir;
    private readonly string _indexPath;
    private readonly List<DriveItem> _items;
    private readonly Dictionary<string, (DriveItem Meta, long? Total)> _uploads = new();
    private readonly object _lock = new();

    public DriveStore(string dataDir)
    {
        _dir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(Path.Combine(_dir, "blobs"));
        Directory.CreateDirectory(Path.Combine(_dir, "uploads"));
        _indexPath = Path.Combine(_dir, "index.json");
        _items = File.Exists(_indexPath)
            ? JsonSerializer.Deserialize<List<DriveItem>>(File.ReadAllText(_indexPath)) ?? new()
            : new();
    }

    public string BlobPath(string id) => Path.Combine(_dir, "blobs", id);
    private string UploadPath(string sid) => Path.Combine(_dir, "uploads", sid);

    /// <summary>The items matching the query, oldest first, stable for equal times.</summary>
    public List<DriveItem> Query(Func<DriveItem, bool> match)
    {
        lock (_lock) return _items.Where(match).OrderBy(x => x.CreatedTime).ToList();
    }

    public DriveItem Get(string id)
    {
        lock (_lock) return _items.FirstOrDefault(x => x.Id == id) ?? throw NotFound(id);
    }

    /// <summary>files.create without content: a folder, or an empty file.</summary>
    public DriveItem Create(DriveItem meta)
    {
        lock (_lock)
        {
            var item = NewItem(meta, meta.MimeType);
            File.WriteAllBytes(BlobPath(item.Id), Array.Empty<byte>());
            Add(item);
            return item;
        }
    }

    /// <summary>Starts a resumable upload session and returns its id.</summary>
    public string BeginUpload(DriveItem meta, string? contentType, long? total)
    {
        lock (_lock)
        {
            var pending = NewItem(meta, string.IsNullOrEmpty(meta.MimeType) ? contentType ?? "application/octet-stream" : meta.MimeType);
            var sid = Guid.NewGuid().ToString("n");
            File.WriteAllBytes(UploadPath(sid), Array.Empty<byte>());
            _uploads[sid] = (pending, total);
            return sid;
        }
    }

    /// <summary>Bytes of a session received so far.</summary>
    public long Received(string sid)
    {
        lock (_lock)
        {
            if (!_uploads.ContainsKey(sid)) throw new DriveError(404, "notFound", "Upload session not found: " + sid + ".");
            return new FileInfo(UploadPath(sid)).Length;
        }
    }

    /// <summary>Appends a chunk that starts at <paramref name="start"/>; the total may first be told with the last chunk.</summary>
    public async Task AppendAsync(string sid, long start, long? total, Stream body, CancellationToken ct)
    {
        var have = Received(sid);
        if (have != start) throw new DriveError(400, "badContent", "Content-Range starts at " + start + " but " + have + " bytes were received.");
        await using (var fs = new FileStream(UploadPath(sid), FileMode.Append, FileAccess.Write))
            await body.CopyToAsync(fs, ct);
        lock (_lock)
            if (total != null) _uploads[sid] = (_uploads[sid].Meta, total);
    }

    /// <summary>The finished file when every byte of the session is in, else null.</summary>
    public DriveItem? TryFinish(string sid)
    {
        lock (_lock)
        {
            var (meta, total) = _uploads[sid];
            var len = new FileInfo(UploadPath(sid)).Length;
            if (total == null || len < total) return null;
            if (len > total) throw new DriveError(400, "badContent", "Received " + len + " bytes, more than the " + total + " announced.");
            _uploads.Remove(sid);
            meta.Size = len;
            File.Move(UploadPath(sid), BlobPath(meta.Id));
            Add(meta);
            return meta;
        }
    }

    /// <summary>files.delete: the item and, for a folder, everything under it.</summary>
    public void Delete(string id)
    {
        lock (_lock)
        {
            var doomed = new List<DriveItem> { Get(id) };
            for (int i = 0; i < doomed.Count; i++)
                doomed.AddRange(_items.Where(x => x.Parents.Contains(doomed[i].Id)));
            foreach (var d in doomed)
            {
                _items.Remove(d);
                File.Delete(BlobPath(d.Id));
            }
            Save();
        }
    }

    private DriveItem NewItem(DriveItem meta, string mime)
    {
        var parents = meta.Parents is { Count: > 0 } p ? p : new List<string> { Root };
        foreach (var parent in parents)
            if (parent != Root && _items.FirstOrDefault(x => x.Id == parent) is not { MimeType: FolderMime })
                throw NotFound(parent);
        var now = DateTime.UtcNow;
        return new DriveItem
        {
            Id = Guid.NewGuid().ToString("n"), Name = meta.Name ?? "Untitled", MimeType = mime,
            Parents = parents, CreatedTime = now, ModifiedTime = now,
        };
    }

    private void Add(DriveItem item)
    {
        _items.Add(item);
        Save();
    }

    private void Save()
    {
        var tmp = _indexPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_items));
        File.Move(tmp, _indexPath, overwrite: true);
    }

    private static DriveError NotFound(string id) => new(404, "notFound", "File not found: " + id + ".");
}
