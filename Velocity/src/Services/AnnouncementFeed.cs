using Velocity.Licensing;

namespace Velocity.Services;

/// <summary>
/// Refreshes the local announcements. They arrive on the licence responses (LicenseClient stores or
/// clears them), so a refresh is a licence heartbeat through <see cref="LicenseValidator.RevalidateAsync"/>,
/// followed by one image attempt for the announcement that is active afterwards. A routine call within
/// <see cref="MinInterval"/> of the last refresh does nothing.
/// </summary>
public static class AnnouncementFeed
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);

    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTime _lastRefreshUtc = DateTime.MinValue;

    public static void ResetThrottle() => _lastRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// True when the stored announcements changed; false when nothing changed, the refresh was
    /// throttled or another one is running, or the server could not be reached.
    /// </summary>
    public static async Task<bool> MaybeRefreshAsync(string dbPath, bool force = false)
    {
        if (!force && DateTime.UtcNow - _lastRefreshUtc < MinInterval) return false;
        if (!await Gate.WaitAsync(0)) return false;
        try
        {
            // Stamped before the call, so a failing refresh also waits the full interval.
            _lastRefreshUtc = DateTime.UtcNow;
            var before = Snapshot(dbPath);
            try { await LicenseValidator.RevalidateAsync(); } catch { /* the store keeps what it has */ }

            var active = AnnouncementStore.SelectActive(dbPath, AppSettings.ClientVersion);
            if (active is not null && !active.HasImage && !string.IsNullOrWhiteSpace(active.ImageUrl))
                await AnnouncementImageFetcher.FetchAsync(dbPath, active);

            return Snapshot(dbPath) != before;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static string Snapshot(string dbPath) =>
        string.Join("\n", AnnouncementStore.LoadAll(dbPath).Select(a => string.Join("\u001f",
            a.AnnouncementId, a.Headline, a.Body, a.ImageUrl, a.ContentHash, a.LinkUrl, a.Priority,
            a.StartsAtUtc, a.EndsAtUtc, a.MinVersion, a.DismissedAtUtc, a.LocalPath)));
}
