/*
 * Turns a provider id and a string config into a backup destination, a storage provider or a bare
 * location. The provider id is trimmed and lowercased. "ftp", "gdrive", "googledrive" and
 * "datomidrive" map to remote kinds; any other value, including null, is treated as a local path.
 * Secrets are fetched from CredentialStore through the config's credentialRef.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Velocity.Engine;

namespace Velocity.Services
{
    public static class DestinationFactory
    {
        /// <summary>
        /// Remote ids wrap a provider in ZipLocalDestination using the location root. Other ids
        /// pass a local path taken from "path", then "root". The compression, password, name
        /// encryption, mx and chunk arguments are passed through unchanged.
        /// </summary>
        public static IBackupDestination Build(string providerId, IDictionary<string, string> config,
            CompressionLevel level, string password = null, bool encryptFileNames = false,
            int? mx = null, long chunkBytes = 0)
        {
            string p = (providerId ?? "").Trim().ToLowerInvariant();
            if (p == "ftp" || p == "gdrive" || p == "googledrive" || p == "datomidrive")
            {
                // The raw providerId is passed on; BuildLocation normalises it again.
                StorageLocation loc = BuildLocation(providerId, config);
                string root = loc.Root;
                IStorageProvider provider = StorageProviderFactory.Create(loc, ResolveSecret(config));
                return new ZipLocalDestination(provider, root, level, password, encryptFileNames, mx, chunkBytes);
            }
            string path = Get(config, "path", Get(config, "root", ""));
            return new ZipLocalDestination(path, level, password, encryptFileNames, mx, chunkBytes);
        }

        public static IStorageProvider BuildProvider(string providerId, IDictionary<string, string> config)
        {
            StorageLocation loc = BuildLocation(providerId, config);
            return StorageProviderFactory.Create(loc, ResolveSecret(config));
        }

        public static StorageLocation BuildLocation(string providerId, IDictionary<string, string> config)
        {
            string p = (providerId ?? "").Trim().ToLowerInvariant();

            // The port defaults to 21 when it is missing or not numeric, for example "abc". The
            // username comes from "user", then "username". The root comes from "root", then
            // "path", then "/", with repositoryRoot appended.
            if (p == "ftp")
            {
                int port;
                return new StorageLocation
                {
                    Kind = StorageKind.Ftp,
                    Host = Get(config, "host", ""),
                    Port = int.TryParse(Get(config, "port", "21"), out port) ? port : 21,
                    Username = Get(config, "user", Get(config, "username", "")),
                    Root = WithRepository(Get(config, "root", Get(config, "path", "/")), config),
                    CredentialRef = Get(config, "credentialRef", ""),
                    ConfigJson = BuildFtpConfigJson(config)
                };
            }
            if (p == "datomidrive")
            {
                return new StorageLocation
                {
                    Kind = StorageKind.WeltalioDrive,
                    Root = WithRepository("/", config)
                };
            }
            if (p == "gdrive" || p == "googledrive")
            {
                return new StorageLocation
                {
                    Kind = StorageKind.GoogleDrive,
                    Root = WithRepository("/", config),
                    CredentialRef = Get(config, "credentialRef", ""),
                    ConfigJson = BuildDriveConfigJson(config)
                };
            }
            // Unlike the remote kinds, a local root is not combined with repositoryRoot.
            return new StorageLocation
            {
                Kind = StorageKind.Local,
                Root = Get(config, "path", Get(config, "root", ""))
            };
        }

        /// <summary>
        /// Returns null when there is no credentialRef. Otherwise it returns CredentialStore.Get's
        /// result, which is null when the secret file is missing or cannot be decrypted.
        /// </summary>
        public static string ResolveSecret(IDictionary<string, string> config)
        {
            string credRef = Get(config, "credentialRef", "");
            if (!string.IsNullOrEmpty(credRef)) return CredentialStore.Get(credRef);
            return null;
        }

        private static string BuildFtpConfigJson(IDictionary<string, string> config)
        {
            string enc = Get(config, "encryption", "Auto");
            // Only "true", in any letter case, enables this; every other value counts as false.
            bool validateAnyCert = string.Equals(Get(config, "validateAnyCert", "false"), "true", StringComparison.OrdinalIgnoreCase);
            return System.Text.Json.JsonSerializer.Serialize(new { encryption = enc, validateAnyCert });
        }

        private static string BuildDriveConfigJson(IDictionary<string, string> config)
        {
            // Keys are looked up exactly as written here, such as "clientid" and "sajson", so a
            // match depends on the dictionary's comparer.
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                folder = Get(config, "folder", ""),
                Scope = "drive.file",
                AuthMode = "oauth",
                LoginHint = Get(config, "account", ""),
                ClientId = Get(config, "clientid", ""),
                ClientSecret = Get(config, "clientsecret", ""),
                sajson = Get(config, "sajson", "")
            });
        }

        /// <summary>
        /// A key that is present but null is treated as missing and yields the fallback.
        /// </summary>
        private static string Get(IDictionary<string, string> c, string key, string fallback)
            => c != null && c.TryGetValue(key, out string v) && v != null ? v : fallback;

        /// <summary>
        /// Appends the trimmed repository root to the base root. For example, root "/backups/" with
        /// repositoryRoot " /team/ " gives "/backups/team", and root "/" gives "/team". An empty
        /// repositoryRoot returns root unchanged, including any trailing slash.
        /// </summary>
        private static string WithRepository(string root, IDictionary<string, string> config)
        {
            string repo = Get(config, "repositoryRoot", "").Trim().Trim('/', '\\');
            if (repo.Length == 0)
                return root;
            string baseRoot = (root ?? "").TrimEnd('/', '\\');
            if (baseRoot.Length == 0)
                return "/" + repo;
            return baseRoot + "/" + repo;
        }
    }
}
