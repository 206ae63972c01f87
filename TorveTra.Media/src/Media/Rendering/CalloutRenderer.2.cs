/*
 * Renders a frame's callouts on each call to Draw. Spotlights are painted straight onto the
 * canvas. Rectangles, ellipses, arrows, numbers and labels are rasterised once by Make and reused
 * through a lock-guarded cache, keyed on everything that changes their pixels. For each callout
 * the animator supplies a progress and an opacity. Draw uses the progress to clip, grow or pop the
 * cached image about its anchor, and the opacity to fade it. Callout coordinates are fractions of
 * the frame, which Point and Rect multiply into pixels.
 */
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>Draws callouts — spotlight dimming, frames, ellipses, arrows, badges — over a frame.</summary>
public sealed class CalloutRenderer
{
    /// <summary>A callout rasterised once: its image, where the image's corner goes, and the point it scales about.</summary>
    public sealed record Drawn(SKImage Image, SKPoint Origin, SKPoint Anchor);

    /// <summary>
    /// Guards both _drawn and _retired; Cached and Free take it around every read or change of
    /// either.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Values can be null, because Cached stores Make's null result like any other, so a callout
    /// with nothing to show is not rebuilt every frame.
    /// </summary>
    private readonly Dictionary<Key, Drawn> _drawn = [];
    // The entries dropped at the last bound, kept one round so an image still being drawn survives.
    private readonly List<Drawn> _retired = [];

    /// <summary>Releases the cache.</summary>
    internal void Free()
    {
        lock (_lock)
        {
            // The ?. skips the null entries that Cached stores for callouts with nothing to draw.
            foreach (var d in _drawn.Values.Concat(_retired)) d?.Image.Dispose();
            _drawn.Clear(); _retired.Clear();
        }
    }

    /// <summary>Draws the callouts on a unit canvas.</summary>
    public void Draw(SKCanvas canvas, IReadOnlyList<Callout> callouts, double time, SizeD size, double scale)
    {
        foreach (var callout in callouts)
        {
            // Skips callouts for which the animator returns nothing, or whose opacity is 0.004 or
            // lower, where nothing would be visible.
            if (CalloutAnimator.Look(callout, time) is not var (progress, look) || look <= 0.004) continue;
            if (callout.Kind == CalloutKind.Spotlight) { Spotlight(canvas, callout, look, size, scale); continue; }
            if (Cached(callout, size, scale) is not { } drawn) continue;

            // Save pairs with the Restore below, so one callout's clip or scale never leaks into
            // the next callout.
            canvas.Save();
            switch (callout.Kind)
            {
                // Once eased progress reaches 0.999 this case no longer matches, and the arrow is
                // drawn whole with no clip.
                case CalloutKind.Arrow when Easing.Smoother(progress) < 0.999:
                {
                    // The arrow grows from its tail to the tip.
                    var eased = Easing.Smoother(progress);
                    var tail = Point(callout.A, size);
                    var tip = Point(callout.B, size);
                    var length = Math.Max(Math.Sqrt((tip.X - tail.X) * (tip.X - tail.X) + (tip.Y - tail.Y) * (tip.Y - tail.Y)), 1);
                    double ux = (tip.X - tail.X) / length, uy = (tip.Y - tail.Y) / length;
                    var headroom = 18d * scale;
                    // The cut moves along the shaft from the tail toward a point headroom past the
                    // tip, so the head is uncovered before the end. For example, with length 100,
                    // scale 1 and eased 0.5, the cut sits 59 px from the tail.
                    double cx = tail.X + ux * (length + headroom) * eased;
                    double cy = tail.Y + uy * (length + headroom) * eased;
                    // Several times the frame's size, so the quad below reaches past every edge of
                    // the frame.
                    var span = (size.Width + size.Height) * 4;
                    using var clip = new SKPath();
                    // Two corners lie on the line through the cut, perpendicular to the shaft. The
                    // other two are pushed span back toward the tail. Intersecting with this quad
                    // keeps only what lies behind the cut.
                    clip.AddPoly([new SKPoint((float)(cx - uy * span), (float)(cy + ux * span)),
                                  new SKPoint((float)(cx + uy * span), (float)(cy - ux * span)),
                                  new SKPoint((float)(cx + uy * span - ux * span), (float)(cy - ux * span - uy * span)),
                                  new SKPoint((float)(cx - uy * span - ux * span), (float)(cy + ux * span - uy * span))]);
                    canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
                    break;
                }
                case CalloutKind.Rectangle:  // The frame pops in around its own middle.
                case CalloutKind.Ellipse:
                    // The factor runs from 1.08 when Smoother gives 0 down to 1 when it gives 1. A
                    // value of 0.5 gives 1.04.
                    Scale(canvas, drawn.Anchor, 1.08 - 0.08 * Easing.Smoother(progress));
                    break;
                case CalloutKind.Number:
                case CalloutKind.Label:  // BackOut: grows past its size and settles back.
                    // Starts at 0.6 of full size when BackOut gives 0, and reaches 1 when it gives
                    // 1.
                    Scale(canvas, drawn.Anchor, 0.6 + 0.4 * TextAnimator.BackOut(progress));
                    break;
            }
            // At full opacity no paint is made, and the image draws unfaded.
            using var paint = look < 0.999 ? Sk.Fade(look) : null;
            canvas.DrawImage(drawn.Image, drawn.Origin.X, drawn.Origin.Y, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
            canvas.Restore();
        }
    }

    /// <summary>Scales about the anchor — the frames' and the badges' pop-in.</summary>
    static void Scale(SKCanvas canvas, SKPoint anchor, double factor)
    {
        // Factors within 0.001 of 1 skip the matrix, leaving the canvas untouched.
        if (Math.Abs(factor - 1) <= 0.001) return;
        var m = Sk.ScaleAround(factor, anchor.X, anchor.Y);
        canvas.Concat(in m);
    }

    static SKPoint Point(FocusPoint point, SizeD size) => new((float)(point.X * size.Width), (float)(point.Y * size.Height));
    static SKRect Rect(RectD area, SizeD size) => SKRect.Create((float)(area.MinX * size.Width), (float)(area.MinY * size.Height), (float)(area.Width * size.Width), (float)(area.Height * size.Height));

    /// <summary>The dimming surround: darkens everything but the spotlight region, whose edge is feathered.</summary>
    static void Spotlight(SKCanvas canvas, Callout callout, double opacity, SizeD size, double scale)
    {
        var whole = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        // The hole extends 6 px at scale 1 beyond the area. Its corner radius is capped at a third
        // of the shorter side.
        var area = SKRect.Inflate(Rect(callout.Area, size), (float)(6d * scale), (float)(6d * scale));
        var radius = (float)Math.Min(14 * scale, Math.Min(area.Width, area.Height) / 3);
        using var shade = Sk.ShadeFilter();
        using var layer = new SKPaint { ColorFilter = shade };
        // The dimming goes into its own layer so the DstOut below erases only that dimming, not
        // the frame under it. Restore then composites the layer through the shade filter.
        canvas.SaveLayer(whole, layer);
        using (var dim = new SKPaint { Color = Sk.Gray(0, 0.6 * opacity) }) canvas.DrawRect(whole, dim);
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(5 * scale));
        // DstOut with opaque black removes the layer's dimming wherever the round rect lands. The
        // blur mask feathers that edge by 5 px at scale 1.
        using var clear = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.DstOut, Color = SKColors.Black, MaskFilter = blur };
        canvas.DrawRoundRect(area, radius, radius, clear);
        canvas.Restore();
    }

    Drawn? Cached(Callout callout, SizeD size, double scale)
    {
        // Frame size enters the key truncated to whole pixels, so sizes differing only by a
        // fraction share one image.
        var key = new Key(callout.Id, callout.Kind, callout.A, callout.B, callout.Color, callout.Text,
            (int)size.Width, (int)size.Height, scale);
        // A hit returns at once; a miss releases the lock before rasterising.
        lock (_lock) { if (_drawn.TryGetValue(key, out var hit)) return hit; }
        var make = Make(callout, size, scale);
        // The cache is bounded by retiring it outright once it holds more than 200 entries, and
        // disposing the round retired before. The lock is not held while Make runs, so a slow
        // rasterisation never blocks other readers; if two callers build the same key at once,
        // the later write wins.
        lock (_lock)
        {
            if (_drawn.Count > 200)
            {
                foreach (var d in _retired) d?.Image.Dispose();
                _retired.Clear(); _retired.AddRange(_drawn.Values); _drawn.Clear();
            }
            _drawn[key] = make;
        }
        return make;
    }

    /// <summary>Black or white, whichever reads on the chip.</summary>
    static SKColor Contrasting(Rgba color) =>
        0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue > 0.6 ? Sk.Gray(0.08) : SKColors.White;

    /// <summary>The drawn image for a callout, in a frame of <paramref name="size"/> and a screen <paramref name="scale"/>; null when there is nothing to show.</summary>
    public static Drawn? Make(Callout callout, SizeD size, double scale)
    {
        float s = (float)scale;
        var line = 4 * s;
        var padding = 24 * s;

        // Pixel geometry — where the callout is.
        var bounds = callout.Kind switch
        {
            CalloutKind.Rectangle or CalloutKind.Ellipse or CalloutKind.Spotlight => Rect(callout.Area, size),
            CalloutKind.Arrow => SKRect.Create(
                MathF.Min(Point(callout.A, size).X, Point(callout.B, size).X),
                MathF.Min(Point(callout.A, size).Y, Point(callout.B, size).Y),
                MathF.Abs(Point(callout.A, size).X - Point(callout.B, size).X),
                MathF.Abs(Point(callout.A, size).Y - Point(callout.B, size).Y)),
            _ => SKRect.Create(Point(callout.A, size).X, Point(callout.A, size).Y, 0, 0),
        };
        if (callout.Kind == CalloutKind.Spotlight) return null;  // The surround is drawn live, not cached.

        // A badge holds a single line.
        var number = callout.Kind == CalloutKind.Number;
        // An empty label becomes a single space, so the layout still yields a line and the badge
        // keeps a text height.
        var text = callout.Text.Length == 0 && callout.Kind == CalloutKind.Label ? " " : callout.Text;
        // Only numbers and labels get a layout. Newlines are flattened so the text stays on one
        // line.
        using var layout = callout.Kind is CalloutKind.Number or CalloutKind.Label
            ? TextLayout.Make(text.Replace('\n', ' '),
                _ => new TextLayout.Paragraph((number ? 17 : 16) * s, number ? SKFontStyleWeight.Bold : SKFontStyleWeight.SemiBold))
            : null;

        // The badge holds that text, so the bounds have to account for it too.
        var textWidth = 0f; float ascent = 0, descent = 0;
        if (layout is { Lines.Count: > 0 })
        {
            layout.Place(0f);
            // The text width is where the last glyph ends: its X plus its advance. It is 0 when
            // the line has no glyphs.
            textWidth = layout.Lines[0].Glyphs.Count == 0 ? 0 : layout.Lines[0].Glyphs[^1].X + layout.Lines[0].Glyphs[^1].Advance;
            ascent = layout.Lines[0].Ascent; descent = layout.Lines[0].Descent;
        }
        var badge = SKRect.Empty;
        if (number)
        {
            // The circle fits the larger of the text height plus 14 px and the text width plus 16
            // px. For example, with s 1, ascent 13, descent 4 and width 10, the diameter is
            // max(31, 26) = 31.
            var diameter = Math.Max(ascent + descent + 14 * s, textWidth + 16 * s);
            badge = SKRect.Create(bounds.MidX - diameter / 2, bounds.MidY - diameter / 2, diameter, diameter);
            bounds = badge;
        }
        else if (callout.Kind == CalloutKind.Label)
        {
            var height = ascent + descent + 16 * s;
            // The pill is never wider than 60% of the frame.
            var width = (float)Math.Min(textWidth + 26 * s, size.Width * 0.6);
            badge = SKRect.Create(bounds.MidX - width / 2, bounds.MidY - height / 2, width, height);
            bounds = badge;
        }
        var padded = SKRect.Inflate(bounds, padding, padding);
        // The padding leaves room for the stroke and the shadow. The rect is rounded outward to
        // whole pixels to give the image size and origin.
        var canvasRect = new SKRect(MathF.Floor(padded.Left), MathF.Floor(padded.Top), MathF.Ceiling(padded.Right), MathF.Ceiling(padded.Bottom));
        // Images 2 px or smaller, or 16384 px or larger, on either side yield null.
        if (canvasRect.Width <= 2 || canvasRect.Height <= 2 || canvasRect.Width >= 16384 || canvasRect.Height >= 16384) return null;

        var color = Sk.Color(callout.Color);
        var tail = Point(callout.A, size);
        var tip = Point(callout.B, size);
        // Arrows 4 px long or shorter yield null.
        if (callout.Kind == CalloutKind.Arrow &&
            Math.Sqrt((tip.X - tail.X) * (tip.X - tail.X) + (tip.Y - tail.Y) * (tip.Y - tail.Y)) <= 4)
            return null;

        var image = Sk.Picture((int)canvasRect.Width, (int)canvasRect.Height, canvas =>
        {
            // The translation lets the drawing use frame pixel coordinates. Draw later places the
            // image back at canvasRect's corner.
            canvas.Translate(-canvasRect.Left, -canvasRect.Top);
            using var shadow = Sk.DropShadow(0, 1.5f * s, 3 * s, 0.35);  // A lift off the screenshot.
            using var paint = new SKPaint { ImageFilter = shadow };
            // The shape is drawn inside a layer carrying the drop shadow. The Restore after the
            // switch casts the shadow once from the whole shape.
            canvas.SaveLayer(paint);
            using var ink = new SKPaint { IsAntialias = true };
            SKPath? backing = null;
            switch (callout.Kind)
            {
                case CalloutKind.Rectangle:
                {
                    // A stroke straddles its path, so inflating by half the line width puts the
                    // stroke's inner edge on the area's edge.
                    var frame = SKRect.Inflate(bounds, line / 2, line / 2);
                    var radius = Math.Min(10 * s, Math.Min(frame.Width, frame.Height) / 3);
                    // A 10% tint fills the frame first; the full-colour stroke then goes over it.
                    ink.Color = color.WithAlpha(Sk.Byte(0.1));
                    canvas.DrawRoundRect(frame, radius, radius, ink);
                    ink.Style = SKPaintStyle.Stroke; ink.StrokeWidth = line; ink.Color = color;
                    canvas.DrawRoundRect(frame, radius, radius, ink);
                    break;
                }
                case CalloutKind.Ellipse:
                    ink.Style = SKPaintStyle.Stroke; ink.StrokeWidth = line; ink.Color = color;
                    canvas.DrawOval(SKRect.Inflate(bounds, line * 2, line * 2), ink);
                    break;
                case CalloutKind.Arrow:
                {
                    var heading = Math.Atan2(tip.Y - tail.Y, tip.X - tail.X);
                    var headLength = 18d * scale;
                    const double wing = 0.5340707511102649;  // 30.6 degrees.
                    // The shaft stops 0.8 of the head length short of the tip, which is 14.4 px at
                    // scale 1. Its round cap then ends inside the filled head.
                    var notch = new SKPoint((float)(tip.X - Math.Cos(heading) * headLength * 0.8),
                                            (float)(tip.Y - Math.Sin(heading) * headLength * 0.8));
                    ink.Style = SKPaintStyle.Stroke; ink.StrokeCap = SKStrokeCap.Round;
                    ink.StrokeWidth = line * 1.2f; ink.Color = color;
                    canvas.DrawLine(tail, notch, ink);
                    using var triangle = new SKPath();
                    triangle.AddPoly([tip,
                        new SKPoint((float)(tip.X - Math.Cos(heading - wing) * headLength), (float)(tip.Y - Math.Sin(heading - wing) * headLength)),
                        new SKPoint((float)(tip.X - Math.Cos(heading + wing) * headLength), (float)(tip.Y - Math.Sin(heading + wing) * headLength))]);
                    ink.Style = SKPaintStyle.Fill;
                    canvas.DrawPath(triangle, ink);
                    break;
                }
                default:  // Badge shapes carry their own geometry.
                    backing = new SKPath();
                    if (number) backing.AddOval(badge);
                    else backing.AddRoundRect(badge, badge.Height / 2, badge.Height / 2);
                    ink.Color = color;
                    canvas.DrawPath(backing, ink);
                    break;
            }
            canvas.Restore();
            // Only the badge branch sets backing. The outline and text are drawn after the
            // Restore, outside the shadow layer, so they cast no shadow.
            if (backing != null && layout != null)
            {
                ink.Style = SKPaintStyle.Stroke; ink.StrokeWidth = 1.5f * s; ink.Color = Sk.Gray(1, 0.9);
                canvas.DrawPath(backing, ink);
                backing.Dispose();

                var words = Contrasting(callout.Color);
                var innerWidth = badge.Width - (number ? 16 : 26) * s;
                // Text narrower than the inner width is centred. Wider text starts at the inner
                // padding's left edge.
                var centered = badge.MidX - Math.Min(textWidth, innerWidth) / 2;
                // This baseline centres the ascent-plus-descent box on the badge. For example,
                // with MidY 100, ascent 13 and descent 4, the baseline is 104.5, so the text spans
                // 91.5 to 108.5.
                var centeredY = badge.MidY + (ascent - descent) / 2;
                layout.Draw(canvas, new SKPoint(centered, centeredY - layout.Lines[0].Baseline), _ => words);
            }
        });
        // Arrows scale about their tail; every other kind scales about the middle of its bounds,
        // which for badges is the badge centre.
        var focus = callout.Kind == CalloutKind.Arrow ? tail : new SKPoint(bounds.MidX, bounds.MidY);
        return new Drawn(image, new SKPoint(canvasRect.Left, canvasRect.Top), focus);
    }

    /// <summary>Identifies a callout's drawn shape — the cache key.</summary>
    readonly record struct Key(Guid Id, CalloutKind Kind, FocusPoint A, FocusPoint B, Rgba Color, string Text,
        int Width, int Height, double Scale);
}
