using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velocity.Reports;

namespace Velocity
{
    /// <summary>
    /// Panel 3 — Reports. Renders a report study over the chosen From/To range.
    /// </summary>
    public partial class MainWindow
    {
        // ── Recent Alerts column ───────────────────────────────────────────────
        private void BuildAlerts(List<AlertRow> alerts)
        {
            // Cleared first so repeated calls replace the list rather than append to it.
            AlertsHost.Children.Clear();
            var mono = (FontFamily)FindResource("FontMono");
            var txt = (System.Windows.Media.Brush)FindResource("TxtBrush");
            var txt3 = (System.Windows.Media.Brush)FindResource("Txt3Brush");

            if (alerts == null || alerts.Count == 0)
            {
                AlertsHost.Children.Add(new TextBlock
                {
                    Text = "No alerts in range.",
                    Foreground = txt3,
                    FontFamily = mono,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                return;
            }

            foreach (var a in alerts)
            {
                // Unknown levels fall back to grey. "update" and "recovery" share the same blue.
                var dotColor = a.Level switch
                {
                    "failure" => System.Windows.Media.Color.FromRgb(248, 113, 113),
                    "warning" => System.Windows.Media.Color.FromRgb(251, 191, 36),
                    "success" => System.Windows.Media.Color.FromRgb(52, 211, 153),
                    "update" => System.Windows.Media.Color.FromRgb(96, 165, 250),
                    "license" => System.Windows.Media.Color.FromRgb(167, 139, 250),
                    "recovery" => System.Windows.Media.Color.FromRgb(96, 165, 250),
                    _ => System.Windows.Media.Color.FromRgb(156, 163, 175),
                };

                var row = new Grid { Margin = new Thickness(0, 7, 0, 7) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new System.Windows.Media.SolidColorBrush(dotColor),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 9, 0)
                };
                Grid.SetColumn(dot, 0);
                row.Children.Add(dot);

                var text = new StackPanel();
                Grid.SetColumn(text, 1);
                text.Children.Add(new TextBlock
                {
                    Text = a.Title,
                    Foreground = txt,
                    FontFamily = mono,
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap
                });
                text.Children.Add(new TextBlock
                {
                    Text = FormatAlertTs(a.Ts),
                    Foreground = txt3,
                    FontFamily = mono,
                    FontSize = 9,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                row.Children.Add(text);

                AlertsHost.Children.Add(row);
            }
        }

        /// <summary>
        /// Strings with no zone are read as UTC (AssumeUniversal). AdjustToUniversal keeps the
        /// result's Kind as Utc, so ToLocalTime shifts it. Anything unparseable is shown as stored.
        /// </summary>
        private static string FormatAlertTs(string ts)
        {
            // History rows are kept in UTC (ISO "yyyy-MM-dd HH:mm:ss" or with a "Z").
            if (DateTime.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var utc))
                return utc.ToLocalTime().ToString("dd MMM yyyy · HH:mm");
            return ts;
        }

        private void OnReportsClose(object sender, RoutedEventArgs e)
            => ReportsOverlay.Visibility = Visibility.Collapsed;

        private void OnReportsKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                ReportsOverlay.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
        }

        private void OnReportNav(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a string report key do anything. The key is stored before
            // loading.
            if (sender is not Button btn || btn.Tag is not string key) return;
            _activeReportKey = key;
            ShowGraphLink.Visibility = key == "performance" ? Visibility.Visible : Visibility.Collapsed;
            HighlightNav(key);
            try
            {
                // The dashboard has no table report, so the current report is cleared and the
                // table panel and search are hidden.
                if (key == "dashboard")
                {
                    _currentReport = null;
                    ReportsHeaderTitle.Text = "Mission Overview";
                    ReportPanel.Visibility = Visibility.Collapsed;
                    ReportSearchBox.Visibility = Visibility.Collapsed;
                    LoadDashboard();
                    return;
                }

                LoadReport(key);
            }
            catch (Exception ex) { ShowError("Report", ex); }
        }

        /// <summary>Highlight the active nav button.</summary>
        private void HighlightNav(string key)
        {
            var activeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(31, 255, 255, 255));
            var inactiveBrush = System.Windows.Media.Brushes.Transparent;

            foreach (var child in ReportNav.Children)
            {
                if (child is not Button btn) continue;
                // Buttons without a string Tag never match and always stay unhighlighted.
                var isActive = btn.Tag as string == key;
                btn.Background = isActive ? activeBrush : inactiveBrush;
            }
        }

        private void OnReportGraph(object sender, RoutedEventArgs e)
        {
            try
            {
                var (from, to) = RangeUtc();
                var allData = new ReportsStore(null).GetPerformanceSeries(from, to);
                // RefreshGraphPage and the subtitle order depend on this newest-first order.
                allData.Reverse();          // newest first — page 1 is always most recent
                _graphAllData = allData;
                _graphPage = 0;
                RefreshGraphPage();
                PerformanceGraphPopup.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { ShowError("Performance graph", ex); }
        }

        private void OnGraphPrev(object sender, RoutedEventArgs e)
        {
            if (_graphAllData == null || _graphPage <= 0) return;
            _graphPage--;
            RefreshGraphPage();
        }

        private void OnGraphNext(object sender, RoutedEventArgs e)
        {
            if (_graphAllData == null) return;
            // Example: 23 runs give ceil(2.3) - 1 = 2 as the last index. With no runs maxPage is
            // -1, so the guard below always returns.
            int maxPage = (int)Math.Ceiling(_graphAllData.Count / (double)GraphPageSize) - 1;
            if (_graphPage >= maxPage) return;
            _graphPage++;
            RefreshGraphPage();
        }

        private void RefreshGraphPage()
        {
            if (_graphAllData == null) return;
            int total = _graphAllData.Count;
            // At least one page, so an empty series reads "Page 1 / 1" with both buttons disabled.
            int totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)GraphPageSize));
            int skip = _graphPage * GraphPageSize;
            // _graphPage is reset to 0 on load and kept in range by Prev/Next, so skip never
            // exceeds total. Example: 23 runs on page index 2 gives skip 20 and count min(10, 3) =
            // 3. With no data, skip 0 and count 0 give an empty page.
            var page = _graphAllData.GetRange(skip, Math.Min(GraphPageSize, total - skip));

            // The list is newest first, so page[^1] is the oldest run on the page and page[0] the
            // newest. The range therefore reads oldest – newest. An empty page falls back to the
            // chosen date range.
            GraphSubtitle.Text = page.Count > 0
                ? $"CPU (top) · RAM (bottom) · newest first · {page[^1].Started} – {page[0].Started}"
                : $"CPU (top) · RAM (bottom) · newest first · {_fromDate:dd MMM yyyy} – {_toDate:dd MMM yyyy}";

            GraphPageLabel.Text = $"Page {_graphPage + 1} / {totalPages}";
            GraphPrevBtn.IsEnabled = _graphPage > 0;
            GraphNextBtn.IsEnabled = _graphPage < totalPages - 1;
            GraphPrevBtn.Opacity = GraphPrevBtn.IsEnabled ? 1.0 : 0.35;
            GraphNextBtn.Opacity = GraphNextBtn.IsEnabled ? 1.0 : 0.35;

            DrawPerformanceChart(page);
        }

        private void OnGraphClose(object sender, RoutedEventArgs e)
            => PerformanceGraphPopup.Visibility = Visibility.Collapsed;

        private void OnGraphBackdrop(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Closes only when the click lands on the backdrop element itself. Clicks that start
            // inside the popup's content have a different OriginalSource and leave it open.
            if (ReferenceEquals(e.OriginalSource, PerformanceGraphPopup))
                PerformanceGraphPopup.Visibility = Visibility.Collapsed;
        }

        private void DrawPerformanceChart(List<PerfBar> data)
        {
            var canvas = GraphCanvas;
            canvas.Children.Clear();
            // Uses the canvas's set Width/Height, not its laid-out size. Both must be set
            // explicitly, because unset values are NaN and every position would be NaN.
            double W = canvas.Width, H = canvas.Height;

            var mono = (FontFamily)FindResource("FontMono");
            var txt = (System.Windows.Media.Brush)FindResource("TxtBrush");
            var txt3 = (System.Windows.Media.Brush)FindResource("Txt3Brush");

            if (data == null || data.Count == 0)
            {
                var nd = new TextBlock { Text = "No performance data was captured in this period.",
                    FontFamily = mono, FontSize = 12, Foreground = txt3 };
                Canvas.SetLeft(nd, 24); Canvas.SetTop(nd, 24);
                canvas.Children.Add(nd);
                return;
            }

            var cpuM = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#22D3EE");
            var cpuP = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#34D399");
            var ramM = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A78BFA");
            var ramP = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F472B6");
            var tptC = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FBBF24");

            var gridBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(34, 255, 255, 255));
            var axisBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(85, 255, 255, 255));

            // Layout constants
            const double mL = 40, mR = 84;
            // The left margin holds the percentage labels at x = 6. The right margin holds the
            // right-axis labels at mL + plotW + 8.
            double plotW = W - mL - mR;

            int N = data.Count;
            // N is at least 1 here because of the early return for empty data.
            double groupW = plotW / N;

            double maxMbps = 0, maxMb = 0;
            foreach (var d in data)
            {
                if (d.Mbps > maxMbps) maxMbps = d.Mbps;
                if (d.ProcRamMb > maxMb) maxMb = d.ProcRamMb;
            }
            // These flags guard the later divisions by maxMbps and maxMb. A page whose values are
            // all zero draws no throughput line and flat process-RAM bars.
            bool hasTpt = maxMbps > 0;
            bool hasProcRam = maxMb > 0;

            // Two stacked panels. CPU on top, RAM below — each in its own
            // 0–100% frame.
            const double topPad = 26;
            const double gapH = 44;       // room for the RAM panel title
            const double botPad = 64;     // job labels under the RAM panel
            // Example: H = 400 gives (400 - 26 - 44 - 64) / 2 = 133 px per panel.
            double panelH = (H - topPad - gapH - botPad) / 2.0;

            double sysCpuY = topPad + panelH;                 // CPU baseline
            double ramTop = sysCpuY + gapH;                   // top of RAM panel
            double ramY = ramTop + panelH;                    // RAM baseline / x-axis

            // The bar width is clamped to 3–20 px. Example: groupW 60 gives barW 13.2, gap ≈ 2.9,
            // pairW ≈ 29.3, off ≈ 15.3. When groups are narrower than a pair, off becomes 0 and
            // the pair spills past its group.
            double barW = Math.Max(3, Math.Min(20, groupW * 0.22));
            double gap = barW * 0.22;
            double pairW = barW * 2 + gap;
            double off = Math.Max(0, (groupW - pairW) / 2);

            PanelTitle(topPad, "CPU %  ·  machine vs process");
            PctGrid(sysCpuY);
            // The throughput scale sits on the CPU panel. Its top label is the page's highest
            // MB/s.
            RightAxis(sysCpuY, maxMbps, tptC, "0.#");

            var tptPts = new System.Windows.Media.PointCollection();
            var tptDots = new List<(System.Windows.Point pt, string tip)>();

            for (int i = 0; i < N; i++)
            {
                var d = data[i];
                double gx = mL + groupW * i + off;

                DrawBar(canvas, gx, sysCpuY, barW, panelH, d.SysCpu / 100.0, cpuM,
                    $"Machine CPU  {d.SysCpu:0}%  —  {d.Job} · {d.Started}");
                DrawBar(canvas, gx + barW + gap, sysCpuY, barW, panelH, d.ProcCpu / 100.0, cpuP,
                    $"Proc CPU  {d.ProcCpu:0}%  —  {d.Job} · {d.Started}");

                // Runs with zero throughput get no point, so the line joins the runs on either
                // side of them directly.
                if (hasTpt && d.Mbps > 0)
                {
                    double x = mL + groupW * i + groupW / 2;
                    // Throughput is scaled to the page maximum, so the fastest run on each page
                    // touches the panel top.
                    double y = sysCpuY - panelH * (d.Mbps / maxMbps);
                    var pt = new System.Windows.Point(x, y);
                    tptPts.Add(pt);
                    tptDots.Add((pt, $"Throughput  {d.Mbps:0.#} MB/s  —  {d.Job} · {d.Started}"));
                }
            }

            if (hasTpt && tptPts.Count > 0)
            {
                // A polyline needs two points. A single reading is shown as a dot only.
                if (tptPts.Count > 1)
                    canvas.Children.Add(new System.Windows.Shapes.Polyline
                    {
                        Points = tptPts,
                        Stroke = new System.Windows.Media.SolidColorBrush(tptC),
                        StrokeThickness = 2,
                    });
                foreach (var (pt, tip) in tptDots)
                {
                    var dot = new System.Windows.Shapes.Ellipse
                    {
                        Width = 6, Height = 6,
                        Fill = new System.Windows.Media.SolidColorBrush(tptC),
                        ToolTip = tip
                    };
                    ToolTipService.SetInitialShowDelay(dot, 120);
                    ToolTipService.SetShowDuration(dot, 20000);
                    // Offsets by half the 6 px size so the dot is centred on the point.
                    Canvas.SetLeft(dot, pt.X - 3);
                    Canvas.SetTop(dot, pt.Y - 3);
                    canvas.Children.Add(dot);
                }
            }

            // Canvas children paint in the order added, so the baseline goes in after the bars to
            // sit over their bottoms.
            Baseline(sysCpuY);

            // RAM — percentage (machine) vs MB (process). The MB bar is scaled
            // to the largest process reading on the page, shown on the right axis.
            PanelTitle(ramTop, "RAM  ·  machine % (left)  vs  process MB (right)");
            PctGrid(ramY);
            RightAxis(ramY, maxMb, ramP, "0");

            for (int i = 0; i < N; i++)
            {
                var d = data[i];
                double gx = mL + groupW * i + off;

                DrawBar(canvas, gx, ramY, barW, panelH, d.SysRam / 100.0, ramM,
                    $"Machine RAM  {d.SysRam:0}%  —  {d.Job} · {d.Started}");
                // Process MB is relative to the largest reading on this page. The same MB value
                // can draw at different heights on different pages.
                DrawBar(canvas, gx + barW + gap, ramY, barW, panelH, hasProcRam ? d.ProcRamMb / maxMb : 0, ramP,
                    $"Proc RAM  {d.ProcRamMb:0} MB  —  {d.Job} · {d.Started}");

                // Names over 11 characters become 10 characters plus "…", which is 11 in total. A
                // name of exactly 11 is kept whole.
                string shortJob = d.Job.Length > 11 ? d.Job[..10] + "…" : d.Job;
                var jobLbl = new TextBlock
                {
                    Text = shortJob, FontFamily = mono, FontSize = 8.5,
                    Foreground = txt, TextAlignment = TextAlignment.Center, Width = groupW
                };
                // Each label is as wide as its group and centred, so it lines up under that run's
                // bars.
                Canvas.SetLeft(jobLbl, mL + groupW * i); Canvas.SetTop(jobLbl, ramY + 6);
                canvas.Children.Add(jobLbl);

                var timeLbl = new TextBlock
                {
                    Text = d.Started, FontFamily = mono, FontSize = 7.5,
                    Foreground = txt3, TextAlignment = TextAlignment.Center, Width = groupW
                };
                Canvas.SetLeft(timeLbl, mL + groupW * i); Canvas.SetTop(timeLbl, ramY + 19);
                canvas.Children.Add(timeLbl);
            }

            Baseline(ramY);

            // Horizontal grid lines at 0/25/50/75/100 % with left-hand labels.
            void PctGrid(double baseY)
            {
                for (int level = 0; level <= 100; level += 25)
                {
                    double gy = baseY - panelH * (level / 100.0);
                    canvas.Children.Add(new System.Windows.Shapes.Line
                    {
                        X1 = mL, Y1 = gy, X2 = mL + plotW, Y2 = gy,
                        Stroke = gridBrush, StrokeThickness = 1
                    });
                    var pctLbl = new TextBlock
                    {
                        Text = level + "%", FontFamily = mono, FontSize = 9, Foreground = txt3
                    };
                    Canvas.SetLeft(pctLbl, 6); Canvas.SetTop(pctLbl, gy - 7);
                    canvas.Children.Add(pctLbl);
                }
            }

            // Right-hand scale for the non-percentage series of a panel.
            void RightAxis(double baseY, double maxVal, System.Windows.Media.Color col, string fmt)
            {
                // With no positive maximum there is no meaningful scale, so no labels are drawn.
                if (maxVal <= 0) return;
                for (int step = 0; step <= 4; step++)
                {
                    double part = step / 4.0;
                    double ay = baseY - panelH * part;
                    var axisLbl = new TextBlock
                    {
                        Text = (maxVal * part).ToString(fmt), FontFamily = mono, FontSize = 9,
                        Foreground = new System.Windows.Media.SolidColorBrush(col)
                    };
                    Canvas.SetLeft(axisLbl, mL + plotW + 8); Canvas.SetTop(axisLbl, ay - 7);
                    canvas.Children.Add(axisLbl);
                }
            }

            void PanelTitle(double topY, string title)
            {
                var titleLbl = new TextBlock
                {
                    Text = title, FontFamily = mono, FontSize = 10,
                    FontWeight = FontWeights.SemiBold, Foreground = txt
                };
                Canvas.SetLeft(titleLbl, mL); Canvas.SetTop(titleLbl, topY - 18);
                canvas.Children.Add(titleLbl);
            }

            void Baseline(double baseY)
            {
                canvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = mL, Y1 = baseY, X2 = mL + plotW, Y2 = baseY,
                    Stroke = axisBrush, StrokeThickness = 1
                });
            }
        }

        private static void DrawBar(System.Windows.Controls.Canvas canvas, double x, double baseY,
            double w, double plotH, double frac, System.Windows.Media.Color c, string tip)
        {
            // Clamped to [0, 1] so readings above 100% or below 0 stay inside the panel.
            frac = frac < 0 ? 0 : frac > 1 ? 1 : frac;
            // At least 1 px, so a zero reading still shows as a sliver.
            double h = Math.Max(1, plotH * frac);

            var grad = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1)
            };
            grad.GradientStops.Add(new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(255, c.R, c.G, c.B), 0));
            grad.GradientStops.Add(new System.Windows.Media.GradientStop(
                System.Windows.Media.Color.FromArgb(102, c.R, c.G, c.B), 1));

            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = w, Height = h, RadiusX = 2, RadiusY = 2, Fill = grad
            };
            Canvas.SetLeft(bar, x); Canvas.SetTop(bar, baseY - h);
            canvas.Children.Add(bar);

            // Transparent hit area for tooltip
            var hit = new System.Windows.Shapes.Rectangle
            {
                Width = w, Height = plotH,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0)),
                ToolTip = tip
            };
            ToolTipService.SetInitialShowDelay(hit, 120);
            ToolTipService.SetShowDuration(hit, 20000);
            // Zero delay between tooltips lets the pointer sweep across bars and get each tooltip
            // at once.
            ToolTipService.SetBetweenShowDelay(hit, 0);
            Canvas.SetLeft(hit, x); Canvas.SetTop(hit, baseY - plotH);
            canvas.Children.Add(hit);
        }

        private void RenderReportTable(TableReport rep)
        {
            var host = ReportTableHost;
            // Column and row definitions are cleared too, so a report with fewer columns leaves no
            // empty columns behind.
            host.Children.Clear();
            host.ColumnDefinitions.Clear();
            host.RowDefinitions.Clear();

            var mono = (FontFamily)FindResource("FontMono");
            var txt = (System.Windows.Media.Brush)FindResource("TxtBrush");
            var txt3 = (System.Windows.Media.Brush)FindResource("Txt3Brush");
            int cols = rep.Headers.Length;
            // With no headers the table stays empty after the clears above.
            if (cols == 0) return;

            for (int c = 0; c < cols; c++)
                host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var headerBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(26, 255, 255, 255));
            var borderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 0, 0, 0));
            for (int c = 0; c < cols; c++)
            {
                Border hb = new Border
                {
                    Background = headerBg,
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(11, 8, 11, 8),
                };
                Grid.SetRow(hb, 0); Grid.SetColumn(hb, c);
                hb.Child = new TextBlock
                {
                    Text = rep.Headers[c],
                    FontFamily = mono, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = txt3,
                };
                host.Children.Add(hb);
            }

            // The empty message depends on whether the search box has text, so a filter that
            // matches nothing is told apart from an empty period.
            if (rep.Rows.Count == 0)
            {
                host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var noData = new TextBlock
                {
                    Text = (ReportSearch != null && !string.IsNullOrWhiteSpace(ReportSearch.Text))
                        ? "No rows match your filter."
                        : "No rows for this period.",
                    FontFamily = mono, FontSize = 11, Foreground = txt3,
                    Margin = new Thickness(11, 12, 11, 12)
                };
                Grid.SetRow(noData, 1); Grid.SetColumnSpan(noData, cols);
                host.Children.Add(noData);
                return;
            }

            var stripeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(10, 0, 0, 0));
            var cellBorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(14, 255, 255, 255));
            var linkBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 197, 255));
            // Links are used only when there is exactly one key per row. Otherwise no cell in the
            // table links.
            var hasKeys = rep.RowKeys != null && rep.RowKeys.Count == rep.Rows.Count;

            for (int r = 0; r < rep.Rows.Count; r++)
            {
                host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Grid row 0 is the header, so data row r goes in r + 1.
                int gridRow = r + 1;
                object?[] cells = rep.Rows[r];
                System.Windows.Media.Brush? rowBg = (r % 2 == 1) ? stripeBrush : null;
                long? activityId = (hasKeys && r < rep.RowKeys!.Count) ? rep.RowKeys[r] : null;

                for (int c = 0; c < cols; c++)
                {
                    Border cb = new Border
                    {
                        Background = rowBg,
                        BorderBrush = cellBorderBrush,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Padding = new Thickness(11, 6, 11, 6),
                    };
                    Grid.SetRow(cb, gridRow); Grid.SetColumn(cb, c);
                    // Rows shorter than the header are padded with empty cells. Extra cells beyond
                    // the header count are dropped, and null shows as empty.
                    string cellText = c < cells.Length ? (cells[c]?.ToString() ?? "") : "";
                    bool isLink = activityId != null && c == 0;   // first column links to the activity detail
                    var tb = new TextBlock
                    {
                        Text = cellText,
                        FontFamily = mono,
                        FontSize = 10.5,
                        Foreground = isLink ? linkBrush : (c == 0 ? txt : txt3),
                        TextWrapping = TextWrapping.NoWrap,
                        TextDecorations = isLink ? TextDecorations.Underline : null,
                    };
                    cb.Child = tb;

                    if (isLink)
                    {
                        long id = activityId!.Value;
                        // A null background isn't hit-testable. Transparent makes the whole cell,
                        // not just the glyphs, take the click.
                        cb.Background = rowBg ?? System.Windows.Media.Brushes.Transparent;
                        cb.Cursor = System.Windows.Input.Cursors.Hand;
                        // id is a local of this iteration, so each handler opens its own row's
                        // activity.
                        cb.MouseLeftButtonUp += (_, __) => ShowActivityDetail(id);
                    }
                    host.Children.Add(cb);
                }
            }
        }
    }
}
