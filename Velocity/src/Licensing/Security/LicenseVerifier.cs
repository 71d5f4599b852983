using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Velocity.Licensing.Models;

namespace Velocity.Licensing.Security;

/// <summary>
/// Checks the licence server's signature on an assertion against the public keys built into
/// this release. Only the public half of each key is ever here, so Velocity can verify a licence
/// but never issue one. This build holds no licence key: the table is empty, IsConfigured is
/// false and every assertion is refused.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>
    /// Key id → base64 SubjectPublicKeyInfo of a P-256 ECDSA key. Ids are matched ordinally.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Keys =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>True when this build can verify a licence at all.</summary>
    public static bool IsConfigured => Keys.Count > 0;

    public static bool IsKnownKeyId(string keyId)
        => !string.IsNullOrWhiteSpace(keyId) && Keys.ContainsKey(keyId);

    public static bool Verify(LicenseResult r)
        => r is not null && Verify(r.Assertion, r.Signature, r.KeyId);

    /// <summary>
    /// The signature (base64, IEEE P1363) covers the canonical text of the assertion's fields,
    /// so a copy re-serialised by the cache still verifies. An unknown or blank key id fails.
    /// </summary>
    public static bool Verify(SignedAssertion? a, string? signature, string? keyId)
    {
        if (a is null || string.IsNullOrWhiteSpace(signature) || keyId is null
            || !Keys.TryGetValue(keyId, out var spki))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(a, keyId)),
                Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Local → UTC; Unspecified is taken to be UTC already.</summary>
    public static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Local => t.ToUniversalTime(),
        DateTimeKind.Unspecified => DateTime.SpecifyKind(t, DateTimeKind.Utc),
        _ => t,
    };

    private static string Canonical(SignedAssertion a, string keyId)
    {
        static string D(DateTime t) => AsUtc(t).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        return string.Join("|",
            "VELOCITY-LICENSE", "1", keyId,
            a.LicenseKey ?? "", a.LicenseType ?? "", a.Status ?? "", a.ProductCode ?? "",
            a.MachineHash ?? "", a.ActivationId.ToString(CultureInfo.InvariantCulture),
            D(a.IssuedUtc), a.ExpiryUtc is { } e ? D(e) : "");
    }
}
