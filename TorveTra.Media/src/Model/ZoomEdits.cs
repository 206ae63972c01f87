namespace TorveTra.Model;

/// <summary>The editor's changes to the list of zooms. Zooms never overlap and stay inside the
/// recording; a change with no room for it leaves the zoom where it was.</summary>
public static partial class ZoomEdits
{
    /// <summary>The shortest a zoom can be made, in seconds.</summary>
    public const double Shortest = 0.5;

    /// <summary>How long an added zoom is, where there is room.</summary>
    public const double Length = 3;

    public enum Edge
    {
        Start,
        End,
    }

    /// <summary>The zooms with one moved by <paramref name="offset"/> seconds, as far as its
    /// neighbours and the recording let it go.</summary>
    public static List<ZoomEdit> Moving(List<ZoomEdit> zooms, Guid id, double offset, double duration)
    {
        if (zooms.FirstOrDefault(z => z.Id == id) is not { } zoom) return zooms;

        var (lowest, highest) = Room(zooms, zoom, duration);
        var length = zoom.End - zoom.Start;
        var start = Math.Clamp(zoom.Start + offset, lowest, Math.Max(lowest, highest - length));
        return Replaced(zooms, zoom with { Start = start, End = start + length });
    }

    /// <summary>The zooms with one edge of one put at a time, kept off its neighbours and at
    /// least <see cref="Shortest"/> long.</summary>
    public static List<ZoomEdit> Resizing(List<ZoomEdit> zooms, Guid id, Edge edge, double time, double duration)
    {
        if (zooms.FirstOrDefault(z => z.Id == id) is not { } zoom) return zooms;

        var (lowest, highest) = Room(zooms, zoom, duration);
        var resized = edge == Edge.Start
            ? zoom with { Start = Math.Clamp(time, lowest, Math.Max(lowest, zoom.End - Shortest)) }
            : zoom with { End = Math.Clamp(time, Math.Min(highest, zoom.Start + Shortest), highest) };
        return Replaced(zooms, resized);
    }

    /// <summary>A new zoom at a time, <see cref="Length"/> long where the gap it falls in allows,
    /// or null when the time is in a zoom or the gap is shorter than <see cref="Shortest"/>.</summary>
    public static ZoomEdit? Adding(double time, List<ZoomEdit> zooms, double duration)
    {
        if (time < 0 || time > duration || zooms.Any(z => time > z.Start && time < z.End)) return null;

        var lowest = zooms.Where(z => z.End <= time).Select(z => z.End).DefaultIfEmpty(0).Max();
        var highest = zooms.Where(z => z.Start >= time).Select(z => z.Start).DefaultIfEmpty(duration).Min();
        var length = Math.Min(Length, highest - lowest);
        if (length < Shortest) return null;

        var start = Math.Clamp(time, lowest, highest - length);
        return new ZoomEdit { Start = start, End = start + length };
    }

    /// <summary>From where to where a zoom may reach: the ends of the zooms either side of it, or
    /// of the recording.</summary>
    private static (double Lowest, double Highest) Room(List<ZoomEdit> zooms, ZoomEdit zoom, double duration)
    {
        var others = zooms.Where(z => z.Id != zoom.Id).ToList();
        var lowest = others.Where(z => z.Start < zoom.Start).Select(z => z.End).DefaultIfEmpty(0).Max();
        var highest = others.Where(z => z.Start >= zoom.Start).Select(z => z.Start).DefaultIfEmpty(duration).Min();
        return (Math.Max(lowest, 0), Math.Min(highest, duration));
    }

    private static List<ZoomEdit> Replaced(List<ZoomEdit> zooms, ZoomEdit zoom)
        => [.. zooms.Select(z => z.Id == zoom.Id ? zoom : z).OrderBy(z => z.Start)];
}
