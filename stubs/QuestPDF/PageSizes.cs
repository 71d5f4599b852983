// Stands in for QuestPDF.Helpers' page sizes: A4 and its landscape turn, in PDF points.
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    internal PageSize(double width, double height)
    {
        Width = width;
        Height = height;
    }

    internal double Width { get; }
    internal double Height { get; }

    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 => new(595.28, 841.89);
}
