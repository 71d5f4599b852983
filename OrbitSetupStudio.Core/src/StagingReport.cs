using System;
using System.Collections.Generic;
using System.Linq;

namespace OrbitSetupStudio.Core;

/// <summary>
/// What the build included and excluded, and why. Surfaced in the Builder so a support question can be
/// answered with a list instead of guesswork about what actually shipped.
/// </summary>
public sealed class StagingReport
{
    public List<ExcludedFile> Excluded { get; } = new();

    public long IncludedBytes { get; set; }
    public int IncludedCount { get; set; }
    public long ExcludedBytes { get; set; }

    /// <summary>What the source tree cost in total, so "excluded 11 GB" is legible rather than alarming.</summary>
    public long TotalBytes => IncludedBytes + ExcludedBytes;

    /// <summary>A readable summary of the payload and of the exclusions grouped by rule.</summary>
    public string Summarize()
    {
        // With no exclusions the summary is one line and omits the total.
        if (Excluded.Count == 0)
            return $"Payload: {Mb(IncludedBytes)} across {IncludedCount} files. Nothing excluded.";

        var lines = new List<string>
        {
            $"Payload: {Mb(IncludedBytes)} across {IncludedCount} files " +
            $"(excluded {Mb(ExcludedBytes)} of {Mb(TotalBytes)}).",
        };

        // Groups sort by total bytes, largest first; OrderByDescending is stable, so equal totals
        // keep the order in which rules were first seen.
        foreach (var g in Excluded.GroupBy(e => e.Rule)
                                  .Select(g => new { Rule = g.Key, Bytes = g.Sum(x => x.Bytes), Count = g.Count() })
                                  .OrderByDescending(g => g.Bytes))
        {
            lines.Add($"  - {g.Rule}: {g.Count} files, {Mb(g.Bytes)}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Binary megabytes: 1572864 bytes gives 1.5 MB; N1 adds group separators in the current
    /// culture.
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576.0:N1} MB";
}
