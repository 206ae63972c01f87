namespace TorveTra.Model;

/// <summary>
/// What a hidden area follows and where it was found. The request is the target, the window, the
/// anchor box and the keyframes; the path and the lost spans are what tracking made of it.
/// </summary>
public sealed record BlurFollow
{
    /// <summary>How far apart, as a fraction of the frame, a dropped point may be from where its
    /// neighbours put it.</summary>
    public const double PathTolerance = 0.001;

    public BlurTarget Target { get; init; }
    /// <summary>The logged window followed, for a window target.</summary>
    public int? Window { get; init; }
    /// <summary>The box the editor drew, and when; tracking walks out from it both ways.</summary>
    public required BlurBox Anchor { get; init; }
    /// <summary>Boxes the editor placed later, in time order; tracking starts again at each.</summary>
    public List<BlurBox> Keyframes { get; init; } = [];
    /// <summary>The tracked path in time order; empty until tracking has run.</summary>
    public List<BlurBox> Path { get; init; } = [];
    public List<LostSpan> Lost { get; init; } = [];

    /// <summary>The anchor and the keyframes, in time order.</summary>
    public IReadOnlyList<BlurBox> Seeds => [.. Keyframes.Append(Anchor).OrderBy(k => k.Time)];

    /// <summary>The follow as asked for an area shown from start to end: the anchor held inside
    /// that time and the keyframes outside it dropped.</summary>
    public BlurFollow Within(double start, double end) => this with
    {
        Anchor = Anchor with { Time = Math.Clamp(Anchor.Time, Math.Min(start, end), Math.Max(start, end)) },
        Keyframes = [.. Keyframes.Where(k => k.Time >= Math.Min(start, end) && k.Time <= Math.Max(start, end))],
    };

    /// <summary>Whether both ask for the same thing to be tracked, whatever either has tracked.</summary>
    public bool SameRequest(BlurFollow? other)
        => other is not null && Target == other.Target && Window == other.Window && Anchor == other.Anchor
           && Keyframes.SequenceEqual(other.Keyframes);

    /// <summary>Adds a keyframe, replacing any within <paramref name="within"/> seconds of it.</summary>
    public BlurFollow WithKeyframe(BlurBox box, double within = 1.0 / 120)
        => this with { Keyframes = [.. Keyframes.Where(k => Math.Abs(k.Time - box.Time) > within).Append(box).OrderBy(k => k.Time)] };

    /// <summary>Drops the keyframes within <paramref name="within"/> seconds of a time.</summary>
    public BlurFollow WithoutKeyframe(double time, double within)
        => this with { Keyframes = [.. Keyframes.Where(k => Math.Abs(k.Time - time) > within)] };

    /// <summary>Whether the tracked path reaches over the whole of start to end.</summary>
    public bool Covers(double start, double end)
        => Path.Count > 0 && Path[0].Time <= start + 0.001 && Path[^1].Time >= end - 0.001;

    /// <summary>Where the area is at a time: on the path, held at either end, or before tracking
    /// at the last seed placed by then.</summary>
    internal RectD At(double time)
    {
        if (Path.Count == 0) return (Seeds.LastOrDefault(s => s.Time <= time) ?? Anchor).Rect;

        var points = Path;
        if (time <= points[0].Time) return points[0].Rect;
        if (time >= points[^1].Time) return points[^1].Rect;

        // The first point at or after the time, found by halving.
        int low = 1, high = points.Count - 1;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (points[middle].Time < time) low = middle + 1; else high = middle;
        }

        return Between(points[low - 1], points[low], time);
    }

    /// <summary>
    /// The path without the points that the kept point before and the point after already give
    /// to within <see cref="PathTolerance"/>, so an area that stands still or moves steadily keeps
    /// its ends alone. A jump (a point a moment before a new place) is kept.
    /// </summary>
    public static List<BlurBox> Simplified(List<BlurBox> path)
    {
        if (path.Count < 3) return [.. path];

        var kept = new List<BlurBox> { path[0] };
        for (var i = 1; i < path.Count - 1; i++)
        {
            var line = Between(kept[^1], path[i + 1], path[i].Time);
            var rect = path[i].Rect;

            if (path[i + 1].Time <= kept[^1].Time
                || Math.Abs(line.X - rect.X) > PathTolerance || Math.Abs(line.Y - rect.Y) > PathTolerance
                || Math.Abs(line.Width - rect.Width) > PathTolerance || Math.Abs(line.Height - rect.Height) > PathTolerance)
            {
                kept.Add(path[i]);
            }
        }

        kept.Add(path[^1]);
        return kept;
    }

    private static RectD Between(BlurBox a, BlurBox b, double time)
    {
        if (b.Time <= a.Time) return b.Rect;
        var f = (time - a.Time) / (b.Time - a.Time);
        return new(a.Rect.X + (b.Rect.X - a.Rect.X) * f, a.Rect.Y + (b.Rect.Y - a.Rect.Y) * f,
            a.Rect.Width + (b.Rect.Width - a.Rect.Width) * f, a.Rect.Height + (b.Rect.Height - a.Rect.Height) * f);
    }
}
