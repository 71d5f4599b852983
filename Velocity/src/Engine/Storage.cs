namespace Velocity.Engine;

/// <summary>A configured storage share or server, as the UI describes it.</summary>
public sealed class StorageLocation
{
    /// <summary>
    /// Decides which of the other properties apply.
    /// </summary>
    public required StorageKind Kind { get; init; }
    /// <summary>Folder for Local, or the root directory on an FTP / SFTP server.</summary>
    public string Root { get; init; } = "";
    public string Host { get; init; } = "";
    /// <summary>
    /// Left at 0 when not set.
    /// </summary>
    public int Port { get; init; }
    public string Username { get; init; } = "";
    /// <summary>OS-protected secret for FTP / SFTP (empty for anonymous FTP; key material for SFTP).</summary>
    public string CredentialRef { get; init; } = "";
    /// <summary>Provider-specific JSON (e.g. the S3 bucket and region).</summary>
    public string ConfigJson { get; init; } = "";

    /// <summary>
    /// Sets only Kind and Root; all other fields stay empty.
    /// </summary>
    public static StorageLocation LocalPath(string root) =>
        new() { Kind = StorageKind.Local, Root = root };
}

/// <summary>A file or folder on a storage location.</summary>
public sealed class StorageEntry
{
    public string Path { get; init; } = "";   // full identifier (local path or remote object key)
    public string Name { get; init; } = "";   // display name
    public bool IsDirectory { get; init; }
    public long Length { get; init; }
    /// <summary>
    /// Always UTC, not local time.
    /// </summary>
    public DateTime LastWriteUtc { get; init; }
}
