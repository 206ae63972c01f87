namespace TorveTra.Model;

/// <summary>Where a block sits up and down the frame.</summary>
public enum TextVertical
{
    Top,
    Center,
    Bottom,
}
