using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Velocity.Dialogs;
using Velocity.Services;

namespace Velocity;

/// <summary>
/// App start-up.
///
/// A single executable can run in two modes:
///   • normal UI mode        — no arguments; the full window.
///   • background agent mode — launched with <c>--background</c> (or <c>-b</c>); no window at
///                             all, it only drives scheduled jobs (<see cref="ScheduleAgent"/>).
/// </summary>
public partial class App : Application
{
    private ScheduleAgent? _agent;
    private MainWindow? _mainUi;          // the main window once it has been created
    private EventWaitHandle? _activateEvent;   // a second launch signals this to surface the running window

    /// <summary>
    /// Order matters: logging, then the database, then theme and graphics read from it, then either
    /// the agent or the lock, splash and main window. A database failure stops start-up with exit
    /// code 1, while theme or graphics failures are ignored.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The flag may appear anywhere among the arguments and in any letter case.
        bool background = e.Args.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(a, "-b", StringComparison.OrdinalIgnoreCase));

        // Crash/error logging first of all, so even a failure during start-up gets recorded.
        CrashLog.Install(background ? "service-agent (--background)" : "ui");

        // Last-resort guard for the UI thread: a rare exception here would otherwise tear the whole app
        // down with no explanation. It is logged to file and shown to the operator instead; the window
        // keeps running.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // --crashtest <kind>: crash on purpose, after the handlers above are in place.
        if (CrashTest.MaybeRun(e, this)) return;

        try { DatabaseBootstrap.Ensure(); }
        catch (Exception ex)
        {
            CrashLog.Log("Startup/DatabaseBootstrap", ex);
            ThemedMessageBox.Show(
                "Velocity could not create or open its database:\n\n" + ex.Message,
                "Velocity", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Load the chosen theme into the app before any window opens.
        try { ThemeColors.ApplyToResources(); } catch { /* non-fatal */ }

        // Apply the saved Graphics & performance setting before any window opens.
        try
        {
            // This runs only after the database exists, since the setting is stored in it. A
            // missing or null value falls back to "auto".
            GraphicsCapability.SetMode(SettingsStore.Get(VelocityPaths.WorkspaceDb, "perf.mode", "auto") ?? "auto");
            GraphicsCapability.ApplyToResources();
        }
        catch { /* non-fatal */ }

        if (background)
        {
            // Headless agent: no UI, schedule worker on a 5-second tick.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _agent = new ScheduleAgent();
            _agent.Start(5);
            // Returning here means agent mode never starts the activation listener or the lock
            // prompt.
            return;
        }

        // Normal mode: prepare-and-show. The passphrase gate (if one is set) and the splash both run
        // BEFORE the real window is constructed and shown — that window is the heavy part (InitializeComponent
        // + LoadWorkspace over the whole UI), and constructing it up-front made Windows flag it "not responding"
        // while the gate/splash covered it. Constructed after the gate, it's already loaded and responsive by
        // the time the splash fades, so it appears straight away and nothing ever locks up.

        // Listen for a second launch asking this instance to bring its window to the front.
        StartActivationListener();

        // Keep the app alive while the lock prompt is the only window; the previous mode is restored after it.
        var prevMode = ShutdownMode;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        bool unlocked = PassAppLock();
        // Restored only once the prompt has closed, so that later closing the main window ends the
        // app as usual.
        ShutdownMode = prevMode;

        if (!unlocked)
        {
            // Canceled the lock prompt: close cleanly before the window/splash ever exist.
            Shutdown(0);
            return;
        }

        ShowSplashThenMain();
    }

    /// <summary>Creates (or attaches to) the named event a second launch signals, and a thread that, when it
    /// fires, brings the existing UI window to the front.</summary>
    private void StartActivationListener()
    {
        try
        {
            // AutoReset wakes the waiting thread once per signal. The Local\ prefix limits the
            // name to the current Windows session.
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Velocity.UI.Activate");
            // A background thread, so its endless wait never keeps the process alive after
            // shutdown.
            var t = new Thread(() =>
            {
                while (true)
                {
                    // Window work has to run on the UI thread, so it is queued there without this
                    // thread waiting for it.
                    try { _activateEvent!.WaitOne(); Dispatcher.BeginInvoke(new Action(ActivateMainUi)); }
                    catch { break; }   // disposed
                }
            }) { IsBackground = true, Name = "VelocityUiActivationListener" };
            t.Start();
        }
        catch (Exception ex) { CrashLog.Log("Startup/ActivationListener", ex); }
    }

    /// <summary>Surface this instance's main window.</summary>
    private void ActivateMainUi()
    {
        try
        {
            // Preference order: the tracked main window once loaded, then any loaded MainWindow,
            // then any visible window. A signal during the lock prompt or splash therefore
            // surfaces that window instead. With no window at all, nothing happens.
            var w = (_mainUi is { IsLoaded: true } ? _mainUi : null)
                        ?? Windows.OfType<Window>().FirstOrDefault(x => x is global::Velocity.MainWindow && x.IsLoaded)
                        ?? Windows.OfType<Window>().FirstOrDefault(x => x.IsVisible);
            if (w is null) return;
            if (!w.IsVisible) w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
            w.Topmost = true; w.Topmost = false;   // pop to the front reliably
            w.Focus();
        }
        catch { /* non-fatal */ }
    }

    /// <summary>When an app lock is enabled (Settings → Security), ask for the passphrase to show anything
    /// about Velocity. Returns true to continue start-up, false to exit without ever creating the main window
    /// or splash.</summary>
    private bool PassAppLock()
    {
        try
        {
            if (!AppLock.IsSet()) return true;
            // ShowDialog returns null or false when the prompt closes without unlocking, and both
            // mean exit.
            return new AppLockWindow().ShowDialog() == true;
        }
        catch (Exception ex)
        {
            CrashLog.Log("Startup/AppLock", ex);
            try
            {
                ThemedMessageBox.Show(
                    "Velocity could not check its app lock:\n\n" + ex.Message,
                    "Velocity", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { /* non-fatal */ }
            return false;                        // the lock could not be checked, so nothing is shown
        }
    }

    /// <summary>Shows the start-up splash, constructs the main window behind it, then, once the splash has
    /// finished, fades it out and reveals the already-loaded main window. If the splash can't be shown the
    /// main window opens directly; if the main window can't be built the error is passed on.</summary>
    private void ShowSplashThenMain()
    {
        SplashWindow? splash = null;
        try
        {
            string subtitle = "";
            try { subtitle = "v" + AppVersionString() + "  ·  Velocity Enterprise Backup Suite"; } catch { /* cosmetic */ }
            splash = new SplashWindow(3000, subtitle);
            splash.Show();
        }
        catch { splash = null; }

        MainWindow main;
        try
        {
            main = new MainWindow();   // parse XAML + build the UI + seed data BEFORE the splash ends, so the
                                       // reveal is instant and the window never looks unresponsive afterwards
        }
        catch
        {
            // Closed first so the splash doesn't stay on screen while the error propagates.
            try { splash?.Close(); } catch { /* non-fatal */ }
            throw;                     // no UI could be built
        }
        // Set before the window is shown, but ActivateMainUi ignores it until it has loaded.
        _mainUi = main;

        if (splash == null) { main.Show(); return; }        // couldn't show the splash — open the app directly

        // The main window is shown only after the splash has faded out, not as soon as it
        // finishes.
        splash.Finished += () =>
            splash.FadeOutAndClose(() =>
            {
                try { main.Show(); main.Activate(); } catch { /* non-fatal */ }
            });
    }

    /// <summary>The running assembly's version (file version if set, else assembly version) — for the splash line.</summary>
    private static string AppVersionString()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string? v = ((System.Reflection.AssemblyFileVersionAttribute?)
                         System.Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyFileVersionAttribute)))?.Version;
            return v ?? asm.GetName().Version?.ToString() ?? "1.0.0";
        }
        catch { return "1.0.0"; }
    }

    /// <summary>
    /// Logs the exception, marks it handled and tells the operator, pointing at the Logs folder
    /// beside the workspace database.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        CrashLog.Log("UI thread (dispatcher)", e.Exception);
        e.Handled = true;   // keep Velocity running — a single failed action must not kill the app
        string logs = "";
        // A failure here only leaves the folder out of the message.
        try { logs = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(VelocityPaths.WorkspaceDb) ?? "", "Logs"); } catch { /* cosmetic */ }
        ThemedMessageBox.Show(
            "Something went wrong:\n\n" + e.Exception.Message + "\n\nVelocity stayed open. Full details (with the stack trace) were saved to the crash log under:\n" + logs,
            "Velocity", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Starts the agent in this window's process ("Run anyway" with the service off); OnExit stops it.</summary>
    internal void EnsureAgent()
    {
        if (_agent != null) return;
        _agent = new ScheduleAgent();
        _agent.Start(5);
    }

    /// <summary>
    /// Each clean-up step has its own try, so one failure can't skip the next. Disposing the event
    /// makes the listener's wait throw, which ends its loop.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try { _agent?.Stop(); } catch { /* non-fatal */ }
        try { _activateEvent?.Dispose(); } catch { /* non-fatal */ }
        base.OnExit(e);
    }
}
