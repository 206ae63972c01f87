using TorveTra.Projects;

namespace TorveTra.Model;

/// <summary>
/// Plans the zooms: from the clicks alone, or from the zooms the editor set. A zoom is in by
/// <see cref="Lead"/> before the click it is for and holds <see cref="Hold"/> after its last one;
/// a click that comes before it would have zoomed back out joins it, and it glides there when the
/// click is off the middle of what it shows.
/// </summary>
public static class ZoomPlanner
{
    public const double Lead = 0.4;
    public const double Hold = 1.8;

    /// <summary>How far off the focus a point may be, as a share of what the zoom shows, before
    /// the zoom glides to it.</summary>
    public const double Reach = 0.3;

    /// <summary>How often a zoom that follows the pointer looks again where it is, in seconds.</summary>
    public const double FollowStep = 1;

    /// <summary>The zooms the clicks make, in time order.</summary>
    public static List<ZoomSegment> Plan(IEnumerable<Click> clicks, double duration, ZoomSettings settings)
    {
        var segments = new List<ZoomSegment>();
        var t = settings.Transition;
        var group = new List<Click>();

        ZoomSegment Made(List<Click> run)
        {
            var inStart = Math.Clamp(run[0].Time - Lead - t, 0, Math.Max(duration - 2 * t, 0));
            var outEnd = Math.Min(Math.Max(run[^1].Time + Hold + t, inStart + 2 * t), duration);
            return Zoom(inStart, outEnd, settings.Depth, t, Point(run[0]),
                run.Skip(1).Select(c => (c.Time - Lead - ZoomSegment.Glide, Point(c))), run.Select(c => c.Time));
        }

        foreach (var click in clicks.OrderBy(c => c.Time))
        {
            if (group.Count > 0 && click.Time - Lead - t >= group[^1].Time + Hold + t)
            {
                segments.Add(Made(group));
                group = [];
            }

            group.Add(click);
        }

        if (group.Count > 0) segments.Add(Made(group));
        return segments;
    }

    /// <summary>
    /// One zoom for each the editor set, at its own depth or the settings'. It looks where the
    /// editor aimed it; else at the clicks inside it; else where the pointer goes.
    /// </summary>
    public static List<ZoomSegment> Segments(List<ZoomEdit> zooms, IEnumerable<Click> clicks, Func<double, FocusPoint?> pointer,
        double duration, ZoomSettings settings)
    {
        var all = clicks.OrderBy(c => c.Time).ToList();
        var segments = new List<ZoomSegment>();

        foreach (var zoom in zooms.OrderBy(z => z.Start))
        {
            var start = Math.Clamp(zoom.Start, 0, duration);
            var end = Math.Clamp(zoom.End, start, duration);
            if (end <= start) continue;

            var t = Math.Min(settings.Transition, (end - start) / 2);
            var inside = all.Where(c => c.Time >= start && c.Time <= end).ToList();
            var scale = zoom.Depth ?? settings.Depth;
            var times = inside.Select(c => c.Time);

            if (zoom.Focus is { } focus)
                segments.Add(Zoom(start, end, scale, t, focus, [], times));
            else if (inside.Count > 0)
                segments.Add(Zoom(start, end, scale, t, Point(inside[0]), inside.Skip(1).Select(c => (c.Time - Lead - ZoomSegment.Glide, Point(c))), times));
            else
            {
                var steps = new List<(double, FocusPoint)>();
                for (var at = start + t + FollowStep; at < end - t; at += FollowStep)
                    if (pointer(at) is { } seen) steps.Add((at, seen));
                segments.Add(Zoom(start, end, scale, t, pointer(start + t) ?? FocusPoint.Center, steps, times));
            }
        }

        return segments;
    }

    private static ZoomSegment Zoom(double start, double end, double scale, double transition, FocusPoint focus,
        IEnumerable<(double Time, FocusPoint Point)> moves, IEnumerable<double> clicks)
    {
        var t = Math.Min(transition, (end - start) / 2);
        var pans = new List<ZoomSegment.Pan>();
        var current = focus;
        foreach (var (time, point) in moves)
        {
            if (Math.Abs(point.X - current.X) <= Reach / scale && Math.Abs(point.Y - current.Y) <= Reach / scale) continue;
            pans.Add(new(Math.Max(time, pans.Count > 0 ? pans[^1].Time : start + t), point));
            current = point;
        }

        return new(start, start + t, end - t, end, scale, focus, pans, [.. clicks]);
    }

    private static FocusPoint Point(Click click) => new FocusPoint(click.X, click.Y).Clamped();
}
