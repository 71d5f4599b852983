namespace Velocity.Reports;

/// <summary>
/// One report page's result set: the columns its grid shows and the rows,
/// so an exported spreadsheet row can equal a screen row.
/// </summary>
public sealed class TableReport
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string[] Headers { get; set; } = Array.Empty<string>();
    /// <summary>
    /// If these rows are exported, each cell's runtime type picks its format. Numbers or dates
    /// stored as strings export as plain text, without sorting or summing as numbers.
    /// </summary>
    public List<object[]> Rows { get; set; } = new();
    /// <summary>Optional key per row for drill-down.</summary>
    public List<long?> RowKeys { get; set; } = new();
    public List<string> Insights { get; set; } = new();
}

/// <summary>
/// Everything the Backup Activity detail pane needs for one job, already
/// formatted.
/// </summary>
public sealed class ActivityDetail
{
    /// <summary>
    /// All values are display text; sort or sum on the source data, not on these strings.
    /// </summary>
    public string Job = "", Type = "", Source = "", Destination = "";
    public string Started = "", Finished = "", Size = "", Duration = "";
    public string Status = "", Direction = "";
    public string ItemsKind = "";
    public List<string> Items = new();
    public string FailureReason = "", Note = "";
    public List<PerfPoint> Perf = new();          // the job's runtime curve
    public List<StagePoint> Stages = new();       // per-stage breakdown
}

public sealed class StagePoint
{
    public string Stage = "", Duration = "", Size = "", Throughput = "";
}

/// <summary>One run's resource figures for the performance chart.</summary>
public sealed class PerfBar
{
    public double SysCpu, SysRam, ProcCpu, ProcRamMb, Mbps;
    public int Parallel;
    public string Job = "", Type = "", Started = "";
}

/// <summary>One runtime sample of the performance charts.</summary>
public sealed class PerfPoint
{
    public double SysCpu, SysRam, ProcCpu, ProcRamMb;
    public int ParallelCount;
    public string Stage = "", Title = "", Time = "", Parallel = "";
}
