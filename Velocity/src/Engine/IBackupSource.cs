using System.Collections.Generic;

namespace Velocity.Engine;

/// <summary>
/// Where a backup's items come from: enumerates them and reports what it had to skip.
/// </summary>
public interface IBackupSource
{
    string Describe();

    /// <summary>
    /// Items to back up. Skipped reports what enumeration left out.
    /// </summary>
    IReadOnlyList<SourceItem> Enumerate();

    IReadOnlyList<SourceSkip> Skipped { get; }
}
