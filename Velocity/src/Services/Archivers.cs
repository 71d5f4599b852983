using System;
using SharpSevenZip;

namespace Velocity.Services;

public static class Archivers
{
    // Latching: once an archiver is set, Active keeps returning it.
    private static IArchiver? _active;
    /// <summary>
    /// Use can replace the instance at any time, even after a default has been built here.
    /// </summary>
    public static IArchiver Active
    {
        get
        {
            if (_active != null) return _active;
            _ = (SettingsStore.Get(VelocityPaths.WorkspaceDb, "archiver.id", null) ?? "7z").ToLowerInvariant();
            _active = new SevenZipArchiver();
            return _active;
        }
    }

    // Used by the service host to install its shared instance.
    public static void Use(IArchiver archiver) => _active = archiver;
}
