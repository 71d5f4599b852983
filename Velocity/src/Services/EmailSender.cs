using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Velocity.Services
{
    /// <summary>
    /// Sends alert email after a backup or restore run, using SMTP settings saved from
    /// Settings -> Email.
    ///
    /// The message is a multipart email with a branded HTML part (status banner, job name,
    /// source -> destination routing, run details, archives, notes, and the reason on a
    /// partial/failed run) plus a plain-text alternative. The logos are embedded as inline
    /// images (content-ID "cid" references) when they can be fetched.
    /// </summary>
    public sealed class EmailSender
    {
        private const int    DefaultPort      = 587;
        private const bool   DefaultTls       = true;
        private const string SmtpPasswordRef  = "email.smtp.password";

        private const string ProductName  = "Velocity";
        private const string CompanyName  = "CalbeTor";
        private const string BrandSite    = "https://vendor.example";
        private const string SupportUrl   = "https://support.vendor.example/portal";

        // Logos. They are embedded inline and referenced with cid: when they can be fetched;
        // otherwise the remote URL is used, and the "ALT" text still reads "Velocity" and "CalbeTor".
        private const string VelocityLogoUrl   = "https://vendor.example/assets/img/logo_velocity.png";
        private const string CalbeTorLogoUrl  = "https://vendor.example/assets/img/dl.png?v=1788501116";
        private const string VelocityCid   = "velocity-logo";
        private const string CalbeTorCid  = "calbetor-logo";

        private readonly string _dbPath;

        /// <summary>
        /// A null path means the workspace database, the same default LoadConfig uses.
        /// </summary>
        public EmailSender(string? dbPath = null)
        {
            _dbPath = dbPath ?? VelocityPaths.WorkspaceDb;
        }

        // ------------------------------------------------------------------
        //  Configuration
        // ------------------------------------------------------------------

        /// <summary>
        /// Loads the SMTP settings the user saved on the Settings -> Email page. The password lives
        /// in the credential store (keyed "email.smtp.password"), the rest in user_settings.
        /// </summary>
        public static SmtpConfig LoadConfig(string? dbPath = null)
        {
            string db = dbPath ?? VelocityPaths.WorkspaceDb;

            string password = "";
            // Any failure reading the credential store leaves the password empty. The config is
            // still usable, because IsUsable does not check credentials.
            try { password = CredentialStore.Get(SmtpPasswordRef) ?? ""; } catch { }

            string host   = (SettingsStore.Get(db, "email.smtp.host",   "") ?? "").Trim();
            string sender = (SettingsStore.Get(db, "email.sender",      "") ?? "").Trim();
            string user   = (SettingsStore.Get(db, "email.smtp.user",   "") ?? "").Trim();
            // Empty, non-numeric, zero or negative ports all fall back to 587.
            int port = int.TryParse(SettingsStore.Get(db, "email.smtp.port", ""), out int p) && p > 0 ? p : DefaultPort;
            bool tls;
            // An unreadable tls setting falls back to TLS on instead of failing the load.
            try { tls = SettingsStore.GetBool(db, "email.smtp.tls", DefaultTls); } catch { tls = DefaultTls; }

            return new SmtpConfig
            {
                Host = host, Port = port, Sender = sender,
                User = user, Password = password, UseTls = tls,
            };
        }

        /// <summary>
        /// Reads the settings and credential store on every access, and nothing is cached.
        /// </summary>
        public bool IsConfigured => LoadConfig(_dbPath).IsUsable;

        /// <summary>Sends a single-part test/ad-hoc message. Returns (ok, error).</summary>
        public static (bool ok, string? error) TrySend(SmtpConfig cfg, string to, string subject, string body, bool isHtml = false)
        {
            // Checked before any message is built, so an unconfigured sender never opens a
            // connection.
            if (cfg == null || !cfg.IsUsable) return (false, "SMTP is not configured.");
            if (string.IsNullOrWhiteSpace(to)) return (false, "No recipient address.");
            try
            {
                using MailMessage msg = new MailMessage
                {
                    From             = new MailAddress(cfg.Sender, $"{ProductName} Enterprise Backup Suite"),
                    Subject          = subject,
                    Body             = body,
                    IsBodyHtml       = isHtml,
                    BodyEncoding     = Encoding.UTF8,
                    SubjectEncoding  = Encoding.UTF8,
                };
                AddRecipients(msg, to);
                using SmtpClient client = BuildClient(cfg);
                client.Send(msg);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Nothing is thrown to the caller. This also covers a malformed sender address,
                // which the MailAddress constructor rejects.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Sends a richer message: a plain-text alternative, an HTML alternative, and optional
        /// inline images (embedded in the HTML part via content-ID). Adds the images only to the
        /// HTML part, and always keeps a plain-text part so the message degrades cleanly.
        /// </summary>
        public static (bool ok, string? error) TrySendRich(
            SmtpConfig cfg, string to, string subject, string html, string text,
            IEnumerable<InlineImage>? images)
        {
            if (cfg == null || !cfg.IsUsable) return (false, "SMTP is not configured.");
            if (string.IsNullOrWhiteSpace(to)) return (false, "No recipient address.");

            // Inline-image streams stay open for the whole Send: the smtp client reads them
            // lazily while transmitting the MIME body, so disposing early sends broken logos.
            var opened = new List<Stream>();
            try
            {
                using var msg = new MailMessage
                {
                    From = new MailAddress(cfg.Sender, $"{ProductName} Enterprise Backup Suite"),
                    Subject = subject,
                    SubjectEncoding = Encoding.UTF8,
                    BodyEncoding = Encoding.UTF8,
                };
                AddRecipients(msg, to);

                AlternateView plain = AlternateView.CreateAlternateViewFromString(text ?? "", Encoding.UTF8, MediaTypeNames.Text.Plain);
                AlternateView htmlView = AlternateView.CreateAlternateViewFromString(html ?? "", Encoding.UTF8, MediaTypeNames.Text.Html);

                if (images != null)
                {
                    foreach (var img in images)
                    {
                        // Null or empty images are skipped, so an empty LinkedResource is never
                        // attached.
                        if (img is null || img.Bytes is null || img.Bytes.Length == 0) continue;
                        var stream = new MemoryStream(img.Bytes);
                        opened.Add(stream);
                        var lr = new LinkedResource(stream, img.MediaType)
                        {
                            ContentId = img.ContentId,
                            TransferEncoding = TransferEncoding.Base64,
                        };
                        // Give the resource a sensible filename so strict clients render it inline.
                        lr.ContentType.Name = img.ContentId + (img.MediaType == "image/jpeg" ? ".jpg" : ".png");
                        htmlView.LinkedResources.Add(lr);
                    }
                }

                // In multipart/alternative the last part is the preferred one. The HTML view is
                // added after the plain one so clients that can render HTML pick it, and the rest
                // fall back to text.
                msg.AlternateViews.Add(plain);
                msg.AlternateViews.Add(htmlView);

                using var client = BuildClient(cfg);
                client.Send(msg);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            finally
            {
                // Runs on success and on failure alike. Disposing a MemoryStream a second time
                // does nothing, so it does not matter whether the message's own disposal has
                // already closed it.
                foreach (var s in opened) { try { s.Dispose(); } catch { } }
            }
        }

        private static void AddRecipients(MailMessage msg, string to)
        {
            // Splits on ';' or ',' and drops blank entries. Example: "a@x; ,b@y" gives two
            // recipients. A malformed address makes To.Add throw, and the callers return that as
            // the error text.
            foreach (string part in to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string addr = part.Trim();
                if (addr.Length > 0) msg.To.Add(addr);
            }
            // Reached when the string is only separators and spaces, for example " ; , ". That
            // input passes the callers' whitespace check but yields no address.
            if (msg.To.Count == 0) throw new FormatException("No valid recipient address.");
        }

        /// <summary>
        /// With no user name the client authenticates as the process account's default network
        /// credentials, not anonymously. The timeout is in milliseconds: 20000 is 20 seconds per
        /// Send.
        /// </summary>
        private static SmtpClient BuildClient(SmtpConfig cfg) => new SmtpClient(cfg.Host, cfg.Port)
        {
            EnableSsl      = cfg.UseTls,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Credentials = string.IsNullOrEmpty(cfg.User)
                ? CredentialCache.DefaultNetworkCredentials
                : new NetworkCredential(cfg.User, cfg.Password),
            Timeout = 20000,
        };

        // ==================================================================
        //  Alerts
        // ==================================================================

        /// <summary>
        /// Sends the post-run notification for one execution. The message reports the real
        /// OUTCOME — success, partial, failed, cancelled or interrupted — and for anything short
        /// of a clean success it explains why. Returns null when nothing went wrong (or no alert
        /// address is set), otherwise a description of the problem.
        /// </summary>
        public string? SendJobAlert(long jobId, bool success, string message)
        {
            RunReport rep;
            try { rep = Gather(jobId); }
            catch (Exception ex) { return "alert lookup failed: " + ex.Message; }

            // The job's own alert address wins. The schedule address is used only when the job has
            // none. When neither is set, alerts are off for this job and null is returned, not an
            // error.
            string? to = !string.IsNullOrWhiteSpace(rep.JobAlert) ? rep.JobAlert : rep.ScheduleAlert;
            if (string.IsNullOrWhiteSpace(to)) return null;

            var cfg = LoadConfig(_dbPath);
            if (!cfg.IsUsable) return "alert email to " + to + " skipped — SMTP is not configured.";

            // The run-level message wins; the caller's message fills in when the run recorded none.
            if (string.IsNullOrWhiteSpace(rep.Message) && !string.IsNullOrWhiteSpace(message)) rep.Message = message;

            // The stored status decides the outcome. The success flag only matters when the status
            // is empty or unrecognised.
            Outcome outcome = ResolveOutcome(rep.Status, success);
            string noun = rep.IsRestore ? "Restore" : "Backup";

            // A SUCCESS must not read "Backup Failed"; and a partial run is neither, so it gets its
            // own headline rather than being forced into a binary.
            string subject;
            switch (outcome)
            {
                case Outcome.Success:     subject = $"[Velocity] {noun} successful — {rep.JobName}"; break;
                case Outcome.Partial:     subject = $"[Velocity] {noun} partially completed — {rep.JobName}"; break;
                case Outcome.Cancelled:   subject = $"[Velocity] {noun} cancelled — {rep.JobName}"; break;
                case Outcome.Interrupted: subject = $"[Velocity] {noun} interrupted — {rep.JobName}"; break;
                default:                  subject = $"[Velocity] {noun} FAILED — {rep.JobName}"; break;
            }

            // Logos are embedded so they still render when the recipient's client blocks remote
            // content. If one cannot be fetched the message still goes out, with the remote URL.
            var velLogo = MailBrandAssets.Get(VelocityLogoUrl, "logo_velocity.png");
            var dlLogo  = MailBrandAssets.Get(CalbeTorLogoUrl, "dl.png");

            // The cid: reference is used only when the bytes were fetched. The images list below
            // is built from the same null checks, so every cid in the HTML has a matching part.
            string velSrc = velLogo is not null ? "cid:" + VelocityCid : VelocityLogoUrl;
            string dlSrc  = dlLogo  is not null ? "cid:" + CalbeTorCid : CalbeTorLogoUrl;

            string html = BuildHtml(rep, outcome, velSrc, dlSrc);
            string text = BuildText(rep, outcome);

            var images = new List<InlineImage>();
            if (velLogo is not null) images.Add(new InlineImage { ContentId = VelocityCid,  Bytes = velLogo.Value.Bytes, MediaType = velLogo.Value.Mime });
            if (dlLogo  is not null) images.Add(new InlineImage { ContentId = CalbeTorCid, Bytes = dlLogo.Value.Bytes,  MediaType = dlLogo.Value.Mime });

            var (ok, err) = TrySendRich(cfg, to, subject, html, text, images);
            return ok ? null : "alert email to " + to + " failed: " + err;
        }

        // ------------------------------------------------------------------
        //  Outcome & palette
        // ------------------------------------------------------------------

        private static Outcome ResolveOutcome(string status, bool successHint)
        {
            switch ((status ?? "").ToLowerInvariant())
            {
                case "success":     return Outcome.Success;
                case "partial":     return Outcome.Partial;
                case "failed":      return Outcome.Failed;
                case "cancelled":   return Outcome.Cancelled;
                case "interrupted": return Outcome.Interrupted;
            }
            // Example: status "" with successHint true gives Success. An unknown status such as
            // "skipped" with successHint false gives Failed. Matching ignores case, and null is
            // treated as "".
            return successHint ? Outcome.Success : Outcome.Failed;
        }

        /// <summary>
        /// Collects everything the message needs for a job: the job row, its latest finished
        /// execution, the compliance record, the archives and the outcome explanation. Source and
        /// destination fall back to the job's endpoints when the compliance record has none.
        /// </summary>
        private RunReport Gather(long jobId)
        {
            var rep = new RunReport { JobId = jobId, JobName = $"Job {jobId}" };

            using SqliteConnection conn = VelocityDb.Open(_dbPath, true, false);
            conn.Open();

            long? sourceEndpointId = null;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT j.name, j.alert_email, COALESCE(j.direction,'backup'), COALESCE(j.data_kind,'file'), j.source_endpoint_id, " +
                    "  j.zip_secret_blob IS NOT NULL AND length(j.zip_secret_blob) > 0, COALESCE(j.encrypt_names,0), COALESCE(j.verify_after,0), " +
                    "  j.retention_days, j.retention_versions, " +
                    "  (SELECT s.email FROM schedules s WHERE s.job_id = j.id AND s.email IS NOT NULL AND TRIM(s.email) <> '' LIMIT 1) " +
                    "FROM jobs j WHERE j.id=$id;";
                cmd.Parameters.AddWithValue("$id", jobId);
                using var r = cmd.ExecuteReader();
                // When the job row is missing, nothing is thrown. The report keeps "Job {id}" as
                // its name and default flags, and no alert address is set.
                if (r.Read())
                {
                    if (!r.IsDBNull(0)) rep.JobName = r.GetString(0);
                    if (!r.IsDBNull(1)) rep.JobAlert = r.GetString(1);
                    rep.Direction = r.GetString(2);
                    rep.DataKind  = r.GetString(3);
                    if (!r.IsDBNull(4)) sourceEndpointId = r.GetInt64(4);
                    rep.Encrypted    = !r.IsDBNull(5) && r.GetInt64(5) != 0;
                    rep.EncryptNames = r.GetInt64(6) != 0;
                    rep.VerifyAfter  = r.GetInt64(7) != 0;
                    if (!r.IsDBNull(8))  rep.RetentionDays     = (int)r.GetInt64(8);
                    if (!r.IsDBNull(9))  rep.RetentionVersions = (int)r.GetInt64(9);
                    if (!r.IsDBNull(10)) rep.ScheduleAlert     = r.GetString(10);
                }
            }

            // An unset or unreadable name leaves the greeting as "Hi there,".
            try { rep.GreetName = Nz(SettingsStore.Get(_dbPath, "LICUserName", ""), "there"); } catch { }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT id, COALESCE(status,''), COALESCE(started_at,''), COALESCE(finished_at,''), COALESCE(duration_ms,0), " +
                    "COALESCE(bytes_total, bytes_done, 0), COALESCE(throughput_mbps,0), COALESCE(attempt,1), COALESCE(max_attempts,1), " +
                    "COALESCE(message,''), COALESCE(direction,'') " +
                    "FROM executions WHERE job_id=$id AND status <> 'running' ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("$id", jobId);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    rep.ExecutionId    = r.GetInt64(0);
                    rep.Status         = r.GetString(1);
                    rep.StartedUtc     = r.GetString(2);
                    rep.FinishedUtc    = r.GetString(3);
                    rep.DurationMs     = r.GetInt64(4);
                    rep.Bytes          = r.GetInt64(5);
                    rep.ThroughputMbps = r.GetDouble(6);
                    rep.Attempt        = (int)r.GetInt64(7);
                    rep.MaxAttempts    = (int)r.GetInt64(8);
                    rep.Message        = r.GetString(9);
                    // The execution's own direction overrides the job's. This has to happen before
                    // the archive query below, because IsRestore decides which join that query
                    // uses.
                    if (!string.IsNullOrWhiteSpace(r.GetString(10))) rep.Direction = r.GetString(10);
                }
            }

            // ExecutionId stays 0 when no finished execution was found, because the query above
            // excludes status 'running'. In that case compliance, archives and the explanation are
            // all skipped, and source and destination can only come from the endpoint fallbacks
            // below.
            if (rep.ExecutionId > 0)
            {
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "SELECT COALESCE(source_name,''), COALESCE(source_detail,''), COALESCE(dest_name,''), COALESCE(dest_detail,''), " +
                        "COALESCE(backup_type,''), COALESCE(trigger_kind,''), COALESCE(host_name,''), COALESCE(os_user,''), " +
                        "COALESCE(local_ip,''), COALESCE(public_ip,''), COALESCE(site_label,''), COALESCE(item_count, file_count) " +
                        "FROM compliance_log WHERE execution_id=$x ORDER BY id DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("$x", rep.ExecutionId);
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        rep.SourceName   = r.GetString(0);
                        rep.SourceDetail = r.GetString(1);
                        rep.DestName     = r.GetString(2);
                        rep.DestDetail   = r.GetString(3);
                        rep.BackupType   = r.GetString(4);
                        rep.Trigger      = r.GetString(5);
                        rep.HostName     = r.GetString(6);
                        rep.OsUser       = r.GetString(7);
                        rep.LocalIp      = r.GetString(8);
                        rep.PublicIp     = r.GetString(9);
                        rep.SiteLabel    = r.GetString(10);
                        if (!r.IsDBNull(11)) rep.ItemCount = (int)r.GetInt64(11);
                    }
                }
                catch { }

                try
                {
                    using var cmd = conn.CreateCommand();
                    // A restore lists the archives of the backup set it read from
                    // (restore_history.source_set_id). A backup lists the archives written by this
                    // execution's backup set. Rows come back in archive id order.
                    cmd.CommandText = rep.IsRestore
                        ? "SELECT a.file_name, COALESCE(a.size_bytes,0), COALESCE(a.db_name,'') FROM restore_history rh JOIN archives a ON a.backup_set_id = rh.source_set_id WHERE rh.execution_id=$x ORDER BY a.id;"
                        : "SELECT a.file_name, COALESCE(a.size_bytes,0), COALESCE(a.db_name,'') FROM archives a JOIN backup_sets bs ON a.backup_set_id = bs.id WHERE bs.execution_id=$x ORDER BY a.id;";
                    cmd.Parameters.AddWithValue("$x", rep.ExecutionId);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        rep.Archives.Add((r.GetString(0), r.GetInt64(1), r.GetString(2)));
                }
                catch { }

                try { rep.Explanation = RunOutcomeExplainer.ForExecution(conn, rep.ExecutionId, rep.Status, rep.Message, rep.Direction); }
                catch { }
            }

            // Falls back to the job's source endpoint only when the compliance record gave neither
            // a name nor a detail.
            if (string.IsNullOrWhiteSpace(rep.SourceName) && string.IsNullOrWhiteSpace(rep.SourceDetail) && sourceEndpointId.HasValue)
            {
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT COALESCE(name,''), COALESCE(provider_id,''), COALESCE(config_json,'{}') FROM endpoints WHERE id=$e;";
                    cmd.Parameters.AddWithValue("$e", sourceEndpointId.Value);
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        rep.SourceName   = LabelJoin(r.GetString(0), r.GetString(1));
                        rep.SourceDetail = FirstPath(r.GetString(2));
                    }
                }
                catch { }
            }

            // Uses the job's first destination endpoint by sort_order, and only when compliance
            // supplied nothing.
            if (string.IsNullOrWhiteSpace(rep.DestName) && string.IsNullOrWhiteSpace(rep.DestDetail))
            {
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "SELECT COALESCE(e.name,''), COALESCE(e.provider_id,''), COALESCE(e.config_json,'{}') " +
                        "FROM job_endpoints je JOIN endpoints e ON je.endpoint_id = e.id " +
                        "WHERE je.job_id=$id AND je.role='destination' ORDER BY je.sort_order LIMIT 1;";
                    cmd.Parameters.AddWithValue("$id", jobId);
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        rep.DestName   = LabelJoin(r.GetString(0), r.GetString(1));
                        rep.DestDetail = LocationFromConfig(r.GetString(1), r.GetString(2));
                    }
                }
                catch { }
            }

            return rep;
        }

        // Foreground / background / border per outcome. Hard colours rather than CSS variables —
        // mail clients give no theme to inherit and CSS custom properties are unreliable in them.
        private static (string strong, string bgCard, string border, string label) Palette(Outcome o, string noun)
        => o switch
        {
            Outcome.Success     => ("#15803d", "#f0fdf4", "#bbf7d0", noun + " successful"),
            Outcome.Partial     => ("#b45309", "#fffbeb", "#fde68a", noun + " partially completed"),
            Outcome.Cancelled   => ("#475569", "#f8fafc", "#e2e8f0", noun + " cancelled"),
            Outcome.Interrupted => ("#b45309", "#fffbeb", "#fde68a", noun + " interrupted"),
            _                   => ("#b91c1c", "#fef2f2", "#fecaca", noun + " failed"),
        };

        // ==================================================================
        //  HTML rendering
        // ==================================================================

        /// <summary>
        /// Builds the table-layout HTML part. Table + inline-style layout is the one technique that
        /// survives Outlook's Word-based renderer; everything here is inline styles and a fixed
        /// 100%-width table, with no flex/grid/float and no style block the client might ignore.
        /// </summary>
        private static string BuildHtml(RunReport rep, Outcome outcome, string velLogoSrc, string dlLogoSrc)
        {
            string noun = rep.IsRestore ? "Restore" : "Backup";
            string nounLower = noun.ToLowerInvariant();
            var (strong, bgCard, border, label) = Palette(outcome, noun);

            string srcTitle = rep.IsRestore ? "Restored from (backup location)" : "Backed up from (source)";
            string dstTitle = rep.IsRestore ? "Restored to (target)"            : "Stored at (destination)";

            string headline;
            switch (outcome)
            {
                case Outcome.Success:
                    headline = rep.IsRestore
                        ? $"The restore job <b>{Enc(rep.JobName)}</b> completed successfully. The data was restored from the backup location to the target shown below."
                        : $"The backup job <b>{Enc(rep.JobName)}</b> completed successfully. Your data was backed up from the source to the destination shown below.";
                    break;
                case Outcome.Partial:
                    headline = rep.IsRestore
                        ? $"The restore job <b>{Enc(rep.JobName)}</b> finished, but <b>not everything could be restored</b>. The reason and the affected items are listed below."
                        : $"The backup job <b>{Enc(rep.JobName)}</b> finished, but <b>some items could not be backed up</b>. Everything else was archived and is restorable. The reason and the affected items are listed below.";
                    break;
                case Outcome.Cancelled:
                    headline = $"The {nounLower} job <b>{Enc(rep.JobName)}</b> was stopped by a user before it finished.";
                    break;
                case Outcome.Interrupted:
                    headline = $"The {nounLower} job <b>{Enc(rep.JobName)}</b> was interrupted before it finished.";
                    break;
                default:
                    // The attempt count is shown only when retries are configured, that is
                    // MaxAttempts > 1.
                    headline = $"The {nounLower} job <b>{Enc(rep.JobName)}</b> <b>did not complete</b>"
                             + (rep.MaxAttempts > 1 ? $" after {rep.Attempt} of {rep.MaxAttempts} attempt(s)" : "")
                             + ". The reason and what to do are listed below.";
                    break;
            }

            var sb = new StringBuilder(16000);
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
              .Append("<title>").Append(Enc(label)).Append("</title></head>")
              .Append("<body style=\"margin:0;padding:0;background:#eef2f6;\">")
              .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#eef2f6;padding:24px 0;\"><tr><td align=\"center\">")
              .Append("<table role=\"presentation\" width=\"640\" cellpadding=\"0\" cellspacing=\"0\" style=\"width:640px;max-width:94%;background:#ffffff;border:1px solid #dfe5ec;border-radius:12px;overflow:hidden;font-family:'Segoe UI',Arial,Helvetica,sans-serif;color:#0f172a;\">");

            // --- Header: logo left, "a product of [CalbeTor]" right -------------------------------
            sb.Append("<tr><td style=\"padding:20px 26px;border-bottom:1px solid #eef2f6;\">")
              .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\"><tr>")
              .Append("<td align=\"left\" valign=\"middle\"><img src=\"").Append(Attr(velLogoSrc))
              .Append("\" alt=\"Velocity\" height=\"38\" style=\"display:block;height:38px;width:auto;border:0;outline:none;\"></td>")
              .Append("<td align=\"right\" valign=\"middle\" style=\"font-size:11px;color:#64748b;\">")
              .Append("<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" align=\"right\"><tr>")
              .Append("<td style=\"font-size:11px;color:#64748b;padding-right:8px;white-space:nowrap;\">a product of</td>")
              .Append("<td><a href=\"").Append(BrandSite).Append("\" style=\"text-decoration:none;\"><img src=\"")
              .Append(Attr(dlLogoSrc)).Append("\" alt=\"CalbeTor\" height=\"26\" style=\"display:block;height:26px;width:auto;border:0;outline:none;\"></a></td>")
              .Append("</tr></table></td></tr></table></td></tr>");

            // --- Status banner ---------------------------------------------------------------------
            sb.Append("<tr><td style=\"padding:0;\"><table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:")
              .Append(bgCard).Append(";border-left:5px solid ").Append(strong).Append(";\"><tr><td style=\"padding:16px 22px;\">")
              .Append("<div style=\"font-size:12px;letter-spacing:.08em;text-transform:uppercase;color:").Append(strong).Append(";font-weight:700;\">")
              .Append(Enc(label)).Append("</div>")
              .Append("<div style=\"font-size:18px;font-weight:600;color:#0f172a;margin-top:3px;\">").Append(Enc(rep.JobName)).Append("</div>")
              .Append("<div style=\"font-size:12px;color:#475569;margin-top:3px;\">")
              .Append(Enc(!string.IsNullOrWhiteSpace(rep.FinishedUtc)
                    ? "Finished " + LocalTime(rep.FinishedUtc)
                    : !string.IsNullOrWhiteSpace(rep.StartedUtc) ? "Started " + LocalTime(rep.StartedUtc) : ""))
              .Append("</div></td></tr></table></td></tr>");

            // --- Greeting + headline ---------------------------------------------------------------
            sb.Append("<tr><td style=\"padding:22px 26px 6px;\">")
              .Append("<p style=\"margin:0 0 10px;font-size:15px;\">Hi ").Append(Enc(rep.GreetName)).Append(",</p>")
              .Append("<p style=\"margin:0;font-size:14px;line-height:1.55;color:#334155;\">").Append(headline).Append("</p>")
              .Append("</td></tr>");

            // --- Source -> destination routing -----------------------------------------------------
            string srcName = Nz(rep.SourceName, rep.IsRestore ? "Backup archive" : "Source");
            string dstName = Nz(rep.DestName,   rep.IsRestore ? "Restore target" : "Destination");
            string srcPath = rep.SourceDetail, dstPath = rep.DestDetail;

            // For a SQL Server job the useful detail is the database list, not just the instance.
            if (!rep.IsRestore && rep.IsDatabase)
            {
                // Database names come from the archives and are de-duplicated ignoring case.
                // Example: "Sales", "sales", "HR" gives "Databases: Sales, HR".
                var dbs = rep.Archives.Select(a => a.db).Where(d => !string.IsNullOrWhiteSpace(d))
                                      .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (dbs.Count > 0) srcPath = Join(srcPath, "Databases: " + string.Join(", ", dbs));
            }
            if (rep.IsRestore && rep.Archives.Count > 0)
            {
                // Aggregate throws on an empty sequence, so the Count > 0 check above is required.
                // Names are de-duplicated and capped at five. Example: 8 distinct archives list 5
                // names and "(+3 more)".
                string arch = rep.Archives.Select(a => a.file).Distinct().Take(5).Aggregate((a, b) => a + ", " + b);
                srcPath = Join(srcPath, rep.Archives.Count > 5 ? $"Archive: {arch} (+{rep.Archives.Count - 5} more)" : "Archive: " + arch);
            }

            sb.Append("<tr><td style=\"padding:16px 26px 4px;\">")
              .Append(RouteBox(srcTitle, srcName, srcPath, "#0f766e"))
              .Append("<div style=\"text-align:center;font-size:20px;line-height:20px;color:#94a3b8;padding:6px 0;\">&#8595;</div>")
              .Append(RouteBox(dstTitle, dstName, dstPath, strong == "#15803d" ? "#15803d" : "#334155"))
              .Append("</td></tr>");

            // --- Reason (only when something actually went wrong) -----------------------------------
            switch (outcome)
            {
                case Outcome.Success: break;
                case Outcome.Cancelled:
                    // A cancellation is the user's own action — no reason to explain.
                    break;
                default:
                    sb.Append("<tr><td style=\"padding:14px 26px 0;\">")
                      .Append(ReasonBlock(rep, outcome, strong, bgCard, border))
                      .Append("</td></tr>");
                    break;
            }

            // --- Run details table -----------------------------------------------------------------
            var details = new List<(string k, string v)>();
            // Every value in details is appended raw by the loop below, so each must already be
            // HTML-encoded when it is added. Status carries its own span markup and is built here;
            // item counts are digits and commas from the invariant "N0" format, so 12345 becomes
            // "12,345" and needs no encoding.
            details.Add(("Status", $"<span style=\"color:{strong};font-weight:600;\">{Enc(label)}</span>"));
            if (!string.IsNullOrWhiteSpace(rep.BackupType))    details.Add((rep.IsRestore ? "Restore of" : "Backup type", Enc(Cap(rep.BackupType))));
            if (!string.IsNullOrWhiteSpace(rep.Trigger))       details.Add(("Started by", Enc(TriggerLabel(rep.Trigger))));
            if (!string.IsNullOrWhiteSpace(rep.StartedUtc))    details.Add(("Started",   Enc(LocalTime(rep.StartedUtc))));
            if (!string.IsNullOrWhiteSpace(rep.FinishedUtc))   details.Add(("Finished",  Enc(LocalTime(rep.FinishedUtc))));
            if (rep.DurationMs > 0)                            details.Add(("Duration",  Enc(Duration(rep.DurationMs))));
            if (rep.Bytes > 0)                                 details.Add((rep.IsRestore ? "Data restored" : "Archive size", Enc(HumanSize(rep.Bytes))));
            if (rep.ItemCount.HasValue && rep.ItemCount.Value > 0)
                                                               details.Add((rep.IsDatabase ? "Databases" : "Items", rep.ItemCount.Value.ToString("N0", CultureInfo.InvariantCulture)));
            if (rep.ThroughputMbps > 0)                        details.Add(("Throughput", Enc($"{rep.ThroughputMbps:0.0} MB/s")));
            if (rep.MaxAttempts > 1)                           details.Add(("Attempt", Enc($"{rep.Attempt} of {rep.MaxAttempts}")));
            string machine = Join(rep.HostName, string.IsNullOrWhiteSpace(rep.LocalIp) ? "" : rep.LocalIp, " · ");
            if (!string.IsNullOrWhiteSpace(machine))           details.Add(("Machine", Enc(machine)));
            if (!string.IsNullOrWhiteSpace(rep.SiteLabel))     details.Add(("Site", Enc(rep.SiteLabel)));
            if (rep.ExecutionId > 0)                           details.Add(("Run reference", Enc($"#{rep.ExecutionId}")));

            sb.Append("<tr><td style=\"padding:18px 26px 0;\">")
              .Append(SectionTitle("Run details"))
              .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;\">");
            foreach (var (k, v) in details)
            {
                sb.Append("<tr><td style=\"padding:6px 0;width:140px;vertical-align:top;font-size:13px;color:#64748b;border-bottom:1px solid #f1f5f9;\">")
                  .Append(Enc(k)).Append("</td><td style=\"padding:6px 0;font-size:13px;color:#0f172a;border-bottom:1px solid #f1f5f9;\">")
                  .Append(v).Append("</td></tr>");
            }
            sb.Append("</table></td></tr>");

            // --- Archives --------------------------------------------------------------------------
            if (rep.Archives.Count > 0)
            {
                sb.Append("<tr><td style=\"padding:18px 26px 0;\">")
                  .Append(SectionTitle(rep.IsRestore ? "Archives restored from" : "Archives created"))
                  .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;\">");
                // At most 30 archive rows, followed by a row counting the rest.
                foreach (var (file, size, db) in rep.Archives.Take(30))
                {
                    string what = string.IsNullOrWhiteSpace(db) ? file : file + "  (" + db + ")";
                    sb.Append("<tr><td style=\"padding:6px 8px;border:1px solid #e5e7eb;font-family:Consolas,'Courier New',monospace;font-size:12px;color:#0f172a;word-break:break-all;\">")
                      .Append(Enc(what)).Append("</td><td style=\"padding:6px 8px;border:1px solid #e5e7eb;font-size:12px;color:#475569;white-space:nowrap;text-align:right;width:90px;\">")
                      .Append(size > 0 ? Enc(HumanSize(size)) : "").Append("</td></tr>");
                }
                if (rep.Archives.Count > 30)
                    sb.Append("<tr><td colspan=\"2\" style=\"padding:6px 8px;font-size:12px;color:#64748b;\">…and ")
                      .Append(rep.Archives.Count - 30).Append(" more</td></tr>");
                sb.Append("</table></td></tr>");
            }

            // --- Notes (only the ones that apply) --------------------------------------------------
            var notes = Notes(rep, outcome);
            if (notes.Count > 0)
            {
                sb.Append("<tr><td style=\"padding:18px 26px 0;\"><table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f8fafc;border:1px solid #e2e8f0;border-radius:8px;\"><tr><td style=\"padding:12px 16px;\">")
                  .Append("<div style=\"font-size:12px;font-weight:700;color:#334155;text-transform:uppercase;letter-spacing:.06em;margin-bottom:6px;\">Notes</div>")
                  .Append("<ul style=\"margin:0;padding-left:18px;font-size:13px;line-height:1.5;color:#475569;\">");
                foreach (string n in notes) sb.Append("<li style=\"margin:2px 0;\">").Append(Enc(n)).Append("</li>");
                sb.Append("</ul></td></tr></table></td></tr>");
            }

            // --- Signoff ---------------------------------------------------------------------------
            sb.Append("<tr><td style=\"padding:22px 26px 22px;\">")
              .Append("<p style=\"margin:0 0 2px;font-size:14px;color:#334155;\">Regards,</p>")
              .Append("<p style=\"margin:0;font-size:14px;font-weight:600;\">Velocity — Enterprise Backup Suite</p>")
              .Append("<p style=\"margin:8px 0 0;font-size:12px;color:#64748b;\">Need help? Raise a ticket at <a href=\"")
              .Append(SupportUrl).Append("\" style=\"color:#0f766e;text-decoration:none;\">support.vendor.example/portal</a></p>")
              .Append("</td></tr>");

            // --- Footer ----------------------------------------------------------------------------
            sb.Append("<tr><td style=\"padding:14px 26px;background:#f8fafc;border-top:1px solid #e2e8f0;\">")
              .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\"><tr>")
              .Append("<td valign=\"middle\" style=\"width:40px;\"><img src=\"").Append(Attr(dlLogoSrc))
              .Append("\" alt=\"CalbeTor\" height=\"20\" style=\"display:block;height:20px;width:auto;border:0;\"></td>")
              .Append("<td valign=\"middle\" style=\"font-size:11px;color:#94a3b8;line-height:1.5;padding-left:10px;\">")
              .Append("Velocity is a product of <a href=\"").Append(BrandSite).Append("\" style=\"color:#64748b;text-decoration:none;\">CalbeTor</a>. ")
              .Append("This is an automated notification")
              .Append(string.IsNullOrWhiteSpace(rep.HostName) ? "" : " from " + Enc(rep.HostName))
              .Append(", sent because alerts are enabled for this job. Please do not reply to this email.")
              .Append("</td></tr></table></td></tr>");

            sb.Append("</table></td></tr></table></body></html>");
            return sb.ToString();
        }

        /// <summary>A source/destination box: one card, a left accent bar, the location(s) underneath.</summary>
        private static string RouteBox(string title, string name, string path, string accent)
        {
            var sb = new StringBuilder();
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border:1px solid #e2e8f0;border-left:4px solid ")
              .Append(accent).Append(";border-radius:8px;background:#ffffff;\"><tr><td style=\"padding:10px 14px;\">")
              .Append("<div style=\"font-size:11px;text-transform:uppercase;letter-spacing:.06em;color:#64748b;\">").Append(Enc(title)).Append("</div>")
              .Append("<div style=\"font-size:14px;font-weight:600;color:#0f172a;margin-top:2px;\">").Append(Enc(name)).Append("</div>");
            if (!string.IsNullOrWhiteSpace(path))
            {
                foreach (string p in SplitLocations(path))
                {
                    sb.Append("<div style=\"font-family:Consolas,'Courier New',monospace;font-size:12px;color:#334155;margin-top:3px;word-break:break-all;\">")
                      .Append(Enc(p)).Append("</div>");
                }
            }
            sb.Append("</td></tr></table>");
            return sb.ToString();
        }

        private static string ReasonBlock(RunReport rep, Outcome outcome, string accent, string tint, string border)
        {
            var why = rep.Explanation;
            string heading = outcome switch
            {
                Outcome.Partial     => rep.IsRestore ? "Why the restore is partial" : "Why the backup is partial",
                Outcome.Interrupted => "Why the run was interrupted",
                _                   => "Why it failed",
            };

            var sb = new StringBuilder();
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:")
              .Append(tint).Append(";border:1px solid ").Append(border).Append(";border-radius:8px;\"><tr><td style=\"padding:12px 16px;\">")
              .Append("<div style=\"font-size:12px;font-weight:700;text-transform:uppercase;letter-spacing:.06em;color:").Append(accent).Append(";\">")
              .Append(Enc(heading)).Append("</div>");

            // The explanation summary is preferred. After that comes the run message, then a fixed
            // sentence, so the block is never empty.
            string summary = why != null && !string.IsNullOrWhiteSpace(why.Summary)
                ? why.Summary
                : Nz(rep.Message, "No further detail was recorded for this run.");
            sb.Append("<div style=\"font-size:13px;color:#0f172a;margin-top:5px;line-height:1.5;\">").Append(Enc(summary)).Append("</div>");

            if (why != null && why.Items.Count > 0)
            {
                sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;margin-top:8px;background:#ffffff;\">")
                  .Append("<tr><td style=\"padding:5px 8px;border:1px solid ").Append(border).Append(";font-size:11px;color:#64748b;text-transform:uppercase;\">Item (path / file / database)</td>")
                  .Append("<td style=\"padding:5px 8px;border:1px solid ").Append(border).Append(";font-size:11px;color:#64748b;text-transform:uppercase;\">Cause</td></tr>");
                // Items are capped at 12 and advice at 5. BuildText uses the same caps.
                foreach (var it in why.Items.Take(12))
                {
                    sb.Append("<tr><td style=\"padding:5px 8px;border:1px solid ").Append(border)
                      .Append(";font-family:Consolas,'Courier New',monospace;font-size:12px;color:#0f172a;word-break:break-all;\">")
                      .Append(Enc(it.Subject)).Append("</td>")
                      .Append("<td style=\"padding:5px 8px;border:1px solid ").Append(border)
                      .Append(";font-size:12px;color:#334155;\">")
                      .Append("<b>").Append(Enc(RunOutcomeExplainer.CauseLabel(it.Cause))).Append("</b>")
                      .Append(string.IsNullOrWhiteSpace(it.Reason) ? "" : "<br><span style=\"color:#64748b;\">" + Enc(it.Reason) + "</span>")
                      .Append("</td></tr>");
                }
                // Counts affected items that were not listed. TotalAffected can be larger than the
                // items carried, so the larger of the two is used. Example: TotalAffected 40, 15
                // items, 12 shown gives 40 - 12 = 28 more. With TotalAffected 0 and 15 items it
                // gives 15 - 12 = 3. With 5 and 5 it gives 0, so no row is added.
                int hidden = Math.Max(why.TotalAffected, why.Items.Count) - Math.Min(12, why.Items.Count);
                if (hidden > 0) sb.Append("<tr><td colspan=\"2\" style=\"padding:5px 8px;font-size:12px;color:#64748b;\">…and ")
                                  .Append(hidden).Append(" more. Open Velocity → the job → Show Logs for the complete list.</td></tr>");
                sb.Append("</table>");
            }

            if (why != null && why.Advice.Count > 0)
            {
                sb.Append("<div style=\"font-size:12px;font-weight:700;color:#334155;margin-top:10px;\">What to do</div>")
                  .Append("<ul style=\"margin:4px 0 0;padding-left:18px;font-size:13px;line-height:1.5;color:#334155;\">");
                foreach (string a in why.Advice.Take(5)) sb.Append("<li style=\"margin:2px 0;\">").Append(Enc(a)).Append("</li>");
                sb.Append("</ul>");
            }

            sb.Append("</td></tr></table>");
            return sb.ToString();
        }

        /// <summary>The closing notes, each one only when it is actually true for this run.</summary>
        private static List<string> Notes(RunReport rep, Outcome outcome)
        {
            var notes = new List<string>();

            if (!rep.IsRestore)
            {
                if (outcome == Outcome.Success || outcome == Outcome.Partial)
                {
                    if (rep.Encrypted) notes.Add("The archive is protected with this job's zip password (AES-256)" +
                                                 (rep.EncryptNames ? ", including the file names inside it" : "") +
                                                 ". Keep the password safe — without it this backup cannot be restored.");
                    // The verification note is shown only on a clean success, not on a partial
                    // run.
                    if (rep.VerifyAfter && outcome == Outcome.Success) notes.Add("The archive's integrity was verified after it was written.");

                    string bt = (rep.BackupType ?? "").ToLowerInvariant();
                    if (bt == "incremental" || bt == "differential")
                        notes.Add($"This is a{(bt == "incremental" ? "n" : "")} {bt} backup. Restoring it also needs the full backup it is based on, so keep the whole backup chain at the destination.");

                    if (rep.RetentionDays.HasValue || rep.RetentionVersions.HasValue)
                    {
                        var parts = new List<string>();
                        if (rep.RetentionDays.HasValue)     parts.Add($"{rep.RetentionDays.Value} day(s)");
                        if (rep.RetentionVersions.HasValue) parts.Add($"{rep.RetentionVersions.Value} version(s)");
                        notes.Add("Retention is set to " + string.Join(" / ", parts) + "; older complete backup chains are removed from the destination automatically.");
                    }

                    if (outcome == Outcome.Partial && rep.IsDatabase)
                        notes.Add("The databases that did succeed were archived and are restorable. Velocity retries only the outstanding ones if retries are enabled.");
                }
            }
            else
            {
                if (outcome == Outcome.Success || outcome == Outcome.Partial)
                {
                    if (!rep.IsDatabase)
                        notes.Add("Files already present at the target with the same name were overwritten with the version from the backup.");
                    if (rep.IsDatabase)
                        notes.Add("Verify the restored database(s) in SQL Server Management Studio before pointing applications at them.");
                }
            }

            // Shown only when a failed run has used every attempt of a retry-enabled job.
            if (outcome == Outcome.Failed && rep.MaxAttempts > 1 && rep.Attempt >= rep.MaxAttempts)
                notes.Add("All retry attempts were used. The job will run again at its next scheduled time, or you can run it manually after fixing the cause.");

            // Interrupted runs also get this note, not only failed ones.
            if (outcome == Outcome.Failed || outcome == Outcome.Interrupted)
                notes.Add("Previous successful backups at the destination are not affected by this run.");

            return notes;
        }

        // ==================================================================
        //  Plain-text part
        // ==================================================================

        /// <summary>
        /// The plain-text alternative carries the same content as the HTML part, so mail clients
        /// that prefer text get a complete message.
        /// </summary>
        private static string BuildText(RunReport rep, Outcome outcome)
        {
            string noun = rep.IsRestore ? "Restore" : "Backup";
            string label = Palette(outcome, noun).label;

            var lines = new StringBuilder();
            lines.AppendLine($"VELOCITY — {label.ToUpperInvariant()}");
            lines.AppendLine($"Job: {rep.JobName}");
            lines.AppendLine();
            lines.AppendLine($"Hi {rep.GreetName},");
            lines.AppendLine();
            lines.AppendLine((rep.IsRestore ? "Restored from: " : "Backed up from: ") + Join(rep.SourceName, rep.SourceDetail, " — "));
            lines.AppendLine((rep.IsRestore ? "Restored to:   " : "Stored at:      ") + Join(rep.DestName, rep.DestDetail, " — "));
            lines.AppendLine();

            switch (outcome)
            {
                case Outcome.Success: break;
                case Outcome.Cancelled: break;
                default:
                    var why = rep.Explanation;
                    // Same fallback order as ReasonBlock: explanation summary, then run message,
                    // then a fixed phrase.
                    lines.AppendLine("WHY: " + (why != null && !string.IsNullOrWhiteSpace(why.Summary) ? why.Summary : Nz(rep.Message, "no detail recorded")));
                    if (why != null)
                    {
                        foreach (var it in why.Items.Take(12))
                            lines.AppendLine($"  - {it.Subject} : {RunOutcomeExplainer.CauseLabel(it.Cause)}" + (string.IsNullOrWhiteSpace(it.Reason) ? "" : " (" + it.Reason + ")"));
                        if (why.Advice.Count > 0) { lines.AppendLine("WHAT TO DO:"); foreach (var a in why.Advice.Take(5)) lines.AppendLine("  - " + a); }
                    }
                    lines.AppendLine();
                    break;
            }

            if (!string.IsNullOrWhiteSpace(rep.StartedUtc))  lines.AppendLine("Started:  " + LocalTime(rep.StartedUtc));
            if (!string.IsNullOrWhiteSpace(rep.FinishedUtc)) lines.AppendLine("Finished: " + LocalTime(rep.FinishedUtc));
            if (rep.DurationMs > 0) lines.AppendLine("Duration: " + Duration(rep.DurationMs));
            if (rep.Bytes > 0)      lines.AppendLine("Size:     " + HumanSize(rep.Bytes));
            if (!string.IsNullOrWhiteSpace(rep.HostName)) lines.AppendLine("Machine:  " + rep.HostName);

            foreach (var (file, size, db) in rep.Archives.Take(30))
                lines.AppendLine($"Archive:  {file}{(string.IsNullOrWhiteSpace(db) ? "" : " (" + db + ")")}{(size > 0 ? " — " + HumanSize(size) : "")}");

            var notes = Notes(rep, outcome);
            if (notes.Count > 0)
            {
                lines.AppendLine();
                lines.AppendLine("NOTES:");
                foreach (string n in notes) lines.AppendLine("  - " + n);
            }

            lines.AppendLine();
            lines.AppendLine("Velocity — Enterprise Backup Suite, a product of CalbeTor (https://vendor.example)");
            lines.AppendLine("Support: https://support.vendor.example/portal");
            return lines.ToString();
        }

        // ==================================================================
        //  Formatting helpers
        // ==================================================================

        private static string SectionTitle(string t) => "<div style=\"font-size:12px;font-weight:700;color:#334155;text-transform:uppercase;letter-spacing:.06em;margin-bottom:6px;\">" + Enc(t) + "</div>";

        private static IEnumerable<string> SplitLocations(string s)
        {
            // Paths are stored as " | " or "; " delimited lists depending on the provider.
            return s.Split(new[] { " | ", "; " }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).Take(12);
        }

        /// <summary>Joins two descriptive fragments, skipping an empty side and any duplicate.</summary>
        private static string Join(string a, string b, string sep = " · ")
        {
            a = (a ?? "").Trim(); b = (b ?? "").Trim();
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            // Drops a when b already contains it, ignoring case. Example: a "SRV01" and b
            // "SRV01\SQL" give "SRV01\SQL". Only b is searched for a, not the other way round.
            if (b.Contains(a, StringComparison.OrdinalIgnoreCase)) return b;
            return a + sep + b;
        }

        /// <summary>
        /// Only the first character is upper-cased. Example: "full" gives "Full".
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        private static string TriggerLabel(string t) => (t ?? "").ToLowerInvariant() switch
        {
            "manual"     => "Manually (Run now)",
            "schedule"   => "Schedule",
            "dependency" => "Run after another job",
            "recovery"   => "Automatic recovery",
            _            => t ?? "",
        };

        /// <summary>
        /// Executions are stored in UTC. Converts a stored UTC timestamp to this machine's local
        /// time for the email, with the UTC offset appended. Falls back to the raw value if it
        /// cannot be parsed.
        /// </summary>
        private static string LocalTime(string sqliteUtc)
        {
            // AssumeUniversal treats text with no offset as UTC, and AdjustToUniversal returns the
            // result as UTC. Unparsable text is shown as stored.
            if (!DateTime.TryParse(sqliteUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime u))
                return sqliteUtc;
            DateTime local = DateTime.SpecifyKind(u, DateTimeKind.Utc).ToLocalTime();
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(local);
            // The sign is built separately because Duration() drops it and the hh\:mm format has
            // no sign. Example: stored 13:00:00 on a UTC+05:30 machine prints 18:30:00
            // (UTC+05:30).
            string sign = off < TimeSpan.Zero ? "-" : "+";
            return local.ToString("dd MMM yyyy, HH:mm:ss", CultureInfo.InvariantCulture) + $" (UTC{sign}{off.Duration():hh\\:mm})";
        }

        private static string Nz(string? v, string fallback) => string.IsNullOrWhiteSpace(v) ? fallback : v!.Trim();

        private static string Duration(long ms)
        {
            if (ms <= 0) return "";
            var ts = TimeSpan.FromMilliseconds(ms);
            // TotalHours is not capped at 24. Example: 90,061,000 ms gives "25h 1m 1s".
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
            if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds}s";
            // Under a minute the result is seconds plus truncated tenths. Example: 4,567 ms gives
            // "4.5s".
            return $"{ts.Seconds}.{ts.Milliseconds / 100}s";
        }

        private static string HumanSize(long bytes)
        {
            if (bytes <= 0) return "0 B";
            string[] suf = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int i = 0;
            // Divides by 1024 per step and stops at TB. Example: 1536 gives "1.5 KB". Values under
            // 1024 print as exact bytes.
            while (v >= 1024 && i < suf.Length - 1) { v /= 1024; i++; }
            return i == 0 ? $"{bytes} B" : $"{v:0.##} {suf[i]}";
        }

        /// <summary>Human name for an endpoint's provider id (gdrive, sftp, sqlserver, ...).</summary>
        private static string ProviderLabel(string providerId) => (providerId ?? "").ToLowerInvariant() switch
        {
            "gdrive"      => "Google Drive",
            "datomidrive" => "Weltalio Drive",
            "onedrive"    => "OneDrive",
            "dropbox"     => "Dropbox",
            "ftp"         => "FTP",
            "sftp"        => "SFTP",
            "azure"       => "Azure",
            "files"       => "Local files",
            "sqlserver"   => "SQL Server",
            "mysql"       => "MySQL",
            "postgres"    => "PostgreSQL",
            "sqlite"      => "SQLite",
            _             => providerId ?? "",
        };

        /// <summary>
        /// Joins an endpoint's configured name with its provider, or falls back to whichever is set
        /// when one is missing.
        /// </summary>
        private static string LabelJoin(string name, string providerId)
        {
            string p = ProviderLabel(providerId);
            if (string.IsNullOrWhiteSpace(name)) return p;
            // A name that equals the provider label, ignoring case, is shown once. Example:
            // "Backups" with "sftp" gives "Backups · SFTP".
            if (string.IsNullOrWhiteSpace(p) || string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return name;
            return name + " · " + p;
        }

        /// <summary>
        /// Derives a human-readable destination/source location from an endpoint's ConfigJson. Each
        /// provider keeps its target in a different place, so this looks for the fields that
        /// identify where the data went or came from. Best-effort: a missing detail simply leaves
        /// the location empty.
        /// </summary>
        private static string LocationFromConfig(string providerId, string configJson)
        {
            string pid = (providerId ?? "").ToLowerInvariant();
            switch (pid)
            {
                case "files": case "local":
                    return FromCfg(configJson, "path", "root", "folder");

                case "ftp": case "sftp":
                {
                    // host:port/root. SFTP's default port is 22, FTP's is 21; the port is appended
                    // only when it differs from the default.
                    string host = FromCfg(configJson, "host", "server");
                    if (string.IsNullOrEmpty(host)) return "";
                    string scheme = pid == "sftp" ? "sftp" : "ftp";
                    string defaultPort = pid == "sftp" ? "22" : "21";
                    string port = JsonGet(configJson, "port") ?? "";
                    string portPart = !string.IsNullOrEmpty(port) && port != defaultPort ? ":" + port : "";
                    string root = FromCfg(configJson, "root", "path");
                    if (string.IsNullOrEmpty(root)) root = "/";
                    return $"{scheme}://{host}{portPart}/{root.TrimStart('/')}".TrimEnd('/');
                }

                // Cloud targets key their destination on a named field, not on root/path.
                case "azure": case "gdrive": case "onedrive": case "dropbox":
                    // Key order matters: a folder is preferred over a container, bucket, root or
                    // path.
                    return FromCfg(configJson, "folder", "container", "bucket", "root", "path");

                default:
                    return FromCfg(configJson, "path", "root", "folder", "host", "server");
            }
        }

        /// <summary>The first non-empty value among the given ConfigJson fields, or "".</summary>
        private static string FromCfg(string configJson, params string[] keys)
        {
            foreach (string key in keys)
            {
                string? v = JsonGet(configJson, key);
                // Whitespace-only values count as missing, so the next key is tried.
                if (!string.IsNullOrWhiteSpace(v)) return v!;
            }
            return "";
        }

        /// <summary>Reads a string field straight out of an endpoint's ConfigJson, or null.</summary>
        private static string? JsonGet(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using JsonDocument d = JsonDocument.Parse(json);
                // Reads top-level properties only. Numbers come back as their raw JSON text, other
                // kinds as null, and malformed JSON as null. The document is parsed again for
                // every key.
                if (d.RootElement.TryGetProperty(key, out var v))
                    return v.ValueKind == JsonValueKind.String ? v.GetString()
                         : v.ValueKind == JsonValueKind.Number ? v.ToString()
                         : null;
            }
            catch { }
            return null;
        }

        /// <summary>The first path recorded on an endpoint, flattened from whichever shape it uses.</summary>
        private static string FirstPath(string configJson)
        {
            if (string.IsNullOrWhiteSpace(configJson)) return "";
            try
            {
                using var d = JsonDocument.Parse(configJson);
                var root = d.RootElement;
                // The array keys are tried first, in the order paths, roots, folders. The first
                // array holding any non-blank string wins. Items are joined with " | ", which
                // SplitLocations turns back into one line each in RouteBox.
                foreach (string arrayKey in new[] { "paths", "roots", "folders" })
                    if (root.TryGetProperty(arrayKey, out var a) && a.ValueKind == JsonValueKind.Array)
                    {
                        var items = new List<string>();
                        foreach (var el in a.EnumerateArray())
                            if (el.ValueKind == JsonValueKind.String) items.Add(el.GetString() ?? "");
                        items.RemoveAll(string.IsNullOrWhiteSpace);
                        if (items.Count > 0) return string.Join(" | ", items);
                    }
                foreach (string k in new[] { "path", "root", "folder", "server", "host", "database" })
                    if (root.TryGetProperty(k, out var s) && s.ValueKind == JsonValueKind.String)
                    {
                        string v = s.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(v)) return v;
                    }
            }
            catch { }
            return "";
        }

        /// <summary>HTML-escapes text for inclusion in the message body.</summary>
        private static string Enc(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // "&" must be replaced first, or the entities produced by the later replacements would
            // be escaped again. Example: "a<b & c" becomes "a&lt;b &amp; c". Double quotes are
            // escaped so a value cannot close the double-quoted attributes this file writes.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>Attribute-safe version of <see cref="Enc"/> — same escaping, named for clarity.</summary>
        private static string Attr(string? s) => Enc(s);

        /// <summary>SMTP transport settings.</summary>
        public sealed class SmtpConfig
        {
            public string Host     = "";
            /// <summary>
            /// Matches DefaultPort, so a config built directly behaves like one loaded with no port
            /// setting.
            /// </summary>
            public int    Port     = DefaultPort;
            public string Sender   = "";
            public string User     = "";
            public string Password = "";
            public bool   UseTls   = DefaultTls;

            /// <summary>
            /// Only host, a positive port and a sender address are required. User and password are
            /// optional, see BuildClient.
            /// </summary>
            public bool IsUsable => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(Sender);
        }

        /// <summary>An image embedded in the HTML part and referenced by content-ID.</summary>
        public sealed class InlineImage
        {
            public string ContentId = "";
            public byte[] Bytes     = Array.Empty<byte>();
            public string MediaType = "image/png";
        }

        /// <summary>
        /// Failed is also the fallback outcome in every switch that uses a default arm.
        /// </summary>
        private enum Outcome { Success, Partial, Failed, Cancelled, Interrupted }

        /// <summary>
        /// Everything the message needs about one run, gathered once so the HTML part, the
        /// plain-text part and the subject line cannot disagree with each other.
        /// </summary>
        private sealed class RunReport
        {
            public long   JobId;
            public bool   Encrypted, EncryptNames, VerifyAfter;
            public int?   RetentionDays, RetentionVersions;
            public string? JobAlert, ScheduleAlert;

            public string GreetName = "there";
            public string JobName   = "";
            public string Direction = "backup";           // backup | restore
            public string DataKind  = "file";             // file | database
            public string Status    = "";                 // success | partial | failed | cancelled | interrupted
            public long   ExecutionId;
            public string StartedUtc = "", FinishedUtc = "";
            public long   DurationMs, Bytes;
            public double ThroughputMbps;
            public int    Attempt = 1, MaxAttempts = 1;
            public string Message = "";

            public string SourceName = "", SourceDetail = "";   // "restored from" — the backup
            public string DestName = "",   DestDetail = "";     // "restored to"   — the target
            public string BackupType = "", Trigger = "";
            public string HostName = "", OsUser = "", LocalIp = "", PublicIp = "", SiteLabel = "";
            public int?   ItemCount;                            // databases, or files/items

            /// <summary>
            /// Each entry is the archive file name, its size in bytes (0 when unknown), and its
            /// database name ("" for file jobs).
            /// </summary>
            public readonly List<(string file, long size, string db)> Archives = new List<(string, long, string)>();
            public OutcomeExplanation? Explanation;

            public bool IsRestore  => string.Equals(Direction, "restore",  StringComparison.OrdinalIgnoreCase);
            public bool IsDatabase => string.Equals(DataKind,  "database", StringComparison.OrdinalIgnoreCase);
        }
    }
}
