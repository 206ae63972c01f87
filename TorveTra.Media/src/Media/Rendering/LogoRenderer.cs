using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>Places and draws the project's logo over a frame.</summary>
public static class LogoRenderer
{
    /// <summary>Where the logo's box falls: height its Size fraction of the frame's short side, width what its aspect keeps, inset 4% of that side.</summary>
    public static RectD Place(ProjectLogo logo, double width, double height, SizeD size)
    {
        var shortSide = Math.Min(size.Width, size.Height);
        // Size is clamped to 3%-30% of the short side. Example: 0.1 on 1080p gives a 108px logo
        // height.
        var logoHeight = Math.Clamp(logo.Size, 0.03, 0.3) * shortSide;
        // The aspect ratio is kept. Max guards against a zero-height image.
        var logoWidth = width * logoHeight / Math.Max(height, 1);
        var inset = shortSide * 0.04;
        double left;
        switch (logo.Horizontal)
        {
            case TextHorizontal.Leading: left = inset; break;
            case TextHorizontal.Center: left = (size.Width - logoWidth) / 2; break;
            // Right and any other horizontal value anchor to the right edge.
            default: left = size.Width - inset - logoWidth; break;
        }

        double top;
        switch (logo.Vertical)
        {
            case TextVertical.Top: top = inset; break;
            case TextVertical.Center: top = (size.Height - logoHeight) / 2; break;
            // Bottom and any other vertical value anchor to the bottom edge.
            default: top = size.Height - inset - logoHeight; break;
        }

        return new RectD(left, top, logoWidth, logoHeight);
    }

    public static void Draw(SKCanvas canvas, ProjectLogo logo, SKImage image, SizeD size, double opacity = 1)
    {
        var alpha = logo.Opacity * opacity;
        if (alpha <= 0.004 || image.Height <= 0)
        {
            return;
        }

        var box = Place(logo, image.Width, image.Height, size);
        using var paint = Sk.Fade(alpha);
        // The sampling is chosen from the downscale factor, from the box height over the image
        // height.
        canvas.DrawImage(image, Sk.Rect(box), Sk.Sampling(box.Height / image.Height), paint);
    }
}
