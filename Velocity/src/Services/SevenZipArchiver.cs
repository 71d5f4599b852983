using SharpSevenZip;
using Velocity.Engine;

namespace Velocity.Services;

/// <summary>An archive format the runners pack database bundles into and restore from (see <see cref="Archivers"/>).</summary>
public interface IArchiver
{
    string Id { get; }
    /// <summary>False when the archiver's native binaries can't be loaded.</summary>
    bool Available { get; }
    /// <summary>File extension with its dot, e.g. ".7z".</summary>
    string Extension { get; }
    /// <summary>Packs <paramref name="memberNames"/> (relative to <paramref name="sourceFolder"/>) into a new archive.</summary>
    void Create(string archivePath, string sourceFolder, IEnumerable<string> memberNames, int compressionLevel, string? password, bool encryptNames);
    void Extract(string archivePath, string destinationFolder, string? password);
}

/// <summary>7-Zip through SharpSevenZip (packing via <see cref="SevenZipPacker"/>).</summary>
public sealed class SevenZipArchiver : IArchiver
{
    public string Id => "7z";
    public string Extension => ".7z";

    public bool Available
    {
        get
        {
            try { return SharpSevenZipBase.CurrentLibraryFeatures.HasFlag(LibraryFeature.Compress7z); }
            catch (Exception) { return false; }
        }
    }

    public void Create(string archivePath, string sourceFolder, IEnumerable<string> memberNames, int compressionLevel, string? password, bool encryptNames)
    {
        var items = memberNames.Select(m => new SourceItem { RelativePath = m, AbsolutePath = Path.Combine(sourceFolder, m) }).ToList();
        SevenZipPacker.CreateToFile(archivePath, items, new SevenZipPacker.Options
        {
            CompressionLevel = Math.Clamp(compressionLevel, 0, 9),
            Password = password,
            EncryptFileNames = encryptNames,
        }, null, CancellationToken.None);
    }

    public void Extract(string archivePath, string destinationFolder, string? password)
    {
        Directory.CreateDirectory(destinationFolder);
        using var x = SevenZipPacker.Open(archivePath, password);
        x.ExtractArchive(destinationFolder);
    }
}
