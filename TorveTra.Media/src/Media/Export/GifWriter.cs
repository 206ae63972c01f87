using System.IO;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace TorveTra.Media.Export;

/// <summary>Minimal animated-GIF writer using the platform GIF encoder (framework-dependent WinRT).</summary>
public sealed class GifWriter : IDisposable
{
    /// <summary>
    /// Owns the file handle; _stream wraps it for the encoder, and Dispose releases both.
    /// </summary>
    private readonly FileStream _file;
    private readonly IRandomAccessStream _stream;
    private readonly BitmapEncoder _encoder;
    /// <summary>
    /// Count of frames added so far, which decides whether the encoder must advance to a new frame.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Shared across all frames, so each delay is measured against the running total of written
    /// time.
    /// </summary>
    private readonly GifClock _clock = new();

    private GifWriter(FileStream file, IRandomAccessStream stream, BitmapEncoder encoder) { _file = file; _stream = stream; _encoder = encoder; }

    public static async Task<GifWriter> CreateAsync(string path)
    {
        var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        var stream = file.AsRandomAccessStream();
        try
        {
            // If encoder creation or property setup fails, the catch disposes the stream and file
            // before rethrowing, because no GifWriter exists yet to own them.
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.GifEncoderId, stream);
            await encoder.BitmapContainerProperties.SetPropertiesAsync(new Windows.Graphics.Imaging.BitmapPropertySet
            {
                ["/appext/Application"] = new(Encoding.ASCII.GetBytes("NETSCAPE2.0"), Windows.Foundation.PropertyType.UInt8Array),
                ["/appext/Data"] = new(new byte[] { 3, 1, 0, 0, 0 }, Windows.Foundation.PropertyType.UInt8Array),
            });
            return new GifWriter(file, stream, encoder);
        }
        catch { stream.Dispose(); file.Dispose(); throw; }
    }

    public async Task AddFrameAsync(byte[] bgra, int width, int height, TimeSpan frameEnd)
    {
        // The encoder already starts on the first frame, so only later frames advance.
        if (_frames > 0) await _encoder.GoToNextFrameAsync();
        await _encoder.BitmapProperties.SetPropertiesAsync(new Windows.Graphics.Imaging.BitmapPropertySet { ["/grctlext/Delay"] = new(_clock.DelayUntil(frameEnd), Windows.Foundation.PropertyType.UInt16) });
        // bgra is expected to hold width*height*4 bytes; alpha is ignored.
        _encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, bgra);
        _frames++;
    }

    public async Task FinishAsync()
    {
        if (_frames == 0) throw new InvalidOperationException("No frames.");
        // The encoder flush writes the image, then the stream flush pushes it into the file;
        // Dispose is still needed to close it.
        await _encoder.FlushAsync();
        await _stream.FlushAsync();
    }

    public void Dispose() { _stream.Dispose(); _file.Dispose(); }
}

/// <summary>Centisecond clock that keeps unequal GIF frame delays on the rounded video timeline.</summary>
public sealed class GifClock
{
    private long _written;
    public ushort DelayUntil(TimeSpan frameEnd)
    {
        // Example: frame ends at 0.333s and 0.667s round to 33 and 67 centiseconds, giving delays
        // 33 then 34; delays below 2 are raised to 2.
        long delay = Math.Clamp((long)Math.Round(frameEnd.TotalMilliseconds / 10.0) - _written, 2, ushort.MaxValue);
        _written += delay;
        return (ushort)delay;
    }
}
