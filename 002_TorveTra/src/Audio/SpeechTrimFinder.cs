namespace TorveTra.Audio;

/// <summary>Finds the pauses and filler words the editor offers to cut.</summary>
public static class SpeechTrimFinder
{
    /// <summary>Where the microphone is heard, a little widened: no pause is cut there, even where the
    /// captions have no word.</summary>
    public static IReadOnlyList<(double Start, double End)> Sounding(AudioLevels microphone) => microphone.Heard(0.1, 0.3);
}
