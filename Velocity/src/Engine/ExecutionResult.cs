using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Velocity.Engine;

/// <summary>Progress information reporting back to UI.</summary>
public sealed class EngineProgress
{
    /// <summary>
    /// Phase comes from RunPhase; the engine fills counts and bytes only on the final Done report.
    /// </summary>
    public RunPhase Phase { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public string CurrentFile { get; init; }
    public string Message { get; init; }
}

/// <summary>One part of a SPLIT archive.</summary>
public sealed class ArchiveChunkInfo
{
    public string FileName { get; init; } = "";
    public string FilePath { get; init; } = "";
    public long SizeBytes { get; init; }
    public string Checksum { get; init; }
    public int Seq { get; init; }
}

/// <summary>Archive written by the backup engine.</summary>
public sealed class ArchiveResult
{
    public string FilePath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public long SizeBytes { get; init; }
    public string Checksum { get; init; }
    public string DbName { get; init; }
    public IReadOnlyList<ArchiveChunkInfo> Chunks { get; init; }
    public IReadOnlyList<SourceSkip> SkippedEntries { get; init; }
}

/// <summary>Output of executing a backup.</summary>
public sealed class ExecutionResult
{
    public ArchiveResult Archive { get; init; } = new();
    public long BytesTotal { get; init; }
    public TimeSpan Elapsed { get; init; }
    public IReadOnlyList<ArchiveResult> Archives { get; init; }
    /// <summary>
    /// Set when at least one path was skipped during the scan, the pack step or the archive write.
    /// </summary>
    public bool Partial { get; init; }
    public string Message { get; init; }
    public string BackupType { get; init; } = "full";
    public string ManifestJson { get; init; }
    /// <summary>
    /// Null for a full backup; otherwise the baseline set this run builds on.
    /// </summary>
    public long? ParentSetId { get; init; }
    /// <summary>
    /// A full run starts a new chain id; incremental and differential runs inherit the baseline's.
    /// </summary>
    public string ChainId { get; init; }
}

public sealed class BaselineInfo
{
    public string ManifestJson { get; init; }
    public long? BaselineSetId { get; init; }
    public string ChainId { get; init; }
    public string ParentArchiveFile { get; init; }
    /// <summary>
    /// Defaults to empty, so the engine's chain-presence check runs only when files are listed.
    /// </summary>
    public IReadOnlyList<string> ChainFiles { get; init; } = Array.Empty<string>();
}

/// <summary>Execution outcome.</summary>
public sealed class RunOutcome
{
    /// <summary>
    /// Also true for "no changes" and "nothing readable" runs, where ArchivePath is null.
    /// </summary>
    public bool Success { get; init; }
    public bool Partial { get; init; }
    public int FilesSkipped { get; init; }
    public string BackupType { get; init; } = "full";
    public string Message { get; init; }
    public string ArchivePath { get; init; }
    public long BytesTotal { get; init; }
    public TimeSpan Elapsed { get; init; }
    public long ExecutionId { get; init; }
    public int FilesWritten { get; init; }
    public int FilesTotal { get; init; }
    public bool BaselineUsed { get; init; }
}
