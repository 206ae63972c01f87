/*
 * Renders annotation marks for one frame time. Draw walks the callouts and asks CalloutAnimator
 * whether each one is entering or settled. An entering mark plays its entrance layers over a
 * cached image. A settled mark gets a per-kind flourish (an arrow draw-in clip, a ring settle or a
 * badge pop) before its image is drawn with a fade. Images come from Make through Cached, which
 * keys them on every input that changes the pixels and guards the shared dictionary with _lock;
 * Free disposes them all. Positions are stored as fractions of the frame and become pixels through
 * Point and Rect.
 */
using TorveTra.Animation;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Vector marks. Each one is a cached image drawn at its rest pose, and the callout's timeline supplies the show-off (read by
/// <see cref="CalloutAnimator"/>) on top. The spotlight is the one mark that draws live, because its dim covers the whole frame.
/// </summary>
public sealed class CalloutRenderer
{
    /// <summary>
    /// The image for a callout at rest: the mark plus wherever it is anchored, so the owner can scale it about the
    /// point that should not move during a pop.
    /// </summary>
    public sealed record Drawn(SKImage Image, SKPoint Origin, SKPoint Anchor);

    /// <summary>
    /// Cache key holding every input that shapes the pixels, so a change of colour, text, points,
    /// scale or frame size gives a new entry instead of a stale image. Width and Height are
    /// truncated to whole pixels, so sizes that differ only by a fraction share an entry.
    /// </summary>
    private readonly record struct Key(Guid Id, CalloutKind Kind, FocusPoint A, FocusPoint B, Rgba Color, string Text, int Width, int Height, double Scale);

    /// <summary>
    /// Null results are stored too, so marks that Make rejects (spotlight, out-of-range size, very
    /// short arrow) are not rendered again on every frame.
    /// </summary>
    private readonly Dictionary<Key, Drawn?> _drawn = [];
    private readonly object _lock = new();

    // Entries dropped at the last bound are kept one round longer, so an image a caller is
    // still drawing is not disposed under it.
    private readonly List<Drawn?> _retired = [];

    /// <summary>
    /// Disposes every cached image and empties the dictionary under the lock; a Drawn handed out
    /// earlier must not be drawn after this.
    /// </summary>
    internal void Free()
    {
        lock (_lock)
        {
            foreach (var drawn in _drawn.Values.Concat(_retired))
            {
                drawn?.Image.Dispose();
            }
            _drawn.Clear();
            _retired.Clear();
        }
    }

    /// <summary>Draws the callouts that are on screen at <paramref name="time"/>.</summary>
    public void Draw(
        SKCanvas canvas,
        IReadOnlyList<Callout> callouts,
        double time,
        SizeD size,
        double scale)
    {
        // A callout that is neither entering nor has a look at this time is off screen and draws
        // nothing.
        foreach (var callout in callouts)
        {
            if (CalloutAnimator.Entering(callout, time) is { } entering)
            {
                // Nearly transparent marks are skipped, so they cost neither a render nor a draw.
                if (entering.Opacity > 0.004)
                {
                    // Cached yields null for a spotlight, so a spotlight shows nothing while
                    // entering and appears only once Look takes over.
                    var drawn = Cached(callout, size, scale);
                    if (drawn is not null)
                    {
                        // The image's placement in frame pixels is the rectangle the entrance
                        // moves; each layer is faded by the entrance opacity and samples the whole
                        // image.
                        var rect = new MotionRect(drawn.Origin.X, drawn.Origin.Y, drawn.Image.Width, drawn.Image.Height);
                        var layers = EntranceAnimation
                            .Layers(entering.Fill, rect, size.Width, size.Height, entering.Progress)
                            .Select(layer => layer.Fading(entering.Opacity));
                        AnimationRenderer.Draw(canvas, layers, drawn.Image, new SKRect(0, 0, drawn.Image.Width, drawn.Image.Height));
                    }
                }
            }
            else if (CalloutAnimator.Look(callout, time) is { } look && look.Opacity > 0.004)
            {
                // The spotlight has no cached image and is painted live because its dim covers the
                // whole frame.
                if (callout.Kind == CalloutKind.Spotlight)
                {
                    Spotlight(canvas, callout, look.Opacity, size, scale);
                }
                else if (Cached(callout, size, scale) is { } drawn)
                {
                    // Save and Restore keep each kind's clip or scale from leaking into the next
                    // callout.
                    canvas.Save();
                    switch (callout.Kind)
                    {
                        case CalloutKind.Arrow:
                            // It writes itself in from the tail.
                            var progress = Easing.Smoother(look.Amount);
                            // At full progress the clip is skipped, so a finished arrow pays for
                            // no clip.
                            if (progress < 0.999)
                            {
                                var a = Point(callout.A, size);
                                var b = Point(callout.B, size);
                                // The length is floored at 1, so coincident points cannot cause a
                                // division by zero in the unit direction below.
                                var length = Math.Max(Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y))), 1);
                                var (x, y) = ((b.X - a.X) / length, (b.Y - a.Y) / length);
                                var setback = 18 * scale;
                                // The front runs from the tail to setback past the tip, so the
                                // arrowhead is fully uncovered at progress 1. With tail (0,0), tip
                                // (100,0) and scale 1, progress 0.5 puts the front at x = 59.
                                var frontX = a.X + (x * (length + setback) * progress);
                                var frontY = a.Y + (y * (length + setback) * progress);
                                // Reach exceeds the frame by a wide margin, so only the polygon's
                                // edge through the front matters.
                                var reach = (size.Width + size.Height) * 4;
                                using var clip = new SKPath();
                                // The quad is the half-plane behind the front: an edge across the
                                // arrow direction through the front, extended back by reach. In
                                // the example above it keeps everything with x ≤ 59.
                                SKPoint[] half =
                                [
                                    new((float)(frontX - (y * reach)), (float)(frontY + (x * reach))),
                                    new((float)(frontX + (y * reach)), (float)(frontY - (x * reach))),
                                    new((float)(frontX + (y * reach) - (x * reach)), (float)(frontY - (x * reach) - (y * reach))),
                                    new((float)(frontX - (y * reach) - (x * reach)), (float)(frontY + (x * reach) - (y * reach))),
                                ];
                                clip.AddPoly(half, close: true);
                                canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
                            }
                            break;
                        case CalloutKind.Ellipse or CalloutKind.Rectangle:
                            // The ring starts 8% oversized and settles to its drawn size about its
                            // centre: 1.08 at an eased amount of 0 and 1.0 at 1.
                            Scale(canvas, drawn.Anchor, 1.08 - (0.08 * Easing.Smoother(look.Amount)));
                            break;
                        case CalloutKind.NumberBadge or CalloutKind.Label:
                            // Badges and labels pop from 60% size about their centre: 0.6 at a
                            // BackOut value of 0 and full size at 1.
                            Scale(canvas, drawn.Anchor, 0.6 + (0.4 * TextAnimator.BackOut(look.Amount)));
                            break;
                    }
                    // A fade paint is made only when the mark is not opaque; a null paint draws
                    // the image as is.
                    using var fade = look.Opacity < 0.999 ? Sk.Fade(look.Opacity) : null;
                    // Linear filtering with mipmaps keeps the image smooth while the pop or settle
                    // scales it.
                    canvas.DrawImage(drawn.Image, drawn.Origin.X, drawn.Origin.Y, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), fade);
                    canvas.Restore();
                }
            }
        }
    }

    /// <summary><c>Spotlight</c>: the world dimmed away around a soft-edged window.</summary>
    private static void Spotlight(SKCanvas canvas, Callout callout, double opacity, SizeD size, double scale)
    {
        // Dims the frame, then erases a blurred rounded window from the dim. The window is
        // inflated by 6·scale, and its corner radius is capped at a third of its shorter side:
        // with scale 1, a 30×20 window gets a radius of 20/3 rather than 14.
        var frame = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        var window = SKRect.Inflate(Rect(callout.Area, size), (float)(6 * scale), (float)(6 * scale));
        var radius = (float)Math.Min(14 * scale, Math.Min(window.Width, window.Height) / 3);
        using var shade = Sk.ShadeFilter();
        using var shadePaint = new SKPaint { ColorFilter = shade };
        // The layer isolates the dim, so the DstOut cut below removes only the dim and not the
        // video already on the canvas.
        canvas.SaveLayer(frame, shadePaint);
        // The dim's alpha is 0.6 times the look opacity, so a fading spotlight lightens the whole
        // frame evenly.
        using var dim = new SKPaint { Color = Sk.Gray(0, 0.6 * opacity) };
        canvas.DrawRect(frame, dim);
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(5 * scale));
        // DstOut with a blurred mask clears the dim inside the window and leaves a soft edge of
        // 5·scale.
        using var cut = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.DstOut, Color = SKColors.Black, MaskFilter = blur };
        canvas.DrawRoundRect(window, radius, radius, cut);
        canvas.Restore();
    }

    /// <summary>
    /// The lookup takes the lock, rendering happens outside it so a slow Make does not block other
    /// callers, and the result is stored under the lock again.
    /// </summary>
    private Drawn? Cached(Callout callout, SizeD size, double scale)
    {
        var key = new Key(callout.Id, callout.Kind, callout.A, callout.B, callout.Color, callout.Text, (int)size.Width, (int)size.Height, scale);
        lock (_lock)
        {
            if (_drawn.TryGetValue(key, out var hit))
            {
                return hit;
            }
        }
        var rendered = Make(callout, size, scale);
        lock (_lock)
        {
            // Past 200 entries the whole dictionary is retired instead of evicting single entries,
            // and the round retired before it is disposed.
            if (_drawn.Count > 200)
            {
                foreach (var drawn in _retired)
                {
                    drawn?.Image.Dispose();
                }
                _retired.Clear();
                _retired.AddRange(_drawn.Values);
                _drawn.Clear();
            }
            _drawn[key] = rendered;
        }
        return rendered;
    }

    /// <summary>A glyph picked against its own fill, so a dark badge does not wear dark letters.</summary>
    private static SKColor Contrasting(Rgba color)
    {
        // Rec. 709 luminance weights. Above 0.6 the fill counts as light and gets near-black
        // glyphs, otherwise white; red 1, green 1, blue 0 gives 0.9278.
        var luminance = (0.2126 * color.Red) + (0.7152 * color.Green) + (0.0722 * color.Blue);
        return luminance > 0.6 ? Sk.Gray(0.08) : SKColors.White;
    }

    /// <summary>
    /// The image for <paramref name="callout"/>, or <see langword="null"/> for a mark that draws live instead
    /// (<see cref="CalloutKind.Spotlight"/> dims the whole frame), for one whose image would be too small or too large,
    /// and for an arrow too short to draw.
    /// </summary>
    public static Drawn? Make(Callout callout, SizeD size, double scale)
    {
        // Stroke width and the glow margin around the image both grow with scale.
        var line = 4 * (float)scale;
        var glow = 24 * (float)scale;

        // What the mark occupies: the geometry between two points, and the text plus a little room for the ones that carry words.
        var number = callout.Kind == CalloutKind.NumberBadge;
        // An empty label gets a single space, so the layout still yields a line and the pill keeps
        // a text height.
        var text = callout.Text.Length == 0 && callout.Kind == CalloutKind.Label ? " " : callout.Text;
        // Newlines become spaces and the layout gets float.MaxValue as its width, because only the
        // first line is measured and drawn below.
        var layout = callout.Kind is CalloutKind.NumberBadge or CalloutKind.Label
            ? TextLayout.Make(text.Replace('\n', ' '), _ => new TextLayout.Paragraph((number ? 17 : 16) * (float)scale, number ? SKFontStyleWeight.Bold : SKFontStyleWeight.SemiBold), null, float.MaxValue)
            : null;
        // The using scope disposes the layout when Make returns, including on the early null
        // returns.
        using var layoutScope = layout;
        float textWidth = 0, ascent = 0, descent = 0;
        if (layout is { Lines: { Count: > 0 } })
        {
            layout.Place(0, SKTextAlign.Left);
            // Text width is the right edge of the first line's last glyph, or 0 for a line with no
            // glyphs.
            textWidth = layout.Lines[0].Glyphs.Count == 0 ? 0 : layout.Lines[0].Glyphs[^1].X + layout.Lines[0].Glyphs[^1].Advance;
            ascent = layout.Lines[0].Ascent;
            descent = layout.Lines[0].Descent;
        }
        // Area marks use their rectangle and an arrow uses the box spanning tail and tip. Badges
        // and labels start as an empty rectangle at A, which is widened below.
        var bounds = callout.Kind switch
        {
            CalloutKind.Ellipse or CalloutKind.Rectangle or CalloutKind.Spotlight => Rect(callout.Area, size),
            CalloutKind.Arrow => SKRect.Create(
                Math.Min(Point(callout.A, size).X, Point(callout.B, size).X),
                Math.Min(Point(callout.A, size).Y, Point(callout.B, size).Y),
                Math.Abs(Point(callout.A, size).X - Point(callout.B, size).X),
                Math.Abs(Point(callout.A, size).Y - Point(callout.B, size).Y)),
            _ => SKRect.Create(Point(callout.A, size).X, Point(callout.A, size).Y, 0, 0),
        };
        if (callout.Kind == CalloutKind.Spotlight)
        {
            return null;
        }
        CalloutKind kind = callout.Kind;
        var badge = SKRect.Empty;
        if (kind == CalloutKind.NumberBadge)
        {
            // The diameter is the larger of text height plus 14·scale and text width plus
            // 16·scale. Short numbers stay round and long ones widen the circle: ascent 13,
            // descent 4, width 10 at scale 1 give 31.
            var diameter = Math.Max(ascent + descent + (14 * (float)scale), textWidth + (16 * (float)scale));
            badge = SKRect.Create(bounds.MidX - (diameter / 2), bounds.MidY - (diameter / 2), diameter, diameter);
            bounds = badge;
        }
        else if (callout.Kind == CalloutKind.Label)
        {
            // A pill of text height plus 16·scale and text width plus 26·scale, capped at 60% of
            // the frame width and centred on A.
            var height = ascent + descent + (16 * (float)scale);
            var width = (float)Math.Min(textWidth + (26 * (float)scale), size.Width * 0.6);
            badge = SKRect.Create(bounds.MidX - (width / 2), bounds.MidY - (height / 2), width, height);
            bounds = badge;
        }
        // The image is padded by the glow on every side so the shadow is not cut. The left and top
        // edges round down and the right and bottom edges round up to whole pixels: a left edge of
        // 10.4 with a glow of 24 becomes −14.
        var canvasRect = SKRect.Inflate(bounds, glow, glow);
        var origin = new SKPoint(MathF.Floor(canvasRect.Left), MathF.Floor(canvasRect.Top));
        var bounded = new SKRect(origin.X, origin.Y, MathF.Ceiling(canvasRect.Right), MathF.Ceiling(canvasRect.Bottom));
        // Rejects images too small to show anything and those of 16384 pixels or more on a side.
        if (bounded.Width <= 2 || bounded.Height <= 2 || bounded.Width >= 16384 || bounded.Height >= 16384)
        {
            return null;
        }
        var color = Sk.Color(callout.Color);
        var tail = Point(callout.A, size);
        var tip = Point(callout.B, size);
        // Arrows of 4 pixels or less are rejected before any drawing.
        if (callout.Kind == CalloutKind.Arrow && Math.Sqrt(((tip.X - tail.X) * (tip.X - tail.X)) + ((tip.Y - tail.Y) * (tip.Y - tail.Y))) <= 4)
        {
            return null;
        }

        var image = Sk.Picture((int)bounded.Width, (int)bounded.Height, canvas =>
        {
            // Translating by the origin lets all drawing use frame coordinates.
            canvas.Translate(-bounded.Left, -bounded.Top);
            using var glowFilter = Sk.DropShadow(0, 1.5f * (float)scale, 3 * (float)scale, 0.35);
            using var glowPaint = new SKPaint { ImageFilter = glowFilter };
            // One shadow layer wraps the whole mark, so overlapping parts cast a single shadow. It
            // is restored before the rim and text, which get none.
            canvas.SaveLayer(glowPaint);
            using var paint = new SKPaint { IsAntialias = true };
            SKPath? badgeShape = null;
            switch (kind)
            {
                case CalloutKind.Rectangle:
                    // Inflating by half the stroke puts the outline outside the marked area. The
                    // corner radius is capped at a third of the shorter side, and a 10%-alpha tint
                    // fills the box under the stroke.
                    var marked = SKRect.Inflate(bounds, line / 2, line / 2);
                    var curve = Math.Min(10 * (float)scale, Math.Min(marked.Width, marked.Height) / 3);
                    paint.Color = color.WithAlpha(Sk.Byte(0.1));
                    canvas.DrawRoundRect(marked, curve, curve, paint);
                    paint.Style = SKPaintStyle.Stroke;
                    paint.StrokeWidth = line;
                    paint.Color = color;
                    canvas.DrawRoundRect(marked, curve, curve, paint);
                    break;
                case CalloutKind.Ellipse:
                    paint.Style = SKPaintStyle.Stroke;
                    paint.StrokeWidth = line;
                    paint.Color = color;
                    // The oval is inflated by twice the stroke so the ring clears what it circles.
                    canvas.DrawOval(SKRect.Inflate(bounds, line * 2, line * 2), paint);
                    break;
                case CalloutKind.Arrow:
                    var angle = Math.Atan2(tip.Y - tail.Y, tip.X - tail.X);
                    var head = 18 * scale;
                    var spread = 0.5340707511102649;
                    // The shaft stops 0.8 of a head length short of the tip, so its round cap
                    // stays hidden under the filled head.
                    var shaft = new SKPoint((float)(tip.X - (Math.Cos(angle) * head * 0.8)), (float)(tip.Y - (Math.Sin(angle) * head * 0.8)));
                    paint.Style = SKPaintStyle.Stroke;
                    paint.StrokeCap = SKStrokeCap.Round;
                    paint.StrokeWidth = line * 1.2f;
                    paint.Color = color;
                    canvas.DrawLine(tail, shaft, paint);
                    using (var wing = new SKPath())
                    {
                        // The head is a triangle from the tip with two wings, each one head length
                        // long, at the shaft angle plus and minus spread.
                        wing.AddPoly([tip, new((float)(tip.X - (Math.Cos(angle - spread) * head)), (float)(tip.Y - (Math.Sin(angle - spread) * head))), new((float)(tip.X - (Math.Cos(angle + spread) * head)), (float)(tip.Y - (Math.Sin(angle + spread) * head)))], close: true);
                        paint.Style = SKPaintStyle.Fill;
                        canvas.DrawPath(wing, paint);
                    }
                    break;
                case CalloutKind.NumberBadge or CalloutKind.Label:
                    badgeShape = new SKPath();
                    if (number)
                    {
                        badgeShape.AddOval(badge, SKPathDirection.Clockwise);
                    }
                    else
                    {
                        // A corner radius of half the height gives the label fully round ends.
                        badgeShape.AddRoundRect(badge, badge.Height / 2, badge.Height / 2, SKPathDirection.Clockwise);
                    }
                    paint.Color = color;
                    canvas.DrawPath(badgeShape, paint);
                    break;
            }
            canvas.Restore();
            if (badgeShape is not null && layout is not null)
            {
                // A lighter rim keeps a badge's fill from melting into a frame it happens to match.
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = 1.5f * (float)scale;
                paint.Color = Sk.Gray(1, 0.9);
                canvas.DrawPath(badgeShape, paint);
                badgeShape.Dispose();
                var words = Contrasting(callout.Color);
                // The text is centred, and its width is capped at the badge width less its padding:
                // 16·scale for a number badge and 26·scale for a label.
                var x = badge.MidX - (Math.Min(textWidth, badge.Width - ((number ? 16 : 26) * (float)scale)) / 2);
                // Centres the glyphs vertically: a midline of 50 with ascent 13 and descent 4
                // gives a baseline of 54.5. The line's own baseline offset from Place is then
                // subtracted.
                var baseline = badge.MidY + ((ascent - descent) / 2);
                layout.Draw(canvas, new SKPoint(x, baseline - layout.Lines[0].Baseline), _ => words);
            }
        });
        // An arrow anchors at its tail and other marks at their centre, the point that Scale keeps
        // fixed.
        var anchor = callout.Kind == CalloutKind.Arrow ? tail : new SKPoint(bounds.MidX, bounds.MidY);
        return new Drawn(image, new SKPoint(bounded.Left, bounded.Top), anchor);
    }

    /// <summary>
    /// <paramref name="factor"/> about <paramref name="anchor"/>. A factor within a thousandth of <c>1</c> is skipped, so a callout at
    /// rest never pays for a transform it does not need.
    /// </summary>
    private static void Scale(SKCanvas canvas, SKPoint anchor, double factor)
    {
        // A factor within a thousandth of 1 returns without changing the canvas.
        if (Math.Abs(factor - 1) <= 0.001)
        {
            return;
        }
        var matrix = Sk.ScaleAround(factor, anchor.X, anchor.Y);
        canvas.Concat(ref matrix);
    }

    /// <summary>
    /// Converts frame fractions to pixels: (0.5, 0.25) on a 1920×1080 frame is (960, 270).
    /// </summary>
    private static SKPoint Point(FocusPoint point, SizeD size) => new((float)(point.X * size.Width), (float)(point.Y * size.Height));

    /// <summary>
    /// Scales each edge of a fractional area by the frame size, in the same way as Point.
    /// </summary>
    private static SKRect Rect(RectD area, SizeD size) => SKRect.Create((float)(area.MinX * size.Width), (float)(area.MinY * size.Height), (float)(area.Width * size.Width), (float)(area.Height * size.Height));
}
