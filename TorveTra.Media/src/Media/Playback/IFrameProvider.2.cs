using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>The images a frame is composed from, by source time in seconds.</summary>
public interface IFrameProvider
{
    /// <summary>
    /// The screen recording frame at that source time.
    /// </summary>
    SKImage Recording(double sourceTime);

    SKImage Held(double sourceTime);

    SKImage Camera(double sourceTime);
}
