namespace TorveTra.Model;

/// <summary>Easing curves for motion.</summary>
public static class Easing
{
    /// <summary>Smootherstep: 0 at and before 0, 1 at and after 1, with no speed at either end.</summary>
    public static double Smoother(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * t * (t * (t * 6 - 15) + 10);
    }
}
