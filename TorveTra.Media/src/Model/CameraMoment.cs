namespace TorveTra.Model;

/// <summary>A stretch of source time in which the camera is shown another way.</summary>
public sealed record CameraMoment
{
    /// <summary>How long a new moment lasts, in seconds.</summary>
    public const double Length = 4;

    public Guid Id { get; init; } = Guid.NewGuid();
    public CameraLayout Layout { get; init; }
    public double Start { get; init; }
    public double End { get; init; }

    /// <summary>A moment from a source time, as long as the recording leaves room for.</summary>
    public static CameraMoment New(CameraLayout layout, double time, double duration)
    {
        var start = Math.Clamp(time, 0, Math.Max(duration - Length, 0));
        return new() { Layout = layout, Start = start, End = Math.Min(start + Length, duration) };
    }

    /// <summary>
    /// The moments held inside the recording, in time order, with any that come to nothing left
    /// out; where two overlap, the earlier ends as the later starts.
    /// </summary>
    public static List<CameraMoment> Normalized(IEnumerable<CameraMoment> moments, double duration)
    {
        var held = moments
            .Select(m => m with { Start = Math.Clamp(Math.Min(m.Start, m.End), 0, duration), End = Math.Clamp(Math.Max(m.Start, m.End), 0, duration) })
            .OrderBy(m => m.Start)
            .ToList();

        for (var i = 0; i < held.Count - 1; i++)
        {
            if (held[i].End > held[i + 1].Start) held[i] = held[i] with { End = held[i + 1].Start };
        }

        return held.Where(m => m.End > m.Start).ToList();
    }
}
