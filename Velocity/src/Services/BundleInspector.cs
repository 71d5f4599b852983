using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Velocity.Engine;

namespace Velocity.Services
{
    /// <summary>Where a bundle's database list came from; None until something could be read.</summary>
    public enum BundleSource { None, Workspace, Sidecar, ArchiveNames }

    /// <summary>One database a bundle holds: its name, the .bak member (when known) and its size.</summary>
    public sealed class BundleDatabase
    {
        public string Database { get; set; } = "";
        public string FileName { get; set; } = "";
        public long Size { get; set; }
    }

    /// <summary>What a Restore job's backup bundle actually contains.</summary>
    public sealed class BundleInspection
    {
        public List<BundleDatabase> Databases { get; } = new List<BundleDatabase>();
        /// <summary>
        /// Only Workspace and Sidecar make the list exact; ArchiveNames means the names were
        /// derived from .bak member file names.
        /// </summary>
        public BundleSource Source { get; set; }

        /// <summary>True if we knew exactly what was in the bundle.</summary>
        public bool Exact => Source == BundleSource.Workspace || Source == BundleSource.Sidecar;

        /// <summary>False when nothing useful could be read -- the job should not be allowed to run.</summary>
        public bool Ok => Databases.Count > 0;

        /// <summary>
        /// Filled only on failure paths; Ok depends on Databases alone.
        /// </summary>
        public string Problem { get; set; }   // set when !Ok
    }

    /// <summary>
    /// Finds out what databases a .7z bundle holds, as cheaply as possible.
    /// Deliberately does NOT extract or copy anything.
    /// </summary>
    public static class BundleInspector
    {
        public const string FolderKey = "restoreFolder";
        public const string SelectionKey = "restoreDatabases";

        /// <summary>
        /// Read a bundle's database list.
        /// Resolution order is cheapest-to-most-reliable; the first that yields names wins:
        ///   1. workspace.db   -- the exact manifest, for bundles this machine made
        ///   2. a sidecar       -- <archive>.manifest.json, also for our own bundles
        ///   3. the 7z header   -- member NAMES only, no decompression
        /// Differential/log bundles carry no manifest members, so (3) is what gives them a name.
        /// </summary>
        /// <param name="archiveKey">Rclone-style path of the .7z</param>
        /// <param name="zipPassword">Password for the header read, if any</param>
        /// <param name="provider">The storage where the .7z lives — SFTP reads the manifest beside it (local when null)</param>
        public static BundleInspection Inspect(string archiveKey, IStorageProvider provider, string zipPassword)
        {
            var res = new BundleInspection();
            // A blank key sets Problem and leaves Databases empty, so Ok is false.
            if (string.IsNullOrWhiteSpace(archiveKey))
            {
                res.Problem = "No backup archive is set on this job.";
                return res;
            }

            // The workspace is keyed by bare file name, so archives with the same name in
            // different folders resolve to the same catalogue record.
            var fromDb = FromWorkspace(provider != null ? provider.GetFileName(archiveKey) : Path.GetFileName(archiveKey));
            if (fromDb.Count > 0)
            {
                res.Databases.AddRange(fromDb);
                res.Source = BundleSource.Workspace;
                return res;
            }

            var fromSidecar = FromSidecar(archiveKey, provider);
            if (fromSidecar.Count > 0)
            {
                res.Databases.AddRange(fromSidecar);
                res.Source = BundleSource.Sidecar;
                return res;
            }

            // Only reachable for a local archive: a remote .7z can't be opened in place.
            if (provider == null && File.Exists(archiveKey))
            {
                // Reached only for a local file that exists; a missing local file goes straight to
                // the problem message.
                var fromHeader = FromArchiveHeader(archiveKey, zipPassword);
                if (fromHeader.Count > 0)
                {
                    res.Databases.AddRange(fromHeader);
                    res.Source = BundleSource.ArchiveNames;
                    return res;
                }
            }

            // The message depends on where the archive lives, since remote archives never reach
            // the header read.
            res.Problem = provider != null
                ? "This bundle was made on another machine and carries no manifest beside it, so its database list can't be read without downloading it."
                : "The archive's contents could not be read (it may be password-protected or not a Velocity database bundle).";
            return res;
        }

        /// <summary>
        /// Find the newest archive on record for a database, across all jobs.
        /// </summary>
        public static (string fileName, long size, string created)? NewestArchiveFor(string database)
        {
            if (string.IsNullOrWhiteSpace(database)) return null;
            try
            {
                using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb, true, true);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // "Newest" means the highest row id, not the latest created_at. COALESCE turns a
                // missing size into 0 and a missing creation time into "".
                cmd.CommandText = "SELECT file_name, COALESCE(size_bytes,0), COALESCE(created_at,'') FROM archives WHERE db_name = $db ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("$db", database);
                using var rdr = cmd.ExecuteReader();
                if (rdr.Read()) return (rdr.GetString(0), rdr.GetInt64(1), rdr.GetString(2));
            }
            catch { /* no workspace */ }
            // Also null when no row matches or the workspace cannot be opened or queried.
            return null;
        }

        // ------------------------------------------------------------------ 1: workspace.db
        private static List<BundleDatabase> FromWorkspace(string archiveFileName)
        {
            var res = new List<BundleDatabase>();
            if (string.IsNullOrWhiteSpace(archiveFileName)) return res;
            // Any failure opening or querying the workspace leaves the list empty, so Inspect
            // falls through to the sidecar.
            try
            {
                using var conn = VelocityDb.Open(VelocityPaths.WorkspaceDb, true, true);
                conn.Open();

                // Most bundles: one row in archives has db_name set.
                using (var cmd = conn.CreateCommand())
                {
                    // A per-database archive row names its database directly; the latest such row
                    // wins and no manifest is consulted.
                    cmd.CommandText = "SELECT db_name, size_bytes FROM archives WHERE file_name = $fn AND db_name IS NOT NULL AND db_name <> '' ORDER BY id DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("$fn", archiveFileName);
                    using var rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        // The row holds no member name, so FileName is empty; a null size_bytes
                        // becomes 0.
                        res.Add(new BundleDatabase { Database = rdr.GetString(0), FileName = "", Size = rdr.IsDBNull(1) ? 0 : rdr.GetInt64(1) });
                        return res;
                    }
                }

                // The exact addressed object -- overall.7z -- carries backup_sets.manifest_json.
                using (var cmd = conn.CreateCommand())
                {
                    // Reached only when no row for this file carries db_name; the manifest comes
                    // from the latest backup set linked to that file name.
                    cmd.CommandText = @"SELECT bs.manifest_json FROM archives a
JOIN backup_sets bs ON bs.id = a.backup_set_id
WHERE a.file_name = $fn AND (a.db_name IS NULL OR a.db_name = '') AND bs.manifest_json IS NOT NULL
ORDER BY bs.id DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("$fn", archiveFileName);
                    var json = cmd.ExecuteScalar() as string;
                    if (!string.IsNullOrWhiteSpace(json)) ParseManifest(json, res);
                }
            }
            catch { /* no db */ }
            return res;
        }

        // ------------------------------------------------------------------ 2: sidecar
        private static List<BundleDatabase> FromSidecar(string archiveKey, IStorageProvider provider)
        {
            var res = new List<BundleDatabase>();
            try
            {
                // An unreadable sidecar yields an empty list rather than an error, so Inspect
                // moves on to the header read.
                if (provider != null)
                {
                    // The sidecar sits beside the archive with its extension replaced:
                    // "Sales_FULL_20260510_203645.7z" looks for
                    // "Sales_FULL_20260510_203645.manifest.json".
                    string sidecar = provider.ChangeExtension(archiveKey, ".manifest.json");
                    if (!provider.Exists(sidecar)) return res;
                    using var ss = provider.OpenRead(sidecar);
                    using var sr = new StreamReader(ss);
                    ParseManifest(sr.ReadToEnd(), res);
                    return res;
                }

                string path = Path.ChangeExtension(archiveKey, ".manifest.json");
                if (!File.Exists(path)) return res;
                ParseManifest(File.ReadAllText(path), res);
            }
            catch { res.Clear(); }
            return res;
        }

        // ------------------------------------------------------------------ 3: 7z header
        private static List<BundleDatabase> FromArchiveHeader(string archivePath, string password)
        {
            var res = new List<BundleDatabase>();
            try
            {
                // Any exception while listing members empties the list, so a partly read header
                // never counts.
                foreach (var e in SevenZipPacker.ListEntries(archivePath, password))
                {
                    // Only .bak members count. FileName keeps the member's path inside the
                    // archive, while the database name comes from its bare file name.
                    if (e.IsDirectory) continue;
                    string name = Path.GetFileName(e.Name ?? "");
                    if (!name.EndsWith(".bak", System.StringComparison.OrdinalIgnoreCase)) continue;
                    res.Add(new BundleDatabase
                    {
                        Database = DeriveDatabaseName(name),
                        FileName = e.Name,
                        Size = e.Size
                    });
                }
            }
            catch { res.Clear(); }
            return res;
        }

        /// <summary>
        /// Appends a manifest's database members to into. A missing or non-array "members" adds
        /// nothing; any parse failure clears into entirely, so a half-read manifest never counts as
        /// a result.
        /// </summary>
        private static void ParseManifest(string json, List<BundleDatabase> into)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("members", out var members) ||
                    members.ValueKind != JsonValueKind.Array)
                    return;

                foreach (var m in members.EnumerateArray())
                {
                    // Only database entries count; a member without a kind is taken as a database.
                    // Logs / adapters / manifest / vendor blobs in the same archive do NOT poison the
                    // database selection list.
                    string kind = m.TryGetProperty("kind", out var k) ? k.GetString() ?? "database" : "database";
                    // A missing or null kind counts as a database; every other kind is skipped.
                    if (!string.Equals(kind, "database", System.StringComparison.OrdinalIgnoreCase)) continue;
                    string name = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    string db   = m.TryGetProperty("database", out var d) ? d.GetString() ?? "" : "";
                    // A size that is absent or not an integer is recorded as 0.
                    long size   = m.TryGetProperty("size", out var s) && s.TryGetInt64(out long sz) ? sz : 0;
                    // Without an explicit database, the name is derived from the member file name,
                    // "Sales_FULL.bak" giving "Sales"; a member with neither is dropped.
                    if (string.IsNullOrWhiteSpace(db) && !string.IsNullOrWhiteSpace(name))
                        db = DeriveDatabaseName(name);
                    if (string.IsNullOrWhiteSpace(db)) continue;
                    into.Add(new BundleDatabase { Database = db, FileName = name, Size = size });
                }
            }
            catch { into.Clear(); }
        }

        // ------------------------------------------------------------------ folder scan

        /// <summary>
        /// A database that a folder of backups can supply.
        /// The same database is usually archived many times over (full, several differentials, logs),
        /// so a scan collapses those to ONE entry — the newest — and the set restores as a chain.
        /// </summary>
        public sealed class FolderDatabase
        {
            public string Database { get; set; } = "";
            public string ArchiveKey { get; set; } = "";     // chosen archive (newest for this database)
            public string ArchiveName { get; set; } = "";
            public long ArchiveSize { get; set; }
            public string FolderLabel { get; set; } = "";    // which backup-root sub-folder it came from
            public System.DateTime Modified { get; set; }
        }

        public sealed class FolderScan
        {
            public List<FolderDatabase> Databases { get; } = new List<FolderDatabase>();
            public int ArchivesScanned { get; set; }
            public int ArchivesUnreadable { get; set; }
            public string Problem { get; set; }
            public bool Ok => Databases.Count > 0;
        }

        /// <summary>
        /// Scan a backup folder for every database it holds.
        /// READ-ONLY: lists archives and inspects each one. Never copies, deletes or marks anything.
        ///
        /// By default this walks subfolders, so differentials and logs stored in a folder named
        /// after the source root are found too. Pass recursive: false to scan the folder alone.
        /// </summary>
        public static FolderScan ScanFolder(string folder, IStorageProvider provider, string zipPassword, bool recursive = true)
        {
            var res = new FolderScan();
            if (string.IsNullOrWhiteSpace(folder))
            {
                res.Problem = "No backup folder is set on this job.";
                return res;
            }

            List<(string key, string name, long size, System.DateTime modified)> archives;
            // A listing failure becomes Problem instead of an exception.
            try { archives = ListArchives(folder, provider, recursive); }
            catch (System.Exception ex)
            {
                res.Problem = "The folder could not be read (" + ex.Message + ").";
                return res;
            }

            if (archives.Count == 0)
            {
                res.Problem = "No backup archives (.7z / .zip) were found in that folder.";
                return res;
            }

            // newest archive wins for each database; the rest of its chain is implied.
            var newest = new Dictionary<string, FolderDatabase>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var ar in archives)
            {
                // Every listed archive counts as scanned. Those from which Inspect reads no
                // databases count as unreadable and contribute nothing.
                res.ArchivesScanned++;
                var insp = Inspect(ar.key, provider, zipPassword);
                if (!insp.Ok)
                {
                    res.ArchivesUnreadable++;
                    continue;
                }
                // The label is the archive's parent folder name: an archive under
                // ".../Backups/Sales/" is labelled "Sales".
                string folderLabel = provider != null
                    ? provider.GetFileName(provider.GetDirectoryName(ar.key))
                    : Path.GetFileName(Path.GetDirectoryName(ar.key) ?? "");

                foreach (var d in insp.Databases)
                {
                    if (string.IsNullOrWhiteSpace(d.Database)) continue;
                    var cand = new FolderDatabase
                    {
                        Database = d.Database,
                        ArchiveKey = ar.key,
                        ArchiveName = ar.name,
                        ArchiveSize = ar.size,   // whole archive size, NOT d.Size — member sizes don't add up to the file
                        FolderLabel = folderLabel,
                        Modified = ar.modified
                    };
                    // Newest means the file's modified time, not the stamp in its name. The strict
                    // comparison keeps the archive met first when two share a modified time. Names
                    // compare case-insensitively, so "Sales" and "SALES" collapse into one entry.
                    if (!newest.TryGetValue(d.Database, out var have) || cand.Modified > have.Modified)
                        newest[d.Database] = cand;
                }
            }

            foreach (var kv in newest) res.Databases.Add(kv.Value);
            // Output is alphabetical by database name, case-insensitively, regardless of archive
            // age.
            res.Databases.Sort((a, b) => string.Compare(a.Database, b.Database, System.StringComparison.OrdinalIgnoreCase));

            // Empty here only when every archive was unreadable or none named a database; the two
            // messages tell these apart.
            if (res.Databases.Count == 0)
                res.Problem = res.ArchivesUnreadable > 0
                    ? $"Found {res.ArchivesScanned} archive(s), but none could be read (they may be password-protected, or made on another machine without a manifest beside them)."
                    : "No databases were found in the archives in that folder.";
            return res;
        }

        // Lists BACKUP ARCHIVES ONLY in the folder (and, recursively, its sub-folders).
        //
        // Sidecars (<archive>.manifest.json) and anything else that happens to live there are
        // filtered out HERE rather than later, so they never reach Inspect().
        //
        // Returns each file's modified time along with its key, name and size.
        private static List<(string key, string name, long size, System.DateTime modified)> ListArchives(
            string folder, IStorageProvider provider, bool recursive)
        {
            var res = new List<(string, string, long, System.DateTime)>();

            if (provider != null)
            {
                foreach (var e in provider.List(folder, recursive))
                {
                    if (e.IsDirectory) continue;
                    if (!IsArchiveName(e.Name)) continue;
                    res.Add((e.Path, e.Name, e.Length, e.LastWriteUtc));
                }
            }
            else
            {
                // A missing local folder throws; ScanFolder turns that into Problem and
                // ResolveChain into problem.
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder not found: " + folder);
                var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // Every file is enumerated and filtered by name below; sidecar .manifest.json
                // files fail that filter.
                foreach (var path in Directory.EnumerateFiles(folder, "*", opt))
                {
                    if (!IsArchiveName(Path.GetFileName(path))) continue;
                    var fi = new FileInfo(path);
                    res.Add((path, fi.Name, fi.Length, fi.LastWriteTimeUtc));
                }
            }

            // Newest FIRST, ordered by the file's own date.
            res.Sort((a, b) => b.Item4.CompareTo(a.Item4));
            return res;
        }

        private static bool IsArchiveName(string name)
        {
            // Accepts ".7z" and ".zip" case-insensitively; null or blank names are rejected.
            if (string.IsNullOrWhiteSpace(name)) return false;
            return name.EndsWith(".7z", System.StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parse "Database_FULL_20260510_203645" into (database, type, timestamp).
        ///
        /// GROUNDED in the name scheme Velocity actually writes:
        ///   Sales_FULL_20260510_203645.7z          full
        ///   Sales_DIFFERENTIAL_20260510_195537.7z  differential
        ///   Sales_LOG_20260510_234153.7z           log
        /// The timestamp is fixed-width (yyyyMMdd_HHmmss), so ordinal string comparison IS
        /// chronological — ResolveChain relies on that rather than on parsing dates again.
        ///
        /// The type alternation is ANCHORED to the end of the remainder. A looser match would
        /// greedily swallow the underscore inside "FULL_" and misread "Sales_FULL_20260510"
        /// as database "Sales_FULL". The timestamp shape is unambiguous, so anchoring there
        /// is what makes the split safe even when the database name contains "log" or "full".
        /// </summary>
        internal static (string prefix, string type, string stamp)? ParseArchiveName(string archiveName)
        {
            if (string.IsNullOrWhiteSpace(archiveName)) return null;

            // Only one extension is stripped, ".7z" tried before ".zip"; a name with neither is
            // matched as it stands.
            string stem = archiveName;
            foreach (var ext in new[] { ".7z", ".zip" })
                if (stem.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase))
                {
                    stem = stem.Substring(0, stem.Length - ext.Length);
                    break;
                }

            // The greedy prefix backtracks until the type and stamp fit at the end:
            // "My_Sales_LOG_20260510_234153" gives prefix "My_Sales", type "LOG", stamp
            // "20260510_234153". A name without a stamp of exactly 8 and 6 digits returns null.
            var m = ArchiveNameRx.Match(stem);
            if (!m.Success) return null;

            string type = m.Groups["type"].Value.ToLowerInvariant();
            // Aliases fold into the chain types, so ResolveChain sees "diff" as "differential" and
            // "inc" or "incremental" as "log".
            if (type == "diff") type = "differential";      // hand-named archive
            if (type == "incremental" || type == "inc") type = "log";

            return (m.Groups["prefix"].Value, type, m.Groups["stamp"].Value);
        }

        /// <summary>
        /// The ordered chain of archives that restores a database to the state of
        /// <paramref name="selectedArchiveName"/>: a FULL plus, for a differential,
        /// that one differential; or a FULL followed by every LOG taken after it up
        /// to the selection. Relayed to the Engine as an ordered list — the task file
        /// carries no chain, so the agent can only ever do one hop at a time.
        ///
        /// If the selection cannot be parsed, it is returned as a single-element chain and the
        /// Engine's own suffix guard remains the fallback. If no base full can be found, the
        /// result is null and <paramref name="problem"/> says why. This never invents a link.
        /// </summary>
        public static System.Collections.Generic.List<ChainPart> ResolveChain(
            string folder, IStorageProvider provider, string selectedArchiveKey, string selectedArchiveName,
            out string problem)
        {
            problem = null;

            var parsed = ParseArchiveName(selectedArchiveName);
            // An unparseable name is passed through alone and labelled "full". No folder listing
            // happens and problem stays null.
            if (parsed == null)
                return new List<ChainPart> { new ChainPart { ArchiveKey = selectedArchiveKey, ArchiveName = selectedArchiveName, Type = "full" } };

            var (prefix, type, stamp) = parsed.Value;

            // A full or copy-only selection needs nothing before it, so the folder is not listed.
            if (type == "full" || type == "copyonly")
                return new List<ChainPart> { new ChainPart { ArchiveKey = selectedArchiveKey, ArchiveName = selectedArchiveName, Type = "full" } };

            List<(string key, string name, long size, System.DateTime modified)> archives;
            // Listed recursively so logs and differentials in sub-folders join the chain. A
            // listing failure returns null with the exception message in problem.
            try { archives = ListArchives(folder ?? "", provider, recursive: true); }
            catch (System.Exception ex) { problem = ex.Message; return null; }

            var candidates = new List<(string key, string name, string type, string stamp)>();
            foreach (var a in archives)
            {
                var cp = ParseArchiveName(a.name);
                if (cp == null) continue;
                var (cPrefix, cType, cStamp) = cp.Value;
                // Only archives with the same database prefix, compared case-insensitively, are
                // considered; names that do not parse are skipped.
                if (!string.Equals(cPrefix, prefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                candidates.Add((a.key, a.name, cType, cStamp));
            }

            // Latest full at or before the selected point.
            (string key, string name, string type, string stamp)? baseFull = null;
            foreach (var c in candidates)
            {
                // A copy-only backup is accepted as the base of a log chain, the same as a full;
                // it is never a differential base. Stamps are
                // fixed-width, so CompareOrdinal is chronological. For a selection stamped
                // 20260510_234153, fulls at 20260509_203645 and 20260510_203645 both qualify and
                // the later one wins, while a full at 20260511_010000 does not.
                if ((c.type == "full" || (c.type == "copyonly" && type == "log")) &&
                    string.CompareOrdinal(c.stamp, stamp) <= 0)
                {
                    if (baseFull == null || string.CompareOrdinal(c.stamp, baseFull.Value.stamp) > 0)
                        baseFull = (c.key, c.name, c.type, c.stamp);
                }
            }

            // With no full or copy-only at or before the selection, no chain is built.
            if (baseFull == null)
            {
                problem = $"the base full backup for “{selectedArchiveName}” was not found in the restore folder";
                return null;
            }

            var chain = new List<ChainPart>
            {
                new ChainPart { ArchiveKey = baseFull.Value.key, ArchiveName = baseFull.Value.name, Type = "full" }
            };

            // A differential needs only the base full beneath it; logs between them are not added.
            if (type == "differential")
            {
                chain.Add(new ChainPart { ArchiveKey = selectedArchiveKey, ArchiveName = selectedArchiveName, Type = "differential" });
            }
            else // log
            {
                var logs = new List<(string key, string name, string stamp)>();
                foreach (var c in candidates)
                {
                    if (c.type != "log") continue;
                    // Only logs strictly after the base full and no later than the selection join
                    // the chain. With the base at 20260510_203645 and the selection at
                    // 20260510_234153, a log at 20260510_220000 is kept; one at 20260510_203645 or
                    // 20260511_000500 is not.
                    if (string.CompareOrdinal(c.stamp, baseFull.Value.stamp) <= 0) continue;
                    if (string.CompareOrdinal(c.stamp, stamp) > 0) continue;
                    logs.Add((c.key, c.name, c.stamp));
                }
                // Sorted oldest first so the list reaches the Engine in restore order.
                logs.Sort((x, y) => string.CompareOrdinal(x.stamp, y.stamp));

                // When the selected log was listed, it is already here, since its stamp equals the
                // selection's. The check below compares keys case-insensitively and appends the
                // selection last only when it is missing, so the chain always ends at the selected
                // point.
                foreach (var l in logs)
                    chain.Add(new ChainPart { ArchiveKey = l.key, ArchiveName = l.name, Type = "log" });

                // Always end at the operator's selected point.
                if (!chain.Exists(c => string.Equals(c.ArchiveKey, selectedArchiveKey, System.StringComparison.OrdinalIgnoreCase)))
                    chain.Add(new ChainPart { ArchiveKey = selectedArchiveKey, ArchiveName = selectedArchiveName, Type = "log" });
            }

            return chain;
        }

        public sealed class ChainPart
        {
            public string ArchiveKey { get; set; } = "";
            public string ArchiveName { get; set; } = "";
            public string Type { get; set; } = "full";   // full | differential | log
        }

        // ------------------------------------------------------------------ set selection

        /// <summary>
        /// Resolve a Restore set's stored selection against what the folder contains NOW,
        /// so adding or removing backups in the folder takes effect without touching the job.
        /// A null selection means everything is restored.
        /// </summary>
        public static System.Collections.Generic.List<FolderDatabase> ResolveSelection(
            string folder, IStorageProvider provider, string zipPassword,
            System.Collections.Generic.HashSet<string> selection, out FolderScan scan)
        {
            // Rescans the folder recursively on every call, so the result reflects the folder as
            // it is now.
            scan = ScanFolder(folder, provider, zipPassword);
            var res = new System.Collections.Generic.List<FolderDatabase>();
            // Names match through the selection set's own comparer, which ParseSelection makes
            // case-insensitive. A null selection takes every database; an empty non-null set takes
            // none.
            foreach (var d in scan.Databases)
                if (selection == null || selection.Contains(d.Database)) res.Add(d);
            return res;
        }

        /// <summary>Parse the job's stored selection (a JSON array of database names). Null/empty = restore all.</summary>
        public static System.Collections.Generic.HashSet<string> ParseSelection(string json)
        {
            // Blank input, an empty array, an array of only blank names and invalid JSON all
            // return null, which ResolveSelection treats as every database.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var arr = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(json);
                if (arr == null || arr.Count == 0) return null;
                var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Names are trimmed, and names differing only in case collapse to one.
                foreach (var s in arr) if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
                return set.Count > 0 ? set : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the plain JSON array that ParseSelection reads back.
        /// </summary>
        public static string FormatSelection(System.Collections.Generic.IEnumerable<string> databases)
            => System.Text.Json.JsonSerializer.Serialize(new System.Collections.Generic.List<string>(databases));

        // "Sales_FULL.bak" -> "Sales". The 7z-header fallback only -- a manifest
        // always wins over a guess.
        private static readonly string[] TypeSuffixes = { "_full", "_differential", "_diff", "_copyonly", "_log" };
        public static string DeriveDatabaseName(string bakFileName)
        {
            // Only one suffix is removed, case-insensitively: "Sales_LOG.bak" gives "Sales",
            // "Sales_FULL_LOG.bak" gives "Sales_FULL", and a stem with no listed suffix is
            // returned unchanged. Null gives "".
            string stem = Path.GetFileNameWithoutExtension(bakFileName ?? "");
            foreach (var s in TypeSuffixes)
                if (stem.EndsWith(s, System.StringComparison.OrdinalIgnoreCase))
                {
                    stem = stem.Substring(0, stem.Length - s.Length);
                    break;
                }
            return stem;
        }

        /// <summary>
        /// Archive names are  {database}_{TYPE}_{yyyyMMdd}_{HHmmss}.7z  — fixed-width timestamp, so
        /// the TYPE is the token between the LAST TWO underscores, and the database is whatever's left.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ArchiveNameRx = new System.Text.RegularExpressions.Regex(
            "^(?<prefix>.+)_(?<type>full|differential|diff|incremental|inc|log|copyonly)_(?<stamp>\\d{8}_\\d{6})$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    }

}
