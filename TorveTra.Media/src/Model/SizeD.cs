namespace TorveTra.Model;

/// <summary>A width and a height, in pixels or fractions as the caller uses them.</summary>
public readonly record struct SizeD(double Width, double Height);
