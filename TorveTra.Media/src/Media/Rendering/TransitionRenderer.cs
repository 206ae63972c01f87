using System;
using TorveTra.Animation;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// The picture in the instant between two cuts: a hard switch at the middle, a crossfade,
/// a zoom through both pictures, a cut animation laid over the incoming side, or a slide.
/// </summary>
public static class TransitionRenderer
{
    /// <summary>How far the zoom reaches past 100% at its furthest.</summary>
    public const double ZoomReach = 0.3;

    /// <summary>
    /// Where, in the transition, the two pictures trade places: the mix runs from the
    /// first picture to the second between these two points.
    /// </summary>
    public const double ZoomSwitchStart = 0.42, ZoomSwitchEnd = 0.58;

    /// <summary>How strongly the streaks blur with the motion, as a share of the long side.</summary>
    public const double ZoomStreak = 0.06;

    /// <summary>
    /// Lays one picture in another's place across the transition that joins them. Both
    /// are drawn into the same frame of the same size.
    /// <paramref name="threads"/> is the number of bands a zoom or a cut animation's
    /// backdrop is built on; see <see cref="Sk.Banded"/>.
    /// </summary>
    public static void Blend(SKCanvas canvas, Action<SKCanvas> from, Action<SKCanvas> to,
                             double progress, CutTransition kind, SizeD size, bool fast = false, int threads = 1)
    {
        // Eased progress drives the crossfade and the slide; the hard cut and the zoom's timing
        // use the raw progress.
        double t = Easing.Smoother(progress);
        var bounds = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        switch (kind)
        {
            case CutTransition.Cut:
                // The split switches at the middle: before it one side, after it the other.
                (progress < 0.5 ? from : to)(canvas);
                break;
            case CutTransition.Crossfade:
                Mix(canvas, from, to, t, bounds);
                break;
            case CutTransition.ZoomBlur:
                // A move into the first picture and a move out of the second, with the
                // switch between them in the middle of the transition.
                {
                    // The outgoing zoom runs from progress 0 to 0.58 and then holds at 1. The
                    // incoming zoom starts at 0.42 and reaches 1 at progress 1. For example, at
                    // 0.29 rush is 0.5, so the scale is 1 + 0.3 × 0.25 = 1.075.
                    double rush = Math.Min(progress / ZoomSwitchEnd, 1.0);
                    double settle = Math.Max((progress - ZoomSwitchStart) / (1 - ZoomSwitchStart), 0.0);
                    double rushSquared = rush * rush;
                    // The incoming side eases back from a scale of 1.3 to 1.0. At progress 1 it is
                    // unscaled and unblurred, so it is drawn as it is.
                    double settleSquared = (1 - settle) * (1 - settle);

                    // Each side is only built while it has weight in the mix.
                    double away = Easing.Smoother((progress - ZoomSwitchStart) / (ZoomSwitchEnd - ZoomSwitchStart));

                    // The thresholds match Mix's own. Since away cannot be both at or above 0.999
                    // and at or below 0.001, at least one side is always given.
                    Mix(canvas,
                        away < 0.999 ? c => ZoomThrough(c, from, 1 + ZoomReach * rushSquared, rushSquared, size, fast, threads) : null,
                        away > 0.001 ? c => ZoomThrough(c, to, 1 + ZoomReach * settleSquared, settleSquared, size, fast, threads) : null,
                        away, bounds);
                    break;
                }
            case CutTransition.Wipe:
            case CutTransition.Iris:
            case CutTransition.Blinds:
            case CutTransition.Spin:
            case CutTransition.Shatter:
            case CutTransition.Glitch:
                // A cut animation: the incoming side is drawn whole, and the outgoing side
                // is built into a picture of its own for the animation's layers to show.
                {
                    // Rounded to whole pixels and at least 1, so a sub-pixel size still gives a
                    // picture.
                    int width = Math.Max((int)Math.Round(size.Width), 1);
                    int height = Math.Max((int)Math.Round(size.Height), 1);
                    var layers = CutAnimation.Layers(kind, size.Width, size.Height, progress);
                    // The incoming side goes down first and the layers are drawn over it. With no
                    // layers it stands alone and the outgoing side is never built.
                    to(canvas);
                    if (layers.Count == 0)
                        break;
                    using var backdrop = Sk.Banded(width, height, threads, from);
                    canvas.Save();
                    // Keeps the layers from drawing past the frame.
                    canvas.ClipRect(bounds);
                    AnimationRenderer.Draw(canvas, layers, backdrop, new SKRect(0, 0, width, height));
                    canvas.Restore();
                    break;
                }
            // A slide: both pictures move left together. At width 1920 and t = 0.25, the offset is
            // 480, the first picture sits at x = -480 and the second at x = 1440.
            default:
                {
                    float offset = (float)(t * size.Width);
                    canvas.Save();
                    canvas.ClipRect(bounds);
                    // Clear ignores the translation but keeps the clip, so the whole frame starts
                    // black.
                    canvas.Clear(SKColors.Black);
                    canvas.Translate(-offset, 0);
                    from(canvas);
                    canvas.Restore();

                    canvas.Save();
                    canvas.ClipRect(bounds);
                    canvas.Translate((float)size.Width - offset, 0);
                    // Clipped again after the move, so the second picture stays inside its own
                    // shifted frame.
                    canvas.ClipRect(bounds);
                    to(canvas);
                    canvas.Restore();
                    break;
                }
        }
    }

    /// <summary>
    /// Draws the second picture over the first at the given weight; a side that has no
    /// weight, or nothing to draw, is left out.
    /// </summary>
    private static void Mix(SKCanvas canvas, Action<SKCanvas> from, Action<SKCanvas> to, double amount, SKRect bounds)
    {
        // With no incoming side or no weight, only the outgoing side is drawn; if that is null
        // too, nothing is drawn.
        if (amount <= 0.001 || to == null)
        {
            from?.Invoke(canvas);
            return;
        }
        if (amount >= 0.999 || from == null)
        {
            to(canvas);
            return;
        }
        from(canvas);
        using var paint = Sk.Fade(amount);
        // The layer is merged back through the fade paint, so the incoming side lands at the given
        // weight.
        canvas.SaveLayer(bounds, paint);
        to(canvas);
        canvas.Restore();
    }

    /// <summary>
    /// A crossfade that adds the two weighted pictures together rather than laying one
    /// over the other, as a drawing to run later; null when neither side draws.
    /// </summary>
    public static Action<SKCanvas> Fade(Action<SKCanvas> from, Action<SKCanvas> to, double progress, SizeD size)
    {
        double eased = Easing.Smoother(progress);
        var bounds = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        if (from == null && to == null)
            return null;

        return canvas =>
        {
            // A fresh layer keeps the additive blends adding to each other, not to what is already
            // on the canvas. The weights sum to 1, so a pixel of 200 in both pictures stays 200.
            canvas.SaveLayer(bounds, null);

            if (from != null && 1 - eased > 0.001)
                Add(canvas, from, 1 - eased, bounds);
            if (to != null && eased > 0.001)
                Add(canvas, to, eased, bounds);

            canvas.Restore();
        };
    }

    /// <summary>Adds one picture at a weight — a layer's opacity is a 0..255 value.</summary>
    internal static void Add(SKCanvas canvas, Action<SKCanvas> draw, double weight, SKRect bounds)
    {
        // White at the weight's alpha scales the layer, and Plus adds it to what is below. A
        // weight of 0.5 gives an alpha of about 128.
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha(Sk.Byte(weight)), BlendMode = SKBlendMode.Plus };
        canvas.SaveLayer(bounds, paint);
        draw(canvas);
        canvas.Restore();
    }

    /// <summary>
    /// One side of the cut, scaled about the middle of the frame and blurred along where
    /// it is moving. With no scale and almost no streak it is drawn as it is.
    /// </summary>
    private static void ZoomThrough(SKCanvas canvas, Action<SKCanvas> draw, double scale,
                                    double streak, SizeD size, bool fast, int threads)
    {
        var center = new SKPoint((float)(size.Width / 2), (float)(size.Height / 2));
        // For example, at 1920×1080 with a streak of 1, the radius is 1 × 0.06 × 1920 = 115.2
        // pixels.
        double radius = streak * ZoomStreak * Math.Max(size.Width, size.Height);
        if (radius <= 0.5 && Math.Abs(scale - 1) < 1e-6)
        {
            draw(canvas);
            return;
        }

        int width = Math.Max((int)Math.Round(size.Width), 1);
        int height = Math.Max((int)Math.Round(size.Height), 1);
        using var picture = Sk.Banded(width, height, threads, draw);
        var bounds = new SKRect(0, 0, width, height);

        canvas.Save();
        canvas.ClipRect(bounds);

        SKMatrix motion = SKMatrix.CreateScale((float)scale, (float)scale, center.X, center.Y);
        // Scaled but unblurred, so no blur passes are run.
        if (radius <= 0.5)
        {
            canvas.Concat(in motion);
            canvas.DrawImage(picture, 0, 0, Sk.Linear);
            canvas.Restore();
            return;
        }

        using var blurred = ZoomBlur(picture, radius, fast, threads);
        canvas.Concat(in motion);
        // Drawn into the full bounds, so a draft's half-size blur is stretched back to frame size.
        canvas.DrawImage(blurred, bounds, Sk.Linear);
        canvas.Restore();
    }

    /// <summary>
    /// The picture as the radial blur smears it: each pass lays a copy scaled about the
    /// centre over the result so far at half weight, the scale shrinking pass by pass.
    /// The centre stays sharp whatever the blur. A draft works at half size.
    /// </summary>
    internal static SKImage ZoomBlur(SKImage picture, double amount, bool fast, int threads = 1)
    {
        double longSide = Math.Max(picture.Width, picture.Height);
        // For example, an amount of 115.2 on a long side of 1920 gives an angle of 288 / 960 =
        // 0.3.
        double angle = 2.5 * amount / (longSide / 2);
        // Between 1 and 8 passes, since the count is clamped to 2..256 before log2. For example,
        // 288 / 1.5 = 192 gives 8 passes; a draft gives 288 / 3 = 96, which is 7 passes.
        int passes = (int)Math.Ceiling(Math.Log2(Math.Clamp((int)Math.Ceiling(2.5 * amount / (fast ? 3 : 1.5)), 2, 256)));

        // A draft halves the size the passes work at.
        double scale = fast ? 0.5 : 1;
        int width = Math.Max((int)Math.Round(picture.Width * scale), 1);
        int height = Math.Max((int)Math.Round(picture.Height * scale), 1);
        var center = new SKPoint((float)width / 2, (float)height / 2);

        SKImage result = Sk.Picture(width, height, c => c.DrawImage(picture, new SKRect(0, 0, width, height), Sk.Linear));
        for (int i = 1; i <= passes; i++)
        {
            // The steps multiply to (1 + angle)^(1 − 0.5^passes), so the smear's reach approaches
            // 1 + angle. With an angle of 0.3, the first step is about 1.140 and the second about
            // 1.068.
            float step = (float)Math.Pow(1 + angle, Math.Pow(0.5, i));
            // Each pass reads the previous result, which is disposed at the end of the iteration.
            // Only the last result goes to the caller.
            using var source = result;
            result = Sk.Banded(width, height, threads, c =>
            {
                // Copied 1:1, then a scaled copy is laid over it at half weight.
                c.DrawImage(source, 0, 0);
                using var paint = Sk.Fade(0.5);
                c.Save();
                SKMatrix motion = SKMatrix.CreateScale(step, step, center.X, center.Y);
                c.Concat(in motion);
                c.DrawImage(source, 0, 0, Sk.Linear, paint);
                c.Restore();
            });
        }
        return result;
    }
}
