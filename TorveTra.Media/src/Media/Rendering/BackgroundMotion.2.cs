using TorveTra.Model;

namespace TorveTra.Media.Rendering;

/// <summary>
/// The background's motion, the same whatever it is: a Ken Burns drift, a swinging angle and a
/// wandering light. The preview and the export sample it frame for frame, so what the box shows
/// is what the movie holds.
/// </summary>
public static class BackgroundMotion
{
    /// <summary>The largest scale the Ken Burns drift reaches, once a 30-second cycle.</summary>
    public const double LargestZoom = 1.06;

    /// <summary>The camera's swing, in degrees each way, once a 26-second cycle.</summary>
    public static double Swing(double time) => 20 * Math.Sin(2 * Math.PI * time / 26);

    /// <summary>The light's focus as a share of the canvas, drifting once a 37-second cycle.</summary>
    public static PointD Light(double time) => new(
        0.5 + 0.32 * Math.Sin(2 * Math.PI * time / 37 + 0.6),
        1 - (0.55 + 0.2 * Math.Sin(2 * Math.PI * time / 29 + 2.1)));

    /// <summary>The scale and the shift of the Ken Burns drift, panning within the room the zoom leaves.</summary>
    public static (double Scale, PointD Pan) KenBurns(double time)
    {
        // The scale eases from 1 to LargestZoom and back over each 30 seconds, starting at 1 when
        // time is 0.
        var scale = 1 + (LargestZoom - 1) * (1 - Math.Cos(2 * Math.PI * time / 30)) / 2;
        // extra is half the growth, the room on each side that the zoom opens; at 1.06 that is
        // 0.03.
        var extra = (scale - 1) / 2;
        // The pans use 80 and 50 percent of that room on 60- and 45-second cycles, so the frame's
        // edge never shows.
        return (scale, new PointD(
            extra * 0.8 * Math.Sin(2 * Math.PI * time / 60),
            -extra * 0.5 * Math.Sin(2 * Math.PI * time / 45 + 0.8)));
    }
}
