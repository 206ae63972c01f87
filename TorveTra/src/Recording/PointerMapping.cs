using TorveTra.Model;

namespace TorveTra.Recording;

/// <summary>
/// Where the captured area stood on the desktop while a session recorded, and how far the video
/// shrinks it, so a desktop point at a moment finds its place on the video's unit square.
/// </summary>
public sealed class PointerMapping(int videoWidth, int videoHeight)
{
    /// <summary>The captured area from a moment on (seconds on the recording clock): its top left
    /// corner in desktop pixels, and the video's pixels to each of its pixels.</summary>
    public readonly record struct Area(double Time, int X, int Y, double Scale);

    /// <summary>In the order they were noted, which is time order.</summary>
    private readonly List<Area> _areas = [];

    /// <summary>Notes where the area is from <paramref name="time"/> on.</summary>
    public void Note(double time, int x, int y, double scale) => _areas.Add(new(time, x, y, scale));

    /// <summary>The area that held at a moment: the last one noted by then, or before any the first.</summary>
    public Area At(double time)
    {
        // The first note after the time, found by halving.
        int low = 0, high = _areas.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (_areas[middle].Time <= time) low = middle + 1; else high = middle;
        }
        return _areas[Math.Max(low - 1, 0)];
    }

    /// <summary>A desktop point at a moment, on the video's unit square: (0, 0) its top left
    /// corner, (1, 1) its bottom right. A point off the area falls outside 0..1.</summary>
    public PointD Map(double time, int x, int y)
    {
        var area = At(time);
        return new((x - area.X) * area.Scale / videoWidth, (y - area.Y) * area.Scale / videoHeight);
    }
}
