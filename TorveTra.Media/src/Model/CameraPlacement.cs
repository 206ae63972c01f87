namespace TorveTra.Model;

/// <summary>
/// Where the camera bubble sits over time: at the style's own place, or, where it moves out of the
/// way, at the other corners in turn whenever the pointer or a zoom's focus is coming under it,
/// gliding between them and going back home once home has been clear a while.
/// </summary>
public sealed class CameraPlacement
{
    /// <summary>How often the plan looks at what the frame shows, in seconds.</summary>
    public const double Step = 0.25;

    /// <summary>How long a move takes.</summary>
    public const double Glide = 0.5;

    /// <summary>How far ahead the plan looks for what is coming under the bubble.</summary>
    public const double Ahead = 1;

    /// <summary>How long home must stay clear before the bubble goes back.</summary>
    public const double Settle = 2;

    /// <summary>A place in the frame: a corner, edge or the middle.</summary>
    public sealed record Place(TextHorizontal Horizontal, TextVertical Vertical)
    {
        public Place(ProjectStyle style) : this(style.CameraHorizontal, style.CameraVertical) { }
    }

    private readonly List<(double Time, Place Place)> _moves;

    private CameraPlacement(List<(double Time, Place Place)> moves) => _moves = moves;

    /// <summary>The bubble at one place all the time.</summary>
    public static CameraPlacement Fixed(Place place) => new([(0, place)]);

    /// <summary>
    /// The moves that keep the bubble off the points <paramref name="occupied"/> gives at each
    /// source time (in output pixels), with a little room round it. Where every place is taken it
    /// stays where it is.
    /// </summary>
    public static CameraPlacement Plan(ProjectStyle style, SizeD size, double duration, Func<double, List<PointD>> occupied)
    {
        var home = new Place(style);
        var across = home.Horizontal == TextHorizontal.Leading ? TextHorizontal.Right : TextHorizontal.Leading;
        var flipped = home.Vertical == TextVertical.Top ? TextVertical.Bottom : TextVertical.Top;
        Place[] places = [home, home with { Horizontal = across }, home with { Vertical = flipped }, new(across, flipped)];

        var room = CameraBubbleGeometry.Margin * Math.Min(size.Width, size.Height);
        var areas = places.Select(p => CameraBubbleGeometry.Frame(style, size, p).Inset(-room, -room)).ToArray();
        var count = (int)Math.Ceiling(Math.Max(duration, 0) / Step) + 1;
        var taken = new bool[count, places.Length];
        for (var i = 0; i < count; i++)
        {
            var points = occupied(i * Step);
            for (var p = 0; p < places.Length; p++) taken[i, p] = points.Any(areas[p].Contains);
        }

        var moves = new List<(double Time, Place Place)> { (0, home) };
        var current = 0;
        for (var i = 0; i < count; i++)
        {
            var next = current;
            if (!Clear(current, i, Ahead))
                next = Enumerable.Range(0, places.Length).Where(p => Clear(p, i, Ahead)).DefaultIfEmpty(current).First();
            else if (current != 0 && Clear(0, i, Settle))
                next = 0;
            if (next == current) continue;

            current = next;
            if (i == 0) moves[0] = (0, places[next]);
            else moves.Add((i * Step, places[next]));
        }

        return new(moves);

        bool Clear(int place, int from, double seconds)
        {
            for (var i = from; i < count && i <= from + seconds / Step; i++)
                if (taken[i, place]) return false;
            return true;
        }
    }

    /// <summary>The bubble's frame at a source time, in output pixels, partway between two places
    /// while it glides.</summary>
    public RectD Frame(double time, ProjectStyle style, SizeD size)
    {
        var k = Math.Max(_moves.FindLastIndex(m => m.Time <= time), 0);
        var to = CameraBubbleGeometry.Frame(style, size, _moves[k].Place);
        if (k == 0 || time >= _moves[k].Time + Glide) return to;

        var from = CameraBubbleGeometry.Frame(style, size, _moves[k - 1].Place);
        var t = Easing.Smoother((time - _moves[k].Time) / Glide);
        return new(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t, to.Width, to.Height);
    }
}
