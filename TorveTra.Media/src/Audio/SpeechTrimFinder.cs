using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Audio;

/// <summary>Finds the pauses and filler words the editor offers to cut.</summary>
public static class SpeechTrimFinder
{
    /// <summary>Seconds kept beside what is said when a pause is cut, so no word is clipped.</summary>
    internal const double Margin = 0.1;

    /// <summary>Seconds round a click, a key or a move of the pointer in which nothing is cut, so the
    /// picture does not jump.</summary>
    const double Around = 0.5;

    /// <summary>The words said as filler, by the language the captions are made in.</summary>
    static readonly Dictionary<string, string[]> s_fillers = new()
    {
        ["en"] = ["um", "uh", "er", "erm", "hmm", "mm", "ah"],
        ["de"] = ["äh", "ähm", "öhm", "hm", "hmm", "mh"],
        ["fr"] = ["euh", "heu", "hum", "bah"],
        ["es"] = ["eh", "em", "ehm", "mmm"],
        ["nl"] = ["eh", "ehm", "uh", "uhm"],
        ["it"] = ["ehm", "eh", "uhm"],
    };

    /// <summary>Where the microphone is heard, a little widened: no pause is cut there, even where the
    /// captions have no word.</summary>
    public static IReadOnlyList<(double Start, double End)> Sounding(AudioLevels microphone) => microphone.Heard(0.1, 0.3);

    /// <summary>Where the pointer log shows the people at work: round every move of the pointer, click,
    /// key and shortcut, in no set order.</summary>
    public static List<(double Start, double End)> Busy(PointerLog log)
    {
        var times = log.Clicks.Select(c => c.Time).Concat(log.Keys.Select(k => k.Time)).Concat(log.Shortcuts.Select(s => s.Time))
            .Concat(log.Samples.Skip(1).Zip(log.Samples).Where(p => p.First.X != p.Second.X || p.First.Y != p.Second.Y).Select(p => p.First.Time));
        return [.. times.Select(t => (t - Around, t + Around))];
    }

    /// <summary>Every word of the captions with the time it is said, in time order.</summary>
    public static List<CaptionCue.Word> Words(IEnumerable<CaptionCue> captions) =>
        [.. captions.SelectMany(c => c.TimedWords()).OrderBy(w => w.Start)];

    /// <summary>The pauses between the words at least <paramref name="shortest"/> seconds long, and the
    /// filler words of the language, in the video the edits keep, in time order. Nothing in
    /// <paramref name="busy"/> is counted as a pause.</summary>
    public static List<SpeechTrim> Find(IReadOnlyList<CaptionCue.Word> words, string language, double shortest,
        EditList edits, double duration, IEnumerable<(double Start, double End)> busy)
    {
        var fillers = s_fillers.GetValueOrDefault(language, []);
        var kept = Kept(edits, duration);
        return [.. Pauses(words.Select(w => (w.Start, w.End)), shortest, edits, duration, busy)
            .Concat(words.Where(w => fillers.Contains(string.Concat(w.Text.Where(char.IsLetter)).ToLowerInvariant())
                && kept.Any(k => w.Start >= k.Start && w.End <= k.End)).Select(w => new SpeechTrim(w.Start, w.End, w.Text)))
            .OrderBy(t => t.Start)];
    }

    /// <summary>The pauses at least <paramref name="shortest"/> seconds long in which nothing is heard, in
    /// the video the edits keep, in time order. Nothing in <paramref name="busy"/> is counted as a pause.</summary>
    public static List<SpeechTrim> FindInSilence(AudioLevels levels, double shortest, EditList edits, double duration,
        IEnumerable<(double Start, double End)> busy) => Pauses(levels.Heard(0, 0), shortest, edits, duration, busy);

    static List<SpeechTrim> Pauses(IEnumerable<(double Start, double End)> said, double shortest, EditList edits, double duration,
        IEnumerable<(double Start, double End)> busy) =>
        [.. Gaps(said.Select(s => (s.Start - Margin, s.End + Margin)).Concat(busy), shortest, edits, duration).Select(g => new SpeechTrim(g.Start, g.End))];

    /// <summary>The stretches of the video the edits keep that none of <paramref name="taken"/> covers, each
    /// at least <paramref name="shortest"/> seconds long, in source seconds and time order.</summary>
    internal static List<(double Start, double End)> Gaps(IEnumerable<(double Start, double End)> taken, double shortest,
        EditList edits, double duration)
    {
        var spans = taken.OrderBy(s => s.Start).ToList();
        var gaps = new List<(double Start, double End)>();
        foreach (var (from, to) in Kept(edits, duration))
        {
            double at = from;
            foreach (var (start, end) in spans)
            {
                if (start >= to) break;
                if (end <= at) continue;
                if (start - at >= shortest) gaps.Add((at, start));
                at = Math.Max(at, end);
            }
            if (to - at >= shortest) gaps.Add((at, to));
        }
        return gaps;
    }

    /// <summary>The stretches the edits keep, those next to each other joined.</summary>
    static List<(double Start, double End)> Kept(EditList edits, double duration)
    {
        var kept = new List<(double Start, double End)>();
        foreach (var segment in edits.Segments(duration).Where(s => !s.IsRemoved))
        {
            if (kept.Count > 0 && Math.Abs(kept[^1].End - segment.Start) < 1e-9) kept[^1] = (kept[^1].Start, segment.End);
            else kept.Add((segment.Start, segment.End));
        }
        return kept;
    }
}
