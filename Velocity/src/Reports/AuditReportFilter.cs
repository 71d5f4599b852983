using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Velocity.Reports
{
    /// <summary>
    /// The selection that defines a report. An empty set means "no filter" (nothing selected = everything included = no restriction).
    /// </summary>
    public sealed class AuditReportFilter
    {
        public AuditReportType ReportType { get; set; }

        /// <summary>
        /// Both defaults are taken from the machine's local date when the filter is built. With the
        /// inclusive end, they span 31 calendar days.
        /// </summary>
        public DateTime FromLocal { get; set; } = DateTime.Today.AddDays(-30);
        public DateTime ToLocal { get; set; } = DateTime.Today;

        /// <summary>Empty means every job type.</summary>
        public HashSet<string> BackupTypes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive like the other sets. Empty means every category.
        /// </summary>
        public HashSet<string> Categories { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Restricts the report to one kind of operation — "backup" or "restore". Empty keeps everything.
        /// </summary>
        public string? Direction { get; set; }

        /// <summary>Outcome filter. Empty means every outcome.</summary>
        public HashSet<string> Statuses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Selected jobs, matched by identifier rather than name, since names can repeat across jobs. Empty means every job.
        /// </summary>
        public HashSet<string> JobKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Display labels for <see cref="JobKeys"/>, captured when the selection was made. Only the filter description uses them.
        /// </summary>
        public List<string> JobLabels { get; set; } = new();

        /// <summary>
        /// Identity of a job for report filtering: the definition id when known, otherwise the name.
        /// </summary>
        public static string JobKey(long? jobId, string? jobName) =>
            jobId is > 0 ? "#" + jobId.Value.ToString(CultureInfo.InvariantCulture) : "n:" + (jobName ?? "").Trim();

        public bool IncludeRunDetail { get; set; } = true;

        public bool IncludeItemDetail { get; set; } = true;

        public string Describe()
        {
            var bits = new List<string>();
            // Month names follow the current culture. The end date is described as included.
            bits.Add($"Period {FromLocal:dd MMM yyyy} to {ToLocal:dd MMM yyyy} (inclusive)");
            // Any Direction other than "restore", ignoring case, is described as "backups only".
            bits.Add(string.IsNullOrWhiteSpace(Direction)
                ? "Operations: backups and restores"
                : "Operations: " + (Direction.Equals("restore", StringComparison.OrdinalIgnoreCase) ? "restores only" : "backups only"));
            // Sorting makes the text independent of hash-set order.
            bits.Add(BackupTypes.Count == 0 ? "Job types: all" : "Job types: " + string.Join(", ", BackupTypes.OrderBy(s => s)));
            // Labels are listed instead of keys, because keys read like "#12", or "n:Nightly" for
            // a job with no id and name " Nightly ".
            bits.Add(JobKeys.Count == 0 ? "Jobs: all jobs" : "Jobs: " + string.Join(", ", JobLabels.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)));
            bits.Add(Categories.Count == 0 ? "Categories: all" : "Categories: " + string.Join(", ", Categories.OrderBy(s => s)));
            bits.Add(Statuses.Count == 0 ? "Outcomes: all" : "Outcomes: " + string.Join(", ", Statuses.OrderBy(s => s)));
            // The parts are joined in a fixed order with a middle dot between them.
            return string.Join(" · ", bits);
        }
    }
}
