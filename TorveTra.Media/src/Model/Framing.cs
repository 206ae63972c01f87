namespace TorveTra.Model;

/// <summary>
/// How a frame too unlike the screen in shape shows it: enlarged by BaseScale so the screen fills
/// the frame, showing the part of it the path moves to.
/// </summary>
public sealed record Framing(double BaseScale, ReframePath Path)
{
    /// <summary>The frame is fitted when it would take this much enlarging for the screen to fill it.</summary>
    public const double Fitted = 1.5;

    /// <summary>How much the screen, at its size in the frame, must be enlarged to fill the frame;
    /// null while it already fills most of it.</summary>
    public static double? BaseScaleFor(SizeD screen, SizeD frame)
    {
        if (!(screen.Width > 0 && screen.Height > 0)) return null;
        var scale = Math.Max(frame.Width / screen.Width, frame.Height / screen.Height);
        return scale >= Fitted ? scale : null;
    }

    /// <summary>The part of the screen the frame shows at a scale, as fractions of the screen.</summary>
    public static SizeD WindowFor(SizeD screen, SizeD frame, double scale)
        => new(Math.Min(frame.Width / scale / screen.Width, 1), Math.Min(frame.Height / scale / screen.Height, 1));
}
