using SkiaSharp;
using TorveTra.Model;
using System.Linq;

namespace TorveTra.Media.Rendering;

/// <summary>Captions burned into the frame from the project's own transcript — the same cues the
/// editor pulls captions from, exported instead of being sidecar only. Drawn by the typography
/// module like every other text, so they keep the highlight word.</summary>
public static class CaptionRenderer
{
    /// <summary>
    /// Seconds of fade at each end of a cue.
    /// </summary>
    public const double Fade = 0.08;

    public static void Draw(SKCanvas canvas, IReadOnlyList<TorveTra.Model.CaptionCue> cues, double time,
        ProjectStyle style, SizeD size, TextRenderer texts)
    {
        // Only the first visible cue is drawn; overlapping cues never stack.
        if (cues.FirstOrDefault(c => c.IsVisible(time)) is not { } cue) return;
        var portrait = size.Height > size.Width * 1.2;
        // Two appearances: outlined type on the picture, or a filled panel behind the type.
        var panel = style.CaptionStyle != CaptionStyle.Pop;
        var overlay = new TorveTra.Model.TextOverlay
        {
            Id = cue.Id, Text = cue.Text,
            Style = panel ? TextStyle.Keycap : TextStyle.Plain,
            Animation = TextAnimation.Typewriter,
            Horizontal = TextHorizontal.Center, Vertical = TextVertical.Bottom,
            Color = panel ? new Rgba(0.04, 0.04, 0.05, 0.72) : Rgba.White,
            Start = cue.Start, End = cue.End,
            Size = (panel ? 1.3 : 0.62) * style.CaptionSize * (portrait ? 1.25 : 1),
        };
        // The spoken word moves a highlight across the caption as it's said. Pop strengthens the
        // same highlight with a bounce on the word being said.
        var extra = new TextExtra { Outlined = !panel, FontFamily = style.FontFamily,
            HighlightColor = style.CaptionHighlight };
        int? revealed = null;
        // Plain skips word timing entirely.
        if (style.CaptionStyle != CaptionStyle.Plain)
        {
            var words = cue.TimedWords();
            var ranges = TextOverlay.WordRanges(cue.Text);
            var active = CaptionCue.ActiveWord(words, time);
            switch (style.CaptionStyle)
            {
                // Pop shares the highlight path; a word index past the ranges leaves the caption
                // unhighlighted.
                case CaptionStyle.Highlight or CaptionStyle.Pop when active is { } i && i < ranges.Count:
                    extra = extra with { Highlight = ranges[i] };
                    break;
                case CaptionStyle.Reveal:
                    // Reveal shows text up to the end of the active word; before any word is
                    // active nothing is revealed.
                    revealed = active is { } r && r < ranges.Count ? ranges[r].start + ranges[r].length : 0;
                    break;
            }
        }
        // Start and End are output seconds already, so a cue burns at the same spoken instant
        // however `time` was sampled — nothing here reads the source time base.
        // Every caption type drawn anywhere — a burned cue, a scene caption, the standalone style
        // sample — lays out and caches through the one module.
        if (texts.Drawn(overlay, size, revealed, extra) is not { } drawn) return;
        var ink = drawn.Block;
        var margin = (portrait ? 0.24 : 0.07) * size.Height;
        // Rounded exactly like the preview's caption, a half pixel drifting letters between frames
        // each a hair softer than the last.
        var left = Math.Round((size.Width - ink.Width) / 2.0 - ink.Left);
        var top = Math.Round(size.Height - margin - ink.Height - ink.Top);

        // Distance to the nearer cue edge over 0.08 s: 0.04 s after Start gives 0.5 opacity.
        var fade = Math.Min(1.0, Math.Min((time - cue.Start) / Fade, (cue.End - time) / Fade));
        // A time just outside the cue makes fade negative, so it is clamped to 0.
        using var paint = fade < 0.999 ? Sk.Fade(Math.Max(fade, 0)) : null;
        canvas.DrawImage(drawn.Image, (float)left, (float)top,
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), paint);
    }
}
