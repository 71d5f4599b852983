using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Velocity.Reports;

namespace Velocity;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the run-detail sheet from scratch for one execution and shows it. Any failure,
    /// including in the store lookup, goes to ShowError. The popup is only made visible after every
    /// section has been built.
    /// </summary>
    private void ShowActivityDetail(long executionId)
    {
        try
        {
            var d = new Velocity.Reports.ReportsStore().GetActivityDetail(executionId);
            var mono    = (FontFamily)FindResource("FontMono");
            var txtB    = (Brush)FindResource("TxtBrush");
            var txt3    = (Brush)FindResource("Txt3Brush");

            DetailTitle.Text    = string.IsNullOrEmpty(d.Job) ? "Run detail" : d.Job;
            DetailSubtitle.Text = d.Type + " · " + d.Status;
            // The sheet's panel is reused between runs, so it must be emptied first or rows from
            // the previously viewed run would pile up.
            DetailBody.Children.Clear();

            AddDetailRow("Source",      d.Source);
            AddDetailRow("Destination", d.Destination);
            AddDetailRow("Started",     d.Started);
            AddDetailRow("Finished",    d.Finished);
            AddDetailRow("Size",        d.Size);
            AddDetailRow("Time taken",  d.Duration);
            AddDetailRow("Status",      d.Status);

            // Dedicated "items involved" section, headed by the item kind when it is known.
            string itemsHeading = string.IsNullOrEmpty(d.ItemsKind) ? "Items involved" : d.ItemsKind + " involved";
            DetailBody.Children.Add(new TextBlock
            {
                Text = itemsHeading, FontFamily = mono, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = txtB, Margin = new Thickness(0, 16, 0, 6)
            });
            // The heading above is added even when there are no items, so it can stand alone. A
            // null Items list would throw here and end in ShowError.
            if (d.Items.Count > 0)
            {
                foreach (var it in d.Items)
                    DetailBody.Children.Add(new TextBlock
                    {
                        Text = "•  " + it, FontFamily = mono, FontSize = 10.5, Foreground = txt3,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1)
                    });
            }
            if (!string.IsNullOrEmpty(d.Note))
            {
                // The 6-pixel top gap applies only when bullets precede the note; otherwise the
                // note sits directly under the heading.
                DetailBody.Children.Add(new TextBlock
                {
                    Text = d.Note, FontFamily = mono, FontSize = 10, Foreground = txt3,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, d.Items.Count > 0 ? 6 : 0, 0, 0)
                });
            }

            // The failure section exists only when a reason is present. Its reds are fixed
            // colours, not theme resources.
            if (!string.IsNullOrEmpty(d.FailureReason))
            {
                DetailBody.Children.Add(new TextBlock
                {
                    Text = "Failure reason", FontFamily = mono, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                    Margin = new Thickness(0, 16, 0, 6)
                });
                // Same red throughout, with different alpha: 0x18 for a faint tint behind the text
                // and 0x44 for a stronger outline.
                var fr = new Border
                {
                    Background      = new SolidColorBrush(Color.FromArgb(0x18, 0xEF, 0x44, 0x44)),
                    BorderBrush     = new SolidColorBrush(Color.FromArgb(0x44, 0xEF, 0x44, 0x44)),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(8),
                    Padding         = new Thickness(11, 9, 11, 9)
                };
                fr.Child = new TextBlock
                {
                    Text = d.FailureReason, FontFamily = mono, FontSize = 10.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 156, 156)),
                    TextWrapping = TextWrapping.Wrap
                };
                DetailBody.Children.Add(fr);
            }

            // Each of these adds nothing, not even a heading, when its list is null or empty.
            // Stage timing always comes before performance.
            AddStageTiming(d.Stages);
            AddPerfTrail(d.Perf);

            ReportDetailPopup.Visibility = Visibility.Visible;
        }
        catch (System.Exception ex) { ShowError("Run detail", ex); }
    }

    /// <summary>Per-stage timing/throughput of the run, rendered inside the detail sheet.</summary>
    private void AddStageTiming(List<Velocity.Reports.StagePoint> stages)
    {
        // No stages means no section at all, so no empty heading is left behind.
        if (stages == null || stages.Count == 0) return;
        var mono = (FontFamily)FindResource("FontMono");
        var txtB = (Brush)FindResource("TxtBrush");
        var cyan = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE));
        DetailBody.Children.Add(new TextBlock
        {
            Text = "Stage timing & throughput", FontFamily = mono, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = txtB, Margin = new Thickness(0, 16, 0, 6)
        });
        foreach (var sp in stages)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // Fixed 112-pixel label column. The star column takes the remaining width so long
            // values wrap instead of clipping.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var n = new TextBlock
            {
                Text = string.IsNullOrEmpty(sp.Stage) ? "stage" : sp.Stage,
                FontFamily = mono, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = cyan, VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(n, 0);
            // Only non-empty pieces are joined, e.g. duration "12s" and throughput "4 MB/s" give
            // "12s   ·   4 MB/s". If every piece is empty the row shows "—".
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(sp.Duration))   parts.Add(sp.Duration);
            if (!string.IsNullOrEmpty(sp.Size))       parts.Add(sp.Size);
            if (!string.IsNullOrEmpty(sp.Throughput)) parts.Add(sp.Throughput);
            var v = new TextBlock
            {
                Text = parts.Count > 0 ? string.Join("   ·   ", parts) : "—",
                FontFamily = mono, FontSize = 10.5, Foreground = txtB, TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(v, 1);
            row.Children.Add(n);
            row.Children.Add(v);
            DetailBody.Children.Add(row);
        }
    }

    /// <summary>Per-stage system / process resource trail (CPU + RAM at each stage), rendered
    /// inside the detail sheet.</summary>
    private void AddPerfTrail(List<Velocity.Reports.PerfPoint> perf)
    {
        if (perf == null || perf.Count == 0) return;
        var mono = (FontFamily)FindResource("FontMono");
        var txtB = (Brush)FindResource("TxtBrush");
        var txt3 = (Brush)FindResource("Txt3Brush");
        var cyan = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE));
        DetailBody.Children.Add(new TextBlock
        {
            Text = "Performance", FontFamily = mono, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = txtB, Margin = new Thickness(0, 16, 0, 6)
        });
        foreach (var pf in perf)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(pf.Stage) ? "stage" : pf.Stage,
                FontFamily = mono, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = cyan
            });
            // The time line under the stage name is added only when a time is present.
            if (!string.IsNullOrEmpty(pf.Time))
                left.Children.Add(new TextBlock
                {
                    Text = pf.Time, FontFamily = mono, FontSize = 9, Foreground = txt3
                });
            Grid.SetColumn(left, 0);
            var right = new StackPanel();
            // Math.Round rounds halves to even by default. For example, SysCpu 12.5, ProcCpu 3.4,
            // SysRam 61.6 and ProcRamMb 250.5 give "CPU 12% sys / 3% proc   ·   RAM 62% sys / 250
            // MB proc".
            right.Children.Add(new TextBlock
            {
                Text = $"CPU {System.Math.Round(pf.SysCpu)}% sys / {System.Math.Round(pf.ProcCpu)}% proc   ·   RAM {System.Math.Round(pf.SysRam)}% sys / {System.Math.Round(pf.ProcRamMb)} MB proc",
                FontFamily = mono, FontSize = 10.5, Foreground = txtB, TextWrapping = TextWrapping.Wrap
            });
            // Both conditions are required, so a positive count with a blank list of names adds no
            // line.
            if (pf.ParallelCount > 0 && !string.IsNullOrWhiteSpace(pf.Parallel))
                right.Children.Add(new TextBlock
                {
                    Text = "running alongside: " + pf.Parallel,
                    FontFamily = mono, FontSize = 9.5, Foreground = txt3,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
                });
            Grid.SetColumn(right, 1);
            row.Children.Add(left);
            row.Children.Add(right);
            DetailBody.Children.Add(row);
        }
    }

    /// <summary>
    /// A null or empty value is shown as "—" so every label still gets a visible value.
    /// </summary>
    private void AddDetailRow(string label, string value)
    {
        if (string.IsNullOrEmpty(value)) value = "—";
        var mono = (FontFamily)FindResource("FontMono");
        var txt  = (Brush)FindResource("TxtBrush");
        var txt3 = (Brush)FindResource("Txt3Brush");

        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var l = new TextBlock { Text = label, FontFamily = mono, FontSize = 10.5, Foreground = txt3,
                                VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(l, 0);
        var v = new TextBlock { Text = value, FontFamily = mono, FontSize = 10.5, Foreground = txt,
                                TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(v, 1);
        row.Children.Add(l);
        row.Children.Add(v);
        DetailBody.Children.Add(row);
    }

    private void OnDetailClose(object sender, RoutedEventArgs e)
        => ReportDetailPopup.Visibility = Visibility.Collapsed;

    private void OnDetailBackdrop(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the backdrop itself closes the popup. Clicks inside the card arrive with
        // a child element as OriginalSource and are ignored.
        if (ReferenceEquals(e.OriginalSource, ReportDetailPopup))
            ReportDetailPopup.Visibility = Visibility.Collapsed;
    }

    // ---------- Export to Excel ----------

    /// <summary>Export the selected report (or, without one, the dashboard KPIs) to an Excel
    /// workbook at a location chosen by the user.</summary>
    private void OnReportsExport(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = _currentReport;
            var kpis   = _reportsKpis;
            // With neither a report nor KPIs loaded there is nothing to export, and this returns
            // silently before any dialog opens.
            if (report == null && kpis == null) return;

            // A null title also falls back to "Dashboard". Each invalid file-name character
            // becomes '-', e.g. "Q1/Q2" becomes "Q1-Q2".
            string baseName = report?.Title ?? "Dashboard";
            foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '-');

            // The suggested name carries the local time as yyyyMMdd-HHmm. Only the file name is
            // sanitized; the sheet name below uses the raw title.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName   = $"Velocity-{baseName}-{System.DateTime.Now:yyyyMMdd-HHmm}.xlsx",
                Filter     = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx"
            };
            // ShowDialog returns null or false on cancel or close, and either one aborts the
            // export.
            if (dlg.ShowDialog(this) != true) return;

            ReportSheet sheet;
            if (report != null)
                sheet = new ReportSheet
                {
                    Name     = report.Title,
                    Title    = "Velocity — " + report.Title,
                    Subtitle = string.IsNullOrWhiteSpace(report.Subtitle)
                        ? $"generated {System.DateTime.Now:dd MMM yyyy HH:mm}"
                        : $"{report.Subtitle} · generated {System.DateTime.Now:dd MMM yyyy HH:mm}",
                    Headers  = report.Headers,
                    Rows     = report.Rows.Select(r => (IReadOnlyList<object>)r).ToList()
                };
            else
            {
                // The non-null assertion on kpis holds because the early return above rules out
                // both being null. The rate is text with one decimal, e.g. 97.26 becomes "97.3%".
                // Byte sizes are text via FormatBytes, and counts stay numeric.
                var rows = new List<IReadOnlyList<object>>
                {
                    new object[] { "Backup Success Rate", $"{kpis!.SuccessRatePct:0.0}%" },
                    new object[] { "Successful Backups", kpis.BackupSuccess },
                    new object[] { "Failed Jobs", kpis.FailedJobs },
                    new object[] { "Restores", kpis.Restores },
                    new object[] { "Protected Data", FormatBytes(kpis.ProtectedBytes) },
                    new object[] { "Total Endpoints", kpis.TotalEndpoints },
                    new object[] { "Offline Endpoints", kpis.OfflineEndpoints },
                    new object[] { "Critical Alerts", kpis.CriticalAlerts },
                    new object[] { "Storage Used", FormatBytes(kpis.StorageUsedBytes) }
                };
                sheet = new ReportSheet
                {
                    Name     = "Dashboard",
                    Title    = "Velocity — Command Intelligence",
                    Subtitle = $"{_fromDate:dd MMM yyyy} – {_toDate:dd MMM yyyy} · generated {System.DateTime.Now:dd MMM yyyy HH:mm}",
                    Headers  = new[] { "Metric", "Value" },
                    Rows     = rows
                };
            }

            // The workbook always holds exactly one sheet. Write errors, such as a file held open
            // elsewhere, surface through ShowError.
            ExcelExporter.Save(dlg.FileName, new[] { sheet });
        }
        catch (System.Exception ex) { ShowError("Export to Excel", ex); }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is PB. For example, 1536 gives
    /// "1.5 KB" and 1048576 gives "1 MB", since "0.#" drops a zero decimal. Zero and negative
    /// values stay in B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }
}
