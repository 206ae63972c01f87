using System.Numerics;
using TorveTra.Projects;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>The on-screen artwork for cursor motion data: the recorded system shape when the recording carried one, otherwise the arrow below.</summary>
public sealed class CursorArtwork
{
    /// <summary>Draws the arrow shape at the caller's current transform: a soft shadow, then a white outline and a dark fill. (0, 0) is both its visible tip and the coordinate the
    /// hotspot is measured from.</summary>
    public static void DrawArrow(SKCanvas canvas, double opacity = 1)
    {
        if (opacity <= 0.004)
        {
            return;
        }

        using var arrow = ArrowPath();
        using var faded = opacity < 0.996 ? Sk.Fade(opacity) : null;
        if (faded is not null)
        {
            // The layer bounds cover the arrow's outline from 0,0 to 11.6,18.9 plus its stroke,
            // shadow offset and blur.
            canvas.SaveLayer(new SKRect(-6, -6, 18, 26), faded);
        }

        using (var shadow = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.1f))
        using (var mask = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.6f, StrokeJoin = SKStrokeJoin.Round, Color = Sk.Gray(0, Sk.LinearShade(0.35)), MaskFilter = shadow })
        {
            canvas.Save();
            canvas.Translate(0, 0.8f);
            canvas.DrawPath(arrow, mask);
            canvas.Restore();
        }

        using (var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.6f, StrokeJoin = SKStrokeJoin.Round, Color = SKColors.White })
        using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Sk.Gray(0.04, 1) })
        {
            // The stroke is drawn first and the fill over it, so only the outer half of the white
            // outline stays visible.
            canvas.DrawPath(arrow, stroke);
            canvas.DrawPath(arrow, fill);
        }

        if (faded is not null)
        {
            canvas.Restore();
        }
    }

    /// <summary>One click ripple: a translucent disc with a dark and a light ring, faded as a single group.</summary>
    public static void DrawRipple(SKCanvas canvas, SKPoint center, float radius, double opacity)
    {
        if (opacity <= 0.004 || radius <= 0)
        {
            return;
        }

        var unit = radius / 128f;
        // The rings sit at 118/128 of the radius, so the outer half of the 11-unit dark stroke
        // still fits inside the layer bounds.
        var gap = radius * 118f / 128f;
        using var faded = Sk.Fade(opacity);
        // All three circles are faded in one layer, so where they overlap the fade does not stack.
        canvas.SaveLayer(new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius), faded);
        using var paint = new SKPaint { IsAntialias = true };
        paint.Color = Sk.Gray(1, 0.22);
        canvas.DrawCircle(center, gap, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 11 * unit;
        paint.Color = Sk.Gray(0, 0.25);
        canvas.DrawCircle(center, gap, paint);
        paint.StrokeWidth = 6 * unit;
        paint.Color = Sk.Gray(1, 0.95);
        canvas.DrawCircle(center, gap, paint);
        canvas.Restore();
    }

    public SKImage Image { get; }
    public SKPoint HotSpot { get; }
    public float PixelsPerPoint { get; }

    private CursorArtwork(SKImage image, SKPoint hotSpot, float pixelsPerPoint)
        => (Image, HotSpot, PixelsPerPoint) = (image, hotSpot, pixelsPerPoint);

    /// <summary>The recorded shape when it can be loaded; null falls the replay back to the drawn arrow.</summary>
    public static CursorArtwork? Recorded(CursorShape shape, string folder)
    {
        var path = Path.Combine(folder, shape.File);
        if (shape.Width <= 0 || !File.Exists(path))
        {
            return null;
        }

        try
        {
            var decoded = SKImage.FromEncodedData(path);
            if (decoded is null || decoded.Width <= 0)
            {
                return null;
            }

            // The image is decoded into a raster once here, not again on every frame.
            var raster = decoded.ToRasterImage(true);
            if (!ReferenceEquals(raster, decoded))
            {
                decoded.Dispose();
            }

            // Pixels per point come from the decoded width over the recorded point width. A 64px
            // image for a 32pt shape gives 2, and the hotspot scales by the same factor.
            var ppp = (float)(raster.Width / shape.Width);
            return new CursorArtwork(raster, new SKPoint((float)shape.HotSpotX * ppp, (float)shape.HotSpotY * ppp), ppp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The arrow's outline, tip at the origin.</summary>
    private static readonly SKPoint[] ArrowShape =
    [
        new(0, 0), new(0, 16.2f), new(3.9f, 12.6f),
        new(6.6f, 18.9f), new(9.3f, 17.8f), new(6.6f, 11.6f), new(11.6f, 11.6f),
    ];

    private static SKPath ArrowPath()
    {
        var path = new SKPath();
        path.AddPoly(ArrowShape, close: true);
        return path;
    }
}
