using System.Windows;
using System.Windows.Media;

namespace Velocity.Services;

// Decides whether the UI should drop its shadow and glow effects: detected
// automatically (software rendering or a remote session), or forced by the
// operator through SetMode.
public static class GraphicsCapability
{
    /// <summary>
    /// Guards _autoCache, _forced and _forcedValue, which are only ever changed together under this
    /// lock.
    /// </summary>
    private static readonly object _lock = new();
    private static bool? _autoCache;
    private static bool _forced;
    private static bool _forcedValue;

    // True = make the UI as solid and cheap as possible.
    public static bool ReducedEffects
    {
        get
        {
            lock (_lock)
            {
                if (_forced) return _forcedValue;
                // The auto result is detected once and reused until SetMode returns to auto.
                // Forced modes never touch it.
                return _autoCache ??= AutoDetect();
            }
        }
    }

    /// <summary>
    /// Unlike ReducedEffects, this is never cached, so diagnostics show the current hardware state.
    /// </summary>
    public static bool AutoDetected => AutoDetect();

    public static string CurrentMode
    {
        get { lock (_lock) return _forced ? (_forcedValue ? "on" : "off") : "auto"; }
    }

    // Diagnostics for the Rendering tab.
    public static int Tier
    {
        // Returns -1 when the render capability can't be read.
        get { try { return RenderCapability.Tier >> 16; } catch { return -1; } }
    }

    public static bool IsRemote
    {
        get { try { return SystemParameters.IsRemoteSession; } catch { return false; } }
    }

    // Everything the tab needs to explain the current state in one line.
    public static string Diagnostics
    {
        get
        {
            bool stripped = false;
            // ApplyToResources sets FxCardShadow to null, so a null value here means the effects
            // were stripped.
            try { stripped = System.Windows.Application.Current?.Resources["FxCardShadow"] == null; } catch { }
            return $"render tier {Tier} · mode {CurrentMode} · effects {(ReducedEffects ? "reduced" : "full")} · remote {(IsRemote ? "yes" : "no")} · shadows {(stripped ? "stripped" : "active")}";
        }
    }

    public static void SetMode(string? mode)
    {
        lock (_lock)
        {
            // Case and surrounding spaces are ignored, so " ON " forces reduced effects. Null or
            // any unknown word means auto.
            switch ((mode ?? "auto").Trim().ToLowerInvariant())
            {
                case "on": _forced = true; _forcedValue = true; break;
                case "off": _forced = true; _forcedValue = false; break;
                // Clearing the cache makes the next read detect again.
                default: _forced = false; _autoCache = null; break;
            }
        }
    }

    private static bool AutoDetect()
    {
        // If detection throws, full effects are kept.
        try
        {
            // Tier is (RenderTechnologyTier << 16): below 2 means no full
            // hardware acceleration.
            if (RenderCapability.Tier >> 16 < 2) return true;
            if (SystemParameters.IsRemoteSession) return true;   // RDP
            return false;
        }
        catch { return false; }
    }

    // Resource keys of the effects that are cleared when effects are reduced.
    private static readonly string[] EffectKeys =
    {
        "FxCardShadow", "FxPopupShadow",
        "FxGlowGreen", "FxGlowGreenSoft", "FxGlowGreenStrong",
        "FxGlowOrange", "FxRunNowGlow"
    };

    public static void ApplyToResources()
    {
        // This only clears the effect resources. Nothing here puts them back when effects are
        // later allowed.
        if (!ReducedEffects) return;
        var app = System.Windows.Application.Current;
        if (app == null) return;
        foreach (var k in EffectKeys)
        {
            try { app.Resources[k] = null; } catch { }
        }
    }
}
