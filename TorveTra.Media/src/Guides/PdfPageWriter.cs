using System.Text;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Guides;

/// <summary>
/// Lays a guide out page by page on a Skia PDF document. Text is wrapped within the margins,
/// steps carry a numbered badge, their caption and their screenshot, and each page closes with
/// a single centered page number.
/// </summary>
internal sealed class PdfPageWriter : IDisposable
{
    /// <summary>Heading at the top of the first page.</summary>
    public static readonly TextStyle TitleStyle = new(24, Bold: true, Gray: 0.10f, LineSpacing: 2);

    /// <summary>The introduction beneath the heading.</summary>
    public static readonly TextStyle IntroductionStyle = new(12, Bold: false, Gray: 0.27f, LineSpacing: 3);

    /// <summary>A step's title, beside its badge.</summary>
    public static readonly TextStyle StepTitleStyle = new(14.5f, Bold: true, Gray: 0.10f, LineSpacing: 1);

    /// <summary>A step's caption.</summary>
    public static readonly TextStyle BodyStyle = new(11.5f, Bold: false, Gray: 0.16f, LineSpacing: 3);

    /// <summary>Page number, centered near the foot of the page, and drawn in no other place.</summary>
    private static readonly TextStyle PageNumberStyle = new(9, Bold: false, Gray: 0.5f, LineSpacing: 0);

    /// <summary>The digit in a step's badge, laid over its accent circle.</summary>
    private static readonly TextStyle NumberStyle = new(11.5f, Bold: true, Gray: 1, LineSpacing: 0);

    private const float Margin = 54f;
    private const float ParagraphSpacing = 6f;

    /// <summary>The faces and fonts the document is set in, created once rather than per draw call.</summary>
    private readonly PdfFonts _fonts = new();

    private readonly SKDocument _document;
    private readonly SKSize _pageSize;
    private readonly Rgba _accent;

    private SKCanvas? _canvas;
    private float _y;
    private int _page;

    public PdfPageWriter(SKDocument document, SKSize pageSize, Rgba accent)
    {
        _document = document;
        _pageSize = pageSize;
        _accent = accent;
    }

    private float ContentWidth => _pageSize.Width - 2 * Margin;

    private float Bottom => _pageSize.Height - Margin - 14; // 14pt above the page number

    private float Remaining => Bottom - _y;

    private float ContentHeight => Bottom - Margin;

    private bool AtTopOfPage => _y <= Margin + 0.5f;

    /// <summary>Begin the next page. Nothing has been placed on it yet.</summary>
    public void BeginPage()
    {
        _canvas = _document.BeginPage(_pageSize.Width, _pageSize.Height);
        _page++;
        _y = Margin;
    }

    /// <summary>Close the current page, centering its number in the footer strip.</summary>
    public void EndPage()
    {
        // Calling EndPage with no open page does nothing, so it may follow a NewPage or be
        // repeated.
        if (_canvas is null) return;

        // Pages are counted from one: BeginPage increments before anything is drawn.
        var number = _page.ToString(System.Globalization.CultureInfo.CurrentCulture);
        var width = _fonts.Measure(number, PageNumberStyle);
        var metrics = _fonts.Metrics(PageNumberStyle);
        // The baseline sits so the text's top is 7pt above the middle of the bottom margin; the
        // ascent is negative, so subtracting it moves down.
        _fonts.Draw(_canvas, number, (_pageSize.Width - width) / 2f,
            _pageSize.Height - Margin / 2f - 7f - metrics.Ascent,
            PageNumberStyle, Gray(PageNumberStyle.Gray));

        _document.EndPage();
        _canvas = null;
    }

    /// <summary>Close the current page and open the next.</summary>
    private void NewPage()
    {
        EndPage();
        BeginPage();
    }

    /// <summary>Move down by a fixed space. Never breaks a page on its own.</summary>
    public void Space(float points) => _y += points;

    private SKCanvas Canvas => _canvas ?? throw new InvalidOperationException("No page is open.");

    /// <summary>The export's logo, fitted within 160 by 44 points and never enlarged, at the head of the page.</summary>
    public void DrawLogo(byte[] png, int width, int height)
    {
        using var logo = SKImage.FromEncodedData(png);
        // Nothing is drawn and no space is taken when the image cannot be decoded or a dimension
        // is not positive.
        if (logo is null || width <= 0 || height <= 0) return;

        // A 320 by 88 logo scales by 0.5 to 160 by 44; a 100 by 20 logo keeps its size, as the
        // scale is capped at 1.
        var scale = Math.Min(Math.Min(160f / width, 44f / height), 1f);
        var rectangle = SKRect.Create(Margin, _y, width * scale, height * scale);
        Canvas.DrawImage(logo, rectangle, GuidePictures.Sampling);
        _y += rectangle.Height + 22;
    }

    /// <summary>A wrapped block: as many lines as the remaining space holds, the rest on the next page.</summary>
    public void DrawText(string text, TextStyle style)
    {
        var lines = Layout(text, style, ContentWidth);
        var step = LineHeight(style);
        var index = 0;
        while (index < lines.Count)
        {
            // Under 30pt left, a block starts on the next page rather than leaving a lone line at
            // the foot; at the top of a page this never triggers, so an empty page is never
            // skipped.
            if (Remaining < 30 && !AtTopOfPage) NewPage();

            // The first line on a fresh page is placed even when taller than the space, so a style
            // whose line height exceeds the content height still advances instead of looping on
            // new pages.
            for (var placed = 0; index < lines.Count && (step <= Remaining || placed == 0 && AtTopOfPage); index++, placed++)
            {
                DrawLine(lines[index].Text, Margin, _y, style);
                _y += step;
                // The paragraph gap goes only between paragraphs, never after the block's last
                // line, so a caption's height matches what Height reports.
                if (lines[index].EndsParagraph && index < lines.Count - 1) _y += ParagraphSpacing;
            }

            // Lines remain only when the page filled up, so the loop resumes on a fresh page with
            // the next unplaced line.
            if (index < lines.Count) NewPage();
        }
    }

    /// <summary>
    /// A step: a number badge with the title beside it, the caption beneath, and the screenshot
    /// beneath both. The screenshot follows the caption if it fits, and
    /// opens the next page otherwise.
    /// </summary>
    public void DrawStep(PreparedGuide.Step step)
    {
        var title = Layout(step.Title, StepTitleStyle, ContentWidth - 34);
        var titleHeight = Height(title, StepTitleStyle);
        // A badge is 24pt across, so the title row is never shorter than it.
        var block = Math.Max(titleHeight, 24);

        var bodyHeight = step.Text.Length == 0
            ? 0
            : Height(Layout(step.Text, BodyStyle, ContentWidth), BodyStyle) + 8;

        var imageSize = step.Png is null ? SKSize.Empty : ImageSize(step.PixelWidth, step.PixelHeight);
        var imageHeight = step.Png is null ? 0 : imageSize.Height + 12;
        var stepHeight = block + bodyHeight + imageHeight;

        // A step that fits a page but not what is left of this one moves whole. A longer one
        // moves only when its title and the start of its caption do not fit here.
        if (stepHeight > Remaining && !AtTopOfPage && (stepHeight <= ContentHeight || block + Math.Min(bodyHeight, 60) + 40 > Remaining))
            NewPage();

        // The badge: a circle in the accent color, with the step's number over it.
        using (var paint = new SKPaint { IsAntialias = true, Color = GuideRenderer.Color(_accent) })
            Canvas.DrawCircle(Margin + 24 / 2f, _y + 24 / 2f, 24 / 2f, paint);

        var number = step.Number.ToString(System.Globalization.CultureInfo.CurrentCulture);
        var numberWidth = _fonts.Measure(number, NumberStyle);
        var numberMetrics = _fonts.Metrics(NumberStyle);
        // Half the cap height below the circle's center puts the digits' middle on it.
        _fonts.Draw(Canvas, number, Margin + 24 / 2f - numberWidth / 2f,
            _y + 24 / 2f + numberMetrics.CapHeight / 2f, NumberStyle, SKColors.White);

        // A title shorter than the badge is centered beside it.
        var topOfTitle = _y + Math.Max(0, (block - titleHeight) / 2);
        var titleStep = LineHeight(StepTitleStyle);
        for (var index = 0; index < title.Count; index++)
            DrawLine(title[index].Text, Margin + 34, topOfTitle + index * titleStep, StepTitleStyle);

        _y += block + 8;

        if (step.Text.Length > 0)
        {
            DrawText(step.Text, BodyStyle);
            _y += 8;
        }

        if (step.Png is { } picture)
        {
            // The caption may have crossed a page, so this is tested against the space left after
            // it; ImageSize caps the height at 60 % of the content height, so a fresh page always
            // holds it.
            if (imageSize.Height > Remaining) NewPage();

            using var bitmap = SKImage.FromEncodedData(picture);
            var rectangle = SKRect.Create(Margin, _y, imageSize.Width, imageSize.Height);
            if (bitmap is not null)
            {
                Canvas.Save();
                Canvas.ClipRoundRect(new SKRoundRect(rectangle, 6f), antialias: true);
                Canvas.DrawImage(bitmap, rectangle, GuidePictures.Sampling);
                Canvas.Restore();
            }

            // A 0.5pt black hairline at 18 % over the image, its outer edge on
            // the rectangle itself.
            using (var border = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 0.5f,
                Color = new SKColor(0, 0, 0, 46),
            })
            {
                var strokeAt = rectangle;
                // A stroke straddles its path, so pulling the rectangle in by half the 0.5pt width
                // keeps the outer edge of the line on the image's own bounds.
                strokeAt.Inflate(-0.5f / 2, -0.5f / 2);
                Canvas.DrawRoundRect(new SKRoundRect(strokeAt, 6f), border);
            }

            _y += imageSize.Height + 12;
        }

        _y += 22;
    }

    /// <summary>The placed size of an image of the given native pixel dimensions.</summary>
    private SKSize ImageSize(int pixelWidth, int pixelHeight)
    {
        // Pixels are halved to points, as for 2x screenshots: 1600 by 900 pixels places at 800 by
        // 450 before fitting. A zero dimension counts as one pixel so the scale never divides by
        // zero.
        var width = Math.Max(pixelWidth, 1) / 2f;
        var height = Math.Max(pixelHeight, 1) / 2f;
        // Never enlarged; shrunk to the content width and to 60 % of the content height. On
        // A4-sized pages a 450pt-high image would shrink to fit about 430pt.
        var scale = Math.Min(1f, Math.Min(ContentWidth / width, ContentHeight * 0.6f / height));
        return new SKSize(width * scale, height * scale);
    }

    private float LineHeight(TextStyle style)
    {
        var metrics = _fonts.Metrics(style);
        // Ascent is negative in Skia metrics, hence its negation; LineSpacing adds the style's own
        // extra gap.
        return -metrics.Ascent + metrics.Descent + metrics.Leading + style.LineSpacing;
    }

    private float Height(List<Line> lines, TextStyle style)
        => lines.Count * LineHeight(style) + lines.Take(lines.Count - 1).Count(line => line.EndsParagraph) * ParagraphSpacing;

    /// <summary>Draw a line whose top edge is at <paramref name="top"/>.</summary>
    private void DrawLine(string text, float x, float top, TextStyle style)
        => _fonts.Draw(Canvas, text, x, top - _fonts.Metrics(style).Ascent, style, Gray(style.Gray));

    /// <summary>A gray level between 0 and 1, as an opaque color.</summary>
    private static SKColor Gray(float gray)
    {
        var value = (byte)Math.Round(Math.Clamp(gray, 0, 1) * 255);
        return new SKColor(value, value, value);
    }

    /// <summary>
    /// Wrap a block to the given width, one line per wrapped row, each carrying the fact that
    /// its paragraph ends there. Splitting on the newlines is what keeps the gap between
    /// paragraphs from being measured once per line of the paragraph that precedes it.
    /// </summary>
    private List<Line> Layout(string text, TextStyle style, float width)
    {
        var lines = new List<Line>();

        foreach (var paragraph in GuideExporter.Paragraphs(text))
        {
            foreach (var original in paragraph.Split('\n'))
            {
                foreach (var line in Wrap(Clean(original), width, style))
                    lines.Add(new Line(line, false));
            }

            // Marks only the paragraph's final row, so wrapped rows within it carry no gap. An
            // empty first paragraph adds no lines and marks nothing.
            if (lines.Count > 0) lines[^1] = lines[^1] with { EndsParagraph = true };
        }

        return lines;
    }

    /// <summary>
    /// A line without tabs or control characters: the first expands to spaces, the second are
    /// not drawn at all, and a stray newline inside a paragraph has already been split away.
    /// </summary>
    private static string Clean(string line)
    {
        var result = new StringBuilder(line.Length);
        foreach (var c in line)
        {
            if (c == '\t') result.Append("    ");
            else if (c >= ' ' && c != 0x7F) result.Append(c);
        }

        return result.ToString();
    }

    /// <summary>
    /// Break one line into rows no wider than <paramref name="width"/>: at a space, or beside
    /// a CJK character — a word carries no spaces through CJK text.
    /// </summary>
    private List<string> Wrap(string line, float width, TextStyle style)
    {
        // A line that already fits is returned whole, including an empty one, so a blank row keeps
        // its height.
        if (_fonts.Measure(line, style) <= width) return [line];

        var lines = new List<string>();
        var row = new StringBuilder();

        foreach (var segment in Segments(line))
        {
            var candidate = row.ToString() + segment;
            // Trailing spaces are ignored when measuring, so a space at the end of a row never
            // forces a wrap.
            if (_fonts.Measure(candidate.TrimEnd(), style) <= width)
            {
                row.Append(segment);
                continue;
            }

            if (row.ToString().Trim().Length > 0)
            {
                lines.Add(row.ToString().TrimEnd());
                row.Clear();
            }

            // A word wider than the row itself has no place to break, so it is broken cluster
            // by cluster instead; every cluster stays whole.
            var rest = segment;
            // TrimEnd lets a word with its trailing space stay on the row when only the space
            // overflows.
            while (_fonts.Measure(rest.TrimEnd(), style) > width)
            {
                // Fit takes at least one character, so this loop always shortens rest and ends.
                int take = Fit(rest, width, style);
                lines.Add(rest[..take]);
                rest = rest[take..];
            }

            row.Append(rest);
        }

        // An all-space line still yields one row, so the caller never gets an empty list.
        if (row.ToString().Trim().Length > 0 || lines.Count == 0) lines.Add(row.ToString().TrimEnd());
        return lines;
    }

    /// <summary>The number of leading cluster characters that fit the width, at least one.</summary>
    private int Fit(string text, float width, TextStyle style)
    {
        var elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        var take = 0;
        while (elements.MoveNext())
        {
            var next = elements.ElementIndex + ((string)elements.Current).Length;
            // The first cluster is always taken even when alone it is wider than the row, so an
            // overwide glyph still progresses.
            if (take > 0 && _fonts.Measure(text[..next], style) > width) break;
            take = next;
        }

        // For an empty string the enumerator yields nothing; the floor of one keeps the caller's
        // slicing moving.
        return Math.Max(take, 1);
    }

    /// <summary>
    /// The unit a line wraps by: a space and the word ahead of it, and each CJK character on
    /// its own, so a run of Hangul or Kana wraps anywhere the way Chinese does between words.
    /// </summary>
    private static List<string> Segments(string line)
    {
        var segments = new List<string>();
        var current = new StringBuilder();
        var previousSpace = false;
        var previousWide = false;

        foreach (var c in line)
        {
            var wide = IsWide(c);
            // A break comes before and after every wide character, and where a word starts after
            // spaces; the spaces stay at the end of the previous segment, where Wrap trims them.
            if (current.Length > 0 && (wide || previousWide || previousSpace && !char.IsWhiteSpace(c)))
            {
                segments.Add(current.ToString());
                current.Clear();
            }

            current.Append(c);
            previousSpace = char.IsWhiteSpace(c);
            previousWide = wide;
        }

        if (current.Length > 0) segments.Add(current.ToString());
        return segments;
    }

    /// <summary>
    /// Works on UTF-16 units, so characters outside the basic plane, such as surrogate pairs, are
    /// never treated as wide.
    /// </summary>
    private static bool IsWide(char c)
        => c is (>= (char)0x2E80 and <= (char)0x9FFF) or (>= (char)0xAC00 and <= (char)0xD7AF)
            or (>= (char)0xF900 and <= (char)0xFAFF) or (>= (char)0xFF00 and <= (char)0xFFEF);

    public void Dispose() => _fonts.Dispose();

    /// <summary>The size, boldness, and gray of a run of consecutive text, and the leading of its lines.</summary>
    public sealed record TextStyle(float Size, bool Bold, float Gray, float LineSpacing);

    /// <summary>One wrapped row of a block, and the fact that its paragraph's blank line belongs after it.</summary>
    private readonly record struct Line(string Text, bool EndsParagraph);
}

/// <summary>
/// The two Segoe UI faces every piece of document text here is set in, held once for the
/// writer's whole life and disposed with it at the end of the export. A glyph neither of them
/// carries changes face mid-run instead, to one matched for that character.
/// </summary>
internal sealed class PdfFonts : IDisposable
{
    /// <summary>The family the document is set in.</summary>
    private const string Family = "Segoe UI";

    private readonly SKTypeface _regular = SKTypeface.FromFamilyName(Family, SKFontStyle.Normal) ?? SKTypeface.Default;
    private readonly SKTypeface _bold = SKTypeface.FromFamilyName(Family, SKFontStyle.Bold) ?? SKTypeface.Default;

    /// <summary>The face each uncovered codepoint takes, keyed by its codepoint and boldness.</summary>
    private readonly Dictionary<(int Codepoint, bool Bold), SKTypeface?> _fallbacks = [];

    /// <summary>The fonts themselves, one per face and size rather than one per run.</summary>
    private readonly Dictionary<(SKTypeface Face, float Size), SKFont> _fonts = [];

    private SKFont Font(SKTypeface face, float size)
    {
        // Keyed by face and size; fonts live until Dispose, and the typefaces are not disposed
        // here.
        if (_fonts.TryGetValue((face, size), out var cached)) return cached;

        var font = new SKFont(face, size)
        {
            // Grayscale antialiasing, subpixel positioning, linear metrics and no hinting,
            // the same for every font.
            Edging = SKFontEdging.Antialias,
            Subpixel = true,
            LinearMetrics = true,
            Hinting = SKFontHinting.None,
        };

        _fonts[(face, size)] = font;
        return font;
    }

    /// <summary>The regular-weight face for non-bold styles, the bold-weight face for bold.</summary>
    private SKTypeface Primary(bool bold) => bold ? _bold : _regular;

    /// <summary>The line-wide metrics of a style's primary font.</summary>
    public SKFontMetrics Metrics(PdfPageWriter.TextStyle style)
        => Font(Primary(style.Bold), style.Size).Metrics;

    /// <summary>
    /// The text as runs of one typeface each: the primary face, or for a codepoint it does not
    /// carry the face matched for that character. Whitespace stays in the primary face.
    /// </summary>
    private List<(string Text, SKFont Font)> Runs(string text, PdfPageWriter.TextStyle style)
    {
        var runs = new List<(string, SKFont)>();
        var primary = Primary(style.Bold);

        var current = new System.Text.StringBuilder();
        SKTypeface? currentFace = null;

        foreach (var rune in text.EnumerateRunes())
        {
            // Whitespace always stays in the primary face so a space never splits a fallback run
            // into extra runs.
            var face = Rune.IsWhiteSpace(rune) || primary.ContainsGlyph(rune.Value)
                ? primary
                : Fallback(rune.Value, style.Bold) ?? primary;

            if (currentFace is not null && face != currentFace)
            {
                runs.Add((current.ToString(), Font(currentFace, style.Size)));
                current.Clear();
            }

            currentFace = face;
            current.Append(rune.ToString());
        }

        if (currentFace is not null && current.Length > 0)
            runs.Add((current.ToString(), Font(currentFace, style.Size)));

        return runs;
    }

    /// <summary>The face a codepoint takes when the primary one does not carry it, in the style's weight.</summary>
    private SKTypeface? Fallback(int codepoint, bool bold)
    {
        if (_fallbacks.TryGetValue((codepoint, bold), out var cached)) return cached;

        var typeface = SKFontManager.Default.MatchCharacter(
            Family,
            bold ? SKFontStyle.Bold : SKFontStyle.Normal,
            bcp47: null,
            codepoint);

        // A null match is cached too, so a codepoint no face carries is looked up only once.
        _fallbacks[(codepoint, bold)] = typeface;
        return typeface;
    }

    /// <summary>The advance width of a run of text in the style.</summary>
    public float Measure(string text, PdfPageWriter.TextStyle style)
        => Runs(text, style).Sum(run => run.Font.MeasureText(run.Text));

    /// <summary>
    /// Draw a run of one line with its left edge at <paramref name="x"/> and its alphabetic
    /// baseline at <paramref name="baseline"/>, face change by face change.
    /// </summary>
    public void Draw(SKCanvas canvas, string text, float x, float baseline,
        PdfPageWriter.TextStyle style, SKColor color)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = color };

        foreach (var (part, font) in Runs(text, style))
        {
            canvas.DrawText(part, x, baseline, font, paint);
            // Each run starts where the previous one's advance ends, which matches the sum Measure
            // returns.
            x += font.MeasureText(part);
        }
    }

    public void Dispose()
    {
        foreach (var font in _fonts.Values) font.Dispose();
        _fonts.Clear();
    }
}
