namespace TorveTra.Model;

/// <summary>Where a reframed frame is centred at a source time, as fractions of the screen.</summary>
public sealed record FrameKeyframe
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public double Time { get; init; }
    public double X { get; init; }
    public double Y { get; init; }

    /// <summary>The keyframes held inside the recording and the screen, in time order.</summary>
    public static List<FrameKeyframe> Normalized(IEnumerable<FrameKeyframe> keyframes, double duration)
        => [.. keyframes
            .Select(k => k with { Time = Math.Clamp(k.Time, 0, duration), X = Math.Clamp(k.X, 0, 1), Y = Math.Clamp(k.Y, 0, 1) })
            .OrderBy(k => k.Time)];
}
