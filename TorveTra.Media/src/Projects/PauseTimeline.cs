namespace TorveTra.Projects;

/// <summary>
/// The pauses of a session, in seconds on the recording clock. The video leaves them out, so the
/// logs taken on that clock are laid on the video through them.
/// </summary>
public sealed class PauseTimeline
{
    /// <summary>Each pause's start and end; a pause still going ends at infinity.</summary>
    private readonly List<(double Start, double End)> _pauses = [];

    public void PauseAt(double time) => _pauses.Add((time, double.PositiveInfinity));

    public void ResumeAt(double time)
    {
        if (_pauses.Count > 0 && double.IsPositiveInfinity(_pauses[^1].End)) _pauses[^1] = (_pauses[^1].Start, time);
    }

    /// <summary>The time spent paused before a moment; a pause still going counts up to it.</summary>
    public double PausedDuration(double at) => _pauses.Sum(p => Math.Max(0, Math.Min(p.End, at) - p.Start));

    /// <summary>The time from start to now spent recording. A moment within a pause gets the time
    /// the pause began at.</summary>
    public double ActiveDuration(double start, double now) => now - start - PausedDuration(now) + PausedDuration(start);

    /// <summary>
    /// Items timed on the recording clock, retimed in seconds of a video that began at origin and
    /// runs for duration, in time order. What comes after the end is dropped, and so is what comes
    /// before the start, except that for a state that holds (where the pointer is, which windows
    /// are open) the last one before the start holds from 0.
    /// </summary>
    internal List<T> Aligned<T>(IEnumerable<T> items, Func<T, double> time, Func<T, double, T> at,
        double origin, double duration, bool holds)
    {
        var kept = new List<T>();
        foreach (var item in items.OrderBy(time))
        {
            var t = ActiveDuration(origin, time(item));
            if (t > duration) break;
            if (t < 0)
            {
                if (!holds) continue;
                kept.Clear();
            }
            kept.Add(at(item, Math.Max(0, t)));
        }
        return kept;
    }
}
