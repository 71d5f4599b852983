// Stands in for QuestPDF's layout elements that AuditPdfRenderer uses: padding, border, background,
// alignment, fixed width and height, room for a split (EnsureSpace), page break, image, column, row and table.
using PdfSharpCore.Drawing;

namespace QuestPDF.Drawing;

internal sealed class PaddingElement(double left, double top, double right, double bottom) : Wrapper
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        double innerHeight = height - top - bottom;
        if (innerHeight < 0 && !force) return null;
        var f = Inner.Layout(ctx, Math.Max(0, width - left - right), Math.Max(0, innerHeight), state, force);
        if (f is null) return null;
        return new Fragment(f.Width + left + right, f.Height + top + bottom,
            (g, box) => f.Draw(g, new XRect(box.X + left, box.Y + top,
                Math.Max(0, box.Width - left - right), Math.Max(0, box.Height - top - bottom))),
            f.Next);
    }
}

/// <summary>Lines on the edges of the box; they take no room of their own.</summary>
internal sealed class BorderElement : Wrapper
{
    public double Left, Top, Right, Bottom;
    public XColor Color = XColors.Black;

    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var f = Inner.Layout(ctx, width, height, state, force);
        if (f is null) return null;
        return new Fragment(f.Width, f.Height, (g, box) =>
        {
            f.Draw(g, box);
            var brush = new XSolidBrush(Color);
            double x = box.X, y = box.Y, w = box.Width, h = box.Height;
            if (Top > 0) g.DrawRectangle(brush, x - Left / 2, y - Top / 2, w + (Left + Right) / 2, Top);
            if (Bottom > 0) g.DrawRectangle(brush, x - Left / 2, y + h - Bottom / 2, w + (Left + Right) / 2, Bottom);
            if (Left > 0) g.DrawRectangle(brush, x - Left / 2, y - Top / 2, Left, h + (Top + Bottom) / 2);
            if (Right > 0) g.DrawRectangle(brush, x + w - Right / 2, y - Top / 2, Right, h + (Top + Bottom) / 2);
        }, f.Next);
    }
}

internal sealed class BackgroundElement(XColor color) : Wrapper
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var f = Inner.Layout(ctx, width, height, state, force);
        if (f is null) return null;
        return new Fragment(f.Width, f.Height, (g, box) =>
        {
            g.DrawRectangle(new XSolidBrush(color), box);
            f.Draw(g, box);
        }, f.Next);
    }
}

/// <summary>
/// Places its content at its own size inside the box it is given. Each position is 0 (left/top), 0.5
/// (centre/middle) or 1 (right/bottom); null leaves that direction filling the box.
/// </summary>
internal sealed class AlignElement(double? horizontal, double? vertical) : Wrapper
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var f = Inner.Layout(ctx, width, height, state, force);
        if (f is null) return null;
        return new Fragment(f.Width, f.Height, (g, box) =>
        {
            double x = box.X, y = box.Y, w = box.Width, h = box.Height;
            if (horizontal is double a) { x += Math.Max(0, w - f.Width) * a; w = Math.Min(w, f.Width); }
            if (vertical is double b) { y += Math.Max(0, h - f.Height) * b; h = Math.Min(h, f.Height); }
            f.Draw(g, new XRect(x, y, w, h));
        }, f.Next);
    }
}

internal sealed class WidthElement(double value) : Wrapper
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        double w = Math.Min(value, width);
        var f = Inner.Layout(ctx, w, height, state, force);
        if (f is null) return null;
        return new Fragment(w, f.Height, (g, box) => f.Draw(g, new XRect(box.X, box.Y, w, box.Height)), f.Next);
    }
}

/// <summary>A box of fixed height; it is not split across pages.</summary>
internal sealed class HeightElement(double value) : Wrapper
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        if (!Fits(value, height) && !force) return null;
        var f = Inner.Layout(ctx, width, value, null, force: true)!;
        return new Fragment(f.Width, value, (g, box) => f.Draw(g, new XRect(box.X, box.Y, box.Width, value)), null);
    }
}

/// <summary>Lets its content split across pages, but moves it to the next page when less than minHeight is left
/// for the part that would stand on this one.</summary>
internal sealed class EnsureSpaceElement(double minHeight) : Wrapper
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var f = Inner.Layout(ctx, width, height, state, force);
        return f is not null && f.Next is not null && height < minHeight && !force ? null : f;
    }
}

/// <summary>Ends the page: placed once as the page's last item, then as nothing at the top of the next.</summary>
internal sealed class PageBreakElement : Element
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
        => state is null ? new Fragment(0, 0, (_, _) => { }, Done.Marker) : Fragment.Empty;
}

/// <summary>A picture as wide as its box, its height from the picture's proportions.</summary>
internal sealed class ImageElement(byte[] data) : Element
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var image = ctx.Image(data);
        double ratio = image.PixelWidth > 0 ? (double)image.PixelHeight / image.PixelWidth : 1;
        double w = width, h = width * ratio;
        if (!Fits(h, height))
        {
            if (!force) return null;
            // Alone on a page and still too tall: shrunk to the height there is.
            h = Math.Max(0, height);
            w = ratio > 0 ? h / ratio : w;
        }
        return new Fragment(w, h, (g, box) => g.DrawImage(image, box.X, box.Y, w, h), null);
    }
}

internal sealed class ColumnElement(IReadOnlyList<Slot> items) : Element
{
    private sealed record At(int Index, object? State);

    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var at = state as At;
        int start = at?.Index ?? 0;
        var placed = new List<(Fragment F, double Y)>();
        double y = 0, w = 0;
        object? next = null;
        for (int i = start; i < items.Count; i++)
        {
            var itemState = i == start ? at?.State : null;
            // Only what starts the page is forced; later items wait for the next page.
            var f = items[i].Layout(ctx, width, height - y, itemState, force && y <= 0);
            if (f is null)
            {
                if (y <= 0) return null;
                next = new At(i, itemState);
                break;
            }
            placed.Add((f, y));
            y += f.Height;
            w = Math.Max(w, f.Width);
            if (f.Next is not null)
            {
                next = new At(i, f.Next);
                break;
            }
        }
        return new Fragment(w, y, (g, box) =>
        {
            foreach (var (f, dy) in placed) f.Draw(g, new XRect(box.X, box.Y + dy, box.Width, f.Height));
        }, next);
    }
}

/// <summary>Column widths: constants first, the rest shared out by the relative weights.</summary>
internal readonly record struct Track(double Constant, double Relative)
{
    public static double[] Widths(IReadOnlyList<Track> tracks, double width)
    {
        double constant = tracks.Sum(t => t.Constant);
        double relative = tracks.Sum(t => t.Relative);
        double rest = Math.Max(0, width - constant);
        return tracks.Select(t => t.Constant + (relative > 0 ? rest * t.Relative / relative : 0)).ToArray();
    }
}

/// <summary>Lays cells side by side at the given widths, as tall as the tallest; a row of a table or a Row.</summary>
internal static class Cells
{
    public static Fragment? Layout(LayoutContext ctx, IReadOnlyList<Element> cells, double[] widths, double height,
        object?[]? states, bool force)
    {
        var frags = new Fragment[cells.Count];
        double h = 0;
        bool more = false;
        for (int i = 0; i < cells.Count; i++)
        {
            var state = states?[i];
            if (ReferenceEquals(state, Done.Marker)) { frags[i] = Fragment.Empty; continue; }
            var f = cells[i].Layout(ctx, widths[i], height, state, force);
            if (f is null) return null;
            frags[i] = f;
            h = Math.Max(h, f.Height);
            more |= f.Next is not null;
        }
        object? next = more ? frags.Select(f => f.Next ?? Done.Marker).ToArray() : null;
        return new Fragment(widths.Sum(), h, (g, box) =>
        {
            double x = box.X;
            for (int i = 0; i < frags.Length; i++)
            {
                frags[i].Draw(g, new XRect(x, box.Y, widths[i], box.Height));
                x += widths[i];
            }
        }, next);
    }
}

internal sealed class RowElement(IReadOnlyList<Track> tracks, IReadOnlyList<Slot> items) : Element
{
    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
        => Cells.Layout(ctx, items, Track.Widths(tracks, width), height, state as object?[], force);
}

/// <summary>Cells filled left to right, row by row; the header rows start every page the table is on.</summary>
internal sealed class TableElement(IReadOnlyList<Track> columns, IReadOnlyList<Slot> header, IReadOnlyList<Slot> body)
    : Element
{
    private sealed record At(int Row, object?[]? States);

    private static List<Slot[]> Rows(IReadOnlyList<Slot> cells, int count)
    {
        var rows = new List<Slot[]>();
        for (int i = 0; i < cells.Count; i += count)
            rows.Add(Enumerable.Range(i, count).Select(k => k < cells.Count ? cells[k] : new Slot()).ToArray());
        return rows;
    }

    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        if (columns.Count == 0) return Fragment.Empty;
        var widths = Track.Widths(columns, width);
        var at = state as At;
        var placed = new List<(Fragment F, double Y)>();
        double y = 0;

        foreach (var row in Rows(header, columns.Count))
        {
            var f = Cells.Layout(ctx, row, widths, height - y, null, force);
            if (f is null) return null;
            placed.Add((f, y));
            y += f.Height;
        }

        var rows = Rows(body, columns.Count);
        int start = at?.Row ?? 0, bodyPlaced = 0;
        object? next = null;
        for (int r = start; r < rows.Count; r++)
        {
            var states = r == start ? at?.States : null;
            var f = Cells.Layout(ctx, rows[r], widths, height - y, states, force && bodyPlaced == 0);
            if (f is null)
            {
                // A header with no row under it is not left at the foot of a page.
                if (bodyPlaced == 0) return null;
                next = new At(r, states);
                break;
            }
            placed.Add((f, y));
            y += f.Height;
            bodyPlaced++;
            if (f.Next is not null)
            {
                next = new At(r, (object?[])f.Next);
                break;
            }
        }
        return new Fragment(widths.Sum(), y, (g, box) =>
        {
            foreach (var (f, dy) in placed) f.Draw(g, new XRect(box.X, box.Y + dy, box.Width, f.Height));
        }, next);
    }
}
