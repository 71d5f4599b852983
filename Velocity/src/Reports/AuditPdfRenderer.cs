namespace Velocity.Reports;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Velocity.Branding;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

/// <summary>
/// Renders an <see cref="AuditReport"/> to PDF with QuestPDF.
///
/// Two documents are produced from the same model — a summary and a detailed report. An empty period is shown as
/// it stands, with the shortfall stated plainly.
/// </summary>
public static class AuditPdfRenderer
{
    /// <summary>
    /// Palette used throughout; Green, Amber and Red are chosen only through StatusColor.
    /// </summary>
    private const string Teal  = "#04817B";
    private const string Ink   = "#0F172A";
    private const string Muted = "#64748B";
    private const string Line  = "#CBD5E1";
    private const string HeadFill = "#F1F5F9";
    private const string Green = "#15803D";
    private const string Red   = "#B91C1C";
    private const string Amber = "#B45309";

    /// <summary>
    /// Point sizes for table and grid text; headings set their own sizes.
    /// </summary>
    private const float Body  = 8.5f;
    private const float Small = 7.5f;

    /// <summary>
    /// Lets EnsureLicense write the QuestPDF licence setting only once per process.
    /// </summary>
    private static bool _licenseSet;

    private static void EnsureLicense()
    {
        if (_licenseSet) return;
        // QuestPDF requires a licence type to be set before any document is generated, which is
        // why Render calls this first.
        QuestPDF.Settings.License = LicenseType.Professional;
        _licenseSet = true;
    }

    /// <summary>
    /// Writes the report to path and returns the SHA-256 of the saved file as uppercase hex. This
    /// is not the record digest printed inside the document. The file hash changes with any layout,
    /// font, generation time or watermark change, while the record digest covers only the run rows.
    /// </summary>
    public static string Render(AuditReport report, string path)
    {
        if (report is null) throw new ArgumentNullException(nameof(report));
        EnsureLicense();

        // Computed before the document is built, because the summary's closing note and the
        // declaration in Section G both print it.
        var digest = ComputeContentDigest(report);

        Build(report, digest).GeneratePdf(path);

        // The returned digest is computed over the file as written.
        using var s = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(s));
    }

    /// <summary>
    /// Digest of the source rows, independent of the rendering, so the same arrangement of rows can be verified
    /// against a report regenerated at any later date.
    /// </summary>
    public static string ComputeContentDigest(AuditReport report)
    {
        // Builds one line per run, sorted by Id, so the digest does not depend on the order of
        // report.Runs. Fields are joined with '|' and each line ends in '\n'. A missing optional
        // value is written as an empty string, so null and empty hash alike. Only the fields
        // listed here are covered: values such as Message, ItemCount, DestName or SourceDetail can
        // differ without changing the digest. Changing the field list, their order, the separators
        // or any format string changes every digest already printed.
        var sb = new StringBuilder();
        // OrderBy is a stable sort, so runs that share an Id keep their input order, and for those
        // runs the digest does depend on the order of report.Runs.
        foreach (var r in report.Runs.OrderBy(x => x.Id))
            sb.Append(r.Id).Append('|').Append(r.JobName).Append('|').Append(r.Direction).Append('|')
              .Append(r.BackupType ?? "").Append('|').Append(r.Status).Append('|')
              .Append(r.StartedUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "").Append('|')
              .Append(r.FinishedUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "").Append('|')
              .Append(r.Bytes?.ToString(CultureInfo.InvariantCulture) ?? "").Append('|')
              .Append(r.SourceName ?? "").Append('|').Append(r.DestDetail ?? "").Append('|')
              .Append(r.HostName ?? "").Append('|').Append(r.LocalIp ?? "").Append('|').Append(r.PublicIp ?? "").Append('|')
              .Append(r.SiteLat?.ToString("F6", CultureInfo.InvariantCulture) ?? "").Append('|')
              .Append(r.SiteLon?.ToString("F6", CultureInfo.InvariantCulture) ?? "").Append('\n');

        using var sha = SHA256.Create();
        // UTF-8 bytes of the joined text; the result is uppercase hex, 64 characters for SHA-256.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    // ------------------------------------------------------------------ document

    private static IDocument Build(AuditReport rep, string digest)
    {
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                // The summary is one wide table of every operation and is laid out in landscape; the detailed
                // report is sectioned and reads better upright.
                page.Size(rep.ReportType == AuditReportType.Summary ? PageSizes.A4.Landscape() : PageSizes.A4);
                // The summary's wide table gets narrower margins to keep its usable width.
                page.Margin(rep.ReportType == AuditReportType.Summary ? 20 : 28);
                page.DefaultTextStyle(t => t.FontSize(Body).FontColor(Ink).FontFamily("Lato"));

                // QuestPDF repeats the header and footer on every page; only Content flows across
                // pages.
                page.Header().Element(c => Header(c, rep));
                page.Content().Element(c => Content(c, rep, digest));
                page.Footer().Element(c => Footer(c, rep));

                // When the brand helper returns null, the page has no background layer at all.
                var wm = VelocityBrand.Watermark(0.08);
                if (wm != null)
                    page.Background().AlignCenter().AlignMiddle()
                        .Width(rep.ReportType == AuditReportType.Summary ? 420 : 320).Image(wm);
            });
        });
    }

    private static void Header(IContainer c, AuditReport rep)
    {
        c.PaddingBottom(6).BorderBottom(1).BorderColor(Line).Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("BACKUP & RESTORE AUDIT REPORT").FontSize(9).Bold().FontColor(Teal).LetterSpacing(0.08f);
                // Falls back to the licensee name, then to a fixed line, so the header is never
                // blank.
                col.Item().Text(Coalesce(rep.OrganisationName, rep.LicenseeName, "Organisation not configured"))
                   .FontSize(Small).FontColor(Muted);
            });

            row.ConstantItem(190).AlignRight().Column(col =>
            {
                col.Item().AlignRight().Text(rep.ReportId).FontSize(Small).Bold().FontColor(Ink);
                // Month names here follow the current culture.
                col.Item().AlignRight().Text($"{rep.FromLocal:dd MMM yyyy} – {rep.ToLocal:dd MMM yyyy}").FontSize(Small).FontColor(Muted);
            });
        });
    }

    private static void Footer(IContainer c, AuditReport rep)
    {
        c.PaddingTop(5).BorderTop(1).BorderColor(Line).Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(6.5f).FontColor(Muted));
                    t.Span("Generated ");
                    t.Span($"{rep.GeneratedLocal:dd MMM yyyy HH:mm:ss} {AuditReport.TimeZoneLabel}").SemiBold();
                    t.Span("  ·  Report ");
                    t.Span(rep.ReportId).SemiBold();
                    t.Span("  ·  Velocity ");
                    t.Span(string.IsNullOrWhiteSpace(rep.ProductVersion) ? "—" : rep.ProductVersion);
                });
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(6.5f).FontColor(Muted));
                    t.Span("Host ");
                    t.Span(Coalesce(rep.GeneratedOnHost, "not recorded")).SemiBold();
                    t.Span("  ·  IP ");
                    t.Span(Coalesce(rep.GeneratedOnLocalIp, "not recorded")).SemiBold();
                    // The public address is added only when present, so no dangling label is
                    // printed.
                    t.Span(string.IsNullOrWhiteSpace(rep.GeneratedOnPublicIp) ? "" : " / public " + rep.GeneratedOnPublicIp);
                    t.Span("  ·  Coordinates ");
                    t.Span(CoordText(rep.SiteLat, rep.SiteLon)).SemiBold();
                });
            });

            row.ConstantItem(90).AlignRight().AlignBottom().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(6.5f).FontColor(Muted));
                t.Span("Page ");
                // QuestPDF fills in the page number and page total at layout time.
                t.CurrentPageNumber().SemiBold();
                t.Span(" of ");
                t.TotalPages().SemiBold();
            });
        });
    }

    /// <summary>
    /// Adds nothing, not even padding, when no logo is available, so content then starts directly
    /// under the page header.
    /// </summary>
    private static void Masthead(ColumnDescriptor col, AuditReport rep)
    {
        var logo = VelocityBrand.Logo();
        if (logo is null) return;

        col.Item().PaddingBottom(10).Row(row =>
        {
            // The logo is slightly narrower on the summary, which has less vertical space above
            // its table.
            row.ConstantItem(rep.ReportType == AuditReportType.Summary ? 132 : 148)
                .AlignLeft().AlignMiddle()
                .Image(logo);
            row.RelativeItem();
        });
    }

    private static void Content(IContainer c, AuditReport rep, string digest)
    {
        // Both documents open with the same masthead.
        if (rep.ReportType == AuditReportType.Summary)
        {
            c.PaddingTop(8).Column(col =>
            {
                Masthead(col, rep);
                SummaryReport(col, rep, digest);
            });
            return;
        }

        c.PaddingTop(10).Column(col =>
        {
            Masthead(col, rep);

            Cover(col, rep);
            col.Item().PageBreak();

            SectionA(col, rep);
            // Sections A and B share a page; C and D start after the next break.
            SectionB(col, rep);
            col.Item().PageBreak();

            SectionC(col, rep);
            SectionD(col, rep);
            // With no runs, Section E would hold only its title and introduction, so the section
            // and its page break are skipped. IncludeRunDetail can also leave it out.
            if (rep.Runs.Count > 0 && rep.IncludeRunDetail)
            {
                col.Item().PageBreak();
                SectionE(col, rep);
            }

            col.Item().PageBreak();
            SectionF(col, rep);
            // The declaration follows the exceptions register on the same page; SectionG adds its
            // own top padding.
            SectionG(col, rep, digest);
        });
    }

    // ------------------------------------------------------------------ summary report

    /// <summary>
    /// The every-operation report. No statistics, rates or exception sections — only the backup and restore log
    /// itself: who, what, which data, the times, the size, the number of items, whether it succeeded. This is the
    /// document for "show me what you have backed up this month".
    /// </summary>
    private static void SummaryReport(ColumnDescriptor col, AuditReport rep, string digest)
    {
        col.Item().PaddingBottom(8).Row(row =>
        {
            row.RelativeItem().Column(x =>
            {
                x.Item().Text("Backup & Restore Audit Report — Summary").FontSize(14).Bold().FontColor(Ink);
                x.Item().PaddingTop(1).Text(
                    Coalesce(rep.OrganisationName, rep.LicenseeName, "Organisation not configured")
                    + (string.IsNullOrWhiteSpace(rep.SiteLabel) ? "" : "  ·  " + rep.SiteLabel))
                    .FontSize(Small).FontColor(Muted);
            });

            // Who generated it, from where and with which licence — on the same line as the title.
            row.ConstantItem(300).Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("Period",        $"{rep.FromLocal:dd MMM yyyy} – {rep.ToLocal:dd MMM yyyy}"),
                ("Operations",    $"{rep.Summary.TotalRuns:N0}  ({rep.Summary.Succeeded:N0} OK, {rep.Summary.Partial:N0} partial, {rep.Summary.Failed:N0} failed)"),
                ("License key",   Coalesce(rep.LicenseKey, "not recorded")),
                ("Generated on",  GeneratorLine(rep)),
            }, columns: 1));
        });

        // Licence and site detail on its own line, so the register below keeps the full page width.
        col.Item().PaddingBottom(6).Element(e => IdentityStrip(e, rep));

        // An empty period shows a single stated line, not a table with only a header.
        if (rep.Runs.Count == 0)
        {
            Empty(col, "No backup or restore operations are recorded for the selected period and scope.");
        }
        else
        {
            col.Item().Table(t =>
            {
                // Eleven columns; the header below and every row must each write exactly eleven
                // cells, or later cells shift into the wrong column.
                t.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(22);                // #
                    c.RelativeColumn(2.1f);              // Job
                    c.RelativeColumn(1.7f);              // Type
                    c.RelativeColumn(2.4f);              // Source
                    c.RelativeColumn(3.2f);              // Destination
                    c.RelativeColumn(1.8f);              // Started
                    c.RelativeColumn(1.1f);              // Size
                    c.RelativeColumn(1.2f);              // Time taken
                    c.RelativeColumn(0.7f);              // Items
                    c.RelativeColumn(2f);                // Executed on
                    c.RelativeColumn(1.1f);              // Outcome
                });

                t.Header(h =>
                {
                    Th(h.Cell(), "#");
                    Th(h.Cell(), "Job");
                    Th(h.Cell(), "Type");
                    Th(h.Cell(), "Source");
                    Th(h.Cell(), "Destination");
                    Th(h.Cell(), "Started (IST)");
                    Th(h.Cell(), "Size", right: true);
                    Th(h.Cell(), "Time taken", right: true);
                    Th(h.Cell(), "Items", right: true);
                    Th(h.Cell(), "Executed on / IP");
                    Th(h.Cell(), "Status");
                });

                // n is a display reference counting from 1 in the order of rep.Runs, not the run
                // Id. Section D and Section E count the same way so that "#n" refers to the same
                // operation in each.
                int n = 0;
                foreach (var r in rep.Runs)
                {
                    n++;
                    Td(t.Cell(), n.ToString(CultureInfo.InvariantCulture));
                    Td(t.Cell(), r.JobName, bold: true);
                    Td(t.Cell(), r.TypeLabel);
                    // The detailed source or destination text is preferred over the short name.
                    Td(t.Cell(), Coalesce(r.SourceDetail, r.SourceName, "—"));
                    Td(t.Cell(), Coalesce(r.DestDetail, r.DestName, "—"));
                    // When no start time was captured, the log write time is shown instead, so
                    // this column is never blank.
                    Td(t.Cell(), Stamp(r.StartedIst ?? r.RecordedIst));
                    Td(t.Cell(), r.Bytes.HasValue ? Bytes(r.Bytes.Value) : "—", right: true);
                    Td(t.Cell(), r.Duration.HasValue ? Dur(r.Duration.Value) : "—", right: true);
                    // The N0 group separator follows the current culture.
                    Td(t.Cell(), r.ItemCount?.ToString("N0") ?? "—", right: true);
                    Td(t.Cell(), OriginLine(r));
                    StatusCell(t.Cell(), r.Status);
                }
            });
        }

        // What this document does and does not assert, with the integrity digest, beside the signature line.
        col.Item().PaddingTop(12).Row(row =>
        {
            row.RelativeItem().Column(x =>
            {
                x.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(6.5f).FontColor(Muted).LineHeight(1.3f));
                    t.Span("Reproduced without alteration from the operations log written by the backup service at the time of "
                         + "each operation. Fields never captured are shown as a dash. All times are ");
                    t.Span(AuditReport.TimeZoneLabel).SemiBold();
                    t.Span(". Record digest (SHA-256): ");
                    t.Span(digest).SemiBold();
                });

                x.Item().PaddingTop(4).Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(6.2f).FontColor(Muted).LineHeight(1.3f));
                    t.Span("Scope and limitation: this report records that the listed data-protection operations took place "
                         + "and with what outcome. It makes no statement about the nature, lawfulness, accuracy, ownership or "
                         + "permitted use of the data itself. The account holder is solely responsible for the content of "
                         + "that data and for compliance with all applicable law; the supplier of this software neither "
                         + "inspects nor controls it and accepts no liability arising from its content or use. "
                         + "This document is not a certification, attestation or audit opinion.");
                });
            });

            // Fixed gap between the notes and the signature line.
            row.ConstantItem(30);

            row.ConstantItem(230).Column(x =>
            {
                x.Item().PaddingTop(20).BorderTop(1).BorderColor(Ink).PaddingTop(3)
                   .Text("Authorised signatory / seal").FontSize(6.5f).FontColor(Muted);
            });
        });
    }

    /// <summary>
    /// The host the report was generated on and its addresses, in one line, or "not recorded" when none is known.
    /// </summary>
    private static string GeneratorLine(AuditReport rep)
    {
        // Blank parts are left out, not shown as "not recorded" one by one. With only a host name
        // set, the line is just that name.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(rep.GeneratedOnHost))    parts.Add(rep.GeneratedOnHost);
        if (!string.IsNullOrWhiteSpace(rep.GeneratedOnLocalIp)) parts.Add(rep.GeneratedOnLocalIp);
        if (!string.IsNullOrWhiteSpace(rep.GeneratedOnPublicIp)) parts.Add("public " + rep.GeneratedOnPublicIp);
        return parts.Count > 0 ? string.Join("  ·  ", parts) : "not recorded";
    }

    /// <summary>
    /// A local IP takes precedence. The public IP appears only when no local one is recorded, so at
    /// most two parts are shown. With nothing recorded the cell reads "not recorded".
    /// </summary>
    private static string OriginLine(AuditRun r)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.HostName))   parts.Add(r.HostName);
        if (!string.IsNullOrWhiteSpace(r.LocalIp))    parts.Add(r.LocalIp);
        else if (!string.IsNullOrWhiteSpace(r.PublicIp)) parts.Add(r.PublicIp);
        return parts.Count > 0 ? string.Join(" · ", parts) : "not recorded";
    }

    /// <summary>
    /// Site location and licence identity, side by side in one strip.
    /// </summary>
    private static void IdentityStrip(IContainer c, AuditReport rep)
    {
        c.Background(HeadFill).Border(1).BorderColor(Line).Padding(6).Row(row =>
        {
            row.RelativeItem().Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("Site address",        Coalesce(rep.SiteAddress, "not configured")),
                ("Site coordinates",    CoordTextWithOrigin(rep)),
            }, columns: 1));

            row.ConstantItem(14);

            row.RelativeItem().Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("License status",  Coalesce(Title(rep.LicenseStatus), Title(rep.LicenseMode), "not recorded")),
                ("Installation ID", Shorten(rep.MachineHash, 40)),
            }, columns: 1));
        });
    }

    // ------------------------------------------------------------------ page 1

    private static void Cover(ColumnDescriptor col, AuditReport rep)
    {
        col.Item().PaddingBottom(14).Column(x =>
        {
            x.Item().Text("Backup & Restore Audit Report — Detailed").FontSize(20).Bold().FontColor(Ink);
            x.Item().PaddingTop(2).Text("Record of data-protection operations performed by Velocity Backup Solution")
                .FontSize(9).FontColor(Muted);
        });

        col.Item().Background(HeadFill).Border(1).BorderColor(Line).Padding(12).Column(x =>
        {
            x.Item().Text("REPORTING ENTITY").FontSize(7).Bold().FontColor(Teal).LetterSpacing(0.1f);
            x.Item().PaddingTop(6).Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("Organisation",        Coalesce(rep.OrganisationName, "not configured")),
                ("Licensed to",         Coalesce(rep.LicenseeName, "not recorded")),
                ("Contact",             Coalesce(rep.LicenseeEmail, "not recorded")),
                ("License mode",        Coalesce(rep.LicenseMode, "not recorded")),
                ("Site",                Coalesce(rep.SiteLabel, "not configured")),
                ("Site address",        Coalesce(rep.SiteAddress, "not configured")),
                ("Site coordinates",    CoordTextWithOrigin(rep)),
                ("Installation ID",     Shorten(rep.MachineHash, 32)),
            }));
        });

        col.Item().PaddingTop(10).Background(HeadFill).Border(1).BorderColor(Line).Padding(12).Column(x =>
        {
            x.Item().Text("SOFTWARE LICENSE").FontSize(7).Bold().FontColor(Teal).LetterSpacing(0.1f);
            x.Item().PaddingTop(6).Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("License key",      Coalesce(rep.LicenseKey, "not recorded")),
                ("License status",   Coalesce(Title(rep.LicenseStatus), "not recorded")),
                ("License mode",     Coalesce(rep.LicenseMode, "not recorded")),
                ("Activation ID",    Coalesce(rep.LicenseActivationId, "not recorded")),
                ("Activated on",     Coalesce(rep.LicenseActivated, "not recorded")),
                ("Valid until",      Coalesce(rep.LicenseExpires, "not recorded")),
            }));
            // The key is masked because the full key is not retained for an activated device; stating that here stops
            // a masked figure being read as a transcription error.
            x.Item().PaddingTop(6).Text(
                "The license key is shown in part only. After activation the full key is not retained on this "
                + "machine — a device token becomes the credential — so the closing characters, the activation ID "
                + "and the installation ID together identify the license.")
                .FontSize(6.5f).FontColor(Muted).LineHeight(1.3f);
        });

        col.Item().PaddingTop(10).Background(HeadFill).Border(1).BorderColor(Line).Padding(12).Column(x =>
        {
            x.Item().Text("SCOPE OF THIS REPORT").FontSize(7).Bold().FontColor(Teal).LetterSpacing(0.1f);
            x.Item().PaddingTop(6).Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("Report identifier", rep.ReportId),
                ("Period covered", $"{rep.FromLocal:dd MMMM yyyy} to {rep.ToLocal:dd MMMM yyyy} (inclusive)"),
                ("Operations recorded", $"{rep.Summary.TotalRuns:N0}"),
                ("Generated on", $"{rep.GeneratedLocal:dd MMMM yyyy, HH:mm:ss} {AuditReport.TimeZoneLabel}"),
                ("Generated by", Coalesce(rep.GeneratedBy, "not recorded")),
                ("Generated on host", Coalesce(rep.GeneratedOnHost, "not recorded")),
                ("Host IP address", Coalesce(rep.GeneratedOnLocalIp, "not recorded")),
                ("Host public IP", Coalesce(rep.GeneratedOnPublicIp, "not recorded")),
                ("Software version", Coalesce(rep.ProductVersion, "not recorded")),
            }));
            x.Item().PaddingTop(6).Text(
                "The host named above is the machine on which this document was produced. It is not necessarily the "
                + "machine that executed the operations listed — each entry records its own host and address in Section E.")
                .FontSize(6.5f).FontColor(Muted).LineHeight(1.3f);

            x.Item().PaddingTop(8).Text("Filters applied").FontSize(7).Bold().FontColor(Muted);
            // One line per filter; an empty list leaves the heading on its own.
            foreach (var f in rep.FiltersApplied)
                x.Item().PaddingTop(2).Text(f).FontSize(Small).FontColor(Ink);
        });

        col.Item().PaddingTop(10).Border(1).BorderColor(Line).Padding(12).Column(x =>
        {
            x.Item().Text("BASIS OF PREPARATION").FontSize(7).Bold().FontColor(Teal).LetterSpacing(0.1f);

            x.Item().PaddingTop(6).Text(
                "Every entry in this report is reproduced from an immutable operations log written by the Velocity "
                + "backup service at the moment each operation completed. Job names, source and destination "
                + "details, machine identity, network addresses and site coordinates are recorded at execution time "
                + "and stored with the entry, so a record remains accurate even if the job or its storage location "
                + "is later changed or deleted.")
                .FontSize(Small).FontColor(Ink).LineHeight(1.35f);

            x.Item().PaddingTop(5).Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(Small).FontColor(Ink).LineHeight(1.35f));
                t.Span("Location is reported on two independent bases. ").SemiBold();
                t.Span(
                    "Declared coordinates are supplied by the administrator and identify the physical premises at which "
                    + "the protected system operates; they are the authoritative statement of location. Observed location, "
                    + "where shown, is inferred from the public network address at the time of the operation and is "
                    + "approximate — it commonly resolves to a service provider's facility rather than the premises "
                    + "itself. The two are never combined.");
            });

            x.Item().PaddingTop(5).Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(Small).FontColor(Ink).LineHeight(1.35f));
                t.Span("Fields that were not captured are shown as “not recorded” and are never inferred or substituted. "
                     + "All times are stated in ");
                t.Span(AuditReport.TimeZoneLabel).SemiBold();
                t.Span("; the underlying log stores times in UTC.");
            });
        });
    }

    // ------------------------------------------------------------------ page 2

    private static void SectionA(ColumnDescriptor col, AuditReport rep)
    {
        SectionTitle(col, "A", "Executive summary");

        var s = rep.Summary;
        col.Item().PaddingBottom(8).Row(row =>
        {
            // Four equal-width tiles; Kpi gives each tile right padding, so the last one also ends
            // short of the margin.
            Kpi(row, "Operations", s.TotalRuns.ToString("N0"), $"{s.Backups:N0} backup · {s.Restores:N0} restore");
            // The rate is printed with one decimal place as supplied, for example 96.5%.
            Kpi(row, "Success rate", $"{s.SuccessRatePct:0.0}%", $"{s.Succeeded:N0} of {s.TotalRuns:N0}");
            Kpi(row, "Data protected", Bytes(s.TotalBytes), $"{s.DistinctItems:N0} distinct item(s)");
            Kpi(row, "Active days", $"{s.DaysWithActivity:N0}/{s.DaysCovered:N0}", "days with activity");
        });

        col.Item().Element(e => KeyValueGrid(e, new (string, string)[]
        {
            ("Successful operations", s.Succeeded.ToString("N0")),
            ("Partial operations",    s.Partial.ToString("N0")),
            ("Failed operations",     s.Failed.ToString("N0")),
            ("Distinct jobs",         s.DistinctJobs.ToString("N0")),
            ("Total processing time", Dur(s.TotalDuration)),
            ("Total data volume",     Bytes(s.TotalBytes)),
        }));

        // The heading is printed only when there is at least one observation.
        if (rep.Observations.Count > 0)
        {
            col.Item().PaddingTop(10).Text("Observations").FontSize(8).Bold().FontColor(Ink);
            foreach (var o in rep.Observations)
            {
                col.Item().PaddingTop(3).Row(r =>
                {
                    r.ConstantItem(10).Text("•").FontSize(Small).FontColor(Teal);
                    r.RelativeItem().Text(o).FontSize(Small).FontColor(Ink).LineHeight(1.3f);
                });
            }
        }
    }

    private static void SectionB(ColumnDescriptor col, AuditReport rep)
    {
        SectionTitle(col, "B", "Breakdown by job category");
        // An empty breakdown shows a placeholder instead of a table with only a header.
        if (rep.ByCategory.Count == 0) { Empty(col, "No operations in scope."); return; }
        GroupTable(col, rep.ByCategory, "Category");
    }

    private static void SectionC(ColumnDescriptor col, AuditReport rep)
    {
        SectionTitle(col, "C", "Breakdown by operation type");
        if (rep.ByJobType.Count == 0) { Empty(col, "No operations in scope."); return; }
        GroupTable(col, rep.ByJobType, "Operation type");
    }

    /// <summary>
    /// Eight columns, matched by eight header cells and eight cells per group; adding a figure
    /// needs a column, a header and a cell.
    /// </summary>
    private static void GroupTable(ColumnDescriptor col, List<AuditGroup> groups, string firstHeader)
    {
        col.Item().Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.RelativeColumn(3.2f);
                c.RelativeColumn(1f); c.RelativeColumn(1f); c.RelativeColumn(1f);
                c.RelativeColumn(1f); c.RelativeColumn(1.2f); c.RelativeColumn(1.4f); c.RelativeColumn(1.6f);
            });

            t.Header(h =>
            {
                Th(h.Cell(), firstHeader);
                Th(h.Cell(), "Total", right: true);
                Th(h.Cell(), "OK", right: true);
                Th(h.Cell(), "Partial", right: true);
                Th(h.Cell(), "Failed", right: true);
                Th(h.Cell(), "Rate", right: true);
                Th(h.Cell(), "Volume", right: true);
                Th(h.Cell(), "Duration", right: true);
            });

            foreach (var g in groups)
            {
                Td(t.Cell(), g.Name, bold: true);
                Td(t.Cell(), g.Total.ToString("N0"), right: true);
                Td(t.Cell(), g.Succeeded.ToString("N0"), right: true);
                Td(t.Cell(), g.Partial.ToString("N0"), right: true);
                Td(t.Cell(), g.Failed.ToString("N0"), right: true);
                Td(t.Cell(), $"{g.SuccessRatePct:0.0}%", right: true);
                Td(t.Cell(), Bytes(g.Bytes), right: true);
                Td(t.Cell(), Dur(g.Duration), right: true);
            }
        });
    }

    // ------------------------------------------------------------------ page 3

    private static void SectionD(ColumnDescriptor col, AuditReport rep)
    {
        SectionTitle(col, "D", "Chronological register of operations");

        if (rep.Runs.Count == 0) { Empty(col, "No operations in scope."); return; }

        col.Item().PaddingBottom(4)
           .Text($"All {rep.Runs.Count:N0} operation(s) in period order. Full parameters for each entry appear in "
               + "Section E under the same reference.")
           .FontSize(6.8f).FontColor(Muted);

        col.Item().Table(t =>
        {
            // Execution origin and source appear in Section E, not here, so that the register fits the printable width.
            t.ColumnsDefinition(c =>
            {
                c.ConstantColumn(26);                // #
                c.RelativeColumn(2.0f);              // Date / time
                c.RelativeColumn(2.4f);              // Job
                c.RelativeColumn(1.9f);              // Operation type
                c.RelativeColumn(1.3f);              // Trigger
                c.RelativeColumn(0.9f);              // Items
                c.RelativeColumn(1.2f);              // Volume
                c.RelativeColumn(1.2f);              // Duration
                c.RelativeColumn(1.2f);              // Outcome
            });

            t.Header(h =>
            {
                Th(h.Cell(), "#");
                Th(h.Cell(), "Date / time (IST)");
                Th(h.Cell(), "Job");
                Th(h.Cell(), "Operation");
                Th(h.Cell(), "Trigger");
                Th(h.Cell(), "Items", right: true);
                Th(h.Cell(), "Volume", right: true);
                Th(h.Cell(), "Duration", right: true);
                Th(h.Cell(), "Outcome");
            });

            // Numbered exactly as in Section E, which tells readers to match entries by this
            // number.
            int n = 0;
            foreach (var r in rep.Runs)
            {
                n++;
                Td(t.Cell(), n.ToString(CultureInfo.InvariantCulture));
                Td(t.Cell(), Stamp(r.StartedIst ?? r.RecordedIst));
                Td(t.Cell(), r.JobName, bold: true);
                Td(t.Cell(), r.TypeLabel);
                Td(t.Cell(), Coalesce(Title(r.TriggerKind), "—"));
                Td(t.Cell(), r.ItemCount?.ToString("N0") ?? "—", right: true);
                Td(t.Cell(), r.Bytes.HasValue ? Bytes(r.Bytes.Value) : "—", right: true);
                Td(t.Cell(), r.Duration.HasValue ? Dur(r.Duration.Value) : "—", right: true);
                StatusCell(t.Cell(), r.Status);
            }
        });
    }

    // ------------------------------------------------------------------ page 4

    private static void SectionE(ColumnDescriptor col, AuditReport rep)
    {
        SectionTitle(col, "E", "Operation detail");
        col.Item().PaddingBottom(6)
           .Text("Every recorded parameter for each operation, in the same order and under the same reference "
               + "number as the register in Section D.")
           .FontSize(6.8f).FontColor(Muted);

        // Must walk rep.Runs in the same order as Section D so the "#n" references line up.
        int n = 0;
        foreach (var r in rep.Runs)
        {
            n++;
            // Copies the counter so each entry's lambda keeps its own number, whenever the lambda
            // runs.
            int index = n;
            // EnsureSpace moves an entry to the next page when little room is left, and lets a tall entry split across pages.
            col.Item().PaddingBottom(9).EnsureSpace().Column(x =>
            {
                x.Item().Background(HeadFill).Border(1).BorderColor(Line).Padding(6).Row(row =>
                {
                    row.RelativeItem().Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(Body).FontColor(Ink));
                        t.Span($"#{index}  ").Bold().FontColor(Teal);
                        t.Span(r.JobName).Bold();
                        t.Span("   " + r.TypeLabel).FontColor(Muted);
                    });
                    row.ConstantItem(78).AlignRight().Text(Title(r.Status)).FontSize(8).Bold()
                        .FontColor(StatusColor(r.Status));
                });

                x.Item().Border(1).BorderTop(0).BorderColor(Line).Padding(8).Column(inner =>
                {
                    // Any direction other than "restore" (in any letter case) is labelled Backup.
                    inner.Item().Element(e => KeyValueGrid(e, new (string, string)[]
                    {
                        ("Operation",        r.Direction.Equals("restore", StringComparison.OrdinalIgnoreCase) ? "Restore" : "Backup"),
                        ("Operation type",   r.TypeLabel),
                        ("Data type",        Coalesce(Title(r.DataKind), "not recorded")),
                        ("Category",         r.CategoryName),
                        ("Initiated by",     TriggerText(r.TriggerKind)),
                        ("Attempt",          r.Attempt?.ToString(CultureInfo.InvariantCulture) ?? "not recorded"),
                        ("Started",          r.StartedIst.HasValue ? Stamp(r.StartedIst.Value) + " IST" : "not recorded"),
                        ("Completed",        r.FinishedIst.HasValue ? Stamp(r.FinishedIst.Value) + " IST"
                                             : Stamp(r.RecordedIst) + " IST (log write time)"),
                        ("Time taken",       r.Duration.HasValue ? Dur(r.Duration.Value) : "not recorded"),
                        ("Volume",           r.Bytes.HasValue ? Bytes(r.Bytes.Value) : "not recorded"),
                        ("Items processed",  r.ItemCount?.ToString("N0") ?? "not recorded"),
                        ("Log reference",    r.ExecutionId?.ToString(CultureInfo.InvariantCulture) ?? "not recorded"),
                    }, columns: 2));

                    inner.Item().PaddingTop(7).Text("SOURCE AND DESTINATION").FontSize(6.5f).Bold()
                         .FontColor(Teal).LetterSpacing(0.08f);
                    inner.Item().PaddingTop(3).Element(e => KeyValueGrid(e, new (string, string)[]
                    {
                        ("Source",      Coalesce(r.SourceName, "not recorded")),
                        ("Source detail", Coalesce(r.SourceDetail, "not recorded")),
                        ("Destination", Coalesce(r.DestName, "not recorded")),
                        ("Destination path", Coalesce(r.DestDetail, "not recorded")),
                    }, columns: 1));

                    inner.Item().PaddingTop(7).Text("EXECUTION ORIGIN").FontSize(6.5f).Bold()
                         .FontColor(Teal).LetterSpacing(0.08f);
                    inner.Item().PaddingTop(3).Element(e => KeyValueGrid(e, new (string, string)[]
                    {
                        ("Executed on host",  Coalesce(r.HostName, "not recorded")),
                        ("Service account",   Coalesce(r.OsUser, "not recorded")),
                        ("Local IP address",  Coalesce(r.LocalIp, "not recorded")),
                        ("Public IP address", Coalesce(r.PublicIp, "not recorded")),
                        ("Declared site",     Coalesce(r.SiteLabel, "not recorded")),
                        ("Declared coordinates", r.CoordinatesText),
                        ("Observed location", Coalesce(r.GeoCity, "not recorded") + " (approximate, from IP)"),
                        ("Location basis",    LocationBasis(r.GeoSource)),
                    }));

                    // The items table and its heading appear only when the run lists individual
                    // items.
                    if (r.Items.Count > 0)
                    {
                        inner.Item().PaddingTop(7).Text($"ITEMS PROCESSED ({r.Items.Count:N0})")
                             .FontSize(6.5f).Bold().FontColor(Teal).LetterSpacing(0.08f);
                        inner.Item().PaddingTop(3).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1.8f);
                                c.RelativeColumn(1f);
                                c.RelativeColumn(1f);
                                c.RelativeColumn(1f);
                                c.RelativeColumn(4.2f);
                            });
                            t.Header(h =>
                            {
                                Th(h.Cell(), "Item");
                                Th(h.Cell(), "Outcome");
                                Th(h.Cell(), "Size", right: true);
                                Th(h.Cell(), "Time", right: true);
                                Th(h.Cell(), "Archive / note");
                            });
                            foreach (var it in r.Items)
                            {
                                Td(t.Cell(), it.Name, bold: true);
                                StatusCell(t.Cell(), it.Status);
                                Td(t.Cell(), it.SizeBytes.HasValue ? Bytes(it.SizeBytes.Value) : "—", right: true);
                                Td(t.Cell(), it.Duration.HasValue ? Dur(it.Duration.Value) : "—", right: true);
                                // The archive name is preferred; the item's message is shown only
                                // when there is no archive name.
                                Td(t.Cell(), Coalesce(it.ArchiveName, it.Message, "—"));
                            }
                        });
                    }

                    // A blank message leaves out the whole block, heading included.
                    if (!string.IsNullOrWhiteSpace(r.Message))
                    {
                        inner.Item().PaddingTop(7).Text("RECORDED MESSAGE").FontSize(6.5f).Bold()
                             .FontColor(Teal).LetterSpacing(0.08f);
                        inner.Item().PaddingTop(3).Background("#FAFAFA").Border(1).BorderColor(Line).Padding(5)
                             .Text(r.Message).FontSize(Small).FontColor(Ink).LineHeight(1.3f);
                    }
                });
            });
        }
    }

    // ------------------------------------------------------------------ page 5

    private static void SectionF(ColumnDescriptor col, AuditReport rep)
    {
        SectionTitle(col, "F", "Exceptions register");

        // Enumerated once, so the count in the introduction and the rows below come from the same
        // snapshot of rep.Exceptions.
        var ex = rep.Exceptions.ToList();
        if (ex.Count == 0)
        {
            // Shown when the exceptions list is empty, whatever the run count.
            Empty(col, "No failed, partial, cancelled or interrupted operations are recorded in this period.");
            return;
        }

        col.Item().PaddingBottom(4)
           .Text($"{ex.Count:N0} operation(s) did not complete successfully. Each is reproduced below with the message "
               + "recorded at the time.")
           .FontSize(6.8f).FontColor(Muted);

        col.Item().Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.RelativeColumn(1.9f);
                c.RelativeColumn(2f);
                c.RelativeColumn(1.6f);
                c.RelativeColumn(1.1f);
                c.RelativeColumn(4.6f);
            });

            t.Header(h =>
            {
                Th(h.Cell(), "Date / time (IST)");
                Th(h.Cell(), "Job");
                Th(h.Cell(), "Operation");
                Th(h.Cell(), "Outcome");
                Th(h.Cell(), "Recorded message");
            });

            foreach (var r in ex)
            {
                Td(t.Cell(), Stamp(r.StartedIst ?? r.RecordedIst));
                Td(t.Cell(), r.JobName, bold: true);
                Td(t.Cell(), r.TypeLabel);
                StatusCell(t.Cell(), r.Status);
                Td(t.Cell(), Coalesce(r.Message, "—"));
            }
        });
    }

    private static void SectionG(ColumnDescriptor col, AuditReport rep, string digest)
    {
        // Separates the declaration from the exceptions table above it on the same page.
        col.Item().PaddingTop(14);
        SectionTitle(col, "G", "Declaration");

        col.Item().Border(1).BorderColor(Line).Padding(12).Column(x =>
        {
            x.Item().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(Small).FontColor(Ink).LineHeight(1.4f));
                t.Span("This report was generated directly from the operations log maintained by Velocity Backup "
                     + "Solution on the installation identified on the cover page. It covers the period ");
                t.Span($"{rep.FromLocal:dd MMMM yyyy} to {rep.ToLocal:dd MMMM yyyy}").SemiBold();
                t.Span(" and reproduces ");
                t.Span($"{rep.Summary.TotalRuns:N0}").SemiBold();
                t.Span(" recorded operation(s) without alteration. Entries are written by the backup service at the "
                     + "time each operation completes and are not editable from the application interface.");
            });

            x.Item().PaddingTop(8).Element(e => KeyValueGrid(e, new (string, string)[]
            {
                ("Record digest (SHA-256)", digest),
                ("Entries covered", rep.Summary.TotalRuns.ToString("N0")),
                ("Report identifier", rep.ReportId),
                ("Generated", $"{rep.GeneratedLocal:dd MMMM yyyy, HH:mm:ss} {AuditReport.TimeZoneLabel}"),
            }, columns: 1));

            x.Item().PaddingTop(4).Text(
                "The record digest is computed over the underlying log entries rather than the document layout. "
                + "Any report regenerated from the same entries, at any later date, produces an identical digest; a "
                + "differing digest indicates the underlying entries are not the same.")
               .FontSize(6.5f).FontColor(Muted).LineHeight(1.3f);

            x.Item().PaddingTop(10).Text("SCOPE AND LIMITATION").FontSize(7).Bold().FontColor(Teal).LetterSpacing(0.1f);
            x.Item().PaddingTop(5).Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(6.8f).FontColor(Ink).LineHeight(1.35f));
                t.Span("Velocity Backup Solution is a data-protection tool. It copies, compresses and restores data "
                     + "at the direction of the account holder and their authorised operators. This report records "
                     + "that those operations took place, when, from where and with what outcome. ");
                t.Span("It makes no statement whatsoever about the nature, lawfulness, accuracy, ownership or "
                     + "permitted use of the data itself.").SemiBold();
            });
            x.Item().PaddingTop(4).Text(
                "The account holder is solely responsible for the content of the data protected by this software; "
                + "for the lawfulness of collecting, storing, transferring and retaining it; for obtaining any "
                + "consent, license or authorisation its handling requires; for the security and jurisdiction of "
                + "the destinations it is written to; and for compliance with every applicable law, regulation and "
                + "contractual obligation, including those governing personal data, records retention and "
                + "cross-border transfer. The supplier of this software, its developers, distributors and resellers "
                + "neither inspect nor control that data and accept no liability, of any kind, arising from its "
                + "content or from any lawful or unlawful use made of it by the account holder or any third party.")
               .FontSize(6.8f).FontColor(Ink).LineHeight(1.35f);
            x.Item().PaddingTop(4).Text(
                "This document is a faithful extract of an operations log and is provided for information. It is not "
                + "a certification, attestation or audit opinion, and no warranty is given that the operations it "
                + "records satisfy the requirements of any particular standard, authority or regulator. Backups "
                + "recorded as successful are reported on the basis of the software's own completion and "
                + "verification checks; they are not a guarantee that any given restore will succeed, and periodic "
                + "restore testing by the account holder remains necessary.")
               .FontSize(6.8f).FontColor(Ink).LineHeight(1.35f);

            x.Item().PaddingTop(22).Row(row =>
            {
                row.RelativeItem().Column(y =>
                {
                    y.Item().PaddingTop(26).BorderTop(1).BorderColor(Ink).PaddingTop(4)
                       .Text("Authorised signatory").FontSize(Small).FontColor(Muted);
                    y.Item().PaddingTop(10).Text("Name: ______________________________").FontSize(Small).FontColor(Ink);
                    y.Item().PaddingTop(6).Text("Designation: ________________________").FontSize(Small).FontColor(Ink);
                    y.Item().PaddingTop(6).Text("Date: _______________________________").FontSize(Small).FontColor(Ink);
                });
                row.ConstantItem(24);
                row.RelativeItem().Column(y =>
                {
                    y.Item().Height(74).Border(1).BorderColor(Line)
                       .AlignCenter().AlignMiddle().Text("Seal / stamp").FontSize(Small).FontColor(Muted);
                });
            });
        });

        col.Item().PaddingTop(8).Text("— End of report —").FontSize(Small).FontColor(Muted).AlignCenter();
    }

    // ------------------------------------------------------------------ parts

    private static void SectionTitle(ColumnDescriptor col, string letter, string title)
    {
        col.Item().PaddingBottom(6).Row(row =>
        {
            row.ConstantItem(20).Text(letter).FontSize(13).Bold().FontColor(Teal);
            row.RelativeItem().PaddingTop(2).Text(title).FontSize(12).Bold().FontColor(Ink);
        });
    }

    private static void Empty(ColumnDescriptor col, string text)
    {
        col.Item().Border(1).BorderColor(Line).Padding(10).Text(text).FontSize(Small).FontColor(Muted);
    }

    private static void Kpi(RowDescriptor row, string label, string value, string sub)
    {
        row.RelativeItem().PaddingRight(6).Border(1).BorderColor(Line).Padding(8).Column(x =>
        {
            x.Item().Text(label.ToUpperInvariant()).FontSize(6.2f).Bold().FontColor(Muted).LetterSpacing(0.08f);
            x.Item().PaddingTop(3).Text(value).FontSize(15).Bold().FontColor(Teal);
            x.Item().PaddingTop(1).Text(sub).FontSize(6.2f).FontColor(Muted);
        });
    }

    /// <summary>
    /// Borderless label / value grid with the given number of pairs per row.
    /// </summary>
    private static void KeyValueGrid(IContainer c, (string Label, string Value)[] pairs, int columns = 2)
    {
        // Lays out columns pairs per row, each pair being a label column of relative width 1.25
        // and a value column of 2.4. Cells fill left to right, so a pair always takes two
        // consecutive cells. columns must be at least 1, because zero makes the modulo below throw
        // DivideByZeroException.
        c.Table(t =>
        {
            t.ColumnsDefinition(cd =>
            {
                for (int i = 0; i < columns; i++)
                {
                    cd.RelativeColumn(1.25f);
                    cd.RelativeColumn(2.4f);
                }
            });

            foreach (var (label, value) in pairs)
            {
                t.Cell().PaddingVertical(1.6f).PaddingRight(5).Text(label).FontSize(Small).FontColor(Muted);
                t.Cell().PaddingVertical(1.6f).PaddingRight(10).Text(value).FontSize(Small).FontColor(Ink);
            }

            // Pad a ragged final row so the label/value alternation holds for the next pair written.
            int remainder = pairs.Length % columns;
            // Example: 5 pairs with columns 2 leaves remainder 1, so one blank pair is added to
            // complete the third row.
            if (remainder != 0)
            {
                for (int i = remainder; i < columns; i++)
                {
                    t.Cell().Text("");
                    t.Cell().Text("");
                }
            }
        });
    }

    private static void Th(IContainer c, string text, bool right = false)
    {
        var cell = c.Background(HeadFill).BorderBottom(1).BorderColor(Line)
                    .PaddingVertical(3).PaddingHorizontal(3);
        (right ? cell.AlignRight() : cell).Text(text).FontSize(6.5f).Bold().FontColor(Ink);
    }

    private static void Td(IContainer c, string text, bool right = false, bool bold = false)
    {
        // The light row rule is shared with StatusCell so that status cells line up with the text
        // cells in the same row.
        var cell = c.BorderBottom(1).BorderColor("#EEF2F6").PaddingVertical(2.4f).PaddingHorizontal(3);
        var t = (right ? cell.AlignRight() : cell).Text(text).FontSize(Small).FontColor(Ink);
        if (bold) t.SemiBold();
    }

    /// <summary>
    /// Padding matches Td; text and colour come from Title and StatusColor, and an unknown or blank
    /// status is shown in red.
    /// </summary>
    private static void StatusCell(IContainer c, string status)
    {
        c.BorderBottom(1).BorderColor("#EEF2F6").PaddingVertical(2.4f).PaddingHorizontal(3)
         .Text(Title(status)).FontSize(Small).SemiBold().FontColor(StatusColor(status));
    }

    // ------------------------------------------------------------------ formatting

    private static string StatusColor(string? status) => (status ?? "").Trim().ToLowerInvariant() switch
    {
        "success" or "nochange" => Green,
        "partial" or "interrupted" or "cancelled" => Amber,
        _ => Red,
    };

    /// <summary>How an operation was initiated, in plain language.</summary>
    private static string TriggerText(string? trigger) => (trigger ?? "").Trim().ToLowerInvariant() switch
    {
        "manual"     => "Operator (started manually)",
        "schedule"   => "Scheduler (automatic)",
        "dependency" => "Triggered by a preceding job",
        "recovery"   => "Automatic recovery after interruption",
        _            => "not recorded",
    };

    /// <summary>
    /// Where a coordinate fix came from, in plain language. Two honest bases are distinguished and
    /// never combined — declared physical coordinates, and an approximate reading from the public
    /// network address.
    /// </summary>
    private static string LocationBasis(string? geoSource) => (geoSource ?? "").Trim().ToLowerInvariant() switch
    {
        "declared"    => "Declared by administrator",
        "ip-lookup"   => "Inferred from network address (approximate)",
        "declared+ip" => "Declared by administrator, corroborated by network address",
        _             => "not recorded",
    };

    /// <summary>
    /// Both coordinates are required; if either is missing the result is "not configured". Zero
    /// counts as N or E. Example: -33.8688, 151.2093 gives "33.868800° S, 151.209300° E". The
    /// invariant culture keeps '.' as the decimal separator.
    /// </summary>
    private static string CoordText(double? lat, double? lon)
    {
        if (!lat.HasValue || !lon.HasValue) return "not configured";
        // Zero-padded to six decimals, matching the precision used in the record digest.
        return string.Format(CultureInfo.InvariantCulture,
            "{0:0.000000}° {1}, {2:0.000000}° {3}",
            Math.Abs(lat.Value), lat.Value >= 0 ? "N" : "S",
            Math.Abs(lon.Value), lon.Value >= 0 ? "E" : "W");
    }

    /// <summary>
    /// Coordinates plus an honest tag for how they were obtained. An auto-detected address is an
    /// inexact figure and is never allowed to read as the configured site coordinate.
    /// </summary>
    private static string CoordTextWithOrigin(AuditReport rep)
    {
        // Checked here as well as in CoordText, so a missing coordinate gives plain "not
        // configured" without an origin tag.
        if (!rep.SiteLat.HasValue || !rep.SiteLon.HasValue) return "not configured";
        var basis = CoordText(rep.SiteLat, rep.SiteLon);
        // Only an origin of "manual" (in any letter case) counts as declared. Null or any other
        // value gets the approximate tag, so an auto-detected position is never shown as the
        // administrator's figure.
        bool declared = string.Equals(rep.CoordOrigin, "manual", StringComparison.OrdinalIgnoreCase);
        return basis + (declared ? "  (declared by administrator)" : "  (auto-detected from network address, approximate)");
    }

    /// <summary>
    /// Prints the DateTime as given, with no time-zone conversion. There are two spaces between
    /// date and time, and month names come from the invariant culture, unlike the header dates,
    /// which use the current culture.
    /// </summary>
    private static string Stamp(DateTime ist) => ist.ToString("dd MMM yyyy  HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims and upper-cases only the first character; the rest is kept, so "nochange" becomes
    /// "Nochange". Blank input gives "", which lets a surrounding Coalesce fall through to its next
    /// option.
    /// </summary>
    private static string Title(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Trim();
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// Returns the first option that is neither null nor whitespace, as is and without trimming, or
    /// "" when there is none. Every caller that needs visible text passes a final fixed string such
    /// as "not recorded".
    /// </summary>
    private static string Coalesce(params string?[] options)
    {
        foreach (var o in options)
            if (!string.IsNullOrWhiteSpace(o)) return o!;
        return "";
    }

    /// <summary>
    /// Cuts to max characters and adds an ellipsis. A 64-character value with max 40 prints as the
    /// first 40 characters followed by "…". Blank input gives "not recorded", not "".
    /// </summary>
    private static string Shorten(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return "not recorded";
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// <summary>
    /// Uses 1024-based units up to PB, with at most one decimal. Examples: 1536 gives "1.5 KB",
    /// 1048576 gives "1 MB", 500 gives "500 B". Negative values never enter the loop and print in
    /// bytes. The decimal separator follows the current culture.
    /// </summary>
    private static string Bytes(long b)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
        double v = b;
        int i = 0;
        // Stops at the last unit, so very large values stay in PB instead of running past the end
        // of the array.
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {u[i]}";
    }

    /// <summary>
    /// Formats by magnitude. 450 ms gives "450 ms", 12.34 s gives "12.3 s", 75 s gives "1m 15s",
    /// and 3725 s gives "1h 02m 05s". Hours are not rolled into days, so 26 hours prints as "26h
    /// 00m 00s".
    /// </summary>
    private static string Dur(TimeSpan t)
    {
        if (t.TotalMilliseconds < 1000) return $"{t.TotalMilliseconds:0} ms";
        if (t.TotalSeconds < 60) return $"{t.TotalSeconds:0.0} s";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes}m {t.Seconds:00}s";
        return $"{(int)t.TotalHours}h {t.Minutes:00}m {t.Seconds:00}s";
    }
}
