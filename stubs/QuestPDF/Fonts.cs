// Stands in for the font handling QuestPDF does for itself: finds the TrueType files for the family the
// document names ("Lato": Debian's fonts-lato) with a fallback (DejaVu Sans: fonts-dejavu-core; Segoe UI or
// Arial on Windows), hands them to PdfSharpCore (which needs a font resolver on Linux), and measures text.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal sealed class FontFiles : IFontResolver
{
    private static readonly object Gate = new();
    private static bool _installed;

    /// <summary>Makes this the resolver PdfSharpCore asks, once per process.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (_installed) return;
            GlobalFontSettings.FontResolver = new FontFiles();
            _installed = true;
        }
    }

    private const char WeightMark = '#';
    private readonly Lazy<Dictionary<string, string>> _files = new(FindFiles);

    /// <summary>The name handed to XFont: the family and the weight, which this resolver reads back.</summary>
    public static string FaceKey(string? family, FontWeight weight) => $"{family ?? ""}{WeightMark}{weight}";

    public string DefaultFontName => "Lato";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var parts = familyName.Split(WeightMark);
        var weight = parts.Length > 1 && Enum.TryParse<FontWeight>(parts[1], out var w) ? w
            : isBold ? FontWeight.Bold : FontWeight.Normal;
        foreach (var name in Candidates(parts[0], weight))
            if (_files.Value.TryGetValue(name.ToLowerInvariant(), out var path))
                return new FontResolverInfo(path);
        throw new InvalidOperationException(
            $"No font file for '{parts[0]}' ({weight}) nor a fallback: install fonts-lato or fonts-dejavu-core.");
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);

    /// <summary>File names to try: the family's own files, then DejaVu Sans, then Windows' own fonts.</summary>
    private static IEnumerable<string> Candidates(string family, FontWeight weight)
    {
        var f = family.Replace(" ", "");
        if (f.Length > 0)
        {
            if (weight == FontWeight.Normal) { yield return f + "-Regular.ttf"; yield return f + ".ttf"; }
            if (weight == FontWeight.SemiBold) { yield return f + "-Semibold.ttf"; yield return f + "-SemiBold.ttf"; }
            if (weight != FontWeight.Normal) yield return f + "-Bold.ttf";
        }
        if (weight == FontWeight.Normal)
        {
            yield return "DejaVuSans.ttf"; yield return "segoeui.ttf"; yield return "arial.ttf";
        }
        else
        {
            yield return "DejaVuSans-Bold.ttf";
            if (weight == FontWeight.SemiBold) yield return "seguisb.ttf";
            yield return "segoeuib.ttf"; yield return "arialbd.ttf";
        }
    }

    private static Dictionary<string, string> FindFiles()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dirs = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Fonts"),
            "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, ".fonts"),
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
        };
        var files = new Dictionary<string, string>();
        foreach (var dir in dirs.Where(d => d.Length > 0 && Directory.Exists(d)))
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                    files.TryAdd(Path.GetFileName(path).ToLowerInvariant(), path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return files;
    }
}

/// <summary>A text style made concrete: the font, the brush and the line metrics.</summary>
internal sealed class RunStyle
{
    public required XFont Font { get; init; }
    public required XBrush Brush { get; init; }
    public required double Size { get; init; }
    /// <summary>Extra room after each character, in points.</summary>
    public required double Spacing { get; init; }
    public required double Ascent { get; init; }
    public required double Descent { get; init; }
    /// <summary>The height of a line in this style.</summary>
    public required double LineBox { get; init; }
}

internal sealed class FontSet(XGraphics measure)
{
    private const double DefaultSize = 12;
    private readonly Dictionary<(string?, FontWeight, double, string?, double?, double?), RunStyle> _styles = new();
    private readonly Dictionary<(XFont, string), double> _widths = new();

    public RunStyle Resolve(TextStyle s)
    {
        var weight = s.Weight ?? FontWeight.Normal;
        double size = s.Size ?? DefaultSize;
        var key = (s.Family, weight, size, s.Color, s.Height, s.Spacing);
        if (_styles.TryGetValue(key, out var run)) return run;

        var font = new XFont(FontFiles.FaceKey(s.Family, weight), size, XFontStyle.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));
        var m = font.Metrics;
        double ascent = size * m.Ascent / m.UnitsPerEm, descent = size * Math.Abs(m.Descent) / m.UnitsPerEm;
        return _styles[key] = new RunStyle
        {
            Font = font,
            Brush = new XSolidBrush(s.Color is null ? XColors.Black : Colour.Parse(s.Color)),
            Size = size,
            Spacing = (s.Spacing ?? 0) * size,
            Ascent = ascent,
            Descent = descent,
            // LineHeight is a multiple of the font size; unset, a line is the font's own height.
            LineBox = s.Height is double h ? h * size : ascent + descent,
        };
    }

    public double Width(string text, RunStyle style)
    {
        if (text.Length == 0) return 0;
        if (!_widths.TryGetValue((style.Font, text), out var w))
            _widths[(style.Font, text)] = w = measure.MeasureString(text, style.Font).Width;
        return w + style.Spacing * text.Length;
    }
}
