// Stands in for QuestPDF's Document.Create, page descriptor and GeneratePdf: composes the pages and writes
// them as a PDF with PdfSharpCore. Header and footer repeat on every page, the content flows over as many
// pages as it needs, the background lies under each page, and "page X of Y" is filled in by laying the
// document out once more when the page count is known.
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.PixelFormats;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _compose;

    private Document(Action<IDocumentContainer> compose) => _compose = compose;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    internal List<PageDescriptor> Compose()
    {
        var container = new DocumentContainer();
        _compose(container);
        return container.Pages;
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = new();
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal double MarginValue { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();
    internal Slot BackgroundSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => MarginValue = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => TextStyle = style(TextStyle.Default);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
    /// <summary>A layer under the whole page, behind header, content and footer.</summary>
    public IContainer Background() => BackgroundSlot;
}

public static class GenerateExtensions
{
    private static readonly object Gate = new();

    public static void GeneratePdf(this IDocument document, string filePath)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
        lock (Gate)
        {
            FontFiles.Install();
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
        }
        using var pdf = PageWriter.Write(((Document)document).Compose());
        pdf.Save(filePath);
    }
}

internal static class PageWriter
{
    private sealed record PagePlan(PageDescriptor Set, Fragment Header, Fragment Content, Fragment Footer, Fragment? Background);

    public static PdfDocument Write(List<PageDescriptor> sets)
    {
        using var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var ctx = new LayoutContext(measure);

        // The first pass counts the pages; a second lays them out again with the count known.
        var plan = Plan(ctx, sets);
        for (int pass = 0; pass < 3 && plan.Count != ctx.TotalPages; pass++)
        {
            ctx.TotalPages = plan.Count;
            plan = Plan(ctx, sets);
        }

        var pdf = new PdfDocument();
        foreach (var p in plan)
        {
            var page = pdf.AddPage();
            double w = p.Set.PageSize.Width, h = p.Set.PageSize.Height, m = p.Set.MarginValue;
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);
            using var g = XGraphics.FromPdfPage(page);
            p.Background?.Draw(g, new XRect(0, 0, w, h));
            p.Header.Draw(g, new XRect(m, m, w - 2 * m, p.Header.Height));
            p.Content.Draw(g, new XRect(m, m + p.Header.Height, w - 2 * m, p.Content.Height));
            p.Footer.Draw(g, new XRect(m, h - m - p.Footer.Height, w - 2 * m, p.Footer.Height));
        }
        return pdf;
    }

    private static List<PagePlan> Plan(LayoutContext ctx, List<PageDescriptor> sets)
    {
        var plan = new List<PagePlan>();
        foreach (var set in sets)
        {
            double w = set.PageSize.Width, h = set.PageSize.Height, m = set.MarginValue;
            double innerW = Math.Max(0, w - 2 * m), innerH = Math.Max(0, h - 2 * m);
            ctx.DefaultStyle = set.TextStyle;
            object? state = null;
            do
            {
                if (plan.Count >= 10_000) throw new InvalidOperationException("The document runs past 10,000 pages.");
                ctx.PageNumber = plan.Count + 1;
                var header = set.HeaderSlot.Layout(ctx, innerW, innerH, null, force: true)!;
                var footer = set.FooterSlot.Layout(ctx, innerW, innerH - header.Height, null, force: true)!;
                double room = Math.Max(0, innerH - header.Height - footer.Height);
                // Content too tall for an empty page is forced onto it here and drawn past its
                // room, over the footer and bottom margin. QuestPDF instead stops generation with
                // a DocumentLayoutException when content cannot fit the space it is given.
                var content = set.ContentSlot.Layout(ctx, innerW, room, state, force: false)
                              ?? set.ContentSlot.Layout(ctx, innerW, room, state, force: true)!;
                var background = set.BackgroundSlot.Child is null ? null
                    : set.BackgroundSlot.Layout(ctx, w, h, null, force: true);
                plan.Add(new PagePlan(set, header, content, footer, background));
                state = content.Next;
            } while (state is not null);
        }
        return plan;
    }
}
