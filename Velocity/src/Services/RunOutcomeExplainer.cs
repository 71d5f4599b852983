/*
 * Turns the warn and error lines a run logged into an explanation. Each line is matched against
 * known patterns to get an item with a subject, a reason and a cause. Lines of the form "…and N
 * more" only add to a count. ForExecution also sets a summary sentence, per-cause advice and a
 * total. ToShortText renders the result, labelling each cause through CauseLabel. Only partial,
 * failed and interrupted runs get an explanation.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>Why one item of a run was left out or failed.</summary>
public enum OutcomeCause { Other, NotFound, AccessDenied, InUse, PathTooLong, LinkNotFollowed, Connection, DatabaseFailed, NotRestored }

/// <summary>A plain-English account of a partial, failed or interrupted run.</summary>
public sealed class OutcomeExplanation
{
    public sealed class Item
    {
        public string Subject { get; init; } = "";
        public OutcomeCause Cause { get; init; }
        public string Reason { get; init; } = "";
    }

    public string Summary { get; set; } = "";
    public List<Item> Items { get; } = new();
    /// <summary>Every affected item, including those the log only counted.</summary>
    public int TotalAffected { get; set; }
    public List<string> Advice { get; } = new();

    /// <summary>
    /// True when there is an item or a non-blank summary; advice alone does not count.
    /// </summary>
    public bool HasContent => Items.Count > 0 || !string.IsNullOrWhiteSpace(Summary);

    /// <summary>The summary, then at most <paramref name="maxLines"/> items and a count of the rest.</summary>
    public string ToShortText(int maxLines)
    {
        // Each item goes on its own line after the summary, starting "• ", with the reason in
        // parentheses only when there is one.
        var sb = new StringBuilder(Summary);
        foreach (var it in Items.Take(maxLines))
            sb.AppendLine().Append("• ").Append(it.Subject).Append(" — ").Append(RunOutcomeExplainer.CauseLabel(it.Cause))
              .Append(string.IsNullOrWhiteSpace(it.Reason) ? "" : " (" + it.Reason + ")");
        // Counts every affected item that is not shown. For example, 12 parsed items plus a
        // counted "…and 40 more" make TotalAffected 52; with maxLines 5 the text prints 5 items
        // and "…and 47 more". The Max covers a TotalAffected left below Items.Count.
        int hidden = Math.Max(TotalAffected, Items.Count) - Math.Min(maxLines, Items.Count);
        if (hidden > 0) sb.AppendLine().Append("…and ").Append(hidden).Append(" more");
        // Trim drops the leading line break when Summary is empty.
        return sb.ToString().Trim();
    }
}

/// <summary>
/// Reads what a run logged against its execution (skipped paths, failed databases, files not
/// restored) and the job's Volume Shadow Copy issue, and explains the outcome with advice.
/// </summary>
public static class RunOutcomeExplainer
{
    /// <summary>
    /// Tried in order, and the first match wins. The second value is the cause used when the reason
    /// names no known cause. The last pattern has no reason group, so its items always get
    /// NotRestored.
    /// </summary>
    private static readonly (Regex Rx, OutcomeCause Default)[] ItemLines =
    {
        (new Regex(@"^Skipped (?:item|folder): (?<s>.+?) — (?<r>.*)$"), OutcomeCause.Other),
        (new Regex(@"^(?:Backup|Restore) of (?<s>.+?) failed: (?<r>.*)$"), OutcomeCause.DatabaseFailed),
        (new Regex(@"^Failed on (?<s>.+?): (?<r>.*)$"), OutcomeCause.NotRestored),
        (new Regex(@"^\s*not restored: (?<s>.+)$"), OutcomeCause.NotRestored),
    };
    /// <summary>
    /// Matches count lines that stand for items not logged one by one; their number adds to
    /// TotalAffected only.
    /// </summary>
    private static readonly Regex MoreLine = new(@"^\s*…and (?<n>\d+) (?:further skipped|more)");

    /// <summary>Null for a run that needs no explanation (success, cancelled, still running).</summary>
    public static OutcomeExplanation? ForExecution(SqliteConnection conn, long executionId, string status, string message, string kind)
    {
        // Compared trimmed and lower-case, so "Partial " counts; a null status becomes empty and
        // gives null.
        status = (status ?? "").Trim().ToLowerInvariant();
        if (status is not ("partial" or "failed" or "interrupted")) return null;
        bool restore = string.Equals(kind, "restore", StringComparison.OrdinalIgnoreCase);
        var explanation = new OutcomeExplanation();
        int counted = 0;
        long jobId = 0;
        if (executionId > 0)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Reads only warn and error lines, in log order, and at most 500 of them; lines
                // past that are neither listed nor counted.
                cmd.CommandText = "SELECT message FROM run_log WHERE execution_id=$x AND level IN ('warn','error') ORDER BY id LIMIT 500;";
                cmd.Parameters.AddWithValue("$x", executionId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string line = r.IsDBNull(0) ? "" : r.GetString(0);
                    var more = MoreLine.Match(line);
                    // A count line is not also tried against the item patterns.
                    if (more.Success) { counted += int.Parse(more.Groups["n"].Value); continue; }
                    foreach (var (rx, fallback) in ItemLines)
                    {
                        var m = rx.Match(line);
                        if (!m.Success) continue;
                        // A pattern without a reason group gives an empty reason, which Classify
                        // maps to the pattern's fallback.
                        string reason = m.Groups["r"].Success ? m.Groups["r"].Value.Trim() : "";
                        explanation.Items.Add(new OutcomeExplanation.Item { Subject = m.Groups["s"].Value.Trim(), Cause = Classify(reason, fallback), Reason = reason });
                        break;
                    }
                }
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(job_id,0) FROM executions WHERE id=$x;";
                cmd.Parameters.AddWithValue("$x", executionId);
                // COALESCE turns a missing job into 0, and a missing execution row gives null,
                // also read as 0; either way the shadow copy advice is skipped.
                jobId = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
        }
        // Without an execution id nothing is read, so the total is 0 and a partial run's summary
        // falls back to its message.
        explanation.TotalAffected = explanation.Items.Count + counted;

        string noun = restore ? "restored" : "backed up";
        // For example, a partial backup with 3 affected items reads "3 item(s) could not be backed
        // up; everything else was backed up.". A failed run, or a partial one with nothing
        // counted, shows its own message trimmed.
        explanation.Summary = status switch
        {
            "interrupted" => "The run stopped before it finished: the agent or service was stopped, or the machine shut down or restarted. It runs again while attempts remain.",
            // The engine's empty finish ("Nothing was backed up…") is told as it is: there is no "everything else".
            "partial" when explanation.TotalAffected > 0 && !(message ?? "").StartsWith("Nothing was backed up", StringComparison.Ordinal) => $"{explanation.TotalAffected} item(s) could not be {noun}; everything else was {noun}.",
            _ => (message ?? "").Trim(),
        };

        // One advice line per distinct cause, in first-seen order; Other has none.
        foreach (var cause in explanation.Items.Select(i => i.Cause).Distinct())
            if (Advise(cause) is { } a) explanation.Advice.Add(a);
        // Applies only to backups of a known job with a recorded shadow copy issue. The issue
        // store is looked up by the connection's database path.
        if (jobId > 0 && !restore && Health.VssIssueStore.List(conn.DataSource).Any(i => i.JobId == jobId))
            explanation.Advice.Add("Volume Shadow Copy could not be used, so files open in other programs were skipped: see Help > System check and the Windows 'Volume Shadow Copy' service.");
        return explanation;
    }

    public static string CauseLabel(OutcomeCause cause) => cause switch
    {
        OutcomeCause.NotFound => "Not found",
        OutcomeCause.AccessDenied => "Access denied",
        OutcomeCause.InUse => "In use by another program",
        OutcomeCause.PathTooLong => "Path too long",
        OutcomeCause.LinkNotFollowed => "Link not followed",
        OutcomeCause.Connection => "Connection problem",
        OutcomeCause.DatabaseFailed => "Database failed",
        OutcomeCause.NotRestored => "Not restored",
        _ => "Error",
    };

    private static OutcomeCause Classify(string reason, OutcomeCause fallback)
    {
        // Checks run in order and the first match wins. "Access to the path 'C:\x' is denied."
        // gives AccessDenied, while a reason holding both "not found" and "network" gives
        // NotFound.
        string r = reason.ToLowerInvariant();
        if (r.Contains("not found") || r.Contains("no longer exists")) return OutcomeCause.NotFound;
        if (r.Contains("access denied") || r.Contains("access to the path") || r.Contains("permission")) return OutcomeCause.AccessDenied;
        if (r.Contains("being used by another process") || r.Contains("locked")) return OutcomeCause.InUse;
        if (r.Contains("maximum length")) return OutcomeCause.PathTooLong;
        if (r.Contains("junction/symlink")) return OutcomeCause.LinkNotFollowed;
        if (r.Contains("timeout") || r.Contains("timed out") || r.Contains("connection") || r.Contains("network")) return OutcomeCause.Connection;
        return fallback;
    }

    /// <summary>
    /// Other maps to null, so it adds no advice line.
    /// </summary>
    private static string? Advise(OutcomeCause cause) => cause switch
    {
        OutcomeCause.NotFound => "A source the job names no longer exists: update the job's source, or reconnect the drive or share.",
        OutcomeCause.AccessDenied => "Give the account Velocity runs under (the service runs as Local System) read access to these paths, or exclude them.",
        OutcomeCause.InUse => "Files open in other programs are read from a shadow copy: make sure Volume Shadow Copy works (Help > System check).",
        OutcomeCause.PathTooLong => "Shorten these paths or exclude them.",
        OutcomeCause.LinkNotFollowed => "Add the link's target folder to the job's sources if it should be backed up.",
        OutcomeCause.Connection => "Check the connection to the server or destination; transient errors are retried automatically.",
        OutcomeCause.DatabaseFailed => "Check the SQL Server connection, permissions and free space; a retry redoes only the failed databases.",
        OutcomeCause.NotRestored => "Check that the restore target is writable and has free space, and that the archive password is right.",
        _ => null,
    };
}
