using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Weltalio.Drive.Client;
using Weltalio.Drive.Contracts;
using Velocity.Licensing;

namespace Velocity.Services.WeltalioDrive
{
    /// <summary>
    /// One <see cref="DriveClient"/> per process.
    ///
    /// The base address comes from <c>WeltalioDrive:ApiUrl</c> in <c>appsettings.json</c> when that is an
    /// https address; otherwise it is the API base address followed by <c>/datomidrive</c>.
    /// </summary>
    public static class WeltalioDriveConnection
    {
        /// <summary>
        /// Gate guards only the creation of the client and token source. The cached machine fields
        /// are read and written without it.
        /// </summary>
        private static readonly object Gate = new();
        private static DriveClient? _client;
        private static StorageTokenSource? _tokens;
        private static MachineInfo? _info;
        private static DateTime _infoAt = DateTime.MinValue;
        private static string? _infoError;

        /// <summary>
        /// This is read once when the type is initialised, so a change to appsettings.json takes
        /// effect only after a restart.
        /// </summary>
        public static string ApiUrl { get; } = ReadApiUrl();

        public static DriveClient Client
        {
            get
            {
                lock (Gate)
                {
                    if (_client != null) return _client;
                    // The token source is built before the client. It asks DeviceTokenAsync for a
                    // device token, which can throw when the licence is not active.
                    _tokens = new StorageTokenSource(AppSettings.ApiBaseUrl, DeviceTokenAsync);

                    _client = new DriveClient(ApiUrl, _tokens);
                    return _client;
                }
            }
        }

        /// <summary>
        /// Stays null until Client is first used.
        /// </summary>
        public static StorageToken? Token => _tokens?.Current;

        public static void Reset()
        {
            // Keeps the client and acts only on the token source. It does nothing before Client
            // has been used.
            _tokens?.Invalidate();
        }

        /// <summary>Machine state last fetched, without a network call.</summary>
        public static MachineInfo? LastInfo => _info;

        public static string? LastError => _infoError;

        /// <summary>This machine's Drive state, reused for <paramref name="maxAge"/> (15 minutes by default); a machine the server does not know yet is registered.</summary>
        public static async Task<MachineInfo?> StatusAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
        {
            // Fetched at 10:00, calls before 10:15 return the cached value by default. A maxAge of
            // zero always fetches.
            if (_info != null && DateTime.UtcNow - _infoAt < (maxAge ?? TimeSpan.FromMinutes(15))) return _info;

            try
            {
                MachineInfo info;
                try
                {
                    // Only the not_registered error leads to registration. Every other failure
                    // reaches the outer catch.
                    info = await Client.MachineAsync(ct).ConfigureAwait(false);
                }
                catch (DriveApiException e) when (e.Error == "not_registered")
                {
                    // This device has no Drive row yet, so it is registered here rather than reported as an error.
                    info = await Client.RegisterAsync(
                        new RegisterMachineRequest(
                            MachineFingerprint.GetMachineHash(),
                            Environment.MachineName,
                            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                            AppSettings.ClientVersion),
                        ct).ConfigureAwait(false);
                }

                // The cache, its time and the error are updated together, and only on success.
                _info = info;
                _infoAt = DateTime.UtcNow;
                _infoError = null;
                return info;
            }
            catch (Exception e)
            {
                // The previous info, possibly null, is returned. _infoAt is left unchanged, so the
                // next call fetches again.
                _infoError = e.Message;
                return _info;
            }
        }

        /// <summary>
        /// A null info or state reads as "not checked yet". Any state other than 2, 3 or 4 reads as
        /// active.
        /// </summary>
        public static string StateLabel(MachineInfo? i) => i?.ServiceState switch
        {
            null => "not checked yet",
            2 => "subscription ended, backups still running",
            3 => "backups paused, restores work",
            4 => "off",
            _ => "active",
        };

        private static async Task<string?> DeviceTokenAsync(CancellationToken ct)
        {
            TokenStore.StoredTokens? session = TokenStore.Load();
            if (session == null)
                throw new InvalidOperationException("Velocity is not activated on this machine, so it cannot reach Weltalio Drive. Activate the licence first.");

            if (!session.AccessTokenUsable)
            {
                // The refresh result is not used. The session is reloaded and checked again below.
                await new LicenseClient().TryRefreshAsync(ct).ConfigureAwait(false);
                session = TokenStore.Load();
            }

            if (session == null || !session.AccessTokenUsable)
                throw new InvalidOperationException("Velocity's licence session has expired and could not be renewed. Open Velocity to sign the licence in again.");

            return session.AccessToken;
        }

        private static string ReadApiUrl()
        {
            // Trimming first avoids a double slash when the base ends in '/'.
            string root = AppSettings.ApiBaseUrl.TrimEnd('/');
            string normalised = root + "/datomidrive";

            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                // A missing file, section or string value, or malformed JSON, all fall back to the
                // derived address.
                if (!File.Exists(path)) return normalised;

                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

                if (!doc.RootElement.TryGetProperty("WeltalioDrive", out JsonElement section)) return normalised;
                if (!section.TryGetProperty("ApiUrl", out JsonElement value) || value.ValueKind != JsonValueKind.String) return normalised;

                // An override that is not https is ignored and falls through to the derived
                // address.
                if (Uri.TryCreate(value.GetString(), UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps)
                    return uri.ToString().TrimEnd('/');
            }
            catch { }

            return normalised;
        }
    }
}
