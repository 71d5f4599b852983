using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>
/// Key/value settings in the workspace database's <c>settings</c> table. Reads never throw: a missing
/// database, table or key gives the fallback. Booleans are stored as "1" / "0".
/// </summary>
public static class SettingsStore
{
    public static string? Get(string dbPath, string key, string? fallback = null)
    {
        try
        {
            if (!File.Exists(dbPath)) return fallback;
            using var conn = VelocityDb.Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key=$k;";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() is string v ? v : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    public static bool GetBool(string dbPath, string key, bool fallback)
    {
        var v = Get(dbPath, key)?.Trim().ToLowerInvariant();
        return v switch
        {
            "1" or "true" or "yes" or "on" => true,
            "0" or "false" or "no" or "off" => false,
            _ => fallback
        };
    }

    /// <summary>Writes (or replaces) one setting. Errors reach the caller; a missing database is not created.</summary>
    public static void Set(string dbPath, string key, string value)
    {
        if (!File.Exists(dbPath))
            throw new InvalidOperationException($"Workspace database not found at {dbPath}.");
        using var conn = VelocityDb.Open(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO settings (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public static void SetBool(string dbPath, string key, bool value) => Set(dbPath, key, value ? "1" : "0");
}
