namespace TorveTra.Model;

/// <summary>Where a block sits across the frame, and how its lines align.</summary>
public enum TextHorizontal
{
    Leading,
    Center,
    Right,
}
