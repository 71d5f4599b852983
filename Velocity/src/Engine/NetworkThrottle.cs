using System.Diagnostics;
using System.IO;
using Velocity.Services;

namespace Velocity.Engine;

// Shared, app-wide upload throttle. Every write that goes through Copy draws from one token
// bucket, so the limit applies across concurrent jobs. The limit is read live from settings
// ("network.throttle_mbps", 0 = unlimited) and re-checked at most every ~2s, so a change applies
// to a job that is already mid-upload — no restart needed.
public static class NetworkThrottle
{
    private const int ChunkSize = 64 * 1024;
    // at most this long to sleep per send-slice, so cancel/pause stay responsive on tiny limits.
    private const double MaxSliceSeconds = 0.25;

    private static readonly object _gate = new();
    private static long _bytesPerSec;
    // allowance accumulates at BytesPerSec/second, capped at one second of burst.
    private static double _allowance;
    private static long _lastRefillTicks;
    private static long _lastLimitReadTicks;

    public static bool Enabled => CurrentLimitBytesPerSec() > 0;

    // --- streaming entry: 64 KB chunks, each paced against the current bucket. ---
    public static void Copy(Stream src, Stream dst, CancellationToken ct)
    {
        var buf = new byte[ChunkSize];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            // Cancellation is checked after a read and before pacing and writing, so a chunk that
            // was read is dropped when cancelled.
            ct.ThrowIfCancellationRequested();
            Acquire(n, ct);
            dst.Write(buf, 0, n);
        }
    }

    // re-read the setting at most every ~2s (cheap, and never on the hot path of every chunk).
    private static long CurrentLimitBytesPerSec()
    {
        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastLimitReadTicks);
        // A stamp of 0 forces the first read. Concurrent callers may both re-read at the same
        // moment, which only repeats the same lookup.
        if (last == 0 || now - last > Stopwatch.Frequency * 2)
        {
            long mbps = 0;
            try
            {
                var raw = SettingsStore.Get(VelocityPaths.WorkspaceDb, "network.throttle_mbps", "0") ?? "0";
                if (!long.TryParse(raw.Trim(), out mbps) || mbps < 0) mbps = 0;
            }
            catch { mbps = 0; }

            // Decimal megabits are used: 8 Mbps becomes 8,000,000 / 8 = 1,000,000 bytes per
            // second.
            var bytesPerSec = mbps <= 0 ? 0L : mbps * 1_000_000L / 8L; // Mbps → bytes/sec
            lock (_gate) _bytesPerSec = bytesPerSec;
            Interlocked.Exchange(ref _lastLimitReadTicks, now);
        }

        lock (_gate) return _bytesPerSec;
    }

    // Token-bucket pacing shared by every caller, so a job's concurrency cannot dodge the cap.
    // The sleep is chunked into MaxSliceSeconds slices so a cancel won't hang behind a long wait.
    private static void Acquire(int bytes, CancellationToken ct)
    {
        while (true)
        {
            var limit = CurrentLimitBytesPerSec();
            if (limit <= 0) return; // unlimited

            double sliceSeconds;
            lock (_gate)
            {
                var now = Stopwatch.GetTimestamp();
                // The clock starts on first use, so the bucket begins empty instead of crediting
                // the time since the process started.
                if (_lastRefillTicks == 0) _lastRefillTicks = now;
                var elapsed = (now - _lastRefillTicks) / (double)Stopwatch.Frequency;
                _lastRefillTicks = now;

                _allowance += elapsed * limit;
                // After an idle stretch, at most one second's worth of bytes goes through at once.
                if (_allowance > limit) _allowance = limit;

                if (_allowance >= bytes)
                {
                    _allowance -= bytes;
                    return;
                }
                // For example, a limit of 1,000,000 B/s with 0 credit and a 65,536-byte chunk
                // waits about 0.066 s.
                sliceSeconds = (bytes - _allowance) / limit; // wait for the credit deficit
            }

            // The loop re-checks after each nap, because other callers may take the refilled
            // credit or the limit may have changed.
            var nap = Math.Min(sliceSeconds, MaxSliceSeconds);
            // WaitOne returns true only when the token is cancelled.
            if (nap > 0 && ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(nap)))
                ct.ThrowIfCancellationRequested();
        }
    }
}
