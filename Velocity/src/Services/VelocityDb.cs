/*
 * Derives one process-wide database key from two byte arrays and builds every connection to the
 * workspace SQLite database with it, so callers should go through ConnectionString or Open rather
 * than writing their own connection strings. EnsureEncrypted checks a file twice, first with the
 * key and then without one. Only a file that fails the keyed check and passes the plain one is
 * exported into a keyed temporary copy. That copy is verified and swapped into place, with the
 * plain original kept beside it. Both checks do the same small read of sqlite_master, because a
 * wrong key shows up on the first page read rather than at Open.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>
/// Opens the workspace SQLite database with the application key. A database still in
/// plaintext is converted in place by <see cref="EnsureEncrypted"/>, keeping a plain backup.
/// </summary>
public static class VelocityDb
{
    private static readonly byte[] K1 = Encoding.ASCII.GetBytes("KEY_SHARE_1_PLACEHOLDER");
    private static readonly byte[] K2 = Encoding.ASCII.GetBytes("KEY_SHARE_2_PLACEHOLDER");
    private static readonly object _keyGate = new object();
    private static string? _key;

    /// <summary>
    /// Built once under _keyGate by XORing each byte of K1 with the byte at the same index in K2
    /// and widening it to a char. The result is cached, so later reads skip the loop, and it has
    /// the length of K1.
    /// </summary>
    internal static string Key
    {
        get
        {
            lock (_keyGate)
            {
                if (_key != null) return _key;
                var c = new char[K1.Length];
                for (int i = 0; i < K1.Length; i++) c[i] = (char)(K1[i] ^ K2[i]);
                _key = new string(c);
                return _key;
            }
        }
    }

    // A connection string refuses NUL characters; a key holding them is handed to SQLCipher as hex text.
    private static string Password => Key.Contains('\0') ? Convert.ToHexString(Encoding.UTF8.GetBytes(Key)) : Key;

    /// <summary>
    /// Defaults to the shared workspace database. readOnly and sharedCache only add Mode and Cache
    /// to the string; when they are false, the builder's defaults apply.
    /// </summary>
    public static string ConnectionString(string? path = null, bool readOnly = false, bool sharedCache = false)
    {
        var b = new SqliteConnectionStringBuilder { DataSource = path ?? VelocityPaths.WorkspaceDb, Password = Password };
        if (readOnly) b.Mode = SqliteOpenMode.ReadOnly;
        if (sharedCache) b.Cache = SqliteCacheMode.Shared;
        return b.ToString();
    }

    /// <summary>
    /// Returns an already opened connection, which the caller owns and must dispose.
    /// busy_timeout=30000 makes SQLite wait up to 30 seconds for a lock held by another connection
    /// before failing. If setting it fails, the error is swallowed and the connection is still
    /// returned.
    /// </summary>
    public static SqliteConnection Open(string? path = null, bool readOnly = false, bool sharedCache = false)
    {
        var c = new SqliteConnection(ConnectionString(path, readOnly, sharedCache));
        c.Open();
        try { using var pr = c.CreateCommand(); pr.CommandText = "PRAGMA busy_timeout=30000;"; pr.ExecuteNonQuery(); } catch { }
        return c;
    }

    /// True when the database opens and reads with the application key.
    public static bool IsEncryptedWithOurKey(string path)
    {
        try
        {
            using var c = new SqliteConnection(ConnectionString(path));
            c.Open();
            using var q = c.CreateCommand();
            // Reading sqlite_master forces a page read, so a wrong or missing key fails here and
            // not at Open. Any exception, from opening or from the query, gives false.
            q.CommandText = "SELECT count(*) FROM sqlite_master;";
            q.ExecuteScalar();
            return true;
        }
        catch { return false; }
    }

    /// True when the database opens and reads without any key.
    public static bool IsPlaintext(string path)
    {
        try
        {
            // No Password is set, so this succeeds only on a file SQLite can read directly; a
            // keyed file throws at the query and gives false.
            var b = new SqliteConnectionStringBuilder { DataSource = path };
            using var c = new SqliteConnection(b.ToString());
            c.Open();
            using var q = c.CreateCommand();
            q.CommandText = "SELECT count(*) FROM sqlite_master;";
            q.ExecuteScalar();
            return true;
        }
        catch { return false; }
    }

    /// Converts a plaintext database to one encrypted with the application key. The original is
    /// kept as "*.plain.bak". Returns true only when a conversion took place.
    public static bool EnsureEncrypted(string? path = null)
    {
        var db = path ?? VelocityPaths.WorkspaceDb;
        // A missing file, a file that already opens with the key, and a file that opens neither
        // way all return false untouched, so a second call after a conversion does nothing.
        if (!File.Exists(db)) return false;
        if (IsEncryptedWithOurKey(db)) return false;
        if (!IsPlaintext(db)) return false;
        var tmp = db + ".enc.tmp";
        var bak = db + ".plain.bak";
        try
        {
            // Files left by an earlier failed run, including the WAL and shared-memory sidecars,
            // are removed so ATTACH starts from a new empty file.
            foreach (var f in new[] { tmp, tmp + "-wal", tmp + "-shm" })
                if (File.Exists(f)) File.Delete(f);

            var b = new SqliteConnectionStringBuilder { DataSource = db };
            using (var c = new SqliteConnection(b.ToString()))
            {
                c.Open();
                using (var cp = c.CreateCommand())
                {
                    // A truncating checkpoint writes pending WAL pages into the main file, so the
                    // export sees all committed data and the later move of the main file leaves
                    // nothing behind in -wal. A failure here is tolerated.
                    cp.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    try { cp.ExecuteNonQuery(); } catch { }
                }
                using (var at = c.CreateCommand())
                {
                    // The key is bound as a parameter and reaches ATTACH as text; Password
                    // supplies hex text when Key holds NUL characters.
                    at.CommandText = "ATTACH DATABASE $p AS encrypted KEY $k;";
                    at.Parameters.AddWithValue("$p", tmp);
                    at.Parameters.AddWithValue("$k", Password);
                    at.ExecuteNonQuery();
                }
                using (var ex = c.CreateCommand())
                {
                    ex.CommandText = "SELECT sqlcipher_export('encrypted');";
                    ex.ExecuteNonQuery();
                }
                // user_version is read from the plain file and written explicitly to the copy; a
                // NULL result keeps 0.
                long version = 0;
                using (var uv = c.CreateCommand())
                {
                    uv.CommandText = "PRAGMA user_version;";
                    var v = uv.ExecuteScalar();
                    if (v != null && v is not DBNull) version = Convert.ToInt64(v);
                }
                using (var sv = c.CreateCommand())
                {
                    sv.CommandText = "PRAGMA encrypted.user_version = " + version.ToString(CultureInfo.InvariantCulture) + ";";
                    try { sv.ExecuteNonQuery(); } catch { }
                }
                using (var dt = c.CreateCommand())
                {
                    dt.CommandText = "DETACH DATABASE encrypted;";
                    dt.ExecuteNonQuery();
                }
            }
            // Releases pooled handles so the File.Move calls below are not blocked by a connection
            // the pool still holds open.
            SqliteConnection.ClearAllPools();

            // The copy is checked with the key before the original is touched. If the check fails,
            // the catch deletes the copy and leaves the plain file where it was.
            if (!IsEncryptedWithOurKey(tmp))
                throw new InvalidOperationException("Converted database did not open with the application key.");
            if (File.Exists(bak)) File.Delete(bak);
            // The original becomes the backup first, then the copy takes its name. If the second
            // move throws, db no longer exists, so the catch moves the backup back.
            File.Move(db, bak);
            File.Move(tmp, db);
            foreach (var s in new[] { bak + "-wal", bak + "-shm" })
                if (File.Exists(s)) { try { File.Delete(s); } catch { } }
            return true;
        }
        catch
        {
            // Each rollback step is guarded separately, so one failing does not stop the temp-file
            // cleanup after it.
            try { if (!File.Exists(db) && File.Exists(bak)) File.Move(bak, db); } catch { }
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            try { if (File.Exists(tmp + "-wal")) File.Delete(tmp + "-wal"); } catch { }
            try { if (File.Exists(tmp + "-shm")) File.Delete(tmp + "-shm"); } catch { }
            return false;
        }
    }
}
