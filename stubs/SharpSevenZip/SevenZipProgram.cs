// Stand-in for the NuGet package SharpSevenZip: runs the 7-Zip program (`7zz` from Debian's `7zip`, or `7z`
// from `p7zip-full`) where the real package would call the native 7z.dll. Passwords go in on standard input
// (7-Zip's own prompt), never on the command line.
using System.Diagnostics;
using System.Text;
using SharpSevenZip.Exceptions;

namespace SharpSevenZip;

internal static class SevenZipProgram
{
    private static readonly string[] Names = { "7zz", "7z" };
    private static string? _path;

    internal static string Path => _path ??= Locate()
        ?? throw new SharpSevenZipLibraryException("the 7-Zip program (7zz or 7z) was not found on PATH; install the Debian package 7zip");

    private static string? Locate()
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var n in Names)
            {
                var p = System.IO.Path.Combine(dir, n);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    /// Runs 7-Zip with <paramref name="args"/>; <paramref name="stdin"/> answers its password prompts (an
    /// empty stdin makes a prompt fail at once instead of waiting). Every piece of standard output, split at
    /// line breaks and the backspaces of its progress display, goes to <paramref name="onOutput"/>; returning
    /// false from it stops the program. Returns the exit code (-1 when stopped) and the error text.
    internal static (int ExitCode, string Errors) Run(IEnumerable<string> args, string stdin, string? workDir, Func<string, bool> onOutput)
    {
        var psi = new ProcessStartInfo(Path)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workDir ?? "",
        };
        psi.Environment["LC_ALL"] = "C.UTF-8";
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi)!;
        var errors = p.StandardError.ReadToEndAsync();
        try { p.StandardInput.Write(stdin); p.StandardInput.Close(); } catch (IOException) { }

        var piece = new StringBuilder();
        var buf = new char[4096];
        bool stopped = false;
        int n;
        while (!stopped && (n = p.StandardOutput.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n && !stopped; i++)
            {
                char c = buf[i];
                if (c != '\b' && c != '\r' && c != '\n') { piece.Append(c); continue; }
                if (piece.Length > 0 && !onOutput(piece.ToString())) stopped = true;
                piece.Clear();
            }
        if (!stopped && piece.Length > 0) stopped = !onOutput(piece.ToString());
        if (stopped) { try { p.Kill(true); } catch { } }
        p.WaitForExit();
        return (stopped ? -1 : p.ExitCode, errors.Result.Trim());
    }

    internal static string Describe(int exitCode, string errors) =>
        $"7-Zip exit code {exitCode}" + (errors.Length > 0 ? ": " + errors.Replace(Environment.NewLine, " ") : "");
}
