using TorveTra.Projects;

namespace TorveTra.Model;

/// <summary>
/// Where the pointer is drawn over the recording, as fractions of it. Without a stiffness it goes
/// where it was recorded; with one it follows that path on a critically damped spring, so a
/// stiffer track keeps closer and a softer one glides more.
/// </summary>
public sealed class CursorTrack
{
    /// <summary>How many positions a second the track keeps.</summary>
    public const double Rate = 120;

    private readonly PointerLog _log;
    private readonly double[]? _x, _y;

    public CursorTrack(PointerLog log, double duration, double? stiffness)
    {
        _log = log;
        if (stiffness is not { } omega || omega <= 0 || log.Samples.Count == 0) return;

        var count = (int)Math.Ceiling(Math.Max(duration, 0) * Rate) + 1;
        _x = new double[count];
        _y = new double[count];
        var (x, y) = Recorded(0)!.Value;
        double vx = 0, vy = 0, decay = Math.Exp(-omega / Rate);

        for (var i = 0; i < count; i++)
        {
            var (tx, ty) = Recorded(i / Rate)!.Value;
            (x, vx) = Step(x, vx, tx);
            (y, vy) = Step(y, vy, ty);
            _x[i] = x;
            _y[i] = y;
        }

        // One step of the spring towards a target held for the step, solved exactly.
        (double, double) Step(double at, double speed, double target)
        {
            var off = at - target;
            var pull = speed + omega * off;
            return (target + (off + pull / Rate) * decay, (speed - omega * pull / Rate) * decay);
        }
    }

    /// <summary>The stiffness for a smoothing of 0 to 1: none at 0, softer the more smoothing.</summary>
    public static double? StiffnessFor(double smoothing) => smoothing <= 0 ? null : 40 * Math.Pow(0.1, Math.Min(smoothing, 1));

    /// <summary>Where the pointer is at a source time, or null when nothing was recorded or it is
    /// off the recording.</summary>
    public FocusPoint? Position(double time)
    {
        if ((Smoothed(time) ?? Recorded(time)) is not { } at) return null;
        return at.X is >= 0 and <= 1 && at.Y is >= 0 and <= 1 ? new FocusPoint(at.X, at.Y) : null;
    }

    private (double X, double Y)? Smoothed(double time)
    {
        if (_x is null || _y is null) return null;
        var at = Math.Clamp(time * Rate, 0, _x.Length - 1);
        int i = (int)at, j = Math.Min(i + 1, _x.Length - 1);
        return (_x[i] + (_x[j] - _x[i]) * (at - i), _y[i] + (_y[j] - _y[i]) * (at - i));
    }

    /// <summary>The recorded position at a time, between two samples in a straight line.</summary>
    private (double X, double Y)? Recorded(double time)
    {
        var samples = _log.Samples;
        if (samples.Count == 0) return null;

        int low = 0, high = samples.Count - 1;
        if (time <= samples[0].Time) return (samples[0].X, samples[0].Y);
        if (time >= samples[high].Time) return (samples[high].X, samples[high].Y);
        while (high - low > 1)
        {
            var mid = (low + high) / 2;
            if (samples[mid].Time <= time) low = mid;
            else high = mid;
        }

        var a = samples[low];
        var b = samples[high];
        var f = b.Time > a.Time ? (time - a.Time) / (b.Time - a.Time) : 0;
        return (a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
    }
}
