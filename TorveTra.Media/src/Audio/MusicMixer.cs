using TorveTra.Model;

namespace TorveTra.Audio;

/// <summary>The music's volume over the edited video, turned down wherever speech is heard.</summary>
public static class MusicMixer
{
    /// <summary>Under speech the music drops to a quarter of its volume, about 12 dB.</summary>
    const double Ducked = 0.25;

    /// <summary>Seconds the music takes to go down before speech, and to come back up after it.</summary>
    const double Down = 0.3, Up = 0.8;

    /// <summary>Volume keys in time order, from 0 on: the volume between two keys runs straight from one to
    /// the other. Speech that starts before the music is back up keeps it down.</summary>
    /// <param name="heard">Where speech is heard on the edited timeline, in time order.</param>
    public static List<(double Time, double Volume)> Keyframes(double duration, double volume,
        IReadOnlyList<(double Start, double End)> heard)
    {
        var keys = new List<(double Time, double Volume)> { (0, volume) };
        double low = volume * Ducked;
        double? from = null;
        double to = 0;
        foreach (var (start, end) in heard)
        {
            if (start >= duration) break;
            if (from is not null && start - Down <= to + Up)
            {
                to = Math.Max(to, end);
                continue;
            }
            Duck();
            (from, to) = (start, end);
        }
        Duck();
        return keys;

        void Duck()
        {
            if (from is not { } start) return;
            double end = Math.Min(to, duration);
            keys.Add((Math.Max(start - Down, 0), volume));
            keys.Add((Math.Max(start, 0), low));
            keys.Add((end, low));
            keys.Add((end + Up, volume));
        }
    }

    /// <summary>Where speech heard in the recording plays in the edited video, in time order: cut
    /// stretches drop out and sped-up ones shrink; fast runs play no sound, so nothing is heard there.</summary>
    /// <param name="heard">Where speech is heard, in source seconds, in time order.</param>
    public static List<(double Start, double End)> Heard(IReadOnlyList<(double Start, double End)> heard, EditMap edits)
    {
        var spans = new List<(double Start, double End)>();
        foreach (var range in edits.Ranges.Where(r => !r.IsFast))
            foreach (var (start, end) in heard)
            {
                double from = Math.Max(start, range.Start), to = Math.Min(end, range.End);
                if (to <= from) continue;
                (from, to) = (range.OutputStart + (from - range.Start) / range.Speed, range.OutputStart + (to - range.Start) / range.Speed);
                // Speech that goes on across a cut is one stretch.
                if (spans.Count > 0 && from - spans[^1].End < 1e-9) spans[^1] = (spans[^1].Start, to);
                else spans.Add((from, to));
            }
        return spans;
    }
}
