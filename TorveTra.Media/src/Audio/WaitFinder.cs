using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Audio;

/// <summary>Finds the stretches in which a recording only waits, to be played faster.</summary>
public static class WaitFinder
{
    /// <summary>A wait is at least this many seconds long.</summary>
    const double Shortest = 3;

    /// <summary>The stretches of the video the edits keep in which the pointer and the keys rest and, where
    /// the sound is measured, nothing is heard, in source seconds and time order.</summary>
    public static List<(double Start, double End)> Waits(PointerLog log, AudioLevels? levels, EditList edits, double duration) =>
        SpeechTrimFinder.Gaps(SpeechTrimFinder.Busy(log).Concat(levels?.Heard(SpeechTrimFinder.Margin, 0) ?? []),
            Shortest, edits, duration);

    /// <summary>The speed a wait of this many seconds plays at: about 2.5 s long, whole speeds from 2 to 8,
    /// so a 10 s wait plays at 4.</summary>
    public static double Speed(double length) => Math.Clamp(Math.Round(length / 2.5), 2, 8);
}
