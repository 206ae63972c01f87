using System.Buffers;

namespace TorveTra.Media.Tracking;

/// <summary>One frame of a track&apos;s source, reduced to a small luma grid: never a colour image and never
/// the full resolution.</summary>
public sealed class GreyFrame
{
    public double Time { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Row-major, Width*Height of 0 to 255. Owned by the frame and never written after construction.</summary>
    public byte[] Pixels { get; }

    public GreyFrame(double time, int width, int height, byte[] pixels)
    {
        if (pixels.Length < width * height)
            throw new ArgumentException("Too few pixels.", nameof(pixels));
        Time = time;
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    /// <summary>Scales so the long side is <paramref name="longSide"/>, preserving the aspect. Never SCALES UP.</summary>
    public static (int Width, int Height) Fitted(int width, int height, int longSide)
    {
        // The factor is capped at 1. The long side is floored at 1 so a zero-sized frame does not
        // divide by zero. 1920×1080 onto 256 gives 256×144.
        var factor = Math.Min(1.0, (double)longSide / Math.Max(Math.Max(width, height), 1));
        // Each side is at least 1, so a very thin frame still yields a row or column.
        return ((int)Math.Max(Math.Round(width * factor), 1), (int)Math.Max(Math.Round(height * factor), 1));
    }

    /// <summary>Builds a luma grid from a BGRA frame straight off the decoder, without a full-size grey frame ever
    /// being materialised. AREA-averaged rather than sub-sampled, so fine edges and small bright features hold up.
    /// Rows outer, since those are what sit adjacent in memory.</summary>
    public static GreyFrame FromBgra(double time, ReadOnlySpan<byte> bgra, int width, int height, int stride, int longSide)
    {
        var (targetWidth, targetHeight) = Fitted(width, height, longSide);
        var pixels = new byte[targetWidth * targetHeight];
        var columnBounds = new int[targetWidth + 1];
        for (var c = 0; c <= targetWidth; c++)
            columnBounds[c] = Math.Min((int)((long)c * width / targetWidth), width);
        var runs = new int[targetWidth];
        // The rented array can be longer than width, and only its first width bytes are used.
        var row = ArrayPool<byte>.Shared.Rent(width);
        try
        {
            for (var r = 0; r < targetHeight; r++)
            {
                var sourceFrom = (long)r * height / targetHeight;
                // Every target row covers at least one source row and never reads past the last
                // one.
                var sourceTo = Math.Min(Math.Max((long)(r + 1) * height / targetHeight, sourceFrom + 1), height);
                Array.Clear(runs);
                for (var y = sourceFrom; y < sourceTo; y++)
                {
                    // Stride can exceed width × 4, and only the pixel bytes of each row are read.
                    var sourceRow = bgra.Slice((int)y * stride, width * 4);
                    for (var x = 0; x < width; x++)
                    {
                        var o = x * 4;
                        // B, G and R weights 18, 183 and 55 sum to 256, so the shift by 8 keeps
                        // full white at 255: 255 × 256 >> 8 = 255.
                        row[x] = (byte)((sourceRow[o] * 18 + sourceRow[o + 1] * 183 + sourceRow[o + 2] * 55) >> 8);
                    }
                    for (var c = 0; c < targetWidth; c++)
                    {
                        var sum = 0;
                        for (var x = columnBounds[c]; x < Math.Max(columnBounds[c + 1], columnBounds[c] + 1) && x < width; x++)
                            sum += row[x];
                        runs[c] += sum;
                    }
                }
                var areaPer = (int)Math.Max(sourceTo - sourceFrom, 1);
                for (var c = 0; c < targetWidth; c++)
                    pixels[r * targetWidth + c] = (byte)(runs[c] / (areaPer * Math.Max(columnBounds[c + 1] - columnBounds[c], 1)));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(row); }
        return new GreyFrame(time, targetWidth, targetHeight, pixels);
    }

    /// <summary>Reduces an already-decoded luma plane.</summary>
    public static GreyFrame FromLuma(double time, ReadOnlySpan<byte> luma, int width, int height, int pitch, int longSide)
    {
        var (w, h) = Fitted(width, height, longSide);
        return new GreyFrame(time, w, h, Shrink(luma, width, height, pitch, w, h));
    }

    // AREA-averaged onto the target, per row just like the colour one above. Copied whole when NO shrink is
    // actually asked for.
    private static byte[] Shrink(ReadOnlySpan<byte> source, int width, int height, int pitch, int w, int h)
    {
        var pixels = new byte[w * h];
        // Copies row by row so any pitch padding is dropped and rows are packed to width.
        if (w == width && h == height)
        {
            for (var y = 0; y < height; y++)
                source.Slice(y * pitch, width).CopyTo(pixels.AsSpan(y * width, width));
            return pixels;
        }
        var columnBounds = new int[w + 1];
        for (var c = 0; c <= w; c++)
            columnBounds[c] = Math.Min((int)((long)c * width / w), width);
        var runs = new int[w];
        for (var r = 0; r < h; r++)
        {
            var sourceFrom = (long)r * height / h;
            var sourceTo = Math.Max((long)(r + 1) * height / h, sourceFrom + 1);
            Array.Clear(runs);
            for (var y = sourceFrom; y < Math.Min(sourceTo, height); y++)
            {
                var row = source.Slice((int)y * pitch, width);
                for (var c = 0; c < w; c++)
                {
                    var sum = 0;
                    for (var x = columnBounds[c]; x < Math.Max(columnBounds[c + 1], columnBounds[c] + 1) && x < width; x++)
                        sum += row[x];
                    runs[c] += sum;
                }
            }
            var areaPer = (int)Math.Max(Math.Min(sourceTo, height) - sourceFrom, 1);
            for (var c = 0; c < w; c++)
            {
                var area = areaPer * Math.Max(columnBounds[c + 1] - columnBounds[c], 1);
                pixels[r * w + c] = (byte)(runs[c] / area);
            }
        }
        return pixels;
    }
}
