/*
 * Stores secrets encrypted with Windows DPAPI at machine scope, each in its own file under the
 * workspace's secrets folder and addressed by an opaque reference string. Save encrypts with the
 * fixed Entropy bytes and writes atomically. Get decrypts the file; if that fails, it retries
 * without entropy and re-saves any success, so the file is rewritten with entropy. A missing or
 * unreadable file makes Get return null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Velocity.Services
{
    public static class CredentialStore
    {
        /// <summary>
        /// Passed to every Protect call and to the first Unprotect attempt. Changing these bytes
        /// makes files written with the old bytes unreadable.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        private static string Dir => Path.Combine(VelocityPaths.Workspace, "secrets");

        /// <summary>
        /// Yields "cred_" followed by the 32 hex digits of a new GUID.
        /// </summary>
        public static string NewReference() => "cred_" + Guid.NewGuid().ToString("n");

        public static void Save(string reference, string secret)
        {
            Directory.CreateDirectory(Dir);
            // A null secret is stored as an empty string, so Get later returns "" rather than
            // null.
            byte[] data = Encoding.UTF8.GetBytes(secret ?? "");
            // Machine scope ties the ciphertext to this computer rather than to the current user
            // account.
            byte[] enc = ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
            WriteAtomic(FileFor(reference), enc);
        }

        public static string Get(string reference)
        {
            string file = FileFor(reference);
            byte[] enc;
            try
            {
                if (!File.Exists(file)) return null;
                enc = File.ReadAllBytes(file);
            }
            catch { return null; }

            try
            {
                byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(dec);
            }
            catch { }

            // Fallback for files protected without entropy. On success the value is re-saved with
            // Entropy, so later reads take the first path; a failed re-save still returns the
            // value.
            try
            {
                byte[] dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.LocalMachine);
                string val = Encoding.UTF8.GetString(dec);
                try { Save(reference, val); } catch { }
                return val;
            }
            catch { return null; }
        }

        public static void Delete(string reference)
        {
            try
            {
                string file = FileFor(reference);
                if (File.Exists(file)) File.Delete(file);
            }
            catch { }
        }

        /// <summary>
        /// The file name is the lowercase hex SHA-256 of the reference, so any string maps to a
        /// fixed-length name. Null and "" share a file.
        /// </summary>
        private static string FileFor(string reference)
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reference ?? ""))).ToLowerInvariant();
            return Path.Combine(Dir, hash + ".bin");
        }

        /// <summary>
        /// Writes a .tmp file first, then replaces or moves it into place. If that fails, the temp
        /// file is copied over the target and then deleted; an exception from the copy propagates
        /// to Save.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes)
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                try { File.Copy(tmp, path, true); } finally { try { File.Delete(tmp); } catch { } }
            }
        }
    }
}
