using System.IO.Compression;
using Velocity.Engine;
using Velocity.Services;
using Velocity.Services.WeltalioDrive;

namespace Velocity.Tests;

/// <summary>
/// Weltalio Drive as a destination, built as the scheduled runner builds it (DestinationFactory,
/// provider id "datomidrive"). The provider reaches Drive only through WeltalioDriveConnection, whose
/// storage token is exchanged for the licence's device token; this build can hold no licence, so every
/// call that needs Drive is refused before anything leaves the machine.
/// </summary>
[Collection("workspace")]
public sealed class WeltalioDriveProviderTests : EngineTestBase
{
    public WeltalioDriveProviderTests(WorkspaceFixture ws) : base(ws) { }

    [Fact]
    public async Task Backup_listing_restore_and_expiry_are_refused_without_an_activated_licence()
    {
        var dest = DestinationFactory.Build("datomidrive", new Dictionary<string, string> { ["repositoryRoot"] = "jobs" }, CompressionLevel.Optimal);
        var drive = Assert.IsType<WeltalioDriveStorageProvider>(dest.Provider);

        var run = Backup(dest);
        Assert.False(run.Success);
        Assert.Contains("not activated", run.Message);
        Assert.Equal("failed", Scalar("SELECT status FROM executions WHERE id=$id;", run.ExecutionId));

        var restore = Restore("jobs/files.7z", NewDir("restored"), provider: drive);
        Assert.False(restore.Success);
        Assert.Contains("not activated", restore.Message);
        Assert.Empty(Directory.GetFiles(Path.Combine(Dir, "restored")));
        Assert.Contains("not activated", Assert.Throws<InvalidOperationException>(() => drive.List("/", true)).Message);
        Assert.Contains("not activated", Assert.Throws<InvalidOperationException>(() => drive.Delete("jobs/files.7z")).Message);
        // Outside a run nothing is written, and a local set Drive cannot hold has no base there.
        Assert.Throws<NotSupportedException>(() => drive.OpenWrite("jobs/files.7z"));
        Assert.False(drive.HasBase(long.MaxValue));

        // The runner's gate sees the refusal as an error, and its reports back to Drive never throw.
        Assert.Null(await WeltalioDriveConnection.StatusAsync(TimeSpan.Zero));
        Assert.Contains("not activated", WeltalioDriveConnection.LastError);
        drive.ReportBackupRun(Job, "Files", isDatabase: false, executionId: run.ExecutionId, backupType: "full", success: false, message: run.Message, files: 0, bytes: 0);
        Assert.Null(drive.ReportRestoreStarted(new[] { "jobs/files.7z" }, run.ExecutionId, kind: 1, targetKind: 1, targetPath: "/tmp/x", summary: "1 archive", Job));
    }
}
