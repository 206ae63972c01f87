using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// The bubble's picture-in-picture preview — the OUTPUT's own picture,
/// inset. Mirroring is the bubble's (like the recorded camera video, it
/// mirrors the recorded video too).
public static class CameraBubble
{
    /// <summary>
    /// Draws nothing when the camera image has no pixels or the frame is one pixel wide or less. A
    /// presence below 0.999 counts as still appearing: the frame shrinks and the bubble fades.
    /// </summary>
    public static void Draw(SKCanvas canvas, SKImage camera,
        ProjectStyle style, SizeD size, RectD? target = null,
        double presence = 1, double? radius = null, double chrome = 1)
    {
        RectD frame = target ?? CameraBubbleGeometry.Frame(style, size);
        if (presence < 0.999)
        {
            // The bubble's close-up is a small zoom itself (its metrics),
            // with the image inside still filling its (now smaller) frame.
            double zoom = 1 - (1 - presence) * 0.25;
            // Example: presence 0.6 gives zoom 0.9, so the frame loses 5% of its width and height
            // on each side.
            frame = frame.Inset(
                frame.Width * (1 - zoom) / 2, frame.Height * (1 - zoom) / 2);
        }
        if (camera.Width <= 0 || camera.Height <= 0 || frame.Width <= 1)
        {
            return;
        }

        // Aspect-fill the frame (like the picture itself), center-cropped.
        double frameAspect = frame.Width / frame.Height;
        double sourceX = 0;
        double sourceY = 0;
        double sourceWidth = camera.Width;
        double sourceHeight = camera.Height;
        // Crops the wider side only. Example: a 1920×1080 camera in a square frame keeps a
        // 1080-wide strip starting at x = 420.
        if ((double)camera.Width / camera.Height > frameAspect)
        {
            sourceWidth = camera.Height * frameAspect;
            sourceX = (camera.Width - sourceWidth) / 2;
        }
        else
        {
            sourceHeight = camera.Width / frameAspect;
            sourceY = (camera.Height - sourceHeight) / 2;
        }

        // Capped at half the shorter side, so the largest radius gives a pill or a circle, never
        // overlapping corners.
        float cornerRadius = (float)Math.Min(
            radius ?? CameraBubbleGeometry.Radius(style.CameraShape, frame.Height),
            Math.Min(frame.Width, frame.Height) / 2);
        // At least 2 px before chrome scales it. Example: a 300 px frame gives 3.6 px.
        float borderWidth = (float)(Math.Max(2, Math.Min(frame.Height, frame.Width) * 0.012) * chrome);
        var rect = Sk.Rect(frame);

        // It appears by FADING (like everything else dressing the screen),
        // not by scaling: a scale layers overshoot-and-settle onto it and
        // leaks past the bounds, and the full-size picture inside a
        // shrinking frame zooms, not shrinks. A group-alpha layer covering
        // the bubble reads as a uniform fade. Skipped when still: a
        // half-pixel layer bound resamples the image against itself.
        using SKPaint? fade = presence < 0.999
            ? Sk.Fade(Math.Max(presence, 0)) : null;

        if (fade != null)
        {
            // Larger than the frame + border isn't needed; the shadow has
            // its own blur slop.
            canvas.SaveLayer(SKRect.Inflate(rect, rect.Width, rect.Height), fade);
        }
        if (chrome > 0.01)
        {
            // The shadow carries the border's own width: the border's blur
            // reads from CENTERED, and would otherwise be cut off by the
            // camera image scaled up underneath.
            var shadow = SKRect.Inflate(rect, borderWidth, borderWidth);
            FrameRenderer.Shadow(
                canvas, shadow, cornerRadius + borderWidth, 0.55 * chrome,
                Math.Min(frame.Height, frame.Width) * 0.09, 0.12);
            using var border = new SKPaint { IsAntialias = true, Color = Sk.Gray(1, 0.9 * chrome) };
            canvas.DrawRoundRect(shadow, cornerRadius + borderWidth, cornerRadius + borderWidth, border);
        }

        canvas.Save();
        canvas.ClipRoundRect(new SKRoundRect(rect, cornerRadius), antialias: true);
        var source = SKRect.Create((float)sourceX, (float)sourceY, (float)sourceWidth, (float)sourceHeight);
        if (style.CameraMirror)
        {
            // Mirrors about the frame's center after the clip is set, so the clip shape itself is
            // not flipped.
            var flip = SKMatrix.CreateScale(-1, 1, rect.MidX, rect.MidY);
            canvas.Concat(in flip);
        }
        // Half-resolution source above 2×: the clip rectangle is untouched,
        // so the corners stay exact in ANY shape.
        var reduced = Sk.Reduced(camera, frame.Width / sourceWidth, out double factor);
        // The source rectangle was measured on the full-size camera, so it is divided by the
        // reduction factor to address the smaller image.
        canvas.DrawImage(
            reduced,
            SKRect.Create(source.Left / (float)factor, source.Top / (float)factor, source.Width / (float)factor, source.Height / (float)factor),
            rect, Sk.Linear);
        // The reduced image can be the camera itself, which belongs to the caller; only a new copy
        // is disposed here.
        if (!object.ReferenceEquals(reduced, camera))
        {
            reduced.Dispose();
        }
        canvas.Restore();
        if (fade != null)
        {
            // Applied once, on the composited bubble: the old-new
            // crossfade inside must keep its two frames distinct.
            canvas.Restore();
        }
    }
}
