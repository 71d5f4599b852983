using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Velocity.Engine;

/// <summary>
/// Answers, for a chosen archive, "which archive(s) does recovery need, in replay order":
/// a full backup is just itself; otherwise the chain is walked link by link, through each
/// sidecar's recorded parent archive name, up to and including the nearest full backup.
/// Missing archives, missing links, cycles and chains that never reach a full backup
/// fail explicitly with a <see cref="Problem"/> description.
/// </summary>
public sealed class ChainResolution
{
    /// <summary>Archive paths in replay order (full first … target last).</summary>
    public List<string> ArchivePaths { get; init; } = new();
    public bool Ok { get; init; }
    public string? Problem { get; init; }
}

// Reads the chosen archive's sidecar and, for non-full backups, indexes the sidecars
// found in the volume to follow the parent links.
public static class SidecarChainResolver
{
    public static ChainResolution Resolve(string archivePath) =>
        Resolve(new LocalStorageProvider(""), archivePath);

    public static ChainResolution Resolve(IStorageProvider provider, string archiveKey)
    {
        var rootSidecar = BackupSidecar.TryRead(provider, provider.ChangeExtension(archiveKey, ".manifest.json"));
        if (rootSidecar == null) return null!;   // not ours / pre-sidecar / unreadable: plain extract
        if (IsFull(rootSidecar.Type)) return new ChainResolution { Ok = true, ArchivePaths = new List<string> { archiveKey } };

        // A non-full backup needs other sidecars. Index the volume (the parent of the
        // archive's folder) and walk member by member until a full backup is reached.
        // A member without a parent link ends the walk; unless it is a full backup the
        // chain is reported as broken.
        var backupsRoot = provider.GetDirectoryName(archiveKey);
        var volumeRoot = provider.GetDirectoryName(backupsRoot);
        // For an archive at the top level there is no grandparent ("/" yields ""), so the
        // archive's own folder is indexed instead.
        if (string.IsNullOrEmpty(volumeRoot)) volumeRoot = backupsRoot;
        var index = IndexSidecars(provider, volumeRoot);
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = rootSidecar;
        var currentKey = archiveKey;
        while (true)
        {
            // The target and every member of the chain must still exist.
            if (!provider.Exists(currentKey))
                return Broken("missing archive: " + provider.GetFileName(currentKey));
            ordered.Add(currentKey);
            // The walk stops at a full backup or at a member with no parent link. The check after
            // the loop separates those two outcomes.
            if (IsFull(current.Type) || string.IsNullOrEmpty(current.ParentArchiveFile)) break;
            // Cycle detection is keyed on each visited member's recorded archive name, the same
            // name the index lookup uses.
            if (!seen.Add(current.ArchiveFile!)) return Broken("circular chain detected");
            if (!index.TryGetValue(current.ParentArchiveFile!, out var parent))
                return Broken("missing chain member: " + current.ParentArchiveFile);
            current = parent.Sidecar;
            currentKey = parent.ArchiveKey;
        }
        if (!IsFull(current.Type)) return Broken("chain does not reach a full backup");
        // Members were collected target-first. For example, incr2 → incr1 → full is reversed to
        // [full, incr1, incr2] for replay.
        ordered.Reverse();
        return new ChainResolution { Ok = true, ArchivePaths = ordered };
    }

    /// <summary>
    /// Indexes the sidecars directly under <paramref name="root"/> and inside its date-named
    /// backup folders (one level deep), keyed by the archive file name each sidecar records.
    /// When a name occurs more than once, the last one listed wins.
    /// </summary>
    private static Dictionary<string, (BackupSidecar Sidecar, string ArchiveKey)> IndexSidecars(IStorageProvider provider, string root)
    {
        var map = new Dictionary<string, (BackupSidecar Sidecar, string ArchiveKey)>(StringComparer.OrdinalIgnoreCase);
        void IndexFile(StorageEntry e)
        {
            if (e.IsDirectory) return;
            if (!e.Name.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase)) return;
            var sc = BackupSidecar.TryRead(provider, e.Path);
            if (sc == null || string.IsNullOrEmpty(sc.ArchiveFile)) return;
            // The archive key is formed beside its sidecar, in the same folder, using the name the
            // sidecar records.
            var key = provider.Combine(provider.GetDirectoryName(e.Path), sc.ArchiveFile!);
            // The name comparison ignores case, and a later sidecar overwrites an earlier one with
            // the same archive name.
            map[sc.ArchiveFile!] = (sc, key);
        }
        System.Collections.Generic.List<StorageEntry> top;
        // The listing is copied into a list inside the try, so errors raised while enumerating the
        // root land in the catch. An empty map then makes the walk report a missing chain member.
        try { top = new System.Collections.Generic.List<StorageEntry>(provider.List(root, false)); }
        catch { return map; }
        foreach (var e in top)
        {
            if (e.IsDirectory)
            {
                if (!LooksLikeBackupFolder(e.Name)) continue;
                System.Collections.Generic.IEnumerable<StorageEntry> inner;
                try { inner = provider.List(e.Path, false); } catch { continue; }
                foreach (var f in inner) IndexFile(f);
            }
            else IndexFile(e);
        }
        return map;
    }

    private static bool LooksLikeBackupFolder(string name) => !string.IsNullOrEmpty(name) && DateFolder.IsMatch(name);
    private static bool IsFull(string type) => string.Equals(type, "full", StringComparison.OrdinalIgnoreCase);
    private static ChainResolution Broken(string problem) => new() { Ok = false, Problem = problem };

    /// <summary>
    /// Only the start of the name is matched: four digits, a dash, two digits, a dash, two digits.
    /// Anything may follow.
    /// </summary>
    private static readonly Regex DateFolder = new(@"^\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);
}
