/*
 * Puts the keyboard shortcut pressed at a given moment on screen as a keycap overlay. Look finds
 * the latest press at or before the time and works out its opacity and pop-in scale. Draw lays the
 * keys out through the shared TextRenderer and places them centred near the bottom, raised when a
 * caption is showing. It then scales the image about its own centre and fades it.
 */
using SkiaSharp;
using TorveTra.Model;
using System.Linq;

namespace TorveTra.Media.Rendering;

/// <summary>Shortcut overlays — a reviewable moment pressed on screen.</summary>
public static class ShortcutRenderer
{
    /// <summary>How long each combination stays down — the viewer's reading time.</summary>
    public const double Shown = 1.2;
    /// <summary>The pop-in that means "the keystroke registered".</summary>
    public const double PopIn = 0.14;
    /// <summary>
    /// Length of the closing fade. It is skipped when the next press cuts this one short.
    /// </summary>
    public const double FadeOut = 0.25;

    /// <summary>The combination on screen at <paramref name="time"/>, with its opacity and pop-in
    /// scale.</summary>
    public static (TorveTra.Projects.ShortcutPress press, double opacity, double scale)? Look(
        IReadOnlyList<TorveTra.Projects.ShortcutPress> presses, double time)
    {
        var current = -1;
        // Scanning from the end finds the last press at or before `time`, so the presses must be
        // sorted by Time.
        for (var i = presses.Count - 1; i >= 0; i--) if (presses[i].Time <= time) { current = i; break; }
        if (current < 0) return null;
        var shown = presses[current];
        var next = current + 1 < presses.Count ? presses[current + 1].Time : double.PositiveInfinity;
        // Example: a press at 2.0 with the next at 2.5 ends at 2.5 at full opacity, and the next
        // press takes over with no fade gap.
        var stays = next < shown.Time + Shown;
        var end = Math.Min(shown.Time + Shown, next);
        if (time >= end) return null;
        // Example: 0.07s after the press, popped is 0.5, so the opacity factor is Smoother(0.8).
        // Opacity reaches full before the scale finishes popping.
        var popped = Math.Min((time - shown.Time) / PopIn, 1.0);
        var fade = stays ? 1.0 : Math.Min((end - time) / FadeOut, 1.0);
        return (shown, Easing.Smoother(Math.Min(popped * 1.6, 1)) * Easing.Smoother(fade),
            0.86 + PopIn * TextAnimator.BackOut(popped));
    }

    /// <summary>⌘⇧4 spaced into separate keycaps, so reviewers read each key.</summary>
    public static string Spaced(string keys)
    {
        var glyphs = new List<string>();
        var i = 0;
        while (i < keys.Length && "⌃⌥⇧⌘".Contains(keys[i])) glyphs.Add(keys[i++].ToString());
        if (i < keys.Length) glyphs.Add(keys[i..]);
        return string.Join("\u2009", glyphs);
    }

    public static void Draw(SKCanvas canvas, IReadOnlyList<TorveTra.Projects.ShortcutPress> presses,
        double time, ProjectStyle style, SizeD size, TextRenderer texts)
    {
        // A nearly invisible frame is skipped rather than laid out and drawn.
        if (Look(presses, time) is not ({ } shown, var opacity, var scale) || opacity <= 0.004) return;
        var portrait = size.Height > size.Width * 1.2;
        if (texts.Drawn(new TorveTra.Model.TextOverlay
        {
            Text = Spaced(shown.Keys), Style = TextStyle.Keycap, Animation = TextAnimation.Typewriter,
            Horizontal = TextHorizontal.Center, Vertical = TextVertical.Bottom,
            Color = new Rgba(0.07, 0.07, 0.08, 0.82), Start = shown.Time, End = shown.Time + Shown,
            Size = 1.7 * (portrait ? 1.25 : 1), Id = Guid.Empty,
        }, size) is not { } drawn) return;
        var ink = drawn.Block;
        var hasCaptions = style.ShowCaptions && style.Captions.Any(c => c.IsVisible(time));
        // The same spot a keyboard faces a video's subtitles at.
        var margin = (portrait ? 0.24 : 0.07) * size.Height
            + (hasCaptions ? 0.11 * Math.Min(size.Width, size.Height) * (portrait ? 1.25 : 1) : 0);
        var left = Math.Round((size.Width - ink.Width) / 2.0 - ink.Left);
        var top = Math.Round(size.Height - margin - ink.Height - ink.Top);
        var center = new SKPoint((float)(left + ink.MidX), (float)(top + ink.MidY));
        canvas.Save();
        // The scale is centred on the ink's midpoint so the pop grows from the middle. Save and
        // Restore keep it off later drawing.
        var matrix = SKMatrix.CreateScale((float)scale, (float)scale, center.X, center.Y);
        canvas.Concat(ref matrix);
        using var fade = opacity < 0.999 ? Sk.Fade(opacity) : null;
        canvas.DrawImage(drawn.Image, (float)left, (float)top,
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), fade);
        canvas.Restore();
    }
}
