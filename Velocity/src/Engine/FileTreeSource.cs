using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velocity.Engine;

/// <summary>Backup source for a local or mapped directory.</summary>
public sealed class FileTreeSource : IBackupSource
{
    private readonly string _root;
    private readonly string[] _include;
    private readonly string[] _exclude;

    private readonly List<SourceSkip> _skipped = new();

    public FileTreeSource(string rootFolder, string include = "", string exclude = "")
    {
        _root = Path.GetFullPath(rootFolder);
        _include = Split(include);
        _exclude = Split(exclude);
    }

    public string Describe() => "folder " + _root;
    public IReadOnlyList<SourceSkip> Skipped => _skipped;

    public IReadOnlyList<SourceItem> Enumerate()
    {
        // Cleared so that Skipped reflects only the latest enumeration.
        _skipped.Clear();

        if (!Directory.Exists(_root))
            throw new DirectoryNotFoundException("Source folder not found: " + _root);

        var items = new List<SourceItem>();
        ResilientWalk.Files(_root, file =>
        {
            // Forward slashes keep manifest keys and pattern matches independent of the platform
            // separator.
            var rel = Path.GetRelativePath(_root, file).Replace('\\', '/');
            // Exclude is checked first, so a path matching both lists is excluded.
            if (_exclude.Length > 0 && _exclude.Any(p => Match(rel, p)))
                return;

            if (_include.Length > 0 && !_include.Any(p => Match(rel, p)))
                return;

            long len;
            try { len = new FileInfo(file).Length; }
            catch { len = 0; }

            items.Add(new SourceItem { AbsolutePath = file, RelativePath = rel, Length = len });
        }, _skipped);

        return items;
    }

    /// <summary>
    /// Patterns may be separated by ';' or ','; blank entries are dropped.
    /// </summary>
    private static string[] Split(string s)
        => string.IsNullOrWhiteSpace(s) ? Array.Empty<string>() : s.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool Match(string text, string pattern)
    {
        // Matches the whole relative path, ignoring case. '*' spans any characters, including '/',
        // so "*.tmp" matches "a/b.tmp".
        var re = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(text, re, RegexOptions.IgnoreCase);
    }
}
