/*
 * Tests the alert mail sent after a run, end to end. A job with an alert address runs partly, and
 * the SMTP settings in its database are pointed at a TcpListener on a free loopback port.
 * EmailSender.SendJobAlert then sends, while ReceiveOneAsync acts as the server and collects the
 * DATA. ReceiveOneAsync is started before the synchronous send, because the sender needs the
 * greeting and replies to finish, and it is awaited only afterwards. Decode pulls out the subject
 * and the text parts so the outcome, the reason and the inline logo can be checked. A second test
 * covers TrySend against a refused port and against an empty configuration.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Velocity.Engine;
using Velocity.Services;

namespace Velocity.Tests;

/// <summary>
/// The alert mail after a run, sent to an SMTP listener the test runs on 127.0.0.1. The logos come from
/// the mail cache (seeded here), so no test reaches the vendor's site.
/// </summary>
[Collection("workspace")]
public sealed class EmailTests : IDisposable
{
    /// <summary>
    /// Bytes written as each seeded logo file; the assertions check only that an image part with
    /// the logo's Content-ID is attached, never these bytes.
    /// </summary>
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0 };
    private readonly WorkspaceFixture _ws;
    private readonly string _dir = Directory.CreateTempSubdirectory("vt-mail-").FullName;
    /// <summary>
    /// Holds only files this constructor created, so Dispose never deletes a logo that was already
    /// in the cache.
    /// </summary>
    private readonly List<string> _seeded = new();

    public EmailTests(WorkspaceFixture ws)
    {
        _ws = ws;
        var cache = Directory.CreateDirectory(Path.Combine(VelocityPaths.Root, "Cache", "mail")).FullName;
        foreach (var n in new[] { "logo_velocity.png", "dl.png" })
            if (!File.Exists(Path.Combine(cache, n))) { File.WriteAllBytes(Path.Combine(cache, n), Png); _seeded.Add(Path.Combine(cache, n)); }
    }

    public void Dispose()
    {
        // Cleanup errors are swallowed so that a file still held open cannot fail the test run.
        foreach (var f in _seeded) try { File.Delete(f); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>Accepts one SMTP session (no TLS, no AUTH) and hands back the message's DATA.</summary>
    private static async Task<string> ReceiveOneAsync(TcpListener listener)
    {
        // WaitAsync turns a sender that never connects into a timeout after 30 seconds instead of
        // a hung test.
        using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
        using var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client never waits
        // on a buffered response.
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 127.0.0.1 test SMTP");
        var data = new StringBuilder();
        // Every verb other than DATA and QUIT gets a 250 reply, so the session succeeds without
        // AUTH or STARTTLS. The loop ends on QUIT or when the client closes the stream and
        // ReadLineAsync returns null.
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go ahead");
                while (await reader.ReadLineAsync() is { } d && d != ".") data.Append(d.StartsWith("..") ? d[1..] : d).Append("\r\n");
                await writer.WriteLineAsync("250 queued");
            }
            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
            else await writer.WriteLineAsync(verb == "EHLO" ? "250 127.0.0.1" : "250 ok");
        }
        return data.ToString();
    }

    /// <summary>The subject and every text part, decoded (base64 or quoted-printable).</summary>
    private static (string subject, string text) Decode(string mime)
    {
        // Captures the Subject header together with any folded continuation lines, which begin
        // with CRLF followed by a space or tab.
        var subject = Regex.Match(mime, @"^Subject: ([^\r\n]*(?:\r\n[ \t][^\r\n]*)*)", RegexOptions.Multiline).Groups[1].Value;
        // Every base64 encoded-word is decoded, and the bytes of all of them are joined before
        // UTF-8 decoding. A multibyte character split across two words therefore comes out whole.
        // With no such word, the trimmed raw header text is used instead.
        var words = Regex.Matches(subject, @"=\?utf-8\?B\?([^?]*)\?=", RegexOptions.IgnoreCase).SelectMany(m => Convert.FromBase64String(m.Groups[1].Value)).ToArray();
        var text = new StringBuilder();
        foreach (Match part in Regex.Matches(mime, @"Content-Type: text/\w+;[^\r]*\r\n(?:[\w-]+: [^\r]*\r\n)*Content-Transfer-Encoding: (\S+)\r\n(?:[\w-]+: [^\r]*\r\n)*\r\n(.*?)\r\n--", RegexOptions.Singleline))
        {
            var body = part.Groups[2].Value;
            // Base64 bodies have their whitespace stripped before decoding. Anything else is read
            // as quoted-printable: soft breaks are removed, each uppercase =XX becomes one byte,
            // and the bytes are read as UTF-8. For example, =C3=A9 becomes bytes C3 A9, which
            // decodes to é.
            text.Append(part.Groups[1].Value.Equals("base64", StringComparison.OrdinalIgnoreCase)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")))
                : Encoding.UTF8.GetString(Regex.Replace(body.Replace("=\r\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString())
                    .Select(c => (byte)c).ToArray()));
        }
        return (words.Length > 0 ? Encoding.UTF8.GetString(words) : subject.Trim(), text.ToString());
    }

    [Fact]
    public async Task A_partial_backup_mails_the_job_its_outcome_and_why_to_the_jobs_alert_address()
    {
        var db = _ws.NewDb();
        var w = new SqliteJobWriter(db);
        long job = w.CreateJob(new JobDraft { Name = "Mail job", DataKind = "file" });
        w.SetAlertEmail(job, "ops@example.test");
        Directory.CreateDirectory(Path.Combine(_dir, "docs"));
        File.WriteAllText(Path.Combine(_dir, "docs", "a.txt"), "alpha");
        // This path is never created, so the run records it as a missing source and ends partial
        // instead of failing.
        var missing = Path.Combine(_dir, "missing");
        // Each call runs a full backup of the given folders into dest. The recorder and the run
        // log write into db, the same database the EmailSender below is built on.
        RunOutcome Run(params string[] folders) => new BackupEngine().Run(new BackupRequest
        {
            JobId = job, JobName = "Mail job", ArchiveBaseName = "mail", BackupType = "full",
            Source = new MultiPathSource(folders.Select(f => new MultiPathSource.Entry { Path = f }).ToList(), "", ""),
            Destination = new ZipLocalDestination(Path.Combine(_dir, "dest")), Recorder = new SqliteExecutionRecorder(db),
            Log = new SqliteRunLog(db), Snapshot = new NullSnapshotProvider(),
        }, null, CancellationToken.None);
        var run = Run(Path.Combine(_dir, "docs"), missing);
        Assert.True(run.Success && run.Partial, run.Message);

        // Port 0 makes the OS pick a free port, which is read back from LocalEndpoint for the SMTP
        // settings.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        SettingsStore.Set(db, "email.smtp.host", "127.0.0.1");
        SettingsStore.Set(db, "email.smtp.port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        // TLS is off because ReceiveOneAsync speaks only plain SMTP.
        SettingsStore.SetBool(db, "email.smtp.tls", false);
        SettingsStore.Set(db, "email.sender", "velocity@example.test");
        var received = ReceiveOneAsync(listener);

        // The test expects null from a send that reached the listener.
        Assert.Null(new EmailSender(db).SendJobAlert(job, true, ""));

        var mime = await received;
        var (subject, text) = Decode(mime);
        Assert.Equal("[Velocity] Backup partially completed — Mail job", subject);
        Assert.Contains("To: ops@example.test", mime);
        Assert.Contains("WHY: 1 item(s) could not be backed up; everything else was backed up.", text);
        Assert.Contains($"  - {missing} : Not found (configured source folder not found)", text);
        Assert.Contains("A source the job names no longer exists", text);
        Assert.Contains("cid:velocity-logo", text);
        // The logo must be an inline image part whose Content-ID matches the cid: reference found
        // in the text.
        Assert.Matches(@"Content-Type: image/png[^\r]*\r\n(?:[\w-]+: [^\r]*\r\n)*Content-ID: <velocity-logo>", mime);

        // A run that backed up nothing says so.
        Assert.True(Run(missing).Partial);
        // A second session on the same listener receives the alert for the run that named only the
        // missing folder.
        received = ReceiveOneAsync(listener);
        Assert.Null(new EmailSender(db).SendJobAlert(job, true, ""));
        Assert.Contains("WHY: Nothing was backed up — no files could be read from the source.", Decode(await received).text);
    }

    [Fact]
    public void TrySend_reports_a_refused_connection()
    {
        // Starting and then stopping a listener yields a port that was free moments ago and now
        // has nothing listening, so the connection is refused.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var cfg = new EmailSender.SmtpConfig { Host = "127.0.0.1", Port = port, Sender = "velocity@example.test", UseTls = false };

        var (ok, error) = EmailSender.TrySend(cfg, "ops@example.test", "test", "body");

        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(error));
        // An empty SmtpConfig must give exactly this fixed failure tuple.
        Assert.Equal((false, "SMTP is not configured."), EmailSender.TrySend(new EmailSender.SmtpConfig(), "ops@example.test", "test", "body"));
    }
}
