using Microsoft.Data.SqlClient;
using Velocity.Services;

namespace Velocity.Engine;

/// <summary>
/// Restores native SQL Server full, differential and transaction-log backups.
/// Each backup file is first placed where the SQL Server service can read it,
/// the engine reads RESTORE FILELISTONLY, and applies the restore with the
/// database files relocated to the server's default data and log directories.
/// </summary>
public sealed class SqlServerRestoreEngine
{
    /// <summary>Restores a SQL Server .bak as a full database.</summary>
    public void RestoreDatabase(IReadOnlyDictionary<string, string> targetCfg, string database,
        string localBakPath, bool replace, IRunLog log, long jobId, CancellationToken ct)
    {
        // Only the "engine" key is consulted here; a missing or blank value counts as SqlServer.
        string engine = Val(targetCfg, "engine", "SqlServer");
        if (!engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Restore target engine '{engine}' is not supported yet (SQL Server only).");
        // Checked before any connection or staging, so a missing file fails without placing
        // anything on the server.
        if (!File.Exists(localBakPath))
            throw new FileNotFoundException($"Backup file not found in the bundle: {Path.GetFileName(localBakPath)}");

        // Connects to master because the target database may not exist yet, and a restore cannot
        // run from inside the database it replaces.
        string connStr = SqlServerProbe.Build(targetCfg, null, "master");
        log.Info("restore", $"Restoring [{database}] from {Path.GetFileName(localBakPath)}", jobId: jobId);
        // staged says the placed file must be removed afterwards; copiedHere says this machine can
        // delete it itself, otherwise removal goes through the server.
        var (serverPath, staged, copiedHere) = PlaceBackupOnServer(connStr, localBakPath, database, jobId, log, ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            var files = ReadFileList(connStr, serverPath);
            // An empty list would give a restore with no MOVE clauses, so stop here with a clearer
            // message.
            if (files.Count == 0)
                throw new InvalidOperationException("RESTORE FILELISTONLY returned no files; the backup may be unreadable.");

            // Relocate every file to the target server's data / log directories.
            string dataDir = ServerProp(connStr, "InstanceDefaultDataPath")
                ?? DirOf(files, isLog: false)
                ?? throw new InvalidOperationException("Could not determine the server's data directory.");
            // With no separate default log directory, log files go beside the data files.
            string logDir = ServerProp(connStr, "InstanceDefaultLogPath") ?? dataDir;

            var moves = new List<string>();
            foreach (var f in files)
            {
                // Only type 'L' counts as a log file; every other type is relocated with the data
                // files.
                bool isLog = f.Type == 'L';
                string targetDir = isLog ? logDir : dataDir;
                // Only a data file whose source name ends in .mdf keeps that extension; other data
                // files get .ndf. E.g. database "Sales" with logical files Sales and Sales_log
                // gives Sales_Sales.mdf and Sales_Sales_log.ldf.
                string ext = isLog ? ".ldf"
                    : string.Equals(Path.GetExtension(f.PhysicalName), ".mdf", StringComparison.OrdinalIgnoreCase)
                        ? ".mdf" : ".ndf";
                // The target database name prefixes every file, so restoring one backup under two
                // names gives two distinct file sets.
                string target = Path.Combine(targetDir, $"{Safe(database)}_{Safe(f.Logical)}{ext}");
                // Both values go into the T-SQL text as N'...' literals, so single quotes are
                // doubled.
                moves.Add($"MOVE N'{f.Logical.Replace("'", "''")}' TO N'{target.Replace("'", "''")}'");
            }

            // A single full backup recovers at once, leaving the database online.
            ExecuteRestore(connStr, database, serverPath, moves, replace, recovery: true, restoreLog: false, log, jobId, ct);
            log.Info("restore", $"Restored database: {database}", jobId: jobId);
        }
        finally
        {
            // Runs on failure and cancellation too, so a failed restore leaves no database-sized
            // copy in the staging folder.
            if (staged)
            {
                // A file copied from here is deleted from here; an uploaded one can only be
                // removed through the server.
                if (copiedHere)
                    try { File.Delete(serverPath); } catch { /* staged copy; leaving it behind is harmless */ }
                else
                    TryDeleteServerFile(connStr, serverPath, log, jobId);
            }
        }
    }

    /// <summary>
    /// Restores a whole restore chain: the latest full, then Differential and
    /// Transaction Log backups in order. Every part but the last is restored
    /// WITH NORECOVERY; the last is WITH RECOVERY so the database comes online.
    /// A single-part chain is restored as a plain full database restore.
    /// </summary>
    public void RestoreChain(IReadOnlyDictionary<string, string> targetCfg, string database,
        IReadOnlyList<(string localPath, string backupType)> parts, IRunLog log, long jobId, CancellationToken ct)
    {
        string engine = Val(targetCfg, "engine", "SqlServer");
        if (!engine.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Restore target engine '{engine}' is not supported yet (SQL Server only).");
        if (parts == null || parts.Count == 0)
            throw new InvalidOperationException("Restore chain is empty.");
        // A lone part takes the full-restore path, still without REPLACE.
        if (parts.Count == 1)
        {
            RestoreDatabase(targetCfg, database, parts[0].localPath, replace: false, log, jobId, ct);
            return;
        }

        string connStr = SqlServerProbe.Build(targetCfg, null, "master");
        log.Info("restore", $"Restoring [{database}] from a {parts.Count}-part chain", jobId: jobId);
        for (int i = 0; i < parts.Count; i++)
        {
            // Checked between parts; a cancel after a NORECOVERY part leaves the database in the
            // restoring state.
            ct.ThrowIfCancellationRequested();
            var (localPath, backupType) = parts[i];
            if (!File.Exists(localPath))
                throw new FileNotFoundException($"Backup file not found in the bundle: {Path.GetFileName(localPath)}");

            // Position alone decides relocation and recovery: the first part is treated as the
            // full backup whatever its backupType says.
            bool first = i == 0, lastPart = i == parts.Count - 1;
            backupType ??= "";
            // Any type but "log" (case and surrounding spaces ignored) is restored with RESTORE
            // DATABASE, as a differential when not first.
            bool isLog = backupType.Trim().ToLowerInvariant() == "log";

            // Each part is placed, restored and removed before the next is placed, so one staged
            // file exists at a time.
            var (serverPath, staged, copiedHere) = PlaceBackupOnServer(connStr, localPath, database, jobId, log, ct);
            try
            {
                // A full backup carries the logical/physical file names, which we relocate to the
                // target's own data / log directories; differentials and logs keep the layout the
                // database already has, so they need no MOVE clauses and no FILELISTONLY round trip.
                var moves = new List<string>();
                if (first)
                {
                    var files = ReadFileList(connStr, serverPath);
                    if (files.Count == 0)
                        throw new InvalidOperationException("RESTORE FILELISTONLY returned no files; the backup may be unreadable.");

                    string dataDir = ServerProp(connStr, "InstanceDefaultDataPath")
                        ?? DirOf(files, isLog: false)
                        ?? throw new InvalidOperationException("Could not determine the server's data directory.");
                    string logDir = ServerProp(connStr, "InstanceDefaultLogPath") ?? dataDir;
                    foreach (var f in files)
                    {
                        bool fileIsLog = f.Type == 'L';
                        string targetDir = fileIsLog ? logDir : dataDir;
                        string ext = fileIsLog ? ".ldf"
                            : string.Equals(Path.GetExtension(f.PhysicalName), ".mdf", StringComparison.OrdinalIgnoreCase)
                                ? ".mdf" : ".ndf";
                        string target = Path.Combine(targetDir, $"{Safe(database)}_{Safe(f.Logical)}{ext}");
                        moves.Add($"MOVE N'{f.Logical.Replace("'", "''")}' TO N'{target.Replace("'", "''")}'");
                    }
                }

                // kind only labels the log line; the statement itself follows isLog and lastPart.
                string kind = first ? "full" : isLog ? "log" : "differential";
                log.Info("restore", $"Applying part {i + 1}/{parts.Count} ({kind}) {(lastPart ? "WITH RECOVERY" : "WITH NORECOVERY")}", jobId: jobId);
                // replace is false for every part, so no part takes single-user access or adds
                // REPLACE.
                ExecuteRestore(connStr, database, serverPath, moves, replace: false, recovery: lastPart, restoreLog: isLog, log, jobId, ct);
            }
            finally
            {
                if (staged)
                {
                    if (copiedHere)
                        try { File.Delete(serverPath); } catch { /* staged copy; leaving it behind is harmless */ }
                    else
                        TryDeleteServerFile(connStr, serverPath, log, jobId);
                }
            }
        }
        log.Info("restore", $"Restored database: {database}", jobId: jobId);
    }

    // ---- transfer to the target server ------------------------------------

    /// <summary>
    /// Put the backup file somewhere the target <i>server</i> can read, and report
    /// the path the <c>RESTORE ... FROM DISK</c> statement must use, whether the
    /// placed file must be removed afterwards, and whether this machine can
    /// delete it directly.
    /// </summary>
    /// <remarks>
    /// SQL Server resolves a <c>RESTORE</c> path on <i>its own</i> machine. When the
    /// staging folder is reachable from here (the server is this machine, or the
    /// folder is a UNC share), the file is copied there; otherwise it is streamed
    /// to the server over SQL Server itself, see <see cref="UploadViaOle"/>.
    /// </remarks>
    private (string ServerPath, bool Staged, bool CopiedHere) PlaceBackupOnServer(string connStr, string localBakPath,
        string database, long jobId, IRunLog log, CancellationToken ct)
    {
        string stagingBase = ResolveServerStagingBase(connStr);
        // Backslashes throughout, because the path must also be understood by the server.
        string stagingDir = stagingBase.TrimEnd('\\', '/') + "\\Velocity_Staging";
        // Job id and database name keep concurrent restores apart; parts of one chain share the
        // name, which works because each is removed before the next is placed.
        string fileName = $"Velocity_restore_{jobId}_{Safe(database)}.bak";
        bool isLocal = ServerIsThisMachine(connStr);
        // A UNC path is treated as reachable from both machines.
        bool isShare = stagingBase.StartsWith("\\\\", StringComparison.Ordinal);

        bool reachable = false;
        if (isLocal | isShare)
        {
            // Either folder existing counts as visible from here; any IO or permission error leads
            // to the upload route instead.
            try { reachable = Directory.Exists(stagingBase) || Directory.Exists(stagingDir); }
            catch { reachable = false; }
        }

        if (reachable)
        {
            string dir = stagingBase;
            try
            {
                // If the subfolder cannot be created, the copy goes straight into the base.
                Directory.CreateDirectory(stagingDir);
                dir = stagingDir;
            }
            catch { /* fall back to the staging base itself */ }
            string stagedPath = Path.Combine(dir, fileName);
            // Overwrites a leftover file of the same name from an earlier run or part.
            File.Copy(localBakPath, stagedPath, true);
            log.Info("restore", $"Staged backup for server (shared path): {Path.GetFileName(stagedPath)}", jobId: jobId);
            return (stagedPath, true, true);
        }

        // The subfolder is created by the server itself, under its own account.
        bool subdirCreated = TryCreateServerSubdir(connStr, stagingDir);
        string serverPath = (subdirCreated ? stagingDir : stagingBase).TrimEnd('\\', '/') + "\\" + fileName;
        UploadViaOle(connStr, localBakPath, serverPath, log, jobId, ct);
        // Staged only when the subfolder was created; a file uploaded into the bare base folder is
        // not deleted afterwards.
        return (serverPath, subdirCreated, false);
    }

    /// <summary>
    /// Streams the backup to the target over OLE automation, writing it to
    /// <paramref name="serverPath"/> on the server.
    /// </summary>
    /// <remarks>
    /// The whole <c>.bak</c> is read locally and handed over as
    /// <c>varbinary</c> through a <c>#</c> temp table, then assembled with
    /// <c>ADODB.Stream</c>. That needs the target's "Ole Automation Procedures"
    /// option enabled, holds the full file in SQL Server's memory and
    /// tempdb, and so is only used when the path can be reached no other
    /// way. Setting the staging folder ("temp.staging_path") is preferred because the
    /// server reads the file in place at normal speed and without any of
    /// this.
    /// </remarks>
    private static void UploadViaOle(string connStr, string localPath, string serverPath,
        IRunLog log, long jobId, CancellationToken ct)
    {
        // One connection for the whole upload, since the # temp table lives only as long as this
        // session.
        using var conn = new SqlConnection(connStr);
        conn.Open();

        // "Ole Automation Procedures" is an instance-wide advanced option and is
        // off by default on SQL Server, so check it before any data is uploaded.
        using (var cmd = new SqlCommand(
            "SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = 'Ole Automation Procedures';", conn))
        {
            object? v = cmd.ExecuteScalar();
            // A missing row and a zero both mean disabled; checking first means no file data is
            // sent just to fail at the end.
            if (v == null || v is DBNull || Convert.ToInt32(v) == 0)
                throw new InvalidOperationException(
                    "Restoring to a remote SQL Server needs the backup file on the server. Velocity can upload it, " +
                    "but the server has 'Ole Automation Procedures' disabled. Enable it on the server " +
                    "(sp_configure 'Ole Automation Procedures',1; RECONFIGURE;), or restore to a local SQL Server, " +
                    "or set Velocity's Temp / staging folder (Settings) to a folder both machines can access.");
        }

        // Any leftover table of the same name on this session is dropped first.
        using (var cmd = new SqlCommand(
            "IF OBJECT_ID('tempdb..#Velocity_upload') IS NOT NULL DROP TABLE #Velocity_upload;" +
            "CREATE TABLE #Velocity_upload (id int IDENTITY(1,1) PRIMARY KEY, chunk varbinary(max) NOT NULL);", conn))
            cmd.ExecuteNonQuery();

        long total = 0; try { total = new FileInfo(localPath).Length; } catch { /* size unknown; progress without a total */ }
        long sent = 0, lastReported = 0;
        using (var stream = File.OpenRead(localPath))
        {
            var buf = new byte[1024 * 1024];          // 1 MB chunks keep each parameter well inside SQL Server's limits
            int read;
            while ((read = stream.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                // A short final read is copied to its exact length so no bytes from the previous
                // chunk are sent.
                byte[] chunk = read == buf.Length ? buf : buf[..read];
                using var cmd = new SqlCommand("INSERT INTO #Velocity_upload (chunk) VALUES (@data);", conn);
                // Size -1 maps to varbinary(max).
                cmd.Parameters.Add(new SqlParameter("@data", System.Data.SqlDbType.VarBinary, -1) { Value = chunk });
                cmd.ExecuteNonQuery();
                sent += read;
                // Throttled to roughly one line per 32 MB.
                if (sent - lastReported >= 32L * 1024 * 1024)
                {
                    lastReported = sent;
                    log.Info("restore", $"Uploading backup to server… {sent:n0}{(total > 0 ? $" / {total:n0}" : "")} bytes", jobId: jobId);
                }
            }
        }

        // The temp table belongs to this session, so the file is assembled
        // on this same open connection, in one batch.
        try
        {
            // No timeout, as writing a large file can outlast any fixed limit; the cursor orders
            // by id so chunks are written in insert order.
            using var cmd = new SqlCommand(
                "SET NOCOUNT ON;" +
                "DECLARE @o int, @hr int;" +
                "EXEC @hr = sp_OACreate 'ADODB.Stream', @o OUT;" +
                "IF @hr <> 0 BEGIN RAISERROR('sp_OACreate failed (0x%08X)',16,1,@hr); RETURN; END;" +
                "EXEC @hr = sp_OASetProperty @o, 'Type', 1;" +
                "EXEC @hr = sp_OAMethod @o, 'Open';" +
                "IF @hr <> 0 BEGIN EXEC sp_OADestroy @o; RAISERROR('ADODB.Stream.Open failed (0x%08X)',16,1,@hr); RETURN; END;" +
                "DECLARE @c varbinary(max);" +
                "DECLARE cur CURSOR LOCAL FAST_FORWARD FOR SELECT chunk FROM #Velocity_upload ORDER BY id;" +
                "OPEN cur;" +
                "FETCH NEXT FROM cur INTO @c;" +
                "WHILE @@FETCH_STATUS = 0 BEGIN " +
                "  EXEC @hr = sp_OAMethod @o, 'Write', NULL, @c;" +
                "  IF @hr <> 0 BEGIN CLOSE cur; DEALLOCATE cur; EXEC sp_OADestroy @o; RAISERROR('ADODB.Stream.Write failed (0x%08X)',16,1,@hr); RETURN; END;" +
                "  FETCH NEXT FROM cur INTO @c;" +
                "END;" +
                "CLOSE cur; DEALLOCATE cur;" +
                "EXEC @hr = sp_OAMethod @o, 'SaveToFile', NULL, @path, 2;" +
                "IF @hr <> 0 BEGIN EXEC sp_OADestroy @o; RAISERROR('ADODB.Stream.SaveToFile failed (0x%08X)',16,1,@hr); RETURN; END;" +
                "EXEC sp_OAMethod @o, 'Close';" +
                "EXEC sp_OADestroy @o;" +
                "DROP TABLE #Velocity_upload;", conn) { CommandTimeout = 0 };
            // The path travels as a parameter, never spliced into the batch.
            cmd.Parameters.Add(new SqlParameter("@path", System.Data.SqlDbType.NVarChar, 260) { Value = serverPath });
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keeps the server's message and the inner exception; cancellation passes through
            // unwrapped.
            throw new IOException(
                "Could not write the backup file onto the remote SQL Server (" + ex.Message + "). " +
                "This route holds the whole file in SQL Server's memory and tempdb, so large backups (about 2 GB and up) fail: " +
                "set Velocity's Temp / staging folder (Settings) to a shared folder that both SQL Server and this machine can reach.", ex);
        }
        log.Info("restore", $"Uploaded backup to server: {Path.GetFileName(serverPath)} ({sent:n0} bytes)", jobId: jobId);
    }

    // ---- RESTORE FILELISTONLY + RESTORE -----------------------------------

    private static List<(string Logical, char Type, string PhysicalName)> ReadFileList(string connStr, string serverPath)
    {
        // Reads logical name, type and original physical path of each file recorded in the backup.
        var list = new List<(string, char, string)>();
        using var conn = new SqlConnection(connStr);
        conn.Open();
        // No timeout: FILELISTONLY may have to read a large or slow backup.
        using var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @p;", conn) { CommandTimeout = 0 };
        cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.NVarChar, 260) { Value = serverPath });
        using var r = cmd.ExecuteReader();
        // Columns are found by name rather than position.
        int iLogical = r.GetOrdinal("LogicalName");
        int iPhysical = r.GetOrdinal("PhysicalName");
        int iType = r.GetOrdinal("Type");
        while (r.Read())
        {
            string logical = r.IsDBNull(iLogical) ? "" : r.GetString(iLogical);
            string physical = r.IsDBNull(iPhysical) ? "" : r.GetString(iPhysical);
            // A null or empty type defaults to 'D', so the file goes with the data files.
            string typeStr = r.IsDBNull(iType) ? "D" : r.GetValue(iType)?.ToString() ?? "D";
            char type = string.IsNullOrEmpty(typeStr) ? 'D' : char.ToUpperInvariant(typeStr[0]);
            // Rows without a logical name are skipped, since a MOVE clause needs one.
            if (!string.IsNullOrEmpty(logical))
                list.Add((logical, type, physical));
        }
        return list;
    }

    /// <param name="recovery">True brings the database online (last part); false leaves it restorable for the next part (NORECOVERY).</param>
    /// <param name="restoreLog">True for a transaction-log part: issues RESTORE LOG and takes no MOVE clauses.</param>
    private static void ExecuteRestore(string connStr, string database, string serverPath,
        List<string> moves, bool replace, bool recovery, bool restoreLog, IRunLog log, long jobId, CancellationToken ct)
    {
        using var conn = new SqlConnection(connStr);
        conn.Open();
        // STATS progress arrives as info messages and is forwarded to the run log.
        conn.InfoMessage += (_, e) =>
        {
            // Don't let a log-write failure escape into ADO.NET's InfoMessage
            // delegate.
            try { log.Info("restore", e.Message, jobId: jobId); } catch { /* non-critical: a failed restore-progress line isn't worth failing the restore */ }
        };
        // A restore can only replace the database's files once nothing else is
        // connected to it, so take exclusive access first (ROLLBACK IMMEDIATE).
        bool accessChanged = false;
        // Only a replacing restore takes single-user access; chain parts never do.
        if (replace)
        {
            try
            {
                // QUOTENAME and a parameter keep the database name out of the statement text.
                using var cmd = new SqlCommand(
                    "IF DB_ID(@db) IS NOT NULL EXEC('ALTER DATABASE ' + QUOTENAME(@db) + ' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;');", conn);
                cmd.Parameters.Add(new SqlParameter("@db", System.Data.SqlDbType.NVarChar, 128) { Value = database });
                cmd.ExecuteNonQuery();
                // Set only on success, so a failed attempt is never undone afterwards.
                accessChanged = true;
            }
            catch (Exception ex)
            {
                // Anything short of full exclusive access can still fail below;
                // note it, but don't stop the attempt.
                log.Warn("restore", $"Could not set {database} to single-user before restore: {ex.Message}", jobId: jobId);
            }
        }
        // FILE = 1 restores the first backup set in the file; any further sets in it are ignored.
        var parts = new List<string>(moves) { "FILE = 1" };
        if (replace) parts.Add("REPLACE");
        parts.Add(recovery ? "RECOVERY" : "NORECOVERY");
        // The server reports progress every 10 percent.
        parts.Add("STATS = 10");
        string verb = restoreLog ? "RESTORE LOG" : "RESTORE DATABASE";
        // E.g. RESTORE DATABASE [Sales] FROM DISK = @p WITH MOVE ..., FILE = 1, REPLACE, RECOVERY,
        // STATS = 10;
        string sql = $"{verb} {Bracket(database)} FROM DISK = @p WITH {string.Join(", ", parts)};";
        try
        {
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
            cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.NVarChar, 260) { Value = serverPath });
            // Cancellation reaches the running restore through SqlCommand.Cancel.
            using (ct.Register(() => { try { cmd.Cancel(); } catch { /* best-effort cancel; the command may have already completed or been disposed */ } }))
                cmd.ExecuteNonQuery();
        }
        catch
        {
            // Don't leave the database stuck in single-user mode for everyone
            // else after a failed restore.
            if (accessChanged)
                ReturnToMultiUserAfterFailure(connStr, conn, database, log, jobId);
            // Rethrows the original restore error, not any cleanup error.
            throw;
        }

        // WITH RECOVERY usually brings the database back online by itself, but
        // only if the old access hold is gone.
        if (recovery)
        {
            // Runs after every recovering restore, whether or not single-user access was taken.
            try
            {
                using var cmd = new SqlCommand(
                    "IF DB_ID(@db) IS NOT NULL EXEC('ALTER DATABASE ' + QUOTENAME(@db) + ' SET MULTI_USER;');", conn);
                cmd.Parameters.Add(new SqlParameter("@db", System.Data.SqlDbType.NVarChar, 128) { Value = database });
                cmd.ExecuteNonQuery();
            }
            catch
            {
                // RECOVERY normally brings it back online by itself anyway;
                // this is a belt-and-braces nudge, not worth failing a
                // successful restore over.
            }
        }
    }

    /// <summary>
    /// Best-effort return to ordinary access after a failed restore, reporting
    /// the database's resulting state rather than assuming nothing changed.
    /// </summary>
    private static void ReturnToMultiUserAfterFailure(string connStr, SqlConnection conn, string database,
        IRunLog log, long jobId)
    {
        try
        {
            // Reuse the connection the failed command already used rather than
            // always opening a new one.
            SqlConnection? own = null;
            // Keeps the failed command's connection if it is still open, since in single-user mode
            // that session may be the only one allowed in.
            SqlConnection c = conn.State == System.Data.ConnectionState.Open ? conn : new SqlConnection(connStr);
            // own marks a connection this method opened; only that one is disposed.
            if (!ReferenceEquals(c, conn)) own = c;
            try
            {
                if (c.State != System.Data.ConnectionState.Open) c.Open();
                // Check state and set MULTI_USER in ONE batch, so the decision is
                // made on the value that is actually in effect when the ALTER runs.
                using var cmd = new SqlCommand(
                    "IF DB_ID(@db) IS NOT NULL AND CAST(DATABASEPROPERTYEX(@db, 'Status') AS nvarchar(60)) = N'ONLINE' " +
                    "AND CAST(DATABASEPROPERTYEX(@db, 'UserAccess') AS nvarchar(60)) = N'SINGLE_USER' " +
                    "EXEC('ALTER DATABASE ' + QUOTENAME(@db) + ' SET MULTI_USER;'); " +
                    "SELECT CAST(DATABASEPROPERTYEX(@db, 'Status') AS nvarchar(60));", c);
                // Bounded, so cleanup cannot hang while the original error waits to propagate.
                cmd.CommandTimeout = 60;
                cmd.Parameters.Add(new SqlParameter("@db", System.Data.SqlDbType.NVarChar, 128) { Value = database });
                // A non-string result, such as NULL when the database no longer exists, becomes ""
                // and is reported as "unknown".
                string statusText = cmd.ExecuteScalar() as string ?? "";
                if (string.Equals(statusText, "ONLINE", StringComparison.OrdinalIgnoreCase))
                {
                    log.Warn("restore",
                        $"Restore of {database} failed; the existing database was returned to multi-user access and is unchanged.",
                        jobId: jobId);
                }
                else
                {
                    string detail = statusText.Length > 0 ? statusText : "unknown";
                    log.Warn("restore",
                        $"Restore of {database} failed and the database is now '{detail}'. " +
                        "Run the restore again, or restore it WITH RECOVERY in SQL Server Management Studio.",
                        jobId: jobId);
                }
            }
            finally { own?.Dispose(); }
        }
        catch (Exception ex)
        {
            try
            {
                log.Warn("restore",
                    $"Restore of {database} failed and Velocity could not return it to multi-user access ({ex.Message}). " +
                    $"Run: ALTER DATABASE [{database}] SET MULTI_USER;", jobId: jobId);
            }
            catch { /* non-critical: this is a diagnostics line; the original restore failure is already propagating */ }
        }
    }

    /// <summary>
    /// True when the target SQL Server runs on this machine, judged by the
    /// server's own MachineName or ComputerNamePhysicalNetBIOS properties.
    /// Errs toward "remote" on anything it cannot confirm.
    /// </summary>
    private static bool ServerIsThisMachine(string connStr)
    {
        try
        {
            // A plain case-insensitive name comparison; no address or domain is checked.
            string me = Environment.MachineName;
            string? machineName = ServerProp(connStr, "MachineName");
            // On a failover cluster MachineName is the virtual server name, so the physical
            // NetBIOS name is tried next.
            if (!string.IsNullOrWhiteSpace(machineName) && string.Equals(machineName.Trim(), me, StringComparison.OrdinalIgnoreCase)) return true;
            string? physical = ServerProp(connStr, "ComputerNamePhysicalNetBIOS");
            return !string.IsNullOrWhiteSpace(physical) && string.Equals(physical.Trim(), me, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Where to stage the backup for the target server.
    /// </summary>
    /// <remarks>
    /// Fallback order: the "temp.staging_path" setting → the instance's own
    /// configured default backup directory → a <c>staging</c> subfolder of
    /// this machine's workspace.
    /// </remarks>
    private static string ResolveServerStagingBase(string connStr)
    {
        string? setting = SettingsStore.Get(VelocityPaths.WorkspaceDb, VelocityPaths.StagingPathKey);
        // Trailing separators are trimmed so the caller can append the subfolder uniformly.
        if (!string.IsNullOrWhiteSpace(setting)) return setting.TrimEnd('\\', '/');
        try
        {
            using var conn = new SqlConnection(connStr);
            conn.Open();
            using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000));", conn);
            var v = cmd.ExecuteScalar() as string;
            if (v is not null && !string.IsNullOrWhiteSpace(v)) return v.TrimEnd('\\', '/');
        }
        catch { /* inspection only; the local workspace fallback below still works */ }
        // Used as is, also as a path the server is asked to read or write.
        return Path.Combine(VelocityPaths.Workspace, "staging");
    }

    /// <summary>
    /// Null on any failure or non-string value, so callers can chain ?? fallbacks; each call opens
    /// its own connection.
    /// </summary>
    internal static string? ServerProp(string connStr, string property)
    {
        try
        {
            using var conn = new SqlConnection(connStr);
            conn.Open();
            using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY(@property) AS nvarchar(4000));", conn);
            cmd.Parameters.Add(new SqlParameter("@property", System.Data.SqlDbType.NVarChar, 128) { Value = property });
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
    }

    /// <summary>First directory among the restored files of the given kind (data vs log).</summary>
    private static string? DirOf(List<(string Logical, char Type, string PhysicalName)> files, bool isLog)
    {
        // Only reached when the server reports no default data path: falls back to where the files
        // lived on the source server. Entries with no directory part are skipped.
        foreach (var f in files)
            if ((f.Type == 'L') == isLog && !string.IsNullOrEmpty(f.PhysicalName))
            {
                string? dir = Path.GetDirectoryName(f.PhysicalName);
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
        return null;
    }

    private static bool TryCreateServerSubdir(string connStr, string dir)
    {
        try
        {
            using var conn = new SqlConnection(connStr);
            conn.Open();
            using var cmd = new SqlCommand("EXEC master.dbo.xp_create_subdir @d;", conn);
            cmd.Parameters.Add(new SqlParameter("@d", System.Data.SqlDbType.NVarChar, 260) { Value = dir });
            cmd.ExecuteNonQuery();
            return true;
        }
        catch { return false; } // no permission: the caller falls back to the staging base folder
    }

    internal static void TryDeleteServerFile(string connStr, string path, IRunLog log, long jobId)
    {
        // A failure here is worth a warning: the uploaded copy is about the
        // size of the database and would otherwise accumulate on the server.
        try
        {
            using var conn = new SqlConnection(connStr);
            conn.Open();
            // The extension argument must match the file; staged files are always named *.bak.
            using var cmd = new SqlCommand("EXEC master.dbo.xp_delete_file 0, @p, N'bak', @cut;", conn);
            cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.NVarChar, 260) { Value = path });
            // A cutoff far in the future, so the file is deleted whatever its age.
            cmd.Parameters.Add(new SqlParameter("@cut", System.Data.SqlDbType.NVarChar, 40) { Value = "9999-12-31T00:00:00" });
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            log.Warn("restore", $"Could not remove staged file {Path.GetFileName(path)} ({ex.Message}).", jobId: jobId);
        }
    }

    /// <summary>
    /// Doubles ']' so the name cannot close the bracket early; null gives "[]".
    /// </summary>
    private static string Bracket(string identifier) => "[" + (identifier ?? "").Replace("]", "]]") + "]";

    /// <summary>
    /// Replaces characters invalid in file names with '_', e.g. "a/b" becomes "a_b"; a blank result
    /// becomes "database".
    /// </summary>
    private static string Safe(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "database" : name;
    }

    /// <summary>
    /// A missing key and a blank value both give the fallback.
    /// </summary>
    private static string Val(IReadOnlyDictionary<string, string> cfg, string key, string fallback)
        => cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;
}
