using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Draws both cuts at an eased progress across the transition.
///
/// Kinds: <see cref="CutTransition.None"/> is a hard cut at the midpoint; <see cref="CutTransition.Cut"/>
/// crossfades the incoming cut over the outgoing one; <see cref="CutTransition.Zoom"/> grows the outgoing
/// cut toward the viewer and settles the incoming one from an enlarged start, each with a zoom blur along
/// its move, the two eased across the middle of the journey; any other kind pushes the outgoing cut off
/// to the left while the incoming one follows it in from the right.
/// </summary>
public static class TransitionRenderer
{
    /// <summary>How far the zoom scales a cut at the far end of its move, as a share of its size.</summary>
    public const double ZoomReach = 0.3;

    /// <summary>Where inside the zoom the switch from the first cut to the second begins and ends, as
    /// shares of the transition.</summary>
    public const double ZoomSwitchStart = 0.42;
    public const double ZoomSwitchEnd = 0.58;

    /// <summary>How long the zoom blur streaks at full strength, in multiples of the largest picture
    /// dimension.</summary>
    public const double ZoomStreak = 0.06;

    /// <summary>Draws both cuts at <paramref name="progress"/> (0→1) through the transition, the outgoing
    /// one hard against the incoming one; a <c>null</c> side is simply nothing.</summary>
    public static void Blend(SKCanvas canvas, Action<SKCanvas>? from, Action<SKCanvas>? to,
        double progress, CutTransition kind, SizeD size, bool fast = false, int threads = 1)
    {
        double eased = Easing.Smoother(progress);
        var bounds = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        switch (kind)
        {
            case CutTransition.None:
                (progress < 0.5 ? from : to)?.Invoke(canvas);
                return;
            case CutTransition.Cut:
                Mix(canvas, from, to, eased, bounds);
                return;
            case CutTransition.Zoom:
                // the first cut grows toward the viewer until a little past the middle; the second starts
                // enlarged a little before the middle and settles to its own size by the end
                double rush = Math.Min(progress / ZoomSwitchEnd, 1.0);
                // The second cut starts moving at 0.42 and reaches its own size at 1; settle
                // squared from the far end, so at progress 0.71 it is (1−0.5)² = 0.25 of the
                // reach, a scale of 1.075.
                double settle = Math.Max((progress - ZoomSwitchStart) / (1.0 - ZoomSwitchStart), 0.0);
                rush *= rush;
                settle = (1.0 - settle) * (1.0 - settle);
                // the switch is eased across the middle of the journey, each side drawn only while it shows
                double swap = Easing.Smoother((progress - ZoomSwitchStart) / (ZoomSwitchEnd - ZoomSwitchStart));
                // A side whose weight is within 0.001 of nothing is not drawn at all, which spares
                // its off-screen image and blur.
                Mix(canvas, swap < 0.999 && from != null ? c => ZoomThrough(c, from, 1.0 + ZoomReach * rush, rush, size, fast, threads) : null,
                    swap > 0.001 && to != null ? c => ZoomThrough(c, to, 1.0 + ZoomReach * settle, settle, size, fast, threads) : null,
                    swap, bounds);
                return;
            default:
                // the outgoing cut moves off to the left while the incoming one comes in behind it from the
                // right, both clipped to the frame
                float offset = (float)(eased * size.Width);
                canvas.Save();
                canvas.ClipRect(bounds, SKClipOperation.Intersect);
                // Black beneath, so whatever neither cut covers shows as black rather than the
                // previous contents.
                canvas.Clear(SKColors.Black);
                canvas.Translate(-offset, 0);
                from?.Invoke(canvas);
                canvas.Restore();
                canvas.Save();
                canvas.ClipRect(bounds, SKClipOperation.Intersect);
                canvas.Translate((float)size.Width - offset, 0);
                // Clipped again after the move, so the incoming cut is kept both inside the frame
                // and inside its own area to the right.
                canvas.ClipRect(bounds, SKClipOperation.Intersect);
                to?.Invoke(canvas);
                canvas.Restore();
                return;
        }
    }

    /// <summary>The incoming cut over the outgoing one at <paramref name="amount"/> opacity – either one
    /// alone near the ends or where the other side is missing.</summary>
    private static void Mix(SKCanvas canvas, Action<SKCanvas>? from, Action<SKCanvas>? to, double amount, SKRect bounds)
    {
        // Near the ends, or with one side missing, a single cut is drawn straight, with no layer.
        if (amount <= 0.001 || to == null) { from?.Invoke(canvas); return; }
        if (amount >= 0.999 || from == null) { to(canvas); return; }
        from(canvas);
        using var over = Sk.Fade(amount);
        canvas.SaveLayer(bounds, over);
        to(canvas);
        canvas.Restore();
    }

    /// <summary>A crossfade as one drawing – both cuts added into one layer at complementary eased
    /// weights; <c>null</c> when both sides are.</summary>
    public static Action<SKCanvas>? Fade(Action<SKCanvas>? from, Action<SKCanvas>? to,
        double progress, SizeD size)
    {
        double eased = Easing.Smoother(progress);
        var bounds = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        // Both sides missing gives no drawing at all, so the caller can tell a blank transition
        // from an empty one.
        return from == null && to == null ? null : canvas =>
        {
            canvas.SaveLayer(bounds, null);
            // With Plus blending the two weights sum to one, so a pixel equal in both cuts comes
            // out unchanged rather than darkened as a layered fade would.
            if (from != null && 1.0 - eased > 0.001) Add(canvas, from, 1.0 - eased, bounds);
            if (to != null && eased > 0.001) Add(canvas, to, eased, bounds);
            canvas.Restore();
        };
    }

    /// <summary>One cut at <paramref name="weight"/>, added onto whatever is beneath as its own layer.</summary>
    internal static void Add(SKCanvas canvas, Action<SKCanvas> draw, double weight, SKRect bounds)
    {
        // Plus adds this layer onto the one beneath; the white colour's alpha alone carries the
        // weight.
        using var meeting = new SKPaint
        {
            Color = SKColors.White.WithAlpha(Sk.Byte(weight)),
            BlendMode = SKBlendMode.Plus,
        };
        canvas.SaveLayer(bounds, meeting);
        draw(canvas);
        canvas.Restore();
    }

    /// <summary>The cut scaled by <paramref name="scale"/> about the picture's middle, with a zoom blur
    /// <paramref name="streak"/> of the way to its full length, clipped to the picture.</summary>
    private static void ZoomThrough(SKCanvas canvas, Action<SKCanvas> draw, double scale,
        double streak, SizeD size, bool fast, int threads)
    {
        var pivot = new SKPoint((float)(size.Width / 2), (float)(size.Height / 2));
        double amount = streak * ZoomStreak * Math.Max(size.Width, size.Height);
        // A streak under half a pixel at scale 1 changes nothing, so the cut is drawn directly.
        if (amount <= 0.5 && Math.Abs(scale - 1.0) < 1e-6) { draw(canvas); return; }
        // the cut drawn once into an image the size of the frame, then scaled (and blurred when it streaks)
        var backing = new SizeD(Math.Max(Math.Round(size.Width), 1), Math.Max(Math.Round(size.Height), 1));
        using var cached = Sk.Banded((int)backing.Width, (int)backing.Height, threads, draw);
        var flat = new SKRect(0, 0, (float)backing.Width, (float)backing.Height);
        canvas.Save();
        canvas.ClipRect(flat, SKClipOperation.Intersect);
        var step = SKMatrix.CreateScale((float)scale, (float)scale, pivot.X, pivot.Y);
        if (amount <= 0.5)
        {
            canvas.Concat(ref step);
            canvas.DrawImage(cached, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), null);
            canvas.Restore();
            return;
        }
        using var blurred = ZoomBlur(cached, amount, fast, threads);
        canvas.Concat(ref step);
        canvas.DrawImage(blurred, flat, new SKSamplingOptions(SKFilterMode.Linear), null);
        canvas.Restore();
    }

    /// <summary>A zoom blur of the picture about its middle: each pass lays a half-strength copy, scaled a
    /// little up, over the previous result, the scale's share halving from pass to pass; in fast mode the
    /// work is done at half resolution.</summary>
    internal static SKImage ZoomBlur(SKImage picture, double amount, bool fast, int threads = 1)
    {
        double longest = Math.Max(picture.Width, picture.Height);
        // the whole stretch as a growth rate, and the number of halving passes that build it
        double rate = 2.5 * amount / (longest / 2);
        // Passes needed so the doubling copies cover about 2.5·amount/1.5 taps (3 in fast mode),
        // kept between 2 and 256, giving 1 to 8 passes; a 40 px streak gives 67 taps and 7 passes.
        int levels = (int)Math.Ceiling(Math.Log2(Math.Clamp((int)Math.Ceiling(2.5 * amount / (fast ? 3d : 1.5)), 2, 256)));
        double fraction = fast ? 0.5 : 1.0;
        int width = Math.Max((int)Math.Round(picture.Width * fraction), 1);
        int height = Math.Max((int)Math.Round(picture.Height * fraction), 1);
        var center = new SKPoint(width / 2f, height / 2f);
        // a working copy at the blur's resolution
        var source = Sk.Picture(width, height, c => c.DrawImage(picture,
            new SKRect(0, 0, width, height), Sk.Linear));
        for (int i = 1; i <= levels; i++)
        {
            // The growth rate's exponent halves each pass, so the passes compound to (1+rate) to
            // within the last share.
            float step = (float)Math.Pow(1 + rate, Math.Pow(0.5, i));   // a 50%, then 25%, then… share each
            var previous = source;
            source = Sk.Banded(width, height, threads, c =>
            {
                c.DrawImage(previous, 0, 0);
                using var ghost = Sk.Fade(0.5);
                c.Save();
                var zoom = SKMatrix.CreateScale(step, step, center.X, center.Y);
                c.Concat(ref zoom);
                c.DrawImage(previous, 0, 0, new SKSamplingOptions(SKFilterMode.Linear), ghost);
                c.Restore();
            });
            // Each pass's input is released once the next is built, so only two working images
            // exist at a time.
            previous.Dispose();
        }
        return source;
    }
}
