/*
 * Samples load once a second on a timer. Each pass reads this process's CPU time and the machine's
 * cumulative idle and total CPU counters, and turns the change since the previous pass into
 * percentages. Memory use is read directly, without a delta. Readings come from Win32 calls on
 * Windows and from /proc files elsewhere. A reading that throws or is unavailable keeps its
 * property at its last value, which starts at 0. All sampling runs under one lock, so the first
 * sample taken by EnsureStarted and the timer's passes never work on the shared baselines at the
 * same time.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Velocity.Services;

/// <summary>
/// Background sampler of machine and process load for the perf telemetry (run_perf): system CPU and
/// RAM use in percent, this process's CPU share in percent and its working set. Sampled once a second
/// after the first <see cref="EnsureStarted"/>; values stay 0 where the platform gives no reading.
/// </summary>
public static class PerfSampler
{
    /// <summary>
    /// Guards the timer field and the baselines below; the timer callback takes it too.
    /// </summary>
    private static readonly object Gate = new();
    private static Timer? _timer;
    /// <summary>
    /// Process CPU time and Stopwatch timestamp of the previous pass; a wall timestamp of 0 means
    /// no pass has run yet, so the first pass only records them.
    /// </summary>
    private static TimeSpan _lastProc;
    private static long _lastWallTicks;
    /// <summary>
    /// Counters of the previous readable system pass; null until one succeeds, so system CPU stays
    /// 0 until a second readable pass.
    /// </summary>
    private static (ulong idle, ulong total)? _lastSys;

    public static double SystemCpuPercent { get; private set; }
    public static double SystemRamPercent { get; private set; }
    public static double ProcessCpuPercent { get; private set; }

    public static double ProcessRamMb()
    {
        using var p = Process.GetCurrentProcess();
        // Working set in bytes divided by 1024*1024: 157286400 bytes gives 150.
        return p.WorkingSet64 / 1048576.0;
    }

    public static void EnsureStarted()
    {
        lock (Gate)
        {
            // Later calls return at once, so only one timer ever exists.
            if (_timer != null) return;
            // The inline sample seeds the baselines, so the first tick a second later already
            // yields percentages.
            Sample();
            // Kept in a static field, which keeps the timer referenced so it goes on firing.
            _timer = new Timer(_ => { lock (Gate) Sample(); }, null, 1000, 1000);
        }
    }

    private static void Sample()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            var proc = p.TotalProcessorTime;
            long wall = Stopwatch.GetTimestamp();
            if (_lastWallTicks != 0)
            {
                double wallMs = (wall - _lastWallTicks) * 1000.0 / Stopwatch.Frequency;
                // Share of all cores: 500 ms of process CPU over 1000 ms of wall time on 2 cores
                // gives 500 / (1000 * 2) * 100 = 25.
                if (wallMs > 0)
                    ProcessCpuPercent = Clamp((proc - _lastProc).TotalMilliseconds / (wallMs * Environment.ProcessorCount) * 100.0);
            }
            // The baselines move on even when no percentage was computed.
            _lastProc = proc; _lastWallTicks = wall;
        }
        catch { }

        try
        {
            var sys = ReadSystemCpu();
            // Needs a previous reading and a grown total: an idle delta of 300 out of a total
            // delta of 400 gives 100 * (1 - 0.75) = 25.
            if (sys is { } now && _lastSys is { } prev && now.total > prev.total)
                SystemCpuPercent = Clamp(100.0 * (1.0 - (double)(now.idle - prev.idle) / (now.total - prev.total)));
            // A failed read keeps the old baseline, so the next delta spans both intervals.
            if (sys != null) _lastSys = sys;
        }
        catch { }

        try { SystemRamPercent = Clamp(ReadSystemRamPercent()); } catch { }
    }

    /// <summary>
    /// NaN or infinity becomes 0; anything else is held to the range 0 to 100.
    /// </summary>
    private static double Clamp(double v) => double.IsFinite(v) ? Math.Clamp(v, 0, 100) : 0;

    /// <summary>Cumulative idle and total CPU time of the machine, in platform units.</summary>
    private static (ulong idle, ulong total)? ReadSystemCpu()
    {
        if (OperatingSystem.IsWindows())
        {
            // kernel time includes idle time
            if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
            return (idle, kernel + user);
        }
        if (File.Exists("/proc/stat"))
        {
            var first = File.ReadLines("/proc/stat").First();   // cpu user nice system idle iowait irq softirq steal ...
            // Drops the "cpu" label and parses the remaining counters.
            var f = first.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
            ulong total = 0;
            foreach (var x in f.Take(8)) total += x;
            // The total sums the first eight counters, and idle also counts iowait when that field
            // is present.
            return (f[3] + (f.Length > 4 ? f[4] : 0), total);
        }
        return null;
    }

    private static double ReadSystemRamPercent()
    {
        if (OperatingSystem.IsWindows())
        {
            // GlobalMemoryStatusEx needs Length set to the structure's size before the call.
            var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref m) ? m.MemoryLoad : 0;
        }
        if (File.Exists("/proc/meminfo"))
        {
            ulong total = 0, available = 0;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                if (parts[0] == "MemTotal:") total = ulong.Parse(parts[1]);
                else if (parts[0] == "MemAvailable:") available = ulong.Parse(parts[1]);
            }
            // MemTotal 16000000 and MemAvailable 4000000 (kB) give 75; a missing MemTotal gives 0
            // rather than a division by zero.
            return total == 0 ? 0 : 100.0 * (total - available) / total;
        }
        return 0;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
