using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>Draws the framed camera cutout as one unit onto any canvas.</summary>
public static class CameraBubble
{
    /// <param name="target">Explicit frame; defaults to the style's own</param>
    /// <param name="presence">0..1 for the show/hide pop; the bubble then shrinks by up to a quarter and fades</param>
    /// <param name="radius">overrides the style shape when the renderer has already run the shape through the motion's reshaping</param>
    /// <param name="chrome">0..1 strength of the ring and drop shadow</param>
    public static void Draw(SKCanvas canvas, SKImage camera, ProjectStyle style, SizeD size, RectD? target = null, double presence = 1, double? radius = null, double chrome = 1)
    {
        var frame = target ?? CameraBubbleGeometry.Frame(style, size);
        if (presence < 0.999)
        {
            // At presence 0 the scale is 0.75, so a 400-wide frame loses 50 on each side and stays
            // centred.
            var scale = 1 - 0.25 * (1 - presence);
            frame = frame.Inset(frame.Width * (1 - scale) / 2, frame.Height * (1 - scale) / 2);
        }
        // This check runs after the pop shrink, so a frame that shrinks to one pixel or less draws
        // nothing.
        if (camera.Width <= 0 || camera.Height <= 0 || frame.Width <= 1)
        {
            return;
        }

        // Aspect-fill crop so the bubble never stretches the camera picture.
        var aspect = frame.Width / frame.Height;
        double cropX = 0, cropY = 0, cropW = camera.Width, cropH = camera.Height;
        // A camera wider than the frame keeps its full height and crops equal strips left and
        // right. Otherwise it keeps its full width and crops top and bottom.
        if (camera.Width / (double)camera.Height > aspect)
        {
            // Example: a 1920x1080 camera in a square frame takes a 1080-wide source starting at x
            // 420.
            cropW = camera.Height * aspect;
            cropX = (camera.Width - cropW) / 2;
        }
        else
        {
            cropH = camera.Width / aspect;
            cropY = (camera.Height - cropH) / 2;
        }

        var shape = CameraBubbleGeometry.Radius(style.CameraShape, frame.Height);
        // The corner never exceeds half the short side, so a round shape turns into a circle or a
        // pill.
        var corner = (float)Math.Min(radius ?? shape, Math.Min(frame.Width, frame.Height) / 2);
        var ring = (float)(Math.Max(2, Math.Min(frame.Height, frame.Width) * 0.012) * chrome);
        var bounds = Sk.Rect(frame);
        // Fading the whole group in one layer keeps the ring, the shadow and the picture from
        // showing through one another.
        using var popPaint = presence < 0.999 ? Sk.Fade(Math.Max(presence, 0)) : null;
        if (popPaint is not null)
        {
            // The layer is inflated by the frame's full size so the blurred shadow is not clipped
            // at the frame edge.
            canvas.SaveLayer(SKRect.Inflate(bounds, bounds.Width, bounds.Height), popPaint);
        }

        if (chrome > 0.01)
        {
            var ringBox = SKRect.Inflate(bounds, ring, ring);
            FrameRenderer.Shadow(canvas, ringBox, corner + ring, 0.55 * chrome, Math.Min(frame.Height, frame.Width) * 0.09, 0.12);
            using var ringPaint = new SKPaint { IsAntialias = true, Color = Sk.Gray(1, 0.9 * chrome) };
            canvas.DrawRoundRect(ringBox, corner + ring, corner + ring, ringPaint);
        }

        // The ring is drawn before the clip and unclipped, so it shows as the border around the
        // picture.
        canvas.Save();
        canvas.ClipRoundRect(new SKRoundRect(bounds, corner, corner), antialias: true);
        var source = SKRect.Create((float)cropX, (float)cropY, (float)cropW, (float)cropH);
        if (style.CameraMirror)
        {
            var flip = SKMatrix.CreateScale(-1, 1, bounds.MidX, bounds.MidY);
            canvas.Concat(in flip);
        }

        // The source rectangle is in full-size camera pixels. Dividing by shrink maps it onto the
        // reduced image.
        var drawn = Sk.Reduced(camera, frame.Width / cropW, out var shrink);
        canvas.DrawImage(drawn,
            SKRect.Create(source.Left / (float)shrink, source.Top / (float)shrink, source.Width / (float)shrink, source.Height / (float)shrink),
            bounds, Sk.Linear);
        // Only a reduced copy is disposed here. The caller's camera image is left to the caller.
        if (!ReferenceEquals(drawn, camera))
        {
            drawn.Dispose();
        }

        canvas.Restore();
        if (popPaint is not null)
        {
            canvas.Restore();
        }
    }
}
