/*
 * Prepares the workspace database before use. If the file is missing, it first tries a legacy
 * migration and otherwise creates the database from the embedded SQL script. It then ensures
 * encryption, runs migrations, adds the archives db_name column when absent and reconciles the
 * staging path. Ensure returns false only when it has just created a new database.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Velocity.Services
{
    public static class DatabaseBootstrap
    {
        public static bool Ensure()
        {
            VelocityPaths.EnsureWorkspace();
            bool fresh = false;
            if (!File.Exists(VelocityPaths.WorkspaceDb))
            {
                VelocityPaths.MigrateLegacyIfNeeded();
                // The path is checked again because the legacy migration may not have produced a
                // database.
                if (!File.Exists(VelocityPaths.WorkspaceDb))
                {
                    CreateFromEmbeddedSchema(VelocityPaths.WorkspaceDb);
                    fresh = true;
                }
            }
            // These steps run on every start, for both new and existing databases.
            VelocityDb.EnsureEncrypted(VelocityPaths.WorkspaceDb);
            MigrationRunner.Run(VelocityPaths.WorkspaceDb);
            EnsureArchivesDbNameColumn(VelocityPaths.WorkspaceDb);
            VelocityPaths.ReconcileStaleStagingPath(VelocityPaths.WorkspaceDb);
            return !fresh;
        }

        private static void EnsureArchivesDbNameColumn(string dbPath)
        {
            try
            {
                using var c = VelocityDb.Open(dbPath);
                bool exists = false;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(archives);";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        if (string.Equals(r.GetString(1), "db_name", StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                }
                if (!exists)
                {
                    using var alter = c.CreateCommand();
                    alter.CommandText = "ALTER TABLE archives ADD COLUMN db_name TEXT;";
                    alter.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the whole script as one command. On failure it clears pooled connections, deletes
        /// the database and its -wal and -shm files so the next start does not treat a half-built
        /// file as existing, then rethrows.
        /// </summary>
        private static void CreateFromEmbeddedSchema(string dbPath)
        {
            string sql = ReadEmbeddedSchema();
            try
            {
                using (var conn = new SqliteConnection(VelocityDb.ConnectionString(dbPath)))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                // Clearing pools here means no pooled connection keeps the new file open.
                SqliteConnection.ClearAllPools();
            }
            catch
            {
                SqliteConnection.ClearAllPools();
                TryDelete(dbPath);
                TryDelete(dbPath + "-wal");
                TryDelete(dbPath + "-shm");
                throw;
            }
        }

        private static string ReadEmbeddedSchema()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Matches by suffix, because manifest resource names are prefixed with a namespace and
            // folder path.
            string res = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("Velocity.sql", StringComparison.OrdinalIgnoreCase));
            if (res == null)
                throw new InvalidOperationException(
                    "Embedded schema 'Velocity.sql' was not found in the assembly. Add Schema\\Velocity.sql to Velocity.Client and mark it as an EmbeddedResource.");
            using Stream s = asm.GetManifestResourceStream(res)
                ?? throw new InvalidOperationException("Could not open embedded resource '" + res + "'.");
            using var sr = new StreamReader(s);
            return sr.ReadToEnd();
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
