using System.ComponentModel;
using System.Diagnostics;

namespace Velocity.Services;

/// <summary>Opens web pages (and the Windows default-apps page) through the shell.</summary>
public static class BrowserLauncher
{
    /// <summary>Opens the URL in the default browser; throws <see cref="BrowserUnavailableException"/>
    /// when the shell has nothing to open it with.</summary>
    public static void OpenUrl(string url)
    {
        // UseShellExecute must be true for a URL to open in the default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception ex) { throw new BrowserUnavailableException(url, ex); }
    }

    /// <summary>Opens Settings → Apps → Default apps; false when that page can't be opened.</summary>
    public static bool TryOpenDefaultAppsSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); return true; }
        catch { return false; }
    }
}

/// <summary>No web browser could be started for a URL.</summary>
public class BrowserUnavailableException : Exception
{
    public BrowserUnavailableException(string url, Exception inner)
        : base("No web browser could be started to open " + url + ".", inner) { }
}
