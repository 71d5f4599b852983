/*
 * Checks ReportsStore figures, the Excel export and the audit PDF against rows written by
 * SqliteJobWriter, SqliteExecutionRecorder and PerfStore, so every asserted count traces back to
 * the constructor. The constructor and Dispose pair swaps an empty workspace database in and the
 * shared one back out. Some tests add a job of their own, drive ScheduleAgent or SystemChecker, or
 * start pdftotext to read a rendered PDF back; belonging to the workspace collection keeps xUnit
 * from running them alongside other tests that use the same database.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Velocity.Engine;
using Velocity.Reports;
using Velocity.Services;
using Velocity.Services.Health;

namespace Velocity.Tests;

/// <summary>
/// Reports over a workspace of their own, seeded through the real recorder: two file-backup jobs with a
/// success and a failure each, and a restore. PerfStore writes to the workspace itself, so each test swaps
/// a fresh workspace in and puts the collection's one back afterwards.
/// </summary>
[Collection("workspace")]
public sealed class ReportsTests : IDisposable
{
    /// <summary>
    /// The collection's database waits under this name while these tests run on a fresh one.
    /// </summary>
    private readonly string _aside = VelocityPaths.WorkspaceDb + ".reportsaside";
    private readonly string _db = VelocityPaths.WorkspaceDb;
    private readonly long _alpha, _beta, _alphaOk, _alphaFail, _betaOk, _betaFail, _restore;
    /// <summary>
    /// The window runs from a day before construction to a day after, so every seeded row falls
    /// inside it and the daily trend spans three dates.
    /// </summary>
    private readonly DateTime _from = DateTime.UtcNow.AddDays(-1), _to = DateTime.UtcNow.AddDays(1);

    public ReportsTests()
    {
        // Moving the database out first lets Ensure create an empty schema at the same path.
        WorkspaceFixture.Move(_db, _aside);
        DatabaseBootstrap.Ensure();
        // With geo lookup off, building a report does not query an outside service about the run
        // context.
        SettingsStore.SetBool(_db, RunContextProbe.KeyGeoLookup, false);

        var w = new SqliteJobWriter(_db);
        var rec = new SqliteExecutionRecorder(_db);
        // Activity detail reads these back, taking the source from the paths JSON and the
        // destination from path.
        long Job(string name)
        {
            long id = w.CreateJob(new JobDraft
            {
                Name = name, DataKind = "file",
                Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["paths"] = "[{\"Path\":\"/srv/" + name + "\"}]" } }
            });
            w.SetDestination(id, new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["path"] = "/backups/" + name } }, "destination");
            return id;
        }
        // Records a completed run with a two-file manifest and an archive of the given size;
        // archive sizes feed the protected and storage totals.
        long Backup(long job, string archive, long size)
        {
            long e = rec.BeginExecution(job, size);
            rec.CompleteExecution(e, job, new ExecutionResult
            {
                BytesTotal = size, Elapsed = TimeSpan.FromSeconds(4), ManifestJson = "{\"Files\":{\"docs/a.txt\":{},\"docs/b.txt\":{}}}",
                Archive = new ArchiveResult { FileName = archive, FilePath = "/backups/" + archive, SizeBytes = size, Checksum = "ab12" }
            });
            return e;
        }
        // Records a run that failed with a message, which the failures page later sorts into a
        // category.
        long Failure(long job, string message)
        {
            long e = rec.BeginExecution(job, 0);
            rec.FailExecution(e, "failed", message);
            return e;
        }

        _alpha = Job("Alpha Files");
        _beta = Job("Beta Files");
        _alphaOk = Backup(_alpha, "alpha-full.7z", 3000);
        _alphaFail = Failure(_alpha, "Connection refused by ftp host");
        _betaOk = Backup(_beta, "beta-full.7z", 5000);
        _betaFail = Failure(_beta, "Disk full on /backups");
        _restore = rec.BeginRestore(_alpha);
        rec.CompleteRestore(_restore, _alpha, null, "", "/restore", new RestoreOutcome { Success = true, FilesRestored = 2, BytesRestored = 3000 });
        // This single sample is the only perf entry the activity detail shows.
        PerfStore.Sample(_alphaOk, _alpha, "archive", "Packing", force: true);
        // 52_428_800 bytes in 2000 ms is 26_214_400 bytes per second, which the detail view shows
        // as 25.0 MB/s.
        PerfStore.StageDone(_alphaOk, _alpha, "archive", "Packing", DateTime.UtcNow.ToString("o"), 2000, 52_428_800);
    }

    public void Dispose()
    {
        // Pooled connections keep the database files open; clearing them lets the deletes succeed.
        SqliteConnection.ClearAllPools();
        // The empty suffix deletes the database itself, then the WAL and shared-memory files go.
        foreach (var s in new[] { "", "-wal", "-shm" }) File.Delete(_db + s);
        WorkspaceFixture.Move(_aside, _db);
    }

    [Fact]
    public void Dashboard_trend_report_pages_failures_and_activity_detail_count_the_recorded_runs()
    {
        var store = new ReportsStore();

        // Under a Buddhist-calendar culture the range text must still match the stored Gregorian stamps.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        DashboardKpis k;
        List<TrendDay> trend;
        // Both calls run under th-TH, and the culture is restored before any assertion can throw.
        try { (k, trend) = (store.GetDashboard(_from, _to), store.GetDailyTrend(_from, _to)); }
        finally { CultureInfo.CurrentCulture = culture; }
        // Two successes, two failures, each job failed once (so 2 failed jobs) and one restore; 2
        // of 4 backups gives 50 %.
        Assert.Equal((2, 2, 2, 1), (k.BackupSuccess, k.BackupFailed, k.FailedJobs, k.Restores));
        Assert.Equal(50d, k.SuccessRatePct);
        // The 3000 + 5000 bytes of archives count as both protected and stored.
        Assert.Equal((8000L, 8000L), (k.ProtectedBytes, k.StorageUsedBytes));

        // Yesterday, today and tomorrow each get a row, and only today's has runs.
        Assert.Equal(3, trend.Count);
        var today = Assert.Single(trend, d => d.Total > 0);
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), today.Date);
        Assert.Equal((2, 2), (today.Success, today.Failed));

        // Every page must have rows whose width matches its headers.
        var pages = new[] { "activity", "backup", "restore", "endpoints", "storage", "security", "compliance", "failures", "performance", "summary" }
            .ToDictionary(key => key, key => store.GetReport(key, _from, _to));
        foreach (var (key, page) in pages)
        {
            Assert.True(page.Rows.Count > 0, key);
            Assert.All(page.Rows, r => Assert.Equal(page.Headers.Length, r.Length));
        }
        // Activity lists the four backup runs plus the restore, and the restore's id is among its
        // row keys.
        Assert.Equal(5, pages["activity"].Rows.Count);
        Assert.Contains(_restore, pages["activity"].RowKeys);
        Assert.Equal(4, pages["backup"].Rows.Count);
        Assert.Equal("Message", pages["backup"].Headers[^1]);
        // The failure message is the last column of the backup page.
        Assert.Contains(pages["backup"].Rows, r => (string)r[^1] == "Disk full on /backups");
        Assert.Equal("Restored 2 file(s) to /restore", pages["restore"].Rows.Single()[^1]);
        // Storage and compliance show two rows each, and performance shows only the run with a
        // recorded stage.
        Assert.Equal(2, pages["storage"].Rows.Count);
        Assert.Equal(2, pages["compliance"].Rows.Count);
        Assert.Equal(_alphaOk, pages["performance"].RowKeys.Single());
        Assert.Equal("Executive Summary", pages["summary"].Title);
        // Subtitles describe the requested range rather than a fixed 30-day window.
        Assert.DoesNotContain(pages.Values, p => p.Subtitle.Contains("30 days", StringComparison.OrdinalIgnoreCase));

        var failures = pages["failures"];
        Assert.Equal(new long?[] { _betaFail, _alphaFail }.OrderBy(x => x), failures.RowKeys.OrderBy(x => x));
        // Column 4 holds a category taken from the message: disk wording for Beta's failure, a
        // refused connection for Alpha's.
        Assert.Equal("Disk / quota", failures.Rows[failures.RowKeys.IndexOf(_betaFail)][4]);
        Assert.Equal("Network / transport", failures.Rows[failures.RowKeys.IndexOf(_alphaFail)][4]);
        Assert.Contains(failures.Insights, i => i.StartsWith("2 failed runs across 2 jobs"));

        var d = store.GetActivityDetail(_alphaOk);
        Assert.Equal(("Alpha Files", "Success", "Files"), (d.Job, d.Status, d.ItemsKind));
        Assert.Equal(new[] { "docs/a.txt", "docs/b.txt" }, d.Items);
        Assert.Equal(("/srv/Alpha Files", "/backups/Alpha Files"), (d.Source, d.Destination));
        // A successful run has an empty failure reason, not null.
        Assert.Equal("", d.FailureReason);
        Assert.Single(d.Perf);
        Assert.Equal(("archive", "25.0 MB/s"), (d.Stages.Single().Stage, d.Stages.Single().Throughput));
        Assert.Equal("Connection refused by ftp host", store.GetActivityDetail(_alphaFail).FailureReason);
    }

    [Fact]
    public void A_run_the_agent_fails_for_good_shows_in_the_critical_and_recent_alerts_and_a_success_adds_none()
    {
        // A file in the way of the destination folder fails the run; attempt 3 is the last of the default three.
        var dir = Directory.CreateTempSubdirectory("vt-alert-").FullName;
        try
        {
            var w = new SqliteJobWriter(_db);
            long job = w.CreateJob(new JobDraft { Name = "Gamma Files", DataKind = "file",
                Source = new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["paths"] = "[{\"Path\":\"" + dir + "\"}]" } } });
            File.WriteAllText(Path.Combine(dir, "blocked"), "");
            // The destination path is the file just written, so the run cannot create a folder
            // there.
            w.SetDestination(job, new EndpointSpec { ProviderId = "local", Config = { ["path"] = Path.Combine(dir, "blocked") } }, "destination");
            // DrainOne is non-public, so it is called through reflection with the claimed spool
            // id, the job and attempt 3.
            void Drain()
            {
                RunSpool.Enqueue(_db, job, "high", "manual");
                typeof(ScheduleAgent).GetMethod("DrainOne", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(new ScheduleAgent(), new object[] { RunSpool.ClaimNext(_db)!.Value.id, job, 3 });
            }
            Drain();
            File.Delete(Path.Combine(dir, "blocked"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            Drain();   // this run succeeds and adds no alert
            Assert.Equal("success", new SqliteExecutionRecorder(_db).GetLatestExecution(job)!.Status);

            var store = new ReportsStore();
            var k = store.GetDashboard(_from, _to);
            // Only the first run's final failure raised an alert, giving one critical alert and
            // one new alert.
            Assert.Equal((1, 1), (k.CriticalAlerts, k.NewAlerts));
            var alert = Assert.Single(store.RecentAlerts());
            Assert.Equal(("failure", "Gamma Files: Run failed"), (alert.Level, alert.Title));
            Assert.NotEmpty(alert.Message);
            // The alert sparkline over the range sums to that one alert.
            Assert.Equal(1d, store.GetSparklines(_from, _to).Alerts.Sum());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_location_the_system_check_cannot_reach_counts_as_an_offline_endpoint()
    {
        // The seeded jobs' destinations (/backups/...) are not there; this one is.
        var w = new SqliteJobWriter(_db);
        // The job has no source; only its destination matters here.
        long job = w.CreateJob(new JobDraft { Name = "Temp Files", DataKind = "file" });
        w.SetDestination(job, new EndpointSpec { Kind = "file", ProviderId = "files", Config = { ["path"] = Path.GetTempPath() } }, "destination");

        // The system check probes each destination and records reachability, which the store then
        // reads.
        SystemChecker.Run();

        var store = new ReportsStore();
        // The dashboard's offline count is 2, and column 4 of the endpoints page holds two
        // 'Unreachable' rows and one 'Reachable' row.
        Assert.Equal(2, store.GetDashboard(_from, _to).OfflineEndpoints);
        var health = store.GetReport("endpoints", _from, _to).Rows.Select(r => (string)r[4]).ToList();
        Assert.Equal((2, 1), (health.Count(h => h == "Unreachable"), health.Count(h => h == "Reachable")));
    }

    [Fact]
    public void Report_pages_and_the_log_export_save_to_a_workbook_that_reads_back()
    {
        var page = new ReportsStore().GetReport("backup", _from, _to);
        // A unique name in the temp folder, deleted in finally.
        var path = Path.Combine(Path.GetTempPath(), "velocity-report-" + Guid.NewGuid().ToString("n") + ".xlsx");
        try
        {
            // As MainWindow.Reports exports a page, and as LogView exports its lines.
            ExcelExporter.Save(path,
                new ReportSheet { Name = page.Title, Title = "Velocity — " + page.Title, Subtitle = page.Subtitle, Headers = page.Headers, Rows = page.Rows },
                new ReportSheet
                {
                    Name = "Log", Title = "All logs", Subtitle = "2 entries", Headers = new[] { "Timestamp", "Level", "Category", "Message" },
                    Rows = new List<IReadOnlyList<object?>> { new[] { "2026-01-02 03:04:05", "ERROR", "upload", "refused" }, new object?[] { "2026-01-02 03:04:06", "INFO", "", 42 } }
                });

            // Each sheet has its title in row 1, headers in row 4 and data from row 5, as the cell
            // reads below show.
            using var wb = new XLWorkbook(path);
            Assert.Equal(new[] { "Backup Health", "Log" }, wb.Worksheets.Select(s => s.Name));
            var backup = wb.Worksheet("Backup Health");
            Assert.Equal("Velocity — Backup Health", backup.Cell(1, 1).GetString());
            Assert.Equal("Job", backup.Cell(4, 1).GetString());
            // Used rows minus the three non-data rows leave the four backup rows.
            Assert.Equal(4, backup.RowsUsed().Count() - 3);
            Assert.Contains(backup.Column(1).CellsUsed().Select(c => c.GetString()), s => s == "Beta Files");
            var log = wb.Worksheet("Log");
            Assert.Equal(("Message", "refused"), (log.Cell(4, 4).GetString(), log.Cell(5, 4).GetString()));
            // 42 was passed as a number, so it is stored as one and reads back as a double.
            Assert.Equal(42d, log.Cell(6, 4).GetDouble());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Audit_pdf_summary_and_detailed_hold_the_runs_and_the_record_digest_and_a_filter_leaves_others_out()
    {
        // Now in the report's fixed offset; the filter covers yesterday and today on that local
        // calendar.
        var ist = DateTime.UtcNow + AuditReport.IstOffset;
        AuditReportFilter Filter(AuditReportType type) => new() { ReportType = type, FromLocal = ist.Date.AddDays(-1), ToLocal = ist.Date };
        // The public-IP lookup is turned off, so building a report asks no address service.
        var ipService = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // The address setting points at a listener that never accepts; Pending staying false after
        // both builds shows that no connection was attempted.
        ipService.Start();
        SettingsStore.Set(_db, RunContextProbe.KeyIpEndpoint, "http://127.0.0.1:" + ((System.Net.IPEndPoint)ipService.LocalEndpoint).Port + "/");

        foreach (var type in new[] { AuditReportType.Summary, AuditReportType.Detailed })
        {
            var report = new AuditReportStore().Build(Filter(type), "tester");
            // Five runs: four backups and the restore.
            Assert.Equal(5, report.Runs.Count);
            var text = RenderText(report);
            // Names appear without their space because RenderText strips all white space.
            Assert.Contains("AlphaFiles", text);
            Assert.Contains("BetaFiles", text);
            // Each PDF prints the digest of its own report content.
            Assert.Contains(AuditPdfRenderer.ComputeContentDigest(report), text);
        }
        Assert.False(ipService.Pending());
        ipService.Stop();

        var only = Filter(AuditReportType.Detailed);
        // A job key limits the report to Alpha's success, failure and restore.
        only.JobKeys.Add(AuditReportFilter.JobKey(_alpha, "Alpha Files"));
        var alpha = new AuditReportStore().Build(only, "tester");
        Assert.Equal(3, alpha.Runs.Count);
        Assert.All(alpha.Runs, r => Assert.Equal(_alpha, r.JobId));
        var alphaText = RenderText(alpha);
        Assert.Contains("AlphaFiles", alphaText);
        Assert.DoesNotContain("BetaFiles", alphaText);
        Assert.Contains(AuditPdfRenderer.ComputeContentDigest(alpha), alphaText);
    }

    /// <summary>The PDF's text as pdftotext reads it, without white space (table cells wrap long values).</summary>
    private static string RenderText(AuditReport report)
    {
        // A unique temp name, removed in finally.
        var pdf = Path.Combine(Path.GetTempPath(), "velocity-audit-" + Guid.NewGuid().ToString("n") + ".pdf");
        try
        {
            var sha = AuditPdfRenderer.Render(report, pdf);
            // Render returns the SHA-256 of the written file as upper-case hex, which must match a
            // fresh hash of the bytes.
            Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(pdf))), sha);
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 5));
            // The bare name is resolved through PATH, and '-' sends the extracted text to standard
            // output.
            using var p = Process.Start(new ProcessStartInfo("pdftotext", new[] { pdf, "-" }) { RedirectStandardOutput = true })!;
            var text = p.StandardOutput.ReadToEnd();
            // ReadToEnd drains the output before the wait, so the child cannot stall on a full
            // pipe; the wait allows up to 60 seconds.
            Assert.True(p.WaitForExit(60_000));
            Assert.Equal(0, p.ExitCode);
            return string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        }
        finally { File.Delete(pdf); }
    }
}
