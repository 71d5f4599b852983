using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Velocity.Services;

namespace Velocity.Licensing;

/// <summary>
/// The installation identifier this build reads.
///
/// The id is minted once and kept in three places - the registry, a file, and
/// a row in the database - and every run reads it back instead of minting it
/// again.
///
/// Resolving here is what does the repairing: when the copies do not
/// disagree, whichever survives is written back to the missing ones, so a
/// single deletion does not turn into a new identity.
///
/// Where more than one of them survives, the registry wins, then the file,
/// then the database.
/// </summary>
public static class InstallIdentity
{
    private const string RegistrySubKey = @"SOFTWARE\WeltalioLab\Velocity";
    private const string RegistryValueName = "InstallId";
    private const string FileName = "install.id";
    static readonly object Gate = new();
    private static string _cached;
    // True when the stored copies were seen disagreeing during resolution;
    // cleared by InvalidateCache.
    private static bool _conflictSeen;

    /// <summary>
    /// True when no stored id was found and a new one was minted in this run.
    ///
    /// Cleared by <see cref="InvalidateCache" />.
    /// </summary>
    public static bool WasMintedThisRun
    {
        // Resolve runs only inside the Value lock, so these flags are written under Gate and
        // concurrent first reads mint at most one id.
        get { lock (Gate) return _mintedThisRun; }
    }

    private static bool _mintedThisRun;

    /// <summary>
    /// True when two or more of the three stored copies both held an id and
    /// those ids differed.
    ///
    /// In that case the missing copies are not rewritten, and the id used is
    /// the one with the highest precedence.
    /// </summary>
    public static bool ConflictDetected
    {
        get { lock (Gate) return _conflictSeen; }
    }

    /// <summary>The installation identifier, resolved once per run.</summary>
    public static string Value
    {
        get
        {
            lock (Gate)
            {
                if (_cached != null) return _cached;
                _cached = Resolve();
                return _cached;
            }
        }
    }

    private static string Resolve()
    {
        var fromRegistry = ReadRegistry();
        var fromFile = ReadFile();
        var fromDatabase = ReadDatabase();

        // Values are already normalised, so a braced or hyphenated GUID in one store and the bare
        // form in another count as the same id.
        _conflictSeen = Disagree(fromRegistry, fromFile)
            || Disagree(fromRegistry, fromDatabase)
            || Disagree(fromFile, fromDatabase);

        // Registry empty, file and database both X: X is used and the registry is rewritten.
        // Registry Y, file X: Y is used, ConflictDetected is true, nothing is written.
        var id = !string.IsNullOrEmpty(fromRegistry) ? fromRegistry
            : !string.IsNullOrEmpty(fromFile) ? fromFile
            : fromDatabase;

        if (string.IsNullOrEmpty(id))
        {
            // Nothing on this machine holds an id, so one is minted now and
            // written to all three places; every later run reloads this value
            // instead of minting again.
            id = Guid.NewGuid().ToString("N");
            // Set even if every write below fails; the id is still returned for this run, and with
            // nothing stored the next run mints again.
            _mintedThisRun = true;
            // healing: false leaves last_healed_at NULL, so a fresh install is not recorded as a
            // repair.
            WriteAll(id, healing: false);
            return id;
        }

        // Healing is what keeps one surviving copy from costing the identity:
        // lose the registry value and the file still names the install, so the
        // machine keeps its id instead of minting a new one. When the copies
        // disagree nothing is rewritten.
        if (!_conflictSeen)
        {
            var healed = false;
            if (string.IsNullOrEmpty(fromRegistry)) healed |= WriteRegistry(id);
            if (string.IsNullOrEmpty(fromFile)) healed |= WriteFile(id);
            // When only the registry or file was restored and the database row already existed,
            // TouchHealed below is what stamps the time.
            if (string.IsNullOrEmpty(fromDatabase)) healed |= WriteDatabase(id, healing: true);

            // Stamp the time only when a copy was actually restored.
            if (healed) TouchHealed();
        }
        return id;
    }

    /// <summary>
    /// True when two copies are both present and do not hold the same id.
    ///
    /// An absent copy is not a disagreement - that is how this looks on a
    /// machine with no record yet, and it is healed below rather than reported
    /// as a conflict.
    /// </summary>
    private static bool Disagree(string a, string b)
    {
        return !string.IsNullOrEmpty(a)
            && !string.IsNullOrEmpty(b)
            && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteAll(string id, bool healing)
    {
        // Each write fails independently; one store being unavailable does not stop the others.
        WriteRegistry(id);
        WriteFile(id);
        WriteDatabase(id, healing);
    }

    // ------------------------------------------------------------------
    // Registry - consulted first.
    // ------------------------------------------------------------------

    private static string ReadRegistry()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            // Registry64 makes 32-bit and 64-bit processes read the same key instead of a
            // redirected one.
            using var key = baseKey.OpenSubKey(RegistrySubKey);
            // A value that is not a string, such as a DWORD, reads as absent.
            return Normalise(key?.GetValue(RegistryValueName) as string);
        }
        catch
        {
            // No access to the key; this only costs this one copy.
            return "";
        }
    }

    private static bool WriteRegistry(string id)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            // Writing under LocalMachine normally needs elevation; without it this throws, returns
            // false, and the file and database copies are still written.
            using var key = baseKey.CreateSubKey(RegistrySubKey, writable: true);
            if (key == null) return false;
            key.SetValue(RegistryValueName, id, RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------------------
    // File - in the app's data root.
    // ------------------------------------------------------------------

    private static string FilePath =>
        Path.Combine(VelocityPaths.Root, FileName);

    private static string ReadFile()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return "";
            // Surrounding whitespace or a trailing newline from a hand edit is tolerated by
            // Normalise.
            return Normalise(File.ReadAllText(path));
        }
        catch
        {
            return "";
        }
    }

    private static bool WriteFile(string id)
    {
        try
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written whole every time rather than appended to, so a crash
            // mid-write leaves either the old id or the new one and never a mix.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, id);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Database - a single row in the workspace database.
    // ------------------------------------------------------------------

    private static string ReadDatabase()
    {
        try
        {
            using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb, readOnly: true);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT install_id FROM install_identity WHERE id = 1;";
            // No row, a NULL, or a non-text value all come back as absent.
            return Normalise(cmd.ExecuteScalar() as string);
        }
        catch
        {
            return "";
        }
    }

    private static bool WriteDatabase(string id, bool healing)
    {
        try
        {
            using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Inserts or replaces the row, so the stored hash is always the one
            // computed from the id written with it.
            cmd.CommandText = @"INSERT INTO install_identity (id, install_id, v2_hash, last_healed_at)
VALUES (1, $id, $h, $healed)
ON CONFLICT(id) DO UPDATE SET install_id = $id, v2_hash = $h, last_healed_at = $healed;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$h", MachineFingerprint.ComputeV2Hash(id));
            cmd.Parameters.AddWithValue("$healed",
                healing ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : (object)DBNull.Value);
            cmd.ExecuteNonQuery();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stamps that the installation id was found partly missing and restored.
    ///
    /// Recorded only on the healing path above. Touching it on every run
    /// instead would make the stamp meaningless.
    /// </summary>
    private static void TouchHealed()
    {
        try
        {
            using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE install_identity SET last_healed_at = $t WHERE id = 1;";
            cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies are accepted only as a parseable GUID, and written back as one.
    ///
    /// The registry and the file can be edited from outside the app, so
    /// anything that is not a GUID is treated as absent rather than becoming an
    /// identity.
    /// </summary>
    private static string Normalise(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        if (!Guid.TryParse(raw.Trim(), out var g)) return "";
        // The "N" form is 32 lowercase hex digits with no hyphens or braces, so every store holds
        // one spelling.
        return g.ToString("N");
    }

    /// <summary>
    /// Drops the cached id and the flags set while resolving it, so the next
    /// read consults the three sources again.
    /// </summary>
    internal static void InvalidateCache()
    {
        lock (Gate)
        {
            _cached = null;
            // The stored copies are untouched; only this process's view is reset.
            _conflictSeen = false;
            _mintedThisRun = false;
        }
    }
}
