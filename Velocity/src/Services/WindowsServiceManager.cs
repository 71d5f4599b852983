using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;

namespace Velocity.Services;

/// <summary>
/// Install / start / stop / remove the Velocity Windows Service. Changes through the SCM need
/// administrator rights. When the app is not elevated, each request re-launches this same
/// executable through UAC with a switch; that elevated process performs the change and exits.
/// Status queries run directly, because they need no privilege. Install and removal run the
/// bundled PowerShell scripts that sit beside the executable.
/// </summary>
public static class WindowsServiceManager
{
    /// <summary>
    /// Tried first as the exact service name, also matched during enumeration, and returned as the
    /// fallback when nothing is found.
    /// </summary>
    public const string ServiceName = "Velocity";
    public const string DisplayName = "Velocity";

    // Cache of the name we actually manage. A service whose service name or display name
    // matches is found by enumeration and used.
    private static string? _resolvedName;

    /// <summary>
    /// Lookup order: the cached name if it still exists, then ServiceName itself, then any service
    /// whose service or display name equals it, ignoring case. The first match wins. With no match,
    /// ServiceName is returned even though it doesn't exist, so callers' controllers throw and
    /// report the service as not installed.
    /// </summary>
    private static string ResolvedServiceName()
    {
        // The cache is checked again on every call, so a service that was removed or renamed isn't
        // kept.
        if (_resolvedName != null && ServiceExists(_resolvedName)) return _resolvedName;
        _resolvedName = null;

        if (ServiceExists(ServiceName)) { _resolvedName = ServiceName; return ServiceName; }

        // Enumeration failures are swallowed and the fallback name is used.
        try
        {
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                try
                {
                    // After a match, the loop only disposes the remaining controllers.
                    if (_resolvedName != null) continue;
                    if (string.Equals(sc.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(sc.DisplayName, ServiceName, StringComparison.OrdinalIgnoreCase))
                        _resolvedName = sc.ServiceName;
                }
                finally { sc.Dispose(); }
            }
        }
        catch { }
        return _resolvedName ?? ServiceName;
    }

    /// <summary>Service name actually managed (falls back to <see cref="ServiceName"/>).</summary>
    public static string ResolvedName() => ResolvedServiceName();

    private static bool ServiceExists(string name)
    {
        // The constructor doesn't contact the SCM. Reading Status does, and it throws when the
        // service doesn't exist.
        try { using var sc = new ServiceController(name); _ = sc.Status; return true; }
        catch { return false; }
    }

    public static VelocityServiceState GetState()
    {
        // Any failure here, including a missing service, is reported as NotInstalled.
        try
        {
            using var sc = new ServiceController(ResolvedServiceName());
            return sc.Status switch
            {
                ServiceControllerStatus.Running => VelocityServiceState.Running,
                ServiceControllerStatus.Stopped => VelocityServiceState.Stopped,
                ServiceControllerStatus.StartPending => VelocityServiceState.StartPending,
                ServiceControllerStatus.StopPending => VelocityServiceState.StopPending,
                _ => VelocityServiceState.Other,
            };
        }
        catch { return VelocityServiceState.NotInstalled; }
    }

    public static string StateText(VelocityServiceState s) => s switch
    {
        VelocityServiceState.NotInstalled => "Not installed",
        VelocityServiceState.Stopped => "Installed (stopped)",
        VelocityServiceState.Running => "Running",
        VelocityServiceState.StartPending => "Starting…",
        VelocityServiceState.StopPending => "Stopping…",
        _ => "Unknown",
    };

    public static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // SCM management requires administrator rights, so every change goes through Request.
    public static (bool ok, string message) Install() => Request("--install-service");
    public static (bool ok, string message) Uninstall() => Request("--uninstall-service");
    public static (bool ok, string message) Start() => Request("--start-service");
    public static (bool ok, string message) Stop() => Request("--stop-service");
    public static (bool ok, string message) Restart() => Request("--restart-service");

    /// <summary>Set the service startup type for "start with Windows".</summary>
    public static (bool ok, string message) SetStartWithWindows(bool startWithWindows) =>
        Request(startWithWindows ? "--set-start-auto" : "--set-start-manual");

    public static ServiceStartMode? GetStartMode()
    {
        try { using var sc = new ServiceController(ResolvedServiceName()); return sc.StartType; }
        catch { return null; }
    }

    /// <summary>
    /// Run an operation. When already administrator, do it inline and return the real result.
    /// Otherwise re-launch this same executable elevated (UAC prompt) with
    /// <paramref name="arg"/>, which carries out the operation through <see cref="Perform"/>
    /// and exits.
    /// </summary>
    private static (bool ok, string message) Request(string arg)
    {
        // When already administrator, the operation runs in this process with no second launch.
        if (IsElevated()) return Perform(arg);
        try
        {
            // The runas verb only takes effect with UseShellExecute = true, so output can't be
            // redirected and only the exit code comes back.
            var psi = new ProcessStartInfo
            {
                FileName = ExePath(),
                Arguments = arg,
                UseShellExecute = true,
                Verb = "runas",                 // triggers the UAC prompt
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi)!;
            // Blocks the caller until the elevated process exits.
            p.WaitForExit();
            return p.ExitCode == 0
                ? (true, "Done.")
                : (false, $"The elevated operation reported an error (exit code {p.ExitCode}).");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when the UAC prompt is declined; every
            // Win32Exception here is reported that way.
            return (false, "Administrator approval was declined.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// The elevated worker, running as administrator.
    /// </summary>
    public static (bool ok, string message) Perform(string arg)
    {
        try
        {
            switch (arg)
            {
                case "--install-service":
                    // Only install, start and restart stamp the live build; stop and removal
                    // don't.
                    return StampAfter(RunScript("install-service.ps1", "Service installed and started."));
                case "--uninstall-service":
                    return RunScript("uninstall-service.ps1", "Service removed.");
                case "--start-service":
                    return StampAfter(SetState(true));
                case "--stop-service":
                    return SetState(false);
                case "--restart-service":
                    return StampAfter(Restarted());          // stop + start
                case "--set-start-auto": return ConfigStartType("auto");
                case "--set-start-manual": return ConfigStartType("demand");
                default: return (false, "Unknown operation.");
            }
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // After a successful install/start the service is running its current code, so this is
    // the moment to record which build is live.
    private static (bool ok, string message) StampAfter((bool ok, string message) result)
    {
        // Stamping is best effort, so its failure never turns a successful result into a failure.
        if (result.ok) { try { ServiceMetadata.StampBestEffort(); } catch { } }
        return result;
    }

    private static (bool ok, string message) Restarted()
    {
        // SetState either succeeds or throws. A failed stop therefore skips the start, and Perform
        // returns the exception message.
        SetState(false);
        return SetState(true);
    }

    private static (bool ok, string message) SetState(bool start)
    {
        using var sc = new ServiceController(ResolvedServiceName());
        var target = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        // A service already in the target state is a successful no-op.
        if (sc.Status != target)
        {
            if (start) sc.Start(); else sc.Stop();
            // Throws System.ServiceProcess.TimeoutException after 25 seconds, which Perform turns
            // into a failure message.
            sc.WaitForStatus(target, TimeSpan.FromSeconds(25));
        }
        return (true, start ? "Service running." : "Service stopped.");
    }

    private static (bool ok, string message) ConfigStartType(string mode)
    {
        // Checked first so that a missing service gets a readable message instead of sc.exe
        // output.
        if (GetState() == VelocityServiceState.NotInstalled)
            return (false, "The service isn't installed yet, so its startup type can't be changed.");

        // sc.exe requires the space after "start=". "auto" starts with Windows and "demand" is
        // manual start.
        var psi = new ProcessStartInfo("sc.exe", "config \"" + ResolvedServiceName() + "\" start= " + mode)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // Both streams are read before WaitForExit. The combined text becomes the failure message,
        // and the exit code is used only when there was no output.
        string output = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
        p.WaitForExit();
        return p.ExitCode == 0
            ? (true, mode == "auto" ? "Service set to start with Windows." : "Service set to manual start.")
            : (false, output.Length > 0 ? output : $"sc config reported exit code {p.ExitCode}.");
    }

    /// <summary>Run a bundled PowerShell script that sits beside the executable.</summary>
    private static (bool ok, string message) RunScript(string scriptName, string okMessage)
    {
        // The script is looked up in the executable's directory, or in the current directory when
        // the path has none.
        string script = Path.Combine(Path.GetDirectoryName(ExePath()) ?? ".", scriptName);
        if (!File.Exists(script)) return (false, $"{scriptName} was not found next to Velocity.exe. Rebuild so the project copies it to the output folder.");
        // Bypass keeps the machine's execution policy from blocking the bundled script, and
        // -NoProfile keeps user profiles from affecting it.
        var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var errTask = p.StandardError.ReadToEndAsync();
        string output = (p.StandardOutput.ReadToEnd() + errTask.Result).Trim();
        p.WaitForExit();
        return p.ExitCode == 0 ? (true, okMessage) : (false, output.Length > 0 ? output : "The script reported an error.");
    }

    /// <summary>
    /// The running executable: it is re-launched for elevation and used to locate the scripts.
    /// </summary>
    private static string ExePath() => Process.GetCurrentProcess().MainModule!.FileName!;
}
