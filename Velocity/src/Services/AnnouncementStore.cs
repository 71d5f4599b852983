using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Velocity.Services;

/// <summary>One announcement as stored in the workspace's <c>announcements</c> table (migration 0017).</summary>
public sealed class AnnouncementRecord
{
    public string AnnouncementId { get; set; } = "";
    public string? Headline { get; set; }
    public string? Body { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>Hash of the image the server published; a change drops the cached image.</summary>
    public string? ContentHash { get; set; }
    public string? LinkUrl { get; set; }
    /// <summary>Higher shows first.</summary>
    public int Priority { get; set; }
    /// <summary>Null = shown from the start; the window is start-inclusive.</summary>
    public DateTime? StartsAtUtc { get; set; }
    /// <summary>Null = never expires; the window is end-exclusive.</summary>
    public DateTime? EndsAtUtc { get; set; }
    /// <summary>Lowest client version that shows it; null = any.</summary>
    public string? MinVersion { get; set; }
    public DateTime? DismissedAtUtc { get; set; }
    /// <summary>Where the image was downloaded to, when recorded.</summary>
    public string? LocalPath { get; set; }

    /// <summary>The image file on disk: the recorded path, else the cache file derived from the id; null when neither exists.</summary>
    public string? ResolvedImagePath
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(LocalPath) && File.Exists(LocalPath)) return LocalPath;
            var derived = AnnouncementStore.CachedImagePath(AnnouncementId);
            return File.Exists(derived) ? derived : null;
        }
    }

    public bool HasImage => ResolvedImagePath != null;
}

/// <summary>
/// The local store of announcements (rows arrive with the licence responses), their dismissal and the
/// image cache folder.
/// </summary>
public static class AnnouncementStore
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    public static string ImageDir => Path.Combine(VelocityPaths.Workspace, "announcements");

    /// <summary>The cache file of an announcement's image, derived from its id.</summary>
    public static string CachedImagePath(string announcementId)
    {
        var safe = string.Concat((announcementId ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
        return Path.Combine(ImageDir, safe + ".img");
    }

    /// <summary>Inserts or updates an announcement; a dismissal stays. False when it could not be stored.</summary>
    public static bool Upsert(string dbPath, AnnouncementRecord a)
    {
        if (string.IsNullOrWhiteSpace(a.AnnouncementId)) return false;
        try
        {
            using var conn = VelocityDb.Open(dbPath);
            string? oldHash = null; bool existed;
            using (var read = conn.CreateCommand())
            {
                read.CommandText = "SELECT content_hash FROM announcements WHERE announcement_id=$id;";
                read.Parameters.AddWithValue("$id", a.AnnouncementId);
                var v = read.ExecuteScalar();
                existed = v != null;
                oldHash = v as string;
            }
            bool imageChanged = existed && !string.Equals(oldHash ?? "", a.ContentHash ?? "", StringComparison.OrdinalIgnoreCase);

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "INSERT INTO announcements (announcement_id, headline, body, image_url, content_hash, link_url, priority, starts_at, ends_at, min_version, fetched_at) " +
                    "VALUES ($id, $h, $b, $img, $hash, $link, $p, $s, $e, $min, datetime('now')) " +
                    "ON CONFLICT(announcement_id) DO UPDATE SET headline=excluded.headline, body=excluded.body, image_url=excluded.image_url, " +
                    "content_hash=excluded.content_hash, link_url=excluded.link_url, priority=excluded.priority, starts_at=excluded.starts_at, " +
                    "ends_at=excluded.ends_at, min_version=excluded.min_version, fetched_at=excluded.fetched_at, " +
                    "local_path=CASE WHEN $changed THEN NULL ELSE local_path END;";
                cmd.Parameters.AddWithValue("$id", a.AnnouncementId);
                cmd.Parameters.AddWithValue("$h", (object?)a.Headline ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$b", (object?)a.Body ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$img", (object?)a.ImageUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$hash", (object?)a.ContentHash ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$link", (object?)a.LinkUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$p", a.Priority);
                cmd.Parameters.AddWithValue("$s", ToText(a.StartsAtUtc));
                cmd.Parameters.AddWithValue("$e", ToText(a.EndsAtUtc));
                cmd.Parameters.AddWithValue("$min", string.IsNullOrWhiteSpace(a.MinVersion) ? DBNull.Value : a.MinVersion.Trim());
                cmd.Parameters.AddWithValue("$changed", imageChanged ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
            if (imageChanged)
                try { File.Delete(CachedImagePath(a.AnnouncementId)); } catch { }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Every stored announcement, highest priority and newest first; empty when none can be read.</summary>
    public static List<AnnouncementRecord> LoadAll(string dbPath)
    {
        var list = new List<AnnouncementRecord>();
        try
        {
            if (!File.Exists(dbPath)) return list;
            using var conn = VelocityDb.Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT announcement_id, headline, body, image_url, content_hash, link_url, priority, starts_at, ends_at, " +
                "min_version, dismissed_at, local_path FROM announcements ORDER BY priority DESC, starts_at DESC, fetched_at DESC;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new AnnouncementRecord
                {
                    AnnouncementId = r.GetString(0),
                    Headline = Str(r, 1),
                    Body = Str(r, 2),
                    ImageUrl = Str(r, 3),
                    ContentHash = Str(r, 4),
                    LinkUrl = Str(r, 5),
                    Priority = r.IsDBNull(6) ? 0 : r.GetInt32(6),
                    StartsAtUtc = Time(r, 7),
                    EndsAtUtc = Time(r, 8),
                    MinVersion = Str(r, 9),
                    DismissedAtUtc = Time(r, 10),
                    LocalPath = Str(r, 11),
                });
            }
        }
        catch
        {
        }
        return list;
    }

    /// <summary>
    /// The announcement to show now: not dismissed, inside its window, and not above this client's
    /// version; the first by priority. Null when there is none.
    /// </summary>
    public static AnnouncementRecord? SelectActive(string dbPath, string clientVersion)
    {
        var now = DateTime.UtcNow;
        return LoadAll(dbPath).FirstOrDefault(a =>
            a.DismissedAtUtc is null
            && (a.StartsAtUtc is not { } s || s <= now)
            && (a.EndsAtUtc is not { } e || e > now)
            && !ClientTooOld(clientVersion, a.MinVersion));
    }

    public static void Dismiss(string dbPath, string announcementId)
    {
        using var conn = VelocityDb.Open(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE announcements SET dismissed_at = datetime('now') WHERE announcement_id=$id AND dismissed_at IS NULL;";
        cmd.Parameters.AddWithValue("$id", announcementId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>When announcements last arrived; null when none is stored.</summary>
    public static DateTime? LastFetchedUtc(string dbPath)
    {
        try
        {
            if (!File.Exists(dbPath)) return null;
            using var conn = VelocityDb.Open(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MAX(fetched_at) FROM announcements;";
            return Parse(cmd.ExecuteScalar() as string);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Deletes every file in the image cache; returns how many were removed.</summary>
    public static int PurgeImageCache()
    {
        int n = 0;
        if (!Directory.Exists(ImageDir)) return 0;
        foreach (var f in Directory.GetFiles(ImageDir))
        {
            try { File.Delete(f); n++; } catch { }
        }
        return n;
    }

    private static bool ClientTooOld(string clientVersion, string? minVersion)
    {
        if (string.IsNullOrWhiteSpace(minVersion)) return false;
        if (!Version.TryParse(minVersion.Trim(), out var min) || !Version.TryParse((clientVersion ?? "").Trim(), out var client))
            return false;
        return Full(client) < Full(min);
    }

    // "1.1" and "1.1.0" are the same version here.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static object ToText(DateTime? t) =>
        t is { } v ? (v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : v).ToString(TimeFormat, CultureInfo.InvariantCulture) : DBNull.Value;

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static DateTime? Time(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Parse(r.GetString(i));

    private static DateTime? Parse(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;
}
