using System.Collections.Concurrent;

namespace Velocity.Services;

/// <summary>
/// Fixed-size pool of worker slots (at least one).
///
/// Callers reserve a slot (<see cref="TryReserve"/>) before claiming work, so a queued job is
/// only taken when a worker is actually free; the job then runs in that slot and the slot is
/// returned when it finishes.
/// </summary>
public sealed class WorkerPool
{
    private readonly ScheduledRunner _runner;
    private readonly string _dbPath;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly HashSet<int> _free;
    /// <summary>slot → (spool id, job id, start time) for the job running in that slot.</summary>
    private readonly Dictionary<int, Slot> _active = new();

    public int Size { get; }

    public WorkerPool(int size, string dbPath, ScheduledRunner runner, Action<string>? log = null)
    {
        // A size below 1 is raised to 1, so the slots are 0..Size-1 and there is always at least
        // one.
        Size = Math.Max(1, size);
        _dbPath = dbPath;
        _runner = runner;
        _log = log ?? (_ => { });
        _free = new HashSet<int>(Enumerable.Range(0, Size));
    }

    /// <summary>Slots no job is running in right now.</summary>
    public int FreeSlots { get { lock (_gate) return _free.Count; } }
    public int ActiveCount { get { lock (_gate) return _active.Count; } }

    /// <summary>Spool entries with a job running in a slot right now — these must not be claimed
    /// again.</summary>
    public IReadOnlyList<long> ActiveSpoolIds()
    {
        lock (_gate) return _active.Values.Select(s => s.SpoolId).ToList();
    }

    /// <summary>Slot → job id for every running job.</summary>
    public IReadOnlyList<(int Slot, long JobId)> Snapshot()
    {
        lock (_gate) return _active.Select(kv => (kv.Key, kv.Value.JobId)).ToList();
    }

    /// <summary>Claim a free slot; -1 if every worker is busy.</summary>
    public int TryReserve()
    {
        lock (_gate)
        {
            if (_free.Count == 0) return -1;
            // HashSet order is unspecified, so which free slot is handed out is arbitrary.
            int slot = _free.First();
            _free.Remove(slot);
            return slot;
        }
    }

    /// <summary>Return a reserved slot that was never dispatched (e.g. claimed row was cancelled).</summary>
    public void Release(int worker)
    {
        // Negative values are ignored, so TryReserve's -1 can be passed straight back.
        lock (_gate) { if (worker >= 0) _free.Add(worker); }
    }

    /// <summary>
    /// Run one already-claimed job in a slot previously obtained from <see cref="TryReserve"/>,
    /// then free the slot and finish the spool entry.
    /// </summary>
    public void Dispatch(int worker, long spoolId, long jobId)
    {
        // The worker must come from TryReserve and must not be in _free. The slot is registered
        // before the task starts, so ActiveSpoolIds immediately keeps this spool entry from being
        // claimed again.
        lock (_gate) { _active[worker] = new Slot(spoolId, jobId); }
        _ = Task.Run(() =>
        {
            bool success = false;
            try
            {
                success = _runner.RunJob(jobId).Success;   // no token/offset: background runs are uncancellable + fresh
            }
            catch (Exception ex)
            {
                _log($"worker {worker} job {jobId} EXCEPTION {ex.Message}");
                success = false;
            }
            finally
            {
                // The spool entry is completed before the slot is freed. A failure to complete it
                // is swallowed, and the slot is still freed.
                try { RunSpool.Complete(_dbPath, spoolId, success); } catch { }
                lock (_gate) { _active.Remove(worker); _free.Add(worker); }
            }
        });
    }

    private readonly struct Slot
    {
        /// <summary>
        /// Started records the dispatch time in UTC.
        /// </summary>
        public Slot(long spoolId, long jobId) { SpoolId = spoolId; JobId = jobId; Started = DateTime.UtcNow; }
        public long SpoolId { get; }
        public long JobId { get; }
        public DateTime Started { get; }
    }
}
