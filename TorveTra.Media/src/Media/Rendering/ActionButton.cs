using System.Globalization;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// One floating action button: a pill with words that grows in under the pointer, after which the
/// pointer travels onto it and presses it with a ripple, and then fades. Pure timing and
/// rendering, shared by the preview and the export.
/// </summary>
public sealed class ActionButton
{
    /// <summary>The full length of the beat, in seconds; shorter lengths squeeze it.</summary>
    public const double FullLength = 3.5;

    /// <summary>When the pill starts appearing.</summary>
    public const double PopStart = 0.9;

    /// <summary>How long the grow takes.</summary>
    public const double PopLength = 0.45;

    /// <summary>When the pointer starts travelling onto the pill.</summary>
    public const double GlideStart = 1.3;

    /// <summary>When the pointer has arrived on the pill.</summary>
    public const double GlideEnd = 2.0;

    /// <summary>When the pointer presses.</summary>
    public const double Click = 2.1;

    /// <summary>How long the press swells before the click.</summary>
    public const double PressIn = 0.07;

    /// <summary>How long the press takes to release after the click.</summary>
    public const double PressOut = 0.25;

    /// <summary>When the pointer starts fading.</summary>
    public const double FadeStart = 3.1;

    /// <summary>When the pointer is gone.</summary>
    public const double FadeEnd = 3.4;

    /// <summary>How far the ripple grows, as a share of the canvas's shorter side.</summary>
    public const double RippleGrowth = 0.05;

    private readonly object _lock = new();

    /// <summary>
    /// Capped loosely by Get, which clears the whole map once it holds more than 40 entries rather
    /// than evicting one.
    /// </summary>
    private readonly Dictionary<Key, Drawn> _drawn = [];

    /// <summary>The look of the pill and the pointer at a time.</summary>
    /// <param name="time">In seconds, within the movie.</param>
    /// <param name="length">The words' length, in seconds.</param>
    public static Look LookAt(double time, double length)
    {
        // The beat is squeezed into a shorter length, never stretched past its full one.
        var offset = time * Math.Max(FullLength / Math.Max(length, 0.1), 1);

        var opacity = 0.0;
        var scale = 1.0;
        var press = 0.0;
        // born is the grow's progress from 0 at PopStart; it is not capped at 1, so opacity is
        // clamped here and again at the return.
        if ((offset - PopStart) / PopLength is {} born and > 0)
        {
            // At 2.5 times the grow's pace the pill is fully opaque two fifths of the way through
            // the grow, while the scale keeps overshooting.
            opacity = Math.Min(1, born * 2.5);
            scale = 0.6 + 0.4 * TextAnimator.BackOut(born);
        }
        // since is negative before the click, so the press swells over the PressIn seconds before
        // it and releases over PressOut after.
        var since = offset - Click;
        if (since is > -PressIn and <= 0)
        {
            press = Easing.Smoother((since + PressIn) / PressIn);
        }
        else if (since is > 0 and < PressOut)
        {
            press = 1 - Easing.Smoother(since / PressOut);
        }
        // The ripple runs from the click for as long as the grow takes.
        var ripple = since is >= 0 and < PopLength ? since / PopLength : (double?)null;

        // The pointer fades in over PressOut seconds from GlideStart, so it is visible before it
        // travels, and fades out between FadeStart and FadeEnd.
        return new Look(
            Math.Min(opacity, 1),
            scale,
            press,
            Easing.Smoother((offset - GlideStart) / (GlideEnd - GlideStart)),
            Easing.Smoother((offset - GlideStart) / PressOut) * (1 - Easing.Smoother((offset - FadeStart) / (FadeEnd - FadeStart))),
            ripple);
    }

    /// <summary>The words' ink: a dark ink on a light pill, white on a dark one.</summary>
    public static Rgba WordsColor(Rgba color) =>
        0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue > 0.6 ? new Rgba(0.08, 0.08, 0.08) : Rgba.White;

    /// <summary>Gives back the pills' pictures.</summary>
    internal void Free()
    {
        lock (_lock)
        {
            foreach (var item in _drawn.Values)
            {
                item?.Image.Dispose();
            }
            _drawn.Clear();
        }
    }

    /// <summary>The picture for these words: the pill shape roomy enough for them and their shadow, each picture made once.</summary>
    public Drawn Get(string words, Rgba color, string fontFamily, SizeD size)
    {
        // The size is truncated to whole pixels, so sizes differing only in fractions share one
        // picture.
        var key = new Key(words, color, fontFamily, (int)size.Width, (int)size.Height);
        lock (_lock)
        {
            // Looked up and stored under separate locks so Make runs outside the lock; two callers
            // may both make the same picture and the later one wins.
            if (_drawn.TryGetValue(key, out var drawn))
            {
                return drawn;
            }
        }
        var result = Make(words, color, fontFamily, size);
        lock (_lock)
        {
            // Clearing drops entries without disposing their images; pictures already handed out
            // stay usable.
            if (_drawn.Count > 40)
            {
                _drawn.Clear();
            }
            _drawn[key] = result;
        }
        return result;
    }

    /// <summary>Draws the pill, its ripple and the pointer at a time over the frame.</summary>
    public static void Composite(SKCanvas canvas, Drawn drawn, SKPoint center, double time, double length, SizeD size)
    {
        var look = LookAt(time, length);

        // The sizes follow the canvas's shorter side.
        var minSide = Math.Min(size.Width, size.Height);

        // The pill's centre snaps to the pixel grid, so the picture is moved whole.
        var at = new SKPoint(
            drawn.Pill.MidX + MathF.Round(center.X - drawn.Pill.MidX),
            drawn.Pill.MidY + MathF.Round(center.Y - drawn.Pill.MidY));
        // Below about 1/255 opacity the pill would not show, so its drawing is skipped.
        if (look.Opacity > 0.004)
        {
            // The press shrinks the pill by up to 6 percent on top of the grow's scale.
            var scale = (float)(look.Scale * (1 - 0.06 * look.Press));
            canvas.Save();
            // Scales about the pill's own centre, then moves that centre to the snapped point.
            var matrix = SKMatrix.CreateTranslation(-drawn.Pill.MidX, -drawn.Pill.MidY)
                .PostConcat(SKMatrix.CreateScale(scale, scale))
                .PostConcat(SKMatrix.CreateTranslation(at.X, at.Y));
            canvas.Concat(in matrix);

            // The press darkens the pill in sRGB terms, and the opacity fades it.
            var weight = (float)Math.Pow(1 - 0.2 * look.Press, 1 / 2.2);
            var opacity = (float)look.Opacity;
            // The filter is left out when it would change nothing visible.
            using var dim = weight < 0.999f || opacity < 0.999f
                ? SKColorFilter.CreateColorMatrix([
                    weight, 0, 0, 0, 0,
                    0, weight, 0, 0, 0,
                    0, 0, weight, 0, 0,
                    0, 0, 0, opacity, 0,
                ])
                : null;
            using var paint = new SKPaint { ColorFilter = dim };
            canvas.DrawImage(drawn.Image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), paint);

            canvas.Restore();
        }

        if (look.Ripple is {} since)
        {
            // The radius starts at 1.2 percent of the shorter side and eases out to 6.2 percent;
            // on a 1080-pixel side, about 13 to 67 pixels.
            var radius = minSide * (0.012 + RippleGrowth * (1 - Math.Pow(1 - since, 3)));
            // PopStart also serves as the ripple's starting strength, fading as it grows.
            CursorArtwork.DrawRipple(canvas, at, (float)radius, Math.Pow(1 - since, 1.6) * PopStart);
        }

        // The pointer travels from its resting spot below and right of the pill onto it.
        if (look.CursorOpacity > 0.004)
        {
            // On a 1080-pixel shorter side the pointer rests 432 pixels right of and about 302
            // pixels below the pill's centre.
            var resting = new SKPoint((float)(at.X + minSide * 0.4), (float)(at.Y + minSide * 0.28));
            var travel = (float)look.Travel;
            var cursor = new SKPoint(
                resting.X + (at.X - resting.X) * travel,
                resting.Y + (at.Y - resting.Y) * travel);
            // The pointer shrinks by up to 16 percent while pressed.
            var pointerScale = (float)(minSide * 0.0016 * (1 - 0.16 * look.Press));
            canvas.Save();
            canvas.Translate(cursor.X, cursor.Y);
            canvas.Scale(pointerScale);
            CursorArtwork.DrawArrow(canvas, look.CursorOpacity);
            canvas.Restore();
        }
    }

    /// <summary>The shape and its words and shadow, made once for these words.</summary>
    public static Drawn Make(string words, Rgba color, string fontFamily, SizeD size)
    {
        var minSide = Math.Min(size.Width, size.Height);
        // cap is the pill's height: 7.5 percent of the shorter side, never under 12 pixels; on
        // 1080 that is 81.
        var cap = (float)Math.Max(Math.Round(minSide * 0.075), 12);
        var gap = cap * 0.62f;
        // One line, the breaks turned to spaces; cut short with an ellipsis where it would outgrow the room.
        var room = (float)(size.Width * 0.8 - gap * 2);
        var line = string.Join(" ",
            words.Split(["\r\n", "\n", "\r"], StringSplitOptions.None));
        // Laid out with unlimited width so the words never wrap and the first line holds them all.
        TextLayout Lay(string value) =>
            TextLayout.Make(value, _ => new TextLayout.Paragraph(cap * 0.46f, SKFontStyleWeight.SemiBold), fontFamily, float.MaxValue);
        var layout = Lay(line);

        // The width is taken from the last glyph's right edge on the first line; an empty layout
        // measures 0.
        float Width(TextLayout paragraph) => paragraph.Lines.Count == 0 || paragraph.Lines[0].Glyphs.Count == 0
            ? 0
            : paragraph.Lines[0].Glyphs[^1].X + paragraph.Lines[0].Glyphs[^1].Advance;
        if (Width(layout) > room)
        {
            // Cut at text elements so an ellipsis never splits a surrogate pair or a combining
            // mark.
            var graphemes = new List<string>();
            var enumerator = StringInfo.GetTextElementEnumerator(line);
            while (enumerator.MoveNext())
            {
                graphemes.Add(enumerator.GetTextElement());
            }
            var keep = 0;
            var top = graphemes.Count;
            // A binary search for the most text elements that still fit with the ellipsis; half
            // rounds up so the loop always narrows.
            while (keep < top)
            {
                var half = (keep + top + 1) / 2;
                using var trying = Lay(string.Concat(graphemes.Take(half)).TrimEnd() + "…");
                if (Width(trying) <= room)
                {
                    keep = half;
                }
                else
                {
                    top = half - 1;
                }
            }
            layout.Dispose();
            // If not even one element fits, keep is 0 and the line is the ellipsis alone.
            layout = Lay(string.Concat(graphemes.Take(keep)).TrimEnd() + "…");
        }
        using (layout)
        {
            var textWidth = Width(layout);
            // The pill is never narrower than 2.6 times its height.
            var pillW = MathF.Ceiling(Math.Max(textWidth + gap * 2, cap * 2.6f));
            var margin = MathF.Ceiling(cap * 0.7f);
            // The pill sits inset by margin on every side, leaving room in the picture for the
            // shadow.
            var pill = SKRect.Create(margin, margin, pillW, cap);
            var ink = Sk.Color(WordsColor(color));

            // Laid out as one left-aligned line.
            layout.Place(0, SKTextAlign.Left);

            var image = Sk.Picture((int)(pillW + margin * 2), (int)(cap + margin * 2), canvas =>
            {
                // A soft shadow a little below the pill.
                Sk.Shadow(
                    canvas,
                    SKRect.Create(pill.Left, pill.Top + cap * 0.1f, pill.Width, pill.Height), cap / 2, 0.32, cap * 0.2f);
                using var fill = new SKPaint { IsAntialias = true, Color = Sk.Color(color) };
                canvas.DrawRoundRect(pill, cap / 2, cap / 2, fill);

                // The capitals centred in the pill, by the face's cap height and the line's baseline.
                var capHeight = layout.Fonts.Count > 0 ? layout.Fonts[0].Metrics.CapHeight : cap * 0.33f;
                var baseline = pill.MidY + capHeight / 2;
                // Subtracting the first baseline puts that baseline exactly on the computed one.
                var first = layout.Lines.Count > 0 ? layout.Lines[0].Baseline : 0;
                layout.Draw(canvas, new SKPoint(pill.MidX - textWidth / 2, baseline - first), _ => ink);
            });
            return new Drawn(image, pill);
        }
    }

    /// <summary>The pill's and the pointer's look at one instant; Ripple is null outside the ripple.</summary>
    public readonly record struct Look(double Opacity, double Scale, double Press, double Travel, double CursorOpacity, double? Ripple);

    /// <summary>One pill's picture, with the pill's rectangle inside it.</summary>
    public sealed record Drawn(SKImage Image, SKRect Pill);

    /// <summary>The cache key: words, colour, font family and canvas size.</summary>
    private readonly record struct Key(string Words, Rgba Color, string FontFamily, int Width, int Height);
}
