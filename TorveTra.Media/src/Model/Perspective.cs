namespace TorveTra.Model;

/// <summary>Turns flat points in depth and sees them from in front.</summary>
public static class Perspective
{
    /// <summary>
    /// A point, given from the pivot it turns about, turned by yaw about the upright axis and then
    /// by pitch about the level one (both in degrees), as an eye at <paramref name="distance"/>
    /// in front of the pivot sees it. The pivot stays where it is.
    /// </summary>
    public static PointD Project(PointD point, double yaw, double pitch, double distance)
    {
        double a = yaw * Math.PI / 180, b = pitch * Math.PI / 180;
        var x = point.X * Math.Cos(a);
        var z = point.X * Math.Sin(a);
        var y = point.Y * Math.Cos(b) - z * Math.Sin(b);
        z = point.Y * Math.Sin(b) + z * Math.Cos(b);
        var seen = distance / Math.Max(distance + z, 1e-6);
        return new(x * seen, y * seen);
    }
}
