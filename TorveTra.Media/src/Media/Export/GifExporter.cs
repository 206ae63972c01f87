using System.Text;
using TorveTra.Media.Playback;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace TorveTra.Media.Export;

/// <summary>
/// An animated GIF, written by the same engine that draws the preview so what is exported is what is shown.
/// WIC does the palette quantisation. GIF carries no audio, so sound does not reach this path.
/// </summary>
public static class GifExporter
{
    /// <summary>Frames a second written to a GIF.</summary>
    public const int FrameRate = 12;

    /// <summary>Beyond this a GIF spends most of its size on detail nobody can see after palette reduction.</summary>
    public const double MaximumWidth = 960;

    /// <summary>A GIF's palette keeps few colours, so long footage quantises badly.</summary>
    public const double ComfortableLength = 60;

    public static (int Width, int Height) Size(Model.SizeD size)
    {
        // Scaled by the longer side and never enlarged: 1920×1080 gives 0.5, so 960×540. The
        // Math.Max keeps a zero size from dividing by zero.
        double scale = Math.Min(1, MaximumWidth / Math.Max(Math.Max(size.Width, size.Height), 1));
        // Each side is rounded to an even number, at least 2: 1366×768 scales to 960×539.7,
        // written as 960×540.
        return (Math.Max(2, (int)Math.Round(size.Width * scale / 2) * 2),
                Math.Max(2, (int)Math.Round(size.Height * scale / 2) * 2));
    }

    public static async Task ExportAsync(PlayerSources sources, IFrameComposer composer, int width, int height,
        string path, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        double duration = composer.Duration;
        // 2.5 s at 12 fps is exactly 30 frames; the 1e-6 stops floating-point error turning that
        // into 31. A zero duration still gives one frame.
        int frames = Math.Max(1, (int)Math.Ceiling(duration * FrameRate - 1e-6));

        using MediaFrames media = new(sources); // decoded in software — pixels are copied out straight away
        using SKBitmap bitmap = new(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Four bytes per pixel, matching the Bgra8888 bitmap the frames are copied from.
        byte[] pixels = new byte[width * height * 4];

        using GifWriter writer = await GifWriter.CreateAsync(path);
        for (int index = 0; index < frames; index++)
        {
            cancel.ThrowIfCancellationRequested();

            double time = index / (double)FrameRate;
            composer.Render(bitmap, time, media, full: true);
            bitmap.GetPixelSpan().CopyTo(pixels);

            // Each frame ends a twelfth of a second after its start, capped at the duration so the
            // last one ends with the edit. For 2.45 s the 30th ends at 2.45, not 2.50.
            await writer.AddFrameAsync(pixels, width, height, TimeSpan.FromSeconds(Math.Min((index + 1.0) / FrameRate, duration)));
            progress?.Report((index + 1.0) / frames);
        }

        await writer.FinishAsync();
    }
}

/// <summary>
/// One looping GIF. Frames are added one after another through WIC's encoder, each a full-size image
/// with its own delay.
/// </summary>
public sealed class GifWriter : IDisposable
{
    private readonly FileStream _file;
    private readonly IRandomAccessStream _stream;
    private readonly BitmapEncoder _encoder;
    private int _frames;
    private readonly GifClock _clock = new();

    private GifWriter(FileStream file, IRandomAccessStream stream, BitmapEncoder encoder)
    {
        _file = file;
        _stream = stream;
        _encoder = encoder;
    }

    public static async Task<GifWriter> CreateAsync(string path)
    {
        // Create replaces any file already at the path.
        FileStream file = new(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        IRandomAccessStream stream = file.AsRandomAccessStream();
        try
        {
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.GifEncoderId, stream);

            // A zero loop count in the application extension means loop forever.
            await encoder.BitmapContainerProperties.SetPropertiesAsync(new BitmapPropertySet
            {
                ["/appext/Application"] = new BitmapTypedValue(Encoding.ASCII.GetBytes("NETSCAPE2.0"), Windows.Foundation.PropertyType.UInt8Array),
                ["/appext/Data"] = new BitmapTypedValue(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 }, Windows.Foundation.PropertyType.UInt8Array),
            });

            return new(file, stream, encoder);
        }
        catch { stream.Dispose(); file.Dispose(); throw; }
    }

    public async Task AddFrameAsync(byte[] bgra, int width, int height, TimeSpan frameEnd)
    {
        // The encoder starts on its first frame; every later frame needs a move to the next.
        if (_frames > 0) await _encoder.GoToNextFrameAsync();

        // Each frame carries its own timing. Leaving this out gives every frame WIC's default delay.
        await _encoder.BitmapProperties.SetPropertiesAsync(new BitmapPropertySet
        {
            ["/grctlext/Delay"] = new BitmapTypedValue(_clock.DelayUntil(frameEnd), Windows.Foundation.PropertyType.UInt16),
        });

        // Alpha is ignored, so every frame is written opaque.
        _encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, bgra);
        _frames++;
    }

    public async Task FinishAsync()
    {
        // A GIF needs at least one frame before the encoder is flushed.
        if (_frames == 0) throw new InvalidOperationException("No frames.");

        // The encoder writes into the stream first, and flushing the stream afterwards puts those
        // bytes in the file.
        await _encoder.FlushAsync();
        await _stream.FlushAsync();
    }

    /// <summary>
    /// Disposing does not flush, so FinishAsync has to come first.
    /// </summary>
    public void Dispose() { _stream.Dispose(); _file.Dispose(); }
}

/// <summary>
/// Holds the ten millisecond intervals a GIF frame's delay is written in, and keeps the total on the clock. Each
/// frame is given the time it ends at minus the delay already written, rather than its ideal share each, so
/// rounding cannot drag the picture later and later.
/// </summary>
public sealed class GifClock
{
    /// <summary>
    /// Total centiseconds written so far, so one clock serves one file.
    /// </summary>
    private long _written;

    /// <summary>The delay a frame that should end at <paramref name="frameEnd"/> takes, in centiseconds.</summary>
    public ushort DelayUntil(TimeSpan frameEnd)
    {
        // At 12 fps, ends of 83.3, 166.7 and 250 ms round to 8, 17 and 25 cs, giving delays of 8,
        // 9 and 8. A delay is at least 2 cs. Any excess is counted in _written, so later frames
        // shrink to make up for it where they can.
        long delay = Math.Clamp((long)Math.Round(frameEnd.TotalMilliseconds / 10.0) - _written, 2, ushort.MaxValue);
        _written += delay;
        return (ushort)delay;
    }
}
