namespace TorveTra.Model;

/// <summary>
/// One caption line, shown from Start to End. Words holds the times the transcription heard each
/// word at; typed or edited text has its words spread over the cue instead.
/// </summary>
public sealed record CaptionCue
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public double Start { get; init; }
    public double End { get; init; }
    public string Text { get; init; } = "";
    public List<Word>? Words { get; init; }

    /// <summary>A word and when it is said.</summary>
    public readonly record struct Word(string Text, double Start, double End);

    public bool IsVisible(double time) => time >= Start && time < End;

    /// <summary>
    /// The words of the text with their times: the heard ones while they still spell the text,
    /// else the cue's time shared out by the words' lengths.
    /// </summary>
    public List<Word> TimedWords()
    {
        var texts = TextOverlay.WordRanges(Text).Select(r => Text.Substring(r.Start, r.Length)).ToList();
        if (Words is { } heard && heard.Select(w => w.Text).SequenceEqual(texts)) return [.. heard];

        var words = new List<Word>();
        var letters = Math.Max(texts.Sum(t => t.Length), 1);
        var at = Start;
        foreach (var text in texts)
        {
            var length = (End - Start) * text.Length / letters;
            words.Add(new(text, at, at + length));
            at += length;
        }

        return words;
    }

    /// <summary>Where each word starts in the line the words make with one space between them, and its length.</summary>
    public static List<(int Start, int Length)> Ranges(IReadOnlyList<Word> words)
    {
        var ranges = new List<(int Start, int Length)>();
        var at = 0;
        foreach (var word in words)
        {
            ranges.Add((at, word.Text.Length));
            at += word.Text.Length + 1;
        }

        return ranges;
    }

    /// <summary>The word being said at a time: the last one begun, or none before the first.</summary>
    public static int? ActiveWord(IReadOnlyList<Word> words, double time)
    {
        int? active = null;
        for (var i = 0; i < words.Count && words[i].Start <= time; i++) active = i;
        return active;
    }
}
