using System;
using System.IO;
using System.Linq;
using System.Text;
using Velocity.Services;
using Velocity.Engine;

namespace Velocity.Engine
{
    /// <summary>
    /// Maps a saved location's Kind to a provider. The secret is passed on only for FTP and Google
    /// Drive; the Local and WeltalioDrive providers are built from Root alone.
    /// </summary>
    public static class StorageProviderFactory
    {
        /// <summary>Create a provider from a saved storage location.</summary>
        public static IStorageProvider Create(StorageLocation location, string secret = null)
        {
            // A null location throws here instead of failing inside one of the branches.
            if (location == null) throw new ArgumentNullException(nameof(location));
            switch (location.Kind)
            {
                case StorageKind.Local:
                    return new LocalStorageProvider(location.Root);

                case StorageKind.Ftp:
                    return BuildFtp(location, secret);

                case StorageKind.GoogleDrive:
                    return GoogleDriveAuth.CreateProvider(location, secret);

                case StorageKind.WeltalioDrive:
                    return new Velocity.Services.WeltalioDrive.WeltalioDriveStorageProvider(location.Root);

                default:
                    // An unrecognised Kind throws rather than falling back to a default provider.
                    throw new NotSupportedException($"Unknown storage kind: {location.Kind}.");
            }
        }

        private static IStorageProvider BuildFtp(StorageLocation loc, string secret)
        {
            var (enc, validate) = ParseFtpConfig(loc.ConfigJson);
            // A null secret is passed to FTP as an empty password.
            return new FtpStorageProvider(loc.Host, loc.Port, loc.Username, secret ?? "", enc, validate);
        }

        /// <summary>Read the optional {"encryption":"auto|explicit|implicit|none","validateAnyCert":bool}
        /// out of the storage location's ConfigJson, tolerating absent or partial JSON.
        /// Defaults: Auto encryption and validateAnyCert = false.</summary>
        private static (FluentFTP.FtpEncryptionMode enc, bool validate) ParseFtpConfig(string configJson)
        {
            var enc = FluentFTP.FtpEncryptionMode.Auto;
            bool validate = false;
            // Null, empty or whitespace config returns the defaults without attempting a parse.
            if (string.IsNullOrWhiteSpace(configJson)) return (enc, validate);
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(configJson);
                var root = doc.RootElement;
                // Only a JSON string is honoured. The value is trimmed and matched
                // case-insensitively, so " Explicit " selects Explicit. Any other string, or a
                // non-string value, keeps Auto.
                if (root.TryGetProperty("encryption", out var encEl) && encEl.ValueKind == System.Text.Json.JsonValueKind.String)
                    enc = (encEl.GetString() ?? "").Trim().ToLowerInvariant() switch
                    {
                        "none"     => FluentFTP.FtpEncryptionMode.None,
                        "explicit" => FluentFTP.FtpEncryptionMode.Explicit,
                        "implicit" => FluentFTP.FtpEncryptionMode.Implicit,
                        _          => FluentFTP.FtpEncryptionMode.Auto,
                    };
                // Only a literal JSON true/false is accepted. A quoted "true" or the number 1
                // keeps the default of false.
                if (root.TryGetProperty("validateAnyCert", out var v)
                    && (v.ValueKind == System.Text.Json.JsonValueKind.True || v.ValueKind == System.Text.Json.JsonValueKind.False))
                    validate = v.GetBoolean();
            }
            catch { /* malformed ConfigJson → keep what was read so far */ }
            return (enc, validate);
        }
    }
}
