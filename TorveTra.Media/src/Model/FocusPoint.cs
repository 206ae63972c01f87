namespace TorveTra.Model;

/// <summary>A point of the recording as fractions of its width and height, 0 to 1.</summary>
public readonly record struct FocusPoint(double X, double Y)
{
    public static FocusPoint Center => new(0.5, 0.5);

    /// <summary>The point kept inside the frame.</summary>
    public FocusPoint Clamped() => new(Math.Clamp(X, 0, 1), Math.Clamp(Y, 0, 1));
}
