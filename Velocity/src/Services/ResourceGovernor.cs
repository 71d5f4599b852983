using System;
using System.Diagnostics;
using System.Threading;

namespace Velocity.Services
{
    /// <summary>
    /// Caps how many heavy tasks run at once and splits the CPU budget among them.
    /// </summary>
    public static class ResourceGovernor
    {
        public static int CpuBudget { get; set; } =
            Math.Max(1, Environment.ProcessorCount / 2);

        public static int MaxDictionaryMb { get; set; } = 32;

        /// <summary>
        /// The slot count comes from CpuBudget once, at type initialization. Later CpuBudget
        /// changes affect thread splits but not the number of slots.
        /// </summary>
        private static readonly SemaphoreSlim Heavy =
            new SemaphoreSlim(Math.Max(1, CpuBudget), Math.Max(1, CpuBudget));

        private static int _policyApplied;
        private static int _activeHeavy;

        public static int CurrentCompressionThreads()
        {
            // For example, a budget of 8 with 3 active heavy tasks gives 8 / 3 = 2 threads each.
            // The result is never below 1.
            int active = Math.Max(1, Volatile.Read(ref _activeHeavy));
            return Math.Max(1, CpuBudget / active);
        }

        public static void ApplyProcessPolicy()
        {
            // Runs only once per process, even if called again or concurrently.
            if (Interlocked.Exchange(ref _policyApplied, 1) == 1) return;
            try
            {
                // Interactive sessions keep normal priority. Only non-interactive runs drop to
                // BelowNormal.
                if (Environment.UserInteractive) return;
                using (Process p = Process.GetCurrentProcess())
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch { }
        }

        public static T RunHeavy<T>(Func<T> work, CancellationToken ct = default)
        {
            // The wait sits outside the try, so a cancelled wait throws without releasing a slot
            // it never took.
            Heavy.Wait(ct);
            Interlocked.Increment(ref _activeHeavy);
            try { return work(); }
            finally
            {
                Interlocked.Decrement(ref _activeHeavy);
                Heavy.Release();
            }
        }

        public static void RunHeavy(Action work, CancellationToken ct = default)
        {
            Heavy.Wait(ct);
            Interlocked.Increment(ref _activeHeavy);
            try { work(); }
            finally
            {
                Interlocked.Decrement(ref _activeHeavy);
                Heavy.Release();
            }
        }
    }
}
