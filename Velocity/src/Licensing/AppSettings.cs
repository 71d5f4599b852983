using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Velocity.Licensing;

public static class AppSettings
{
    private const string DefaultBaseUrl = "https://api.licensing.example";
    private const string DefaultProductCode = "VEL";
    private const int DefaultTimeout = 15;

    public static string ApiBaseUrl { get; }
    public static string ProductCode { get; }
    public static int TimeoutSeconds { get; }
    public static string ClientVersion { get; }

    static AppSettings()
    {
        var baseUrl = DefaultBaseUrl;
        var productCode = DefaultProductCode;
        var timeout = DefaultTimeout;

        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (root.TryGetProperty("ApiConfig", out var api))
                {
                    if (api.TryGetProperty("BaseUrl", out var u) && u.ValueKind == JsonValueKind.String)
                    {
                        var s = u.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) baseUrl = s;
                    }
                    // Only a positive whole number is taken; a string, fraction, zero or negative
                    // value keeps 15 seconds.
                    if (api.TryGetProperty("TimeoutSeconds", out var t) && t.TryGetInt32(out var secs) && secs > 0)
                        timeout = secs;
                }
                if (root.TryGetProperty("AppInfo", out var info) && info.TryGetProperty("ProductCode", out var pc) && pc.ValueKind == JsonValueKind.String)
                {
                    var s = pc.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) productCode = s;
                }
            }
        }
        catch
        {
            // Malformed override - keep the built-in defaults.
        }

        // Without the trailing slash, resolving a relative path against this base with Uri
        // replaces the last path segment instead of appending to it.
        if (!baseUrl.EndsWith("/")) baseUrl += "/";
        ApiBaseUrl = baseUrl;
        ProductCode = productCode;
        TimeoutSeconds = timeout;

        var version = "0.0.0";
        try
        {
            // GetEntryAssembly can return null when the process was not started from a managed
            // entry point; this assembly is used then.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var fileVer = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            // The file version wins; the assembly version is used only when no file version
            // attribute exists.
            version = fileVer ?? asm.GetName().Version?.ToString() ?? version;
        }
        catch
        {
            // Fall through with the default.
        }
        ClientVersion = version.Length > 24 ? version[..24] : version;
    }
}
