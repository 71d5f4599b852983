/*
 * Keeps reusable storage locations as rows of the shared endpoints table with kind set to storage.
 * Every query filters on that kind, so other endpoint rows are not read or changed here. Reads use
 * a read-only connection and writes use one with foreign keys enabled, each opened per call.
 * FindDuplicate reads all locations through List and compares parsed config JSON field by field.
 * Save inserts or updates in one transaction, Delete lets foreign keys refuse removal of a
 * referenced row, and RecordHealth keeps one latest status per endpoint.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>A reusable storage location (kind='storage', provider_id=ftp/files/gdrive). grp holds an optional grouping label, free text;
/// NULL when blank.</summary>
public sealed class StorageLocationRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string ProviderId { get; set; } = "ftp";
    /// <summary>
    /// An empty group is stored as NULL and read back as empty through COALESCE.
    /// </summary>
    public string Group { get; set; } = "";
    /// <summary>
    /// Provider settings as a JSON object; an empty value is saved as {}.
    /// </summary>
    public string ConfigJson { get; set; } = "{}";
    public bool Enabled { get; set; } = true;
}

/// <summary>CRUD for the endpoints kind='storage' reusable locations.</summary>
public sealed class StorageLocationStore
{
    public List<StorageLocationRow> List()
    {
        var rows = new List<StorageLocationRow>();
        using SqliteConnection con = OpenRead();
        using SqliteCommand cmd = con.CreateCommand();
        // Sorted by name with SQLite's NOCASE collation, which folds ASCII letters only.
        cmd.CommandText = "SELECT id, name, provider_id, COALESCE(grp,''), config_json, enabled FROM endpoints WHERE kind='storage' ORDER BY name COLLATE NOCASE;";
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(Map(r));
        return rows;
    }

    public StorageLocationRow? Get(long id)
    {
        using SqliteConnection con = OpenRead();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, name, provider_id, COALESCE(grp,''), config_json, enabled FROM endpoints WHERE id=$id AND kind='storage';";
        cmd.Parameters.AddWithValue("$id", id);
        using SqliteDataReader r = cmd.ExecuteReader();
        // Null when the id does not exist or belongs to an endpoint of another kind.
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Name of an existing location whose connection identity (provider + its identity config fields) matches the candidate, or null.
    /// Identity fields: gdrive account+folder, ftp host+port+user+root, files path, datomidrive repositoryRoot.
    /// <paramref name="excludeId"/> = the row being edited (0 when creating).</summary>
    public string? FindDuplicate(string providerId, IReadOnlyDictionary<string, string> config, long excludeId)
    {
        // The provider id is trimmed and lower-cased so the switch below matches, e.g. FTP becomes
        // ftp; each stored row's provider is compared case-insensitively.
        string pid = (providerId ?? "").Trim().ToLowerInvariant();
        foreach (StorageLocationRow row in List())
        {
            // Skips the row being edited so it never matches itself.
            if (row.Id == excludeId) continue;
            if (!string.Equals(row.ProviderId ?? "", pid, StringComparison.OrdinalIgnoreCase)) continue;
            var o = ParseConfig(row.ConfigJson);
            // Field values compare trimmed and case-insensitively, and a missing key equals an
            // empty one. So ftp host nas on port 21 matches a stored host NAS on port 21 when
            // neither has a user or root. Any other provider never counts as a duplicate.
            bool same = pid switch
            {
                "gdrive" => Eq(config, o, "account") && Eq(config, o, "folder"),
                "ftp" => Eq(config, o, "host") && Eq(config, o, "port") && Eq(config, o, "user") && Eq(config, o, "root"),
                "files" => Eq(config, o, "path"),
                "datomidrive" => Eq(config, o, "repositoryRoot"),
                _ => false
            };
            // The first match in name order is returned.
            if (same) return row.Name;
        }
        return null;
    }

    private static bool Eq(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b, string key)
    {
        // A missing key leaves null, which is then compared as empty.
        a.TryGetValue(key, out var va);
        b.TryGetValue(key, out var vb);
        return string.Equals((va ?? "").Trim(), (vb ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> ParseConfig(string? json)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return d;
        // Invalid JSON or a non-object root is caught and keeps whatever was added so far, so a
        // bad stored config only stops that row from matching.
        try
        {
            using JsonDocument o = JsonDocument.Parse(json);
            foreach (JsonProperty p in o.RootElement.EnumerateObject())
                d[p.Name] = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? "") : p.Value.GetRawText();
        }
        catch { }
        return d;
    }

    /// <summary>Insert (row.Id==0) or update. Returns the row id.</summary>
    public long Save(StorageLocationRow row)
    {
        using SqliteConnection con = OpenWrite();
        using SqliteTransaction tx = con.BeginTransaction();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // An id of 0 or below inserts. An update of an id that is missing or not a storage row
        // changes no row and still returns that id.
        if (row.Id <= 0)
        {
            cmd.CommandText = "INSERT INTO endpoints (name, kind, provider_id, grp, config_json, enabled) VALUES ($name,'storage',$pid,$grp,$cfg,$en);";
        }
        else
        {
            // updated_at is set only on update.
            cmd.CommandText = "UPDATE endpoints SET name=$name, provider_id=$pid, grp=$grp, config_json=$cfg, enabled=$en, updated_at=datetime('now') WHERE id=$id AND kind='storage';";
            cmd.Parameters.AddWithValue("$id", row.Id);
        }
        cmd.Parameters.AddWithValue("$name", row.Name ?? "");
        cmd.Parameters.AddWithValue("$pid", row.ProviderId ?? "");
        // An empty group is stored as NULL, which the reads turn back into empty.
        cmd.Parameters.AddWithValue("$grp", string.IsNullOrEmpty(row.Group) ? DBNull.Value : row.Group);
        cmd.Parameters.AddWithValue("$cfg", string.IsNullOrEmpty(row.ConfigJson) ? "{}" : row.ConfigJson);
        cmd.Parameters.AddWithValue("$en", row.Enabled ? 1 : 0);
        cmd.ExecuteNonQuery();
        long newId = row.Id;
        if (row.Id <= 0)
        {
            using SqliteCommand idCmd = con.CreateCommand();
            idCmd.Transaction = tx;
            // Read on the same connection and transaction right after the insert, so it reports
            // this insert's rowid.
            idCmd.CommandText = "SELECT last_insert_rowid();";
            newId = Convert.ToInt64(idCmd.ExecuteScalar());
        }
        // Errors before Commit propagate, and disposing the uncommitted transaction rolls it back.
        tx.Commit();
        return newId;
    }

    /// <summary>Jobs this storage location is attached to. Each entry is the job name and the role it uses the location in.
    /// Best-effort; a read failure returns an empty list.</summary>
    public List<(string Job, string Role)> ReferencingJobs(long endpointId)
    {
        var list = new List<(string, string)>();
        try
        {
            using SqliteConnection con = OpenRead();
            using SqliteCommand cmd = con.CreateCommand();
            // A job without a name shows as Job followed by its id, e.g. Job 7. Results sort by
            // job name, then role.
            cmd.CommandText =
                "SELECT COALESCE(j.name, 'Job ' || j.id), COALESCE(je.role,'') FROM job_endpoints je " +
                "JOIN jobs j ON j.id = je.job_id WHERE je.endpoint_id = $id ORDER BY j.name COLLATE NOCASE, je.role;";
            cmd.Parameters.AddWithValue("$id", endpointId);
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read()) list.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        catch { }
        return list;
    }

    /// <summary>True on success, false when the database refuses the delete (e.g. a foreign key reference).</summary>
    public bool Delete(long id)
    {
        // OpenWrite enables foreign keys, so SQLite rejects a delete that a declared foreign key
        // still references, and that SqliteException becomes false. Other exception types
        // propagate.
        try
        {
            using SqliteConnection con = OpenWrite();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM endpoints WHERE id=$id AND kind='storage';";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
            // Removing an id that does not exist, or that is not a storage row, still returns
            // true.
            return true;
        }
        catch (SqliteException) { return false; }
    }

    /// <summary>Records the outcome of a reachability check of an endpoint ('reachable' / 'unreachable', checked now, UTC
    /// "yyyy-MM-dd HH:mm:ss") for the dashboard and Endpoint Monitoring. Best-effort; a write failure is ignored.</summary>
    public void RecordHealth(long endpointId, bool reachable)
    {
        try
        {
            using SqliteConnection con = OpenWrite();
            using SqliteCommand cmd = con.CreateCommand();
            // The upsert keeps one row per endpoint; ON CONFLICT(endpoint_id) needs a unique
            // constraint on that column. datetime('now') yields UTC text in yyyy-MM-dd HH:mm:ss
            // form.
            cmd.CommandText = "INSERT INTO endpoint_health (endpoint_id, status, checked_at) VALUES ($id, $st, datetime('now')) " +
                              "ON CONFLICT(endpoint_id) DO UPDATE SET status=excluded.status, checked_at=excluded.checked_at;";
            cmd.Parameters.AddWithValue("$id", endpointId);
            cmd.Parameters.AddWithValue("$st", reachable ? "reachable" : "unreachable");
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Columns are read by position and must follow the SELECT order in List and Get; grp arrives
    /// already coalesced to empty.
    /// </summary>
    private static StorageLocationRow Map(SqliteDataReader r) => new StorageLocationRow
    {
        Id = r.GetInt64(0), Name = r.GetString(1), ProviderId = r.GetString(2),
        Group = r.GetString(3), ConfigJson = r.IsDBNull(4) ? "{}" : r.GetString(4), Enabled = r.GetInt32(5) != 0
    };

    /// <summary>
    /// Read-only connection, used by List, Get and ReferencingJobs.
    /// </summary>
    private static SqliteConnection OpenRead() => VelocityDb.Open(readOnly: true);

    private static SqliteConnection OpenWrite()
    {
        SqliteConnection con = VelocityDb.Open(readOnly: false);
        using SqliteCommand cmd = con.CreateCommand();
        // Foreign key enforcement is per connection in SQLite, so it is set on each write
        // connection.
        cmd.CommandText = "PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return con;
    }
}
