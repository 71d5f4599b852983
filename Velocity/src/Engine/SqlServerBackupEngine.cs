using Microsoft.Data.SqlClient;
using Velocity.Services;

namespace Velocity.Engine;

/// <summary>
/// Takes native SQL Server backups (full, differential, log, copy-only) and brings the .bak to a
/// local path. The server writes the file on its own machine: into the local staging folder when it
/// can reach it (the server is this machine, or staging is a share both can use), otherwise into its
/// default backup folder, from where the file is streamed back over the connection and removed.
/// </summary>
public sealed class SqlServerBackupEngine
{
    public sealed class LocalBackup
    {
        public string LocalPath { get; init; } = "";
        public string Database { get; init; } = "";
        public string BackupType { get; init; } = "";
        public long Size { get; init; }
        public string Checksum { get; init; } = "";
    }

    /// <summary>SQL Server error 1844: this edition cannot take a compressed backup.</summary>
    private const int CompressionNotSupported = 1844;
    /// <summary>SQL Server error 3201: the backup device (the path, on the server's machine) cannot be opened.</summary>
    private const int CannotOpenDevice = 3201;

    /// <param name="backupType">full | differential | log | incremental (a log backup) | copyonly</param>
    public LocalBackup ProduceLocalBackup(Dictionary<string, string> srcCfg, string database, string backupType,
        bool compression, string bakPath, IRunLog log, long jobId, CancellationToken ct)
    {
        string connStr = SqlServerProbe.Build(srcCfg, null, "master");
        string type = (backupType ?? "full").Trim().ToLowerInvariant();
        // The staging prefix marks a differential base as this job's own (SqlServerProbe.ForeignDifferentialBase).
        string fileName = $"Velocity_staging_{jobId}_{Path.GetFileName(bakPath)}";
        bool compress = compression && SqlServerProbe.SupportsBackupCompression(connStr);

        string serverPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(bakPath))!, fileName);
        try { Backup(connStr, database, type, compress, serverPath, ct); }
        catch (SqlException ex) when (!ct.IsCancellationRequested && ex.Errors.Cast<SqlError>().Any(e => e.Number == CannotOpenDevice))
        {
            // The server cannot write into this machine's staging folder: use its own backup folder.
            string dir = (SqlServerRestoreEngine.ServerProp(connStr, "InstanceDefaultBackupPath") is { Length: > 0 } d ? d : null)
                ?? throw new IOException($"SQL Server could not write the backup to {serverPath} ({ex.Message}) and reports no default backup folder.", ex);
            log.Info("db", $"[{database}]: the server cannot reach the staging folder ({ex.Message}); backing up into its own backup folder.", jobId: jobId);
            serverPath = dir.TrimEnd('\\', '/') + "\\" + fileName;
            Backup(connStr, database, type, compress, serverPath, ct);
        }

        if (File.Exists(serverPath)) File.Move(serverPath, bakPath, true);
        else
        {
            FetchFromServer(connStr, serverPath, bakPath, ct);
            SqlServerRestoreEngine.TryDeleteServerFile(connStr, serverPath, log, jobId);
        }
        long size = new FileInfo(bakPath).Length;
        log.Info("db", $"[{database}]: {type} backup taken ({size:n0} bytes{(compress ? ", compressed" : "")})", jobId: jobId);
        using var fs = File.OpenRead(bakPath);
        return new LocalBackup
        {
            LocalPath = bakPath, Database = database, BackupType = type, Size = size,
            Checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant(),
        };
    }

    /// <summary>BACKUP DATABASE / LOG into <paramref name="serverPath"/>; an edition without backup
    /// compression is remembered and the backup taken again uncompressed.</summary>
    private static void Backup(string connStr, string database, string type, bool compress, string serverPath, CancellationToken ct)
    {
        var with = new List<string> { "INIT" };
        if (type == "differential") with.Add("DIFFERENTIAL");
        if (type == "copyonly") with.Add("COPY_ONLY");
        if (compress) with.Add("COMPRESSION");
        string verb = type is "log" or "incremental" ? "LOG" : "DATABASE";
        try
        {
            using var conn = new SqlConnection(connStr);
            conn.Open();
            using var cmd = new SqlCommand($"BACKUP {verb} @db TO DISK = @path WITH {string.Join(", ", with)};", conn) { CommandTimeout = 0 };
            cmd.Parameters.Add(new SqlParameter("@db", System.Data.SqlDbType.NVarChar, 128) { Value = database });
            cmd.Parameters.Add(new SqlParameter("@path", System.Data.SqlDbType.NVarChar, 4000) { Value = serverPath });
            using var reg = ct.Register(cmd.Cancel);
            cmd.ExecuteNonQuery();
        }
        catch (SqlException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        catch (SqlException ex) when (compress && ex.Number == CompressionNotSupported)
        {
            SqlServerProbe.MarkBackupCompressionUnsupported(connStr);
            Backup(connStr, database, type, false, serverPath, ct);
        }
    }

    /// <summary>Streams a file the server wrote on its own machine into <paramref name="localPath"/>.</summary>
    private static void FetchFromServer(string connStr, string serverPath, string localPath, CancellationToken ct)
    {
        using var conn = new SqlConnection(connStr);
        conn.Open();
        // OPENROWSET(BULK …) takes no variable, so the batch is built on the server from the parameter.
        using var cmd = new SqlCommand(
            "DECLARE @sql nvarchar(max) = N'SELECT BulkColumn FROM OPENROWSET(BULK N''' + REPLACE(@path, N'''', N'''''') + N''', SINGLE_BLOB) AS b;';" +
            "EXEC sp_executesql @sql;", conn) { CommandTimeout = 0 };
        cmd.Parameters.Add(new SqlParameter("@path", System.Data.SqlDbType.NVarChar, 4000) { Value = serverPath });
        using var reg = ct.Register(cmd.Cancel);
        using var r = cmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
        if (!r.Read()) throw new IOException("The server returned no data for " + serverPath);
        using var src = r.GetStream(0);
        using var dst = File.Create(localPath);
        src.CopyTo(dst, 1048576);
    }
}
