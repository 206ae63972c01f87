using SkiaSharp;

namespace TorveTra.Media.Rendering;

public sealed partial class BackgroundRenderer
{
    /// <summary>
    /// A picture file decoded and turned upright as its camera stored it; null when it cannot be
    /// read as a picture.
    /// </summary>
    internal static SKImage? Read(string path)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;
        using var bitmap = SKBitmap.Decode(codec);
        if (bitmap is null) return null;
        // A quarter turn swaps the sides.
        bool turned = codec.EncodedOrigin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var upright = Orientation(codec.EncodedOrigin, bitmap.Width, bitmap.Height);
        return Sk.Picture(turned ? bitmap.Height : bitmap.Width, turned ? bitmap.Width : bitmap.Height, canvas =>
        {
            canvas.Concat(in upright);
            canvas.DrawBitmap(bitmap, 0, 0);
        });
    }
}
