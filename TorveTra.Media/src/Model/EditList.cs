namespace TorveTra.Model;

/// <summary>
/// The cuts made to a recording, in source seconds: the trim at either end, the splits that cut
/// it into segments, the segments taken out and the segments played faster or slower. A split
/// is never undone, so each segment's settings are kept under the split it starts at (0 for the
/// first); a split made inside a segment passes its settings on to both halves.
/// </summary>
public sealed class EditList
{
    /// <summary>The shortest the trimmed recording can be made, in seconds.</summary>
    public const double Shortest = 0.1;

    public double TrimStart { get; set; }
    /// <summary>Where the trimmed recording ends; null keeps the recording's own end.</summary>
    public double? TrimEnd { get; set; }
    /// <summary>The split times, in order.</summary>
    public List<double> Splits { get; set; } = [];
    /// <summary>The segments taken out, by the split each starts at.</summary>
    public List<double> Removed { get; set; } = [];
    /// <summary>The speeds other than 1, by the split each segment starts at.</summary>
    public SortedDictionary<double, double> Speeds { get; set; } = [];

    /// <summary>A stretch of the trimmed recording between two splits or trims.</summary>
    public readonly record struct Segment(double Start, double End, bool IsRemoved, double Speed)
    {
        public bool Contains(double time) => time >= Start && time < End;
    }

    public double EndFor(double duration) => Math.Min(TrimEnd ?? duration, duration);

    /// <summary>The segments from the trimmed start to the trimmed end, in order.</summary>
    public List<Segment> Segments(double duration)
    {
        var end = EndFor(duration);
        var segments = new List<Segment>();
        var keys = Splits.Prepend(0).ToList();

        for (var i = 0; i < keys.Count; i++)
        {
            var from = Math.Max(keys[i], TrimStart);
            var to = Math.Min(i + 1 < keys.Count ? keys[i + 1] : end, end);
            if (to > from)
            {
                segments.Add(new(from, to, Removed.Contains(keys[i]), Speeds.GetValueOrDefault(keys[i], 1)));
            }
        }

        return segments;
    }

    /// <summary>Splits the recording at a time inside it; a time already split changes nothing.</summary>
    public void Split(double time, double duration)
    {
        if (time <= 0 || time >= duration || Splits.Any(s => Math.Abs(s - time) < 1e-6)) return;

        var key = KeyAt(time);
        Splits.Add(time);
        Splits.Sort();

        if (Removed.Contains(key)) Removed.Add(time);
        if (Speeds.TryGetValue(key, out var speed)) Speeds[time] = speed;
    }

    /// <summary>Takes out the segment that starts at <paramref name="start"/>, or puts it back.</summary>
    public void ToggleRemoved(double start, double duration)
    {
        if (SegmentKey(start, duration) is not { } key) return;

        if (!Removed.Remove(key))
        {
            Removed.Add(key);
            Removed.Sort();
        }
    }

    /// <summary>Moves the trimmed start or end, keeping at least <see cref="Shortest"/> between
    /// them; an end at the recording's own end is kept as none.</summary>
    public void SetTrim(double duration, double? start = null, double? end = null)
    {
        if (start is { } from)
        {
            TrimStart = Math.Clamp(from, 0, Math.Max(EndFor(duration) - Shortest, 0));
        }

        if (end is { } to)
        {
            var kept = Math.Clamp(to, Math.Min(TrimStart + Shortest, duration), duration);
            TrimEnd = kept >= duration ? null : kept;
        }
    }

    /// <summary>Plays the segment that starts at <paramref name="start"/> at a speed.</summary>
    public void SetSpeed(double speed, double start) => Set(KeyAt(start), speed);

    /// <summary>Plays the span from start to end at a speed, splitting it off first.</summary>
    public void SetSpeed(double speed, double start, double end, double duration)
    {
        foreach (var key in Span(start, end, duration)) Set(key, speed);
    }

    public void ResetSpeeds() => Speeds.Clear();

    /// <summary>Takes out the span from start to end, splitting it off first.</summary>
    public void Remove(double start, double end, double duration)
    {
        foreach (var key in Span(start, end, duration).Where(k => !Removed.Contains(k))) Removed.Add(key);
        Removed.Sort();
    }

    private void Set(double key, double speed)
    {
        if (speed == 1) Speeds.Remove(key);
        else Speeds[key] = speed;
    }

    /// <summary>The split the piece holding a time starts at, or 0.</summary>
    private double KeyAt(double time) => Splits.LastOrDefault(s => s <= time);

    /// <summary>The key of the segment whose start is nearest to a time.</summary>
    private double? SegmentKey(double start, double duration)
        => Segments(duration).OrderBy(s => Math.Abs(s.Start - start)).Select(s => (double?)KeyAt(s.Start)).FirstOrDefault();

    /// <summary>Splits at both ends of a span and gives the keys of the pieces inside it.</summary>
    private List<double> Span(double start, double end, double duration)
    {
        Split(start, duration);
        Split(end, duration);
        return [.. Splits.Prepend(0).Where(k => k >= start - 1e-6 && k < end - 1e-6)];
    }
}
