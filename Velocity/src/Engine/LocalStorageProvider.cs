namespace Velocity.Engine;

/// <summary>
/// Local filesystem. Paths are native; the separator is the platform's.
/// </summary>
public sealed class LocalStorageProvider : IStorageProvider
{
    private readonly string _root;

    /// <summary>
    /// A null root becomes empty. The root is used only by Describe; paths passed to other members
    /// are used exactly as given.
    /// </summary>
    public LocalStorageProvider(string root)
    {
        _root = root ?? "";
    }

    public StorageKind Kind => StorageKind.Local;

    public string Describe()
    {
        return string.IsNullOrEmpty(_root) ? "Local filesystem" : $"Local: {_root}";
    }

    public bool Exists(string path)
    {
        try
        {
            return File.Exists(path) || Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public StorageEntry? Stat(string path)
    {
        try
        {
            // Directories are reported with Length 0; only files carry a real size.
            if (Directory.Exists(path))
            {
                var di = new DirectoryInfo(path);
                return new StorageEntry
                {
                    Path = path,
                    Name = di.Name,
                    IsDirectory = true,
                    Length = 0,
                    LastWriteUtc = di.LastWriteTimeUtc
                };
            }

            if (File.Exists(path))
            {
                var fi = new FileInfo(path);
                return new StorageEntry
                {
                    Path = path,
                    Name = fi.Name,
                    IsDirectory = false,
                    Length = fi.Length,
                    LastWriteUtc = fi.LastWriteTimeUtc
                };
            }
        }
        catch
        {
        }

        // Null covers both a path that does not exist and any error while reading its metadata.
        return null;
    }

    /// <summary>
    /// A missing folder, or a failure to start enumerating, yields an empty sequence rather than an
    /// exception. Entries that vanish before Stat are dropped.
    /// </summary>
    public IEnumerable<StorageEntry> List(string path, bool recursive)
    {
        if (!Directory.Exists(path)) yield break;
        var opt = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = 0,
            MatchType = MatchType.Win32
        };
        IEnumerable<string> entries;
        try
        {
            entries = Directory.EnumerateFileSystemEntries(path, "*", opt);
        }
        catch
        {
            yield break;
        }

        foreach (var p in entries)
        {
            var s = Stat(p);
            if (s != null) yield return s;
        }
    }

    public Stream OpenRead(string path)
    {
        // FileShare.Read lets other readers open the file at the same time but blocks writers.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public void EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Missing parent folders are created first. FileMode.Create truncates an existing file, and
    /// FileShare.None blocks other opens until the stream is closed.
    /// </summary>
    public Stream OpenWrite(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Only files are removed; a directory or a missing path is left alone without error.
    /// </summary>
    public void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    public string Combine(params string[] parts)
    {
        return Path.Combine(parts);
    }

    public string GetFileName(string path)
    {
        return Path.GetFileName(path);
    }

    public string GetDirectoryName(string path)
    {
        return Path.GetDirectoryName(path) ?? "";
    }

    public string ChangeExtension(string path, string newExtension)
    {
        return Path.ChangeExtension(path, newExtension);
    }

    public void Dispose()
    {
    }
}
