/*
 * Produces finished step pictures: annotations are painted onto a full-size copy of the source,
 * the result is cut to the step's crop, then it is scaled down to optional size limits. Draw
 * paints every annotation in a fixed layer order, with redactions first and arrows last. Unit
 * derives stroke and corner sizes from the image size, so marks look alike at any resolution.
 * Thumbnail only computes the limits and passes them to Render.
 */
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Guides;

/// <summary>Draws tutorial annotations and final crops.</summary>
public static class GuideRenderer
{
    /// <summary>
    /// The returned bitmap belongs to the caller, while the intermediate bitmaps are disposed here.
    /// The scale starts at 1, so the output is only ever shrunk.
    /// </summary>
    public static SKBitmap Render(GuideStep step, SKBitmap image, Rgba accent,
        int? maximumWidth = null, int? maximumHeight = null)
    {
        var pixelSize = new SizeD(image.Width, image.Height);
        using var marked = GuidePictures.NewBitmap(image.Width, image.Height);
        using (var canvas = new SKCanvas(marked))
        {
            // Src blending copies the source pixels, alpha included, instead of compositing them
            // over the cleared canvas.
            canvas.Clear(SKColors.Transparent);
            using var copy = new SKPaint { BlendMode = SKBlendMode.Src };
            canvas.DrawBitmap(image, 0, 0, copy);
            Draw(step.Annotations, canvas, pixelSize, accent);
        }
        var rect = (step.Crop ?? GuideRect.Whole).PixelRect(pixelSize);
        // A crop smaller than one pixel falls back to the full image instead of producing an empty
        // bitmap.
        if (rect.Width < 1 || rect.Height < 1) rect = new RectD(0, 0, pixelSize.Width, pixelSize.Height);
        // The casts truncate, so a crop from 10.7 to 20.3 becomes left 10, width 9.
        int left = (int)rect.X, top = (int)rect.Y, width = (int)rect.Width, height = (int)rect.Height;
        using var cropped = GuidePictures.NewBitmap(width, height);
        using (var canvas = new SKCanvas(cropped))
        {
            canvas.Clear(SKColors.Transparent);
            using var copy = new SKPaint { BlendMode = SKBlendMode.Src };
            // Drawing at the negative crop origin puts the crop's top-left corner at (0,0) of the
            // smaller bitmap.
            canvas.DrawBitmap(marked, -left, -top, copy);
        }
        double scale = 1;
        if (maximumWidth is { } maxWidth) scale = Math.Min(scale, maxWidth / (double)width);
        if (maximumHeight is { } maxHeight) scale = Math.Min(scale, maxHeight / (double)height);
        int outputWidth = Math.Max(1, (int)Math.Round(width * scale));
        int outputHeight = Math.Max(1, (int)Math.Round(height * scale));
        var output = GuidePictures.NewBitmap(outputWidth, outputHeight);
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            using var cropImage = SKImage.FromBitmap(cropped);
            using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
            canvas.DrawImage(cropImage, new SKRect(0, 0, outputWidth, outputHeight),
                GuidePictures.Sampling, paint);
        }
        return output;
    }

    public static SKBitmap Thumbnail(GuideStep step, SKBitmap image, Rgba accent, int maximumSide)
    {
        var rect = (step.Crop ?? GuideRect.Whole).PixelRect(new SizeD(image.Width, image.Height));
        double longest = Math.Max(Math.Max(rect.Width, rect.Height), 1);
        // For an 800×400 crop and maximumSide 200, scale is 0.25 and Render receives limits of
        // 200×100; crops already within maximumSide keep scale 1.
        double scale = Math.Min(1, maximumSide / longest);
        return Render(step, image, accent,
            (int)Math.Ceiling(rect.Width * scale), (int)Math.Ceiling(rect.Height * scale));
    }

    public static readonly Rgba RedactionColor = new(0.11, 0.11, 0.12, 1);
    public static readonly Rgba Outline = new(1, 1, 1, 0.9);

    /// <summary>
    /// The unit is one four-hundredth of the shorter side, and never below 2; for 1920×1080 it is
    /// 2.7.
    /// </summary>
    public static double Unit(SizeD size) => Math.Max(2, Math.Min(size.Width, size.Height) / 400);

    public static void Draw(IEnumerable<GuideAnnotation> annotations, SKCanvas canvas,
        SizeD size, Rgba accent)
    {
        // The annotations are materialized once because they are filtered four times below.
        var values = annotations.ToList();
        double unit = Unit(size);
        // Redactions are drawn first, unantialiased, with Src blending, and snapped to whole
        // pixels. Each covered pixel is therefore fully replaced by the opaque color, with no
        // partly blended edge.
        using (var paint = new SKPaint { IsAntialias = false, BlendMode = SKBlendMode.Src,
            Color = Color(RedactionColor), Style = SKPaintStyle.Fill })
            foreach (var a in values.Where(a => a.Kind == AnnotationKind.Redaction))
            {
                var pixels = PixelRect(a.Rect, size).Integral();
                canvas.DrawRect(new SKRect((float)pixels.MinX, (float)pixels.MinY,
                    (float)pixels.MaxX, (float)pixels.MaxY), paint);
            }
        foreach (var a in values.Where(a => a.Kind == AnnotationKind.Highlight))
        {
            var rect = Rect(PixelRect(a.Rect, size));
            using var path = new SKPath();
            // The corner radius grows with the unit, so for unit 2 it is 5 pixels.
            path.AddRoundRect(rect, (float)(unit * 2.5), (float)(unit * 2.5));
            Mark(canvas, path, accent.WithAlpha(0.08), unit * 1.5, accent, unit);
        }
        foreach (var a in values.Where(a => a.Kind == AnnotationKind.Click))
        {
            using var path = new SKPath();
            path.AddOval(Rect(PixelRect(a.Rect, size)));
            Mark(canvas, path, accent.WithAlpha(0.25), unit * 1.3, accent, unit);
        }
        foreach (var a in values.Where(a => a.Kind == AnnotationKind.Arrow))
            if (Arrow(Point(a.Start, size), Point(a.End, size), unit, 16) is { } arrow)
                DrawArrow(canvas, arrow, accent);
    }

    /// <summary>
    /// The three layers give each mark a white halo: a translucent fill, then a white stroke wider
    /// by 1.2 units, then the accent stroke on top. This leaves 0.6 units of white on each side.
    /// </summary>
    static void Mark(SKCanvas canvas, SKPath path, Rgba fillColor, double width,
        Rgba accent, double unit)
    {
        using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
            Color = Color(fillColor) }) canvas.DrawPath(path, fill);
        using (var outline = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Round, StrokeWidth = (float)(width + unit * 1.2),
            Color = Color(Outline) }) canvas.DrawPath(path, outline);
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Round, StrokeWidth = (float)width, Color = Color(accent) };
        canvas.DrawPath(path, stroke);
    }

    public readonly record struct ArrowShape(PointD Start, PointD Base, PointD Tip,
        PointD Left, PointD Right, double ShaftWidth, double OutlineWidth);

    public static ArrowShape? Arrow(PointD start, PointD end, double unit,
        double minimumHead)
    {
        double length = start.DistanceTo(end);
        if (length <= 1) return null;
        // The head is at least the larger of 7 units and minimumHead, but never more than 60% of
        // the length. With unit 2 and minimumHead 16, a 100-pixel arrow gets a 16-pixel head,
        // while a 20-pixel arrow gets a 12-pixel head.
        double head = Math.Min(Math.Max(unit * 7, minimumHead), length * 0.6);
        double width = head * 0.9;
        double ux = (end.X - start.X) / length, uy = (end.Y - start.Y) / length;
        // The shaft stops 85% of the head length back from the tip, inside the head, so its round
        // cap is hidden under the head fill rather than poking past the tip.
        var baseA = new PointD(end.X - ux * head * 0.85, end.Y - uy * head * 0.85);
        var baseB = new PointD(end.X - ux * head, end.Y - uy * head);
        // (-uy, ux) is the unit direction turned a quarter turn, so the wings sit half the head
        // width either side of the point one head length back from the tip.
        var wing1 = new PointD(baseB.X - uy * width / 2, baseB.Y + ux * width / 2);
        var wing2 = new PointD(baseB.X + uy * width / 2, baseB.Y - ux * width / 2);
        return new ArrowShape(start, baseA, end, wing1, wing2, unit * 1.8, unit * 1.6);
    }

    static void DrawArrow(SKCanvas canvas, ArrowShape a, Rgba accent)
    {
        using var head = new SKPath();
        head.MoveTo(P(a.Tip)); head.LineTo(P(a.Left)); head.LineTo(P(a.Right)); head.Close();
        using var shaft = new SKPath(); shaft.MoveTo(P(a.Start)); shaft.LineTo(P(a.Base));
        using var outline = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = (float)(a.ShaftWidth + a.OutlineWidth), Color = Color(Outline) };
        // The white outline is laid under both the shaft and the head before any accent color, so
        // the accent parts are never covered by another part's outline.
        canvas.DrawPath(shaft, outline); outline.StrokeWidth = (float)a.OutlineWidth;
        canvas.DrawPath(head, outline);
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = (float)a.ShaftWidth, Color = Color(accent) };
        canvas.DrawPath(shaft, stroke);
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
            Color = Color(accent) }; canvas.DrawPath(head, fill);
    }

    public static RectD PixelRect(this GuideRect rect, SizeD size) =>
        new(rect.X * size.Width, rect.Y * size.Height, rect.Width * size.Width,
            rect.Height * size.Height);
    public static PointD Point(GuidePoint point, SizeD size) =>
        new(point.X * size.Width, point.Y * size.Height);
    public static SKColor Color(Rgba color) => new(Byte(color.Red), Byte(color.Green),
        Byte(color.Blue), Byte(color.Alpha));
    /// <summary>
    /// Values are clamped to 0–1 and rounded; for example, 0.11 × 255 = 28.05 becomes 28.
    /// </summary>
    static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
    static SKRect Rect(RectD rect) => new((float)rect.MinX, (float)rect.MinY,
        (float)rect.MaxX, (float)rect.MaxY);
    static SKPoint P(PointD point) => new((float)point.X, (float)point.Y);
}
