/*
 * Exercises the announcement command-line switches by invoking Program's non-public static methods
 * through reflection, the announcement image fetcher against a local HttpListener, and the app
 * lock. Every test reads and writes the machine-wide workspace database, so the class joins the
 * serialized "workspace" collection, whose fixture has already bootstrapped a fresh database. The
 * fetcher's attempt counter and LastFailure are static, so each image test calls ResetAttempts
 * first; otherwise counts from an earlier test would carry over.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Velocity.Licensing;
using Velocity.Services;

namespace Velocity.Tests;

/// <summary>
/// The announcement switches (Program.cs's own methods), the
/// image fetcher against an HTTP server on 127.0.0.1, and the app lock.
/// </summary>
[Collection("workspace")]
public class AnnouncementsAndLockTests
{
    /// <summary>
    /// The real workspace path, not a private copy, because the switches under test take no path
    /// argument.
    /// </summary>
    private static readonly string Db = VelocityPaths.WorkspaceDb;
    /// <summary>
    /// Eight fixed header bytes followed by 300 random bytes, so the body and its SHA-256 differ on
    /// every run.
    /// </summary>
    private static readonly byte[] Png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.Concat(RandomNumberGenerator.GetBytes(300)).ToArray();

    /// <summary>
    /// The fixture is accepted but not kept; the tests reach the database it bootstrapped through
    /// Db.
    /// </summary>
    public AnnouncementsAndLockTests(WorkspaceFixture ws) { }

    /// <summary>Serves /good.png, /page.html and /big.png (3 MiB, chunked) on 127.0.0.1 and counts the requests.</summary>
    private sealed class ImageServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Incremented with Interlocked on the serving task and read by the tests to count the
        /// requests that actually reached the server.
        /// </summary>
        public int Hits;
        public string Url { get; }

        public ImageServer()
        {
            // Binding port 0 makes the OS pick a free loopback port. The probe is stopped at once
            // so that HttpListener can register that port in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serving runs on a background task, so the constructor returns once the listener has
            // started.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose stops the listener, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref Hits);
                var path = ctx.Request.Url!.AbsolutePath;
                // Any path other than the two images gets an HTML body, which the tests use as the
                // non-image case.
                var body = path == "/good.png" ? Png
                    : path == "/big.png" ? Png.Concat(new byte[3 * 1024 * 1024]).ToArray()
                    : "<html>not here</html>"u8.ToArray();
                // The large body is sent chunked, so no Content-Length announces its 3 MiB plus
                // 308 bytes and its size shows only in the bytes read.
                if (path == "/big.png") ctx.Response.SendChunked = true;
                else ctx.Response.ContentLength64 = body.Length;
                // Write errors, such as a client closing the connection after refusing a body, are
                // swallowed so the loop keeps serving.
                try { await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length); ctx.Response.Close(); } catch { }
            }
        }

        public void Dispose() { _listener.Stop(); _listener.Close(); }
    }

    /// <summary>
    /// Inserts the announcement into the workspace, asserts that the upsert succeeded, and returns
    /// the record for the fetch calls.
    /// </summary>
    private static AnnouncementRecord Stored(string id, string? imageUrl = null, string? hash = null)
    {
        var a = new AnnouncementRecord { AnnouncementId = id, Headline = id, ImageUrl = imageUrl, ContentHash = hash };
        Assert.True(AnnouncementStore.Upsert(Db, a));
        return a;
    }

    /// <summary>
    /// Looks up a non-public static Program method by name and unboxes its bool result. A renamed
    /// method, or one that is not static, fails here with a null reference.
    /// </summary>
    private static bool Switch(string name) => (bool)typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    /// <summary>
    /// Returns how many of the settings, jobs and endpoints tables exist; 3 means all of them are
    /// present.
    /// </summary>
    private static long FullSchema()
    {
        using var c = VelocityDb.Open(Db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('settings', 'jobs', 'endpoints');";
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void Seed_status_undismiss_and_clear_switches_act_on_the_workspace_and_make_a_missing_one()
    {
        var aside = Db + ".testaside";
        // The real workspace is moved aside so the switches start with no database at all; the
        // finally block moves it back.
        WorkspaceFixture.Move(Db, aside);
        try
        {
            // No workspace database: --undismiss-announcements makes it with the full schema.
            Assert.True(Switch("UndismissAnnouncements"));
            Assert.Equal(3, FullSchema());

            // --seed-announcement; --announcement-status labels it ACTIVE and SELECTED.
            Assert.True(Switch("SeedAnnouncement"));
            var id = Assert.Single(AnnouncementStore.LoadAll(Db)).AnnouncementId;
            Assert.True(Switch("AnnouncementStatus"));
            // AnnouncementStatus reports through announcement-diagnostic.log beside the workspace
            // database, which the test reads back.
            var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Db)!, "announcement-diagnostic.log"));
            Assert.Contains($"{id}  [ACTIVE]", log);
            Assert.Contains("SELECTED: " + id, log);

            // The banner's dismiss, then --undismiss-announcements.
            AnnouncementStore.Dismiss(Db, id);
            Assert.True(Switch("UndismissAnnouncements"));
            // After undismissing, the same row is selectable again for the running client version.
            Assert.Equal(id, AnnouncementStore.SelectActive(Db, AppSettings.ClientVersion)?.AnnouncementId);

            // --clear-announcements removes the rows and the cached images.
            Directory.CreateDirectory(AnnouncementStore.ImageDir);
            File.WriteAllBytes(AnnouncementStore.CachedImagePath(id), Png);
            Assert.True(Switch("ClearAnnouncements"));
            Assert.Empty(AnnouncementStore.LoadAll(Db));
            Assert.Empty(Directory.GetFiles(AnnouncementStore.ImageDir));

            // No file exists at Db + ".none", so Move only deletes Db and its side files, because
            // it deletes every target before moving any source that exists.
            WorkspaceFixture.Move(Db + ".none", Db);   // removes the workspace database
            Assert.True(Switch("ClearAnnouncements"));
            Assert.Equal(3, FullSchema());
        }
        finally { WorkspaceFixture.Move(aside, Db); }
    }

    [Fact]
    public async Task Image_fetch_caches_a_good_image_and_refuses_a_wrong_hash_a_non_image_and_an_oversized_body()
    {
        using var server = new ImageServer();
        AnnouncementImageFetcher.ResetAttempts();

        // The expected hash is the upper-case hex SHA-256 of exactly the bytes the server sends.
        var good = Stored("img-good", server.Url + "good.png", Convert.ToHexString(SHA256.HashData(Png)));
        Assert.True(await AnnouncementImageFetcher.FetchAsync(Db, good), AnnouncementImageFetcher.LastFailure);
        var row = AnnouncementStore.LoadAll(Db).Single(a => a.AnnouncementId == "img-good");
        Assert.Equal(AnnouncementStore.CachedImagePath("img-good"), row.LocalPath);
        Assert.Equal(Png, File.ReadAllBytes(row.ResolvedImagePath!));
        Assert.Null(AnnouncementImageFetcher.LastFailure);

        // For each refused case, the failure text starts with the announcement id and the reason,
        // and the stored row keeps no image.
        foreach (var (id, path, hash, why) in new[]
                 {
                     ("img-hash", "good.png", new string('0', 64), "wrong hash"),
                     ("img-html", "page.html", null, "not an image"),
                     ("img-big", "big.png", null, "too large"),
                 })
        {
            Assert.False(await AnnouncementImageFetcher.FetchAsync(Db, Stored(id, server.Url + path, hash)));
            Assert.Contains(id + ": " + why, AnnouncementImageFetcher.LastFailure);
            Assert.False(AnnouncementStore.LoadAll(Db).Single(a => a.AnnouncementId == id).HasImage);
        }
    }

    [Fact]
    public async Task Image_attempts_run_out_until_reset_and_the_diagnosis_uses_none()
    {
        using var server = new ImageServer();
        AnnouncementImageFetcher.ResetAttempts();
        var a = Stored("img-tries", server.Url + "page.html");

        // This runs one call past MaxAttempts. The last call must be refused without a request, so
        // Hits stops at MaxAttempts.
        for (var i = 0; i < AnnouncementImageFetcher.MaxAttempts + 1; i++)
            Assert.False(await AnnouncementImageFetcher.FetchAsync(Db, a));
        Assert.Equal(AnnouncementImageFetcher.MaxAttempts, server.Hits);
        Assert.Contains("attempts used up", AnnouncementImageFetcher.LastFailure);

        // The Hits total of MaxAttempts + 1 checked after the next fetch shows that the diagnosis
        // made its own request. The fetch after it is still refused, so the diagnosis consumed no
        // attempt.
        var report = await AnnouncementImageFetcher.DiagnoseAsync(a.ImageUrl, null);
        Assert.Contains($"{AnnouncementImageFetcher.MaxAttempts} of {AnnouncementImageFetcher.MaxAttempts} used", report);
        Assert.Contains("RESULT: refused - not an image", report);
        Assert.False(await AnnouncementImageFetcher.FetchAsync(Db, a));
        Assert.Equal(AnnouncementImageFetcher.MaxAttempts + 1, server.Hits);

        // ResetAttempts restores the budget, and the next fetch reaches the server again.
        AnnouncementImageFetcher.ResetAttempts();
        Assert.False(await AnnouncementImageFetcher.FetchAsync(Db, a));
        Assert.Equal(AnnouncementImageFetcher.MaxAttempts + 2, server.Hits);
    }

    [Fact]
    public void App_lock_is_a_salted_hash_that_verifies_and_a_cleared_lock_lets_the_start_through()
    {
        // Starts without a lock, because the setting lives in the shared workspace and may remain
        // from another run.
        AppLock.Clear();
        Assert.False(AppLock.IsSet());

        AppLock.Set("correct horse");
        Assert.True(AppLock.IsSet());
        Assert.True(AppLock.Verify("correct horse"));
        Assert.False(AppLock.Verify("Correct horse"));
        Assert.False(AppLock.Verify(""));
        // The stored setting must not contain the password itself.
        var stored = SettingsStore.Get(Db, "security.app_lock")!;
        Assert.DoesNotContain("correct horse", stored);
        // Setting the same password again must store a different value, which shows a fresh salt
        // on every Set.
        AppLock.Set("correct horse");
        Assert.NotEqual(stored, SettingsStore.Get(Db, "security.app_lock"));
        AppLock.Set("");                                   // blank keeps the lock
        Assert.True(AppLock.Verify("correct horse"));

        AppLock.Clear();
        Assert.False(AppLock.IsSet());                     // App.PassAppLock lets the start through
        Assert.False(AppLock.Verify("correct horse"));
    }
}
