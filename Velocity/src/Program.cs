using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Data.Sqlite;
using Velocity.Diagnostics;
using Velocity.Licensing;
using Velocity.Services;

namespace Velocity;

public static class Program
{
    internal const string UiMutexName = @"Local\Velocity.UI.SingleInstance";
    internal const string UiActivateEventName = @"Local\Velocity.UI.Activate";
    private static Mutex? _uiMutex;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);
    private const int AttachParentProcess = -1;

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the OS check and every switch so that a failure in any of them is still
        // logged. It also fixes the process kind written into each crash entry.
        InstallCrashLogging(args);

        // OS floor FIRST, before anything that can throw, so an unsupported box gets a
        // clear, plain-English answer instead of a stack trace.
        if (!EnforceOsFloor(args)) return;

        // --crashtest <kind>: every kind but "ui" crashes here; "ui" goes on to App.
        if (CrashTest.RunFromMain(args)) return;

        // Service verbs match exactly and case-sensitively, unlike the switches below. They are
        // tested before --service, so they win when both are given. Throughout this chain the
        // first switch in code order wins, whatever its position in args.
        var serviceVerb = args?.FirstOrDefault(a =>
            a is "--install-service" or "--restart-service" or "--uninstall-service" or
                 "--start-service"   or "--stop-service"    or "--set-start-auto"      or
                 "--set-start-manual");
        if (serviceVerb is not null)
        {
            // The exit code is 0 only when the first item of Perform's result is true.
            Environment.Exit(WindowsServiceManager.Perform(serviceVerb).Item1 ? 0 : 1);
            return;
        }

        // Recovery: remove a stale app-lock a crashed host left behind.
        if (args?.Any(a => string.Equals(a, "--reset-app-lock", StringComparison.OrdinalIgnoreCase)) == true)
        {
            // The exit code is 0 when the lock was cleared and 1 when Clear threw.
            try { AppLock.Clear(); Environment.Exit(0); } catch { Environment.Exit(1); }
            return;
        }

        if (args?.Any(a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase)) == true)
        {
            // The service host returns before the single-instance check, so it never holds or
            // waits on the UI mutex.
            VelocityServiceHost.Run(args);
            return;
        }

        // Internal diagnostics. These never open a window.
        if (args?.Any(a => string.Equals(a, "--seed-announcement",    StringComparison.OrdinalIgnoreCase)) == true)
        {
            // Lets diagnostic output reach the console that started the process. Without a parent
            // console, Say still writes the log file.
            AttachToParentConsole();
            Environment.Exit(SeedAnnouncement() ? 0 : 1);
            return;
        }
        if (args?.Any(a => string.Equals(a, "--clear-announcements",  StringComparison.OrdinalIgnoreCase)) == true)
        {
            AttachToParentConsole();
            Environment.Exit(ClearAnnouncements() ? 0 : 1);
            return;
        }
        if (args?.Any(a => string.Equals(a, "--announcement-status",   StringComparison.OrdinalIgnoreCase)) == true)
        {
            AttachToParentConsole();
            Environment.Exit(AnnouncementStatus() ? 0 : 1);
            return;
        }
        if (args?.Any(a => string.Equals(a, "--undismiss-announcements", StringComparison.OrdinalIgnoreCase)) == true)
        {
            AttachToParentConsole();
            Environment.Exit(UndismissAnnouncements() ? 0 : 1);
            return;
        }
        if (args?.Any(a => string.Equals(a, "--fetch-announcements", StringComparison.OrdinalIgnoreCase)) == true)
        {
            AttachToParentConsole();
            Environment.Exit(FetchAnnouncements() ? 0 : 1);
            return;
        }
        if (args?.Any(a => string.Equals(a, "--diagnose-image",       StringComparison.OrdinalIgnoreCase)) == true)
        {
            AttachToParentConsole();
            Environment.Exit(DiagnoseImage() ? 0 : 1);
            return;
        }

        // Run the USN journal diagnostic with the optional argument that follows the switch,
        // and exit with its result code.
        var usnIdx = args is null ? -1 : Array.FindIndex(args, a => string.Equals(a, "--usn-test", StringComparison.OrdinalIgnoreCase));
        if (usnIdx >= 0)
        {
            // When --usn-test is the last argument, the probe is the empty string. The value Run
            // returns becomes the process exit code unchanged.
            var probe = usnIdx + 1 < args!.Length ? args[usnIdx + 1] : "";
            AttachToParentConsole();
            Environment.Exit(UsnDiagnostics.Run(probe));
            return;
        }

        // Only one interactive window per session. A headless background start skips the
        // check; a second interactive launch hands over to the running instance and exits.
        var hasBackground = args is not null && args.Any(a =>
            string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "-b", StringComparison.OrdinalIgnoreCase));

        // Short-circuits so a background start never calls ClaimUiSingleInstance. It holds no
        // mutex, and a later interactive launch can still claim it.
        if (!hasBackground && !ClaimUiSingleInstance())
        {
            SignalExistingUi();
            return;
        }

        // Run blocks this STA thread until the UI shuts down. The release below therefore happens
        // on the thread that acquired the mutex, which ReleaseMutex requires.
        var app = new App();
        app.InitializeComponent();
        app.Run();

        // Release the lock however the UI exits. Windows also frees it if we are terminated
        // hard, so a stale handle can never wedge a relaunch.
        try { _uiMutex?.ReleaseMutex(); } catch { /* not owned or already released */ }
        try { _uiMutex?.Dispose(); }      catch { }
    }

    // ---- OS floor ---------------------------------------------------------------
    /// <summary>
    /// Returns false when this OS is below the supported floor. The reason is written to the
    /// crash log and, unless running as a service, shown in a message box; the exit code is set to 1.
    /// </summary>
    private static bool EnforceOsFloor(string[]? args)
    {
        string? reason;
        // A null reason means the platform is supported.
        try { reason = EnvironmentProbe.CheckPlatformFloor(); }
        catch { return true; } // a broken probe must never itself be the thing that blocks launch

        if (reason is null) return true;

        // Only --service counts as headless, so a --background start still gets the message box.
        var headless = args is not null && Array.Exists(args,
            a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase));

        // The log gets the reason plus the environment description; the message box shows only the
        // short reason.
        try { WriteCrash("EnvironmentProbe.CheckPlatformFloor", new PlatformNotSupportedException(
            reason + Environment.NewLine + EnvironmentProbe.Describe())); } catch { /* diagnostics are relief, not a gate */ }

        if (!headless)
        {
            try
            {
                // A Windows Forms message box is used because no WPF Application exists yet at
                // this point in Main.
                System.Windows.Forms.MessageBox.Show(reason, "Velocity - unsupported system",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch { /* no message pump / no desktop */ }
        }

        // Sets ExitCode instead of calling Environment.Exit, so Main returns normally through the
        // caller's return.
        Environment.ExitCode = 1;
        return false;
    }

    /// <summary>
    /// Become the foreground UI, or discover one already exists.
    ///
    /// A named Mutex is atomic, and the kernel drops it the instant the owning process goes
    /// away, so a relaunch can never be locked out by a crashed instance.
    ///
    /// "Local\" is the per-session namespace: each signed-in user runs their own copy.
    /// </summary>
    private static bool ClaimUiSingleInstance()
    {
        try
        {
            // When createdNew is true, this thread already owns the mutex. When the mutex already
            // existed, initial ownership is not granted and the zero-timeout wait below decides.
            _uiMutex = new Mutex(initiallyOwned: true, UiMutexName, out var createdNew);
            if (createdNew) return true;

            // Someone else holds it. If the previous owner crashed, the mutex is abandoned
            // and the relaunch should actually launch rather than refuse.
            try { if (_uiMutex.WaitOne(TimeSpan.Zero)) return true; }
            catch (AbandonedMutexException) { return true; }

            // Disposing and nulling leaves nothing for the release at the end of Main to act on.
            try { _uiMutex.Dispose(); } catch { }
            _uiMutex = null;
            return false;
        }
        catch
        {
            // If the mutex itself cannot be created, prefer a working window to a stuck one.
            return true;
        }
    }

    private static void SignalExistingUi()
    {
        // Wake the running instance through its named activation event so the user still
        // sees the window when they launch again.
        try
        {
            // OpenExisting throws when the running instance has not created the event. The catch
            // below then ends this launch without any signal.
            using var ev = EventWaitHandle.OpenExisting(UiActivateEventName);
            ev.Set();
        }
        catch
        {
            // Nothing to hand this to. Exit quietly; the running copy is unaffected.
        }
    }

    private static void AttachToParentConsole()
    {
        // AttachConsole returns false when the parent has no console, and Console.Out is then left
        // as it was. AutoFlush makes each line appear before Environment.Exit ends the process.
        try { if (AttachConsole(AttachParentProcess)) Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
        catch { /* console attach is a nicety */ }
    }

    private static void Say(string line = "")
    {
        // Each target is written independently, so a failing console never stops the file line.
        // The log file is only appended to, never trimmed.
        try { Console.WriteLine(line); } catch { }
        // Console output is easily lost, so always leave a file next to workspace.db as well.
        try
        {
            var dir = Path.GetDirectoryName(VelocityPaths.WorkspaceDb)!;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "announcement-diagnostic.log"), line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Writes a demo announcement straight into the local store, so the banner can be seen off-line.
    /// Upserts, so run it again to change the wording without restarting.
    /// </summary>
    private static bool SeedAnnouncement()
    {
        try
        {
            VelocityPaths.EnsureWorkspace();
            // Needs migration 0017 applied.
            DatabaseBootstrap.Ensure();

            // The id carries the UTC time to the second, so runs in different seconds produce
            // different ids. Null start and end leave the window open on both sides, which
            // --announcement-status prints as "always -> never".
            var announcement = new AnnouncementRecord
            {
                AnnouncementId = "ANN-TEST-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"),
                Headline       = "Velocity 1.1 is on the way",
                Body           = "Faster differential backups and 7-Zip archives with AES-256. This is a locally seeded test banner.",
                Priority       = 0,
                StartsAtUtc    = null,
                EndsAtUtc      = null,
                LinkUrl        = "https://vendor.example"
            };
            var ok = AnnouncementStore.Upsert(VelocityPaths.WorkspaceDb, announcement);
            Say(ok
                ? $"Seeded announcement {announcement.AnnouncementId}. Restart Velocity to see the banner."
                : "Failed to seed announcement - check that migration 0017 has been applied.");
            return ok;
        }
        catch (Exception ex) { Say("Seed failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Reports exactly what the client has in its LOCAL workspace DB.
    /// No rows here means the banner cannot show.
    /// </summary>
    private static bool AnnouncementStatus()
    {
        try
        {
            var db = VelocityPaths.WorkspaceDb;
            Say("Workspace DB : " + db);
            Say("Exists       : " + File.Exists(db));
            Say("Image cache  : " + AnnouncementStore.ImageDir);
            try
            {
                if (Directory.Exists(AnnouncementStore.ImageDir))
                {
                    var cached = Directory.GetFiles(AnnouncementStore.ImageDir, "*.img*");
                    Say("Cached files : " + (cached.Length == 0 ? "(none)" : cached.Length.ToString()));
                    foreach (var f in cached) Say("               " + Path.GetFileName(f) + "  (" + new FileInfo(f).Length + " bytes)");
                }
            }
            catch { }
            Say();

            // Checked before opening, so a missing file gets its own message and exit code 1.
            if (!File.Exists(db)) { Say("STOP: no workspace database. Run Velocity once first."); return false; }

            // -1 stands for "no version recorded".
            var hasTable = false; var schemaVersion = -1;
            try
            {
                using var conn = VelocityDb.Open(db);
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='announcements';";
                    // COUNT(*) comes back as a 64-bit integer; any value above zero means the
                    // table exists.
                    hasTable = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
                }
                using (var cmd = conn.CreateCommand())
                {
                    // The highest migration version recorded as applied.
                    cmd.CommandText = "SELECT MAX(version) FROM schema_migrations;";
                    var maxVersion = cmd.ExecuteScalar();
                    // MAX over an empty schema_migrations yields NULL, read as DBNull and reported
                    // as -1.
                    schemaVersion = maxVersion is null or DBNull ? -1 : Convert.ToInt32(maxVersion);
                }
            }
            catch (Exception ex) { Say("STOP: could not open the workspace database: " + ex.Message); return false; }

            Say("Schema version      : " + schemaVersion);
            Say("announcements table : " + (hasTable ? "PRESENT" : "MISSING"));
            if (!hasTable)
            {
                Say();
                Say("STOP: migration 0017 has not been applied, so nothing can ever be stored.");
                Say("      Confirm 0017_announcements.sql is in src\\Velocity.Client\\Migrations\\.");
                Say("      The csproj globs that folder as EmbeddedResource, so a file in the");
                Say("      RIGHT folder needs no csproj edit - and a file in the wrong folder is");
                Say("      ignored in silence, which looks exactly like this.");
                return false;
            }

            var all = AnnouncementStore.LoadAll(db);
            Say("Rows stored         : " + all.Count);
            Say();

            // No rows is a valid finding, so the run still exits 0. Only a missing, unreadable or
            // unmigrated database exits 1.
            if (all.Count == 0)
            {
                Say("No rows. If you inserted into SQL Server (orbitkey.dbo.Announcements),");
                Say("that is a DIFFERENT database and has no effect on this client yet - the");
                Say("API does not send announcements on the heartbeat until HeartbeatAsync is");
                Say("extended. Use --seed-announcement to write one locally.");
                return true;
            }

            var client = AppSettings.ClientVersion;
            var now    = DateTime.UtcNow;
            foreach (var a in all)
            {
                // Precedence is dismissed, then scheduled, then expired. A start equal to now
                // already counts as active, and an end equal to now counts as expired: the window
                // is start-inclusive, end-exclusive. min_version plays no part in these labels.
                var state =
                    a.DismissedAtUtc            is not null ? "DISMISSED" :
                    a.StartsAtUtc  is { } s && s > now    ? "SCHEDULED" :
                    a.EndsAtUtc    is { } e && e <= now   ? "EXPIRED"   :
                    "ACTIVE";
                Say($"  {a.AnnouncementId}  [{state}]  priority={a.Priority}");
                Say($"      headline : {a.Headline ?? "(none)"}");
                Say($"      window   : {a.StartsAtUtc?.ToString("u") ?? "always"} -> {a.EndsAtUtc?.ToString("u") ?? "never"}");
                Say($"      minVer   : {a.MinVersion ?? "(any)"}   client={client}");
                Say($"      image    : {(string.IsNullOrWhiteSpace(a.LocalPath)
                    ? "(not downloaded)"
                    : a.LocalPath + (a.HasImage ? "  [file present]" : "  [FILE MISSING -> falls back to text]"))}");
                if (!string.IsNullOrWhiteSpace(a.ImageUrl) && !a.HasImage)
                    Say($"      imageUrl : {a.ImageUrl}");
            }

            Say();
            // The selection comes from SelectActive with the client version, not from the labels
            // above, so a row labelled ACTIVE can still be excluded by min_version.
            var active = AnnouncementStore.SelectActive(db, client);
            if (active is null)
            {
                Say("SELECTED: none - the banner stays collapsed.");
                Say("Every row above is dismissed, scheduled for later, or excluded by min_version.");
            }
            else
            {
                Say($"SELECTED: {active.AnnouncementId}  -  the banner SHOULD be visible.");
                Say("If it is not, the UI has not re-read yet: it refreshes every 5 minutes.");
                Say("Restart Velocity to see it immediately.");
                var imgFail = AnnouncementImageFetcher.LastFailure;
                if (!string.IsNullOrWhiteSpace(imgFail))
                {
                    Say();
                    Say("LAST IMAGE FAILURE: " + imgFail);
                    Say("Run --diagnose-image for the full gate-by-gate transcript.");
                }
            }
            return true;
        }
        catch (Exception ex) { Say("Status failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Runs the image download diagnostic for the active announcement and prints its
    /// transcript line by line.
    /// </summary>
    private static bool DiagnoseImage()
    {
        try
        {
            // Unlike --fetch-announcements, this does not run DatabaseBootstrap.Ensure, so the
            // schema must already be current.
            VelocityPaths.EnsureWorkspace();
            var db     = VelocityPaths.WorkspaceDb;
            var client = AppSettings.ClientVersion;
            var active = AnnouncementStore.SelectActive(db, client);
            if (active is null)
            {
                Say("No active announcement. Nothing to diagnose.");
                Say("Run --fetch-announcements first, or --announcement-status to see what is stored.");
                // Nothing to diagnose counts as failure and exits with 1.
                return false;
            }
            Say($"Announcement  : {active.AnnouncementId}");
            Say($"Cached file   : {(string.IsNullOrWhiteSpace(active.LocalPath)
                ? "(none yet)"
                : active.LocalPath + (active.HasImage ? "   [present]" : "   [RECORDED BUT MISSING ON DISK]"))}");
            Say();

            // .GetAwaiter().GetResult() rather than .Result: an AggregateException hides the type.
            var report = AnnouncementImageFetcher.DiagnoseAsync(active.ImageUrl, active.ContentHash).GetAwaiter().GetResult();
            // Splitting on '\n' and trimming the end also strips a trailing '\r', so CRLF and LF
            // reports print the same.
            foreach (var line in report.Split('\n')) Say(line.TrimEnd());
            return true;
        }
        catch (Exception ex) { Say("Diagnose failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Forces a synchronous feed refresh right now instead of waiting for the routine one.
    /// This clears the local throttle first; the next routine run resumes normally.
    /// </summary>
    private static bool FetchAnnouncements()
    {
        try
        {
            VelocityPaths.EnsureWorkspace();
            // This switch has to bring the schema up to date itself.
            DatabaseBootstrap.Ensure();

            // Both resets run before the refresh, so the forced run starts from a cleared throttle
            // and one fresh image attempt.
            AnnouncementFeed.ResetThrottle();
            AnnouncementImageFetcher.ResetAttempts();    // and allow one fresh image attempt
            Say("Fetching feed...");
            var changed = AnnouncementFeed
                .MaybeRefreshAsync(VelocityPaths.WorkspaceDb, force: true)
                .GetAwaiter().GetResult();
            // false covers both "no change" and a failed fetch, and the method still returns true,
            // so the exit code does not tell them apart.
            Say(changed
                ? "Feed applied - the local store changed."
                : "No change. Either the feed matches what is stored, or it could not be fetched or parsed.");
            Say();
            // Read back after the refresh, so the listing shows the stored state whatever the
            // fetch result was.
            foreach (var a in AnnouncementStore.LoadAll(VelocityPaths.WorkspaceDb))
                Say($"  {a.AnnouncementId}  priority={a.Priority}  {(a.DismissedAtUtc.HasValue ? "[DISMISSED] " : "")}{a.Headline}");
            return true;
        }
        catch (Exception ex) { Say("Fetch failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Un-dismisses every announcement, for testing and as a relief valve.
    /// </summary>
    private static bool UndismissAnnouncements()
    {
        try
        {
            VelocityPaths.EnsureWorkspace();
            DatabaseBootstrap.Ensure();
            using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The WHERE clause makes n count only rows that were dismissed.
            cmd.CommandText = "UPDATE announcements SET dismissed_at = NULL WHERE dismissed_at IS NOT NULL;";
            var n = cmd.ExecuteNonQuery();
            // A dismissed notice may have been given up on before it ever had an image,
            // so let it try again now that the user has explicitly asked.
            AnnouncementImageFetcher.ResetAttempts();
            Say($"Un-dismissed {n} announcement(s). Restart Velocity to see them.");
            return true;
        }
        catch (Exception ex) { Say("Un-dismiss failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Deletes every announcement and every cached image. Recovery has to work on a machine that
    /// cannot open the UI, which is the reason this is a flag rather than a button.
    /// </summary>
    private static bool ClearAnnouncements()
    {
        try
        {
            VelocityPaths.EnsureWorkspace();
            DatabaseBootstrap.Ensure();
            using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb);
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM announcements;";
                var rows = cmd.ExecuteNonQuery();
                // The image cache is purged only after the DELETE succeeds; if the DELETE throws,
                // cached files stay.
                var img  = AnnouncementStore.PurgeImageCache();
                Say($"Removed {rows} announcement row(s) and {img} cached image file(s).");
                Say($"Cache folder: {AnnouncementStore.ImageDir}");
                return true;
            }
        }
        catch (Exception ex) { Say("Clear failed: " + ex.Message); return false; }
    }

    // --------------------------------------------------------------------------------
    // Crash logging
    // --------------------------------------------------------------------------------
    // Registered at the very top of Main so failures before any host installs its own
    // handler are still written to Velocity-crash.log.
    private static string _procKind = "ui";

    private static void InstallCrashLogging(string[]? args)
    {
        try
        {
            // --service takes precedence over --background; anything else is logged as "ui".
            _procKind = args?.Any(a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase)) == true ? "service"
                      : args?.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-b", StringComparison.OrdinalIgnoreCase)) == true ? "background"
                      : "ui";

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception. The cast then gives null, and the
                // entry records that no exception object was available.
                try { WriteCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception); }
                catch { /* never recurse */ }
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // SetObserved runs only after the write returns, marking the exception handled
                // once it is logged.
                try { WriteCrash("TaskScheduler.UnobservedTaskException", e.Exception); e.SetObserved(); }
                catch { /* never recurse */ }
            };
        }
        catch
        {
            // If anything in this trap fails, we're at least as broken as we started.
        }
    }

    private static void WriteCrash(string source, Exception? ex)
    {
        int pid;
        // A pid of 0 in an entry means the process id could not be read.
        try { pid = Environment.ProcessId; }
        catch { pid = 0; }

        // The header carries local time to the millisecond, the process kind and the pid, so
        // entries from UI, background and service processes sharing one log can be told apart.
        var body =
            $"################ Velocity CRASH  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
            "  [" + _procKind + "]  [pid " + pid + "]  (" + source + ")" + Environment.NewLine +
            (ex?.ToString() ?? "(no exception object available)") + Environment.NewLine + Environment.NewLine;

        // The same entry goes to every directory CrashDirs yields. A failing directory does not
        // stop the next one.
        foreach (var dir in CrashDirs())
        {
            try
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "Velocity-crash.log"), body);
            }
            catch { /* keep trying other paths */ }
        }
    }

    /// <summary>
    /// Crash log directories: the data folder first, then the exe's own folder when it differs.
    /// Each one may be the only writable location at some point in the process's life.
    /// </summary>
    private static IEnumerable<string> CrashDirs()
    {
        string? dataDir = null, exeDir = null;
        // Each location is resolved on its own, so one failing lookup still leaves the other.
        try { dataDir = Path.GetDirectoryName(VelocityPaths.WorkspaceDb); } catch { }
        try { exeDir  = AppContext.BaseDirectory; }                          catch { }

        // As a lazy iterator, this resolves paths each time WriteCrash enumerates it, not when
        // logging was installed. The duplicate check is a case-insensitive string compare.
        if (!string.IsNullOrEmpty(dataDir)) yield return dataDir;
        if (!string.IsNullOrEmpty(exeDir) &&
            !string.Equals(exeDir, dataDir, StringComparison.OrdinalIgnoreCase))
            yield return exeDir;
    }

    /// <summary>
    /// True when this is a locally-built copy.
    /// </summary>
    internal static bool IsDevBuild() => UpdateService.IsDevBuild();
}
