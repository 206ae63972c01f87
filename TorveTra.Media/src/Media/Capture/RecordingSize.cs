namespace TorveTra.Media.Capture;

/// <summary>The size a screen recording is made at, and the bit rate it is written with.</summary>
public static class RecordingSize
{
    /// <summary>At most this many pixels a frame: a 1920×1080 picture.</summary>
    private const int MaxPixels = 1920 * 1080;

    /// <summary>Bits a pixel in each frame.</summary>
    private const double BitsPerPixel = 0.2;

    /// <summary>
    /// The source's size, shrunk to at most <see cref="MaxPixels"/> with its shape kept and never
    /// enlarged, in even sizes for NV12. A 3840×2160 display gives 1920×1080; 1366×768 stays.
    /// </summary>
    public static (int Width, int Height) For(int width, int height)
    {
        var scale = Math.Min(1, Math.Sqrt(MaxPixels / Math.Max(1.0, (double)width * height)));
        return (Even(width * scale), Even(height * scale));
    }

    /// <summary>Bits a second for a recording of that size and rate: 1920×1080 at 30 gives 12.4 Mbit/s.</summary>
    public static int BitRate(int width, int height, int frameRate) => (int)Math.Round((double)width * height * frameRate * BitsPerPixel);

    /// <summary>Rounded down to even, and at least 2.</summary>
    private static int Even(double size) => Math.Max(2, (int)Math.Floor(size) & ~1);
}
