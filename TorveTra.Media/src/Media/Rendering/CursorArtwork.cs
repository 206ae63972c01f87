using TorveTra.Projects;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// Cursor appearance: the recorded photo of the exact cursor that was on
/// screen (colored as it was, hot spot and size from the recorded
/// metadata), or the drawn arrow when a recording has no image for a shape.
public sealed class CursorArtwork
{
    /// The recorded photo (null when unavailable or undecodable: the
    /// caller falls back to the drawn arrow).
    public SKImage? Image { get; }

    /// Top-left hot spot in OUTPUT pixels (scaled from the point metadata).
    public SKPoint HotSpot { get; }

    /// Output pixels per cursor point.
    public float PixelsPerPoint { get; }

    private CursorArtwork(SKImage image, SKPoint hotSpot, float pixelsPerPoint)
    {
        Image = image;
        HotSpot = hotSpot;
        PixelsPerPoint = pixelsPerPoint;
    }

    /// The recorded photo of `shape` inside `folder` (the recording's
    /// cursor folder), or null: no such file, undecodable, or an
    /// unmeasured shape.
    public static CursorArtwork? Recorded(CursorShape shape, string folder)
    {
        string path = Path.Combine(folder, shape.File);
        // Written as a negation so that a NaN width is rejected too.
        if (!(shape.Width > 0) || !File.Exists(path))
        {
            return null;
        }
        try
        {
            // Decoded ONCE into a reusable raster, then BILINEARLY scaled
            // per output size by the callers.
            var encoded = SKImage.FromEncodedData(path);
            if (encoded == null || encoded.Width <= 0)
            {
                return null;
            }
            // The raster copy may be the same instance as the decoded image; the decoded one is
            // disposed only when they differ.
            var image = encoded.ToRasterImage(true);
            if (!object.ReferenceEquals(image, encoded))
            {
                encoded.Dispose();
            }
            // Example: a 64 px image of a 32-point cursor gives 2 px per point, and hot spot (4,
            // 2) becomes (8, 4).
            float scale = (float)(image.Width / shape.Width);
            return new CursorArtwork(
                image, new SKPoint(
                    (float)shape.HotSpotX * scale, (float)shape.HotSpotY * scale),
                scale);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only I/O, access and argument failures mean "no artwork"; any other exception
            // propagates.
            return null;
        }
    }

    /// Arrow geometry in points: tip at (0,0), notch at (6.6,11.6).
    private static readonly SKPoint[] ArrowShape =
    [
        new(0, 0), new(0, 16.2f), new(3.9f, 12.6f), new(6.6f, 18.9f),
        new(9.3f, 17.8f), new(6.6f, 11.6f), new(11.6f, 11.6f),
    ];

    private static SKPath ArrowPath()
    {
        var path = new SKPath();
        path.AddPoly(ArrowShape);
        return path;
    }

    /// The (point) arrow with its slightly lowered drop shadow, a white
    /// halo and a near-black fill.
    public static void DrawArrow(SKCanvas canvas, double opacity = 1)
    {
        // Below this opacity nothing is drawn at all.
        if (opacity <= 0.004)
        {
            return;
        }
        using var path = ArrowPath();
        using var fade = opacity < 0.996 ? Sk.Fade(opacity) : null;
        if (fade != null)
        {
            // A layer so the shadow's blur does not double against itself
            // over the cursor's own pixels (their exact-cover edges).
            canvas.SaveLayer(new SKRect(-6, -6, 18, 26), fade);
        }
        // Paint order matters: shadow, then halo, then fill. The fill covers the halo's inner
        // half, leaving a 1.3-point white rim outside.
        using (var shadow = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.1f))
        using (var drop = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.6f,
            StrokeJoin = SKStrokeJoin.Round,
            Color = Sk.Gray(0, Sk.LinearShade(0.35)), MaskFilter = shadow,
        })
        {
            canvas.Save();
            // The shadow is lowered 0.8 points so it shows mostly under the arrow.
            canvas.Translate(0, 0.8f);
            canvas.DrawPath(path, drop);
            canvas.Restore();
        }
        using (var halo = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.6f,
            StrokeJoin = SKStrokeJoin.Round, Color = SKColors.White,
        })
        {
            canvas.DrawPath(path, halo);
        }
        using (var fill = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Fill, Color = Sk.Gray(0.04, 1),
        })
        {
            canvas.DrawPath(path, fill);
        }
        if (fade != null)
        {
            canvas.Restore();
        }
    }

    /// The (point) click pulse: radius already finalized in output pixels.
    public static void DrawRipple(SKCanvas canvas, SKPoint center, float radius, double opacity)
    {
        if (opacity <= 0.004 || radius <= 0)
        {
            return;
        }
        // 128 design units (one half-size radius): this frame's line
        // widths, in project terms.
        float unit = radius / 128;
        // The circle sits at 118 units, so its outer half-stroke, 5.5 units, ends at 123.5 and
        // stays inside the 128-unit layer. Example: radius 64 gives a 59 px circle and a 5.5 px
        // dark ring.
        float circle = radius * 118f / 128;
        using var opacityLayer = Sk.Fade(opacity);
        canvas.SaveLayer(new SKRect(
            center.X - radius, center.Y - radius, center.X + radius, center.Y + radius), opacityLayer);
        using var paint = new SKPaint { IsAntialias = true };
        // A faint fill, then a dark ring, then a narrower white ring on top. This leaves 2.5 units
        // of dark edge on each side of the white.
        paint.Color = Sk.Gray(1, 0.22);
        canvas.DrawCircle(center, circle, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 11 * unit;
        paint.Color = Sk.Gray(0, 0.25);
        canvas.DrawCircle(center, circle, paint);
        paint.StrokeWidth = 6 * unit;
        paint.Color = Sk.Gray(1, 0.95);
        canvas.DrawCircle(center, circle, paint);
        canvas.Restore();
    }
}
