// Stands in for QuestPDF's text layout: spans of differing style in one block, wrapped at spaces (a word
// wider than the line is cut between characters), line height, letter spacing, left or centred lines,
// page number and page count, and lines that flow on to the next page.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal enum PageField
{
    None,
    Current,
    Total,
}

internal sealed class SpanDef
{
    public string Text { get; init; } = "";
    public PageField Field { get; init; }
    public TextStyle Style { get; set; } = TextStyle.Default;
}

internal sealed class TextElement : Element
{
    public List<SpanDef> Spans { get; } = new();
    public TextStyle BlockStyle { get; set; } = TextStyle.Default;
    public bool Centered { get; set; }

    private sealed record Run(string Text, RunStyle Style, double Width, bool IsSpace);

    private sealed class Line
    {
        public List<Run> Runs { get; } = new();
        public double Width, Height, Baseline;
    }

    private (LayoutContext?, double, int, int) _cacheKey;
    private List<Line>? _cache;

    public override Fragment? Layout(LayoutContext ctx, double width, double height, object? state, bool force)
    {
        var lines = Lines(ctx, width);
        int start = state is int i ? i : 0, end = start;
        double y = 0;
        while (end < lines.Count && (Fits(y + lines[end].Height, height) || (force && end == start)))
            y += lines[end++].Height;
        if (end == start) return null;
        var shown = lines.GetRange(start, end - start);
        return new Fragment(shown.Max(l => l.Width), y, (g, box) => Draw(g, box, shown),
            end < lines.Count ? end : null);
    }

    private void Draw(XGraphics g, XRect box, List<Line> lines)
    {
        double y = box.Y;
        foreach (var line in lines)
        {
            double x = box.X + (Centered ? Math.Max(0, (box.Width - line.Width) / 2) : 0);
            double baseline = y + line.Baseline;
            for (int i = 0; i < line.Runs.Count;)
            {
                // Neighbouring runs of one style are drawn as one string.
                var style = line.Runs[i].Style;
                int j = i;
                double w = 0;
                while (j < line.Runs.Count && line.Runs[j].Style == style) w += line.Runs[j++].Width;
                var text = string.Concat(line.Runs.Skip(i).Take(j - i).Select(r => r.Text));
                if (style.Spacing == 0)
                    g.DrawString(text, style.Font, style.Brush, x, baseline, XStringFormats.BaseLineLeft);
                else
                {
                    double cx = x;
                    foreach (var ch in text)
                    {
                        var s = ch.ToString();
                        g.DrawString(s, style.Font, style.Brush, cx, baseline, XStringFormats.BaseLineLeft);
                        cx += g.MeasureString(s, style.Font).Width + style.Spacing;
                    }
                }
                x += w;
                i = j;
            }
            y += line.Height;
        }
    }

    private List<Line> Lines(LayoutContext ctx, double width)
    {
        bool paged = Spans.Any(s => s.Field != PageField.None);
        var key = (ctx, width, paged ? ctx.PageNumber : 0, paged ? ctx.TotalPages : 0);
        if (_cache is not null && _cacheKey == key) return _cache;

        var fonts = ctx.Fonts;
        var block = ctx.DefaultStyle.With(BlockStyle);
        var lines = new List<Line>();
        var line = new Line();
        var word = new List<(string Text, RunStyle Style)>();
        var lastStyle = fonts.Resolve(block);
        double x = 0;
        bool ink = false, wrapped = false;

        void EndLine(bool wrap)
        {
            while (line.Runs.Count > 0 && line.Runs[^1].IsSpace) line.Runs.RemoveAt(line.Runs.Count - 1);
            line.Width = line.Runs.Sum(r => r.Width);
            var styles = line.Runs.Count > 0 ? line.Runs.Select(r => r.Style).ToList() : new List<RunStyle> { lastStyle };
            line.Height = styles.Max(s => s.LineBox);
            line.Baseline = styles.Max(s => (s.LineBox - s.Ascent - s.Descent) / 2 + s.Ascent);
            lines.Add(line);
            line = new Line();
            x = 0;
            ink = false;
            wrapped = wrap;
        }

        void Add(string text, RunStyle style, double w, bool space)
        {
            line.Runs.Add(new Run(text, style, w, space));
            x += w;
            ink |= !space;
        }

        // A word wider than a line: as many characters as fit, then the rest on the next lines.
        void Cut(string text, RunStyle style)
        {
            while (text.Length > 0)
            {
                double w = fonts.Width(text, style);
                if (Fits(x + w, width)) { Add(text, style, w, false); return; }
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Fits(x + fonts.Width(text[..mid], style), width)) lo = mid; else hi = mid - 1;
                }
                if (lo == 0)
                {
                    if (ink) { EndLine(true); continue; }
                    lo = 1;
                }
                if (lo < text.Length && char.IsHighSurrogate(text[lo - 1])) lo++;
                Add(text[..lo], style, fonts.Width(text[..lo], style), false);
                EndLine(true);
                text = text[lo..];
            }
        }

        void FlushWord()
        {
            if (word.Count == 0) return;
            double w = word.Sum(p => fonts.Width(p.Text, p.Style));
            if (!Fits(x + w, width) && ink) EndLine(true);
            if (Fits(x + w, width))
                foreach (var (text, style) in word) Add(text, style, fonts.Width(text, style), false);
            else
                foreach (var (text, style) in word) Cut(text, style);
            word.Clear();
        }

        foreach (var span in Spans)
        {
            var style = fonts.Resolve(block.With(span.Style));
            lastStyle = style;
            var text = span.Field switch
            {
                PageField.Current => ctx.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                PageField.Total => ctx.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => span.Text,
            };
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (c == '\r') { i++; continue; }
                if (c == '\n') { FlushWord(); EndLine(false); i++; continue; }
                int j = i;
                bool space = c == ' ' || c == '\t';
                while (j < text.Length && text[j] is not ('\r' or '\n') && (text[j] == ' ' || text[j] == '\t') == space) j++;
                var piece = text[i..j].Replace('\t', ' ');
                if (!space) word.Add((piece, style));
                else
                {
                    FlushWord();
                    // Spaces where a line was broken are not carried to the start of the next.
                    if (ink || !wrapped) Add(piece, style, fonts.Width(piece, style), true);
                }
                i = j;
            }
        }
        FlushWord();
        EndLine(false);

        _cacheKey = key;
        return _cache = lines;
    }
}
