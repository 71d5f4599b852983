using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Velocity.Services;
using Velocity.Services.Health;

namespace Velocity.Dialogs;

/// <summary>
/// Plain-English "is Velocity working?" report. Runs the <see cref="SystemChecker"/> and shows
/// a status per check, each with an exact description of what to do. One open window at a time.
/// </summary>
public sealed class SystemCheckWindow : Window
{
    private static SystemCheckWindow _open;

    /// <summary>Open the window, owned by the main window, or just bring the open one forward.</summary>
    public static void ShowFor(Window owner, SystemCheckReport initial = null)
    {
        // Only one window at a time; a second call just brings it forward and ignores the report
        // passed in.
        if (_open != null) { _open.Activate(); return; }
        var window = new SystemCheckWindow(initial);
        // Owner can only be set to a window that has been shown, so an unloaded owner falls back
        // to centring on screen.
        if (owner != null && owner.IsLoaded) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _open = window;
        // Clearing the static on close lets the next call build a fresh window.
        window.Closed += delegate { _open = null; };
        window.Show();
    }

    /// <summary>
    /// Run the checks quietly shortly after the app opens; if something needs attention, show the
    /// window once no other dialog is up. A report is stored either way so the window can show
    /// "last checked" instantly. The checks themselves are read-only and never hold up the UI.
    /// </summary>
    public static void MaybeAutoOpen(Window owner, Func<bool> overlayOpen = null)
    {
        try
        {
            Task.Delay(TimeSpan.FromSeconds(4d))
                .ContinueWith(delegate(Task _) { return SystemChecker.Run(); }, TaskScheduler.Default)
                .ContinueWith(delegate(Task<SystemCheckReport> t)
                {
                    // A faulted or cancelled startup check is dropped silently, with nothing saved
                    // or shown.
                    if (t.Status != TaskStatus.RanToCompletion) return;
                    SystemCheckReport report = t.Result;
                    // Saved even when all is well, so the window can show "last checked" without
                    // rerunning.
                    try { SystemCheckStore.SaveAndLog(report); } catch { }
                    if (!NeedsAttention(report)) return;
                    // Timers and windows belong to the UI thread, so showing is marshalled through
                    // the owner's dispatcher.
                    try { owner.Dispatcher.BeginInvoke((Action)delegate { WaitThenShow(owner, overlayOpen, report); }, Array.Empty<object>()); } catch { }
                }, TaskScheduler.Default);
        }
        catch { }
    }

    /// <summary>Warnings and failures count as needing attention.</summary>
    public static bool NeedsAttention(SystemCheckReport report)
    {
        // An empty report never needs attention.
        return Enumerable.Any(report.Items, delegate(CheckResult i)
        {
            CheckStatus status = i.Status;
            return status == CheckStatus.Warn || status == CheckStatus.Fail;
        });
    }

    /// <summary>Retry (first after a second, then every three seconds, up to 120 tries) until no dialog is open over <paramref name="owner"/>, then show.</summary>
    private static void WaitThenShow(Window owner, Func<bool> overlayOpen, SystemCheckReport report)
    {
        int tries = 0;
        // Background priority lets input and rendering run before each tick.
        var timer = new DispatcherTimer(DispatcherPriority.Background){ Interval = TimeSpan.FromSeconds(1d) };
        timer.Tick += delegate(object _, EventArgs __)
        {
            try
            {
                tries++;
                bool open;
                // If the overlay predicate throws, assume a dialog is up and wait rather than risk
                // showing on top of it.
                try { open = overlayOpen != null && overlayOpen(); } catch { open = true; }
                // Any other visible window counts as a dialog too, so this never opens over a
                // message box or settings window.
                if (!open && Application.Current != null && Application.Current.Windows.OfType<Window>().Any(delegate(Window w) { return w != owner && w.IsVisible; }))
                    open = true;          // any other dialog window is up too
                if (owner.IsLoaded && owner.IsVisible && !open)
                {
                    timer.Stop();
                    ShowFor(owner, report);
                }
                else if (tries >= 120) timer.Stop();
                else timer.Interval = TimeSpan.FromSeconds(3d);
            }
            catch { timer.Stop(); }
        };
        timer.Start();
    }

    private readonly StackPanel _list = new StackPanel();
    /// <summary>
    /// Holds every result received, including ones hidden from the list.
    /// </summary>
    private readonly List<CheckResult> _all = new List<CheckResult>();
    private readonly TextBlock _summary = new TextBlock();
    private readonly TextBlock _backgroundNote = new TextBlock();
    private readonly Button _runBtn;
    private readonly Button _copyBtn;
    private CancellationTokenSource _cts;
    private SystemCheckReport _report;
    private readonly SystemCheckReport _initial;
    private bool _running;

    private static readonly Color
        CText = Color.FromRgb(15, 23, 42), CText2 = Color.FromRgb(51, 65, 85), CText3 = Color.FromRgb(100, 116, 139),
        CAccent = Color.FromRgb(4, 129, 123), CLine = Color.FromRgb(226, 232, 240),
        COk = Color.FromRgb(22, 163, 74), CWarn = Color.FromRgb(217, 119, 6),
        CFail = Color.FromRgb(220, 38, 38), CInfo = Color.FromRgb(59, 130, 246),
        CSkip = Color.FromRgb(148, 163, 184);

    private SystemCheckWindow(SystemCheckReport initial)
    {
        _initial = initial;
        Title = "Velocity - System check";
        Width = 760d; Height = 520d; MinWidth = 560d; MinHeight = 360d;
        Background = new SolidColorBrush(Color.FromRgb(227, 241, 239));
        ResizeMode = ResizeMode.CanResizeWithGrip;
        FontFamily = new FontFamily("Segoe UI");
        ShowInTaskbar = true;

        var root = new Grid { Margin = new Thickness(22d, 18d, 22d, 16d) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // heading + summary
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) }); // results

        var heading = new StackPanel { Margin = new Thickness(0d, 0d, 0d, 12d) };
        heading.Children.Add(new TextBlock { Text = "System check", FontSize = 20d, FontWeight = FontWeights.SemiBold, Foreground = Br(CAccent) });
        heading.Children.Add(new TextBlock { Text = "Everything Velocity needs to run backups and restores on this machine.", FontSize = 12.5d, Foreground = Br(CText3), Margin = new Thickness(0d, 2d, 0d, 8d) });
        _summary.FontSize = 13.5d;
        _summary.FontWeight = FontWeights.SemiBold;
        _summary.Foreground = Br(CText2);
        _summary.Text = "Checking…";
        heading.Children.Add(_summary);
        _backgroundNote.FontSize = 12d;
        _backgroundNote.Foreground = Br(CText3);
        _backgroundNote.Margin = new Thickness(0d, 3d, 0d, 0d);
        _backgroundNote.TextWrapping = TextWrapping.Wrap;
        heading.Children.Add(_backgroundNote);
        Grid.SetRow(heading, 0); root.Children.Add(heading);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0d, 0d, 0d, 12d) };
        // Clicks during a run are ignored; only RunFix restarts a run that is in progress.
        _runBtn = MakeButton("Run again", true, delegate { if (!_running) Start(); });
        _copyBtn = MakeButton("Copy report", false, delegate { CopyReport(); });
        var closeBtn = MakeButton("Close", false, delegate { Close(); });
        buttons.Children.Add(_runBtn); buttons.Children.Add(_copyBtn); buttons.Children.Add(closeBtn);
        Grid.SetRow(buttons, 1); root.Children.Add(buttons);

        var card = new Border { Background = Brushes.White, BorderBrush = Br(CLine), BorderThickness = new Thickness(1d), CornerRadius = new CornerRadius(10d), Padding = new Thickness(4d) };
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list, Padding = new Thickness(10d, 6d, 10d, 6d) };
        card.Child = scroll;
        Grid.SetRow(card, 2); root.Children.Add(card);

        Content = root;
        Loaded += delegate
        {
            ShowBackgroundNote();
            // A report handed in from the startup check is shown as is, without running the checks
            // again.
            if (_initial != null)
            {
                foreach (CheckResult r in _initial.Items) Arrived(r);
                Finish(_initial, null);
            }
            else Start();
        };
        // Cancelling on close stops queued results and the final update from touching a closed
        // window.
        Closing += delegate(object _, CancelEventArgs __) { try { _cts?.Cancel(); } catch { } };
    }

    private Button MakeButton(string text, bool primary, RoutedEventHandler onClick)
    {
        var b = new Button { Content = text, Padding = new Thickness(14d, 6d, 14d, 6d), Margin = new Thickness(0d, 0d, 8d, 0d), MinWidth = 96d, FontSize = 12.5d, Cursor = Cursors.Hand };
        b.Background = primary ? Br(CAccent) : Brushes.White;
        b.Foreground = primary ? Brushes.White : Br(CText2);
        b.BorderBrush = primary ? Br(CAccent) : Br(CLine);
        b.BorderThickness = new Thickness(1d);
        b.Click += onClick;
        return b;
    }

    private void ShowBackgroundNote()
    {
        SystemCheckReport last = SystemCheckStore.LoadLast();
        // Only reports written by the service host get a note; anything else leaves the line
        // blank.
        if (last == null || last.Host != "service") { _backgroundNote.Text = ""; return; }
        int fails = last.Count(CheckStatus.Fail), warns = last.Count(CheckStatus.Warn);
        _backgroundNote.Text = "Last background check by the service: " + last.RunUtc.ToLocalTime().ToString("d MMM yyyy HH:mm") + " - " + (fails + warns == 0 ? "no problems." : fails + " problem(s), " + warns + " warning(s).");
    }

    private void Start()
    {
        try { _cts?.Cancel(); } catch { }
        CancellationTokenSource cts = new CancellationTokenSource();
        _cts = cts;

        _list.Children.Clear();
        _all.Clear();
        _report = null;
        _running = true;
        _runBtn.Content = "Checking…";
        _runBtn.Opacity = 0.8d;
        _copyBtn.IsEnabled = false;
        _summary.Text = "Checking… this can take up to a minute for remote storage.";
        _summary.Foreground = Br(CText2);

        // Each run captures its own token source, so results queued by a replaced run are dropped
        // when they reach the UI thread and never mix into the new list.
        Task.Run(delegate { return SystemChecker.Run(true, cts.Token, delegate(CheckResult item) { Dispatcher.BeginInvoke((Action)delegate { if (!cts.IsCancellationRequested) Arrived(item); }, Array.Empty<object>()); }); })
            .ContinueWith(delegate(Task<SystemCheckReport> t)
            {
                // A cancelled run (window closing, Run again, or a fix) must not touch the window,
                // so it also skips saving its report.
                if (cts.IsCancellationRequested) return;
                // A faulted run gives a null report plus its innermost exception; Finish shows
                // that message or "unknown error".
                SystemCheckReport report = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                Exception error = t.Exception?.GetBaseException();
                // The UI is updated before the store is written, and the save stays on the pool
                // thread so disk work never blocks the window.
                Dispatcher.BeginInvoke((Action)delegate { Finish(report, error); }, Array.Empty<object>());
                if (report != null) { try { SystemCheckStore.SaveAndLog(report); } catch { } }
            }, TaskScheduler.Default);
    }

    private void Finish(SystemCheckReport report, Exception error)
    {
        _report = report;
        _running = false;
        _runBtn.Content = "Run again";
        _runBtn.Opacity = 1d;
        _copyBtn.IsEnabled = report != null;
        if (report == null)
        {
            _summary.Text = "The check could not finish: " + (error?.Message ?? "unknown error");
            _summary.Foreground = Br(CFail);
            return;
        }
        int warns = report.Count(CheckStatus.Warn), fails = report.Count(CheckStatus.Fail);
        // For example 2 failures and 1 warning give "2 problems need attention · 1 warning(s)".
        _summary.Text = fails > 0 ? (fails == 1 ? "1 problem needs attention" : fails + " problems need attention") + (warns > 0 ? " · " + warns + " warning(s)" : "")
            : warns > 0 ? "No problems · " + warns + " warning(s)" : "Everything Velocity needs is in place";
        _summary.Foreground = Br(fails > 0 ? CFail : warns > 0 ? CWarn : COk);
    }

    /// <summary>Non-essential items only show up when a check fails or warns.</summary>
    private static bool Visible(CheckResult r)
    {
        // Also filters the copied report, so the clipboard matches the rows on screen.
        return r.Essential || r.Status == CheckStatus.Warn || r.Status == CheckStatus.Fail;
    }

    private void Arrived(CheckResult item)
    {
        _all.Add(item);
        if (Visible(item)) AddRow(item);
    }

    private void AddRow(CheckResult item)
    {
        // Advice and fix buttons appear only for warnings and failures, never for Ok, Info or
        // skipped items.
        bool showFix = item.Status == CheckStatus.Warn || item.Status == CheckStatus.Fail;

        var grid = new Grid { Margin = new Thickness(0d, 2d, 0d, 2d) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28d) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var (dot, mark) = item.Status == CheckStatus.Ok ? (COk, "✓")
            : item.Status == CheckStatus.Warn ? (CWarn, "!")
            : item.Status == CheckStatus.Fail ? (CFail, "✕")
            : item.Status == CheckStatus.Info ? (CInfo, "i") : (CSkip, "–");
        var icon = new Border { Width = 18d, Height = 18d, CornerRadius = new CornerRadius(9d), Background = Br(dot), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2d, 1d, 0d, 0d) };
        icon.Child = new TextBlock { Text = mark, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 10.5d, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0); grid.Children.Add(icon);

        var mid = new StackPanel();
        var title = new TextBlock { FontSize = 12.5d, Foreground = Br(CText), TextWrapping = TextWrapping.Wrap };
        title.Inlines.Add(new Run(item.Title) { FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(item.Detail)) title.Inlines.Add(new Run("  —  " + item.Detail) { Foreground = Br(CText3), FontSize = 12d });
        mid.Children.Add(title);
        if (showFix && !string.IsNullOrWhiteSpace(item.Fix))
        {
            mid.Children.Add(new TextBlock { Text = "What to do: " + item.Fix, FontSize = 12d, Foreground = Br(CText2), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 1d, 0d, 0d) });
        }
        Grid.SetColumn(mid, 1); grid.Children.Add(mid);

        if (showFix && !string.IsNullOrEmpty(item.FixAction))
        {
            string label;
            switch (item.FixAction)
            {
                case "service.start": label = "Start service"; break;
                case "service.auto": label = "Start with Windows"; break;
                case "service.install": label = "Install service"; break;
                // Unknown actions still get a button; RunFix then reports "Unknown action."
                default: label = "Fix"; break;
            }
            Button fix = MakeButton(label, true, delegate { RunFix(item.FixAction); });
            fix.Margin = new Thickness(10d, 0d, 0d, 0d);
            fix.Padding = new Thickness(10d, 3d, 10d, 3d);
            fix.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(fix, 2); grid.Children.Add(fix);
        }

        _list.Children.Add(new Border { BorderBrush = Br(CLine), BorderThickness = new Thickness(0d, 0d, 0d, 1d), Padding = new Thickness(0d, 3d, 0d, 4d), Child = grid });
    }

    /// <summary>
    /// The service call runs on the UI thread, so the window waits until it returns.
    /// </summary>
    private void RunFix(string action)
    {
        (bool ok, string msg) r;
        try
        {
            switch (action)
            {
                case "service.start": r = WindowsServiceManager.Start(); break;
                case "service.auto": r = WindowsServiceManager.SetStartWithWindows(true); break;
                case "service.install": r = WindowsServiceManager.Install(); break;
                default: r = (false, "Unknown action."); break;
            }
        }
        catch (Exception e) { r = (false, e.Message); }
        if (!r.ok)
            ThemedMessageBox.Show(string.IsNullOrWhiteSpace(r.msg) ? "The change was not made." : r.msg, "System check", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Rerun whether or not the change worked, so the rows show the machine's real state.
        Start();
    }

    private void CopyReport()
    {
        // The report is null during a run or after a failed one, when the copy button is also
        // disabled.
        if (_report == null) return;
        try
        {
            Clipboard.SetText(_report.ToText(item => Visible(item)));
            // This message replaces the summary until the next run finishes.
            _summary.Text = "Report copied to the clipboard.";
            _summary.Foreground = Br(CAccent);
        }
        catch (Exception e) { ThemedMessageBox.Show("Could not copy the report: " + e.Message, "System check", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private static SolidColorBrush Br(Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen brushes are immutable, so they can be shared between elements and read from any
        // thread.
        b.Freeze();
        return b;
    }
}
