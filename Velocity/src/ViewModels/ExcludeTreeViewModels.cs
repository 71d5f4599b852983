using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Velocity.ViewModels;

/// <summary>One folder in the exclude picker. Children are resolved lazily — a
/// folder loads its subfolders the first time it is expanded.</summary>
public sealed class ExcludeNode : Velocity.Mvvm.ObservableObject
{
    private bool _isExcluded;
    private bool _isExpanded;
    /// <summary>
    /// Set once and never reset, so children reflect the folder at first expansion only.
    /// </summary>
    private bool _loaded;

    public string Name { get; }
    public string FullPath { get; }

    /// <summary>The empty row WPF needs under a node to draw its expander arrow.
    /// Never exclusion-relevant: it stands in for "unknown, load on demand".</summary>
    public bool IsPlaceholder { get; }

    public bool IsExcluded
    {
        get => _isExcluded;
        set => SetProperty(ref _isExcluded, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // SetProperty returns true only on a real change, so loading runs on the
            // collapsed-to-expanded transition.
            if (SetProperty(ref _isExpanded, value) && value) LoadChildren();
        }
    }

    public ObservableCollection<ExcludeNode> Children { get; } = new();

    public ExcludeNode(string name, string fullPath, bool isPlaceholder = false)
    {
        Name = name;
        FullPath = fullPath;
        IsPlaceholder = isPlaceholder;
        // This dummy child makes WPF draw an expander. LoadChildren clears it on first load.
        if (!isPlaceholder) Children.Add(new ExcludeNode("", "", isPlaceholder: true));
    }

    public void LoadChildren()
    {
        if (_loaded) return;
        // Marked loaded before reading, so an unreadable folder is not retried. It ends with no
        // children and no expander.
        _loaded = true;
        Children.Clear();

        List<string> dirs;
        // EnumerateDirectories is lazy, and errors can surface while iterating. ToList keeps them
        // inside the try.
        try { dirs = Directory.EnumerateDirectories(FullPath).ToList(); }
        catch { return; } // can't read — leave it empty
        dirs.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (var d in dirs)
        {
            string name;
            try { name = new DirectoryInfo(d).Name; } catch { name = d; }
            Children.Add(new ExcludeNode(name, d));
        }
    }

    /// <summary>The child at the given full path, loading the children first if needed.</summary>
    public ExcludeNode? EnsureChild(string childFullPath)
    {
        // Trailing separators and case are ignored on both sides, so "C:\Data\a\" matches
        // "c:\data\a".
        LoadChildren();
        foreach (var c in Children)
            if (!c.IsPlaceholder && string.Equals(
                    c.FullPath.TrimEnd('\\', '/'), childFullPath.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                return c;
        return null;
    }

    /// <summary>Collects every excluded path in the subtree. A ticked node is
    /// added as-is and its subtree is not walked: an exclude path already covers
    /// everything beneath it.</summary>
    public void CollectExcluded(ICollection<string> into)
    {
        if (IsPlaceholder) return;
        if (IsExcluded) into.Add(FullPath);
        else foreach (var c in Children) c.CollectExcluded(into);
    }
}

/// <summary>Backing state for the "Excluded folders" folder picker.</summary>
public sealed class FolderExcludePicker : Velocity.Mvvm.ObservableObject
{
    /// <summary>
    /// Holds saved exclusions that could not be placed in the tree. Apply returns them unchanged,
    /// so they are not lost.
    /// </summary>
    private readonly List<string> _unresolved = new();

    public ObservableCollection<ExcludeNode> Roots { get; } = new();

    private string _rootPath = "";
    public string RootPath
    {
        get => _rootPath;
        set => SetProperty(ref _rootPath, value);
    }

    private string _hint = "";
    public string Hint
    {
        get => _hint;
        set => SetProperty(ref _hint, value);
    }

    /// <summary>Rebuilds the tree for the chosen folder: the folder itself as the
    /// root, its immediate subfolders as the first row of children, and every
    /// existing exclusion ticked — including nested ones, which unfold /
    /// materialise their own path on the way down.</summary>
    public void Load(string folder, IEnumerable<string> current)
    {
        Roots.Clear();
        _unresolved.Clear();
        RootPath = folder;

        string rootName;
        try { rootName = new DirectoryInfo(folder).Name; }
        catch { rootName = folder; }
        var root = new ExcludeNode(string.IsNullOrWhiteSpace(rootName) ? folder : rootName, folder);
        // Children must exist before Restore walks the tree. Setting IsExpanded afterwards finds
        // _loaded already set and does not reload.
        root.LoadChildren();
        root.IsExpanded = true;
        Roots.Add(root);

        foreach (var raw in current ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!Restore(root, folder, raw)) _unresolved.Add(raw);
        }

        Hint = Directory.Exists(folder)
            ? "Tick a folder to leave it out. Everything inside a ticked folder is excluded too."
            : "This folder is not reachable right now — existing exclusions are kept as they are.";
    }

    /// <summary>Ticks the node for one saved exclusion path, unfolding as it goes.
    /// Returns false if the path isn't inside the picked folder — those are kept
    /// verbatim rather than thrown away (e.g. exclusions of another source folder).</summary>
    private static bool Restore(ExcludeNode root, string rootPath, string savedPath)
    {
        string full, rootFull;
        try
        {
            full = Path.GetFullPath(savedPath);
            rootFull = Path.GetFullPath(rootPath).TrimEnd('\\', '/');
        }
        catch { return false; }

        if (string.Equals(full.TrimEnd('\\', '/'), rootFull, StringComparison.OrdinalIgnoreCase))
        {
            root.IsExcluded = true;
            return true;
        }
        // Requiring the separator keeps "C:\Data2" from counting as inside "C:\Data".
        if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;

        // For root "C:\Data" and path "C:\Data\a\b", rel is "a\b", which is walked one segment at
        // a time.
        var rel = full[(rootFull.Length + 1)..];
        var node = root;
        var cur = Path.GetFullPath(rootPath).TrimEnd('\\', '/');
        foreach (var seg in rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            cur = cur + Path.DirectorySeparatorChar + seg;
            var next = node.EnsureChild(cur);
            // Returning false sends the raw path to _unresolved. Any ancestors already expanded
            // stay expanded.
            if (next is null) return false; // under a folder we just couldn't enumerate
            // Each ancestor is expanded so the ticked node is visible when the picker opens.
            node.IsExpanded = true;
            node = next;
        }
        node.IsExcluded = true;
        return true;
    }

    /// <summary>The excluded paths to hand to the settings view model: every
    /// ticked node, nested-in-ticked ones dropped (redundant once the outer
    /// folder is excluded), plus any saved exclusions outside the picked folder.</summary>
    public List<string> Apply()
    {
        var ticked = new List<string>();
        foreach (var r in Roots) r.CollectExcluded(ticked);
        ticked.AddRange(_unresolved);

        var result = new List<string>();
        // Shorter paths come first, so outer folders are kept before anything inside them. For
        // "C:\Data\a" and "C:\Data\a\b", only "C:\Data\a" is kept.
        foreach (var p in ticked.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Length))
            if (!result.Any(kept => IsUnderOrEqual(p, kept)))
                result.Add(p);
        return result;
    }

    private static bool IsUnderOrEqual(string path, string parent)
    {
        try
        {
            var p = Path.GetFullPath(path).TrimEnd('\\', '/');
            var a = Path.GetFullPath(parent).TrimEnd('\\', '/');
            if (string.Equals(p, a, StringComparison.OrdinalIgnoreCase)) return true;
            // A path that fails to normalise counts as not nested, so it is kept in the result.
            return p.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(a + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
