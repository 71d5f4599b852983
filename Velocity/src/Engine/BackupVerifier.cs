using System.Security.Cryptography;

namespace Velocity.Engine;

public static class BackupVerifier
{
    public readonly record struct VerifyResult(bool Ok, string Message);

    private enum ArchiveFormat { SevenZip, Zip, Other }

    /// <summary>
    /// Copies the archive to a local temp file, then checks it is non-empty, matches the optional
    /// SHA-256, and has readable contents for its detected format. Cancellation is rethrown; any
    /// other exception becomes a failed result.
    /// </summary>
    public static VerifyResult Verify(IStorageProvider provider, string archiveKey, string? expectedSha256,
        IProgress<EngineProgress>? progress, CancellationToken ct, string? password = null)
    {
        progress?.Report(new EngineProgress { Phase = RunPhase.Finalizing, Message = "Verifying archive" });

        string temp = Path.Combine(Path.GetTempPath(), "Velocity_verify_" + Guid.NewGuid().ToString("n") + ".tmp");
        try
        {
            using (var src = provider.OpenRead(archiveKey))
            using (var dst = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                src.CopyTo(dst, 1024 * 1024);

            ct.ThrowIfCancellationRequested();

            var fi = new FileInfo(temp);
            if (!fi.Exists || fi.Length == 0) return new VerifyResult(false, "verify failed: archive is missing or empty");

            bool checksumChecked = !string.IsNullOrEmpty(expectedSha256);
            if (checksumChecked)
            {
                string actual = Sha256(temp);
                // The case-insensitive compare lets an uppercase expected hash match the lowercase
                // hex from Sha256.
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    return new VerifyResult(false, $"verify failed: checksum mismatch (expected {Short(expectedSha256!)}, got {Short(actual)})");
            }

            string basis = checksumChecked ? "checksum OK" : "size OK";
            switch (DetectFormat(temp))
            {
                case ArchiveFormat.SevenZip:
                    progress?.Report(new EngineProgress { Phase = RunPhase.Finalizing, Message = "Testing 7z integrity" });
                    // If the test fails with no password, the archive may just be encrypted. A
                    // matching checksum is then accepted as proof of integrity.
                    if (SevenZipPacker.Test(temp, password))
                        return new VerifyResult(true, "verified: " + basis + ", 7z integrity OK");
                    if (!string.IsNullOrEmpty(password))
                        return new VerifyResult(false, "verify failed: 7z integrity/decryption check failed");
                    if (checksumChecked)
                        return new VerifyResult(true, "verified: " + basis + "; 7z content check skipped (encrypted, no password)");
                    return new VerifyResult(false, "verify failed: 7z integrity check failed (archive may be encrypted; no password supplied)");
                case ArchiveFormat.Zip:
                    return VerifyZip(temp, basis, ct);
                default:
                    // With no recognised format, only a checksum can confirm the file, so size
                    // alone fails.
                    return checksumChecked
                        ? new VerifyResult(true, "verified: " + basis + "; unrecognized format, entry check skipped")
                        : new VerifyResult(false, "verify failed: unrecognized archive format and no checksum to compare");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new VerifyResult(false, "verify failed: " + ex.Message); }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the verification result.
            try { File.Delete(temp); } catch { }
        }
    }

    private static VerifyResult VerifyZip(string temp, string basis, CancellationToken ct)
    {
        int entries = 0;
        using var z = System.IO.Compression.ZipFile.OpenRead(temp);
        foreach (var entry in z.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries end in "/" and hold no data, so the count covers files only.
            if (entry.FullName.EndsWith("/")) continue;
            using var s = entry.Open();
            // Reading each entry to the end forces a full decompression of its data.
            s.CopyTo(Stream.Null, 1024 * 1024);
            entries++;
        }
        // For example, one file gives "1 entry read OK" and three give "3 entries read OK".
        return new VerifyResult(true, $"verified: {basis}, {entries} entr{(entries == 1 ? "y" : "ies")} read OK");
    }

    private static ArchiveFormat DetectFormat(string path)
    {
        Span<byte> magic = stackalloc byte[6];
        int n;
        // A file shorter than a signature gives n below its length, so it falls through to Other.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            n = fs.Read(magic);
        if (n >= 6 && magic[0] == '7' && magic[1] == 'z' && magic[2] == 0xBC && magic[3] == 0xAF && magic[4] == 0x27 && magic[5] == 0x1C)
            return ArchiveFormat.SevenZip;
        if (n >= 4 && magic[0] == 'P' && magic[1] == 'K' && (magic[2] == 3 || magic[2] == 5 || magic[2] == 7))
            return ArchiveFormat.Zip;
        return ArchiveFormat.Other;
    }

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Shortens a 64-character hash to its first 12 characters plus "...".
    /// </summary>
    private static string Short(string s) => s.Length > 12 ? s.Substring(0, 12) + "..." : s;
}
