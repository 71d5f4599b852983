using System;
using System.Collections.Generic;
using System.Threading;

namespace Velocity.Engine;

/// <summary>
/// A destination a backup can be written to. Deliberately separate from
/// <see cref="IStorageProvider"/>: a destination is not merely "somewhere bytes live" — it knows
/// its own archive format and owns the whole write (create, finalize, verify).
/// </summary>
public interface IBackupDestination
{
    /// <summary>
    /// The provider this destination writes through. Write must throw rather than leave a partial
    /// archive on it, and the caller supplies the items.
    /// </summary>
    IStorageProvider Provider { get; }

    /// <summary>
    /// Write <paramref name="items"/> to this destination as an archive named
    /// <paramref name="archiveBaseName"/> + the format extension, returning the written archive's
    /// location and metadata.
    /// </summary>
    /// <remarks>
    /// The caller owns enumeration and passes the item list in, so the writer is reusable across
    /// jobs without its own copy of that discovery.
    ///
    /// Throws on error or cancellation — callers must not see a silent partial archive.
    /// </remarks>
    ArchiveResult Write(string archiveBaseName,
                        IReadOnlyList<SourceItem> items,
                        IProgress<EngineProgress> progress,
                        CancellationToken ct);
}
