using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Velocity.Reports
{
    /// <summary>
    /// A report over the activity history, built from finished-run rows. It is read-only: it describes what <i>did</i> happen, it never
    /// schedules or re-runs anything.
    /// </summary>
    public sealed class AuditReport
    {
        /// <summary>All moments are rendered on the Indian reporting calendar — fixed at UTC+05:30 (no daylight saving).</summary>
        public static readonly TimeSpan IstOffset = TimeSpan.FromMinutes(330);
        /// <summary>
        /// Keep this in step with IstOffset: 330 minutes is 5 h 30 min.
        /// </summary>
        public const string TimeZoneLabel = "IST (UTC+05:30)";

        public double? SiteLat { get; set; }
        public double? SiteLon { get; set; }

        public string OrganisationName { get; set; } = "";
        public string SiteLabel { get; set; } = "";
        public string SiteAddress { get; set; } = "";
        public string LicenseeName { get; set; } = "";
        public string LicenseeEmail { get; set; } = "";
        public string LicenseMode { get; set; } = "";
        public string MachineHash { get; set; } = "";
        public string ProductVersion { get; set; } = "";

        public string LicenseKey { get; set; } = "";
        public string LicenseStatus { get; set; } = "";
        public string LicenseActivated { get; set; } = "";
        public string LicenseExpires { get; set; } = "";
        public string LicenseActivationId { get; set; } = "";

        public string GeneratedOnHost { get; set; } = "";
        public string GeneratedOnLocalIp { get; set; } = "";
        public string GeneratedOnPublicIp { get; set; } = "";

        public AuditReportType ReportType { get; set; } = AuditReportType.Detailed;
        public string CoordOrigin { get; set; } = "";
        public string GeneratedBy { get; set; } = "";
        public string ReportId { get; set; } = "";

        public DateTime FromLocal { get; set; }
        public DateTime ToLocal { get; set; }
        public DateTime GeneratedLocal { get; set; }
        public List<string> FiltersApplied { get; set; } = new();

        public List<AuditRun> Runs { get; set; } = new();
        public AuditSummary Summary { get; set; } = new();
        public List<AuditGroup> ByCategory { get; set; } = new();
        public List<AuditGroup> ByJobType { get; set; } = new();
        public List<string> Observations { get; set; } = new();

        /// <summary>False for the financial and compliance tiers, which present roll-ups and omit the row-by-row listing.</summary>
        public bool IncludeRunDetail { get; set; } = true;

        /// <summary>
        /// Partial runs count here too, because IsSuccess only accepts "success" and "nochange".
        /// Runs with no start time sort after all dated ones.
        /// </summary>
        public IEnumerable<AuditRun> Exceptions =>
            Runs.Where(r => !r.IsSuccess).OrderBy(r => r.StartedUtc ?? DateTime.MaxValue);

        /// <summary>Convert a stored UTC timestamp to local reporting time.</summary>
        public static DateTime? ToIst(DateTime? utc)
        {
            if (utc == null) return null;
            // The result keeps DateTimeKind.Utc but holds IST clock time, so it must not be
            // converted again. For example, 18:45 UTC becomes 00:15 on the next day.
            return DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc) + IstOffset;
        }

        /// <summary>Parse a raw timestamp string (assumed UTC) into a UTC-kind <see cref="DateTime"/>.</summary>
        public static DateTime? ParseUtc(string? sqliteTs)
        {
            if (string.IsNullOrWhiteSpace(sqliteTs)) return null;
            // AssumeUniversal reads a string with no offset as UTC. AdjustToUniversal shifts a
            // string that carries an offset onto UTC, so a value ending "+05:30" moves back 5.5
            // hours.
            var styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            if (DateTime.TryParse(sqliteTs, CultureInfo.InvariantCulture, styles, out var dt))
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            // An unreadable timestamp gives null instead of throwing, the same as a blank one.
            return null;
        }
    }

    /// <summary>One completed run, as recovered from the history. Nullable fields are ones the recorder did not capture for that row.</summary>
    public sealed class AuditRun
    {
        public long Id { get; set; }
        public long? ExecutionId { get; set; }
        public long? JobId { get; set; }
        public string JobName { get; set; } = "";
        /// <summary>
        /// Rows with no category fall under this name in the per-category figures.
        /// </summary>
        public string CategoryName { get; set; } = "Uncategorised";
        public string? BackupType { get; set; }
        public string? TriggerKind { get; set; }
        public string Direction { get; set; } = "backup";
        public string DataKind { get; set; } = "";
        public string Status { get; set; } = "";
        public int? Attempt { get; set; }
        public string? SourceName { get; set; }
        public string? SourceDetail { get; set; }
        public string? DestName { get; set; }
        public string? DestDetail { get; set; }

        public DateTime? StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }
        public DateTime RecordedUtc { get; set; }
        public long? DurationMs { get; set; }
        public long? Bytes { get; set; }
        public int? ItemCount { get; set; }
        public string? Message { get; set; }

        public string? HostName { get; set; }
        public string? OsUser { get; set; }
        public string? LocalIp { get; set; }
        public string? PublicIp { get; set; }
        public string? SiteLabel { get; set; }
        public double? SiteLat { get; set; }
        public double? SiteLon { get; set; }
        public string? GeoCity { get; set; }
        public string? GeoSource { get; set; }

        public List<AuditRunItem> Items { get; set; } = new();

        /// <summary>False when the age of the record is unclear (restored history) — times are then dates only, no clock or duration.</summary>
        public bool HasMeasuredTimes { get; set; } = true;

        /// <summary>
        /// "nochange" counts as a success. "partial" is neither a success nor a failure here, and
        /// status matching ignores case.
        /// </summary>
        public bool IsSuccess => Status.Equals("success", StringComparison.OrdinalIgnoreCase)
                                 || Status.Equals("nochange", StringComparison.OrdinalIgnoreCase);
        public bool IsPartial => Status.Equals("partial", StringComparison.OrdinalIgnoreCase);

        public DateTime? StartedIst => AuditReport.ToIst(StartedUtc);
        public DateTime? FinishedIst => AuditReport.ToIst(FinishedUtc);
        public DateTime RecordedIst => AuditReport.ToIst(RecordedUtc) ?? RecordedUtc;

        /// <summary>Elapsed time; null when neither recorded nor derivable.</summary>
        public TimeSpan? Duration
        {
            get
            {
                // A recorded duration wins. A negative one is ignored and the timestamps are used
                // instead. Reversed timestamps give null rather than a negative span.
                if (DurationMs is >= 0) return TimeSpan.FromMilliseconds(DurationMs.Value);
                if (StartedUtc != null && FinishedUtc != null && FinishedUtc >= StartedUtc)
                    return FinishedUtc - StartedUtc;
                return null;
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point whatever the machine locale. Latitude -12.5
        /// and longitude 77.25 render as "12.500000° S, 77.250000° E". Zero counts as N or E.
        /// </summary>
        public string CoordinatesText =>
            SiteLat != null && SiteLon != null
                ? string.Format(CultureInfo.InvariantCulture, "{0:0.000000}° {1}, {2:0.000000}° {3}",
                    Math.Abs(SiteLat.Value), SiteLat.Value >= 0 ? "N" : "S",
                    Math.Abs(SiteLon.Value), SiteLon.Value >= 0 ? "E" : "W")
                : "not recorded";

        /// <summary>
        /// A restore is labelled "Restore" whatever BackupType holds.
        /// </summary>
        public string TypeLabel => Direction.Equals("restore", StringComparison.OrdinalIgnoreCase)
            ? "Restore"
            : LabelFor(BackupType);

        public static string LabelFor(string? backupType)
        {
            // Matching ignores case and surrounding spaces. Null, empty or whitespace-only text
            // maps to "type not recorded".
            var t = (backupType ?? "").Trim().ToLowerInvariant();
            // Unknown types keep their raw text with the first letter upper-cased, so "snapshot"
            // gives "Snapshot backup".
            return t switch
            {
                "full"         => "Full backup",
                "differential" => "Differential backup",
                "incremental"  => "Incremental backup",
                "copyonly"     => "Copy-only backup",
                "log"          => "Transaction log backup",
                ""             => "Backup (type not recorded)",
                _              => char.ToUpperInvariant(backupType![0]) + backupType.Substring(1) + " backup",
            };
        }
    }

    public sealed class AuditRunItem
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public string? ArchiveName { get; set; }
        public long? SizeBytes { get; set; }
        public string? Message { get; set; }
        public DateTime? StartedUtc { get; set; }
        public DateTime? FinishedUtc { get; set; }

        /// <summary>
        /// Item durations come only from the two timestamps. A missing or reversed pair gives null.
        /// </summary>
        public TimeSpan? Duration => StartedUtc != null && FinishedUtc != null && FinishedUtc >= StartedUtc
            ? FinishedUtc - StartedUtc : null;
    }

    public sealed class AuditSummary
    {
        public int TotalRuns { get; set; }
        public int Backups { get; set; }
        public int Restores { get; set; }
        public int Succeeded { get; set; }
        public int Partial { get; set; }
        public int Failed { get; set; }
        public long TotalBytes { get; set; }
        public int DistinctJobs { get; set; }
        public int DistinctItems { get; set; }
        public int DaysCovered { get; set; }
        public int DaysWithActivity { get; set; }
        public TimeSpan TotalDuration { get; set; }

        /// <summary>
        /// Zero runs give 0 rather than NaN. Partial runs are not in Succeeded, so 45 successes out
        /// of 60 runs give 75.
        /// </summary>
        public double SuccessRatePct => TotalRuns == 0 ? 0 : 100.0 * Succeeded / TotalRuns;
    }

    public sealed class AuditGroup
    {
        public string Name { get; set; } = "";
        public int Total { get; set; }
        public int Succeeded { get; set; }
        public int Partial { get; set; }
        public int Failed { get; set; }
        public long Bytes { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime? FirstUtc { get; set; }
        public DateTime? LastUtc { get; set; }

        /// <summary>
        /// Same rule as the summary: an empty group reports 0%.
        /// </summary>
        public double SuccessRatePct => Total == 0 ? 0 : 100.0 * Succeeded / Total;
    }

    /// <summary>The PDF layout: one landscape register of all operations, or the sectioned portrait report.</summary>
    public enum AuditReportType { Summary, Detailed }
}
