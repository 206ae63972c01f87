using TorveTra.Model;

namespace TorveTra.Projects;

/// <summary>A window in a snapshot: the number the log knows it by all through the recording, and
/// where it stood in fractions of the video.</summary>
public sealed record LoggedWindow(int Id, RectD Rect);

/// <summary>The windows on the recorded display at one moment, frontmost first.</summary>
public sealed record WindowSnapshot(double Time, List<LoggedWindow> Windows)
{
    public LoggedWindow? Find(int id) => Windows.Find(w => w.Id == id);
}

/// <summary>
/// Where the windows on a recorded display stood while it recorded, so a hidden area can follow a
/// window without the video being read.
/// </summary>
public sealed class WindowLog
{
    /// <summary>How long before a window's next logged place the box still holds its last one:
    /// windows jump from snapshot to snapshot.</summary>
    private const double Jump = 0.001;

    /// <summary>In time order; each holds until the next.</summary>
    public List<WindowSnapshot> Snapshots { get; set; } = [];

    /// <summary>The log of a session whose video began at origin and runs for duration, from the
    /// snapshots the session took in seconds on the recording clock. Pauses are taken out.</summary>
    public static WindowLog Aligned(IEnumerable<WindowSnapshot> snapshots, double origin, double duration, PauseTimeline pauses)
        => new() { Snapshots = pauses.Aligned(snapshots, s => s.Time, (s, t) => s with { Time = t }, origin, duration, true) };

    /// <summary>The snapshot that holds at a time: the last one taken by then, or before any the
    /// first one.</summary>
    public WindowSnapshot? At(double time)
    {
        // The first snapshot after the time, found by halving.
        int low = 0, high = Snapshots.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (Snapshots[middle].Time <= time) low = middle + 1; else high = middle;
        }
        return low > 0 ? Snapshots[low - 1] : Snapshots.FirstOrDefault();
    }

    /// <summary>The frontmost window that holds the middle of the box at a time.</summary>
    public int? WindowUnder(RectD box, double time) => At(time)?.Windows.Find(w => w.Rect.Contains(box.Center))?.Id;

    /// <summary>
    /// The path of a box riding on a window from start to end, and the spans the window was not in
    /// the log (closed, hidden or gone from the display). Each seed sets where the box sits on the
    /// window from its time on, the first one also before; the box keeps its size. Where the window
    /// is missing, the box holds its last place, or before any its seed's.
    /// </summary>
    public (List<BlurBox> Path, List<LostSpan> Lost) Track(int window, IReadOnlyList<BlurBox> seeds, double start, double end)
    {
        (start, end) = (Math.Min(start, end), Math.Max(start, end));
        var path = new List<BlurBox>();
        var lost = new List<LostSpan>();
        double? missing = null;
        var times = Snapshots.Select(s => s.Time).Concat(seeds.Select(s => s.Time))
            .Where(t => t > start && t < end).Append(start).Append(end).Distinct().Order();
        foreach (var time in times)
        {
            var seed = seeds.LastOrDefault(s => s.Time <= time) ?? seeds[0];
            if (At(seed.Time)?.Find(window) is not { } then || At(time)?.Find(window) is not { } now)
            {
                missing ??= time;
                // The path still reaches over the whole span: from the seed's own place, to the end.
                if (path.Count == 0 || time == end) path.Add(BlurBox.At(time, path.Count == 0 ? seed.Rect : path[^1].Rect));
                continue;
            }
            if (missing is { } from) lost.Add(new(from, time));
            missing = null;
            var rect = seed.Rect with { X = seed.Rect.X + now.Rect.X - then.Rect.X, Y = seed.Rect.Y + now.Rect.Y - then.Rect.Y };
            if (path.Count > 0 && path[^1].Rect != rect) path.Add(BlurBox.At(Math.Max(path[^1].Time, time - Jump), path[^1].Rect));
            path.Add(BlurBox.At(time, rect));
        }
        if (missing is { } since) lost.Add(new(since, end));
        return (BlurFollow.Simplified(path), lost);
    }
}
