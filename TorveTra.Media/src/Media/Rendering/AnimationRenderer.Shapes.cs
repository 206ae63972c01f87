using TorveTra.Animation;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>The layers that paint shapes of their own rather than the picture: a card's back and a ring.</summary>
internal static partial class AnimationRenderer
{
    /// <summary>A turning card's other side: white, with a hairline just inside its edge.</summary>
    static void Back(SKCanvas canvas, BackLayer b)
    {
        if (b.Opacity <= 0.002 || b.Box.Width <= 0.5 || b.Box.Height <= 0.5) return;
        var box = Rect(b.Box);
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(Sk.Byte(b.Opacity)) };
        canvas.DrawRoundRect(Rounded(box, b.Radius), paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1;
        paint.Color = BackOutline.WithAlpha(Sk.Byte(b.Opacity));
        // Inset by half the line so the hairline stays inside the box.
        canvas.DrawRoundRect(Rounded(SKRect.Inflate(box, -0.5f, -0.5f), b.Radius - 0.5), paint);
    }

    /// <summary>A ring just inside the box: a faint haze spread by the blur, then its core line.</summary>
    static void Ring(SKCanvas canvas, RingLayer r)
    {
        if (r.Opacity <= 0.002 || r.Box.Width <= 0.5) return;
        var box = Rect(r.Box);
        // The core line's outer edge meets the box's edge.
        float radius = MathF.Max(box.Width / 2 - (float)r.Width / 2, 0);
        using (var haze = r.Blur > 0.05 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)r.Blur) : null)
        using (var paint = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)(r.Width + 2 * r.Blur),
            Color = RingColor.WithAlpha(Sk.Byte(0.25 * r.Opacity)), MaskFilter = haze,
        })
            canvas.DrawCircle(box.MidX, box.MidY, radius, paint);
        using (var paint = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)r.Width,
            Color = RingColor.WithAlpha(Sk.Byte(0.85 * r.Opacity)),
        })
            canvas.DrawCircle(box.MidX, box.MidY, radius, paint);
    }
}
