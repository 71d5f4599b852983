/*
 * Turns an endpoint's configuration into a SQL Server connection string and runs short catalog
 * queries over such strings. Build chooses the data source and authentication and resolves the
 * password. Every other method takes the resulting string and opens its own connection per call.
 * The database lists and differential-base checks read system views and msdb. The compression
 * answer is cached in a process-wide dictionary keyed by the server's Data Source, and
 * MarkBackupCompressionUnsupported can overwrite it to false for that server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Velocity.Services;

/// <summary>
/// SQL Server helpers. The connection string is built from the endpoint's config keys
/// (host/instance/port/auth/username/credentialRef/database): a port wins over the instance, Windows authentication is the default,
/// and an SQL login resolves its password through CredentialStore. When a not-yet-saved password is at hand it is passed as
/// <c>livePassword</c>. Also lists databases, tracks backup compression support per server and inspects differential bases.
/// </summary>
public static class SqlServerProbe
{
    /// <summary>One instance database with its allocated data size in bytes.</summary>
    public sealed class DatabaseInfo
    {
        public string Name { get; init; } = "";
        /// <summary>
        /// Sum of the database's file sizes in bytes; 0 when only the names-only query succeeded.
        /// </summary>
        public long AllocatedBytes { get; init; }
    }

    /// <summary>
    /// The instance's databases with their allocated size in bytes. Falls back to names with zero sizes when the size query fails
    /// or returns nothing.
    /// </summary>
    public static List<DatabaseInfo> ListDatabasesWithSize(string connectionString)
    {
        var dbs = new List<DatabaseInfo>();
        using var con = new SqlConnection(connectionString);
        // Open failures are not caught here and reach the caller; only the query steps fall back.
        con.Open();
        // sys.master_files.size counts 8 KB pages, so the sum is widened to bigint and multiplied
        // by 8192; e.g. 1280 pages give 10,485,760 bytes. Only databases in state 0 are listed and
        // tempdb is left out, the same filter as the fallback.
        try
        {
            using SqlCommand cmd = new SqlCommand(
                "SELECT d.name, CAST(SUM(CAST(mf.size AS bigint)) * 8192 AS bigint) AS bytes " +
                "FROM sys.databases d JOIN sys.master_files mf ON mf.database_id = d.database_id " +
                "WHERE d.state = 0 AND d.name <> 'tempdb' GROUP BY d.name ORDER BY d.name;", con);
            using SqlDataReader rd = cmd.ExecuteReader();
            // A NULL sum becomes 0 rather than failing GetInt64.
            while (rd.Read())
                dbs.Add(new DatabaseInfo
                {
                    Name = rd.GetString(0),
                    AllocatedBytes = rd.IsDBNull(1) ? 0 : rd.GetInt64(1)
                });
            // An empty result is not returned here but falls to the names-only query, so the list
            // is empty only when both queries find nothing.
            if (dbs.Count > 0) return dbs;
        }
        catch
        {
            // Rows added before the failure are dropped so sized and unsized entries never mix.
            // The first reader was disposed on leaving the try block, which frees the connection
            // for the second command.
            dbs.Clear(); // fall through to the names-only query below
        }
        using SqlCommand fallback = new SqlCommand(
            "SELECT name FROM sys.databases WHERE state = 0 AND name <> 'tempdb' ORDER BY name;", con);
        using SqlDataReader rd2 = fallback.ExecuteReader();
        while (rd2.Read()) dbs.Add(new DatabaseInfo { Name = rd2.GetString(0), AllocatedBytes = 0 });
        // Errors in the fallback query propagate to the caller.
        return dbs;
    }

    /// <summary>
    /// Names only, with the same filter as ListDatabasesWithSize; connection and query errors
    /// propagate.
    /// </summary>
    public static List<string> ListDatabases(string connectionString)
    {
        var dbs = new List<string>();
        using var con = new SqlConnection(connectionString);
        con.Open();
        using SqlCommand cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE state = 0 AND name <> 'tempdb' ORDER BY name;", con);
        using SqlDataReader rd = cmd.ExecuteReader();
        while (rd.Read()) dbs.Add(rd.GetString(0));
        return dbs;
    }

    // Per-server compression support, keyed by Data Source for the lifetime of the process.
    private static readonly ConcurrentDictionary<string, bool> _compressionSupport =
        new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when <paramref name="database"/>'s primary data file carries a differential base LSN, i.e. a differential backup has a base.
    /// A missing result or any query error reports true.
    /// </summary>
    public static bool HasDifferentialBase(string connectionString, string database)
    {
        try
        {
            using var con = new SqlConnection(connectionString);
            con.Open();
            using SqlCommand cmd = new SqlCommand(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.master_files WHERE database_id = DB_ID(@db) AND file_id = 1 " +
                "AND differential_base_lsn IS NOT NULL) THEN 1 ELSE 0 END;", con);
            // Query wait is capped at 15 seconds; a timeout throws and so reports true through the
            // catch.
            cmd.CommandTimeout = 15;
            // file_id 1 is the primary data file. An unknown name makes DB_ID return NULL, so no
            // row matches, the result is 0 and the method returns false.
            cmd.Parameters.AddWithValue("@db", database);
            object? o = cmd.ExecuteScalar();
            // Only an explicit 0 gives false; a NULL or missing scalar is treated like a base
            // being present.
            return o is DBNull || o is null || Convert.ToInt32(o) == 1;
        }
        catch { return true; }
    }

    /// <summary>The physical path of the backup the database's differential base was taken to, as recorded in msdb. Null when nothing is
    /// recorded, on any error, or when the file name carries this job's staging prefix (a base written by our own runs).</summary>
    public static string? ForeignDifferentialBase(string connectionString, string database, long jobId)
    {
        try
        {
            using var con = new SqlConnection(connectionString);
            con.Open();
            using SqlCommand cmd = new SqlCommand(
                "SELECT TOP (1) mf.physical_device_name FROM sys.master_files f " +
                "JOIN msdb.dbo.backupset bs ON bs.backup_set_uuid = f.differential_base_guid " +
                "JOIN msdb.dbo.backupmediafamily mf ON mf.media_set_id = bs.media_set_id " +
                "WHERE f.database_id = DB_ID(@db) AND f.file_id = 1 AND f.differential_base_guid IS NOT NULL " +
                "ORDER BY mf.family_sequence_number;", con);
            // The base GUID links the file to its backup set in msdb and then to the media family.
            // Ordering by family_sequence_number takes the first family of a multi-family backup.
            cmd.CommandTimeout = 15;
            cmd.Parameters.AddWithValue("@db", database);
            string? path = cmd.ExecuteScalar() as string;
            if (path == null || string.IsNullOrWhiteSpace(path)) return null;
            string trimmed = path.Trim();
            // The leaf is cut after the last slash of either kind; e.g.
            // D:\bak\Velocity_staging_42_db.bak gives Velocity_staging_42_db.bak.
            int slash = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            string leaf = slash < 0 ? trimmed : trimmed.Substring(slash + 1);
            // Invariant formatting keeps the job id as plain digits. With jobId 42 the prefix is
            // Velocity_staging_42_, which the example leaf matches case-insensitively, so the
            // result is null. A base written under another job id's prefix is returned trimmed.
            string pre = "Velocity_staging_" + jobId.ToString(CultureInfo.InvariantCulture) + "_";
            return leaf.StartsWith(pre, StringComparison.OrdinalIgnoreCase) ? null : trimmed;
        }
        catch { return null; }
    }

    /// <summary>
    /// Whether the server supports <c>WITH COMPRESSION</c>, cached per server. The first check reads the engine edition; a server later
    /// flagged by <see cref="MarkBackupCompressionUnsupported"/> reports false.
    /// </summary>
    public static bool SupportsBackupCompression(string connectionString)
    {
        string key;
        // The cache key is the Data Source alone, so strings that differ only in database or
        // credentials share one answer. An unparsable string is used whole as its own key.
        try { key = new SqlConnectionStringBuilder(connectionString).DataSource ?? connectionString; }
        catch { key = connectionString; }
        // Concurrent first calls may run the factory more than once, but only one result is
        // stored; once cached, a value is never queried again.
        return _compressionSupport.GetOrAdd(key, _ =>
        {
            try
            {
                using var con = new SqlConnection(connectionString);
                con.Open();
                // Engine editions 4 and 1 cannot do COMPRESSION; everything else is assumed to.
                using SqlCommand cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int);", con);
                cmd.CommandTimeout = 15;
                object? o = cmd.ExecuteScalar();
                // A missing edition is treated as supporting compression.
                if (o is null || o is DBNull) return true;
                int edition = Convert.ToInt32(o);
                return edition != 4 && edition != 1;
            }
            catch
            {
                return true; // can't tell - let the first attempt prove it
            }
        });
    }

    /// <summary>Flag the server as lacking backup compression. After this, <see cref="SupportsBackupCompression"/> returns false for the rest of
    /// the process.</summary>
    public static void MarkBackupCompressionUnsupported(string connectionString)
    {
        string key;
        // Same key derivation as SupportsBackupCompression, so the flag lands on the cached entry;
        // the indexer overwrites an earlier true or creates the entry.
        try { key = new SqlConnectionStringBuilder(connectionString).DataSource ?? connectionString; }
        catch { key = connectionString; }
        _compressionSupport[key] = false;
    }

    /// <summary>Builds the .NET connection string for the endpoint's config keys (host/instance/port/auth/username/credentialRef/database).</summary>
    public static string Build(IReadOnlyDictionary<string, string> cfg, string? livePassword = null, string database = "master")
    {
        // Val treats missing and blank keys alike, so an empty host still becomes localhost.
        string host = Val(cfg, "host", "localhost");
        string instance = Val(cfg, "instance", "");
        string port = Val(cfg, "port", "");
        string auth = Val(cfg, "auth", "WindowsIntegrated");
        // The instance keeps only the part after the last backslash.
        if (instance.Contains('\\')) instance = instance.Substring(instance.LastIndexOf('\\') + 1);
        string dataSource;
        // A port wins: host srv with port 1433 gives srv,1433 and the instance is ignored. With no
        // port and instance SQLEXPRESS it gives srv\SQLEXPRESS.
        if (!string.IsNullOrWhiteSpace(port))
            dataSource = host + "," + port;
        else if (!string.IsNullOrWhiteSpace(instance))
            dataSource = host + "\\" + instance;
        else
            dataSource = host;

        // A blank database argument falls back to master.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = dataSource,
            InitialCatalog = string.IsNullOrWhiteSpace(database) ? "master" : database,
            TrustServerCertificate = true,
            Encrypt = false,
            ConnectTimeout = 15,
            ApplicationName = "Velocity"
        };

        // Any auth value other than UsernamePassword, compared case-insensitively, uses integrated
        // security.
        if (auth.Equals("UsernamePassword", StringComparison.OrdinalIgnoreCase))
        {
            builder.IntegratedSecurity = false;
            builder.UserID = Val(cfg, "username", "");
            if (!string.IsNullOrEmpty(livePassword))
            {
                builder.Password = livePassword; // a password not yet saved to the config
            }
            else
            {
                string credRef = Val(cfg, "credentialRef", "");
                // Password order: the credential reference through CredentialStore, then a plain
                // password key, then empty. A null from CredentialStore moves on to the password
                // key.
                builder.Password = (!string.IsNullOrEmpty(credRef) ? CredentialStore.Get(credRef) : null) ?? Val(cfg, "password", "");
            }
        }
        else
        {
            builder.IntegratedSecurity = true; // Windows authentication is the default
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// Returns fallback when the key is absent or its value is null, empty or whitespace.
    /// </summary>
    private static string Val(IReadOnlyDictionary<string, string> cfg, string key, string fallback)
    {
        return cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;
    }
}
