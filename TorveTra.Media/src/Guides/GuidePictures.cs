using System.Buffers;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Guides;

/// <summary>Every picture of a guide is a PNG created and decoded with Skia.</summary>
public static class GuidePictures
{
    /// <summary>The longest side anything bigger is scaled down to when it is imported. A capture is still sharp at this size; anything bigger only costs memory.</summary>
    public const int ImportMaximumSide = 6144;

    /// <summary>A logo is scaled down to at most this longest side when it is set, because a guide never needs more than a badge's worth of pixels.</summary>
    public const int LogoMaximumSide = 1200;

    /// <summary>
    /// The picture is added to the folder's shelf under a new name, and that name is returned.
    /// </summary>
    public static string AddImage(SKBitmap image, string folder)
    {
        string directory = GuideStore.ImagesFolder(folder);
        Directory.CreateDirectory(directory);
        // A fresh GUID makes each import its own file, so a new picture never overwrites an older
        // step's picture.
        string name = Guid.NewGuid().ToString("D").ToUpperInvariant() + ".png";
        WritePng(image, Path.Combine(directory, name));
        return name;
    }

    /// <summary>
    /// Rows of BGRA pixels are added to the folder's shelf under a new name, and that name is returned.
    /// </summary>
    public static string AddImage(ReadOnlySpan<byte> bgra, int width, int height, int stride, string folder)
    {
        using SKBitmap image = FromBgra(bgra, width, height, stride);
        return AddImage(image, folder);
    }

    /// <summary>
    /// Copies one rectangle of tightly packed pixels into a picture Skia keeps. <paramref name="stride"/> is the distance, in bytes, between the first pixel of one row and the first pixel of the next, and is at least <c>width * 4</c>.
    /// </summary>
    public static SKBitmap FromBgra(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0)
        {
            // A zero or negative height is refused here as well as a zero or negative width.
            throw new ArgumentOutOfRangeException(nameof(width), "The frame is empty.");
        }
        if (stride < width * 4)
        {
            throw new ArgumentOutOfRangeException(nameof(stride), "Each row needs four bytes per pixel.");
        }
        // The last row only needs its pixels, not a full stride, so a buffer cut off right after
        // the final pixel is still accepted. For width 100, stride 416 and height 3, that is 416 *
        // 2 + 400 = 1232 bytes. The sum is done in long so a large stride times height cannot
        // overflow int.
        if (bgra.Length < (long)stride * (height - 1) + ((long)width * 4))
        {
            throw new ArgumentException("Fewer bytes than the frame needs.", nameof(bgra));
        }
        SKBitmap bitmap = NewBitmap(width, height);
        Span<byte> pixels = bitmap.GetPixelSpan();
        int target = bitmap.RowBytes;
        for (int row = 0; row < height; row++)
        {
            // Only width * 4 bytes of each row are copied, so padding in the source stride is
            // skipped. The destination row is placed by Skia's RowBytes, which need not equal the
            // source stride.
            bgra.Slice(row * stride, width * 4).CopyTo(pixels.Slice(row * target, width * 4));
        }
        return bitmap;
    }

    /// <summary>
    /// Copies a picture from anywhere on the disk into the folder, under a new name, and returns the new name and the picture's size in pixels.
    /// <para>The picture is decoded and written again as a PNG, so there is one format in a guide folder and one part of the program that decides what it looks like.</para>
    /// </summary>
    public static (string Name, int Width, int Height) ImportImage(string path, string folder, int maximumSide = ImportMaximumSide)
    {
        using SKBitmap image = ReadImage(path, maximumSide) ?? throw GuideException.UnreadableImage();
        string name = AddImage(image, folder);
        return (name, image.Width, image.Height);
    }

    /// <summary>The picture a step shows, or null when it cannot be read — a step whose picture is missing still has its text and its corners.</summary>
    public static SKBitmap? Image(string name, string folder)
        => ReadImage(GuideStore.ImagePath(name, folder));

    /// <summary>The picture scaled down so its longest side is at most <paramref name="maximumSide"/> pixels, which is how a step is shown, so the editor never decodes a capture at a size nobody on screen can see.</summary>
    public static SKBitmap? Thumbnail(string name, string folder, int maximumSide)
        => ReadImage(GuideStore.ImagePath(name, folder), maximumSide);

    /// <summary>
    /// Reads a picture with Skia and applies the rotation and flip its file asks for.
    /// <para>With a <paramref name="maximumSide"/>, the picture is decoded at the size it is wanted at, so a 26-megapixel file resting in a guide folder never becomes 240 megabytes of memory here.</para>
    /// </summary>
    public static SKBitmap? ReadImage(string path, int? maximumSide = null)
    {
        byte[] bytes;
        // Only file-access failures mean "no picture". Any other exception passes up to the
        // caller.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
        using SKData data = SKData.CreateCopy(bytes);
        using SKCodec? codec = SKCodec.Create(data);
        // Formats Skia's codec does not know go to the outside reader, which still gets the same
        // size limit.
        if (codec is null) { return Fallback(path, maximumSide); }
        SKEncodedOrigin origin = codec.EncodedOrigin;
        bool turns = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        int width = codec.Info.Width;
        int height = codec.Info.Height;
        if (width <= 0 || height <= 0) { return null; }
        int longest = Math.Max(width, height);
        // With no limit, a limit of zero or less, or a picture already small enough, the scale
        // stays 1. For 6000 x 4000 with a limit of 1200, the scale is 0.2 and the picture is shown
        // at 1200 x 800.
        double scale = maximumSide is { } beyond and > 0 && longest > beyond ? (double)beyond / longest : 1;
        // Rounding can reach zero for a very thin picture, so each side is kept at least one
        // pixel.
        int shownWidth = Math.Max(1, (int)Math.Round(width * scale));
        int shownHeight = Math.Max(1, (int)Math.Round(height * scale));
        // the codec is asked for a smaller decode, which is used only when it is not below the size that is wanted
        int decodedWidth = width;
        int decodedHeight = height;
        if (scale < 1)
        {
            SKSizeI scaled = codec.GetScaledDimensions((float)scale);
            // A scaled decode is used only if it is truly smaller than the file and still at least
            // the wanted size. A decode below the wanted size would have to be enlarged again and
            // would blur.
            if (scaled.Width >= shownWidth && scaled.Height >= shownHeight && scaled.Width < width)
            {
                decodedWidth = scaled.Width;
                decodedHeight = scaled.Height;
            }
        }
        SKImageInfo target = new(decodedWidth, decodedHeight, SKColorType.Bgra8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
        SKBitmap bitmap = new(target);
        if (codec.GetPixels(target, bitmap.GetPixels()) != SKCodecResult.Success)
        {
            bitmap.Dispose();
            // The unused bitmap is freed before the fallback, so a failed decode never leaks
            // native pixels.
            return Fallback(path, maximumSide);
        }
        // An upright picture decoded at exactly the wanted size is returned as decoded, with no
        // second copy.
        if (origin == SKEncodedOrigin.TopLeft && decodedWidth == shownWidth && decodedHeight == shownHeight) { return bitmap; }
        using (bitmap)
        {
            // The four turning origins swap the sides. A 4000 x 3000 file marked LeftTop comes out
            // 3000 wide and 4000 tall.
            int outputWidth = turns ? shownHeight : shownWidth;
            int outputHeight = turns ? shownWidth : shownHeight;
            SKBitmap oriented = NewBitmap(outputWidth, outputHeight);
            using SKCanvas canvas = new(oriented);
            canvas.Clear(SKColors.Transparent);
            // the decode is scaled to the size the guide draws at, and the orientation is applied after it, so the two do not disagree
            int landscapeWidth = turns ? decodedHeight : decodedWidth;
            int landscapeHeight = turns ? decodedWidth : decodedHeight;
            canvas.Scale((float)outputWidth / landscapeWidth, (float)outputHeight / landscapeHeight);
            // Concat puts the orientation after the scale already on the canvas, so each point is
            // turned first, using the decoded size, and then scaled. The matrices translate by
            // width or height so the flipped picture lands back in positive coordinates.
            SKMatrix transform = Orientation(origin, decodedWidth, decodedHeight);
            canvas.Concat(ref transform);
            using SKImage decoded = SKImage.FromBitmap(bitmap);
            canvas.DrawImage(decoded, 0, 0, Sampling);
            return oriented;
        }
    }

    /// <summary>
    /// A way of reading a picture Skia's own codec could not, supplied from outside the guides layer.
    /// <para>It returns the picture at its own size, and <see cref="Fallback"/> scales it down to the size <c>maximumSide</c> names, so a fallback never changes a picture's proportions either.</para>
    /// </summary>
    public static Func<string, SKBitmap?>? FallbackReader { get; set; }

    /// <summary>Reads a picture the codec could not, at most <paramref name="maximumSide"/> pixels on a side, and is null when there is no reader or it says the file is none either.</summary>
    private static SKBitmap? Fallback(string path, int? maximumSide)
    {
        SKBitmap? decoded;
        // With no reader set, the call is skipped and the result is null, as for an unreadable
        // file.
        try { decoded = FallbackReader?.Invoke(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException) { return null; }
        if (decoded is null) { return null; }
        int longest = Math.Max(decoded.Width, decoded.Height);
        // A picture within the limit, or with no limit given, is handed back without a copy.
        if (maximumSide is not { } beyond || beyond <= 0 || longest <= beyond) { return decoded; }
        using (decoded)
        {
            double scale = (double)beyond / longest;
            // Both sides use one scale, so the proportions are kept. Each side is at least one
            // pixel.
            SKBitmap scaled = NewBitmap(Math.Max(1, (int)Math.Round(decoded.Width * scale)), Math.Max(1, (int)Math.Round(decoded.Height * scale)));
            using SKCanvas canvas = new(scaled);
            canvas.Clear(SKColors.Transparent);
            using SKImage image = SKImage.FromBitmap(decoded);
            canvas.DrawImage(image, new SKRect(0, 0, scaled.Width, scaled.Height), Sampling);
            return scaled;
        }
    }

    /// <summary>The matrix that maps a picture drawn upright, top-left first, into the way its file said it should be shown.</summary>
    private static SKMatrix Orientation(SKEncodedOrigin origin, int width, int height) => origin switch
    {
        SKEncodedOrigin.TopRight => new(-1, 0, width, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new(-1, 0, width, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new(1, 0, 0, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new(0, -1, height, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new(0, -1, height, -1, 0, width, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new(0, 1, 0, -1, 0, width, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    /// <summary>Whether a step's picture is still there.</summary>
    public static bool ImageExists(string name, string folder) => GuideStore.ImageExists(name, folder);

    /// <summary>
    /// The badge is copied into the folder's assets under a new name, scaled down to at most <see cref="LogoMaximumSide"/> pixels on a side, and that name is returned.
    /// </summary>
    public static string SetLogo(string path, string folder)
    {
        using SKBitmap image = ReadImage(path, LogoMaximumSide) ?? throw GuideException.UnreadableImage();
        string directory = GuideStore.AssetsFolder(folder);
        Directory.CreateDirectory(directory);
        // Eight hex characters of a GUID keep logo names short while a new logo still gets a name
        // apart from the last.
        string name = "logo-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant() + ".png";
        WritePng(image, Path.Combine(directory, name));
        return name;
    }

    /// <summary>The folder's badge at its own size, or null when it was removed or no longer reads as a picture.</summary>
    public static SKBitmap? Logo(string name, string folder) => ReadImage(Path.Combine(GuideStore.AssetsFolder(folder), name));

    /// <summary>One lock, so two saves at once never write a thumbnail together.</summary>
    private static readonly object ThumbnailLock = new();

    /// <summary>Writes the folder's thumbnail from the first step that has a picture, or removes it when no step has one that can be read.</summary>
    public static void WriteThumbnail(Guide guide, string folder)
    {
        lock (ThumbnailLock)
        {
            string path = GuideStore.ThumbnailPath(folder);
            GuideStep? cover = guide.Steps.FirstOrDefault(s => s.Image is not null);
            using SKBitmap? image = cover?.Image is { } name ? Thumbnail(name, folder, 960) : null;
            if (cover is null || image is null)
            {
                // The thumbnail is only a cover. When no step has a picture that can be read, any
                // old one is removed, and a file that is locked or read-only is left as it is
                // rather than failing the save.
                try { if (File.Exists(path)) { File.Delete(path); } } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                return;
            }
            using SKBitmap drawn = GuideRenderer.Thumbnail(cover, image, guide.Branding.ResolvedAccent, 640);
            // A thumbnail that cannot be written never fails the save; the last complete one stays
            // in place.
            try { WriteJpeg(drawn, path, quality: 80); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>A blank premultiplied BGRA picture in sRGB, which is what every drawing target in this program is allocated as.</summary>
    public static SKBitmap NewBitmap(int width, int height)
    {
        SKBitmap bitmap = new(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb()));
        // a picture too big to allocate has no pixels
        if (bitmap.GetPixels() == IntPtr.Zero)
        {
            bitmap.Dispose();
            throw new OutOfMemoryException($"A picture of {width} x {height} pixels does not fit in memory.");
        }
        return bitmap;
    }

    /// <summary>Writes a picture as a PNG file the guides layer can read back.</summary>
    public static void WritePng(SKBitmap image, string path)
        => WriteAtomically(path, stream => image.Encode(stream, SKEncodedImageFormat.Png, 100));

    /// <summary>Writes a picture as a JPEG over white, which has no alpha channel to keep.</summary>
    public static void WriteJpeg(SKBitmap image, string path, int quality)
    {
        using SKBitmap flat = NewBitmap(image.Width, image.Height);
        using (SKCanvas canvas = new(flat))
        {
            canvas.Clear(SKColors.White);
            // Transparent pixels blend onto white here, because JPEG cannot keep alpha.
            canvas.DrawBitmap(image, 0, 0);
        }
        WriteAtomically(path, stream => flat.Encode(stream, SKEncodedImageFormat.Jpeg, quality));
    }

    /// <summary>The bytes Skia would write for this picture as a PNG file, so a picture can be copied to the clipboard without touching the disk.</summary>
    public static byte[] PngData(SKBitmap image)
    {
        using MemoryStream stream = new();
        // A false result from Encode becomes an exception, so a caller never gets an empty array
        // as a picture.
        if (!image.Encode(stream, SKEncodedImageFormat.Png, 100)) { throw new IOException("The picture could not be encoded."); }
        return stream.ToArray();
    }

    /// <summary>Encodes into a file in the same folder and moves it into place once the whole file has been written, so nothing ever reads a picture or a thumbnail that was only half written.</summary>
    private static void WriteAtomically(string path, Func<Stream, bool> write)
    {
        // The partial file sits in the same folder, so the move is a rename on one volume. Its
        // name starts with a dot and carries a random suffix, so two writers of the same target
        // never share a partial file.
        string partial = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".partial");
        try
        {
            // CreateNew fails rather than truncate if that partial name already exists.
            using (FileStream stream = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (!write(stream)) { throw new IOException("The picture could not be encoded."); }
            }
            // The finished file replaces the target in one step, so readers see either the old
            // file or the new one.
            File.Move(partial, path, overwrite: true);
        }
        catch
        {
            // The partial file is cleaned up on any failure. Then the original exception is
            // rethrown, not one from the cleanup.
            try { if (File.Exists(partial)) { File.Delete(partial); } }
            catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Linear filtering with linear mipmaps keeps strong downscales, such as a capture drawn as a
    /// thumbnail, from aliasing.
    /// </summary>
    public static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>A picture's size in device pixels.</summary>
    public static SizeD Size(SKBitmap image) => new(image.Width, image.Height);
}
