using System.Globalization;

namespace Velocity.Services;

/// <summary>State of the Velocity Windows service as the service control manager reports it.</summary>
public enum VelocityServiceState { NotInstalled, Stopped, Running, StartPending, StopPending, Other }

/// <summary>Records which executable and build the live service runs ("service.build" in the settings).</summary>
public static class ServiceMetadata
{
    public const string BuildKey = "service.build";

    /// <summary>Writes "version|exe path|UTC time"; never throws.</summary>
    public static void StampBestEffort()
    {
        try
        {
            string exe = Environment.ProcessPath ?? "";
            string version = typeof(ServiceMetadata).Assembly.GetName().Version?.ToString() ?? "";
            SettingsStore.Set(VelocityPaths.WorkspaceDb, BuildKey,
                version + "|" + exe + "|" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }
        catch { /* best effort */ }
    }
}
