using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Velocity.Services
{
    /// <summary>
    /// Verifies update package signatures against keys built into the binary, and prepares the
    /// folder where packages are staged.
    /// </summary>
    public static class ReleaseTrust
    {
        /// <summary>
        /// Maps key id to PEM public key. Verify trims the id, then looks it up exactly and
        /// case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, string> PublicKeysPem =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["vrel-20260924-059121d"] =
@"-----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0mySL25qCv99D9MtZlYm
            ZxQc9jKzRQXlBy+M6mvtqo9qodIplHaE9VGPHxqf8qDAM9cBCpSrZX327GaOuAx6
            kDtmnj6f6yFPnF/6prsRHXb5oZ0+FKWhbw7I4fheFfgtwltdMlGj2pG9hZXoyU/K
            yAU//2TFMQ8LLtrQ3Q+7KX0d3ekVOeZeKXSNzy4JX+S9lRlBVffCpTeSR05OIv7E
            +amSVO/CWttUEuOs+I46teK6fKIDujGwcLNEaBjLLT5I64xUyjJfuGQ0Ik+olADt
            /nVtsJbBUnW4/7ETg4JDktlR1Y3c1ykes9k0AL+Jx4bCV0XbOeafIPhkUUIhfFdq
            97qEZs02oWPo701hF0D8bceCXTnAAqqgA8AlO1iUSCWUqqA5rLlnpXi5k+1GdbrV
            /7QFjlsVPfw7zl1eW1Md+XkhR2Nzxj/dbtwlb1ZSPim433R71S6lq6ercw19KA60
            NuPYbyi212S/RYEPD0zDBxDbIvXuXL9FY/BpVo9KLYA5AgMBAAE=
            -----END PUBLIC KEY-----",
                ["vrel-20261107-8cf1d79"] =
@"-----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwXLMbrgKCTdBDlOqrvKq
            wa3rtyIlhFT70h9bOBEi2XZopkr5Nornzlw0oChTAiGB4Ffv3oxzWfucPNstQ/j3
            A9hpCeD/UuQm722CnyNzsko+ywHRMYNlOlp8L0bs8lvOwxDzB7L696dC8Bo/kBWB
            Oqz/wBff77/VY2q5SB8n79yPnMdU6g5i98/viapdToLN3v1EITUJ2H4yRK4KJJTQ
            c199V6vgB0UFfDoXwuAGc5QzQA4IGmvDcO/wiL+dVEYcRXaPph4UFP9R/x86aWDH
            i425tiDzhltkp5e+eJJDkKoQ9rBcPWj16kXzd5RGy/qenO3hGb8vVcxsYNP9nSfz
            lOD6eDmRLX8TPyWEjPSBiw1xtl5s/08POBMD8t/pVnVMyoU3kNeMNyICOObSGoU7
            ivudpEk5YfXu239rKVtdiYnvhfQ3wGkZlxBOujPeyFzCqIAMdCaqfMYP6tAxI9DU
            CfpeXkGY4PqtsAXoKkLfpzINFgYjnPA/OOqWqfmM0LKpAgMBAAE=
            -----END PUBLIC KEY-----"
            };

        /// <summary>
        /// Package URLs must use HTTPS and match one of these hosts exactly, ignoring case.
        /// Subdomains do not match.
        /// </summary>
        private static readonly string[] AllowedHosts = { "update.calbetor.com", "api.calbetor.com" };

        /// <summary>
        /// With an empty key table, Verify accepts every package.
        /// </summary>
        public static bool Enforced { get { return PublicKeysPem.Count > 0; } }

        /// <summary>
        /// Builds the signed text as pipe-separated fields: fixed prefix, format 1, version,
        /// normalized channel, lowercase hex hash without dashes, and size. The signer must build
        /// it identically, so any change to field order or formatting breaks existing signatures.
        /// For example, channel " Beta " and size 1048576 end in "|beta|&lt;hash&gt;|1048576".
        /// </summary>
        public static string Canonical(Version version, string sha256, long size, string channel)
        {
            return "WELTALIO-RELEASE|1|VEL|" + version + "|" + NormalizeChannel(channel) + "|" +
                   sha256.Replace("-", "").ToLowerInvariant() + "|" + size;
        }

        public static string NormalizeChannel(string channel)
        {
            // A blank channel counts as "stable".
            return string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();
        }

        public static bool Verify(Version version, string sha256, long size,
                                  string keyId, string signatureB64, string channel, out string why)
        {
            why = "";
            if (!Enforced)
            {
                why = "no release key compiled into this build: signature not checked";
                return true;
            }
            // Once keys exist, a missing key id or signature fails.
            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(signatureB64))
            {
                why = "package is not signed";
                return false;
            }
            string pem;
            if (!PublicKeysPem.TryGetValue(keyId.Trim(), out pem))
            {
                why = "signed by unknown key '" + keyId + "'";
                return false;
            }
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(pem);
                    // Keys shorter than 3072 bits are refused even if listed in the table.
                    if (rsa.KeySize < 3072) { why = "trusted key is too short"; return false; }
                    byte[] data = Encoding.UTF8.GetBytes(Canonical(version, sha256, size, channel));
                    // Uses RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the canonical
                    // string.
                    bool ok = rsa.VerifyData(data, Convert.FromBase64String(signatureB64.Trim()),
                                             HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    if (!ok) why = "signature does not match this package";
                    return ok;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                why = "signature unreadable: " + ex.Message;
                return false;
            }
        }

        public static bool IsAllowedPackageUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                   && u.Scheme == Uri.UriSchemeHttps
                   && AllowedHosts.Any(h => string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when running as LocalSystem. Any failure to read the identity counts as false.
        /// </summary>
        public static bool IsSystem
        {
            get
            {
                try
                {
                    using (var id = WindowsIdentity.GetCurrent())
                        return id.IsSystem;
                }
                catch { return false; }
            }
        }

        public static string StagingRoot()
        {
            // Non-system processes get a per-user folder under local app data, with no ACL
            // changes.
            if (!IsSystem)
                return System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData),
                    "CalbeTor", "Velocity", "Update");

            string root = System.IO.Path.Combine(VelocityPaths.Root, "Update");
            System.IO.Directory.CreateDirectory(root);

            var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var adm = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var sec = new DirectorySecurity();
            // Drops inherited entries and keeps none of them. Only SYSTEM and Administrators then
            // have access, with full control inherited by children.
            sec.SetAccessRuleProtection(true, false);
            sec.AddAccessRule(new FileSystemAccessRule(sys, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(adm, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            new System.IO.DirectoryInfo(root).SetAccessControl(sec);

            // ToList snapshots the entries, so deleting does not disturb the enumeration.
            foreach (var entry in new System.IO.DirectoryInfo(root)
                .EnumerateFileSystemInfos("*", System.IO.SearchOption.TopDirectoryOnly).ToList())
            {
                try
                {
                    var attrs = entry.Attributes;
                    bool reparse = (attrs & System.IO.FileAttributes.ReparsePoint) != 0;
                    IdentityReference owner = entry is System.IO.DirectoryInfo
                        ? ((System.IO.DirectoryInfo)entry).GetAccessControl(
                            AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))
                        : ((System.IO.FileInfo)entry).GetAccessControl(
                            AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
                    bool trusted = sys.Equals(owner) || adm.Equals(owner);
                    // An entry is kept only if it is not a reparse point and is owned by SYSTEM or
                    // Administrators. Everything else is deleted.
                    if (!reparse && trusted) continue;
                    var d = entry as System.IO.DirectoryInfo;
                    // A reparse-point directory is deleted non-recursively, so only the link goes
                    // and not its target's contents.
                    if (d != null) d.Delete(!reparse);
                    else entry.Delete();
                }
                catch { }
            }
            return root;
        }
    }
}
