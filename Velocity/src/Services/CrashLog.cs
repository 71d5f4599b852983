/*
 * Records diagnostics in a daily text log under the workspace's Logs folder. The module
 * initializer arms the global exception and exit handlers as soon as the assembly loads, so
 * failures that happen before Install are still caught. Install later sets the process label,
 * registers native dump collection and writes a one-time session banner. Every handler funnels
 * into Write, which builds a header with time, process label, pid and thread, then appends the
 * entry under the shared _gate lock. Each path swallows its own failures, so logging never throws
 * into the caller or into a crashing thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Velocity.Services
{
    public static class CrashLog
    {
        /// <summary>
        /// Serialises both handler arming and file appends, so entries from concurrent threads
        /// never interleave inside the log file.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Label shown in every entry. It stays "process" until Install supplies a non-blank value,
        /// so entries written before Install carry the default.
        /// </summary>
        private static string _processKind = "process";
        /// <summary>
        /// _armed stops the handlers from being subscribed twice, since both AutoArm and Install
        /// call ArmCommonHandlers. _bannerWritten limits the banner to one per process.
        /// </summary>
        private static bool _armed, _bannerWritten;
        /// <summary>
        /// Counts first-chance entries across all threads. Once it passes FirstChanceCap, further
        /// load faults are dropped, which bounds log growth when a broken type is hit repeatedly.
        /// </summary>
        private static int _firstChanceLogged;
        private const int FirstChanceCap = 200;

        /// <summary>
        /// A module initializer runs once, when the module first loads and before any other code in
        /// it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AutoArm()
        {
            try { ArmCommonHandlers(); } catch { }
        }

        public static void Install(string processKind)
        {
            try
            {
                // A blank or null kind keeps the current label rather than clearing it.
                if (!string.IsNullOrWhiteSpace(processKind)) _processKind = processKind;
                ArmCommonHandlers();
                TryEnableNativeCrashDumps();
                WriteBanner();
            }
            catch { }
        }

        private static void ArmCommonHandlers()
        {
            lock (_gate)
            {
                if (_armed) return;
                _armed = true;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                // This event fires when a faulted task whose exception was never observed is
                // finalized, so it is only raised after a garbage collection.
                TaskScheduler.UnobservedTaskException += OnUnobservedTask;
                // This event fires for every thrown exception, including ones that are caught
                // later, which is why OnFirstChance filters so strictly.
                AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
            }
        }

        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case the cast yields null and the
            // entry carries no exception text.
            Write(e.IsTerminating ? "UNHANDLED (process terminating)" : "unhandled", e.ExceptionObject as Exception, e.IsTerminating);
        }

        private static void OnUnobservedTask(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Write("unobserved task exception", e.Exception, false);
            // Marking the exception observed keeps the runtime's unobserved-task policy from
            // escalating it after it has been logged.
            try { e.SetObserved(); } catch { }
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            // Logged with a note and no exception, so every normal shutdown also leaves an entry.
            Write("process exit", null, false, "the process is exiting");
        }

        private static void OnFirstChance(object sender, FirstChanceExceptionEventArgs e)
        {
            try
            {
                // The type filter runs before the counter, so ordinary caught exceptions never
                // consume the cap.
                if (e.Exception is not Exception ex || !IsLoadOrBuildFault(ex)) return;
                if (Interlocked.Increment(ref _firstChanceLogged) > FirstChanceCap) return;
                Write("first-chance LOAD/BUILD fault (often a stale or partial build)", ex, false);
            }
            catch { }
        }

        /// <summary>
        /// Matches the exception types the runtime raises when it cannot load or bind a type,
        /// member, image or file.
        /// </summary>
        private static bool IsLoadOrBuildFault(Exception ex) =>
            ex is TypeLoadException || ex is MissingMethodException || ex is MissingFieldException
            || ex is MissingMemberException || ex is BadImageFormatException
            || ex is InvalidProgramException || ex is FileLoadException;

        /// <summary>
        /// Public entry for callers. Passing a null exception writes only the header, which is how
        /// plain marker lines are logged.
        /// </summary>
        public static void Log(string where, Exception ex)
        {
            Write(where, ex, false);
        }

        private static void Write(string where, Exception ex, bool terminating, string note = null)
        {
            try
            {
                // The directory and file name are recomputed on every write, so an entry written
                // after midnight goes into the new day's file.
                string dir = LogDir();
                Directory.CreateDirectory(dir);
                string file = TodayLogPath(dir);
                var sb = new StringBuilder();
                sb.Append("==== ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                  .Append("  [").Append(_processKind).Append("]  [pid ").Append(Environment.ProcessId).Append("]  ")
                  .Append("[thread ").Append(Environment.CurrentManagedThreadId).Append("]  ").Append(where);
                if (terminating) sb.Append("   *** PROCESS TERMINATING ***");
                sb.Append('\n');
                if (!string.IsNullOrEmpty(note)) sb.Append("  ").Append(note).Append('\n');
                // Appending the exception uses its ToString, which includes the type, message,
                // inner exceptions and stack trace.
                if (ex != null) sb.Append(ex).Append('\n');
                sb.Append('\n');
                // Only the append itself is locked; formatting happens outside the lock to keep
                // the critical section short.
                lock (_gate)
                    File.AppendAllText(file, sb.ToString());
            }
            catch { }
        }

        private static void WriteBanner()
        {
            // The flag is set before the write is attempted, so a failed banner write is not
            // retried later in the session.
            lock (_gate)
            {
                if (_bannerWritten) return;
                _bannerWritten = true;
            }
            try
            {
                var sb = new StringBuilder();
                sb.Append('\n').Append("################ Velocity session start  ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("  ################\n");
                sb.Append("  process kind : ").Append(_processKind).Append('\n');
                sb.Append("  pid          : ").Append(Environment.ProcessId).Append('\n');
                sb.Append("  exe          : ").Append(SafeExe()).Append('\n');
                sb.Append("  command line : ").Append(Safe(() => Environment.CommandLine)).Append('\n');
                sb.Append("  elevated     : ").Append(IsElevated()).Append('\n');
                sb.Append("  OS           : ").Append(Safe(() => RuntimeInformation.OSDescription)).Append('\n');
                sb.Append("  .NET         : ").Append(Safe(() => RuntimeInformation.FrameworkDescription)).Append('\n');
                sb.Append("  process arch : ").Append(Safe(() => RuntimeInformation.ProcessArchitecture.ToString())).Append('\n');
                // Listing build times per assembly lets a reader spot assemblies that came from
                // different builds.
                sb.Append("  --- Velocity assemblies (mismatched build times here = stale/partial build) ---\n");
                foreach (string line in VelocityAssemblyLines()) sb.Append("    ").Append(line).Append('\n');
                sb.Append('\n');
                string dir = LogDir();
                Directory.CreateDirectory(dir);
                lock (_gate)
                    File.AppendAllText(TodayLogPath(dir), sb.ToString());
                // Pruning runs only here, so old logs are cleaned once per session and never on
                // the hot logging path.
                PruneOld(dir);
            }
            catch { }
        }

        /// <summary>
        /// Collects one line for each loaded assembly whose name starts with "Velocity", ignoring
        /// case. Any field that cannot be read is shown as "?".
        /// </summary>
        private static List<string> VelocityAssemblyLines()
        {
            var list = new List<string>();
            Assembly[] asms;
            try { asms = AppDomain.CurrentDomain.GetAssemblies(); } catch { return list; }
            foreach (Assembly a in asms)
            {
                string name = null;
                try { name = a.GetName().Name; } catch { }
                if (string.IsNullOrEmpty(name) || !name.StartsWith("Velocity", StringComparison.OrdinalIgnoreCase)) continue;
                string version = "?", fileVersion = "?", built = "?";
                try { version = a.GetName().Version?.ToString() ?? "?"; } catch { }
                try
                {
                    // Dynamic assemblies and assemblies with an empty Location have no file on
                    // disk, so their file version and build time stay "?".
                    if (!a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                    {
                        try { fileVersion = FileVersionInfo.GetVersionInfo(a.Location).FileVersion ?? "?"; } catch { }
                        try { built = File.GetLastWriteTime(a.Location).ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
                    }
                }
                catch { }
                list.Add($"{name}  asmver={version}  fileversion={fileVersion}  built={built}");
            }
            return list;
        }

        /// <summary>
        /// Registers Windows Error Reporting local dumps for this executable under HKLM, so native
        /// crashes that managed handlers cannot log leave dump files in the workspace's Dumps
        /// folder. Writing to HKLM usually needs elevation; without it the call throws and the
        /// catch turns the step into a no-op.
        /// </summary>
        private static void TryEnableNativeCrashDumps()
        {
            try
            {
                string exeName = Path.GetFileName(SafeExe());
                if (string.IsNullOrEmpty(exeName)) return;
                string dumpDir = Path.Combine(WorkspaceDir(), "Dumps");
                Directory.CreateDirectory(dumpDir);
                // The key is named after the executable's file name only, so every process with
                // that name shares this setting.
                string keyPath = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\" + exeName;
                using RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath, writable: true);
                if (key == null) return;
                // These values set the dump folder, the dump type and how many dumps are kept.
                key.SetValue("DumpFolder", dumpDir, RegistryValueKind.ExpandString);
                key.SetValue("DumpType", 1, RegistryValueKind.DWord);
                key.SetValue("DumpCount", 5, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Produces one file per local day, named "crash-" followed by the eight-digit date.
        /// </summary>
        private static string TodayLogPath(string dir)
            => Path.Combine(dir, "crash-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        private static string WorkspaceDir()
        {
            try
            {
                // Falls back to the temp folder when the workspace path has no directory part or
                // cannot be resolved.
                return Path.GetDirectoryName(VelocityPaths.WorkspaceDb) ?? Path.GetTempPath();
            }
            catch { return Path.GetTempPath(); }
        }

        private static string LogDir() => Path.Combine(WorkspaceDir(), "Logs");

        /// <summary>
        /// MainModule can throw or be null, so this falls back to Environment.ProcessPath and then
        /// to an empty string.
        /// </summary>
        private static string SafeExe()
        {
            try
            {
                string p = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(p)) return p;
            }
            catch { }
            try { return Environment.ProcessPath ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Returns false both for a non-administrator and when the check itself fails.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Separates a null result, shown as empty, from a failed call, shown as "?".
        /// </summary>
        private static string Safe(Func<string> f)
        {
            try { return f() ?? ""; } catch { return "?"; }
        }

        private static void PruneOld(string dir)
        {
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir, "crash-*.log"))
                {
                    try
                    {
                        // Deletes crash logs last written more than 30 days ago. A file that
                        // cannot be read or deleted is skipped on its own, without stopping the
                        // loop.
                        if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
