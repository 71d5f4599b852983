// Stands in for QuestPDF.Fluent's container calls: each one puts an element into the container and, where
// the chain goes on, returns the container inside that element.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    private static Slot Of(IContainer c) => (Slot)c;

    private static IContainer Pad(IContainer c, float left, float top, float right, float bottom)
        => Of(c).Set(new PaddingElement(left, top, right, bottom)).Inner;

    public static IContainer Padding(this IContainer c, float value) => Pad(c, value, value, value, value);
    public static IContainer PaddingTop(this IContainer c, float value) => Pad(c, 0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float value) => Pad(c, 0, 0, 0, value);
    public static IContainer PaddingRight(this IContainer c, float value) => Pad(c, 0, 0, value, 0);
    public static IContainer PaddingVertical(this IContainer c, float value) => Pad(c, 0, value, 0, value);
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Pad(c, value, 0, value, 0);

    /// <summary>A border call straight after another on the same container changes that border.</summary>
    private static IContainer Edge(IContainer c, Action<BorderElement> set)
    {
        var slot = Of(c);
        if (slot.Child is null && slot.Owner is BorderElement open)
        {
            set(open);
            return c;
        }
        var border = slot.Set(new BorderElement());
        set(border);
        return border.Inner;
    }

    public static IContainer Border(this IContainer c, float value)
        => Edge(c, b => b.Left = b.Top = b.Right = b.Bottom = value);
    public static IContainer BorderTop(this IContainer c, float value) => Edge(c, b => b.Top = value);
    public static IContainer BorderBottom(this IContainer c, float value) => Edge(c, b => b.Bottom = value);
    public static IContainer BorderColor(this IContainer c, string color) => Edge(c, b => b.Color = Colour.Parse(color));

    public static IContainer Background(this IContainer c, string color)
        => Of(c).Set(new BackgroundElement(Colour.Parse(color))).Inner;

    private static IContainer Align(IContainer c, double? horizontal, double? vertical)
        => Of(c).Set(new AlignElement(horizontal, vertical)).Inner;

    public static IContainer AlignLeft(this IContainer c) => Align(c, 0, null);
    public static IContainer AlignCenter(this IContainer c) => Align(c, 0.5, null);
    public static IContainer AlignRight(this IContainer c) => Align(c, 1, null);
    public static IContainer AlignMiddle(this IContainer c) => Align(c, null, 0.5);
    public static IContainer AlignBottom(this IContainer c) => Align(c, null, 1);

    public static IContainer Width(this IContainer c, float value) => Of(c).Set(new WidthElement(value)).Inner;
    public static IContainer Height(this IContainer c, float value) => Of(c).Set(new HeightElement(value)).Inner;

    /// <summary>Moves the content to the next page when it would split with less than minHeight left.</summary>
    public static IContainer EnsureSpace(this IContainer c, float minHeight = 150)
        => Of(c).Set(new EnsureSpaceElement(minHeight)).Inner;

    public static void PageBreak(this IContainer c) => Of(c).Set(new PageBreakElement());

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Of(c).Set(new ColumnElement(d.Items));
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Of(c).Set(new RowElement(d.Tracks, d.Items));
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Of(c).Set(new TableElement(d.Columns, d.HeaderCells, d.BodyCells));
    }

    public static void Image(this IContainer c, byte[] imageData) => Of(c).Set(new ImageElement(imageData));

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var element = Of(c).Set(new TextElement());
        var span = new SpanDef { Text = text ?? "" };
        element.Spans.Add(span);
        return new TextBlockDescriptor(element, span);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content)
        => content(new TextDescriptor(Of(c).Set(new TextElement())));
}

public sealed class ColumnDescriptor
{
    internal List<Slot> Items { get; } = new();

    public IContainer Item()
    {
        var item = new Slot();
        Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal List<Track> Tracks { get; } = new();
    internal List<Slot> Items { get; } = new();

    /// <summary>
    /// Always weight 1 here: this stub's RelativeItem takes no size, whereas QuestPDF's
    /// RelativeItem accepts a size argument that defaults to 1.
    /// </summary>
    public IContainer RelativeItem() => Add(new Track(0, 1));

    public IContainer ConstantItem(float width) => Add(new Track(width, 0));

    private Slot Add(Track track)
    {
        var item = new Slot();
        Tracks.Add(track);
        Items.Add(item);
        return item;
    }
}

public sealed class TableDescriptor
{
    internal List<Track> Columns { get; } = new();
    internal List<Slot> HeaderCells { get; } = new();
    internal List<Slot> BodyCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor(Columns));

    /// <summary>Cells that start every page the table is on.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(HeaderCells));

    public ITableCellContainer Cell() => TableCellDescriptor.Add(BodyCells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<Track> _columns;

    internal TableColumnsDefinitionDescriptor(List<Track> columns) => _columns = columns;

    public void ConstantColumn(float width) => _columns.Add(new Track(width, 0));

    public void RelativeColumn(float width) => _columns.Add(new Track(0, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;

    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public ITableCellContainer Cell() => Add(_cells);

    internal static ITableCellContainer Add(List<Slot> cells)
    {
        var cell = new Slot();
        cells.Add(cell);
        return cell;
    }
}
