/*
 * Makes a tinted copy of a picture: every third row is reduced to per-pixel luminance, looked up
 * in a 256-entry table of premultiplied blue-cyan colours and written into a new frozen Pbgra32
 * bitmap.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorveTra.Animation;

/// <summary>
/// The hologram's two-tone copy of a picture: each pixel's luminance is mapped to a translucent
/// blue-cyan tint, written as a frozen Pbgra32 bitmap.
/// </summary>
internal static class HologramBitmap
{
    public static BitmapSource Make(BitmapSource picture)
    {
        // Other formats become Bgra32, so each copied row is exactly width 32-bit pixels.
        BitmapSource source = picture.Format == PixelFormats.Bgra32 || picture.Format == PixelFormats.Bgr32 || picture.Format == PixelFormats.Pbgra32
            ? picture
            : new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        var premultiplied = source.Format == PixelFormats.Pbgra32;
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var output = new WriteableBitmap(width, height, picture.DpiX, picture.DpiY, PixelFormats.Pbgra32, null);
        var map = new int[256];
        for (var value = 0; value < 256; value++)
        {
            var red = value * 60 / 255;                        // red (60 / 255)
            var green = value * 220 / 255;                     // green (220 / 255)
            var blue = value;                                  // blue (the untouched luminance)
            // Alpha is fixed at 210, so each channel is scaled by 210/255 to stay premultiplied;
            // value 255 gives red 49, green 181, blue 210.
            map[value] = unchecked((int)0xD2000000) | (red * 210 / 255) << 16 | (green * 210 / 255) << 8 | blue * 210 / 255;
        }
        var pixels = new uint[width];
        var result = new int[width];
        output.Lock();
        try
        {
            // Skipped rows keep the new bitmap's initial contents.
            for (var y = 0; y < height; y += 3)
            {
                source.CopyPixels(new Int32Rect(0, y, width, 1), pixels, width * 4, 0);
                for (var x = 0; x < width; x++)
                {
                    var pixel = pixels[x];
                    var b = (int)(pixel & 0xFF);
                    var gr = (int)((pixel >> 8) & 0xFF);
                    var red = (int)((pixel >> 16) & 0xFF);
                    // Only Pbgra32 colour is unpremultiplied; source alpha never reaches the
                    // output.
                    if (premultiplied)   // unpremultiply partial-alpha pixels
                    {
                        var a = (int)(pixel >> 24);
                        if (a is > 0 and < 255)
                        {
                            red = red * 255 / a;
                            gr = gr * 255 / a;
                            b = b * 255 / a;
                        }
                    }
                    // Weights sum to 1000 and +500 rounds to nearest; Min keeps the index in range
                    // when unpremultiplied channels exceed 255.
                    var l = Math.Min(255, (red * 299 + gr * 587 + b * 114 + 500) / 1000);
                    result[x] = map[l];
                }
                // Rows are placed by the back buffer's stride, not by width * 4.
                Marshal.Copy(result, 0, output.BackBuffer + y * output.BackBufferStride, width);
            }
            output.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally { output.Unlock(); }
        // Freezing lets the bitmap be used from other threads.
        output.Freeze();
        return output;
    }
}
