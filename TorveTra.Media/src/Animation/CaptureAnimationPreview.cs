using TorveTra.Model;

namespace TorveTra.Animation;

/// <summary>
/// The settings' preview of a capture animation over the 800 × 500 sample desktop: three scenes in a
/// loop, an area dragged with the crosshair, the window picked with the hand and the whole screen taken
/// on a click. In each the pointer travels to its place, the scene does its part, the capture moves,
/// and its card rests until the next one lands.
/// </summary>
public static class CaptureAnimationPreview
{
    /// <summary>Seconds for the pointer to travel, for the scene's part before the capture, and for the rest after its motion.</summary>
    private const double Reach = 0.8, Act = 0.8, Rest = 1.2;

    /// <summary>The pointer's spring rate per second, critically damped.</summary>
    private const double Spring = 14;

    /// <summary>Where the pointer goes in each scene: the area's corner, the window's caption, the Share button.</summary>
    private static readonly PointD[] s_places = [new(176, 136), new(400, 75), new(604, 109)];

    /// <summary>The corner the area is dragged to.</summary>
    private static readonly PointD s_dragTo = new(624, 288);

    /// <summary>The sample window, in the desktop's pixels.</summary>
    public static MotionRect Window { get; } = new(161, 61, 478, 373);

    public enum Pointer { Crosshair, Hand }

    /// <summary>
    /// One moment of the preview: the capture's progress (null while none moves), the scene whose card
    /// rests (-1 for none), the scene under way, the area being dragged, how strongly the window is
    /// marked (0 to 1), and the pointer.
    /// </summary>
    public readonly record struct Moment(double? Motion, int Resting, int Scene, MotionRect? Selection, double Highlight, PointD? PointerAt, Pointer PointerKind);

    /// <summary>What <paramref name="scene"/> captures, in the desktop's pixels.</summary>
    public static MotionRect Source(int scene) => scene switch
    {
        0 => MotionRect.FromEdges(s_places[0].X, s_places[0].Y, s_dragTo.X, s_dragTo.Y),
        1 => Window,
        _ => new(0, 0, 800, 500),
    };

    /// <summary>The preview <paramref name="seconds"/> after it started, with captures that move for <paramref name="duration"/> seconds.</summary>
    public static Moment At(double seconds, double duration)
    {
        var length = Reach + Act + duration + Rest;
        var loop = Math.Floor(seconds / (3 * length));
        var time = seconds - loop * 3 * length;
        var scene = Math.Min(2, (int)(time / length));
        var at = time - scene * length;
        const double taken = Reach + Act;
        double? motion = at >= taken && at < taken + duration ? (at - taken) / duration : null;
        // Until this scene's capture lands, the one before rests; the first capture has none before it.
        var resting = at >= taken + duration ? scene : scene > 0 ? scene - 1 : loop > 0 ? 2 : -1;
        var pointer = PointerAt(time, length);
        MotionRect? selection = scene == 0 && at >= Reach && at < taken
            ? MotionRect.FromEdges(Math.Min(s_places[0].X, pointer.X), Math.Min(s_places[0].Y, pointer.Y), Math.Max(s_places[0].X, pointer.X), Math.Max(s_places[0].Y, pointer.Y))
            : null;
        var highlight = scene == 1 && at < taken ? Easing.Smoother((at - Reach) / 0.3) : 0;
        return new(motion, resting, scene, selection, highlight, pointer, scene == 0 ? Pointer.Crosshair : Pointer.Hand);
    }

    /// <summary>
    /// The pointer <paramref name="time"/> into the loop: a critically damped spring that follows each new
    /// place from where the last scene left it, exactly at its place once within a twentieth of a pixel.
    /// </summary>
    private static PointD PointerAt(double time, double length)
    {
        (double From, PointD To)[] moves = [(0, s_places[0]), (Reach, s_dragTo), (length, s_places[1]), (2 * length, s_places[2])];
        var target = s_places[2];
        double behindX = 0, behindY = 0;
        foreach (var (from, to) in moves)
        {
            if (time < from) break;
            // The part of this step still to go.
            var left = (1 + Spring * (time - from)) * Math.Exp(-Spring * (time - from));
            behindX += (to.X - target.X) * left;
            behindY += (to.Y - target.Y) * left;
            target = to;
        }
        return Math.Abs(behindX) < 0.05 && Math.Abs(behindY) < 0.05 ? target : new(target.X - behindX, target.Y - behindY);
    }
}
