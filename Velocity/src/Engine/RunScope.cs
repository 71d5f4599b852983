namespace Velocity.Engine;

/// <summary>Information for a single execution.</summary>
public sealed class RunScope
{
    public long JobId { get; init; }
    public string JobName { get; init; } = "";
    public bool IsDatabase { get; init; }
    public long ExecutionId { get; init; }

    /// <summary>
    /// The engine sets ParentSetId and ChainId to null for full runs.
    /// </summary>
    public long? ParentSetId { get; init; }
    public string ChainId { get; init; }
    public string BackupType { get; init; } = "full";

    public long SourceBytes { get; init; }
    public int FileCount { get; init; }
}
