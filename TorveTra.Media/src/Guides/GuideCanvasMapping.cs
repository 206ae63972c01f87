/*
 * Converts between a guide's normalized coordinates, where 0 to 1 spans the whole image, and
 * points on an interactive canvas. The constructor fits the visible part of the image, padded,
 * into the canvas size and centres it. ImageFrame then places the whole image relative to that
 * frame, and the conversion members scale fractions of it.
 */
using TorveTra.Model;

namespace TorveTra.Guides;

/// <summary>Maps between a guide's normalized coordinates and the interactive canvas frame.</summary>
public readonly record struct GuideCanvasMapping
{
    public SizeD PixelSize { get; }
    public GuideRect Visible { get; }
    public RectD Frame { get; }
    public double Scale { get; }

    /// <summary>
    /// With 1000×500 pixels, the whole image visible, a 540×340 canvas and padding 20: available is
    /// 500×300, Scale is min(0.5, 0.6) = 0.5, and Frame is (20, 45, 500, 250).
    /// </summary>
    public GuideCanvasMapping(SizeD pixelSize, GuideRect visible, SizeD size, double padding = 20)
    {
        PixelSize = pixelSize;
        Visible = visible;
        // The floor of 1 on each side keeps an empty visible area from causing a division by zero.
        var source = new SizeD(Math.Max(visible.Width * pixelSize.Width, 1), Math.Max(visible.Height * pixelSize.Height, 1));
        var available = new SizeD(Math.Max(size.Width - padding * 2, 1), Math.Max(size.Height - padding * 2, 1));
        Scale = Math.Min(available.Width / source.Width, available.Height / source.Height);
        var canvas = new SizeD(source.Width * Scale, source.Height * Scale);
        Frame = new((size.Width - canvas.Width) / 2, (size.Height - canvas.Height) / 2,
            canvas.Width, canvas.Height);
    }

    /// <summary>
    /// The whole image at Scale, shifted left and up by the visible origin, so that the visible
    /// part lands exactly on Frame; parts of the image outside Visible fall outside Frame.
    /// </summary>
    public RectD ImageFrame => new(Frame.MinX - Visible.X * PixelSize.Width * Scale,
        Frame.MinY - Visible.Y * PixelSize.Height * Scale, PixelSize.Width * Scale,
        PixelSize.Height * Scale);

    public PointD Point(GuidePoint point) => new(ImageFrame.MinX + point.X * ImageFrame.Width,
        ImageFrame.MinY + point.Y * ImageFrame.Height);
    public RectD Rect(GuideRect rect) => new(ImageFrame.MinX + rect.X * ImageFrame.Width,
        ImageFrame.MinY + rect.Y * ImageFrame.Height,
        rect.Width * ImageFrame.Width, rect.Height * ImageFrame.Height);
    /// <summary>
    /// This is the inverse of Point; the floor of 1 avoids division by zero for a degenerate frame,
    /// and the results are not clamped, so points off the image give values outside 0 to 1.
    /// </summary>
    public GuidePoint GuidePoint(PointD location) => new(
        (location.X - ImageFrame.MinX) / Math.Max(ImageFrame.Width, 1),
        (location.Y - ImageFrame.MinY) / Math.Max(ImageFrame.Height, 1));

    /// <summary>Unit length at this mapping's scale.</summary>
    public double Unit => GuideRenderer.Unit(PixelSize) * Scale;
}
