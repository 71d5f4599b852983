using SharpSevenZip;
using SharpSevenZip.Exceptions;

namespace Velocity.Engine;

/// <summary>
/// Packs job items into a .7z archive and reads archives back, over SharpSevenZip: mx level 0–9, AES
/// password, encrypted names (header), optional volumes. Source files that can't be read at pack time are
/// reported to <see cref="Options.SkipSink"/> and left out of the archive, so one locked or vanished file
/// doesn't fail the run.
/// </summary>
public static class SevenZipPacker
{
    public sealed class Options
    {
        /// <summary>7-Zip MX level 0..9 (0 = stored).</summary>
        public int CompressionLevel { get; set; } = 5;
        /// <summary>Null or empty → not encrypted.</summary>
        public string? Password { get; set; }
        /// <summary>With a password, also encrypt the names so the archive can't be listed without it.</summary>
        public bool EncryptFileNames { get; set; }
        /// <summary>&gt; 0 → volumes archive.001, .002, … of this size.</summary>
        public long VolumeSizeBytes { get; set; }
        /// <summary>Work folder for the packer; null → the system temp folder.</summary>
        public string? TempFolder { get; set; }
        /// <summary>Receives the unreadable source files (Stage "pack"). Null → an unreadable file fails the pack.</summary>
        public ICollection<SourceSkip>? SkipSink { get; set; }
    }

    public sealed class Progress
    {
        public int Percent { get; init; }
        public string? CurrentFile { get; init; }
    }

    public sealed class Entry
    {
        public string Name { get; init; } = "";
        public bool IsDirectory { get; init; }
        public long Size { get; init; }
    }

    public static void CreateToFile(string archivePath, IReadOnlyList<SourceItem> items, Options o,
                                    IProgress<Progress>? progress, CancellationToken ct)
    {
        // Entry name (the item's relative path) → file to read.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var it in items)
        {
            ct.ThrowIfCancellationRequested();
            try { using (new FileStream(it.AbsolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { } }
            catch (Exception ex) when (o.SkipSink != null && ex is IOException or UnauthorizedAccessException)
            {
                o.SkipSink.Add(new SourceSkip { Path = it.RelativePath, Reason = "could not be read for packing: " + ex.Message, Stage = "pack" });
                continue;
            }
            files[it.RelativePath] = it.AbsolutePath;
        }
        if (files.Count == 0)
            throw new IOException($"none of the {items.Count} source file(s) could be read; nothing to pack");

        var c = new SharpSevenZipCompressor
        {
            CompressionLevel = Level(o.CompressionLevel),
            EncryptHeaders = o.EncryptFileNames && !string.IsNullOrEmpty(o.Password),
            VolumeSize = Math.Max(0, o.VolumeSizeBytes),
        };
        if (!string.IsNullOrEmpty(o.TempFolder)) c.TempFolderPath = o.TempFolder;

        string? current = null;
        c.FileCompressionStarted += (_, e) =>
        {
            current = e.FileName;
            e.Cancel = ct.IsCancellationRequested;
            progress?.Report(new Progress { Percent = e.PercentDone, CurrentFile = current });
        };
        c.Compressing += (_, e) => progress?.Report(new Progress { Percent = e.PercentDone, CurrentFile = current });

        c.CompressFileDictionary(files, archivePath, o.Password ?? "");
        ct.ThrowIfCancellationRequested();
        progress?.Report(new Progress { Percent = 100, CurrentFile = current });
    }

    /// <summary>Integrity test of every entry (with the password for an encrypted archive). False on any failure.</summary>
    public static bool Test(string archivePath, string? password)
    {
        try
        {
            using var x = Open(archivePath, password);
            return x.Check();
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// True when the archive needs a password: its names can't be read without one (encrypted header),
    /// or any entry's data is encrypted.
    /// </summary>
    public static bool IsEncrypted(string archivePath)
    {
        using var x = Open(archivePath, null);
        try { return x.ArchiveFileData.Any(f => f.Encrypted); }
        catch (SharpSevenZipArchiveException) { return true; }
    }

    public static IEnumerable<Entry> ListEntries(string archivePath, string? password)
    {
        using var x = Open(archivePath, password);
        return x.ArchiveFileData.Select(f => new Entry { Name = f.FileName, IsDirectory = f.IsDirectory, Size = (long)f.Size }).ToList();
    }

    internal static SharpSevenZipExtractor Open(string archivePath, string? password) =>
        string.IsNullOrEmpty(password) ? new SharpSevenZipExtractor(archivePath) : new SharpSevenZipExtractor(archivePath, password);

    // MX 0..9 onto the library's levels (stored, fast, low, normal, high, ultra).
    private static SharpSevenZip.CompressionLevel Level(int mx) => Math.Clamp(mx, 0, 9) switch
    {
        0 => SharpSevenZip.CompressionLevel.None,
        1 or 2 => SharpSevenZip.CompressionLevel.Fast,
        3 or 4 => SharpSevenZip.CompressionLevel.Low,
        5 or 6 => SharpSevenZip.CompressionLevel.Normal,
        7 or 8 => SharpSevenZip.CompressionLevel.High,
        _ => SharpSevenZip.CompressionLevel.Ultra,
    };
}
