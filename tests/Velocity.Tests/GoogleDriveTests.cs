/*
 * Runs the Drive storage provider against the GoogleDriveServer process. DriveStandIn starts that
 * process once per test class through IClassFixture, and the class's tests share it. The first
 * test makes two backups on one day and uses a new provider to check that folders were reused and
 * that both archives and the manifest exist. It then restores the first archive and deletes the
 * second. The second test checks overwriting, missing paths and a restore from an archive that
 * does not exist.
 */
using System.Diagnostics;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Velocity.Engine;

namespace Velocity.Tests;

/// <summary>Starts stubs/GoogleDriveServer (built beside the tests) on 127.0.0.1, a free port and a temp data folder, and stops it.</summary>
public sealed class DriveStandIn : IDisposable
{
    private readonly Process _server;
    private readonly string _data = Directory.CreateTempSubdirectory("vt-gdrive-").FullName;
    public string Url { get; }

    public DriveStandIn()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "GoogleDriveServer.dll");
        // Port 0 lets the server pick a free port. Its first stdout line announces the address,
        // and cutting the prefix leaves the base URL.
        _server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--port", "0", "--data", _data }, RedirectStandardOutput = true })!;
        var line = _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        Url = line!.Replace("listening on ", "");
    }

    /// <summary>A DriveService as GoogleDriveAuth builds it, but with its base URI on the stand-in and no sign-in.</summary>
    public DriveService Service() => new(new BaseClientService.Initializer { BaseUri = Url + "drive/v3/", ApplicationName = "Velocity.Tests" });

    public void Dispose()
    {
        try { _server.Kill(); _server.WaitForExit(10_000); } catch { }
        try { Directory.Delete(_data, true); } catch { }
    }
}

[Collection("workspace")]
public sealed class GoogleDriveTests : EngineTestBase, IClassFixture<DriveStandIn>
{
    private readonly DriveStandIn _drive;
    public GoogleDriveTests(WorkspaceFixture ws, DriveStandIn drive) : base(ws) => _drive = drive;

    [Fact]
    public void Backup_through_Drive_adopts_its_folders_and_restores()
    {
        // Each run builds a new provider on a new service, so any folder reuse must come from what
        // the server holds, not from a provider's cache.
        RunOutcome Run() => Backup(new ZipLocalDestination(new GoogleDriveStorageProvider(_drive.Service(), "Velocity"), "/jobs/files"));
        var first = Run();
        var second = Run();   // same day: the folders made by the first run are found again, not made twice
        Assert.True(first.Success && second.Success, first.Message + " / " + second.Message);
        // Two archives made on the same day must get distinct paths.
        Assert.NotEqual(first.ArchivePath, second.ArchivePath);

        // A fresh provider (empty folder cache) sees one base folder and one date folder holding both archives.
        using var drive = new GoogleDriveStorageProvider(_drive.Service(), "Velocity");
        var all = drive.List("/", recursive: true).ToList();
        // Single rather than Contains, so a duplicate folder created by the second run would fail
        // here.
        Assert.Single(all, e => e.IsDirectory && e.Path == "/jobs");
        Assert.Single(all, e => e.IsDirectory && e.Path == drive.GetDirectoryName(first.ArchivePath));
        Assert.Contains(all, e => e.Path == drive.ChangeExtension(first.ArchivePath, ".manifest.json"));
        var stat = drive.Stat(first.ArchivePath);
        Assert.True(stat is { IsDirectory: false, Length: > 0 } && drive.Exists(first.ArchivePath));

        var target = NewDir("restored");
        var restored = Restore(first.ArchivePath, target, provider: drive);
        Assert.True(restored.Success, restored.Message);
        AssertTree(target);

        drive.Delete(second.ArchivePath);
        Assert.False(drive.Exists(second.ArchivePath));
        Assert.True(drive.Exists(first.ArchivePath));
    }

    [Fact]
    public void A_replaced_file_reads_back_new_and_a_missing_path_is_reported()
    {
        using var drive = new GoogleDriveStorageProvider(_drive.Service(), "Velocity");
        void Put(string text)
        {
            using var s = drive.OpenWrite("/notes/n.json");
            s.Write(System.Text.Encoding.UTF8.GetBytes(text));
            ((ICommittableStream)s).Commit(CancellationToken.None);
        }
        Put("old");
        Put("new");
        using (var r = new StreamReader(drive.OpenRead("/notes/n.json"))) Assert.Equal("new", r.ReadToEnd());
        Assert.Single(drive.List("/notes", false));

        // A missing path gives null from Stat and an empty List, but OpenRead throws
        // FileNotFoundException. A restore from such a path fails with the file name in its
        // message.
        Assert.Null(drive.Stat("/nowhere/x.7z"));
        Assert.Empty(drive.List("/nowhere", true));
        Assert.Throws<FileNotFoundException>(() => drive.OpenRead("/notes/missing.7z"));
        var outcome = Restore("/notes/missing.7z", NewDir("restored"), provider: drive);
        Assert.False(outcome.Success);
        Assert.Contains("missing.7z", outcome.Message);
    }
}
