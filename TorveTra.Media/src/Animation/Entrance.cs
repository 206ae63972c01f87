namespace TorveTra.Animation;

/// <summary>How a card or a callout comes on screen. None simply shows it.</summary>
public enum Entrance
{
    None,
    /// <summary>Small squares of it show one by one, in no order.</summary>
    Dissolve,
    /// <summary>Its tiles fly in from around it, turning, and settle into place.</summary>
    Mosaic,
    /// <summary>It turns over from a white back, and a ring spreads from it.</summary>
    Flip,
    /// <summary>A scan line draws it down over a cyan hologram of itself.</summary>
    Hologram,
    /// <summary>It shows behind a white flash that fades.</summary>
    Flash,
}

/// <summary>How long the entrances take.</summary>
public static class Entrances
{
    /// <summary>The entrance's length in seconds for something on screen <paramref name="length"/>
    /// seconds: its own length, or half of what it is on for where that is shorter; none for None.</summary>
    public static double Duration(Entrance entrance, double length) => Math.Min(entrance switch
    {
        Entrance.None => 0,
        Entrance.Mosaic => 0.8,
        Entrance.Flip => 0.7,
        Entrance.Hologram => 0.9,
        Entrance.Flash => 0.45,
        _ => 0.6,
    }, Math.Max(length, 0) / 2);
}
