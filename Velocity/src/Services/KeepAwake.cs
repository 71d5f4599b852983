using System.Runtime.InteropServices;

namespace Velocity.Services;

// Thread-level execution state: only the calling thread's request is affected.
public static class KeepAwake
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    // Call at backup start. Returns false on hosts where this fails - the
    // caller still runs, but the machine may sleep. Paired with End().
    public static bool Begin()
    {
        // ES_CONTINUOUS keeps the request in place until it is changed. A return of 0 means the
        // call failed.
        try { return SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) != 0; }
        catch { return false; }
    }

    public static void End()
    {
        // Passing ES_CONTINUOUS alone drops the system-required request. It affects only the
        // calling thread, so it must run on the same thread as Begin.
        try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
    }
}
