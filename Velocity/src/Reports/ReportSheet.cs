namespace Velocity.Reports;

/// <summary>
/// One worksheet — a report page, or the Dashboard's KPI block, expressed as
/// ordinary headers + string-or-number rows so every export shares one code
/// path.
/// </summary>
public sealed class ReportSheet
{
    public string Name { get; set; } = "Report";
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public IReadOnlyList<string> Headers { get; set; } = Array.Empty<string>();
    /// <summary>
    /// A row may be shorter or longer than Headers; the exporter pads or truncates it to the header
    /// count.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<object?>> Rows { get; set; } = Array.Empty<IReadOnlyList<object?>>();
}
