using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Velocity.Services;

/// <summary>
/// Status-token overrides are cached until Reload, but app-colour overrides are read from the
/// settings store on every AppHex call. Only the status-token cache is guarded by _lock.
/// </summary>
public static class ThemeColors
{
    public const string ModeDark  = "dark";
    public const string ModeLight = "light";

    /// <summary>
    /// Null means the next Snapshot call reloads from the database.
    /// </summary>
    private static Dictionary<string, string>? _cache;
    private static readonly object _lock = new();
    private static string Db => VelocityPaths.WorkspaceDb;

    // The theme is a set of per-token hex colours. The status tokens below are free-colour
    // overlays; everything else is the app-colours system further down.

    /// <summary>The editable palette, in display order: (key, label, fallback hex).
    /// The colour picker reads this; any token not in it falls back to its built-in.</summary>
    public static readonly (string Key, string Label, string Fallback)[] Editable =
    {
        ("running",     "Running",                  "#FF04817B"),
        ("success",     "Success / OK",            "#FF22C55E"),
        ("failed",      "Failed",                  "#FFEF4444"),
        ("partial",     "Partial",                 "#FFF59E0B"),
        ("interrupted", "Interrupted / cancelled", "#FFF59E0B"),
    };

    /// <summary>Every token name with its built-in default (Editable plus the other status buckets).</summary>
    private static readonly Dictionary<string, string> _defaults = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["running"]       = "#FF04817B",
        ["success"]       = "#FF22C55E",
        ["restored"]      = "#FF3B82F6",
        ["partial"]       = "#FFF59E0B",
        ["failed"]        = "#FFEF4444",
        ["restoreFailed"] = "#FFEF4444",
        ["interrupted"]   = "#FFF59E0B",
        ["neutral"]       = "#FF5E6884",
    };

    /// <summary>The current colour for a token, as #RRGGBB(AA) — the saved override if
    /// valid, else the built-in.</summary>
    public static string Hex(string key)
    {
        // An unknown key falls back to "#FF5E6884", which is the "neutral" default.
        var fallback = _defaults.TryGetValue(key, out var d) ? d : "#FF5E6884";
        var map = Snapshot();
        // A saved value that fails IsHex is ignored, so a malformed setting shows the built-in
        // colour instead of throwing.
        return map.TryGetValue(key, out var h) && IsHex(h) ? h : fallback;
    }

    /// <summary>A frozen brush for the token — for code that paints directly.</summary>
    public static SolidColorBrush Brush(string key)
    {
        // A frozen brush is immutable and can be used from any thread.
        var b = new SolidColorBrush(ToColor(Hex(key))); b.Freeze(); return b;
    }

    /// <summary>The built-in, un-overridden hex for a known token (for "Reset").</summary>
    public static string DefaultHex(string key)
        => _defaults.TryGetValue(key, out var d) ? d : "#FF5E6884";

    /// <summary>Drop the cached overrides so the next read hits the database again.</summary>
    public static void Reload() { lock (_lock) { _cache = null; } }

    /// <summary>
    /// Callers receive the shared cached dictionary itself, so it must be treated as read-only.
    /// </summary>
    private static Dictionary<string, string> Snapshot()
    {
        lock (_lock)
        {
            if (_cache is not null) return _cache;
            // Only keys in _defaults are loaded, so tokens outside it never get an override.
            var fresh = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var k in _defaults.Keys)
            {
                try
                {
                    // The settings key is "theme.color." plus the token, e.g.
                    // "theme.color.running".
                    var v = SettingsStore.Get(Db, "theme.color." + k, null);
                    // Blank values are skipped and the rest are stored trimmed but not validated;
                    // Hex does the validation.
                    if (!string.IsNullOrWhiteSpace(v)) fresh[k] = v!.Trim();
                }
                catch { /* ignore */ }
            }
            // The result is cached even when empty or partly failed, so the store isn't retried
            // until Reload.
            _cache = fresh; return fresh;
        }
    }

    // ─── App-wide colours (the real theme) ──────────────────────────────────────
    // Every surface token used across the XAML (GlassBrush, TxtBrush, GreenBrush…) gets a
    // per-mode override that lives over the built-in default. ThemeColors is the single place
    // that owns the key scheme so the settings screen and every window agree on it.

    private static bool IsDark(string mode) => string.Equals(mode, ModeDark, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Mode is fixed to Light.</summary>
    public static string Mode => ModeLight;

    /// <summary>
    /// Any mode other than "dark" (case-insensitive) maps to the light key. For example,
    /// ("Dark","text") gives "theme.app.dark.text" and ("sepia","text") gives
    /// "theme.app.light.text".
    /// </summary>
    private static string AppKey(string mode, string key) => "theme.app." + (IsDark(mode) ? ModeDark : ModeLight) + "." + key;

    /// <summary>The out-of-the-box colour for a token in a given mode.</summary>
    public static string AppDefault(string mode, string key)
    {
        // This is a linear, case-insensitive scan; an unknown token gets mid grey "#FF808080".
        foreach (var e in _app)
            if (string.Equals(e.Key, key, System.StringComparison.OrdinalIgnoreCase))
                return IsDark(mode) ? e.Dark : e.Light;
        return "#FF808080";
    }

    /// <summary>The current colour for a token — per-mode override if valid, else the default.</summary>
    public static string AppHex(string mode, string key)
    {
        // A store failure or an invalid value both fall through to the mode's default.
        try
        {
            var v = SettingsStore.Get(Db, AppKey(mode, key), null);
            if (IsHex(v)) return v!.Trim();
        }
        catch { /* ignore */ }
        return AppDefault(mode, key);
    }

    /// <summary>
    /// Repaint the app from the palette: every token's brush resources are replaced by fresh
    /// brushes and its named colours are set too. A valid override wins; otherwise the mode's
    /// default is used. Nothing about the layout changes.
    /// </summary>
    public static void ApplyPalette(string mode, IDictionary<string, string>? overrides = null)
    {
        var app = Application.Current;
        // Without a running WPF Application this does nothing.
        if (app is null) return;
        var res = app.Resources;
        // Every entry is rewritten, so a token whose override was removed reverts to its default.
        foreach (var e in _app)
        {
            string? hex = null;
            // Overrides are keyed by token (e.g. "text"), not by settings key, and invalid hex is
            // ignored.
            if (overrides is not null && overrides.TryGetValue(e.Key, out var o) && IsHex(o)) hex = o.Trim();
            hex ??= IsDark(mode) ? e.Dark : e.Light;
            var c = ToColor(hex);
            // Each resource gets a new brush, so DynamicResource users repaint; anything holding
            // the old brush keeps its colour.
            foreach (var b in e.Brushes) SetBrushColor(res, b, c);
            // Named Color resources are kept equal to the brush colour for code that reads colours
            // directly.
            foreach (var col in e.Colors) { try { res[col] = c; } catch { } }
        }
        ApplyGlows(res, IsDark(mode));
    }

    /// <summary>
    /// The decorative colour glows ("GlowPurple / GlowTeal / GlowIndigo"). In dark mode the
    /// application-level override is removed so the default glows show; in light mode, or when
    /// visual effects are reduced, they are replaced by <see cref="Brushes.Transparent"/>.
    /// </summary>
    private static void ApplyGlows(ResourceDictionary res, bool dark)
    {
        // "Reduce visual effects" must also switch these glows off.
        bool reduced;
        // If the capability probe throws, effects are treated as not reduced.
        try { reduced = GraphicsCapability.ReducedEffects; } catch { reduced = false; }
        // The app-level entry is removed only in dark mode with full effects; light mode or
        // reduced effects make the glows Transparent.
        bool showDefaultGlows = dark && !reduced;
        foreach (var k in new[] { "GlowPurple", "GlowTeal", "GlowIndigo" })
        {
            try
            {
                if (showDefaultGlows) res.Remove(k);
                else res[k] = Brushes.Transparent;
            }
            catch { /* missing entry: nothing to remove / safe to overwrite */ }
        }
    }

    private static void SetBrushColor(ResourceDictionary res, string key, Color c)
    {
        try { res[key] = new SolidColorBrush(c); }
        catch { /* missing key */ }
    }

    /// <summary>
    /// Repaint the running app from the saved colour settings (the free-colour
    /// tokens above and the app-colours palette below). Safe to call anytime.
    /// </summary>
    public static void ApplyToResources()
    {
        // Any exception abandons the repaint, which can leave it partly applied.
        try
        {
            if (Application.Current is not { } app) return;
            // Mode is always light, so dark defaults and dark overrides are never applied from
            // here.
            // App colours with their saved overrides, applied UNCONDITIONALLY (reverting to a
            // default must repaint too, not only hex overrides).
            ApplyPalette(Mode, AppEntries.ToDictionary(e => e.Key, e => AppHex(Mode, e.Key)));
            app.Resources["RunningBrush"] = Brush("running");
        }
        catch { /* ignore */ }
    }

    // ─── helpers ───
    private static bool IsHex(string? s)
    {
        // This accepts "#" plus 6 or 8 hex digits after trimming. "#22C55E" and "#FF22C55E" pass;
        // "#FFF" and "22C55E" fail.
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim(); if (s[0] != '#') return false;
        var n = s.Length - 1; if (n != 6 && n != 8) return false;
        for (int i = 1; i < s.Length; i++) if (!System.Uri.IsHexDigit(s[i])) return false;
        return true;
    }
    public static Color ToColor(string hex)
    {
        try
        {
            // ColorConverter reads 8 digits alpha-first, so "#8022C55E" is about 50% opaque green.
            if (IsHex(hex)) return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { }
        // Any invalid or unparseable input yields the neutral grey, so this never throws for bad
        // hex.
        return (Color)ColorConverter.ConvertFromString("#FF5E6884");
    }

    /// <summary>An app colour token: the brushes that paint surfaces with it, any named colours
    /// other code reads directly, and its dark and light defaults.</summary>
    private sealed class AppEntry
    {
        /// <summary>
        /// The dark defaults are often translucent; for example, "#12FFFFFF" is white at alpha
        /// 0x12, which is 18/255 or about 7%.
        /// </summary>
        public readonly string Key, Label, Dark, Light;
        public readonly string[] Brushes, Colors;
        public AppEntry(string key, string label, string[] brushes, string[] colors, string dark, string light)
        { Key = key; Label = label; Brushes = brushes; Colors = colors; Dark = dark; Light = light; }
    }

    // The complete editable colour set: (key, label, brushes, colours, dark default, light default).
    private static readonly AppEntry[] _app =
    {
        new("canvas",  "Window background", new[] { "CanvasBrush" }, Array.Empty<string>(), "#FF0B0D14", "#FFF4F6F8"),
        new("panel",   "Panel / card",      new[] { "GlassBrush" },                       Array.Empty<string>(), "#B81E2538", "#FFFFFFFF"),
        new("panelAlt","Panel (alternate)", new[] { "Glass2Brush" },                      Array.Empty<string>(), "#9E1A2031", "#FFFFFFFF"),
        new("popup",   "Menus / dropdowns", new[] { "PopupBrush" },                       Array.Empty<string>(), "#F21A2031", "#FFFFFFFF"),
        new("line",    "Hairline border",   new[] { "GlassLineBrush" },                   Array.Empty<string>(), "#12FFFFFF", "#FFCBD5E1"),
        new("lineStrong","Border (strong)", new[] { "GlassLineStrongBrush" },             Array.Empty<string>(), "#1FFFFFFF", "#FF94A3B8"),
        new("field",   "Input fill",        new[] { "FieldFillBrush" },                   Array.Empty<string>(), "#0AFFFFFF", "#FFEEF2F6"),
        new("hover",   "Hover highlight",   new[] { "HoverFillBrush" },                   Array.Empty<string>(), "#14FFFFFF", "#FFE2E8F0"),
        new("hoverSoft","Hover (soft)",     new[] { "HoverFillSoftBrush" },               Array.Empty<string>(), "#0DFFFFFF", "#FFEDF1F6"),
        new("track",   "Toggle track",      new[] { "TrackFillBrush" },                   Array.Empty<string>(), "#10FFFFFF", "#FFCBD5E1"),
        new("text",    "Text (primary)",    new[] { "TxtBrush" },                         Array.Empty<string>(), "#FFEAEEF8", "#FF0F172A"),
        new("text2",   "Text (muted)",      new[] { "Txt2Brush" },                        Array.Empty<string>(), "#FF9AA4BC", "#FF334155"),
        new("text3",   "Text (dim)",        new[] { "Txt3Brush" },                        Array.Empty<string>(), "#FF5E6884", "#FF64748B"),
        new("accent",  "Accent (green)",    new[] { "GreenBrush" },  new[] { "GreenColor"  }, "#FF00FFA3", "#FF04817B"),
        new("accent2", "Accent (secondary)",new[] { "PurpleBrush" }, new[] { "PurpleColor" }, "#FFBD00FF", "#FF04817B"),
        new("accent3",  "Accent (amber)",    new[] { "OrangeBrush" }, new[] { "OrangeColor" }, "#FFFF9900", "#FFF59E0B"),
        new("blue",    "Accent (blue)",     new[] { "BlueBrush" },                        Array.Empty<string>(), "#FF3B9EFF", "#FF3B82F6"),
    };

    /// <summary>The editable app colours, in the order they're listed in the colour picker.</summary>
    public static IReadOnlyList<(string Key, string Label)> AppEntries { get; } =
        System.Array.ConvertAll(_app, e => (e.Key, e.Label));
}
