namespace Velocity.Reports;

/// <summary>
/// Everything the Dashboard needs, gathered by the service from the local
/// DB. The UI renders these figures and MUST NOT recompute them — the
/// cross-report consistency rule: one number, one owner.
/// </summary>
public sealed class DashboardKpis
{
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }

    public int BackupSuccess { get; set; }
    public int BackupFailed { get; set; }
    /// <summary>Success / (success + failed) over the window; 0 with no runs.</summary>
    public double SuccessRatePct => BackupSuccess + BackupFailed == 0 ? 0d
        : 100d * BackupSuccess / (BackupSuccess + BackupFailed);

    public int FailedJobs { get; set; }
    public int Restores { get; set; }
    public long ProtectedBytes { get; set; }

    public int TotalEndpoints { get; set; }
    public int OfflineEndpoints { get; set; }
    public int CriticalAlerts { get; set; }

    public int NewAlerts { get; set; }

    public long StorageUsedBytes { get; set; }
    public long? StorageCapacityBytes { get; set; }
    /// <summary>
    /// A null or zero capacity yields 0 rather than dividing. For example, 250 used of 1000 gives
    /// 25.0.
    /// </summary>
    public double StorageUsedPct => StorageCapacityBytes is > 0
        ? 100d * StorageUsedBytes / StorageCapacityBytes.Value : 0d;
}

/// <summary>One row of the Alerting &amp; Critical Events feed.</summary>
public sealed class AlertRow
{
    public string Ts { get; set; } = "";
    public string Level { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>Backup runs per day for the trend chart.</summary>
public sealed class TrendDay
{
    public string Date { get; set; } = "";
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Running { get; set; }
    /// <summary>
    /// Running counts toward Total, so Total can exceed Success plus Failed.
    /// </summary>
    public int Total => Success + Failed + Running;
}
