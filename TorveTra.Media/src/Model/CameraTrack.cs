namespace TorveTra.Model;

/// <summary>
/// How the camera moves through the recording: at rest it shows the whole frame, or with a
/// framing a part of the screen on its path; each zoom takes it in towards its focus, turned by
/// the zoom effect as far as its strength (0 to 1) allows.
/// </summary>
public sealed class CameraTrack(IReadOnlyList<ZoomSegment> segments, ZoomEffect effect, double strength, Framing? framing)
{
    /// <summary>How far the effects turn the picture at full strength, in degrees.</summary>
    public const double MostRoll = 6, MostYaw = 14, MostPitch = 10;

    public IReadOnlyList<ZoomSegment> Segments { get; } = segments;
    public ZoomEffect Effect { get; } = effect;
    public double Strength { get; } = strength;
    public Framing? Framing { get; } = framing;

    /// <summary>The camera at a source time.</summary>
    public CameraState State(double time)
    {
        var rest = Framing?.Path.Position(time) ?? FocusPoint.Center;
        var scale = Framing?.BaseScale ?? 1;
        if (Segments.FirstOrDefault(s => s.Contains(time)) is not { } zoom) return new(scale, rest);

        var amount = zoom.Amount(time);
        var target = zoom.FocusAt(time);
        var focus = new FocusPoint(rest.X + (target.X - rest.X) * amount, rest.Y + (target.Y - rest.Y) * amount);
        var turn = amount * Math.Clamp(Strength, 0, 1);
        return Effect switch
        {
            ZoomEffect.Roll => new(scale * (1 + (zoom.Scale - 1) * amount), focus, Roll: MostRoll * turn),
            ZoomEffect.Isometric => new(scale * (1 + (zoom.Scale - 1) * amount), focus, Yaw: -MostYaw * turn, Pitch: MostPitch * turn),
            _ => new(scale * (1 + (zoom.Scale - 1) * amount), focus),
        };
    }
}
