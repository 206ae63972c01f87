/*
 * Burns the current caption cue into the frame. Draw builds a text overlay in the project's
 * caption style, adds word highlighting or a karaoke reveal limit from the cue's word timings, and
 * fades it at the cue's edges. Placement centres the rendered block on the lower edge of the safe
 * area, shrinking it to fit.
 */
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// The burned-in caption line: the visible cue's text, boxed or outlined, resting on the lower edge
/// of the safe area.
public static class CaptionRenderer
{
    /// <summary>
    /// Seconds of fade at each end of a cue.
    /// </summary>
    public const double Fade = 0.08;

    public static void Draw(SKCanvas canvas, IReadOnlyList<CaptionCue> cues, double time,
        ProjectStyle style, SizeD size, TextRenderer texts)
    {
        // When cues overlap, the first visible one in list order is drawn.
        var cue = cues.FirstOrDefault(c => c.IsVisible(time));
        if (cue is null) return;

        bool vertical = size.Height > size.Width * 1.2;
        bool shorts = style.CaptionStyle == CaptionStyle.Shorts;
        var overlay = new TextOverlay
        {
            Id = cue.Id,
            Text = cue.Text,
            Style = shorts ? TextStyle.Outline : TextStyle.Box,
            Animation = TextAnimation.None,
            Horizontal = TextHorizontal.Leading,
            Vertical = TextVertical.Bottom,
            Color = shorts ? Rgba.White : new Rgba(0.04, 0.04, 0.05, 0.72),
            Start = cue.Start, End = cue.End,
            Size = (shorts ? 0.62 : 1.3) * style.CaptionSize * (vertical ? 1.25 : 1)
        };
        var extra = new TextExtra { Outlined = shorts, FontFamily = style.FontFamily, HighlightColor = style.CaptionHighlight };
        int? limit = null;

        // Word-sync: the active word's span is highlighted, or karaoke reveals the text up to its end.
        if (style.CaptionStyle != CaptionStyle.Plain)
        {
            var words = cue.TimedWords();
            var ranges = TextOverlay.WordRanges(cue.Text);
            var active = CaptionCue.ActiveWord(words, time);
            switch (style.CaptionStyle)
            {
                // The guard covers both styles; with no active word, or an index past the ranges,
                // the line draws without a highlight.
                case CaptionStyle.Bold or CaptionStyle.Shorts when active is { } a && a < ranges.Count:
                    extra = extra with { Highlight = ranges[a] };
                    break;
                case CaptionStyle.Karaoke:
                    // Reveals text up to the active word's end (Item1 + Item2); with no active
                    // word the limit is 0.
                    limit = active is { } ka && ka < ranges.Count ? ranges[ka].Item1 + ranges[ka].Item2 : 0;
                    break;
            }
        }

        var drawn = texts.Drawn(overlay, size, limit, extra);
        if (drawn is null) return;
        var block = drawn.Block;
        // Captions live inside the safe window, resting on its lower edge.
        var (origin, scale) = Placement(new SizeD(block.Width, block.Height), size);
        // Ramps in and out over Fade: for a cue from 1.0 to 3.0, time 1.04 gives 0.5, and negative
        // values clamp to 0.
        double amount = Math.Min(1, Math.Min((time - cue.Start) / Fade, (cue.End - time) / Fade));
        using var paint = amount < 0.999 ? Sk.Fade(Math.Max(amount, 0)) : null;
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        // Blocks wider than the safe window shrink whole rather than clip.
        if (scale >= 1)
            canvas.DrawImage(drawn.Image, (float)Math.Round(origin.X - block.Left), (float)Math.Round(origin.Y - block.Top), sampling, paint);
        else
        {
            // Moves to the origin and scales there, so the block's own offset is removed in scaled
            // space.
            canvas.Save();
            canvas.Translate((float)origin.X, (float)origin.Y);
            canvas.Scale((float)scale);
            canvas.DrawImage(drawn.Image, -block.Left, -block.Top, sampling, paint);
            canvas.Restore();
        }
    }

    public static (PointD Origin, double Scale) Placement(SizeD block, SizeD size)
    {
        var safe = SafeArea.Of(size);
        // Without a safe area, the whole frame is the window.
        var wall = safe ?? new RectD(0, 0, size.Width, size.Height);
        // A block wider than the window shrinks whole, evenly.
        double scale = Math.Min(1, wall.Width / Math.Max(block.Width, 1));
        double width = block.Width * scale, height = block.Height * scale;
        // Platform chrome eats captions hanging under the safe margin, so vertical video rests them ~4% up;
        // with no safe area, the default margin.
        bool vertical = size.Height > size.Width * 1.2;
        // With no safe area, the line rests 7% of the height up, which is 75.6 px at 1080 px.
        double bottom = safe is { } s ? s.MaxY - (vertical ? 0.04 : 0.02) * size.Height : size.Height - 0.07 * size.Height;
        // Origin is the scaled block's top-left corner, centred horizontally on the window.
        return (new(wall.MidX - width / 2, bottom - height), scale);
    }
}
