using System.Security.Cryptography;
using System.Text;

namespace Velocity.Services;

/// <summary>
/// Downloads an announcement's image into <see cref="AnnouncementStore.ImageDir"/>. A body that is not
/// an image (PNG, JPEG, GIF or BMP), is larger than <see cref="MaxBytes"/> or whose SHA-256 differs
/// from the published content hash is refused, and an announcement gets <see cref="MaxAttempts"/>
/// tries until <see cref="ResetAttempts"/>. The attempt count and the last failure are kept in the
/// workspace settings, so the command-line switches see what the window's fetch did.
/// </summary>
public static class AnnouncementImageFetcher
{
    public const int MaxBytes = 2 * 1024 * 1024;
    public const int MaxAttempts = 3;

    private const string KeyAttempts = "announcements.image_attempts";     // "<count>|<id>#<hash>"
    private const string KeyLastFailure = "announcements.image_last_failure";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static int _busy;

    /// <summary>Why the last image download was refused; null after a success or when none failed.</summary>
    public static string? LastFailure
    {
        get
        {
            var v = SettingsStore.Get(VelocityPaths.WorkspaceDb, KeyLastFailure);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
    }

    /// <summary>Gives the current announcement a fresh set of attempts.</summary>
    public static void ResetAttempts() => Save(VelocityPaths.WorkspaceDb, KeyAttempts, "");

    /// <summary>
    /// Downloads the image of <paramref name="a"/> to its cache file and records the path. False when
    /// there is nothing to fetch, a fetch is already running, the attempts are used up or the download
    /// was refused (the reason is then in <see cref="LastFailure"/>).
    /// </summary>
    public static async Task<bool> FetchAsync(string dbPath, AnnouncementRecord a, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(a.ImageUrl)) return false;
        if (a.HasImage) return true;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return false;
        try
        {
            var key = a.AnnouncementId + "#" + (a.ContentHash ?? "");
            var used = Attempts(dbPath, out var stored);
            if (stored != key) used = 0;      // another announcement or image: fresh attempts
            // LastFailure keeps the reason of the last try.
            if (used >= MaxAttempts) return false;
            Save(dbPath, KeyAttempts, (used + 1) + "|" + key);

            var (bytes, failure) = await DownloadAsync(a.ImageUrl, a.ContentHash, _ => { }, ct);
            if (bytes is null)
            {
                Save(dbPath, KeyLastFailure,
                    $"{DateTime.UtcNow:u} {a.AnnouncementId}: {failure} (attempt {used + 1} of {MaxAttempts}" +
                    (used + 1 >= MaxAttempts ? "; attempts used up until --fetch-announcements or --undismiss-announcements)" : ")"));
                return false;
            }

            var path = AnnouncementStore.CachedImagePath(a.AnnouncementId);
            Directory.CreateDirectory(AnnouncementStore.ImageDir);
            var part = path + ".part";
            await File.WriteAllBytesAsync(part, bytes, ct);
            File.Move(part, path, overwrite: true);
            using (var conn = VelocityDb.Open(dbPath))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE announcements SET local_path=$p WHERE announcement_id=$id;";
                cmd.Parameters.AddWithValue("$p", path);
                cmd.Parameters.AddWithValue("$id", a.AnnouncementId);
                cmd.ExecuteNonQuery();
            }
            a.LocalPath = path;
            Save(dbPath, KeyLastFailure, "");
            return true;
        }
        catch (Exception ex)
        {
            Save(dbPath, KeyLastFailure, $"{DateTime.UtcNow:u} {a.AnnouncementId}: could not store the image: {ex.Message}");
            return false;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Runs every gate of the download for <paramref name="imageUrl"/> without storing anything or
    /// using an attempt, and returns the transcript, one line per gate.
    /// </summary>
    public static async Task<string> DiagnoseAsync(string? imageUrl, string? contentHash)
    {
        var sb = new StringBuilder();
        void Say(string line) => sb.Append(line).Append('\n');

        var used = Attempts(VelocityPaths.WorkspaceDb, out var key);
        Say("Image URL     : " + (string.IsNullOrWhiteSpace(imageUrl) ? "(none)" : imageUrl));
        Say("Content hash  : " + (string.IsNullOrWhiteSpace(contentHash) ? "(none published)" : contentHash));
        Say($"Attempts      : {used} of {MaxAttempts} used" + (key is null ? "" : $" ({key})"));
        Say("Last failure  : " + (LastFailure ?? "(none)"));
        Say("");
        var (bytes, failure) = await DownloadAsync(imageUrl, contentHash, Say, CancellationToken.None);
        Say("");
        Say(bytes is null ? "RESULT: refused - " + failure : "RESULT: the image passes every gate.");
        return sb.ToString();
    }

    /// <summary>The download and its gates; <paramref name="say"/> gets one line per gate passed or failed.</summary>
    private static async Task<(byte[]? Bytes, string? Failure)> DownloadAsync(
        string? url, string? contentHash, Action<string> say, CancellationToken ct)
    {
        (byte[]?, string?) Fail(string gate, string why)
        {
            say($"{gate,-14}: FAIL  {why}");
            return (null, why);
        }

        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return Fail("URL", "not an absolute http(s) URL");
        say($"{"URL",-14}: OK    {uri}");

        try
        {
            using var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                return Fail("HTTP", $"the server answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
            var length = resp.Content.Headers.ContentLength;
            say($"{"HTTP",-14}: OK    {(int)resp.StatusCode}, {resp.Content.Headers.ContentType?.MediaType ?? "no content type"}, " +
                (length is { } l ? l + " bytes announced" : "no length announced"));

            if (length > MaxBytes)
                return Fail("Size", $"too large: {length} bytes, the limit is {MaxBytes}");
            var body = new MemoryStream();
            await using (var s = await resp.Content.ReadAsStreamAsync(ct))
            {
                var buf = new byte[81920];
                int read;
                while ((read = await s.ReadAsync(buf, ct)) > 0)
                {
                    body.Write(buf, 0, read);
                    if (body.Length > MaxBytes)
                        return Fail("Size", $"too large: more than {MaxBytes} bytes");
                }
            }
            var bytes = body.ToArray();
            say($"{"Size",-14}: OK    {bytes.Length} bytes (limit {MaxBytes})");

            var kind = ImageKind(bytes);
            if (kind is null)
                return Fail("Image", "not an image (no PNG, JPEG, GIF or BMP signature)");
            say($"{"Image",-14}: OK    {kind}");

            if (string.IsNullOrWhiteSpace(contentHash))
            {
                say($"{"Hash",-14}: none published, not checked");
            }
            else
            {
                var actual = Convert.ToHexString(SHA256.HashData(bytes));
                if (!string.Equals(actual, contentHash.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail("Hash", $"wrong hash: SHA-256 is {actual.ToLowerInvariant()}, expected {contentHash.Trim()}");
                say($"{"Hash",-14}: OK    SHA-256 matches");
            }
            return (bytes, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            return Fail("Download", ex.Message);
        }
    }

    private static string? ImageKind(byte[] b)
    {
        bool Starts(params byte[] sig) => b.Length >= sig.Length && b.AsSpan(0, sig.Length).SequenceEqual(sig);
        if (Starts(0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "PNG";
        if (Starts(0xFF, 0xD8, 0xFF)) return "JPEG";
        if (Starts((byte)'G', (byte)'I', (byte)'F', (byte)'8')) return "GIF";
        if (Starts((byte)'B', (byte)'M')) return "BMP";
        return null;
    }

    /// <summary>The attempts recorded and the announcement they were for (null when none).</summary>
    private static int Attempts(string dbPath, out string? key)
    {
        var v = SettingsStore.Get(dbPath, KeyAttempts) ?? "";
        var bar = v.IndexOf('|');
        key = bar > 0 ? v[(bar + 1)..] : null;
        return bar > 0 && int.TryParse(v[..bar], out var n) ? n : 0;
    }

    private static void Save(string dbPath, string key, string value)
    {
        try { SettingsStore.Set(dbPath, key, value); } catch { /* a missing workspace keeps no state */ }
    }
}
