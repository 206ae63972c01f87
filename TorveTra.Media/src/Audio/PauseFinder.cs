using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Audio;

/// <summary>Finds the pauses a one-click cut takes out.</summary>
public static class PauseFinder
{
    /// <summary>The longest pause left in, as the pauses panel starts with.</summary>
    const double Longest = 0.8;

    /// <summary>The stretches of the video the edits keep in which nobody talks and the people do nothing,
    /// in source seconds and time order.</summary>
    public static List<(double Start, double End)> Pauses(PointerLog log, AudioLevels levels, EditList edits, double duration) =>
        [.. SpeechTrimFinder.FindInSilence(levels, Longest, edits, duration, SpeechTrimFinder.Busy(log)).Select(p => (p.Start, p.End))];
}
