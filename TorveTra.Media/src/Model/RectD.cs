namespace TorveTra.Model;

/// <summary>
/// A rectangle, in pixels or in fractions of a frame as the caller uses it. A width or height of
/// zero or less is empty.
/// </summary>
public record struct RectD(double X, double Y, double Width, double Height)
{
    public readonly double MinX => X;
    public readonly double MinY => Y;
    public readonly double MaxX => X + Width;
    public readonly double MaxY => Y + Height;
    public readonly double MidX => X + Width / 2;
    public readonly double MidY => Y + Height / 2;
    public readonly SizeD Size => new(Width, Height);
    public readonly PointD Center => new(MidX, MidY);
    public readonly bool IsEmpty => !(Width > 0 && Height > 0);

    public readonly bool Contains(PointD point) => point.X >= X && point.X <= MaxX && point.Y >= Y && point.Y <= MaxY;

    /// <summary>The overlap of the two; empty (zero size) where they don't meet.</summary>
    public readonly RectD Intersect(RectD other)
    {
        double left = Math.Max(X, other.X), top = Math.Max(Y, other.Y);
        double right = Math.Min(MaxX, other.MaxX), bottom = Math.Min(MaxY, other.MaxY);
        return right > left && bottom > top ? new(left, top, right - left, bottom - top) : new(left, top, 0, 0);
    }

    /// <summary>Moves every edge inward by dx and dy; negative values grow the rectangle.</summary>
    public readonly RectD Inset(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);

    /// <summary>The smallest rectangle of whole pixels that holds this one.</summary>
    public readonly RectD Integral()
    {
        double left = Math.Floor(X), top = Math.Floor(Y);
        return new(left, top, Math.Ceiling(MaxX) - left, Math.Ceiling(MaxY) - top);
    }
}
