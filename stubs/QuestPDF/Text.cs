// Stands in for QuestPDF.Fluent's text descriptors: Text(...) blocks, their spans, page number and page
// count, and the style calls AuditPdfRenderer chains on them.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class TextSpanDescriptor
{
    internal TextSpanDescriptor(SpanDef span) => Span = span;

    internal SpanDef Span { get; }
}

/// <summary>A text block of one span, from Text(string).</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextElement _element;

    internal TextBlockDescriptor(TextElement element, SpanDef span) : base(span) => _element = element;

    public TextBlockDescriptor AlignCenter()
    {
        _element.Centered = true;
        return this;
    }
}

public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(SpanDef span) : base(span)
    {
    }
}

public static class TextSpanDescriptorExtensions
{
    private static T Style<T>(T d, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        d.Span.Style = change(d.Span.Style);
        return d;
    }

    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, s => s.FontSize(value));
    public static T FontColor<T>(this T d, string value) where T : TextSpanDescriptor => Style(d, s => s.FontColor(value));
    public static T LineHeight<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, s => s.LineHeight(value));
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s.Weighted(FontWeight.Bold));
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s.Weighted(FontWeight.SemiBold));

    /// <summary>Extra room after each character, as a fraction of the font size.</summary>
    public static T LetterSpacing<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, s => s.Spaced(value));
}

/// <summary>A text block of several spans, from Text(Action&lt;TextDescriptor&gt;).</summary>
public sealed class TextDescriptor
{
    private readonly TextElement _element;

    internal TextDescriptor(TextElement element) => _element = element;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _element.BlockStyle = style(TextStyle.Default);

    public TextSpanDescriptor Span(string? text) => new(Add(new SpanDef { Text = text ?? "" }));

    public TextPageNumberDescriptor CurrentPageNumber() => new(Add(new SpanDef { Field = PageField.Current }));

    public TextPageNumberDescriptor TotalPages() => new(Add(new SpanDef { Field = PageField.Total }));

    private SpanDef Add(SpanDef span)
    {
        _element.Spans.Add(span);
        return span;
    }
}
