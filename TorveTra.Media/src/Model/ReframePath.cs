namespace TorveTra.Model;

/// <summary>
/// Where a reframed frame is centred on the screen over time, as fractions of the screen. The
/// keyframes hold it where the editor put it; between them it glides from one to the next, or,
/// when it follows, it keeps the pointer in view, coming back to each keyframe near its time.
/// The Window it shows always stays on the screen.
/// </summary>
public sealed class ReframePath
{
    /// <summary>How many positions a second a following path keeps.</summary>
    public const double Rate = 30;

    /// <summary>How far from a keyframe, in seconds, a following path comes back to it.</summary>
    public const double KeyReach = 1.5;

    /// <summary>How much of the window the pointer may cross before the frame moves after it.</summary>
    public const double Slack = 0.6;

    /// <summary>How closely the frame glides after the pointer: the stiffness of its spring.</summary>
    public const double Stiffness = 3;

    private readonly IReadOnlyList<FrameKeyframe> _keyframes;
    private readonly FocusPoint[]? _followed;

    public ReframePath(SizeD window, double duration, Func<double, FocusPoint?> pointer, IReadOnlyList<FrameKeyframe> keyframes, bool follows)
    {
        Window = window;
        _keyframes = [.. keyframes.OrderBy(k => k.Time)];
        if (follows) _followed = Follow(duration, pointer);
    }

    /// <summary>The part of the screen the frame shows, as fractions of the screen.</summary>
    public SizeD Window { get; }

    /// <summary>The centre of the frame at a source time.</summary>
    public FocusPoint Position(double time)
    {
        var keyed = Keyed(time);
        if (_followed is null) return Clamp(keyed ?? FocusPoint.Center);

        var at = Math.Clamp(time * Rate, 0, _followed.Length - 1);
        int i = (int)at, j = Math.Min(i + 1, _followed.Length - 1);
        var followed = Mix(_followed[i], _followed[j], at - i);
        if (keyed is not { } key) return Clamp(followed);

        var near = _keyframes.Min(k => Math.Abs(k.Time - time));
        return Clamp(Mix(followed, key, Easing.Smoother(1 - near / KeyReach)));
    }

    /// <summary>The nearest centre that keeps the window on the screen.</summary>
    public FocusPoint Clamp(FocusPoint center)
    {
        double halfX = Math.Min(Window.Width, 1) / 2, halfY = Math.Min(Window.Height, 1) / 2;
        return new(Math.Clamp(center.X, halfX, 1 - halfX), Math.Clamp(center.Y, halfY, 1 - halfY));
    }

    /// <summary>Where the keyframes put the centre: eased from one to the next, held before the
    /// first and after the last; null without keyframes.</summary>
    private FocusPoint? Keyed(double time)
    {
        if (_keyframes.Count == 0) return null;
        var next = _keyframes.FirstOrDefault(k => k.Time > time);
        var last = _keyframes.LastOrDefault(k => k.Time <= time);
        if (last is null || next is null) return Point(last ?? next!);
        return Mix(Point(last), Point(next), Easing.Smoother((time - last.Time) / (next.Time - last.Time)));
    }

    /// <summary>The centre that keeps the pointer within the middle of the window, moving only
    /// when it leaves that and gliding there on a spring; it stays put while the pointer is unseen.</summary>
    private FocusPoint[] Follow(double duration, Func<double, FocusPoint?> pointer)
    {
        var count = (int)Math.Ceiling(Math.Max(duration, 0) * Rate) + 1;
        var path = new FocusPoint[count];
        var goal = Clamp(pointer(0) ?? FocusPoint.Center);
        double x = goal.X, y = goal.Y, vx = 0, vy = 0, dt = 1 / Rate, decay = Math.Exp(-Stiffness * dt);
        double slackX = Window.Width * Slack / 2, slackY = Window.Height * Slack / 2;

        for (var i = 0; i < count; i++)
        {
            if (pointer(i / Rate) is { } seen)
            {
                goal = Clamp(new(Math.Clamp(goal.X, seen.X - slackX, seen.X + slackX), Math.Clamp(goal.Y, seen.Y - slackY, seen.Y + slackY)));
            }

            (x, vx) = Step(x, vx, goal.X);
            (y, vy) = Step(y, vy, goal.Y);
            path[i] = new(x, y);
        }

        return path;

        // One step of a critically damped spring towards the goal, solved exactly.
        (double, double) Step(double at, double speed, double target)
        {
            var off = at - target;
            var pull = speed + Stiffness * off;
            return (target + (off + pull * dt) * decay, (speed - Stiffness * pull * dt) * decay);
        }
    }

    private static FocusPoint Point(FrameKeyframe key) => new(key.X, key.Y);

    private static FocusPoint Mix(FocusPoint a, FocusPoint b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
}
