using System.IO;
using System.Text.RegularExpressions;

namespace Velocity.Engine;

// backup source made of several independent paths (folders and/or single files). Each path is
// stored at the top level of the archive: a folder becomes "<FolderName>/<contents>", a file
// becomes "_files/<FileName>"; a later folder or file whose name an earlier one of its kind already
// took gets " (2)", " (3)"…, so two sources never share an archive path. Include/Exclude globs
// filter the final archive path: exclude wins, and a non-empty include list means "only these".
public sealed class MultiPathSource : IBackupSource
{
    private readonly IReadOnlyList<Entry> _entries;
    private readonly string[] _include;
    private readonly string[] _exclude;
    // unreadable/missing items found during Enumerate, surfaced by the orchestrator as Skipped.
    private readonly List<SourceSkip> _skipped = new();

    // Per-source exclude list, normalised once at construction.
    // Key is an Entry reference; entries not present are normalised at lookup time.
    private readonly Dictionary<Entry, List<string>> _normalizedExcludes = new();

    public MultiPathSource(IReadOnlyList<Entry> entries, string include = "", string exclude = "")
    {
        _entries = entries;
        _include = Split(include);
        _exclude = Split(exclude);
        foreach (var e in _entries)
            _normalizedExcludes[e] = NormalizeExcludes(e);
    }

    public string Describe()
    {
        var folders = _entries.Count(e => e.Type == "folder");
        var files = _entries.Count(e => e.Type == "file");
        var excluded = _entries.Sum(e => e.Excludes?.Count ?? 0);
        var ex = excluded > 0 ? $", {excluded} excluded subfolder(s)" : "";
        return $"{folders} folder(s), {files} file(s){ex}";
    }

    public IReadOnlyList<SourceSkip> Skipped => _skipped;

    public IReadOnlyList<SourceItem> Enumerate()
    {
        // Cleared on each call, so Skipped reflects only the most recent scan.
        _skipped.Clear();
        var items = new List<SourceItem>();
        foreach (var entry in _entries)
        {
            if (entry.Type == "folder")
            {
                if (!Directory.Exists(entry.Path))
                {
                    _skipped.Add(new SourceSkip { Path = entry.Path, Reason = "configured source folder not found", Stage = "scan", IsDirectory = true });
                    continue;
                }
                var pruned = ExcludesFor(entry); // precomputed in the constructor (perf)
                // A blank folder name is replaced with "root", so the archive path never starts
                // with "/".
                var rootName = TopName(entry);
                ResilientWalk.Files(entry.Path, file =>
                {
                    // Separators are always '/'. For example, D:\Docs\a\b.txt under the entry
                    // D:\Docs maps to "Docs/a/b.txt".
                    var rel = rootName + "/" + Path.GetRelativePath(entry.Path, file).Replace('\\', '/');
                    // Globs are matched against the full archive path, including the top-level
                    // folder name.
                    if (Excluded(rel) || !Included(rel)) return;
                    items.Add(Make(file, rel));
                }, _skipped
                , pruneDirectory: dir => IsPruned(pruned, dir)
                );
            }
            else
            {
                if (!File.Exists(entry.Path))
                {
                    _skipped.Add(new SourceSkip { Path = entry.Path, Reason = "configured source file not found", Stage = "scan", IsDirectory = false });
                    continue;
                }
                var rel = "_files/" + TopName(entry);
                if (Excluded(rel) || !Included(rel)) continue;
                items.Add(Make(entry.Path, rel));
            }
        }
        return items;
    }

    // The entry's top-level name in the archive, numbered after the earlier entries of its kind
    // that have the same name (compared case-insensitively).
    private string TopName(Entry entry)
    {
        static string NameOf(Entry e) => e.Type == "folder" ? Safe(new DirectoryInfo(e.Path).Name) : Path.GetFileName(e.Path);
        var name = NameOf(entry);
        var n = _entries.TakeWhile(e => !ReferenceEquals(e, entry))
                        .Count(e => (e.Type == "folder") == (entry.Type == "folder") && string.Equals(NameOf(e), name, StringComparison.OrdinalIgnoreCase));
        if (n == 0) return name;
        return entry.Type == "folder" ? $"{name} ({n + 1})" : $"{Path.GetFileNameWithoutExtension(name)} ({n + 1}){Path.GetExtension(name)}";
    }

    private static SourceItem Make(string abs, string rel)
    {
        long len = 0, mt = 0;
        // If the file cannot be stat'ed, it is still listed, with length and mtime left at 0.
        try { var fi = new FileInfo(abs); len = fi.Length; mt = fi.LastWriteTimeUtc.Ticks; } catch { }
        return new SourceItem { AbsolutePath = abs, RelativePath = rel, Length = len, Mtime = mt };
    }

    /// <summary>
    /// The first folder entry that contains the path decides the result. A pruned or filtered path
    /// returns false without trying later entries.
    /// </summary>
    public bool TryMap(string absPath, out string relPath)
    {
        relPath = "";
        foreach (var entry in _entries)
        {
            if (entry.Type == "folder")
            {
                if (!IsUnder(entry.Path, absPath)) continue;
                if (IsPruned(ExcludesFor(entry), absPath)) return false;
                var rel = TopName(entry) + "/" + Path.GetRelativePath(entry.Path, absPath).Replace('\\', '/');
                if (Excluded(rel) || !Included(rel)) return false;
                relPath = rel;
                return true;
            }
            // Only file entries reach this point, because folder entries either return or continue
            // above. Full paths are compared case-insensitively.
            if (string.Equals(Path.GetFullPath(entry.Path), Path.GetFullPath(absPath), StringComparison.OrdinalIgnoreCase))
            {
                var rel = "_files/" + TopName(entry);
                if (Excluded(rel) || !Included(rel)) return false;
                relPath = rel;
                return true;
            }
        }
        return false;
    }

    public IReadOnlyList<Entry> Entries => _entries;

    // Normalised exclude list for an entry — read from the constructor-built dictionary.
    private List<string> ExcludesFor(Entry entry)
    {
        // Fallback for an Entry instance that was not in the constructor list, since the
        // dictionary is keyed by reference.
        return _normalizedExcludes.TryGetValue(entry, out var list) ? list : NormalizeExcludes(entry);
    }

    // Canonical form: absolute, trailing slash trimmed.
    private static List<string> NormalizeExcludes(Entry entry)
    {
        var list = new List<string>();
        if (entry.Excludes != null)
            foreach (var x in entry.Excludes)
            {
                if (string.IsNullOrWhiteSpace(x)) continue;
                // Exclude paths that cannot be resolved are dropped without notice.
                try { list.Add(Path.GetFullPath(x).TrimEnd('\\', '/')); } catch { }
            }
        return list;
    }

    // True when the path is an excluded folder itself or lies beneath one.
    private static bool IsPruned(List<string> excludes, string path)
    {
        if (excludes.Count == 0) return false;
        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\', '/'); } catch { return false; }
        foreach (var ex in excludes)
            if (string.Equals(full, ex, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(ex + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(ex + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static bool IsUnder(string folder, string path)
    {
        // A separator must follow the folder, so the folder itself does not count as under itself.
        var folderFull = Path.GetFullPath(folder).TrimEnd('\\', '/');
        var pathFull = Path.GetFullPath(path);
        return pathFull.StartsWith(folderFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || pathFull.StartsWith(folderFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private bool Excluded(string rel)
    {
        return _exclude.Length > 0 && _exclude.Any(p => Match(rel, p));
    }

    private bool Included(string rel)
    {
        return _include.Length == 0 || _include.Any(p => Match(rel, p));
    }

    private static string Safe(string s)
    {
        return string.IsNullOrWhiteSpace(s) ? "root" : s;
    }

    private static string[] Split(string s)
    {
        return string.IsNullOrWhiteSpace(s) ? Array.Empty<string>()
            : s.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static bool Match(string text, string pattern)
    {
        // '*' also matches '/', and the whole path must match, ignoring case. For example, "*.log"
        // matches "Docs/sub/a.log".
        var rx = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(text, rx, RegexOptions.IgnoreCase);
    }

    public sealed class Entry
    {
        /// <summary>
        /// Enumerate treats any type other than "folder" as a single file, but Describe counts only
        /// the exact values "folder" and "file".
        /// </summary>
        public string Type = "folder";
        public string Path = "";
        public List<string> Excludes = new(); // folders under this entry to skip (by absolute path)
    }
}
