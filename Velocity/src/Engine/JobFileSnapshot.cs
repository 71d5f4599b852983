using System.IO;
using System.Text.Json;
using Velocity.Services;

namespace Velocity.Engine;

// per-job listing of captured files (rel+abs+size+mtime), kept as JSON in the workspace.
public sealed class JobFileSnapshot
{
    private static string DirPath => Path.Combine(VelocityPaths.Workspace, "snapshots");
    /// <summary>
    /// One file per job id, so job 42 is stored as snapshots/job_42.usn.json in the workspace.
    /// </summary>
    private static string FileFor(long jobId) => Path.Combine(DirPath, $"job_{jobId}.usn.json");

    public List<Item> Items { get; set; } = new();

    public string SourceSig { get; set; } = "";

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, so callers cannot tell
    /// a first run from a damaged snapshot.
    /// </summary>
    public static JobFileSnapshot? Load(long jobId)
    {
        try
        {
            var f = FileFor(jobId);
            return File.Exists(f) ? JsonSerializer.Deserialize<JobFileSnapshot>(File.ReadAllText(f)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Every failure is swallowed, so a snapshot may not be on disk after this returns.
    /// </summary>
    public static void Save(long jobId, JobFileSnapshot snap)
    {
        try
        {
            Directory.CreateDirectory(DirPath);
            File.WriteAllText(FileFor(jobId), JsonSerializer.Serialize(snap));
        }
        catch { /* best-effort */ }
    }

    public static void Delete(long jobId)
    {
        try { var f = FileFor(jobId); if (File.Exists(f)) File.Delete(f); } catch { }
    }

    public static JobFileSnapshot From(IReadOnlyList<SourceItem> items)
    {
        var s = new JobFileSnapshot();
        foreach (var it in items) s.Items.Add(new Item { Rel = it.RelativePath, Abs = it.AbsolutePath, Len = it.Length, Mtime = it.Mtime });
        return s;
    }

    public sealed class Item { public string Rel { get; set; } = ""; public string Abs { get; set; } = ""; public long Len { get; set; } public long Mtime { get; set; } }
}
