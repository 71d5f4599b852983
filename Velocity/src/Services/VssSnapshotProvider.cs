using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alphaleonis.Win32.Vss;

namespace Velocity.Services;

/// Sits between a backup job and its file source: it creates a shadow copy of the volumes
/// the job reads from, and hands back a session that rewrites source paths onto the
/// shadow. Reading the shadow copy sees a frozen view of the whole volume, so files that
/// other programs hold open can still be read.
///
/// Falls back gracefully (live read, logged) when no local volume is involved (e.g. remote
/// UNC sources) or when VSS fails for any reason.
public sealed class VssSnapshotProvider : ISnapshotProvider
{
    private readonly IRunLog _log;
    private readonly long _jobId;
    private readonly int _createTimeoutSeconds;

    /// True once at least one volume was shadowed for the job that used this provider.
    public bool Shadowed { get; private set; }

    /// True when VSS was needed but could not be created — the backup ran as a degraded live read.
    public bool Degraded { get; private set; }

    /// True if the session disposed after the shadow device disappeared (e.g. VSS service restarted mid-run).
    public bool SnapshotLost { get; private set; }

    /// Short reason text when <see cref="Degraded"/> is true (provider exception message, or timeout text).
    public string? Problem { get; private set; }

    public VssSnapshotProvider(IRunLog? log = null, long jobId = 0, int createTimeoutSeconds = 120)
    {
        _log = log ?? NullRunLog.Instance;
        _jobId = jobId;
        _createTimeoutSeconds = createTimeoutSeconds;
    }

    /// Resolve the distinct volume roots the paths live on, snapshot them, and return a
    /// session whose MapPath() rewrites source paths onto the shadow device.
    public ISnapshotSession Begin(IEnumerable<string> sourcePaths, CancellationToken ct = default)
    {
        var volumes = new List<string>();   // DOS volume roots, e.g. "X:\"
        foreach (var p in sourcePaths)
        {
            var root = TryGetVolumeRoot(p);
            if (root is not null && !volumes.Contains(root, StringComparer.OrdinalIgnoreCase))
                volumes.Add(root);
        }

        if (volumes.Count == 0)
        {
            _log.Info("vss", "No volumes resolved from source; reading live", 0, _jobId);
            return new PassThroughSession();
        }

        IVssBackupComponents? vss = null;
        var setId = Guid.Empty;
        var gate = new object();
        var running = false;
        var abandoned = false;
        var snapByVolume = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var factory = VssFactoryProvider.Default.GetVssFactory();
            vss = factory.CreateVssBackupComponents();

            // VSS COM calls can block for a long time behind a hung/unresponsive volume
            // shadow-copy provider; run the whole transaction off-thread and bound it with
            // a timeout so a wedged provider can't block a job forever.
            RunWithTimeout(() =>
            {
                lock (gate)
                {
                    if (abandoned) return;
                    running = true;
                }
                try
                {
                    vss.InitializeForBackup(null);

                    vss.GatherWriterMetadata();
                    vss.SetContext(VssSnapshotContext.Backup);
                    vss.SetBackupState(false, false, VssBackupType.Full, false);

                    setId = vss.StartSnapshotSet();
                    foreach (var v in volumes)
                        snapByVolume[v] = vss.AddToSnapshotSet(v, Guid.Empty);

                    vss.PrepareForBackup();
                    vss.DoSnapshotSet();
                }
                finally
                {
                    lock (gate)
                    {
                        running = false;
                        // The caller gave up waiting; release what this transaction created.
                        if (abandoned)
                        {
                            try { if (setId != Guid.Empty) vss.DeleteSnapshotSet(setId, true); } catch { }
                            try { vss.Dispose(); } catch { }
                        }
                    }
                }
            }, _createTimeoutSeconds, ct);

            // Resolve each volume root to its shadow device path,
            // e.g. "X:\" -> "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN".
            var deviceByVolume = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in snapByVolume)
            {
                var props = vss.GetSnapshotProperties(kv.Value);
                var device = props.SnapshotDeviceObject;
                deviceByVolume[kv.Key] = device;
                _log.Info("vss", $"Shadow copy created for {kv.Key} -> {device}", 0, _jobId);
            }
            Shadowed = true;

            return new VssSession(vss, setId, deviceByVolume, _log, _jobId,
                () =>
                {
                    SnapshotLost = true;
                    Problem = "the shadow copy disappeared during the backup (Volume Shadow Copy stopped or restarted)";
                });
        }
        catch (Exception ex)
        {
            // ANY VSS failure (disabled on the volume, unsupported filesystem, provider error):
            // fall back to a live read so the job still runs.
            _log.Warn("vss", $"VSS unavailable ({ex.GetType().Name}: {ex.Message}); backing up live instead",
                      0, _jobId);
            Degraded = true;
            Problem = ex.Message;
            bool stillRunning;
            lock (gate)
            {
                abandoned = true;
                stillRunning = running;
            }
            // A transaction still running off-thread releases the components itself when it ends.
            if (!stillRunning)
                try { vss?.Dispose(); } catch { }
            return new PassThroughSession();
        }
    }

    /// DOS root for a local path: "C:\..." -> "C:\". Returns null for UNC/remote
    /// sources, where no local shadow copy can hold the real data.
    private static string? TryGetVolumeRoot(string path)
    {
        try
        {
            var full = System.IO.Path.GetFullPath(path);
            var root = System.IO.Path.GetPathRoot(full) ?? "";
            if (string.IsNullOrEmpty(root)) return null;
            if (root.StartsWith(@"\\")) return null;   // UNC/remote: nothing local to shadow
            // GetPathRoot usually returns "X:\" already; normalize to guarantee the
            // trailing backslash VSS expects for a volume.
            if (!root.EndsWith(@"\")) root += @"\";
            return root;
        }
        catch
        {
            return null;
        }
    }

    /// Run a blocking VSS transaction off-thread with a hard timeout.
    private static void RunWithTimeout(Action action, int seconds, CancellationToken ct)
    {
        var t = Task.Run(action, ct);
        bool done;
        try { done = t.Wait(TimeSpan.FromSeconds(seconds), ct); }
        catch (AggregateException ae) { throw ae.GetBaseException(); }
        if (!done)
            throw new TimeoutException($"VSS snapshot creation exceeded {seconds}s");
    }

    private sealed class VssSession : ISnapshotSession
    {
        private readonly IVssBackupComponents _vss;
        private readonly Guid _setId;
        private readonly Dictionary<string, string> _deviceByVolume; // "C:\" -> "\\?\...VolumeShadowCopyN"
        private readonly IRunLog _log;
        private readonly long _jobId;
        private readonly Action? _onLost;
        private bool _disposed;

        public VssSession(IVssBackupComponents vss, Guid setId,
                          Dictionary<string, string> deviceByVolume,
                          IRunLog log, long jobId, Action? onLost = null)
        {
            _onLost = onLost;
            _vss = vss;
            _setId = setId;
            _deviceByVolume = deviceByVolume;
            _log = log;
            _jobId = jobId;
        }

        public bool IsShadowed => true;

        /// Rewrite "C:\Users\x\f.txt" -> "\\?\GLOBALROOT\Device\...ShadowCopyN\Users\x\f.txt".
        public string MapPath(string originalPath)
        {
            try
            {
                var full = System.IO.Path.GetFullPath(originalPath);
                var root = System.IO.Path.GetPathRoot(full) ?? "";
                if (string.IsNullOrEmpty(root)) return originalPath;
                if (!root.EndsWith(@"\")) root += @"\";

                if (!_deviceByVolume.TryGetValue(root, out var device))
                    return originalPath;

                // Portion after the volume root, e.g. "Users\x\f.txt". The device path has no
                // trailing backslash, so insert one before appending the rest.
                var rest = full.Substring(root.Length);   // no leading backslash
                return device + "\\" + rest;
            }
            catch
            {
                // Any mapping problem -> degrade to the live path rather than failing the job.
                return originalPath;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The shadow copy can vanish mid-run (e.g. the VSS service restarted); report it
            // when a shadow device is no longer reachable.
            try
            {
                foreach (var device in _deviceByVolume.Values)
                    if (!System.IO.Directory.Exists(device + @"\"))
                    {
                        _log.Warn("vss", $"Shadow copy {device} was no longer available at the end of the backup.", 0, _jobId);
                        _onLost?.Invoke();
                        break;
                    }
            }
            catch { }
            try
            {
                _vss.DeleteSnapshotSet(_setId, true);
            }
            catch (Exception ex)
            {
                // Best-effort teardown; never let cleanup mask the backup result.
                _log.Warn("vss", $"Snapshot teardown warning: {ex.Message}", 0, _jobId);
            }
            finally
            {
                try { _vss.Dispose(); } catch { }
                _log.Info("vss", "Shadow copy released", 0, _jobId);
            }
        }
    }

    /// No-op session: no snapshot, source paths are used as-is (live read).
    private sealed class PassThroughSession : ISnapshotSession
    {
        public bool IsShadowed => false;
        public string MapPath(string originalPath) => originalPath;
        public void Dispose() { }   // nothing to tear down
    }
}
