// Stand-in for the NuGet package SharpSevenZip: SharpSevenZipCompressor packs through the 7-Zip program.
// The archive entry names of a file dictionary are laid out as symbolic links to the source files in a
// private folder under TempFolderPath, which 7-Zip packs following the links (the files' data and times).
using System.Globalization;
using System.Text.RegularExpressions;
using SharpSevenZip.EventArguments;
using SharpSevenZip.Exceptions;

namespace SharpSevenZip;

public sealed class SharpSevenZipCompressor : SharpSevenZipBase
{
    private static readonly Regex ProgressLine = new(@"^\s*(\d{1,3})%(?:\s+\d+)?(?:\s+[+U]\s(.+))?", RegexOptions.Compiled);

    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;

    /// Encrypt the archive headers (the entry names), given a password.
    public bool EncryptHeaders { get; set; }

    /// Size in bytes of each volume (archive.001, .002, …); 0 for one archive.
    public long VolumeSize { get; set; }

    public string TempFolderPath { get; set; } = Path.GetTempPath();

    public event EventHandler<FileNameEventArgs>? FileCompressionStarted;
    public event EventHandler<ProgressEventArgs>? Compressing;

    /// Packs the dictionary (archive entry name → file name; a null file name makes a directory entry) into
    /// a new 7z archive. A handler that sets Cancel on FileCompressionStarted stops it and no archive stays.
    public void CompressFileDictionary(IDictionary<string, string> fileDictionary, string archiveName, string password = "")
    {
        var archive = Path.GetFullPath(archiveName);
        var tree = Path.Combine(Path.GetFullPath(TempFolderPath), "s7z_" + Guid.NewGuid().ToString("n"));
        var list = tree + ".lst";
        Directory.CreateDirectory(tree);
        try
        {
            var tops = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var kv in fileDictionary)
            {
                var entry = kv.Key.Replace('\\', '/').TrimStart('/');
                var at = Path.GetFullPath(Path.Combine(tree, entry));
                if (!at.StartsWith(tree + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new SharpSevenZipCompressionFailedException("archive entry name leaves the archive: " + kv.Key);
                tops.Add(entry.Split('/')[0]);
                if (kv.Value == null) { Directory.CreateDirectory(at); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(at)!);
                File.CreateSymbolicLink(at, Path.GetFullPath(kv.Value));
            }
            File.WriteAllLines(list, tops);
            if (File.Exists(archive)) File.Delete(archive);

            bool encrypt = !string.IsNullOrEmpty(password);
            var args = new List<string> { "a", "-t7z", "-mx" + Mx(CompressionLevel), "-bsp1", "-bso0", "-sccUTF-8", "-scsUTF-8", "-y", "-w" + TempFolderPath };
            if (encrypt) args.Add("-p");
            if (encrypt && EncryptHeaders) args.Add("-mhe=on");
            if (VolumeSize > 0) args.Add("-v" + VolumeSize.ToString(CultureInfo.InvariantCulture) + "b");
            args.Add(archive);
            args.Add("@" + list);

            string? current = null;
            byte percent = 0;
            var (exit, errors) = SevenZipProgram.Run(args, encrypt ? password + "\n" + password + "\n" : "", tree, line =>
            {
                var m = ProgressLine.Match(line);
                if (!m.Success) return true;
                var now = (byte)Math.Min(100, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                if (now != percent) Compressing?.Invoke(this, new ProgressEventArgs(now));
                percent = now;
                var file = m.Groups[2].Success ? m.Groups[2].Value.TrimEnd() : null;
                if (file == null || file == current) return true;
                current = file;
                var e = new FileNameEventArgs(file, now);
                FileCompressionStarted?.Invoke(this, e);
                return !e.Cancel;
            });
            if (exit == -1) { DeleteOutput(archive); return; }
            if (exit != 0) { DeleteOutput(archive); throw new SharpSevenZipCompressionFailedException(SevenZipProgram.Describe(exit, errors)); }
        }
        finally
        {
            try { Directory.Delete(tree, true); } catch { }
            try { File.Delete(list); } catch { }
        }
    }

    private static int Mx(CompressionLevel level) => level switch
    {
        CompressionLevel.None => 0,
        CompressionLevel.Fast => 1,
        CompressionLevel.Low => 3,
        CompressionLevel.Normal => 5,
        CompressionLevel.High => 7,
        _ => 9,
    };

    // The archive, or its volumes archive.001, .002, …
    private static void DeleteOutput(string archive)
    {
        try
        {
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(archive)!, Path.GetFileName(archive) + "*"))
                if (f == archive || Regex.IsMatch(f.Substring(archive.Length), @"^\.\d{3,}$")) File.Delete(f);
        }
        catch { }
    }
}
