using System.Text;
using FluentFTP;

namespace Velocity.Engine;

public sealed class FtpStorageProvider : IStorageProvider, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _user;
    private readonly string _pass;
    private readonly FtpEncryptionMode _encryption;
    private readonly bool _validateAnyCertificate;
    private FtpClient? _client;

    public FtpStorageProvider(string host, int port, string user, string pass,
        FtpEncryptionMode encryption = FtpEncryptionMode.Auto, bool validateAnyCertificate = false)
        { _host = host; _port = port <= 0 ? 21 : port; _user = user; _pass = pass; _encryption = encryption; _validateAnyCertificate = validateAnyCertificate; }

    public StorageKind Kind => StorageKind.Ftp;
    public string Describe() => $"FTP: {_user}@{_host}:{_port}";
    /// <summary>
    /// Falls back to "/" when the server returns null or the call throws.
    /// </summary>
    public string GetWorkingDirectory() { try { return Client().GetWorkingDirectory() ?? "/"; } catch { return "/"; } }

    private FtpClient Client()
    {
        // A dropped connection is reconnected on the existing client, and a failed reconnect is
        // swallowed here. A new client is made only when none exists.
        if (_client is not null && !_client.IsConnected)
        {
            try { _client.Connect(); } catch { }
        }
        _client ??= MakeClient();
        return _client;
    }

    private FtpClient MakeClient()
    {
        var c = new FtpClient(_host, _user, _pass, _port);
        c.Config.EncryptionMode = _encryption;
        c.Config.ValidateAnyCertificate = _validateAnyCertificate;
        c.Config.DataConnectionType = FtpDataConnectionType.PASV;

        c.Config.ConnectTimeout = 15000;
        c.Config.ReadTimeout = 20000;
        c.Config.DataConnectionConnectTimeout = 15000;
        c.Config.DataConnectionReadTimeout = 20000;
        c.Connect();
        return c;
    }

    public bool Exists(string path) { var c = Client(); return c.FileExists(path) || c.DirectoryExists(path); }

    public StorageEntry? Stat(string path)
    {
        var it = Client().GetObjectInfo(path, true);
        return it is null ? null : ToEntry(it);
    }

    public IEnumerable<StorageEntry> List(string path, bool recursive)
    {
        var items = Client().GetListing(path, recursive ? FtpListOption.Recursive : FtpListOption.Auto);
        var entries = new List<StorageEntry>();
        if (items is not null)
            foreach (var it in items) if (it is not null) entries.Add(ToEntry(it));
        return entries;
    }

    /// <summary>
    /// Downloads the whole file to a local temp first. DeleteOnClose removes it when the caller
    /// disposes the stream.
    /// </summary>
    public Stream OpenRead(string path)
    {
        string temp = TempFile();
        Client().DownloadFile(temp, path, FtpLocalExists.Resume);
        return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
    }

    public void EnsureDirectory(string path)
    {
        var c = Client();
        if (!c.DirectoryExists(path)) c.CreateDirectory(path);
    }

    /// <summary>
    /// Writes go to a local temp file, and nothing reaches the server unless Commit is called
    /// before disposal.
    /// </summary>
    public Stream OpenWrite(string path)
    {
        return new UploadOnCloseStream(TempFile(), Client(), path);
    }

    public void Delete(string path)
    {
        var c = Client();
        // Removes files only. A missing path or a directory is left alone without error.
        if (c.FileExists(path)) c.DeleteFile(path);
    }

    /// <summary>
    /// Only a first part starting with "/" makes the result absolute. Example: ("/a/", "b\\c", "",
    /// "d") gives "/a/b/c/d", and ("/", "") gives "/".
    /// </summary>
    public string Combine(params string[] parts)
    {
        var sb = new StringBuilder();
        bool absolute = parts.Length > 0 && parts[0] is not null && parts[0].StartsWith("/");
        foreach (var p in parts)
        {
            if (string.IsNullOrEmpty(p)) continue;
            string seg = p.Replace('\\', '/').Trim('/');
            if (seg.Length == 0) continue;
            if (sb.Length > 0) sb.Append('/');
            sb.Append(seg);
        }
        string joined = sb.ToString();
        if (joined.Length == 0) return absolute ? "/" : "";
        return absolute ? "/" + joined : joined;
    }

    public string GetFileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string p = path.Replace('\\', '/').TrimEnd('/');
        int i = p.LastIndexOf('/');
        return i < 0 ? p : p.Substring(i + 1);
    }

    public string GetDirectoryName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string p = path.Replace('\\', '/').TrimEnd('/');
        int i = p.LastIndexOf('/');
        if (i < 0) return "";
        // "/a" yields "/", "a/b" yields "a", and "a" yields "".
        if (i == 0) return "/";
        return p.Substring(0, i);
    }

    public string ChangeExtension(string path, string? newExtension)
    {
        if (string.IsNullOrEmpty(path)) return path;
        string p = path.Replace('\\', '/');
        // A dot before the last slash belongs to a directory name. So "d.v1/file" with "zip"
        // becomes "d.v1/file.zip".
        int slash = p.LastIndexOf('/');
        int dot = p.LastIndexOf('.');
        if (dot > slash) p = p.Substring(0, dot);
        if (string.IsNullOrEmpty(newExtension)) return p;
        if (!newExtension.StartsWith(".")) return p + "." + newExtension;
        return p + newExtension;
    }

    public void Dispose()
    {
        try { _client?.Dispose(); } catch { }
        _client = null;
    }

    /// <summary>
    /// An unknown size (negative) becomes 0. DateTime.MinValue is kept unconverted so it stays
    /// recognisable as "no date".
    /// </summary>
    private static StorageEntry ToEntry(FtpListItem it) => new()
    {
        Path = it.FullName,
        Name = it.Name,
        IsDirectory = it.Type == FtpObjectType.Directory,
        Length = it.Size < 0 ? 0 : it.Size,
        LastWriteUtc = it.Modified == DateTime.MinValue ? DateTime.MinValue : it.Modified.ToUniversalTime(),
    };

    private static string TempFile()
    {
        string name = "Velocity_ftp_" + Guid.NewGuid().ToString("n") + ".tmp";

        // Prefers the staging directory and falls back to the system temp folder if resolving or
        // creating it fails.
        try
        {
            string dir = Velocity.Services.VelocityPaths.EffectiveStaging();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
        catch
        {
            return Path.Combine(Path.GetTempPath(), name);
        }
    }

    private sealed class UploadOnCloseStream : FileStream, ICommittableStream
    {
        private readonly FtpClient _client;
        private readonly string _remotePath;
        private readonly string _tempPath;
        private bool _uploaded;
        private bool _committed;
        private CancellationToken _ct;

        public UploadOnCloseStream(string tempPath, FtpClient client, string remotePath)
            : base(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None)
        { _tempPath = tempPath; _client = client; _remotePath = remotePath; }

        public void Commit(CancellationToken ct) { _committed = true; _ct = ct; }

        protected override void Dispose(bool disposing)
        {
            // The base stream is closed first so the temp file is flushed and unlocked before
            // upload and deletion.
            base.Dispose(disposing);
            // Nothing runs from the finalizer, and _uploaded makes repeated disposal a no-op.
            if (!disposing || _uploaded) return;
            _uploaded = true;
            if (!_committed) { try { File.Delete(_tempPath); } catch { } return; }
            try
            {
                long expected = new FileInfo(_tempPath).Length;
                // Allows two attempts in total. After the first failure the client disconnects so
                // the retry starts on a fresh connection.
                int attempt = 1;
                while (true)
                {
                    try
                    {
                        if (!_client.IsConnected) _client.Connect();
                        var limiter = UploadThrottle.CreateLimiter();
                        var status = _client.UploadFile(_tempPath, _remotePath, FtpRemoteExists.Overwrite, true, FtpVerify.None,
                            p => { _ct.ThrowIfCancellationRequested(); limiter.Pace(p.TransferredBytes); });
                        if (status == FtpStatus.Failed)
                            throw new IOException($"FTP upload of '{_remotePath}' failed.");
                        long remote = -1;
                        try { remote = _client.GetFileSize(_remotePath); }
                        catch { remote = -1; }
                        // The size check is skipped when the server cannot report a size (remote
                        // stays -1).
                        if (remote >= 0 && remote != expected)
                            throw new IOException($"FTP upload of '{_remotePath}' is incomplete: the server has {remote:n0} of {expected:n0} bytes.");
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch when (attempt < 2)
                    {
                        try { _client.Disconnect(); } catch { }
                    }
                    attempt++;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled upload removes any partial remote file before rethrowing.
                try { if (_client.FileExists(_remotePath)) _client.DeleteFile(_remotePath); } catch { }
                throw;
            }
            catch
            {
                try
                {
                    // After a final failure, reconnects to remove the partial remote file, then
                    // rethrows the original error.
                    if (!_client.IsConnected) _client.Connect();
                    if (_client.FileExists(_remotePath)) _client.DeleteFile(_remotePath);
                }
                catch { }
                throw;
            }
            finally
            {
                try { File.Delete(_tempPath); } catch { }
            }
        }
    }
}
