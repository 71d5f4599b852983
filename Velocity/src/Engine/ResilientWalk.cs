namespace Velocity.Engine;

/// <summary>
/// Enumerates a directory tree file-by-file, recording anything it cannot open or stat
/// instead of throwing — unlike System.IO.Directory.EnumerateFiles, which aborts the whole
/// walk at the first error. Unreadable paths become SourceSkip entries.
/// </summary>
internal static class ResilientWalk
{
    public const int MaxRecorded = 2000;

    // pruneDirectory (optional): directories matching this predicate are skipped entirely —
    // never recursed, never reported. Used to honour per-source exclude lists.
    public static void Files(string root, Action<string> onFile, ICollection<SourceSkip> skips, Func<string, bool>? pruneDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        // A pruned root walks nothing and records nothing.
        if (pruneDirectory is not null && pruneDirectory(root)) return;
        // An explicit stack keeps deep trees off the call stack. The walk is depth-first, with
        // subfolders popped in reverse enumeration order.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();

            List<string>? files = null;
            // The listing is copied into a list so enumeration errors are caught here, not partway
            // through the loop below.
            try { files = new List<string>(Directory.EnumerateFiles(dir)); }
            catch (Exception ex) { Record(skips, dir, Explain(ex), isDirectory: true); }

            if (files is not null)
            {
                foreach (var f in files)
                {
                    // An exception from the callback is recorded as a skip for that file and does
                    // not stop the walk.
                    try { onFile(f); }
                    catch (Exception ex) { Record(skips, f, Explain(ex), isDirectory: false); }
                }
            }

            List<string>? subs = null;
            // A folder whose file listing and subfolder listing both fail is recorded twice.
            try { subs = new List<string>(Directory.EnumerateDirectories(dir)); }
            catch (Exception ex) { Record(skips, dir, Explain(ex), isDirectory: true); }

            if (subs is not null)
                foreach (var s in subs)
                    if (pruneDirectory is null || !pruneDirectory(s))
                    {
                        // reparse points (junctions, symlinks, mount points) are not the data they
                        // appear to be; skip them so we never duplicate content reachable through
                        // a second hop or enter loop cycles.
                        if (IsReparsePoint(s))
                        {
                            Record(skips, s, "junction/symlink not followed (link target is not backed up)", isDirectory: true);
                            continue;
                        }
                        pending.Push(s);
                    }
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch
        {
            // can't read attributes — let the regular scan handle the actual error and Record it.
            return false;
        }
    }

    /// <summary>
    /// The IOException arm must stay after its derived types, otherwise it would catch them first.
    /// </summary>
    public static string Explain(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "access denied",
        DirectoryNotFoundException => "folder no longer exists",
        FileNotFoundException => "file no longer exists",
        PathTooLongException => "path exceeds the maximum length",
        IOException io => "I/O error: " + io.Message,
        _ => ex.Message
    };

    private static void Record(ICollection<SourceSkip> skips, string path, string reason, bool isDirectory)
    {
        // Count includes entries the caller added before the walk. The collection is capped at
        // MaxRecorded plus one sentinel.
        if (skips.Count >= MaxRecorded)
        {
            // one sentinel so the count stays bounded even on a pathological tree.
            if (skips.Count == MaxRecorded)
                skips.Add(new SourceSkip { Path = "(further skips suppressed)", Reason = $"more than {MaxRecorded} paths were skipped; only the first {MaxRecorded} are listed", Stage = "scan", IsDirectory = false });
            return;
        }
        skips.Add(new SourceSkip { Path = path, Reason = reason, Stage = "scan", IsDirectory = isDirectory });
    }
}
