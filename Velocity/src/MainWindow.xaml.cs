using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Diagnostics;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Security.Cryptography;
using Path = System.IO.Path;
using Velocity.Dialogs;
using Velocity.Reports;
using Velocity.Services;
using Velocity.ViewModels;
using Velocity.Licensing;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Velocity
{
    public partial class MainWindow
    {
        private const bool UseStaticFeed = false;
        private const int LicenseWarningDays = 2;
        private const int GraphPageSize = 10;

        private readonly MainViewModel _vm;
        private bool _reflecting;
        private DispatcherTimer? _scheduleTimer;
        private DispatcherTimer? _uiTicker;
        private int _boltTotal;
        private DashboardKpis? _reportsKpis;
        private TableReport? _currentReport;
        private DateTime _fromDate;
        private DateTime _toDate;
        private bool _suppressSearch;
        private bool _suppressRange;
        private List<PerfBar>? _graphAllData;
        private int _graphPage;
        private VelocityServiceState? _lastSvcState;
        private bool _lastSvcHold;
        private bool _holdCache;
        private bool _suppressSvcToggle;
        private bool _updatePromptOpen;
        private bool _cargoCollapsed;

        // ------- App lock (Ctrl+L locks now) -------
        private bool _locking;

        // Global "lock now" hotkey: Ctrl+L, handled app-wide.
        private void LockShortcutInit()
        {
            // PreviewKeyDown tunnels from the window down, so Ctrl+L is seen before the focused
            // control gets it.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    // Handled keeps Ctrl+L from also reaching the focused control, such as a text
                    // box.
                    e.Handled = true;
                    LockNow();
                }
            };
        }

        // Modal app lock: the tray icon and the taskbar entry are hidden while the
        // unlock dialog is up; the window closes when the unlock is not confirmed.
        public void LockNow()
        {
            // Re-entry guard: a second lock request while the unlock dialog is up returns at once.
            if (_locking) return;
            if (!AppLock.IsSet())
            {
                ThemedMessageBox.Show("To lock Velocity, first set an app password under Settings → Security.", "Velocity", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _locking = true;
            try
            {
                // Temporarily kill both the tray icon and the taskbar entry so the app
                // vanishes visibly until the user authenticates.
                if (_tray != null) _tray.Visible = false;
                ShowInTaskbar = false;
                Hide();

                // The main window is hidden, so the dialog carries the only taskbar entry while
                // locked.
                var dlg = new AppLockWindow { ShowInTaskbar = true };
                if (dlg.ShowDialog() == true)
                {
                    Show();
                    // Unlock always returns the window to Normal, even if it was maximized before
                    // the lock.
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                    Activate();
                    // Toggling Topmost brings the window to the front without leaving it pinned
                    // above other windows.
                    Topmost = true; Topmost = false;
                }
                else
                {
                    // A cancelled or failed unlock closes the main window. OnClosed then disposes
                    // the tray icon.
                    Close();
                }
            }
            finally { _locking = false; }
        }

        // The custom chrome's maximize path sets WindowState.Maximized; on 4K
        // monitors with Windows DPI scaling (e.g. 200%) the physical-pixel rect
        // Windows reports for the maximized window can extend a few pixels past
        // the monitor's work area and end up behind the taskbar. Restore the
        // native WS_MAXIMIZEBOX/MINIMIZEBOX styles and answer WM_GETMINMAXINFO
        // ourselves so the maximized rect is clamped to the work area.
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WM_GETMINMAXINFO = 0x0024;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }
        private bool _minMaxHooked;

        private void RestoreNativeMinMaxStyles()
        {
            try
            {
                ShowInTaskbar = true;
                var handle = new WindowInteropHelper(this).Handle;
                // There is no handle before the native window exists. In that case neither the
                // styles nor the hook are applied.
                if (handle == IntPtr.Zero) return;
                int style = GetWindowLong(handle, GWL_STYLE);
                // OR keeps every existing style bit and only adds the minimize and maximize boxes.
                SetWindowLong(handle, GWL_STYLE, style | WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
                // The hook is added only once, so repeated calls don't clamp the same message
                // through several hooks.
                if (!_minMaxHooked)
                {
                    var source = HwndSource.FromHwnd(handle);
                    if (source != null)
                    {
                        source.AddHook(TaskbarWindowProc);
                        _minMaxHooked = true;
                    }
                }
            }
            catch { }
        }

        private IntPtr TaskbarWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                try { ConstrainMaximizeToWorkArea(hwnd, lParam); } catch { }
            }
            // handled stays false, so WPF's own processing of the message still runs after the
            // structure is edited in place.
            return IntPtr.Zero;
        }

        private static void ConstrainMaximizeToWorkArea(IntPtr hwnd, IntPtr lParam)
        {
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero) return;
            // cbSize must be set before GetMonitorInfo, or the call fails and the early return
            // below leaves the Windows defaults in place.
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(monitor, ref info)) return;
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            var work = info.rcWork;
            var full = info.rcMonitor;
            // ptMaxPosition is relative to the monitor's own origin, not the virtual screen. With
            // a second monitor at Left 3840 and its taskbar at the bottom, work.Left - full.Left =
            // 0. With an 80 px taskbar on the left edge, the result is 80.
            mmi.ptMaxPosition.X = work.Left - full.Left;
            mmi.ptMaxPosition.Y = work.Top - full.Top;
            // The maximized size is the work area. On a 3840x2160 monitor with an 80 px bottom
            // taskbar, this gives 3840x2080, so the window stops at the taskbar.
            mmi.ptMaxSize.X = work.Right - work.Left;
            mmi.ptMaxSize.Y = work.Bottom - work.Top;
            // Writes the edited copy back into the buffer Windows reads once the message returns.
            // Without this, the clamped values are lost.
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        // ------- System tray (consistent with Desktop) -------
        private Forms.NotifyIcon? _tray;

        // Reads the persisted "Minimize To Tray" preference (on until Settings turns it off, as the
        // Settings box shows it); false when it can't be read.
        private static bool MinimizeToTrayEnabled()
        {
            try { return SettingsStore.GetBool(VelocityPaths.WorkspaceDb, "ui.minimize_to_tray", true); }
            catch { return false; }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Restore the native WS_MAXIMIZEBOX style and the WM_GETMINMAXINFO
            // hook so maximized state respects the taskbar on Windows DPI scaling
            // (e.g. 200% on 4K) instead of overflowing past the bottom edge.
            try { RestoreNativeMinMaxStyles(); } catch { }
            try { TrayInit(); } catch { }
            try { LockShortcutInit(); } catch { }
        }

        private void TrayInit()
        {
            // Idempotent: HideToTray may call this again, and the guard keeps IsVisibleChanged
            // from being subscribed twice.
            if (_tray != null) return; // already initialized
            _tray = new Forms.NotifyIcon
            {
                Text = "Velocity Enterprise Backup Suite",
                Icon = TryLoadAppIcon(),
                Visible = false // only visible while hidden-to-tray
            };
            _tray.DoubleClick += (_, __) => RestoreFromTray();
            var menu = new Forms.ContextMenuStrip();
            var openItem = new Forms.ToolStripMenuItem("Open Velocity");
            openItem.Click += (_, __) => RestoreFromTray();
            var exitItem = new Forms.ToolStripMenuItem("Exit");
            exitItem.Click += (_, __) => Close();
            menu.Items.Add(openItem);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(exitItem);
            _tray.ContextMenuStrip = menu;

            IsVisibleChanged += OnMainWindowVisibleChanged;
        }

        private static System.Drawing.Icon? TryLoadAppIcon()
        {
            // MainModule can be unavailable. The fallback is the generic application icon, and a
            // null icon leaves the tray entry without an image.
            try { return System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule!.FileName!); }
            catch
            {
                try { return System.Drawing.SystemIcons.Application; }
                catch { return null; }
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Honor the user's Minimize To Tray preference: when on, a minimize collapses
            // to the tray instead of leaving the window parked in the taskbar. WindowState
            // is not touched here (re-entry loop); HideToTray's Hide() takes care of it.
            if (WindowState == WindowState.Minimized && MinimizeToTrayEnabled())
            {
                HideToTray();
            }
        }

        private void HideToTray()
        {
            try
            {
                if (_tray == null) TrayInit();
                if (_tray != null) _tray.Visible = true;
                ShowInTaskbar = false;
                Hide();
            }
            catch { }
        }

        private void RestoreFromTray()
        {
            try
            {
                Show();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                Activate();
                Topmost = true; Topmost = false;
                if (_tray != null) _tray.Visible = false;
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (_tray != null)
                {
                    // Hidden before Dispose so the icon is removed from the notification area.
                    // Setting it to null means later calls see no tray.
                    _tray.Visible = false;
                    _tray.Dispose();
                    _tray = null;
                }
            }
            catch { }
            // The base is called after tray cleanup, even when that cleanup throws.
            base.OnClosed(e);
        }

        // Trace the announcement pipeline so a failure is diagnosable even
        // without Debug output: every step lands in the scheduler log and in
        // "announcement-trace.log" under the app root. Best-effort; never
        // lets a logging failure interrupt the caller.
        private void AnnTrace(string line)
        {
            // Stamped once with local time of day only, so both sinks get the same text.
            string stamped = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line;
            try { _scheduler.Note(stamped); } catch { }
            try
            {
                string root = VelocityPaths.Root;
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "announcement-trace.log"), stamped + Environment.NewLine);
            }
            catch { }
        }

        // ------- Announcements (local cache, displayed by MainWindow) -------
        private AnnouncementRecord? _announcement;
        private string? _shownImagePath;

        private void RefreshAnnouncement(bool force = false)
        {
            // The check time is stamped before the try, so a failing refresh is also not retried
            // until the interval passes. Passing force skips the throttle.
            if (!force && DateTime.UtcNow - _announcementLastCheck < AnnouncementRefreshInterval) return;
            _announcementLastCheck = DateTime.UtcNow;
            try
            {
                var next = AnnouncementStore.SelectActive(VelocityPaths.WorkspaceDb, AppSettings.ClientVersion);
                if (SameAnnouncement(_announcement, next))
                {
                    // Same announcement: fetch its image when it is still missing.
                    if (next != null && !next.HasImage && !string.IsNullOrWhiteSpace(next.ImageUrl))
                    {
                        BeginAnnouncementImageFetch(next);
                    }
                    // The image path may have changed since it was last shown; re-render the image then.
                    if (next != null && !string.Equals(next.ResolvedImagePath, _shownImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        _announcement = next;
                        RenderAnnouncementImage(next);
                    }
                    return;
                }
                // A different announcement (or none): render it and fetch its image if not cached.
                _announcement = next;
                RenderAnnouncement();
                BeginAnnouncementImageFetch(next);
            }
            catch (Exception ex) { _scheduler.Note("Announcement refresh failed: " + ex.Message); }
        }

        // The card shows what the store holds at once; the tick refreshes it every interval after.
        private void InitAnnouncements() => RefreshAnnouncement(force: true);

        // Downloads the announcement's image off the UI thread (AnnouncementImageFetcher keeps the
        // attempts and the last failure), then paints it when the card still shows that announcement.
        private async void BeginAnnouncementImageFetch(AnnouncementRecord? a)
        {
            if (a == null || a.HasImage || string.IsNullOrWhiteSpace(a.ImageUrl)) return;
            try
            {
                AnnTrace($"ANN fetch: {a.AnnouncementId} from {a.ImageUrl}");
                bool ok = await System.Threading.Tasks.Task.Run(() => AnnouncementImageFetcher.FetchAsync(VelocityPaths.WorkspaceDb, a));
                AnnTrace(ok ? $"ANN fetch: stored {a.LocalPath}" : "ANN fetch: none - " + (AnnouncementImageFetcher.LastFailure ?? "busy or no attempts left"));
                if (ok && string.Equals(_announcement?.AnnouncementId, a.AnnouncementId, StringComparison.OrdinalIgnoreCase))
                {
                    _announcement = a;
                    RenderAnnouncementImage(a);
                }
            }
            catch (Exception ex) { AnnTrace("ANN fetch failed: " + ex.Message); }
        }

        // Two records are the same announcement when the AnnouncementId and the local
        // image path match.
        private static bool SameAnnouncement(AnnouncementRecord? a, AnnouncementRecord? b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            // Ids and paths compare case-insensitively. Two nulls count as the same, so "no
            // announcement" does not re-render on every refresh.
            return string.Equals(a.AnnouncementId, b.AnnouncementId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.LocalPath, b.LocalPath, StringComparison.OrdinalIgnoreCase);
        }

        // Shows the current announcement in the card: headline, body, image, and a hand
        // cursor on the image when its link is allowed.
        private void RenderAnnouncement()
        {
            if (AnnouncementCard == null) return;
            var a = _announcement;
            if (a == null)
            {
                AnnouncementCard.Visibility = Visibility.Collapsed;
                return;
            }
            AnnouncementCard.Visibility = Visibility.Visible;
            if (AnnouncementHeadline != null)
            {
                AnnouncementHeadline.Text = a.Headline ?? "";
                AnnouncementHeadline.Visibility = string.IsNullOrWhiteSpace(a.Headline) ? Visibility.Collapsed : Visibility.Visible;
            }
            if (AnnouncementBody != null)
            {
                AnnouncementBody.Text = a.Body ?? "";
                AnnouncementBody.Visibility = string.IsNullOrWhiteSpace(a.Body) ? Visibility.Collapsed : Visibility.Visible;
            }
            RenderAnnouncementImage(a);
            if (AnnouncementImageHost != null)
            {
                // Uses the same check as OnAnnouncementClick, so the hand cursor appears only
                // where a click would open the link.
                AnnouncementImageHost.Cursor = IsAllowedAnnouncementLink(a.LinkUrl) ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            }
        }

        // Loads the cached announcement image into the card; the image host is collapsed
        // when there is no image or it can't be read.
        private void RenderAnnouncementImage(AnnouncementRecord a)
        {
            if (AnnouncementImage == null || AnnouncementImageHost == null) return;
            if (!a.HasImage)
            {
                AnnTrace($"ANN render: no image for {a.AnnouncementId} " + $"(localPath={a.LocalPath ?? "(null)"}, " + $"derived={AnnouncementStore.CachedImagePath(a.AnnouncementId)})");
                AnnouncementImageHost.Visibility = Visibility.Collapsed;
                AnnouncementImage.Source = null;
                _shownImagePath = null;
                return;
            }
            try
            {
                string? resolved = a.ResolvedImagePath;
                if (resolved == null)
                {
                    AnnouncementImageHost.Visibility = Visibility.Collapsed;
                    AnnouncementImage.Source = null;
                    _shownImagePath = null;
                    return;
                }
                // The bytes are read up front and the bitmap is cached on load, so the file is not
                // held open. A later fetch can then replace it.
                var bytes = File.ReadAllBytes(resolved);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(bytes);
                bmp.EndInit();
                // Freezing makes the bitmap immutable once it has been assigned to the image.
                bmp.Freeze();
                AnnouncementImage.Source = bmp;
                AnnouncementImageHost.Visibility = System.Windows.Visibility.Visible;
                // Recorded so RefreshAnnouncement can tell when the resolved path no longer
                // matches what is on screen.
                _shownImagePath = resolved;
                AnnTrace($"ANN render: image applied from {resolved} ({bmp.PixelWidth}x{bmp.PixelHeight})");
            }
            catch (Exception ex)
            {
                _scheduler.Note("Announcement image unreadable: " + ex.Message);
                AnnouncementImageHost.Visibility = Visibility.Collapsed;
                AnnouncementImage.Source = null;
                _shownImagePath = null;
            }
        }

        private void OnAnnouncementDismiss(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so it does not also reach handlers on enclosing elements.
            e.Handled = true;
            try
            {
                var a = _announcement;
                if (a == null) return;
                AnnouncementStore.Dismiss(VelocityPaths.WorkspaceDb, a.AnnouncementId);
                _announcement = null;
                RenderAnnouncement();
                // MinValue makes the next RefreshAnnouncement run regardless of the interval, so
                // the next active announcement can replace the dismissed one.
                _announcementLastCheck = DateTime.MinValue;
            }
            catch (Exception ex) { _scheduler.Note("Announcement dismiss failed: " + ex.Message); }
        }

        private void OnAnnouncementClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var a = _announcement;
                if (a == null) return;
                if (!IsAllowedAnnouncementLink(a.LinkUrl))
                {
                    // An empty link is skipped silently. Only a non-empty link that fails the
                    // check is logged.
                    if (!string.IsNullOrWhiteSpace(a.LinkUrl))
                    {
                        _scheduler.Note("Announcement link blocked (host not allow-listed): " + a.LinkUrl);
                    }
                    return;
                }
                // The check above returned true, so LinkUrl is non-empty here.
                BrowserLauncher.OpenUrl(a.LinkUrl!);
            }
            catch (Exception ex) { _scheduler.Note("Announcement click failed: " + ex.Message); }
        }

        // Only https links to an allow-listed host (or one of its subdomains) are opened.
        private static bool IsAllowedAnnouncementLink(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // Leading and trailing spaces are trimmed, and relative URLs are rejected.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)) return false;
            // Only https is accepted; http, file and other schemes return false even for an
            // allowed host.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            string host = uri.Host;
            foreach (string allowed in AnnouncementAllowedHosts)
            {
                if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase)) return true;
                // The leading dot limits matches to real subdomains. With "example.com" allowed,
                // "news.example.com" passes but "badexample.com" does not. An empty allow-list
                // rejects every link.
                if (host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private void OnAuditReport(object sender, RoutedEventArgs e)
        {
            try
            {
                new AuditReportWindow(null) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Could not open the audit report window.\n\n" + ex.Message, "Audit report", MessageBoxButton.OK);
            }
        }

        // ------- Job context menu -------
        private JobViewModel? JobFromMenu(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as JobViewModel;
        }

        private void OnJobRename(object sender, RoutedEventArgs e)
        {
            var job = JobFromMenu(sender);
            if (job == null) return;
            // The right-clicked job becomes the selection before the dialog opens.
            _vm.SelectedJob = job;
            var dlg = new InputDialog("Rename job", "New name for “" + job.Name + "”:", "Rename", "Job name", job.Name, false);
            ShowDialog(dlg, ok =>
            {
                if (ok != true) return;
                string name = dlg.Value;
                // An empty or unchanged name does nothing. The comparison is ordinal, so a change
                // in case alone counts as a rename.
                if (name.Length == 0 || string.Equals(name, job.Name, StringComparison.Ordinal)) return;
                try { _vm.Rename(job.Id, name); }
                catch (Exception ex) { ShowError("Rename job", ex); }
            });
        }

        private void OnJobDelete(object sender, RoutedEventArgs e)
        {
            var job = JobFromMenu(sender);
            if (job == null) return;
            _vm.SelectedJob = job;
            // A running job is refused before the confirmation is shown.
            if (job.IsRunning)
            {
                ThemedMessageBox.Show("“" + job.Name + "” is running right now.\nStop the run (or let it finish), then delete the job.", "Delete job", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new ConfirmDialog("Delete job", "Delete “" + job.Name + "”?\n\nIts schedule, queued runs, and run history are removed with it. Backup archives already created are NOT deleted.", "Delete job", null, "Cancel", ConfirmTone.Warning);
            ShowDialog(dlg, _ =>
            {
                // Only the primary choice deletes. Closing or cancelling the dialog keeps the job.
                if (dlg.Choice != ConfirmChoice.Primary) return;
                try { _vm.Delete(job.Id); }
                catch (Exception ex) { ShowError("Delete job", ex); }
            });
        }

        // ------- Marquee (rotating status messages) -------
        private DispatcherTimer? _marqueeTimer;
        private int _marqueeIndex;

        private void InitMarquee()
        {
            try
            {
                _marquee.Changed += OnMarqueeChanged;
                // Any previous timer is stopped before it is replaced, so two timers never advance
                // the marquee at once.
                _marqueeTimer?.Stop();
                _marqueeTimer = new DispatcherTimer { Interval = MarqueeDwell };
                _marqueeTimer.Tick += (_, __) => AdvanceMarquee();
                _marqueeTimer.Start();
                RefreshMarqueeProducers(true);
                RenderMarquee();
            }
            catch (Exception ex) { _scheduler.Note("Marquee init failed: " + ex.Message); }
        }

        private void OnMarqueeChanged()
        {
            // Changed may be raised off the UI thread, so the handler re-posts itself to the
            // dispatcher before touching the index or the view.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnMarqueeChanged));
                return;
            }
            // Back to the first message, so the index never points past a list that shrank.
            _marqueeIndex = 0;
            RenderMarquee();
        }

        private void AdvanceMarquee()
        {
            var messages = _marquee.Snapshot();
            // With no messages, the modulo below would divide by zero. The display is still
            // rendered so it reflects the empty list.
            if (messages.Count == 0)
            {
                RenderMarquee();
                return;
            }
            _marqueeIndex = (_marqueeIndex + 1) % messages.Count;
            RenderMarquee();
        }

        private void OnMarqueePrev(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            StepMarquee(-1);
        }

        private void OnMarqueeNext(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            StepMarquee(1);
        }

        private void StepMarquee(int direction)
        {
            try
            {
                var messages = _marquee.Snapshot();
                // With zero or one message there is nothing to step to, and the dwell timer is
                // left running as is.
                if (messages.Count <= 1) return;
                // Double modulo so a backward step wraps instead of going negative. With 5
                // messages, index 0 and direction -1: (-1 % 5 + 5) % 5 = 4.
                _marqueeIndex = ((_marqueeIndex + direction) % messages.Count + messages.Count) % messages.Count;
                // restart the dwell so a manual step gets a full interval
                _marqueeTimer?.Stop();
                _marqueeTimer?.Start();
                RenderMarquee();
            }
            catch (Exception ex) { _scheduler.Note("Marquee step failed: " + ex.Message); }
        }

        private void RefreshMarqueeProducers(bool force = false)
        {
            // Throttled to MarqueeProducerInterval unless forced. The stamp is taken before the
            // producers run.
            if (!force && DateTime.UtcNow - _marqueeProducersLastRun < MarqueeProducerInterval) return;
            _marqueeProducersLastRun = DateTime.UtcNow;
            // Each producer has its own try, so one failure doesn't skip the rest. Idle-message
            // failures are ignored without a note.
            try { ProduceLicenseMessage(); }
            catch (Exception ex) { _scheduler.Note("Marquee license producer: " + ex.Message); }
            try { ProduceServiceMessage(); }
            catch (Exception ex) { _scheduler.Note("Marquee service producer: " + ex.Message); }
            try { ProduceJobFailureMessage(); }
            catch (Exception ex) { _scheduler.Note("Marquee job producer: " + ex.Message); }
            try { ProduceIdleMessage(); }
            catch { }
        }
    }
}
