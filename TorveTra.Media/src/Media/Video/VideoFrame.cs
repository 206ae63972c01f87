/*
 * Holds one decoded BGRA frame with its time and duration in seconds. Its pixel array comes from
 * the shared ArrayPool and goes back there on Dispose, after which Pixels throws.
 */
using System;
using System.Buffers;
using System.Threading;

namespace TorveTra.Media.Video;

public sealed class VideoFrame : IDisposable
{
    private byte[]? _pixels;

    public double Time { get; }
    public double Duration { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;
    /// <summary>
    /// The rented array may be longer than Stride * Height; only that many bytes belong to the
    /// frame.
    /// </summary>
    public byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(VideoFrame));

    internal VideoFrame(double time, double duration, int width, int height, byte[] pixels)
    {
        Time = time;
        Duration = duration;
        Width = width;
        Height = height;
        _pixels = pixels;
    }

    /// <summary>
    /// Tests a half-open span [Time, Time + Duration) with 1 µs tolerance and a length of at least
    /// 1 ms. For example, Time 2.0 with Duration 0.04 covers 2.0 up to just below 2.04.
    /// </summary>
    public bool Covers(double time) => time >= Time - 0.000_001 && time < Time + Math.Max(Duration, 0.001) - 0.000_001;

    public void Dispose()
    {
        // Exchange makes repeated or concurrent Dispose calls return the array only once.
        var pixels = Interlocked.Exchange(ref _pixels, null);
        if (pixels != null)
        {
            ArrayPool<byte>.Shared.Return(pixels);
        }
    }
}
