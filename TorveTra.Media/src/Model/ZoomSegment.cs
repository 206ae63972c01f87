namespace TorveTra.Model;

/// <summary>
/// One zoom as it plays, in source seconds: it zooms in from ZoomInStart to ZoomInEnd, holds at
/// Scale and zooms back out from ZoomOutStart to ZoomOutEnd. It looks at Focus, then glides to
/// each pan in turn; ClickTimes are the clicks it was made for.
/// </summary>
public sealed record ZoomSegment(double ZoomInStart, double ZoomInEnd, double ZoomOutStart, double ZoomOutEnd,
    double Scale, FocusPoint Focus, IReadOnlyList<ZoomSegment.Pan> Pans, IReadOnlyList<double> ClickTimes)
{
    /// <summary>How long a glide to a pan takes, in seconds.</summary>
    public const double Glide = 0.6;

    /// <summary>A glide to another point, beginning at a time.</summary>
    public readonly record struct Pan(double Time, FocusPoint Focus);

    public bool Contains(double time) => time >= ZoomInStart && time < ZoomOutEnd;

    /// <summary>How far in the zoom is at a time: 0 outside it, 1 while it holds, eased between.</summary>
    public double Amount(double time)
    {
        if (time <= ZoomInStart || time >= ZoomOutEnd) return 0;
        if (time < ZoomInEnd) return Easing.Smoother((time - ZoomInStart) / (ZoomInEnd - ZoomInStart));
        if (time <= ZoomOutStart) return 1;
        return 1 - Easing.Smoother((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));
    }

    /// <summary>Where the zoom looks at a time, each pan taking <paramref name="settle"/> seconds
    /// to reach; 0 jumps to it.</summary>
    public FocusPoint FocusAt(double time, double settle = Glide)
    {
        var focus = Focus;
        foreach (var pan in Pans.Where(p => p.Time <= time))
        {
            var t = settle > 0 ? Easing.Smoother((time - pan.Time) / settle) : 1;
            focus = new(focus.X + (pan.Focus.X - focus.X) * t, focus.Y + (pan.Focus.Y - focus.Y) * t);
        }

        return focus;
    }
}
