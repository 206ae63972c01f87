using TorveTra.Audio;

namespace TorveTra.Media.Captions;

/// <summary>Sets the recognizer's word times right by the measured sound.</summary>
public static class WordTimes
{
    /// <summary>
    /// The words with their times drawn in to where the sound is heard: the recognizer's times run
    /// into the quiet around a word. A word that overlaps nothing heard keeps its times.
    /// </summary>
    public static List<CaptionWord> Fitted(List<CaptionWord> words, AudioLevels levels)
    {
        var heard = levels.Heard(AudioLevels.Step, 0);
        var fitted = new List<CaptionWord>(words.Count);
        foreach (var word in words)
        {
            var over = heard.Where(h => h.End > word.Start && h.Start < word.End).ToList();
            fitted.Add(over.Count == 0 ? word
                : word with { Start = Math.Max(word.Start, over[0].Start), End = Math.Min(word.End, over[^1].End) });
        }

        return fitted;
    }
}
