using System.Diagnostics;

namespace TorveTra.Media.Capture;

/// <summary>
/// The clock a recording is timed by: 100 ns ticks of the performance counter, the clock
/// captured frames carry as their SystemRelativeTime, so screen, camera, sound and input
/// all line up.
/// </summary>
public static class RecordingClock
{
    /// <summary>Now, in ticks.</summary>
    public static long Now => (long)((Int128)Stopwatch.GetTimestamp() * 10_000_000 / Stopwatch.Frequency);

    /// <summary>Ticks as seconds.</summary>
    public static double Seconds(long ticks) => ticks / 10_000_000.0;
}
