using System;
using System.IO;
using System.Net.Http;

namespace Velocity.Services;

/// <summary>
/// Fetches a PNG or JPEG from url and caches it under Cache/mail for seven days. Every failure,
/// including a bad URL, ends in null and never in an exception.
/// </summary>
internal static class MailBrandAssets
{
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(7);
    private static readonly object Gate = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static (byte[] Bytes, string Mime)? Get(string url, string cacheName)
    {
        try
        {
            // One gate covers every cache name, so no two callers can race on the same .tmp file
            // or target path.
            lock (Gate)
            {
                var dir = Path.Combine(VelocityPaths.Root, "Cache", "mail");
                var path = Path.Combine(dir, cacheName);
                byte[]? bytes = null;
                var fresh = false;
                if (File.Exists(path))
                {
                    bytes = File.ReadAllBytes(path);
                    fresh = (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)) < RefreshAfter;
                    // A cached file that isn't a recognised image counts as missing and is fetched
                    // again.
                    if (Mime(bytes) == null) { bytes = null; fresh = false; }
                }
                if (!fresh)
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, url);
                        req.Headers.UserAgent.ParseAdd("Velocity-Mailer/1.0");
                        using var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead);
                        // A missing Content-Length counts as 0 and passes. The downloaded length
                        // is checked again below.
                        if (resp.IsSuccessStatusCode && (resp.Content.Headers.ContentLength ?? 0) <= 2 * 1024 * 1024)
                        {
                            using var s = resp.Content.ReadAsStream();
                            using var ms = new MemoryStream();
                            s.CopyTo(ms);
                            var data = ms.ToArray();
                            if (data.Length > 0 && data.Length <= 2 * 1024 * 1024 && Mime(data) is not null)
                            {
                                Directory.CreateDirectory(dir);
                                // Writing to a temp file and moving it over the target means a
                                // reader never sees a half-written image.
                                var tmp = path + ".tmp";
                                File.WriteAllBytes(tmp, data);
                                File.Move(tmp, path, true);
                                bytes = data;
                            }
                        }
                    }
                    catch { /* offline — keep the cached copy, if any */ }
                // If the refresh fails, a stale cached copy is still returned.
                if (bytes is null) return null;
                var m = Mime(bytes);
                return m is null ? null : (bytes, m);
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Recognises only PNG and JPEG by their leading signature bytes. Input under 8 bytes is
    /// rejected.
    /// </summary>
    private static string? Mime(byte[] b)
    {
        if (b is null || b.Length < 8) return null;
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        return null;
    }
}
