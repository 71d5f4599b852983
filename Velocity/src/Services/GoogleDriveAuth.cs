using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using System.IO;
using System.Reflection;
using Velocity.Engine;

namespace Velocity.Services;

// Google Drive connection sign-in and Drive service / storage provider builder.
public static class GoogleDriveAuth
{
    public const string AppName = "Velocity Enterprise Backup Suite";
    /// <summary>
    /// Sign-in and service building share this scope, so a stored refresh token matches the scope
    /// the service asks for.
    /// </summary>
    private static readonly string[] Scopes = { DriveService.Scope.Drive };

    // Interactive per-user sign-in: opens the browser to Google's consent
    // screen and returns the refresh token and the account email.
    public static async Task<(string refreshToken, string account)> SignInInteractiveAsync(
        string clientId, string clientSecret, CancellationToken ct)
    {
        var secrets = LoadClientSecrets(clientId, clientSecret);
        var cred = await new AuthorizationCodeInstalledApp(
            new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = secrets,
                Scopes = Scopes
            }), new LoopbackBrowserCodeReceiver())
            .AuthorizeAsync("user", ct).ConfigureAwait(false);
        // BuildService can only reconnect later from a refresh token, so a sign-in without one is
        // refused.
        var refresh = cred.Token?.RefreshToken ?? "";
        if (string.IsNullOrEmpty(refresh))
            throw new InvalidOperationException(
                "Google did not return a refresh token. Remove Velocity from your Google account's " +
                "third-party access and connect again to grant offline access.");

        // Best-effort account email for the UI (falls back to empty).
        string email = "";
        // A failed email lookup never fails the sign-in. The account is just returned empty.
        try
        {
            using var probe = new DriveService(new BaseClientService.Initializer
                { HttpClientInitializer = cred, ApplicationName = AppName });
            var aboutRequest = probe.About.Get();
            aboutRequest.Fields = "user(emailAddress)";
            var about = await aboutRequest.ExecuteAsync(ct).ConfigureAwait(false);
            email = about.User?.EmailAddress ?? "";
        }
        catch { }
        return (refresh, email);
    }

    // Create a Drive API service from either a service-account JSON key or a saved OAuth refresh token.
    public static DriveService BuildService(IReadOnlyDictionary<string, string> cfg, string? secret)
    {
        // A service-account key in "sajson" wins, and any saved refresh token is then ignored.
        var sa = GetCfg(cfg, "sajson", "");
        if (!string.IsNullOrWhiteSpace(sa))
        {
            var googleCred = GoogleCredential.FromJson(sa).CreateScoped(Scopes);
            return new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = googleCred,
                ApplicationName = AppName
            });
        }
        var refresh = secret ?? "";
        if (string.IsNullOrEmpty(refresh))
            throw new InvalidOperationException("This Google Drive location isn't connected yet. " +
                "Open Storage locations, select it, and press Connect Google Drive.");
        // Blank Client ID or secret in the config falls through to the workspace file, then to the
        // embedded resource.
        var secrets = LoadClientSecrets(GetCfg(cfg, "clientid", ""), GetCfg(cfg, "clientsecret", ""));
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = secrets,
            Scopes = Scopes
        });
        var cred = new UserCredential(flow, "user", new TokenResponse { RefreshToken = refresh });   // access token is minted on demand
        return new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = cred,
            ApplicationName = AppName
        });
    }

    // Build a storage provider for a saved location that holds a secret.
    public static IStorageProvider CreateProvider(StorageLocation loc, string? secret)
    {
        // Empty or malformed ConfigJson gives an empty map. BuildService then takes the
        // refresh-token path and throws when the secret is empty.
        var cfg = ParseConfig(loc.ConfigJson);
        var service = BuildService(cfg, secret);
        var folder = GetCfg(cfg, "folder", "");
        return new GoogleDriveStorageProvider(service, folder, "Google Drive · " + folder);
    }

    // Resolve OAuth client secrets: explicit Client ID + Secret (from a
    // location's ConfigJson), then client_secret.json in the workspace folder,
    // then one embedded as a resource, else a clear error.
    public static ClientSecrets LoadClientSecrets(string? clientId, string? clientSecret)
    {
        // Both values must be non-blank. One alone is ignored.
        if (!string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret))
            return new ClientSecrets { ClientId = clientId.Trim(), ClientSecret = clientSecret.Trim() };

        // OAuth client file: the one chosen in System settings, else the workspace one.
        try
        {
            // Errors reading this file, such as a bad JSON or a locked file, are swallowed, and
            // the embedded resource is tried next.
            string? chosen = null;
            try { chosen = SettingsStore.Get(VelocityPaths.WorkspaceDb, "gdrive.client_secret_path", null); } catch { }
            foreach (var path in new[] { chosen, Path.Combine(VelocityPaths.Workspace, "client_secret.json") })
                if (File.Exists(path))
                    using (var fs = File.OpenRead(path))
                        return GoogleClientSecrets.FromStream(fs).Secrets;
        }
        catch { }

        // Embedded resource fallback: any resource whose name ends in
        // client_secret.json, matched case-insensitively.
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // When several resources match, the first name listed is used.
            var res = asm.GetManifestResourceNames()
                         .FirstOrDefault(n => n.EndsWith("client_secret.json", StringComparison.OrdinalIgnoreCase));
            if (res is not null)
                using (var s = asm.GetManifestResourceStream(res))
                    if (s is not null)
                        return GoogleClientSecrets.FromStream(s).Secrets;
        }
        catch { /* fall through */ }

        throw new InvalidOperationException(
            "No Google OAuth client is configured. Place client_secret.json in " +
            Path.Combine(VelocityPaths.Workspace, "client_secret.json") +
            " (or embed it in the app), or enter a Client ID and Secret for this location.");
    }

    /// <summary>
    /// Keys are case-insensitive. Non-string values keep their raw JSON text, e.g. 5 becomes "5"
    /// and true becomes "true". Invalid JSON or a non-object root gives an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseConfig(string? json)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return d;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
                d[p.Name] = p.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? (p.Value.GetString() ?? "") : p.Value.GetRawText();
        }
        catch { }
        return d;
    }

    /// <summary>
    /// A missing key, a null value or a null map all give the fallback.
    /// </summary>
    private static string GetCfg(IReadOnlyDictionary<string, string> c, string key, string fallback)
        => c != null && c.TryGetValue(key, out var v) && v != null ? v : fallback;
}

/// <summary>Google's loopback sign-in receiver, opening the consent page through BrowserLauncher
/// so a machine without a browser surfaces as <see cref="BrowserUnavailableException"/> (the base
/// class wraps whatever OpenBrowser throws in a NotSupportedException).</summary>
internal sealed class LoopbackBrowserCodeReceiver : LocalServerCodeReceiver, ICodeReceiver
{
    protected override bool OpenBrowser(string url) { BrowserLauncher.OpenUrl(url); return true; }

    async Task<AuthorizationCodeResponseUrl> ICodeReceiver.ReceiveCodeAsync(
        Google.Apis.Auth.OAuth2.Requests.AuthorizationCodeRequestUrl url, CancellationToken ct)
    {
        try { return await base.ReceiveCodeAsync(url, ct).ConfigureAwait(false); }
        catch (NotSupportedException e) when (e.InnerException is BrowserUnavailableException b) { throw b; }
    }
}
