/*
 * Turns a string into lines of positioned glyphs with SkiaSharp, then aligns and draws them. Make
 * splits the text on '\n' and passes each paragraph to AddParagraph, which picks a font for each
 * character, measures each run of one font with pair kerning, and breaks the glyphs greedily into
 * lines. Every paragraph shares the _fonts list, which the layout owns and releases in Dispose.
 * Place sets each line's X and Baseline, which Draw reads, so Place is called before Draw.
 */
using System.Globalization;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Rich text typesetting. Each paragraph carries its own size, weight and
/// kerning, and its glyphs are measured in one run per font, so pair kerning
/// survives line breaks.
/// </summary>
internal sealed class TextLayout : IDisposable
{
    /// <summary>
    /// Kern is added to the advance of every visible glyph, spaces included, in the same pixel
    /// units as Size.
    /// </summary>
    public readonly record struct Paragraph(float Size, SKFontStyleWeight Weight, float Kern = 0);

    /// <summary>
    /// Font indexes _fonts, Char is the index of the first UTF-16 unit in the whole Text, Length is
    /// 1 or 2 units, X is relative to the line start, and Space also marks invisible characters.
    /// </summary>
    public readonly record struct Glyph(
        ushort Id, int Font, int Char, int Length,
        float X, float Advance, bool Space);

    /// <summary>
    /// Start and End form a half-open character range, where End is the next line's Start or the
    /// paragraph end, and the metrics are maxima over the fonts the line uses.
    /// </summary>
    public sealed class Line
    {
        public int Start { get; init; }
        public int End { get; init; }
        public float Width { get; init; }
        public float Ascent { get; init; }
        public float Descent { get; init; }
        public float Leading { get; init; }
        public float FontSize { get; init; }
        public float X { get; set; }
        public float Baseline { get; set; }
        /// <summary>
        /// Make sums this for the layout height, and Place steps down by it.
        /// </summary>
        public float Height => Ascent + Descent + Leading;
        public List<Glyph> Glyphs { get; } = [];
    }

    /// <summary>
    /// Holds one font per distinct typeface and size, so a glyph's Font index stays valid across
    /// paragraphs.
    /// </summary>
    private readonly List<SKFont> _fonts = [];

    public IReadOnlyList<SKFont> Fonts => _fonts;
    public string Text { get; }
    public float Width { get; private set; }
    public float Height { get; private set; }

    public List<Line> Lines { get; } = [];

    private TextLayout(string text) => Text = text;

    public static TextLayout Make(
        string text, Func<int, Paragraph> paragraph, string family, float maxWidth)
    {
        TextLayout layout = new(text);
        // The language is detected once for the whole text and passed to every fallback lookup.
        string language = Rendering.Fonts.Language(text);
        int offset = 0, index = 0;
        foreach (string paragraphText in text.Split('\n'))
        {
            layout.AddParagraph(paragraphText, offset, paragraph(index), family, language, maxWidth);
            // The +1 skips the '\n' that Split removed, so for "ab\ncd" the second paragraph
            // starts at offset 3.
            offset += paragraphText.Length + 1;
            index++;
        }

        layout.Width = layout.Lines.Count == 0
            ? 0
            : layout.Lines.Max(l => l.Width);
        layout.Height = layout.Lines.Sum(l => l.Height);
        return layout;
    }

    /// <summary>
    /// Matches on typeface identity and a size within 0.001; unhinted subpixel fonts with linear
    /// metrics give fractional, unrounded widths.
    /// </summary>
    private int FontIndex(SKTypeface typeface, float size)
    {
        for (int i = 0; i < _fonts.Count; i++)
        {
            if (ReferenceEquals(_fonts[i].Typeface, typeface) &&
                Math.Abs(_fonts[i].Size - size) < 0.001f) return i;
        }
        _fonts.Add(new SKFont(typeface, size)
        { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None, Edging = SKFontEdging.Antialias });
        return _fonts.Count - 1;
    }

    // Zero-advance characters live in the run of whatever font they join.
    private static bool Joins(int code) =>
        code is >= 0xFE00 and <= 0xFE0F or 0x200C or 0x200D or >= 0xE0100 and <= 0xE01EF or >= 0x1F3FB and <= 0x1F3FF
        || CharUnicodeInfo.GetUnicodeCategory(code) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    /// <summary>
    /// Covers Thai, CJK symbols, kana, ideographs, Hangul syllables and fullwidth forms, whose text
    /// may break between any two characters.
    /// </summary>
    private static bool Unspaced(int code) =>
        code is >= 0x0E00 and <= 0x0E7F or >= 0x3000 and <= 0x30FF or >= 0x31F0 and <= 0x31FF
            or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xAC00 and <= 0xD7AF
            or >= 0xF900 and <= 0xFAFF or >= 0xFF00 and <= 0xFFEF or >= 0x20000 and <= 0x2FA1F;
    /// <summary>
    /// Closing punctuation, ASCII, fullwidth and CJK, which must never start a line.
    /// </summary>
    private static bool Closing(int code) =>
        code is 0x2C or 0x2E or 0x21 or 0x3F or 0x3B or 0x3A or 0x29 or 0x5D or 0x7D
            or 0xFF0C or 0xFF0E or 0xFF01 or 0xFF1F or 0xFF09
            or 0x3001 or 0x3002 or 0x300D or 0x300F;

    private void AddParagraph(
        string text, int offset, Paragraph style, string family, string language, float maxWidth)
    {
        SKTypeface primary = Rendering.Fonts.Typeface(family, style.Weight);
        int primaryIndex = FontIndex(primary, style.Size);

        List<Glyph> glyphs = [];
        List<int> codes = [];
        for (int c = 0; c < text.Length;)
        {
            // A lone surrogate has no partner, so it counts as a single unit and keeps its own
            // value as its code.
            int length = char.IsHighSurrogate(text[c]) && c + 1 < text.Length &&
                char.IsLowSurrogate(text[c + 1]) ? 2 : 1;
            int code = length == 2 ? char.ConvertToUtf32(text[c], text[c + 1]) : text[c];

            // A zero-advance character joins whatever is laid out before it, so
            // the combination stays in that run of the same font.
            int font;
            if (glyphs.Count > 0 && Joins(code))
            {
                font = glyphs[^1].Font;
            }
            else if (code < 32 || char.IsWhiteSpace(text, c) || primary.ContainsGlyph(code))
            {
                font = primaryIndex;
            }
            else
            {
                font = FontIndex(Rendering.Fonts.Fallback(primary, code, language), style.Size);
            }

            ushort id = _fonts[font].GetGlyph(code);
            // When the fallback face yields glyph 0 but the primary claims the code, the glyph
            // returns to the primary font.
            if (id == 0 && font != primaryIndex && primary.ContainsGlyph(code))
            {
                font = primaryIndex;
                id = _fonts[font].GetGlyph(code);
            }
            glyphs.Add(new Glyph(id, font, offset + c, length, 0, 0, char.IsWhiteSpace(text, c)));
            codes.Add(code);
            c += length;
        }

        // One measure per font run over the whole paragraph, so pairs kern across
        // the line boundary, which no per-line measure can see.
        float[] kernings = new float[glyphs.Count];
        // A run is a maximal stretch of consecutive glyphs in one font, so fonts [0,0,1,0] give
        // runs [0,2), [2,3) and [3,4).
        for (int runStart = 0, runEnd; runStart < glyphs.Count; runStart = runEnd)
        {
            runEnd = runStart + 1;
            while (runEnd < glyphs.Count && glyphs[runEnd].Font == glyphs[runStart].Font) runEnd++;
            SKFont font = _fonts[glyphs[runStart].Font];
            ushort[] ids = new ushort[runEnd - runStart];
            for (int i = runStart; i < runEnd; i++) ids[i - runStart] = glyphs[i].Id;
            float[] widths = font.GetGlyphWidths(ids);
            for (int i = runStart; i < runEnd; i++) kernings[i] = widths[i - runStart];

            if (ids.Length > 1 && font.Typeface.HasGetKerningPairAdjustments)
            {
                // Adjustment i applies between ids i and i+1 and is added to glyph i's advance, so
                // the last glyph of a run never gets one.
                int[] adjustments = new int[ids.Length - 1];
                if (font.Typeface.GetKerningPairAdjustments(ids, adjustments))
                {
                    // Adjustments are in design units; at size 20 and 1000 units per em, -50
                    // becomes -1 pixel, and the Max guards against division by zero.
                    float unit = font.Size / Math.Max(font.Typeface.UnitsPerEm, 1);
                    for (int i = 0; i < adjustments.Length; i++)
                        kernings[runStart + i] += adjustments[i] * unit;
                }
            }
        }

        for (int i = 0; i < kernings.Length; i++)
        {
            // Control characters, zero-width space, the joiners and U+FEFF take no width, get
            // glyph 0 so Draw skips them, and count as spaces, so they never widen a line.
            bool invisible = codes[i] < 32 || codes[i] is 0x200B or 0x200C or 0x200D or 0xFEFF;
            if (invisible)
            {
                kernings[i] = 0;
                glyphs[i] = glyphs[i] with { Id = 0, Space = true };
                continue;
            }
            // A joining mark after another glyph keeps any positive width but never pulls the pen
            // back.
            if (glyphs[i].Length > 0 && Joins(codes[i]) && i > 0)
                kernings[i] = Math.Max(kernings[i], 0);
            kernings[i] += style.Kern;
        }

        Dictionary<int, SKFontMetrics> metricsOf = [];
        // A break is allowed after a space before a non-space, or between non-spaces when either
        // side is unspaced script, never before a joining mark or closing punctuation.
        bool CanBreakBefore(int k)
        {
            if (k <= 0 || k >= glyphs.Count || Joins(codes[k]) || Closing(codes[k])) return false;
            if (glyphs[k - 1].Space && !glyphs[k].Space) return true;
            return !glyphs[k].Space && (Unspaced(codes[k]) || Unspaced(codes[k - 1]));
        }
        SKFontMetrics Metrics(int font)
        {
            if (!metricsOf.TryGetValue(font, out SKFontMetrics m))
                metricsOf[font] = m = _fonts[font].Metrics;
            return m;
        }

        // The do-while gives an empty paragraph one line of its own.
        int first = 0;
        do
        {
            int last = glyphs.Count;
            float measured = 0;
            int lastFit = -1;
            for (int k = first; k < glyphs.Count; k++)
            {
                // The break test runs before the overflow test, so the overflowing glyph itself
                // can be the break point.
                if (k > first && CanBreakBefore(k)) lastFit = k;
                float advanced = measured + kernings[k];
                // Spaces never overflow, so trailing spaces hang past maxWidth, and k > first
                // keeps at least one glyph on every line.
                if (!glyphs[k].Space && advanced > maxWidth + 0.01f && k > first)
                {
                    // With width 10 per glyph and maxWidth 50, "aaaa bbbb" overflows at the first
                    // b, which is also lastFit, so the line ends there; with no break point after
                    // first, the word is cut at k.
                    last = lastFit > first ? lastFit : k;
                    break;
                }
                measured = advanced;
            }

            float cursor = 0, width = 0;
            float ascent = 0, descent = 0, leading = 0;
            HashSet<int> fontsUsed = [];
            List<Glyph> placed = [];
            for (int k = first; k < last; k++)
            {
                placed.Add(glyphs[k] with { X = cursor, Advance = kernings[k] });
                cursor += kernings[k];
                // Width stops at the last non-space glyph, which excludes trailing spaces.
                if (!glyphs[k].Space) width = cursor;
                fontsUsed.Add(glyphs[k].Font);
            }

            // Empty lines still size themselves, from the paragraph face.
            if (fontsUsed.Count == 0) fontsUsed.Add(primaryIndex);
            foreach (int font in fontsUsed)
            {
                SKFontMetrics m = Metrics(font);
                // SkiaSharp reports ascent as a negative distance above the baseline, hence the
                // negation.
                ascent = Math.Max(ascent, -m.Ascent);
                descent = Math.Max(descent, m.Descent);
                leading = Math.Max(leading, m.Leading);
            }

            // An empty paragraph yields Start and End both equal to the paragraph's end.
            Line line = new Line
            {
                Start = first < glyphs.Count ? glyphs[first].Char : offset + text.Length,
                End = last < glyphs.Count ? glyphs[last].Char : offset + text.Length,
                Width = width, Ascent = ascent, Descent = descent, Leading = leading,
                FontSize = style.Size
            };
            line.Glyphs.AddRange(placed);
            Lines.Add(line);

            first = last;
        } while (first < glyphs.Count);
    }

    /// <summary>
    /// Lines are stacked from y 0 downward, and a line wider than frameWidth gets a negative X when
    /// centered or right-aligned.
    /// </summary>
    public void Place(float frameWidth, SKTextAlign align)
    {
        float top = 0;
        foreach (Line line in Lines)
        {
            line.X = align switch
            {
                SKTextAlign.Center => (frameWidth - line.Width) / 2,
                SKTextAlign.Right => frameWidth - line.Width,
                _ => 0
            };
            line.Baseline = top + line.Ascent;
            top += line.Height;
        }
    }

    // Horizontal position of a caret before the given character.
    public static float Offset(Line line, int index)
    {
        foreach (Glyph g in line.Glyphs)
            if (g.Char >= index) return g.X;
        return line.Glyphs.Count == 0 ? 0 : line.Glyphs[^1].X + line.Glyphs[^1].Advance;
    }

    /// <summary>
    /// Draws the laid-out text. <paramref name="colorAt"/> receives the source
    /// character index, which lets a caller change the color mid-run; the
    /// <paramref name="include"/> predicate selects which glyphs are drawn.
    /// </summary>
    public void Draw(
        SKCanvas canvas, SKPoint origin, Func<int, SKColor> colorAt,
        Func<Glyph, bool>? include = null, (float StrokeWidth, SKColor Color)? stroke = null)
    {
        using SKPaint fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
        using SKPaint? outline = stroke is { } s
            ? new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = s.StrokeWidth,
                Color = s.Color,
                StrokeJoin = SKStrokeJoin.Round
            }
            : null;

        // Each line is drawn as blobs of consecutive glyphs that share a font and a color,
        // skipping spaces, glyph 0 and any glyph the filter excludes.
        foreach (Line line in Lines)
        {
            int g = 0;
            while (g < line.Glyphs.Count)
            {
                Glyph glyph = line.Glyphs[g];
                if (glyph.Space || glyph.Id == 0 || include != null && !include(glyph)) { g++; continue; }

                SKColor color = colorAt(glyph.Char);
                int end = g + 1;
                while (end < line.Glyphs.Count)
                {
                    Glyph next = line.Glyphs[end];
                    if (next.Font != glyph.Font || next.Space || next.Id == 0 ||
                        include != null && !include(next) ||
                        colorAt(next.Char) != color) break;
                    end++;
                }

                // A fully transparent run is skipped, and so is its outline.
                if (color.Alpha > 0)
                {
                    ushort[] ids = new ushort[end - g];
                    float[] x = new float[end - g];
                    for (int i = g; i < end; i++)
                    {
                        ids[i - g] = line.Glyphs[i].Id;
                        // Positions are absolute, from the origin plus the line's X and the
                        // glyph's X, with a shared baseline.
                        x[i - g] = origin.X + line.X + line.Glyphs[i].X;
                    }
                    using SKTextBlobBuilder builder = new();
                    builder.AddHorizontalRun(ids, _fonts[glyph.Font], x, origin.Y + line.Baseline);
                    using SKTextBlob? blob = builder.Build();
                    if (blob != null)
                    {
                        fill.Color = color;
                        canvas.DrawText(blob, 0, 0, fill);
                        // The outline goes over the fill, so it covers the inner half of the
                        // stroke width.
                        if (outline != null) canvas.DrawText(blob, 0, 0, outline);
                    }
                }
                g = end;
            }
        }
    }

    public void Dispose()
    {
        // Afterwards Fonts is empty, so glyph fonts can no longer be resolved for drawing.
        foreach (SKFont font in _fonts) font.Dispose();
        _fonts.Clear();
    }
}
