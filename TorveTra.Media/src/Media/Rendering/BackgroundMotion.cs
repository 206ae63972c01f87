namespace TorveTra.Media.Rendering;

using TorveTra.Model;

/// <summary>
/// The slow motions of the ambient background, as functions of the time they are shown at.
/// </summary>
public static class BackgroundMotion
{
    /// <summary>
    /// The largest enlargement the zoom uses.
    /// </summary>
    public const double LargestZoom = 1.06;

    /// <summary>How far the point of aim sways at the given time.</summary>
    public static double Swing(double time) =>
        20 * Math.Sin(2 * Math.PI * time / 26.0);

    /// <summary>
    /// Where the wash is focused, as fractions of the picture.
    /// </summary>
    /// <remarks>
    /// The horizontal and vertical parts move at periods of 37s and 29s.
    /// </remarks>
    public static PointD Light(double time) =>
        new(0.5 + 0.32 * Math.Sin(2 * Math.PI * time / 37.0 + 0.6),
            1 - (0.55 + 0.20 * Math.Sin(2 * Math.PI * time / 29.0 + 2.1)));

    /// <summary>
    /// A whole-picture zoom and drift, for a recording.
    /// </summary>
    /// <remarks>
    /// The zoom stays within <see cref="LargestZoom"/> and the offset drifts sinusoidally within the room
    /// the zoom leaves.
    /// </remarks>
    public static (double Zoom, PointD Offset) KenBurns(double time)
    {
        // The zoom is 1 at t = 0, 1.06 at t = 15 because cos π = −1, and 1 again at t = 30.
        double zoom = 1 + (LargestZoom - 1) * (1 - Math.Cos(2 * Math.PI * time / 30.0)) / 2;
        // Half the zoom's extra size gives the room, which is 0.03 at full zoom. The drifts reach
        // 0.024 and 0.015 at most, so they always stay inside it.
        double room = (zoom - 1) / 2;
        return (zoom, new PointD(
            room * 0.8 * Math.Sin(2 * Math.PI * time / 60.0),
            -room * 0.5 * Math.Sin(2 * Math.PI * time / 45.0 + 0.8)));
    }
}
