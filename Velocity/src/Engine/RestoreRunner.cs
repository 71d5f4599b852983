using System.IO;
using Velocity.Services;

namespace Velocity.Engine;

/// <summary>Everything the restore runner needs for one restore.</summary>
public sealed class RestoreRequest
{
    /// <summary>
    /// JobId and ExecutionId are 0 when not set.
    /// </summary>
    public long JobId { get; init; }
    public long ExecutionId { get; init; }

    /// <summary>Provider holding the archive.</summary>
    public required IStorageProvider ArchiveProvider { get; init; }

    /// <summary>Path of the archive inside that provider.</summary>
    public string ArchivePath { get; init; } = "";

    /// <summary>Local folder the archive is extracted into.</summary>
    public string TargetFolder { get; init; } = "";

    public string? Password { get; init; }

    /// <summary>
    /// When an extracted file already exists at the target, true overwrites it;
    /// false keeps the file on disk untouched.
    /// </summary>
    public bool Overwrite { get; init; } = true;

    /// <summary>
    /// Defaults to a no-op log, so callers need not supply one.
    /// </summary>
    public IRunLog Log { get; init; } = NullRunLog.Instance;
}

/// <summary>The outcome of one restore.</summary>
public sealed class RestoreOutcome
{
    /// <summary>
    /// Fatal and Partial distinguish the two kinds of problem; MissingCount is meaningful only when
    /// Partial is true.
    /// </summary>
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string TargetFolder { get; init; } = "";
    public int FilesRestored { get; init; }
    public long BytesRestored { get; init; }
    public TimeSpan Elapsed { get; init; }

    /// <summary>True for failures where nothing could be extracted; content problems set <see cref="Partial"/> instead.</summary>
    public bool Fatal { get; init; }

    /// <summary>True when the archive extracted but some files were missing; see <see cref="MissingCount"/>.</summary>
    public bool Partial { get; init; }

    /// <summary>Files matching the job the archive did not carry.</summary>
    public int MissingCount { get; init; }
}
