/*
 * Backs up to and restores from an FTP server that each test instance starts as a Python pyftpdlib
 * child process rooted in a temp folder. The constructor reads the port the script prints once it
 * is listening. Dispose kills the process before the base class removes the folders. The test
 * uploads an encrypted, split full backup and an incremental, resolves their chain over FTP, and
 * checks that only the right password restores it.
 */
using System.Diagnostics;
using Velocity.Engine;

namespace Velocity.Tests;

/// <summary>File backups through FtpStorageProvider to a pyftpdlib server (Debian python3-pyftpdlib) on 127.0.0.1.</summary>
[Collection("workspace")]
public sealed class FtpTests : EngineTestBase
{
    private const string Server =
        "import sys\n" +
        "from pyftpdlib.authorizers import DummyAuthorizer\n" +
        "from pyftpdlib.handlers import FTPHandler\n" +
        "from pyftpdlib.servers import FTPServer\n" +
        "a = DummyAuthorizer(); a.add_user('velocity', 'secret', sys.argv[1], perm='elradfmwMT')\n" +
        "FTPHandler.authorizer = a\n" +
        "s = FTPServer(('127.0.0.1', 0), FTPHandler)\n" +
        "print(s.address[1], flush=True)\n" +
        "s.serve_forever()\n";

    private readonly Process _server;
    private readonly int _port;

    public FtpTests(WorkspaceFixture ws) : base(ws)
    {
        // The absolute python3 path is used when it exists; otherwise the name is looked up on
        // PATH.
        var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
        _server = Process.Start(new ProcessStartInfo(python) { ArgumentList = { "-c", Server, NewDir("ftproot") }, RedirectStandardOutput = true })!;
        // Blocks for at most 30 seconds on the server's first output line. Because the script
        // binds port 0, that line is the port the OS chose.
        var line = _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        _port = int.Parse(line!);
    }

    public override void Dispose()
    {
        try { _server.Kill(); _server.WaitForExit(10_000); } catch { }
        base.Dispose();
    }

    [Fact]
    public void A_split_full_and_an_incremental_go_up_and_their_chain_restores_from_the_server_with_its_password_only()
    {
        using var ftp = new FtpStorageProvider("127.0.0.1", _port, "velocity", "secret");
        var dest = new ZipLocalDestination(ftp, "/jobs/files", password: "s3cret", encryptFileNames: true, chunkBytes: 64 * 1024);

        var full = Backup(dest);
        Put("docs/a.txt", "alpha, longer now"u8.ToArray());
        Remove("pics/c.jpg");
        var inc = Backup(dest, "incremental");

        Assert.True(full.Success && inc.Success, full.Message + inc.Message);
        var day = "/jobs/files/" + DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal(day + "/files.7z.001", full.ArchivePath);
        // The second archive of the same day gets a (1) suffix instead of overwriting the first.
        // Holding only a.txt, it is not split.
        Assert.Equal(day + "/files (1).7z", inc.ArchivePath);
        Assert.True(ftp.Exists(day + "/files.7z.003") && ftp.Exists(day + "/files (1).manifest.json"));

        var chain = SidecarChainResolver.Resolve(ftp, inc.ArchivePath);
        Assert.Equal(new[] { full.ArchivePath, inc.ArchivePath }, chain.ArchivePaths);
        // A wrong password fails for good (no retry) and leaves nothing in the target.
        var wrong = new RestoreEngine().RestoreChain(chain.ArchivePaths, NewDir("wrong"), null, CancellationToken.None, ftp, password: "wrong");
        Assert.True(!wrong.Success && wrong.Fatal, wrong.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Dir, "wrong")));
        var target = NewDir("restored");
        var restored = new RestoreEngine().RestoreChain(chain.ArchivePaths, target, null, CancellationToken.None, ftp, password: "s3cret");
        Assert.True(restored.Success, restored.Message);
        AssertTree(target);
    }
}
