using System.Text.RegularExpressions;

namespace Velocity.Services;

/// <summary>
/// Brings a workspace database up to date with the embedded scripts <c>Migrations/NNNN_name.sql</c>: each
/// version not yet in <c>schema_migrations</c> runs once, in version order, inside its own transaction,
/// and is recorded there. MAX(version) is the workspace's schema version.
/// </summary>
public static class MigrationRunner
{
    private static readonly Regex ResourceName = new(@"\.Migrations\.(\d{4})_([^.]+)\.sql$", RegexOptions.IgnoreCase);

    public static void Run(string dbPath)
    {
        using var conn = VelocityDb.Open(dbPath);
        using (var create = conn.CreateCommand())
        {
            create.CommandText =
                "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, name TEXT NOT NULL, " +
                "applied_at TEXT NOT NULL DEFAULT (datetime('now')));";
            create.ExecuteNonQuery();
        }

        foreach (var (version, name, resource) in Embedded())
        {
            // BEGIN IMMEDIATE: the window and the service may start together; the second one waits,
            // then finds the version recorded and skips it.
            using var tx = conn.BeginTransaction();
            using (var seen = conn.CreateCommand())
            {
                seen.Transaction = tx;
                seen.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=$v;";
                seen.Parameters.AddWithValue("$v", version);
                if (Convert.ToInt64(seen.ExecuteScalar()) > 0) { tx.Rollback(); continue; }
            }
            using (var script = conn.CreateCommand())
            {
                script.Transaction = tx;
                script.CommandText = ReadResource(resource);
                script.ExecuteNonQuery();
            }
            using (var record = conn.CreateCommand())
            {
                record.Transaction = tx;
                record.CommandText = "INSERT INTO schema_migrations (version, name) VALUES ($v, $n);";
                record.Parameters.AddWithValue("$v", version);
                record.Parameters.AddWithValue("$n", name);
                record.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    private static IEnumerable<(int version, string name, string resource)> Embedded()
    {
        var list = new List<(int, string, string)>();
        foreach (var res in typeof(MigrationRunner).Assembly.GetManifestResourceNames())
        {
            var m = ResourceName.Match(res);
            if (m.Success) list.Add((int.Parse(m.Groups[1].Value), m.Groups[2].Value, res));
        }
        list.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return list;
    }

    private static string ReadResource(string name)
    {
        using var s = typeof(MigrationRunner).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Could not open embedded migration '" + name + "'.");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}
