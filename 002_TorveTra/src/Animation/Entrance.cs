namespace TorveTra.Animation;

/// <summary>How a card or a callout comes on screen. None simply shows it.</summary>
public enum Entrance
{
    None,
    Dissolve,
    Mosaic,
}
