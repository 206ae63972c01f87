/*
 * Shows a fast-forward pill with the speed while output time falls in a range faster than 1.01×.
 * Look finds that range and eases it in and out, treating contiguous sped ranges as one run. Draw
 * places the pill top-right, moving it left off a given banner, and rendered pills are cached
 * under a lock until Free.
 */
using System.Globalization;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// The on-video label over sped-up ranges: a pill with a fast-forward glyph and the speed. It fades
/// in output time, so the same edit map that times the sped ranges times the badge.
public sealed class SpeedBadge
{
    public const double FadeTime = 0.2;

    private readonly object _lock = new();
    /// <summary>
    /// Pills keyed by label and pixel height; Drawn hands out these same instances, so Free
    /// disposes images that callers may still hold.
    /// </summary>
    private readonly Dictionary<string, SKImage> _images = new();

    internal void Free()
    {
        lock (_lock)
        {
            foreach (var image in _images.Values) image?.Dispose();
            _images.Clear();
        }
    }

    public static string Label(double speed)
    {
        // Rounds to one decimal away from zero: 2.04 shows as "2×" and 1.5 as "1.5×".
        double rounded = Math.Round(speed * 10, MidpointRounding.AwayFromZero) / 10;
        return (rounded == Math.Round(rounded)
            ? ((int)rounded).ToString(CultureInfo.InvariantCulture)
            : rounded.ToString("0.0", CultureInfo.InvariantCulture)) + "×";
    }

    public static (double Speed, double Amount)? Look(EditMap edits, double output)
    {
        if (edits.RangeAtOutput(output) is not { Speed: > 1.01 } range) return null;
        int index = -1;
        // Locates the range's index so its neighbours can be checked; if it is not found, both
        // edges fade.
        for (int i = 0; i < edits.Ranges.Count; i++)
            if (edits.Ranges[i] == range) { index = i; break; }

        EditMap.Range? prev = index > 0 ? edits.Ranges[index - 1] : null;
        EditMap.Range? next = index >= 0 && index + 1 < edits.Ranges.Count ? edits.Ranges[index + 1] : null;
        // A sped range continuing a sped predecessor skips its fade-in, and one followed by a
        // continuing sped range skips its fade-out, so the badge stays solid across the seam.
        bool continueIn = range.ContinuesPrevious && prev is { Speed: > 1.01 };
        bool continueOut = next is { ContinuesPrevious: true, Speed: > 1.01 };
        double fadeIn = continueIn ? 1 : Math.Min((output - range.OutputStart) / FadeTime, 1);
        double fadeOut = continueOut ? 1 : Math.Min((range.OutputEnd - output) / FadeTime, 1);
        return (range.Speed, Easing.Smoother(fadeIn) * Easing.Smoother(fadeOut));
    }

    public void Draw(SKCanvas canvas, EditMap edits, double output, SizeD size, RectD? avoiding)
    {
        if (Look(edits, output) is not var (speed, amount) || amount <= 0.004) return;
        // Sizes follow the shorter side: at 1920×1080 the pill is 54 px tall and sits 43.2 px from
        // the top-right corner.
        double side = Math.Min(size.Width, size.Height);
        var image = Drawn(Label(speed), (int)Math.Round(side * 0.05));
        if (image is null) return;
        double margin = side * 0.04;
        var rect = new RectD(size.Width - margin - image.Width, margin, image.Width, image.Height);
        if (avoiding is { } banner)
        {
            // The banner grows by half a margin; any overlap moves the badge to the top-left at
            // the same height.
            var hit = banner.Inset(-margin / 2, -margin / 2).Intersect(rect);
            if (!hit.IsEmpty) rect.X = margin;
        }

        using var paint = amount < 0.999 ? Sk.Fade(amount) : null;
        canvas.DrawImage(image, (float)Math.Round(rect.X), (float)Math.Round(rect.Y), paint);
    }

    private SKImage? Drawn(string label, int height)
    {
        string key = label + "-" + height;
        lock (_lock) if (_images.TryGetValue(key, out var image)) return image;
        // Heights below 12 px are raised to 12, while the key keeps the requested height.
        var made = Make(label, Math.Max(height, 12));
        lock (_lock)
        {
            // Past 40 entries, the map is emptied before the new image is stored.
            if (_images.Count > 40) _images.Clear();
            _images[key] = made;
        }

        return made;
    }

    private static SKImage Make(string label, float height)
    {
        using var layout = TextLayout.Make(label, _ => new TextLayout.Paragraph(height * 0.52f, SKFontStyleWeight.Bold, 0f), null, float.MaxValue);
        layout.Place(0, SKTextAlign.Left);
        var line = layout.Lines[0];
        float advance = line.Glyphs.Count == 0 ? 0 : line.Glyphs[^1].X + line.Glyphs[^1].Advance;
        // At height 54 the arrow is 15.12, the gap 9.72 and the padding 19.44; the second arrow
        // sits 0.7 arrow over, so both together span 1.7 arrows.
        float arrow = height * 0.28f, gap = height * 0.18f, padding = height * 0.36f;
        float width = MathF.Ceiling(padding * 2 + arrow * 1.7f + gap + advance);
        return Sk.Picture((int)width, (int)height, canvas =>
        {
            using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(18, 18, 20, Sk.Byte(Sk.LinearShade(0.8))) };
            canvas.DrawRoundRect(new SKRect(0, 0, width, height), height / 2, height / 2, paint);
            paint.Color = SKColors.White;
            for (int i = 0; i < 2; i++)
            {
                float start = padding + i * arrow * 0.7f;
                using var path = new SKPath();
                path.AddPoly([new SKPoint(start, height / 2 - arrow / 2), new SKPoint(start + arrow, height / 2), new SKPoint(start, height / 2 + arrow / 2)], true);
                canvas.DrawPath(path, paint);
            }

            // Centres the text line vertically in the pill before offsetting by its baseline.
            float top = (height + line.Ascent - line.Descent) / 2;
            layout.Draw(canvas, new SKPoint(padding + arrow * 1.7f + gap, top - line.Baseline), _ => SKColors.White);
        });
    }
}
