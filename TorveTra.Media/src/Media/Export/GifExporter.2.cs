using TorveTra.Media.Playback;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Export;

/// <summary>
/// A silent animated <c>.gif</c> of the composed edit: at most 960&#160;px on its longer side (both sides
/// rounded to even) at twelve frames a second, each frame the composite's own draw over black.
/// </summary>
public static class GifExporter
{
    /// <summary>Frames a second in the exported loop.</summary>
    public const int FrameRate = 12;

    /// <summary>The longer side of the output at most this long.</summary>
    public const double MaximumWidth = 960;

    /// <summary>The length, in seconds, up to which a loop is comfortable.</summary>
    public const double ComfortableLength = 60;

    public static (int Width, int Height) Size(SizeD size)
    {
        // The longer side is brought down to 960; a smaller picture is never enlarged.
        double scale = Math.Min(1, MaximumWidth / Math.Max(Math.Max(size.Width, size.Height), 1));
        // Each side rounded to an even number no smaller than 2; 1000×563 scales to 960×540.
        return (Math.Max(2, (int)Math.Round(size.Width * scale / 2) * 2),
                Math.Max(2, (int)Math.Round(size.Height * scale / 2) * 2));
    }

    public static async Task ExportAsync(PlayerSources sources, IFrameComposer composer,
        int width, int height, string path, IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        double duration = composer.Duration;

        // The small slack stops a length that is an exact multiple of the frame time from gaining
        // an extra frame; at least one frame is always written.
        int frames = Math.Max(1, (int)Math.Ceiling(duration * FrameRate - 1e-6));
        using var media = new MediaFrames(sources);
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var pixels = new byte[width * height * 4];
        using var writer = await GifWriter.CreateAsync(path);
        for (int i = 0; i < frames; i++)
        {
            cancel.ThrowIfCancellationRequested();
            double output = (double)i / FrameRate;
            composer.Render(bitmap, output, media, true);
            bitmap.GetPixelSpan().CopyTo(pixels);
            // each frame's end time, the last one's clipped to the edit's length
            await writer.AddFrameAsync(pixels, width, height,
                TimeSpan.FromSeconds(Math.Min((i + 1) / (double)FrameRate, duration)));
            progress?.Report((i + 1.0) / frames);
        }
        await writer.FinishAsync();
    }
}
