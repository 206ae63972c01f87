using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SkiaSharp;

namespace TorveTra.Media.Video;

/// <summary>
/// <para>The cache's video poster: a small JPEG of one frame.</para>
/// </summary>
public static class Thumbnails
{
    /// <summary>
    /// <para>Decodes one frame near <paramref name="time"/> to a JPEG at
    /// <paramref name="path"/> - the last frame at or before that time. False
    /// when the file won't decode or the frame can't be written.</para>
    /// </summary>
    public static bool Write(string video, string path, double time, int maximumSide = 640)
    {
        try {
            using var reader = new VideoReader(video);
            // Starts one second early so reading forward reaches the last frame at or before time.
            reader.Seek(Math.Max(0.0, time - 1.0));
            VideoFrame? frame = null;
            for (var next = reader.ReadNext(); next != null; next = reader.ReadNext()) {
                // The first frame is always kept, even if it is past time, so a time before the
                // first frame still gives a poster. Each replaced frame goes back to the pool.
                if (frame != null && next.Time > time + 1e-3) { next.Dispose(); break; }
                frame?.Dispose();
                frame = next;
            }
            if (frame == null) return false;
            // Disposal returns the pixels only after the JPEG is written from them.
            using (frame) return WriteJpeg(frame.Pixels, frame.Width, frame.Height, frame.Stride, path, maximumSide);
        } catch (Exception exception) when (
            exception is IOException or InvalidDataException or SharpGenException or UnauthorizedAccessException)
        {
            // Other exception types reach the caller.
            return false;
        }
    }

    /// <summary>
    /// <para>Scales BGRA pixels to at most <paramref name="maximumSide"/> and
    /// encodes a JPEG, writing through a temporary and a rename, so
    /// <paramref name="path"/> never holds a half-written file.</para>
    /// </summary>
    public static bool WriteJpeg(byte[] pixels, int width, int height, int stride, string path, int maximumSide)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap();
        // Skia reads straight from the array, so it stays pinned for the resize and encode.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try {
            // InstallPixels, not allocate-and-CopyTo: the pinned array is
            // SkiaSharp's pixel source, and the resize's own allocation is
            // the only copy.
            bitmap.InstallPixels(info, pin.AddrOfPinnedObject(), stride);
            // Downscale only: 1920×1080 at 640 gives 1/3, so 640×360; a 400×300 source stays
            // 400×300.
            var scale = Math.Min(1.0, (double)maximumSide / Math.Max(width, height));
            var target = new SKImageInfo(
                Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)),
                SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var scaled = bitmap.Resize(target, new SKSamplingOptions(SKCubicResampler.Mitchell));
            // If Resize returns null, the unscaled bitmap is encoded instead.
            using var image = SKImage.FromBitmap(scaled ?? bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality: 85);
            // The temporary sits beside path, so the move is a rename on the same volume. If path
            // exists it is replaced.
            var temporary = path + ".tmp";
            using (var stream = File.Create(temporary)) data.SaveTo(stream);
            File.Move(temporary, path, overwrite: true);
            return true;
        } finally {
            pin.Free();
        }
    }
}
