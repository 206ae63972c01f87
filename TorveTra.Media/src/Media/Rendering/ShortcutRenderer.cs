/*
 * Turns keyboard-shortcut press times into a bottom-centre badge. Look picks the press that owns
 * the moment, with its opacity and pop scale. Spaced builds the label, and Draw renders it through
 * the shared text renderer, lifting it above the captions when they are on screen.
 */
using TorveTra.Model;
using TorveTra.Projects;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// The on-video keyboard badge. Each press owns its look for the length of the Shown window (popping
/// in, holding, then fading); no stacking, no trail.
public static class ShortcutRenderer
{
    /// <summary>
    /// In seconds: a press's whole lifetime, its pop-in ramp and its closing fade.
    /// </summary>
    public const double Shown = 1.2, PopIn = 0.14, FadeOut = 0.25;

    /// <summary>The look is a step function: whichever press the playhead has passed owns the moment;
    /// an early re-press hands over abruptly (the badge replaces itself rather than piling up), and
    /// the trailing fade never outruns the next press. (press, opacity, pop scale), or null.</summary>
    public static (ShortcutPress Press, double Opacity, double Pop)? Look(IReadOnlyList<ShortcutPress> presses, double time)
    {
        int current = -1;
        // Takes the latest press at or before time. Presses must ascend by Time, because the
        // following press is read as current + 1.
        for (int i = presses.Count - 1; i >= 0; i--) if (presses[i].Time <= time) { current = i; break; }
        if (current < 0) return null;
        var press = presses[current];
        double nextTime = current + 1 < presses.Count ? presses[current + 1].Time : double.PositiveInfinity;
        // Example: presses at 2.0 and 2.5 give holdEnd 2.5 and replaced, so the badge stays fully
        // opaque and then jumps to the new press.
        bool replaced = nextTime < press.Time + Shown;
        double holdEnd = Math.Min(press.Time + Shown, nextTime);
        if (time >= holdEnd) return null;
        double popIn = Math.Min((time - press.Time) / PopIn, 1);
        // A lone press at 2.0 ends at 3.2; at 3.1, fade is 0.1 / 0.25 = 0.4 before easing.
        double fade = replaced ? 1 : Math.Min((holdEnd - time) / FadeOut, 1);
        // Opacity saturates 1.6 times sooner than the pop. Scale starts at 0.86 and grows by PopIn
        // times the back-out curve.
        return (press, Easing.Smoother(Math.Min(popIn * 1.6, 1)) * Easing.Smoother(fade),
            0.86 + PopIn * TextAnimator.BackOut(popIn));
    }

    /// The label, glyph by glyph, in the keyboard's own spacing.
    public static string Spaced(string keys)
    {
        var parts = new List<string>(); int i = 0;
        while (i < keys.Length && "⌃⌥⇧⌘".Contains(keys[i])) parts.Add(keys[i++].ToString());
        if (i < keys.Length) parts.Add(keys[i..]);
        return string.Join("\u2009", parts);
    }

    public static void Draw(SKCanvas canvas, IReadOnlyList<ShortcutPress> presses, double time,
        ProjectStyle style, SizeD size, TextRenderer texts)
    {
        var look = Look(presses, time);
        if (look is null || look.Value.Opacity <= 0.004) return;

        bool vertical = size.Height > size.Width * 1.2;
        var overlay = new TextOverlay
        {
            Text = Spaced(look.Value.Press.Keys), Style = TextStyle.Box,
            Animation = TextAnimation.None, Horizontal = TextHorizontal.Leading, Vertical = TextVertical.Bottom,
            Color = new Rgba(0.07, 0.07, 0.08, 0.82),
            Start = look.Value.Press.Time, End = look.Value.Press.Time + Shown,
            Size = 1.7 * (vertical ? 1.25 : 1),
            Id = Guid.Empty
        };
        var drawn = texts.Drawn(overlay, size);
        if (drawn is null) return;
        var block = drawn.Block;

        // Captions own the bottom edge: the badge rides the dock just above their line.
        bool captionsOnScreen = style.ShowCaptions && style.Captions.Any(c => c.IsVisible(time));
        // Example at 1920×1080: 75.6 px off the bottom, or 75.6 + 118.8 = 194.4 px when a caption
        // is visible.
        double dock = (vertical ? 0.24 : 0.07) * size.Height
            + (captionsOnScreen ? 0.11 * Math.Min(size.Width, size.Height) * (vertical ? 1.25 : 1) : 0);
        double left = Math.Round((size.Width - block.Width) / 2 - block.Left);
        double top = Math.Round(size.Height - dock - block.Height - block.Top);

        // Scaling about the block's centre keeps the pop from shifting the badge, and Restore
        // drops the transform afterwards.
        var center = new PointD(left + block.MidX, top + block.MidY);
        canvas.Save();
        var transform = SKMatrix.CreateScale((float)look.Value.Pop, (float)look.Value.Pop, (float)center.X, (float)center.Y);
        canvas.Concat(in transform);
        using var paint = look.Value.Opacity < 0.999 ? Sk.Fade(look.Value.Opacity) : null;
        canvas.DrawImage(drawn.Image, (float)left, (float)top, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), paint);
        canvas.Restore();
    }
}
