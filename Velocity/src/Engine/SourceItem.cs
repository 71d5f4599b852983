namespace Velocity.Engine;

/// <summary>One file a source hands to the engine.</summary>
public sealed class SourceItem
{
    /// <summary>'/'-separated key of the file inside the archive and the manifest.</summary>
    public string RelativePath { get; init; } = "";
    /// <summary>Where the file is read from.</summary>
    public string AbsolutePath { get; init; } = "";
    public long Length { get; init; }
    /// <summary>Last write time in UTC ticks; 0 = unknown (the manifest then reads it from the file).</summary>
    public long Mtime { get; init; }
}

/// <summary>A path that was left out of a run, and why.</summary>
public sealed class SourceSkip
{
    public string Path { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>"scan" or "pack"; blank is logged as "scan".</summary>
    public string Stage { get; init; } = "";
    public bool IsDirectory { get; init; }
}
