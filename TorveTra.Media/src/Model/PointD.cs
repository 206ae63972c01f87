namespace TorveTra.Model;

/// <summary>A point, in pixels or fractions as the caller uses it.</summary>
public readonly record struct PointD(double X, double Y)
{
    public static PointD Zero => default;

    public double DistanceTo(PointD other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}
