using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OrbitSetupStudio.Core;

/// <summary>
/// Copies a publish folder into a staging directory while dropping files that have no place in an
/// installed application. Staging exists so the size estimate and the final install always match:
/// the estimate is measured on exactly what will be copied, not on a separate calculation.
/// </summary>
public static class PayloadStager
{
    /// <summary>
    /// Default exclusion rules. Kept as data so the UI can show them and let the author adjust.
    /// </summary>
    public static IReadOnlyList<(string Pattern, string Reason)> DefaultRules { get; } = new List<(string, string)>
    {
        ( "**/*.pdb",                 "Debug symbols" ),
        ( "**/*.xml",                 "XML documentation" ),
        ( "**/*.lib",                 "Static link artefacts" ),
        ( "**/*.a",                   "Static link artefacts" ),
        ( "**/*.Development.json",    "Development config" ),
        ( "**/createdump.exe",        "Diagnostic tooling" ),
    };

    /// <summary>
    /// Runtime/architecture folders this build keeps. Publishes can lay other RIDs' files under
    /// runtimes\&lt;rid&gt;\; everything outside this set is left out of the payload.
    /// </summary>
    static readonly string[] KeptRuntimeIds = { "win", "win-x64", "win10-x64", "win7-x64" };

    /// <param name="extraExcludes">Additional glob patterns supplied by the author.</param>
    public static StagingReport Stage(string sourceDir, string stageDir,
                                      IEnumerable<string>? extraExcludes = null,
                                      Action<string>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
            throw new DirectoryNotFoundException("Payload folder not found: " + sourceDir);

        var report = new StagingReport();
        // Emptied first so files from an earlier run are neither shipped nor measured; anything
        // else in stageDir is lost.
        if (Directory.Exists(stageDir)) Directory.Delete(stageDir, recursive: true);
        Directory.CreateDirectory(stageDir);

        // Defaults come before the author's rules and only the first match is recorded, so a file
        // hit by both shows the default reason.
        var rules = DefaultRules.Select(r => (Regex: GlobToRegex(r.Pattern), Reason: r.Reason)).ToList();
        rules.AddRange((extraExcludes ?? Enumerable.Empty<string>())
                       .Where(p => !string.IsNullOrWhiteSpace(p))
                       .Select(p => (Regex: GlobToRegex(p), Reason: "Custom rule")));

        string root = Path.GetFullPath(sourceDir);

        foreach (var src in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Rules are written with '/', so Windows separators are turned into '/' before
            // matching.
            string rel = Path.GetRelativePath(root, src).Replace('\\', '/');
            // Measured before the exclusion test so excluded files count towards ExcludedBytes
            // too.
            long size = SafeLength(src);

            // Runtime folders are tested first, so a .pdb under runtimes/linux-x64 is reported as
            // a non-Windows runtime, not as debug symbols.
            string? reason = ForeignRuntimeReason(rel);
            if (reason is null)
                reason = rules.FirstOrDefault(r => r.Regex.IsMatch(rel)).Reason;
            if (reason != null)
            {
                report.Excluded.Add(new ExcludedFile { RelativePath = rel, Bytes = size, Rule = reason });
                report.ExcludedBytes += size;
                continue;
            }

            // Re-create the same layout in the stage. This is what makes the estimate honest:
            // the estimate is summed from report.IncludedBytes, and these are the real files.
            string dst = Path.Combine(stageDir, rel.Replace('/', Path.DirectorySeparatorChar));
            string? dstDir = Path.GetDirectoryName(dst);
            if (dstDir != null) Directory.CreateDirectory(dstDir);
            File.Copy(src, dst, overwrite: true);

            report.IncludedBytes += size;
            report.IncludedCount++;
            progress?.Invoke(rel);
        }

        return report;
    }

    /// <summary>
    /// Returns a reason when <paramref name="relativePath"/> lies in a runtime folder this build does not
    /// carry (any RID but the kept set), else null.
    /// </summary>
    static string? ForeignRuntimeReason(string relativePath)
    {
        if (!relativePath.StartsWith("runtimes/", StringComparison.OrdinalIgnoreCase)) return null;
        var segs = relativePath.Split('/');
        if (segs.Length < 2) return null;
        string rid = segs[1];
        if (KeptRuntimeIds.Any(k => string.Equals(k, rid, StringComparison.OrdinalIgnoreCase)))
            return null;
        // A RID starting "win" that is not in the kept set, e.g. "win-x86" or "win-arm64", gets
        // the Windows reason.
        return rid.StartsWith("win", StringComparison.OrdinalIgnoreCase)
            ? "Other Windows architectures (x86/arm64)"
            : "Non-Windows runtimes (linux/osx/etc.)";
    }

    static long SafeLength(string path)
    {
        // An unreadable length counts as 0 instead of stopping the run, so totals may fall short.
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>Converts a simple glob (<c>*</c>, <c>**</c>, <c>?</c>) to a case-insensitive regex.</summary>
    static Regex GlobToRegex(string glob)
    {
        var body = new System.Text.StringBuilder("^");
        string g = glob.Replace('\\', '/');
        for (int i = 0; i < g.Length; i++)
        {
            char c = g[i];
            if (c == '*')
            {
                if (i + 1 < g.Length && g[i + 1] == '*')
                {
                    // "**/" should also match nothing at all, so a file in the root still matches.
                    if (i + 2 < g.Length && g[i + 2] == '/') { body.Append("(?:.*/)?"); i += 2; }
                    else                                     { body.Append(".*");       i += 1; }
                }
                else body.Append("[^/]*");
            }
            else if (c == '?') body.Append("[^/]");
            else body.Append(Regex.Escape(c.ToString()));
        }
        body.Append('$');
        // Anchored, so the whole relative path must match; IgnoreCase lets "APP.PDB" match too.
        return new Regex(body.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
