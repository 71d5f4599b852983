using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Services;

namespace Velocity.Licensing
{
    /// <summary>
    /// Retain-no-key client token persistence in license.tokens under the app's
    /// data root, DPAPI LocalMachine with a license-token purpose entropy. These are
    /// the ONLY license secrets on the machine — no key blob, no signature file.
    /// Best-effort: any failure swallowed; a missing token file is a normal state.
    /// </summary>
    public static class TokenStore
    {
        private static readonly object Gate = new();

        // Purpose entropy. Changing this orphans every installed token file
        // (fail-soft, never fatal).
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Velocity.License.Tokens.v1");

        /// <summary>
        /// The file is shared by all users, because of the LocalMachine protection scope.
        /// </summary>
        private static string TokenPath => Path.Combine(VelocityPaths.Root, "license.tokens");

        /// <summary>Canonical on-disk token shape — UTC timestamps.</summary>
        public sealed class StoredTokens
        {
            public string AccessToken { get; set; } = "";
            public DateTime AccessExpiresUtc { get; set; }
            public string RefreshToken { get; set; } = "";
            public DateTime RefreshExpiresUtc { get; set; }
            public long ActivationId { get; set; }
            public string ProductCode { get; set; } = "";

            /// <summary>True while the access token is still usable (60 s clock-skew
            /// margin — the server re-checks expiry itself; this only avoids a
            /// guaranteed-doomed round trip).</summary>
            public bool AccessTokenUsable =>
                !string.IsNullOrWhiteSpace(AccessToken) &&
                AccessExpiresUtc > DateTime.UtcNow.AddSeconds(60);

            /// <summary>
            /// Unlike the access token, the refresh token gets no clock-skew margin.
            /// </summary>
            public bool RefreshTokenUsable =>
                !string.IsNullOrWhiteSpace(RefreshToken) &&
                RefreshExpiresUtc > DateTime.UtcNow;
        }

        public static void Save(TokenDto tokens, long activationId, string productCode)
        {
            // A token set without an access token is ignored, and any existing file is kept.
            if (tokens == null || string.IsNullOrWhiteSpace(tokens.AccessToken))
                return;

            // Expiry is taken from the local clock at save time. A negative ExpiresIn clamps to 0,
            // making the token unusable at once because of the 60 s margin.
            Save(new StoredTokens
            {
                AccessToken = tokens.AccessToken,
                AccessExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, tokens.ExpiresIn)),
                RefreshToken = tokens.RefreshToken ?? "",
                // Normalise the refresh expiry to UTC.
                RefreshExpiresUtc = LicenseVerifier.AsUtc(tokens.RefreshExpiresUtc),
                ActivationId = activationId,
                ProductCode = productCode ?? ""
            });
        }

        public static void Save(StoredTokens stored)
        {
            if (stored == null) return;

            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
                    var json = JsonSerializer.SerializeToUtf8Bytes(stored);
                    // LocalMachine scope lets any account on this machine decrypt the file. A copy
                    // taken to another machine fails to decrypt and reads as no tokens.
                    byte[] protectedBlob = ProtectedData.Protect(
                        json, Entropy, DataProtectionScope.LocalMachine);
                    // Atomic write-through: a reader (or a crash) can never observe a
                    // torn file — write a sibling temp then swap.
                    string tmp = TokenPath + ".tmp";
                    File.WriteAllBytes(tmp, protectedBlob);
                    // A failed write can leave the .tmp file behind. The next Save overwrites it.
                    File.Move(tmp, TokenPath, overwrite: true);
                }
            }
            catch (Exception)
            {
            }
        }

        public static StoredTokens? Load()
        {
            try
            {
                lock (Gate)
                {
                    // Reading under the same lock keeps a Save from this process from swapping the
                    // file mid-read.
                    if (!File.Exists(TokenPath)) return null;

                    var plain = ProtectedData.Unprotect(
                        File.ReadAllBytes(TokenPath), Entropy, DataProtectionScope.LocalMachine);
                    var stored = JsonSerializer.Deserialize<StoredTokens>(plain);
                    // A file with an empty access token counts as no tokens, so HasTokens reports
                    // false.
                    if (stored == null || string.IsNullOrWhiteSpace(stored.AccessToken))
                        return null;

                    return stored;
                }
            }
            catch (Exception)
            {
                // A corrupt or undecryptable file reads as missing and is not deleted.
                return null;
            }
        }

        public static void Clear()
        {
            try
            {
                lock (Gate)
                {
                    if (File.Exists(TokenPath))
                        File.Delete(TokenPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This decrypts the file on every call and ignores expiry, so expired tokens still count
        /// as present.
        /// </summary>
        public static bool HasTokens() => Load() != null;
    }
}
