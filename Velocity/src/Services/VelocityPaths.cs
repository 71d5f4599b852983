/*
 * Builds every workspace path from one machine-wide root under the common application data folder,
 * so all processes resolve the same files. EnsureWorkspace is the setup step. It first moves or
 * copies data from an older root, then creates the workspace and status folders, and when running
 * elevated it widens rights on the workspace. MigrateLegacyIfNeeded calls it, then seeds the
 * shared database from a per-account location when the shared one is absent. The staging helpers
 * read an override from the workspace database through SettingsStore and fall back to the default
 * Staging folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Velocity.Services;

/// Central location of the machine-wide workspace (SQLite database + backup staging buffer).
/// One source of truth shared by the desktop app and the Windows service.
public static class VelocityPaths
{
    /// Settings key of the staging-buffer override, stored in the workspace DB. See SettingsStore.
    public const string StagingPathKey = "temp.staging_path";

    /// Machine-wide data root. Legacy data at ProgramData\Velocity is moved here on first use.
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalbeTor", "Velocity");
    /// <summary>
    /// Older machine-wide root, read only by the migration and by the stale-staging check.
    /// </summary>
    private static string LegacySharedRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velocity");
    public static string Workspace => Path.Combine(Root, "Workspace");
    public static string WorkspaceDb => Path.Combine(Workspace, "VelocityDB.db");
    public static string SchedulerLog => Path.Combine(Workspace, "scheduler.log");
    public static string StatusDir => Path.Combine(Workspace, "status");
    /// <summary>
    /// Job 42, for example, maps to status\job_42.json under the workspace.
    /// </summary>
    public static string StatusFileFor(long jobId) => Path.Combine(StatusDir, $"job_{jobId}.json");

    /// Default root for backup jobs that have never set an explicit destination.
    public static string DefaultBackupsRoot => Path.Combine(Root, "Backups");
    /// <summary>
    /// jobName becomes one path segment as given, without any change.
    /// </summary>
    public static string DefaultBackupRootFor(string jobName) => Path.Combine(DefaultBackupsRoot, jobName);
    public static string Staging => Path.Combine(Workspace, "Staging");

    /// Effective staging folder for snapshots/scratch/temp: the operator's override when
    /// set and still usable, else the default workspace folder.
    public static string EffectiveStaging()
    {
        try
        {
            // The override is accepted only after its folder is created and a uniquely named empty
            // file is written there and deleted. Any failure, including a database read error,
            // falls through to the default.
            var ov = SettingsStore.Get(WorkspaceDb, StagingPathKey);
            if (!string.IsNullOrWhiteSpace(ov))
            {
                var p = ov.Trim(); Directory.CreateDirectory(p);
                string p1 = Path.Combine(p, ".Velocity_write_test_" + Guid.NewGuid().ToString("n"));
                File.WriteAllText(p1, string.Empty);
                try { File.Delete(p1); } catch { }
                return p;
            }
        }
        catch { }
        // The default is returned even when creating it fails.
        try { Directory.CreateDirectory(Staging); } catch { }
        return Staging;
    }

    /// <summary>
    /// Per-account location, so it resolves under the profile of whichever account runs the
    /// process.
    /// </summary>
    public static string LegacyWorkspaceDb => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                           "Velocity", "Workspace", "VelocityDB.db");

    public static void EnsureWorkspace()
    {
        // Each step swallows its own errors, so a failed migration still lets the folders be
        // created.
        try { MigrateSharedRootIfNeeded(); } catch { }
        try { Directory.CreateDirectory(Workspace); Directory.CreateDirectory(StatusDir); } catch { }
        // When elevated (or running as SYSTEM), also grant BUILTIN\Users modify rights on the workspace.
        try { if (IsElevatedOrSystem()) GrantWorkspaceWriteAccess(); } catch { }
    }

    internal static bool IsElevatedOrSystem()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            if (id.IsSystem) return true;
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // Grants BUILTIN\Users modify rights via the locale-independent "*S-1-5-32-545" SID, so it
    // resolves to the localized "Users" group on any Windows display language.
    private static void GrantWorkspaceWriteAccess()
    {
        try
        {
            // icacls grants Modify inherited by files (OI) and subfolders (CI), applies it to
            // existing contents (/T), continues past errors (/C) and suppresses success messages
            // (/Q).
            var psi = new ProcessStartInfo
            {
                FileName = "icacls",
                Arguments = $"\"{Workspace}\" /grant \"*S-1-5-32-545:(OI)(CI)M\" /T /C /Q",
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            // Waits at most 8 seconds. If icacls is still running, the method returns anyway, and
            // the exit code is never read.
            p?.WaitForExit(8000);
        }
        catch { }
    }

    public static void MigrateSharedRootIfNeeded()
    {
        // Nothing to do once the shared root exists. Otherwise move legacy data, if present.
        if (Directory.Exists(Root)) return;
        if (!Directory.Exists(LegacySharedRoot)) return;
        // The parent of Root is created first because Directory.Move needs the destination's
        // parent to exist. If the move fails, the catch copies the tree instead and leaves the
        // legacy tree in place.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Root)!); Directory.Move(LegacySharedRoot, Root); }
        catch { try { CopyTree(LegacySharedRoot, Root); } catch { } }   // move failed (lock/cross-volume) -> copy
    }
    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        // With overwrite false, an existing target file throws; that stops the copy and is
        // swallowed by the caller.
        foreach (var f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), false);
        foreach (var d in Directory.GetDirectories(src)) CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
    }
    /// <summary>Clears a staging override stored in the workspace DB that merely points at the default
    /// Staging folder or at the legacy Staging folder.</summary>
    public static void ReconcileStaleStagingPath(string dbPath)
    {
        try
        {
            var path = SettingsStore.Get(dbPath, StagingPathKey);
            if (string.IsNullOrWhiteSpace(path)) return;
            // Both sides are trimmed of whitespace and trailing separators and then compared
            // case-insensitively, so a stored "...\Workspace\Staging\" matches Staging. Writing an
            // empty value makes EffectiveStaging treat the override as unset.
            var norm = path.Trim().TrimEnd('\\', '/');
            var normShared = Staging.TrimEnd('\\', '/');
            var normLegacy = Path.Combine(LegacySharedRoot, "Workspace", "Staging").TrimEnd('\\', '/');
            if (string.Equals(norm, normShared, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(norm, normLegacy, StringComparison.OrdinalIgnoreCase))
                SettingsStore.Set(dbPath, StagingPathKey, "");
        }
        catch { }
    }

    public static void MigrateLegacyIfNeeded()
    {
        try
        {
            EnsureWorkspace();
            // A copy happens only when the shared database is missing, so an existing one is never
            // overwritten. The -wal and -shm sidecars are copied too, so changes not yet
            // checkpointed come along.
            if (File.Exists(WorkspaceDb)) return;
            if (!File.Exists(LegacyWorkspaceDb)) return;
            File.Copy(LegacyWorkspaceDb, WorkspaceDb, false);
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var s = LegacyWorkspaceDb + ext;
                if (File.Exists(s)) { try { File.Copy(s, WorkspaceDb + ext, false); } catch { } }
            }
        }
        catch { }
    }
}
