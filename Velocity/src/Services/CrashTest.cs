/*
 * Deliberately triggers one chosen kind of failure when the command line carries a --crashtest
 * switch, to confirm that CrashLog and native dump collection capture it. RunFromMain handles the
 * switch before any UI exists, while MaybeRun handles it during WPF startup. Both parse the kind
 * and call Run, which installs CrashLog, logs a start marker and dispatches to the matching
 * routine. Kinds that do not end the process by themselves call Exit, which shuts down after a
 * short delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Velocity.Services
{
    public static class CrashTest
    {
        /// <summary>
        /// Set atomically from 0 to 1, so only the first Run proceeds even if both entry points see
        /// the switch.
        /// </summary>
        private static int _started;

        public static bool RunFromMain(string[] args)
        {
            // The args passed to Main are checked first, then the full process command line.
            string kind = ParseKind(args) ?? ParseKind(Environment.GetCommandLineArgs());
            if (kind == null) return false;
            // The "ui" kind needs a dispatcher, so returning false lets normal startup continue
            // and leaves the test to MaybeRun.
            if (kind == "ui") return false;
            Run(kind, null);
            return true;
        }

        public static bool MaybeRun(StartupEventArgs e, Application app)
        {
            string kind = ParseKind(Environment.GetCommandLineArgs()) ?? ParseKind(e?.Args);
            if (kind == null) return false;
            Run(kind, app);
            return true;
        }

        private static void Run(string kind, Application app)
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            // Explicit shutdown mode keeps the application alive without a window until Exit or
            // Shutdown ends it.
            try { if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown; } catch { }
            CrashLog.Install(app == null ? "crashtest (main)" : "crashtest (ui)");
            CrashLog.Log("CRASHTEST starting (kind = " + kind + ")", null);
            switch (kind)
            {
                case "ui": RunUi(app); break;
                case "thread": RunThread(); break;
                case "task": RunTask(app); break;
                case "firstchance": RunFirstChance(app); break;
                case "so": case "stackoverflow": RunStackOverflow(); break;
                case "fatal": case "failfast": RunFatal(); break;
                default:
                    CrashLog.Log("CRASHTEST unknown kind '" + kind + "' — valid: ui, thread, task, firstchance, stackoverflow, fatal", null);
                    Exit(app, 200);
                    break;
            }
        }

        /// <summary>
        /// Accepts "--crashtest=kind", "--crashtest:kind", or "--crashtest" followed by the kind as
        /// the next argument; a bare switch at the end defaults to "thread". The first match wins,
        /// so {"--crashtest", " Task "} yields "task".
        /// </summary>
        private static string ParseKind(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                if (a.StartsWith("--crashtest=", StringComparison.OrdinalIgnoreCase)) return Norm(a.Substring("--crashtest=".Length));
                if (a.StartsWith("--crashtest:", StringComparison.OrdinalIgnoreCase)) return Norm(a.Substring("--crashtest:".Length));
                if (string.Equals(a, "--crashtest", StringComparison.OrdinalIgnoreCase))
                    return Norm(i + 1 < args.Length ? args[i + 1] : "thread");
            }
            return null;
        }

        private static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();

        private static void RunUi(Application app)
        {
            // With no application there is no dispatcher, so the UI test falls back to the thread
            // test.
            if (app == null) { RunThread(); return; }
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                throw new InvalidOperationException("CRASHTEST: simulated UI-thread exception");
            }));
            // Queued at ApplicationIdle, so the shutdown is processed after the throwing callback.
            app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private static void RunThread()
        {
            // A foreground thread whose unhandled exception terminates the process through
            // OnUnhandled with IsTerminating set. Join keeps Run from returning first.
            var t = new Thread(() =>
            {
                throw new InvalidOperationException("CRASHTEST: simulated unhandled background-thread exception");
            }) { IsBackground = false, Name = "crashtest-thread" };
            t.Start();
            try { t.Join(); } catch { }
        }

        private static void RunTask(Application app)
        {
            // The discarded task faults unobserved. The sleeps and repeated collect-and-finalize
            // passes give the runtime a chance to finalize it and raise UnobservedTaskException.
            _ = Task.Run(() => throw new InvalidOperationException("CRASHTEST: simulated unobserved task exception"));
            try
            {
                Thread.Sleep(400);
                for (int i = 0; i < 3; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
                Thread.Sleep(200);
            }
            catch { }
            Exit(app, 100);
        }

        private static void RunFirstChance(Application app)
        {
            // The exception is caught immediately, so only the first-chance handler sees it, and
            // that handler only because TypeLoadException passes its load-fault filter.
            try { throw new TypeLoadException("CRASHTEST: simulated stale/partial-build type-load fault"); }
            catch { }
            CrashLog.Log("CRASHTEST firstchance: the TypeLoadException above was captured by the first-chance filter", null);
            Exit(app, 300);
        }

        private static void RunStackOverflow()
        {
            CrashLog.Log("CRASHTEST stackoverflow: forcing a native stack overflow — expect a .dmp, not a log line", null);
            // Runs on its own foreground thread. A stack overflow cannot be caught, so no managed
            // handler runs and only a dump, if configured, records it.
            var t = new Thread(() => Recurse(0)) { IsBackground = false, Name = "crashtest-so" };
            t.Start();
            try { t.Join(); } catch { }
        }

        /// <summary>
        /// The addition happens after the recursive call returns, so each level keeps its frame and
        /// the stack keeps growing.
        /// </summary>
        private static long Recurse(long n) { return (new long[] { n, 0, 0, 0, 0, 0, 0, 0 })[0] + Recurse(n + 1); }

        private static void RunFatal()
        {
            CrashLog.Log("CRASHTEST fatal: calling Environment.FailFast — expect a .dmp and a Windows event", null);
            // FailFast ends the process at once, without running exception handlers or finally
            // blocks.
            Environment.FailFast("CRASHTEST: deliberate FailFast", new Exception("CRASHTEST: FailFast inner"));
        }

        private static void Exit(Application app, int delayMs)
        {
            // Without an application, this sleeps on the calling thread and then exits with code
            // 0. With one, a background task waits and then queues Shutdown on the dispatcher, so
            // the calling thread is not blocked.
            if (app == null) { try { System.Threading.Thread.Sleep(delayMs); } catch { } try { Environment.Exit(0); } catch { } return; }
            _ = Task.Run(async () =>
            {
                await Task.Delay(delayMs).ConfigureAwait(false);
                try { app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown())); } catch { }
            });
        }
    }
}
