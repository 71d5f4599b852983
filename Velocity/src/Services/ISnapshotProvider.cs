namespace Velocity.Services;

/// <summary>Gives a backup run a consistent view of the files it reads (see <see cref="VssSnapshotProvider"/>).</summary>
public interface ISnapshotProvider
{
    /// <summary>Snapshots the volumes the paths live on; the session is disposed when the run has read them.</summary>
    ISnapshotSession Begin(IEnumerable<string> sourcePaths, CancellationToken ct = default);
}

/// <summary>One snapshot for the length of a run.</summary>
public interface ISnapshotSession : IDisposable
{
    /// <summary>True when reads go to a shadow copy; false for a live read.</summary>
    bool IsShadowed { get; }

    /// <summary>Where to read a source path from during the session.</summary>
    string MapPath(string originalPath);
}

/// <summary>No snapshot: every run reads the live files.</summary>
public sealed class NullSnapshotProvider : ISnapshotProvider, ISnapshotSession
{
    public ISnapshotSession Begin(IEnumerable<string> sourcePaths, CancellationToken ct = default) => this;
    public bool IsShadowed => false;
    public string MapPath(string originalPath) => originalPath;
    public void Dispose() { }
}
