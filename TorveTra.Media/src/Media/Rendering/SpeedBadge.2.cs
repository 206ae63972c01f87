using System.Globalization;
using SkiaSharp;
using TorveTra.Model;
using System.Linq;

namespace TorveTra.Media.Rendering;

/// <summary>Shows how fast a sped-up stretch plays — a transition, not decoration, so it can
/// never read as a title the editor placed.</summary>
public sealed class SpeedBadge
{
    /// <summary>
    /// Seconds the badge takes to ease in or out at a stretch's edges.
    /// </summary>
    public const double FadeTime = 0.2;

    internal void Free()
    {
        // Disposes every cached image; a later Draw rebuilds what it needs.
        lock (_lock) { foreach (var image in _images.Values) image?.Dispose(); _images.Clear(); }
    }

    /// <summary>"1.5x", "2x", "0.5x" — the way a speed is said.</summary>
    public static string Label(double speed)
    {
        // Rounds to one decimal: 1.25 gives 1.3, 2.04 gives 2, shown as "2×".
        var rounded = Math.Round(speed * 10, MidpointRounding.AwayFromZero) / 10;
        return (rounded == Math.Round(rounded)
                ? ((int)rounded).ToString(CultureInfo.InvariantCulture)
                : rounded.ToString("0.0", CultureInfo.InvariantCulture))
            + "×";
    }

    /// <summary>1 while a sped-up stretch is up, easing in and out over its edges unless a
    /// neighbouring sped-up stretch carries it on.</summary>
    public static (double speed, double amount)? Look(EditMap edits, double output)
    {
        // Speeds up to 1.01 count as normal playback and show no badge.
        if (edits.RangeAtOutput(output) is not { } range || range.Speed <= 1.01) return null;
        var index = -1;
        // Finds the range by equality to reach its neighbours; not found leaves no next range and
        // no continuation.
        for (var i = 0; i < edits.Ranges.Count; i++) if (edits.Ranges[i] == range) { index = i; break; }
        var next = index >= 0 && index + 1 < edits.Ranges.Count ? edits.Ranges[index + 1] : (EditMap.Range?)null;
        // A range continuing a sped-up predecessor skips the fade-in so the badge doesn't blink
        // between them.
        var continues = range.ContinuesPrevious && index > 0 && edits.Ranges[index - 1].Speed > 1.01;
        var enters = continues ? 1.0 : Math.Min((output - range.OutputStart) / FadeTime, 1.0);
        // Likewise, no fade-out when the next range carries on sped up.
        var exits = next?.ContinuesPrevious == true && next.Value.Speed > 1.01 ? 1.0
            : Math.Min((range.OutputEnd - output) / FadeTime, 1.0);
        return (range.Speed, Easing.Smoother(enters) * Easing.Smoother(exits));
    }

    public void Draw(SKCanvas canvas, EditMap edits, double output, SizeD size, RectD? avoiding)
    {
        if (Look(edits, output) is not ({ } speed, var amount) || amount <= 0.004) return;
        // Sized off the frame's smaller side, so it reads the same in a portrait frame as a
        // landscape one.
        var yardstick = Math.Min(size.Width, size.Height);
        // Badge height is 5% of the smaller side: 1080 gives 54 px.
        var badge = Drawn(Label(speed), (int)Math.Round(yardstick * 0.05));
        if (badge == null) return;
        var inset = yardstick * 0.04;
        var rect = new RectD(size.Width - inset - badge.Width, inset, badge.Width, badge.Height);
        // Yields where the picture-in-picture chrome sits instead of drawing through it.
        if (avoiding is { } spot)
        {
            var grown = spot.Inset(-inset / 2, -inset / 2).Intersect(rect);
            // On overlap the badge moves to the top-left corner; that spot is not checked again.
            if (!grown.IsEmpty) rect = rect with { X = inset };
        }
        using var fade = amount < 0.999 ? Sk.Fade(amount) : null;
        canvas.DrawImage(badge, (float)Math.Round(rect.X),
            (float)Math.Round(rect.Y),
            fade);
    }

    private SKImage? Drawn(string label, int height)
    {
        var key = $"{label}-{height}";
        // Checked and stored under separate locks, so two threads may both build the same image;
        // the last stored wins.
        lock (_lock) if (_images.TryGetValue(key, out var cached)) return cached;
        // Heights below 12 px are drawn at 12 while keyed by the requested height.
        var image = Make(label, Math.Max(height, 12));
        lock (_lock)
        {
            // Speed rates are presets, so this stays tiny and never needs eviction machinery.
            if (_images.Count > 40) _images.Clear();
            _images[key] = image;
        }
        return image;
    }

    private static SKImage? Make(string label, float height)
    {
        // The number is laid out by the same text stage as every other text.
        using var layout = TextLayout.Make(label, _ => new TextLayout.Paragraph(height * 0.52f,
            SKFontStyleWeight.Bold), null);
        layout.Place(0, SKTextAlign.Left);
        var line = layout.Lines[0];
        var text = line.Glyphs.Count == 0 ? 0 : line.Glyphs[^1].X + line.Glyphs[^1].Advance;
        var arrow = height * 0.28f;
        var gap = height * 0.18f;
        var padding = height * 0.36f;
        // Width holds padding both sides, two chevrons overlapping to 1.7 arrow widths, a gap and
        // the text.
        var width = MathF.Ceiling(padding * 2 + arrow * 1.7f + gap + text);
        return Sk.Picture((int)width, (int)height, canvas =>
        {
            using var paint = new SKPaint { IsAntialias = true };
            // Fully rounded ends: the corner radius is half the height.
            paint.Color = new SKColor(0x12, 0x12, 0x14, Sk.Byte(Sk.LinearShade(0.8)));
            canvas.DrawRoundRect(new SKRect(0, 0, width, height), height / 2, height / 2, paint);
            paint.Color = SKColors.White;
            // Two chevrons ahead of the number.
            for (var i = 0; i < 2; i++)
            {
                // The second chevron starts 0.7 arrow widths after the first, so they overlap.
                var x = padding + i * arrow * 0.7f;
                using var path = new SKPath();
                SKPoint[] point = [new(x, height / 2 - arrow / 2), new(x + arrow, height / 2),
                    new(x, height / 2 + arrow / 2)];
                path.AddPoly(point, true);
                canvas.DrawPath(path, paint);
            }
            // Centres the line's ink vertically in the pill.
            var baseline = (height + line.Ascent - line.Descent) / 2;
            layout.Draw(canvas, new SKPoint(padding + arrow * 1.7f + gap,
                baseline - line.Baseline), _ => SKColors.White);
        });
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, SKImage?> _images = new();
}

public static class RenderPurposes
{
    /// <summary>How finely one frame's motion paths are sampled: a preview takes fewer samples
    /// than an export.</summary>
    public static int MotionSamples(this RenderPurpose purpose) => purpose != RenderPurpose.Preview ? 8 : 4;
}
