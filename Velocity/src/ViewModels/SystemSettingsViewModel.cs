using Velocity.Mvvm;
using Velocity.Services;

namespace Velocity.ViewModels;

/// <summary>
/// Per-client "System" dock: the workstation's backup engine knobs.
/// Persisted in the client's local DB via <see cref="SettingsStore"/>.
/// </summary>
public class SystemSettingsViewModel : ObservableObject
{
    // Settings keys.
    public const string KeyTempPath = "temp.staging_path";
    /// <summary>
    /// These strings name stored values. Renaming one orphans what is already saved under it.
    /// </summary>
    public const string KeyThrottle = "network.throttle_mbps";
    public const string KeyStartWin = "service.start_with_windows";
    public const string KeyMinTray = "ui.minimize_to_tray";

    // Performance
    private string _maxWorkers = "3";
    public string MaxWorkers { get => _maxWorkers; set => SetProperty(ref _maxWorkers, value); }

    // Storage
    private string _tempPath = VelocityPaths.Staging;
    public string TempPath { get => _tempPath; set => SetProperty(ref _tempPath, value); }

    private string _throttleMbps = "0";
    public string ThrottleMbps { get => _throttleMbps; set => SetProperty(ref _throttleMbps, value); }

    // Application
    private bool _startWithWindows = true;
    public bool StartWithWindows { get => _startWithWindows; set => SetProperty(ref _startWithWindows, value); }

    private bool _minimizeToTray = true;
    public bool MinimizeToTray { get => _minimizeToTray; set => SetProperty(ref _minimizeToTray, value); }

    public void Load(string db)
    {
        // A stored temp path wins; otherwise the built-in default.
        string tempDefault = VelocityPaths.Staging;
        string? stored = SettingsStore.Get(db, KeyTempPath, tempDefault);
        // Empty or whitespace means the built-in default, because Save writes the default as
        // empty. A changed default path is therefore followed.
        TempPath = string.IsNullOrWhiteSpace(stored) ? tempDefault : stored!;
        // Normalized on load as well, so bad stored text shows as "0".
        ThrottleMbps = NormalizeMbps(SettingsStore.Get(db, KeyThrottle, "0"));
        StartWithWindows = SettingsStore.GetBool(db, KeyStartWin, true);
        MinimizeToTray = SettingsStore.GetBool(db, KeyMinTray, true);
    }

    public void Save(string db)
    {
        // The built-in default is stored as empty, meaning "use the default".
        string path = (TempPath ?? "").Trim();
        // Case and trailing slashes are ignored, so a typed default with a final backslash is
        // still stored as empty.
        if (string.Equals(path.TrimEnd('\\', '/'), VelocityPaths.Staging.TrimEnd('\\', '/'),
                          System.StringComparison.OrdinalIgnoreCase))
            path = "";
        SettingsStore.Set(db, KeyTempPath, path);

        SettingsStore.Set(db, KeyThrottle, NormalizeMbps(ThrottleMbps));
        SettingsStore.SetBool(db, KeyStartWin, StartWithWindows);
        SettingsStore.SetBool(db, KeyMinTray, MinimizeToTray);
    }

    private static string NormalizeMbps(string? raw)
    {
        // Whitespace is trimmed, and non-numbers or negatives become 0. " 25 " gives "25", while
        // "-5" and "abc" give "0".
        if (!int.TryParse((raw ?? "").Trim(), out int v) || v < 0) v = 0;
        return v.ToString();
    }
}
