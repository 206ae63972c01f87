using TorveTra.Model;

namespace TorveTra.Media.Captions;

/// <summary>Groups heard words into caption lines.</summary>
public static class CaptionBuilder
{
    /// <summary>The most letters a line holds, as subtitles commonly do.</summary>
    private const int LineLength = 42;

    /// <summary>Seconds of quiet between two words that start a new line.</summary>
    private const double Pause = 0.8;

    /// <summary>
    /// One cue per line: a line ends after a sentence, before a pause, and before a word that would
    /// make it longer than <see cref="LineLength"/>. Each cue keeps its words' times.
    /// </summary>
    public static List<CaptionCue> Cues(IReadOnlyList<CaptionWord> words)
    {
        var cues = new List<CaptionCue>();
        var line = new List<CaptionCue.Word>();
        foreach (var word in words)
        {
            if (line.Count > 0 && (word.Start - line[^1].End >= Pause || line.Sum(w => w.Text.Length + 1) + word.Text.Length > LineLength))
                Close();
            line.Add(new(word.Text, word.Start, word.End));
            if (word.Text[^1] is '.' or '!' or '?' or '。' or '！' or '？')
                Close();
        }

        if (line.Count > 0)
            Close();
        return cues;

        void Close()
        {
            cues.Add(new CaptionCue { Start = line[0].Start, End = line[^1].End, Text = string.Join(' ', line.Select(w => w.Text)), Words = [.. line] });
            line.Clear();
        }
    }
}
