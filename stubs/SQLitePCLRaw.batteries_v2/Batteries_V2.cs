// Stand-in for SQLitePCLRaw.batteries_v2 of a SQLCipher bundle (none is served). Microsoft.Data.Sqlite calls
// SQLitePCL.Batteries_V2.Init() by reflection before its first open; this Init hands SQLitePCLRaw the system's
// SQLCipher library (Debian libsqlcipher0: libsqlcipher.so.0; sqlcipher.dll on Windows) through
// SQLitePCLRaw.provider.dynamic_cdecl, so connection passwords and sqlcipher_export work.

namespace SQLitePCL;

public static class Batteries_V2
{
    private static readonly object Gate = new();
    private static bool _done;

    public static void Init()
    {
        lock (Gate)
        {
            if (_done) return;
            SQLite3Provider_dynamic_cdecl.Setup("sqlcipher", new Exports(LoadCipherLibrary()));
            raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
            _done = true;
        }
    }

    private static IntPtr LoadCipherLibrary()
    {
        string[] names = OperatingSystem.IsWindows()
            ? new[] { "sqlcipher.dll", "sqlcipher" }
            : new[] { "libsqlcipher.so.0", "libsqlcipher.so" };
        foreach (var name in names)
        {
            if (System.Runtime.InteropServices.NativeLibrary.TryLoad(name, typeof(Batteries_V2).Assembly, null, out var handle))
                return handle;
        }
        throw new DllNotFoundException("SQLCipher library not found (" + string.Join(", ", names) + ").");
    }

    /// <summary>Hands the provider the library's function addresses (null when the library lacks one).</summary>
    private sealed class Exports : IGetFunctionPointer
    {
        private readonly IntPtr _lib;
        public Exports(IntPtr lib) { _lib = lib; }

        public IntPtr GetFunctionPointer(string name) =>
            System.Runtime.InteropServices.NativeLibrary.TryGetExport(_lib, name, out var p) ? p : IntPtr.Zero;
    }
}
