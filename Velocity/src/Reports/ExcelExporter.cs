using ClosedXML.Excel;

namespace Velocity.Reports;

/// <summary>
/// ONE styled Excel workbook from one or more report pages, each page as its
/// own tab. ClosedXML writes the real .xlsx so numbers sort/sum natively in
/// Excel.
/// </summary>
public static class ExcelExporter
{
    private static readonly XLColor HeaderFill = XLColor.FromHtml("#1A2031");
    private static readonly XLColor RowLine    = XLColor.FromHtml("#E2E6EE");

    /// <summary>
    /// Every sheet is built before the single SaveAs, so a throw from any sheet leaves no file
    /// written. Excel needs distinct tab names, so two pages whose names sanitize alike cannot
    /// share one workbook.
    /// </summary>
    public static void Save(string path, params ReportSheet[] sheets)
    {
        using var wb = new XLWorkbook();
        foreach (var s in sheets) BuildSheet(wb, s);
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and CreateDirectory would reject an empty path.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(path);
    }

    private static void BuildSheet(XLWorkbook wb, ReportSheet s)
    {
        var ws = wb.Worksheets.Add(Sanitize(s.Name));
        // Kept at least 1 so the merge and filter ranges stay valid when a sheet has no headers.
        var span = Math.Max(1, s.Headers.Count);
        int r = 1;

        if (!string.IsNullOrWhiteSpace(s.Title))
        {
            var t = ws.Cell(r, 1);
            t.Value = s.Title;
            t.Style.Font.Bold = true;
            t.Style.Font.FontSize = 15;
            ws.Range(r, 1, r, span).Merge();
            r++;
        }
        if (!string.IsNullOrWhiteSpace(s.Subtitle))
        {
            var t = ws.Cell(r, 1);
            t.Value = s.Subtitle;
            t.Style.Font.FontColor = XLColor.Gray;
            ws.Range(r, 1, r, span).Merge();
            r++;
        }
        // The gap row appears only after a title or subtitle. With both, the header lands on row
        // 4; with neither, on row 1.
        if (r > 1) r++; // blank gap before the table

        var headerRow = r;
        for (int i = 0; i < s.Headers.Count; i++)
        {
            var c = ws.Cell(headerRow, i + 1);
            c.Value = s.Headers[i];
            c.Style.Font.Bold = true;
            c.Style.Font.FontColor = XLColor.White;
            c.Style.Fill.BackgroundColor = HeaderFill;
            c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        r++;

        foreach (var row in s.Rows)
        {
            // The header count drives the cells. Short rows are padded with empty cells, and extra
            // values are dropped.
            for (int i = 0; i < s.Headers.Count; i++)
            {
                var c = ws.Cell(r, i + 1);
                SetCell(c, i < row.Count ? row[i] : null);
                c.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                c.Style.Border.BottomBorderColor = RowLine;
            }
            r++;
        }
        // With no data rows, the filter covers the header row alone.
        int lastRow = Math.Max(headerRow, r - 1);
        ws.Range(headerRow, 1, lastRow, span).SetAutoFilter();
        // This freezes everything down to the header, title rows included.
        ws.SheetView.FreezeRows(headerRow);
        ws.Columns().AdjustToContents();
        // The cap of 60 keeps long message text from making one column span the screen.
        foreach (var col in ws.ColumnsUsed())
            if (col.Width > 60) col.Width = 60;
    }

    private static void SetCell(IXLCell cell, object? v)
    {
        switch (v)
        {
            case null:
                cell.Value = string.Empty;
                break;
            case DateTime dt:
                cell.Value = dt;
                // In Excel format codes, the "mm" after "hh" means minutes; the first "mm" means
                // month.
                cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
                break;
            case bool b:
                cell.Value = b ? "Yes" : "No";
                break;
            case int or long or short or byte:
                // Excel stores numbers as doubles, so a long above 2^53 loses precision here.
                cell.Value = Convert.ToDouble(v);
                cell.Style.NumberFormat.Format = "#,##0";
                break;
            case double or float or decimal:
                cell.Value = Convert.ToDouble(v);
                cell.Style.NumberFormat.Format = "#,##0.00";
                break;
            default:
                cell.Value = v.ToString() ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// Excel bans these characters in tab names and limits a name to 31 characters. An empty result
    /// falls back to "Report".
    /// </summary>
    private static string Sanitize(string name)
    {
        foreach (var c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
            name = name.Replace(c, ' ');
        name = name.Trim();
        if (name.Length == 0) name = "Report";
        return name.Length > 31 ? name[..31] : name;
    }
}
