using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>Small conversions between the model's terms and SkiaSharp's.</summary>
internal static class Sk
{
    /// <summary>
    /// The lightest resampling that does not descend a mip chain: bilinear. The
    /// scales composited here decline in small factors and the picture sits still,
    /// so a mipmapped filter only adds a pyramid rebuild to every fresh recording —
    /// which a held transition built once and an edit built again both pay for.
    /// </summary>
    public static readonly SKSamplingOptions Linear =
        new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

    /// <summary>
    /// An eight-bit transfer table that encodes linear light, so one alpha pass
    /// and every alpha-shaped color filter can degrade toward brightness rather
    /// than toward zero light.
    /// </summary>
    private static readonly byte[] ShadeTable = Enumerable.Range(0, 256)
        .Select(i => Byte(LinearShade(i / 255.0))).ToArray();

    /// <summary>
    /// The identity table leaves the colour channels untouched while only alpha is reshaped.
    /// </summary>
    private static readonly byte[] Same = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

    public static SKRect Rect(RectD rect) =>
        new SKRect((float)rect.MinX, (float)rect.MinY, (float)rect.MaxX, (float)rect.MaxY);

    public static RectD Rect(SKRect rect) =>
        new RectD(rect.Left, rect.Top, rect.Width, rect.Height);

    public static SKPoint Point(PointD point) => new SKPoint((float)point.X, (float)point.Y);

    public static SKColor Color(Rgba color, double alpha = 1.0) =>
        new SKColor(Byte(color.Red), Byte(color.Green), Byte(color.Blue), Byte(color.Alpha * alpha));

    public static SKColor Gray(double white, double alpha = 1.0) =>
        new SKColor(Byte(white), Byte(white), Byte(white), Byte(alpha));

    /// <summary>
    /// Values are clamped to 0..1 first, so out-of-range input saturates instead of wrapping; 0.5
    /// becomes 128.
    /// </summary>
    public static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);

    /// <summary>
    /// Zero or negative sizes are raised to one pixel so surface creation always gets a valid size.
    /// </summary>
    public static SKImageInfo Info(int width, int height) =>
        new SKImageInfo(Math.Max(width, 1), Math.Max(height, 1), SKColorType.Bgra8888, SKAlphaType.Premul);

    /// <summary>
    /// A recording surface. Surface.Create returns null when the size cannot be
    /// allocated, and that null must not travel into SkiaSharp's own canvas
    /// finalizer, where it crashed the process instead of being reported.
    /// </summary>
    public static SKSurface Surface(int width, int height)
    {
        SKSurface surface = SKSurface.Create(Info(width, height));
        if (surface is null)
        {
            throw new InvalidOperationException(
                $"Out of memory for a picture of {width} x {height}");
        }

        return surface;
    }

    /// <summary>Renders one picture to an image, then releases the surface that drew it.</summary>
    public static SKImage Picture(int width, int height, Action<SKCanvas> draw)
    {
        using SKSurface surface = Surface(width, height);
        draw(surface.Canvas);
        // The flush is needed before the snapshot so that all pending drawing is in the image.
        surface.Canvas.Flush();
        return surface.Snapshot();
    }

    /// <summary>
    /// Works one large picture in horizontal bands. Each band records
    /// the picture under a translation onto its own surface; the bands then run in
    /// parallel and meet at the rows between them. The serial record is a few
    /// milliseconds while the work it creates spreads over every core.
    /// </summary>
    public static SKImage Banded(int width, int height, int threads, Action<SKCanvas> draw)
    {
        // Under 96 rows there are fewer than two 48-row bands, so banding would only add the
        // recording cost.
        if (threads <= 1 || height < 96)
        {
            return Picture(width, height, draw);
        }

        using SKPictureRecorder recorder = new SKPictureRecorder();
        // The recording is made once on this thread; each band then replays it, so draw runs only
        // once.
        draw(recorder.BeginRecording(new SKRect(0, 0, width, height), true));
        using SKPicture picture = recorder.EndRecording();
        using SKSurface target = Surface(width, height);
        using SKPixmap pixels = target.PeekPixels();
        Play(picture, pixels, threads);
        return target.Snapshot();
    }

    /// <summary>Plays a picture into horizontal bands of one pixmap, in parallel.</summary>
    public static void Play(SKPicture picture, SKPixmap target, int bands)
    {
        int width = target.Width;
        int height = target.Height;
        // Each band gets at least 48 rows, and there are at most 64 bands; 1080 rows with 32
        // threads gives 22 bands.
        bands = Math.Clamp(Math.Min(bands, height / 48), 1, 64);
        IntPtr pixels = target.GetPixels();
        int rowBytes = target.RowBytes;
        SKImageInfo info = target.Info;

        Parallel.For(0, bands, new ParallelOptions { MaxDegreeOfParallelism = bands }, band =>
        {
            // Integer division makes the bands tile the rows exactly with no gaps or overlap; 1080
            // rows in 7 bands start at 0, 154, 308 and so on.
            int start = height * band / bands;
            int end = height * (band + 1) / bands;
            // Each band's surface aliases its own rows of the shared pixels, so bands never write
            // the same memory.
            IntPtr offset = pixels + (start * rowBytes);
            using SKSurface overlay = SKSurface.Create(
                info.WithSize(width, end - start), offset, rowBytes)
                ?? throw new ArgumentException("Unsupported pixel format", nameof(target));
            SKCanvas canvas = overlay.Canvas;
            // Transparent is cleared per band because the wrapped memory may still hold an earlier
            // frame.
            canvas.Clear(SKColors.Transparent);
            // Shifting up by the band's first row makes the replayed picture land in full-frame
            // coordinates.
            canvas.Translate(0, -start);
            canvas.DrawPicture(picture);
            canvas.Flush();
        });
    }

    /// <summary>
    /// How to sample when a source is scaled on screen. Far below 1:1 the
    /// image's mip chain is used, so what lands in the composite is
    /// prefiltered at the scale it is drawn at — averaged over the whole texel
    /// rather than tapping four samples inside the footprint, which aliased and
    /// made a zoomed-out preview shimmer. From 0.8 up plain bilinear sampling
    /// is used.
    /// </summary>
    public static SKSamplingOptions Sampling(double scale)
    {
        return scale < 0.8
            ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
            : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
    }

    /// <summary>
    /// Halves an image until another halving would still leave it larger than half
    /// of <paramref name="scale"/>. A gentler downscale averages only four source
    /// pixels per tap, which is not enough once a picture is a tenth of its size.
    /// </summary>
    public static SKImage Reduced(SKImage image, double scale, out double factor)
    {
        factor = 1.0;
        SKImage reduced = image;
        // With a scale of 0.1, halving runs while 0.1 × factor < 0.5: factors 2 and 4 halve, so
        // the image stops at an eighth.
        while (scale * factor < 0.5 && reduced.Width >= 4 && reduced.Height >= 4)
        {
            int width = reduced.Width / 2;
            int height = reduced.Height / 2;
            SKImage from = reduced;
            reduced = Picture(width, height, c =>
                c.DrawImage(from, new SKRect(0, 0, from.Width, from.Height),
                    new SKRect(0, 0, width, height), Linear));
            // The caller's image is never disposed; only intermediates made inside the loop are.
            if (!ReferenceEquals(from, image))
            {
                from.Dispose();
            }

            // The factor is measured from real widths, so odd sizes rounding down are accounted
            // for.
            factor = (double)image.Width / reduced.Width;
        }

        return reduced;
    }

    /// <summary>
    /// Copies a region out of an image into a new picture of
    /// (<paramref name="width"/>, <paramref name="height"/>). The cropped region
    /// is first halved down toward that size, since a source several times larger
    /// than its target aliases when scaled down in one step.
    /// </summary>
    public static SKImage Region(SKImage image, SKRect from, int width, int height)
    {
        // Fractional crop sizes are rounded up and kept at least one pixel.
        int cropWidth = Math.Max((int)Math.Ceiling(from.Width), 1);
        int cropHeight = Math.Max((int)Math.Ceiling(from.Height), 1);
        using SKImage cropped = Picture(cropWidth, cropHeight, c =>
            c.DrawImage(image, from, new SKRect(0, 0, cropWidth, cropHeight), Linear));
        SKImage reduced = Reduced(cropped,
            Math.Min((double)width / cropWidth, (double)height / cropHeight), out _);
        try
        {
            return Picture(width, height, c =>
                c.DrawImage(reduced, new SKRect(0, 0, reduced.Width, reduced.Height),
                    new SKRect(0, 0, width, height), Linear));
        }
        finally
        {
            // Reduced returns the cropped image itself when no halving happened; it is disposed by
            // its own using and must not be disposed twice.
            if (!ReferenceEquals(reduced, cropped))
            {
                reduced.Dispose();
            }
        }
    }

    /// <summary>White at a pipeline opacity, for the fades that brighten a frame.</summary>
    public static SKPaint Fade(double opacity) => new SKPaint
    {
        Color = SKColors.White.WithAlpha(Byte(opacity)),
        IsAntialias = true
    };

    /// <summary>
    /// A matrix taking the rectangle's own space onto a quadrilateral in screen
    /// space: draw a source rectangle under the result and it covers the
    /// quadrilateral with that source's pixel grid.
    /// </summary>
    public static SKMatrix Quad(RectD rect, PointD topLeft, PointD topRight,
        PointD bottomRight, PointD bottomLeft)
    {
        double x0 = topLeft.X, y0 = topLeft.Y;
        double x1 = topRight.X, y1 = topRight.Y;
        double x2 = bottomRight.X, y2 = bottomRight.Y;
        double x3 = bottomLeft.X, y3 = bottomLeft.Y;
        double dx1 = x1 - x2;
        double dx2 = x3 - x2;
        double sx = x0 - x1 + x2 - x3;
        double dy1 = y1 - y2;
        double dy2 = y3 - y2;
        double sy = y0 - y1 + y2 - y3;

        double a, b, c, d, e, f, g, h;
        // A zero denominator means a degenerate quadrilateral; the code falls back to the affine
        // case.
        double denominator = dx1 * dy2 - dx2 * dy1;
        // When the sides are parallel (sx and sy near zero) the quad is a parallelogram and no
        // perspective terms are needed.
        if (Math.Abs(sx) < 1e-9 && Math.Abs(sy) < 1e-9 || Math.Abs(denominator) < 1e-12)
        {
            a = x1 - x0; b = x3 - x0; c = x0;
            d = y1 - y0; e = y3 - y0; f = y0;
            g = 0; h = 0;
        }
        else
        {
            g = (sx * dy2 - dx2 * sy) / denominator;
            h = (dx1 * sy - sx * dy1) / denominator;
            a = x1 - x0 + g * x1;
            b = x3 - x0 + h * x3;
            c = x0;
            d = y1 - y0 + g * y1;
            e = y3 - y0 + h * y3;
            f = y0;
        }

        // Map the source rectangle's own coordinates to unit space, then unit
        // space through the quadrilateral: one precomposed 3x3.
        double sourceScaleX = 1.0 / Math.Max(rect.Width, 1e-9);
        double sourceScaleY = 1.0 / Math.Max(rect.Height, 1e-9);
        double a3 = -rect.MinX * sourceScaleX;
        double e3 = -rect.MinY * sourceScaleY;
        // The unit-square mapping is composed with the source normalisation here, so one matrix
        // takes source pixels to the quad.
        return new SKMatrix(
            (float)(a * sourceScaleX), (float)(b * sourceScaleY), (float)(a * a3 + b * e3 + c),
            (float)(d * sourceScaleX), (float)(e * sourceScaleY), (float)(d * a3 + e * e3 + f),
            (float)(g * sourceScaleX), (float)(h * sourceScaleY), (float)(g * a3 + h * e3 + 1.0));
    }

    /// <summary>A scale anchored at a point rather than the origin.</summary>
    public static SKMatrix ScaleAround(double factor, double anchorX, double anchorY)
    {
        return SKMatrix.CreateScale((float)factor, (float)factor,
            (float)anchorX, (float)anchorY);
    }

    /// <summary>One Gaussian glow around a rounded rectangle.</summary>
    public static void BlurredRoundRect(SKCanvas canvas, SKRect rect, float radius, SKColor color, float sigma)
    {
        using SKMaskFilter? mask = sigma > 0.05f
            ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma)
            : null;
        using SKPaint paint = new SKPaint { Color = color, IsAntialias = true, MaskFilter = mask };
        canvas.DrawRoundRect(rect, radius, radius, paint);
    }

    /// <summary>How much an alpha shape may cover once brightness is encoded.</summary>
    public static double LinearShade(double alpha) =>
        1.0 - Encode(1.0 - Math.Clamp(alpha, 0.0, 1.0));

    /// <summary>
    /// This is the sRGB transfer curve; Decode is its inverse.
    /// </summary>
    public static double Encode(double linear) =>
        linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;

    public static double Decode(double encoded) =>
        encoded <= 0.04045 ? encoded / 12.92 : Math.Pow((encoded + 0.055) / 1.055, 2.4);

    /// <summary>Gathers a filtered layer and runs the table over it.</summary>
    public static SKColorFilter ShadeFilter() =>
        SKColorFilter.CreateTable(ShadeTable, Same, Same, Same);

    /// <summary>
    /// The card's shadow: one glow behind, wide where the gamma runs steep, dense
    /// only where it is already dense. The layer is gathered first and
    /// the table runs over what it gathered; merging back precomposes the table
    /// into the composite and loses the very layering the lift depends on.
    /// </summary>
    public static void Shadow(SKCanvas canvas, SKRect rect, float radius, double alpha, float sigma)
    {
        using SKColorFilter gamma = ShadeFilter();
        using SKPaint halo = new SKPaint { ColorFilter = gamma };
        // The layer is inflated by three sigmas plus two pixels so the blur's tails are not
        // clipped before the table runs over them.
        canvas.SaveLayer(SKRect.Inflate(rect, sigma * 3 + 2, sigma * 3 + 2), halo);
        BlurredRoundRect(canvas, rect, radius, Gray(0.0, alpha), sigma);
        canvas.Restore();
    }

    /// <summary>A drop shadow whose alpha passes through the gamma table.</summary>
    public static SKImageFilter DropShadow(float dx, float dy, float sigma, double alpha)
    {
        using SKImageFilter shadow = SKImageFilter.CreateDropShadowOnly(
            dx, dy, sigma, sigma, Gray(0.0, alpha));
        using SKColorFilter gamma = ShadeFilter();
        using SKImageFilter encoded = SKImageFilter.CreateColorFilter(gamma, shadow);
        // Wrapping the filter in a merge with a null second input returns it as a new filter, so
        // the disposed locals are not what the caller keeps.
        return SKImageFilter.CreateMerge(encoded, null)!;
    }
}
