using System;
using System.IO;
using System.Text.Json;
using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Services;

namespace Velocity.Licensing;

/// <summary>
/// Holds the last licence that passed verification in license.json under the data root. An empty,
/// unparseable or unverifiable file reads as no licence.
/// </summary>
public static class LicenseCache
{
    private static readonly object Gate = new();

    private static string FilePath =>
        Path.Combine(VelocityPaths.Root, "license.json");

    public sealed class CachedLicense
    {
        public SignedAssertion Assertion { get; set; }
        public string Signature { get; set; }
        public string KeyId { get; set; }
        public PolicyDto Policy { get; set; }
        public LicenseeDto Licensee { get; set; }
        public DateTime CachedAtUtc { get; set; }

        /// <summary>
        /// Never null: a cached licence without a policy gets the fallback.
        /// </summary>
        public PolicyDto EffectivePolicy => Policy ?? PolicyDto.Fallback();

        public string Status => Assertion?.Status ?? "";
        public string LicenseType => Assertion?.LicenseType ?? "";
        public DateTime? LicenseExpiry => Assertion?.ExpiryUtc;
        public string LicenseKey => Assertion?.LicenseKey ?? "";
        public string MachineHash => Assertion?.MachineHash ?? "";
        public string ProductCode => Assertion?.ProductCode ?? "";
        public long ActivationId => Assertion?.ActivationId ?? 0;
        public string MaskedLicenseKey
        {
            get
            {
                var key = LicenseKey;
                if (string.IsNullOrWhiteSpace(key)) return "";
                // A key longer than 9 characters shows an ellipsis and its last 9; a shorter key
                // is returned whole.
                return key.Length > 9 ? "…" + key[^9..] : key;
            }
        }
    }

    public static bool Save(LicenseResult result)
    {
        if (result?.Assertion == null) return false;
        if (!LicenseVerifier.Verify(result)) return false;

        return Save(new CachedLicense
        {
            Assertion = result.Assertion,
            Signature = result.Signature,
            KeyId = result.KeyId,
            Policy = result.Policy,
            Licensee = result.Licensee,
            CachedAtUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// This overload does not verify; Load verifies on every read whichever overload wrote the
    /// file.
    /// </summary>
    public static bool Save(CachedLicense cached)
    {
        if (cached?.Assertion == null) return false;
        try
        {
            // Gate serialises readers and writers within this process only.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var opts = new JsonSerializerOptions { WriteIndented = true };
                // Get-only members such as Status and MaskedLicenseKey are written too but ignored
                // on read; they always come from Assertion.
                var json = JsonSerializer.Serialize(cached, opts);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, FilePath, overwrite: true);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static CachedLicense Load()
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(FilePath)) return null;
                var json = File.ReadAllText(FilePath);
                if (string.IsNullOrWhiteSpace(json)) return null;

                // Case-insensitive so a file whose property names differ in case still binds.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var cached = JsonSerializer.Deserialize<CachedLicense>(json, opts);
                if (cached?.Assertion == null) return null;

                // Verified on every load, so a file changed after saving reads as absent.
                if (!LicenseVerifier.Verify(cached.Assertion, cached.Signature, cached.KeyId))
                    return null;

                return cached;
            }
        }
        catch
        {
            return null;
        }
    }

    public static PolicyDto CurrentPolicy()
    {
        // The fallback applies both when no valid cache exists and when it holds no policy.
        return Load()?.EffectivePolicy ?? PolicyDto.Fallback();
    }

    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
        }
        catch
        {
        }
    }
}
