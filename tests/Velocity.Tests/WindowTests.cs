using Velocity.Engine;
using Velocity.Services;

namespace Velocity.Tests;

/// <summary>The rules under the window that load no WPF type: the status strip's queue and the storage
/// location a saved provider id builds.</summary>
public class WindowTests
{
    [Fact]
    public void Marquee_orders_by_priority_replaces_by_key_and_signals_only_real_changes()
    {
        var q = new MarqueeQueue();
        int changed = 0;
        q.Changed += () => changed++;

        q.Set(true, "idle", "All systems nominal", MarqueeSeverity.Info, 0);
        q.Publish("jobfail", "LAST RUN FAILED  ·  A", MarqueeSeverity.Critical, 70);
        q.Publish("license", "LICENSE  ·  no active license", MarqueeSeverity.Critical, 100);
        Assert.Equal(new[] { "license", "jobfail", "idle" }, q.Snapshot().Select(m => m.Key));

        // The producers republish every interval: the same message must not restart the strip.
        q.Publish("jobfail", "LAST RUN FAILED  ·  A", MarqueeSeverity.Critical, 70);
        q.Remove("missing");
        Assert.Equal(3, changed);

        q.Publish("jobfail", "LAST RUN FAILED  ·  2 jobs need attention", MarqueeSeverity.Critical, 70);
        q.Set(false, "idle", "All systems nominal", MarqueeSeverity.Info, 0);
        Assert.Equal(5, changed);
        Assert.Equal(new[] { "LICENSE  ·  no active license", "LAST RUN FAILED  ·  2 jobs need attention" },
            q.Snapshot().Select(m => m.Text));
    }

    [Theory]
    [InlineData("googledrive", StorageKind.GoogleDrive)]
    [InlineData("ftp", StorageKind.Ftp)]
    [InlineData("datomidrive", StorageKind.WeltalioDrive)]
    [InlineData("files", StorageKind.Local)]
    public void A_saved_location_builds_the_storage_of_its_provider(string providerId, StorageKind kind)
    {
        var cfg = new Dictionary<string, string> { ["host"] = "127.0.0.1", ["path"] = "/srv/backups", ["folder"] = "Velocity" };
        Assert.Equal(kind, DestinationFactory.BuildLocation(providerId, cfg).Kind);
    }
}
