namespace TorveTra.Animation;

/// <summary>
/// A rectangle in a motion: in pixels for boxes, in 0–1 fractions for a part of a picture. Left and
/// Top are X and Y; a negative size runs the other way, which a beam uses for its direction.
/// </summary>
public readonly record struct MotionRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    public static MotionRect FromEdges(double left, double top, double right, double bottom) => new(left, top, right - left, bottom - top);

    /// <summary>Moves every edge outward by <paramref name="by"/>; a negative value shrinks it.</summary>
    public MotionRect Inflate(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    public MotionRect Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);
}
