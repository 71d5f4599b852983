// Stands in for QuestPDF's layout engine: the element tree that the fluent calls build, and how each
// element is placed on a page of given width and height and then drawn with PdfSharpCore.
using System.Globalization;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

/// <summary>
/// What an element placed on one page: its size, how to draw it into the box it is given (at least that
/// size; a table cell gets the height of its row), and where it goes on from on the next page
/// (null once all of it is placed).
/// </summary>
internal sealed class Fragment
{
    public static readonly Fragment Empty = new(0, 0, (_, _) => { }, null);

    public Fragment(double width, double height, Action<XGraphics, XRect> draw, object? next)
    {
        Width = width;
        Height = height;
        Draw = draw;
        Next = next;
    }

    public double Width { get; }
    public double Height { get; }
    public Action<XGraphics, XRect> Draw { get; }
    public object? Next { get; }
}

internal sealed class LayoutContext
{
    public LayoutContext(XGraphics measure) => Fonts = new FontSet(measure);

    public FontSet Fonts { get; }
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }
    public TextStyle DefaultStyle { get; set; } = TextStyle.Default;

    private readonly Dictionary<byte[], XImage> _images = new(ReferenceEqualityComparer.Instance);

    /// <summary>One XImage per picture, so a picture on every page is stored in the file once.</summary>
    public XImage Image(byte[] data)
    {
        if (!_images.TryGetValue(data, out var image))
            _images[data] = image = XImage.FromStream(() => new MemoryStream(data, writable: false));
        return image;
    }
}

internal abstract class Element
{
    /// <summary>
    /// Places the element, from <paramref name="state"/> (null at its start), in width × height. Returns null
    /// when nothing of it fits; with <paramref name="force"/> (the top of an empty page) it places what it can
    /// even where that overflows, so every page moves on.
    /// </summary>
    public abstract Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force);

    protected static bool Fits(double used, double height) => used <= height + 0.01;
}

/// <summary>The state of a part that was all placed on an earlier page.</summary>
internal static class Done
{
    public static readonly object Marker = new();
}

/// <summary>A container: empty, it takes no room; filled, it is its element.</summary>
internal sealed class Slot : Element, ITableCellContainer
{
    /// <summary>The element this slot lies inside, so BorderColor can reach the border just made.</summary>
    public Element? Owner { get; init; }
    public Element? Child { get; private set; }

    public T Set<T>(T child) where T : Element
    {
        if (Child != null) throw new InvalidOperationException("This container already holds an element.");
        Child = child;
        return child;
    }

    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
        => Child is null ? Fragment.Empty : Child.Layout(ctx, width, height, state, force);
}

/// <summary>An element that holds one container inside it.</summary>
internal abstract class Wrapper : Element
{
    protected Wrapper() => Inner = new Slot { Owner = this };

    public Slot Inner { get; }
}

internal static class Colour
{
    /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
    public static XColor Parse(string hex)
    {
        var s = hex.TrimStart('#');
        uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return s.Length switch
        {
            6 => XColor.FromArgb(255, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255),
            8 => XColor.FromArgb((int)(v >> 24), (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255),
            _ => throw new FormatException($"Colour '{hex}' is not #RRGGBB or #AARRGGBB."),
        };
    }
}
