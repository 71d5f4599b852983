// Stand-in for the NuGet package SharpSevenZip: SharpSevenZipExtractor lists (`l -slt`), tests (`t`) and
// extracts (`x`) through the 7-Zip program. Split archives open from their first volume (.001).
using System.Collections.ObjectModel;
using System.Globalization;
using SharpSevenZip.Exceptions;

namespace SharpSevenZip;

public sealed class SharpSevenZipExtractor : SharpSevenZipBase, IDisposable
{
    private readonly string _archive;
    private readonly string _password;
    private ReadOnlyCollection<ArchiveFileInfo>? _data;

    public SharpSevenZipExtractor(string archiveFullName) : this(archiveFullName, "") { }

    public SharpSevenZipExtractor(string archiveFullName, string password)
    {
        if (!File.Exists(archiveFullName)) throw new ArgumentException("The specified archive file does not exist.", nameof(archiveFullName));
        _archive = Path.GetFullPath(archiveFullName);
        _password = password ?? "";
    }

    /// The entries of the archive. Throws SharpSevenZipArchiveException when the archive can't be read
    /// (not an archive, damaged, or its names are encrypted and the password is missing or wrong).
    public ReadOnlyCollection<ArchiveFileInfo> ArchiveFileData => _data ??= List();

    /// Integrity test of every entry: true when the archive is whole and, if encrypted, the password fits.
    public bool Check() => Run("t").ExitCode == 0;

    public void ExtractArchive(string directory)
    {
        var (exit, errors) = Run("x", "-o" + Path.GetFullPath(directory), "-y");
        if (exit != 0) throw new SharpSevenZipExtractionFailedException(SevenZipProgram.Describe(exit, errors));
    }

    public void Dispose() { }

    private ReadOnlyCollection<ArchiveFileInfo> List()
    {
        var entries = new List<ArchiveFileInfo>();
        var cur = new Dictionary<string, string>();
        void Flush()
        {
            if (cur.TryGetValue("Path", out var path))
                entries.Add(new ArchiveFileInfo
                {
                    FileName = path,
                    Size = ulong.TryParse(cur.GetValueOrDefault("Size"), NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : 0,
                    IsDirectory = cur.GetValueOrDefault("Folder") == "+" || cur.GetValueOrDefault("Attributes", "").StartsWith('D'),
                    Encrypted = cur.GetValueOrDefault("Encrypted") == "+",
                });
            cur.Clear();
        }
        var (exit, errors) = Run(line =>
        {
            int eq = line.IndexOf(" = ", StringComparison.Ordinal);
            string key = eq < 0 ? line.TrimEnd(' ', '=') : line[..eq];
            if (key == "Path") Flush();   // each entry's block begins with its path
            cur[key] = eq < 0 ? "" : line[(eq + 3)..];
        }, "l", "-slt", "-ba");
        if (exit != 0) throw new SharpSevenZipArchiveException("Invalid archive: " + SevenZipProgram.Describe(exit, errors));
        Flush();
        return entries.AsReadOnly();
    }

    private (int ExitCode, string Errors) Run(params string[] command) => Run(_ => { }, command);

    private (int ExitCode, string Errors) Run(Action<string> onLine, params string[] command)
    {
        var args = new List<string>(command) { "-bsp0", "-sccUTF-8", _archive };
        // 7-Zip asks for a password only when the archive needs one; with none given, the prompt meets an
        // empty input and fails at once.
        return SevenZipProgram.Run(args, _password.Length > 0 ? _password + "\n" : "", null, line => { onLine(line); return true; });
    }
}
