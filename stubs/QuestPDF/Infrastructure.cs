// Stands in for QuestPDF.Infrastructure's interfaces and TextStyle: the types AuditPdfRenderer names
// (IDocument, IContainer) and those its lambdas receive (IDocumentContainer, ITableCellContainer,
// TextStyle). The containers are slots of the layout tree in Layout.cs.
namespace QuestPDF.Infrastructure;

public interface IDocument
{
}

public interface IDocumentContainer
{
}

/// <summary>A place in the layout that takes one element; the fluent calls fill it.</summary>
public interface IContainer
{
}

public interface ITableCellContainer : IContainer
{
}

internal enum FontWeight
{
    Normal,
    SemiBold,
    Bold,
}

/// <summary>
/// A set of text properties; the ones left unset come from the enclosing default (page, then text block).
/// </summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Default = new();

    internal double? Size { get; private init; }
    internal string? Color { get; private init; }
    internal string? Family { get; private init; }
    internal FontWeight? Weight { get; private init; }
    internal double? Height { get; private init; }
    internal double? Spacing { get; private init; }

    public TextStyle FontSize(float value) => With(new TextStyle { Size = value });
    public TextStyle FontColor(string value) => With(new TextStyle { Color = value });
    public TextStyle FontFamily(string value) => With(new TextStyle { Family = value });
    public TextStyle LineHeight(float value) => With(new TextStyle { Height = value });

    internal TextStyle Weighted(FontWeight value) => With(new TextStyle { Weight = value });
    internal TextStyle Spaced(float value) => With(new TextStyle { Spacing = value });

    /// <summary>This style with every property that <paramref name="over"/> sets taken from it.</summary>
    internal TextStyle With(TextStyle over) => new()
    {
        Size = over.Size ?? Size,
        Color = over.Color ?? Color,
        Family = over.Family ?? Family,
        Weight = over.Weight ?? Weight,
        Height = over.Height ?? Height,
        Spacing = over.Spacing ?? Spacing,
    };
}
