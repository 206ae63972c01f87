namespace TorveTra.Model;

/// <summary>Cuts stretches out of a project, and takes the words said in them out of its captions.</summary>
public static class CutFollower
{
    public static void Apply(ProjectStyle style, IReadOnlyList<SpeechTrim> trims, double duration)
    {
        foreach (var trim in trims) style.Edits.Remove(trim.Start, trim.End, duration);

        // A line no longer shows a filler word the video leaves out; a line with no word left goes.
        style.Captions = [.. style.Captions.Select(cue =>
        {
            var words = cue.TimedWords();
            var kept = words.Where(w => !trims.Any(t => w.Start >= t.Start - 1e-6 && w.End <= t.End + 1e-6)).ToList();
            return kept.Count == words.Count ? cue
                : kept.Count == 0 ? null
                : cue with { Text = string.Join(" ", kept.Select(w => w.Text)), Words = kept };
        }).OfType<CaptionCue>()];
    }
}
