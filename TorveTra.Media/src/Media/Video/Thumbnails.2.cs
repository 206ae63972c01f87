/*
 * Saves a JPEG still of a video at a given time. Write opens a VideoReader, seeks a little early
 * and decodes forward to the last frame not later than that time. It then hands the frame's BGRA
 * pixels to WriteJpeg, which shrinks the picture so its longer side fits the limit and encodes it.
 * Each decoded frame holds a pooled buffer, so every frame not kept is disposed at once. Write
 * reports read, decode and file errors of the listed kinds as false.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace TorveTra.Media.Video
{
    public static class Thumbnails
    {
        public static bool Write(string video, string path, double time, int maximumSide = 640)
        {
            try
            {
                using var reader = new VideoReader(video);
                // Starting up to a second early leaves frames before the target to choose from;
                // Math.Max keeps the start at zero, so time 0.4 seeks to 0.
                reader.Seek(Math.Max(0, time - 1.0));
                VideoFrame? picked = null;
                while (true)
                {
                    var frame = reader.ReadNext();
                    if (frame == null) break;
                    // Keeps the latest frame at or before time plus 1 ms. For time 5.0 and frames
                    // at 4.96, 5.0 and 5.04, it keeps 5.0 and disposes 5.04. The first frame read
                    // is kept even if it lies past the time.
                    if (picked != null && frame.Time > time + 0.001)
                    {
                        frame.Dispose();
                        break;
                    }
                    picked?.Dispose();
                    picked = frame;
                }

                using var owner = picked;
                // If the stream yields no frame at all, the result is false.
                return owner is not null && WriteJpeg(owner.Pixels, owner.Width, owner.Height, owner.Stride, path, maximumSide);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or SharpGenException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static bool WriteJpeg(byte[] pixels, int width, int height, int stride, string path, int maximumSide)
        {
            var information = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using var source = new SKBitmap();
            unsafe
            {
                // Pinning holds the array still while Skia reads it through a raw pointer; finally
                // unpins it.
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    source.InstallPixels(information, handle.AddrOfPinnedObject(), stride);
                    // The picture is never enlarged: 1920x1080 with limit 640 gives scale 1/3 and
                    // 640x360, while 320x240 stays as is. Max(1, ...) keeps each side at least one
                    // pixel.
                    var scale = Math.Min(1.0, maximumSide / (double)Math.Max(width, height));
                    var target = new SKImageInfo(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)), SKColorType.Bgra8888, SKAlphaType.Opaque);
                    using var resized = source.Resize(target, new SKSamplingOptions(SKCubicResampler.Mitchell));
                    // If Resize returns null, the unscaled bitmap is encoded instead.
                    using var image = SKImage.FromBitmap(resized ?? source);
                    using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
                    // Writing to a side file and then moving it over path means no half-written
                    // JPEG ever appears under path.
                    var temporary = path + ".tmp";
                    using (var stream = File.Create(temporary)) data.SaveTo(stream);
                    File.Move(temporary, path, overwrite: true);
                    return true;
                }
                finally
                {
                    handle.Free();
                }
            }
        }
    }
}
