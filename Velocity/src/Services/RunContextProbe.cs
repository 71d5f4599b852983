using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Velocity.Services;

/// <summary>
/// Caches three tiers under _gate. Local identity is resolved once per process, site settings are
/// re-read every 5 minutes, and public IP plus geo are refreshed in the background every 6 hours
/// after success or 30 minutes after failure.
/// </summary>
public static class RunContextProbe
{
    public const string KeyOrgName = "site.org_name";
    public const string KeySiteLabel = "site.label";
    public const string KeySiteAddr = "site.address";
    public const string KeySiteLat = "site.lat";
    public const string KeySiteLon = "site.lon";
    public const string KeyCoordOrigin = "site.coord_origin";
    public const string KeyGeoLookup = "site.geo_lookup";
    public const string KeyIpEndpoint = "site.ip_endpoint";
    public const string KeyGeoEndpoint = "site.geo_endpoint";

    private const string DefaultIpEndpoint = "https://api.ipify.org";
    private const string DefaultGeoEndpoint = "http://ip-api.com/json/{ip}?fields=status,city,regionName,country,lat,lon";

    private static readonly TimeSpan SiteTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan NetOkTtl = TimeSpan.FromHours(6);
    private static readonly TimeSpan NetFailTtl = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(4);

    private static readonly object _gate = new();
    private static string? _hostName, _osUser, _localIp;
    private static bool _localResolved;
    private static DateTime _siteAtUtc = DateTime.MinValue;
    private static string? _siteLabel;
    private static double? _siteLat, _siteLon;
    private static string? _coordOrigin;
    private static DateTime _netAtUtc = DateTime.MinValue;
    private static string? _publicIp, _geoCity;
    private static double? _obsLat, _obsLon;
    private static bool _netOk;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so at most one background network refresh is in flight.
    /// </summary>
    private static int _netRefreshing;

    private static readonly HttpClient _http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = HttpTimeout };
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Velocity/1.0 (+compliance-run-context)");
        return c;
    }

    /// <summary>època actual. local+site síncron; públic+geo streamed en fons; mai bloqueja.</summary>
    public static RunContext Current(string? dbPath = null)
    {
        // Any failure yields RunContext.Empty, so recording a run never fails because probing did.
        try
        {
            var db = dbPath ?? VelocityPaths.WorkspaceDb;
            EnsureLocal();
            EnsureSite(db);
            // Returns at once, so this snapshot may still hold the previous, or null, public IP
            // and geo until the background task publishes.
            KickNetworkRefreshIfStale(db);
            // One lock, so every field in the snapshot comes from the same state.
            lock (_gate)
                return new RunContext
                {
                    HostName = _hostName,
                    OsUser = _osUser,
                    LocalIp = _localIp,
                    PublicIp = _publicIp,
                    SiteLabel = _siteLabel,
                    SiteLat = _siteLat,
                    SiteLon = _siteLon,
                    CoordOrigin = _coordOrigin,
                    ObservedLat = _obsLat,
                    ObservedLon = _obsLon,
                    GeoCity = _geoCity
                };
        }
        catch { return RunContext.Empty; }
    }

    public static void Prime(string? dbPath = null)
    {
        try
        {
            var db = dbPath ?? VelocityPaths.WorkspaceDb;
            EnsureLocal();
            EnsureSite(db);
            KickNetworkRefreshIfStale(db);
        }
        catch { }
    }

    /// <summary>síncron amb timeout curt. estampa lat/lon si calen.</summary>
    public static RunContext EnsureNetworkNow(string? dbPath = null, TimeSpan? timeout = null)
    {
        var db = dbPath ?? VelocityPaths.WorkspaceDb;
        try
        {
            EnsureLocal();
            EnsureSite(db);
            bool needIp, needCoord;
            // A snapshot taken under the lock; a background refresh can change the values right
            // after.
            lock (_gate) { needIp = string.IsNullOrWhiteSpace(_publicIp); needCoord = _siteLat == null || _siteLon == null; }
            if ((needIp || needCoord) && SettingsStore.GetBool(db, KeyGeoLookup, true))
            {
                var detect = DetectLocationAsync(db);
                // Wait returns false on timeout without cancelling. The task keeps running and can
                // still fill the cache later. Each HTTP call allows 4 s, so two calls can take up
                // to 8 s against the 6 s default.
                detect.Wait(timeout ?? TimeSpan.FromSeconds(6));
                if (detect.IsCompletedSuccessfully)
                {
                    var (_, _, lat, lon) = detect.Result;
                    // Coordinates are only written when the site had none; existing lat/lon are
                    // left alone.
                    if (needCoord && lat.HasValue && lon.HasValue)
                        PersistDetectedCoordinates(db, lat.Value, lon.Value);
                }
            }
        }
        catch { }
        // Built through Current so the result includes whatever was just cached.
        return Current(db);
    }

    /// <summary>estampa lat/lon si apareixen després del primer snapshot. skip si usuari va fer manual.
    /// invalida caché perquè Current i SiteInfo vegin els valors sense esperar el TTL.</summary>
    public static void PersistDetectedCoordinates(string dbPath, double lat, double lon)
    {
        try
        {
            var existing = SettingsStore.Get(dbPath, KeyCoordOrigin, "") ?? "";
            // "manual" means coordinates the user entered, and detection never overwrites them,
            // whatever the case.
            if (existing.Equals("manual", StringComparison.OrdinalIgnoreCase)) return;
            // Invariant "F6" keeps a '.' separator that ParseCoord reads back, e.g. 41.3874 ->
            // "41.387400".
            SettingsStore.Set(dbPath, KeySiteLat, lat.ToString("F6", CultureInfo.InvariantCulture));
            SettingsStore.Set(dbPath, KeySiteLon, lon.ToString("F6", CultureInfo.InvariantCulture));
            SettingsStore.Set(dbPath, KeyCoordOrigin, "auto");
            // Restamping the site time keeps EnsureSite from re-reading for 5 minutes, and the
            // cache already matches what was written.
            lock (_gate) { _siteLat = lat; _siteLon = lon; _coordOrigin = "auto"; _siteAtUtc = DateTime.UtcNow; }
        }
        catch { }
    }

    /// <summary>
    /// MinValue forces the next call to re-read settings and start a network refresh.
    /// </summary>
    public static void Invalidate() { lock (_gate) { _siteAtUtc = DateTime.MinValue; _netAtUtc = DateTime.MinValue; } }

    private static void EnsureLocal()
    {
        lock (_gate)
        {
            // Set before resolving, so a failed lookup is not retried and its value stays null for
            // the process lifetime.
            if (_localResolved) return;
            _localResolved = true;
            _hostName = TryGet(() => Environment.MachineName);
            _osUser = TryGet(() => { var u = Environment.UserName ?? ""; var d = Environment.UserDomainName ?? ""; return string.IsNullOrWhiteSpace(d) ? u : d + "\\" + u; });
            _localIp = TryGet(ResolveLocalIp);
        }
    }

    /// <summary>
    /// Prefers an IPv4 address on an up, non-loopback, non-tunnel interface that has an IPv4
    /// gateway. Otherwise it falls back to the first usable IPv4 seen, or null.
    /// </summary>
    private static string? ResolveLocalIp()
    {
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); } catch { return null; }

        string? fallback = null;
        foreach (var ni in all)
        {
            try
            {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                var ipProps = ni.GetIPProperties();
                bool hasGateway4 = ipProps.GatewayAddresses.Any(g =>
                    g?.Address != null &&
                    g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !g.Address.Equals(IPAddress.Any));

                foreach (var ua in ipProps.UnicastAddresses)
                {
                    var ip = ua?.Address;
                    if (ip == null) continue;
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ip)) continue;
                    var s = ip.ToString();
                    if (s.StartsWith("169.254.", StringComparison.Ordinal)) continue; // APIPA auto-config

                    if (hasGateway4) return s;
                    fallback ??= s;
                }
            }
            catch { }
        }
        return fallback;
    }

    private static void EnsureSite(string dbPath)
    {
        // Settings are read outside the lock, so a slow database does not block other callers.
        lock (_gate) if (DateTime.UtcNow - _siteAtUtc < SiteTtl) return;
        string? label = null, origin = null; double? lat = null, lon = null;
        try
        {
            label = SettingsStore.Get(dbPath, KeySiteLabel, null);
            lat = ParseCoord(SettingsStore.Get(dbPath, KeySiteLat, null), -90, 90);
            lon = ParseCoord(SettingsStore.Get(dbPath, KeySiteLon, null), -180, 180);
            origin = SettingsStore.Get(dbPath, KeyCoordOrigin, null);
        }
        catch { }
        // If the read failed, the fields are cleared and the time is still stamped, so no retry
        // happens for 5 minutes.
        lock (_gate)
        {
            _siteLabel = string.IsNullOrWhiteSpace(label) ? null : label!.Trim();
            _siteLat = lat; _siteLon = lon;
            // A valid latitude with no stored origin counts as "auto"; the origin is kept in lower
            // case.
            _coordOrigin = string.IsNullOrWhiteSpace(origin) ? (lat != null ? "auto" : null) : origin!.Trim().ToLowerInvariant();
            _siteAtUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Null for empty, unparsable, NaN, infinite or out-of-range input. The bounds are inclusive,
    /// e.g. "91" for -90..90 -&gt; null.
    /// </summary>
    public static double? ParseCoord(string? raw, double min, double max)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        if (double.IsNaN(v) || double.IsInfinity(v)) return null;
        if (v < min || v > max) return null;
        return v;
    }

    private static void KickNetworkRefreshIfStale(string dbPath)
    {
        lock (_gate)
        {
            // Failure shortens the wait: retry after 30 minutes instead of 6 hours.
            var ttl = _netOk ? NetOkTtl : NetFailTtl;
            if (DateTime.UtcNow - _netAtUtc < ttl) return;
        }

        if (!SettingsStore.GetBool(dbPath, KeyGeoLookup, true))
        {
            // With lookup disabled, the IP and city are cleared and the check repeats after the
            // failure TTL.
            lock (_gate) { _netAtUtc = DateTime.UtcNow; _netOk = false; _publicIp = null; _geoCity = null; }
            return;
        }

        // Callers that lose this race return with cached data. The time is only stamped when the
        // task ends, so until then later callers also stop here.
        if (Interlocked.CompareExchange(ref _netRefreshing, 1, 0) != 0) return;

        var ipEp = SettingsStore.Get(dbPath, KeyIpEndpoint, DefaultIpEndpoint) ?? DefaultIpEndpoint;
        var geoEp = SettingsStore.Get(dbPath, KeyGeoEndpoint, DefaultGeoEndpoint) ?? DefaultGeoEndpoint;
        Task.Run(async () =>
        {
            string? ip = null, city = null; double? gLat = null, gLon = null;
            try
            {
                ip = await FetchPublicIpAsync(ipEp).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(ip))
                    (city, gLat, gLon) = await FetchGeoAsync(geoEp, ip!).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                // In finally so the flag always resets. A failed fetch writes nulls and marks
                // failure, which means a retry after 30 minutes.
                lock (_gate)
                {
                    _publicIp = ip; _geoCity = city; _obsLat = gLat; _obsLon = gLon;
                    _netOk = !string.IsNullOrWhiteSpace(ip); _netAtUtc = DateTime.UtcNow;
                }
                // Cleared only after the results are published, so a new refresh cannot start
                // earlier.
                Interlocked.Exchange(ref _netRefreshing, 0);
            }
        });
    }

    // ---- xarxa ----

    public static async Task<(string? ip, string? city, double? lat, double? lon)> DetectLocationAsync(string? dbPath = null)
    {
        // Only a complete success updates the cache; a failure returns all nulls and keeps the
        // previous values.
        try
        {
            var ipEp = SettingsStore.Get(dbPath ?? VelocityPaths.WorkspaceDb, KeyIpEndpoint, DefaultIpEndpoint) ?? DefaultIpEndpoint;
            var geoEp = SettingsStore.Get(dbPath ?? VelocityPaths.WorkspaceDb, KeyGeoEndpoint, DefaultGeoEndpoint) ?? DefaultGeoEndpoint;
            var ip = await FetchPublicIpAsync(ipEp).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(ip)) return (null, null, null, null);
            var (city, lat, lon) = await FetchGeoAsync(geoEp, ip!).ConfigureAwait(false);
            lock (_gate) { _publicIp = ip; _geoCity = city; _obsLat = lat; _obsLon = lon; _netOk = true; _netAtUtc = DateTime.UtcNow; }
            return (ip, city, lat, lon);
        }
        catch { return (null, null, null, null); }
    }

    private static async Task<string?> FetchPublicIpAsync(string endpoint)
    {
        using var cts = new CancellationTokenSource(HttpTimeout);
        // GetStringAsync throws on a non-success status or timeout; callers catch it.
        var raw = await _http.GetStringAsync(endpoint, cts.Token).ConfigureAwait(false);
        raw = (raw ?? "").Trim();
        // The body must be a bare IP address; anything else gives null.
        return IPAddress.TryParse(raw, out _) ? raw : null;
    }

    private static async Task<(string? city, double? lat, double? lon)> FetchGeoAsync(string endpointTemplate, string ip)
    {
        // The IP is escaped before substitution, e.g. IPv6 colons become %3A.
        var url = endpointTemplate.Replace("{ip}", Uri.EscapeDataString(ip));
        using var cts = new CancellationTokenSource(HttpTimeout);
        var json = await _http.GetStringAsync(url, cts.Token).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json)) return (null, null, null);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return (null, null, null);
        // A "fail" status yields nothing even if other fields are present.
        if (string.Equals(Str(root, "status"), "fail", StringComparison.OrdinalIgnoreCase)) return (null, null, null);
        // Non-empty parts are joined, e.g. "City, Region, Country"; with none, the city is null.
        var parts = new[] { Str(root, "city"), Str(root, "regionName"), Str(root, "country") }.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        return (parts.Length == 0 ? null : string.Join(", ", parts), Num(root, "lat", -90, 90), Num(root, "lon", -180, 180));
    }

    private static string? Str(JsonElement r, string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a JSON number inside the inclusive range is accepted; the string "41.2" is rejected.
    /// </summary>
    private static double? Num(JsonElement r, string k, double min, double max)
    {
        if (!r.TryGetProperty(k, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        if (!v.TryGetDouble(out var d)) return null;
        if (double.IsNaN(d) || double.IsInfinity(d) || d < min || d > max) return null;
        return d;
    }

    /// <summary>
    /// Whitespace results and exceptions both become null.
    /// </summary>
    private static string? TryGet(Func<string?> f) { try { var v = f(); return string.IsNullOrWhiteSpace(v) ? null : v; } catch { return null; } }
}
