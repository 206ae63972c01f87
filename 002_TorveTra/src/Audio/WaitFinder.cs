namespace TorveTra.Audio;

/// <summary>Finds the stretches in which a recording only waits, to be played faster.</summary>
public static class WaitFinder
{
    /// <summary>The speed a wait of this many seconds plays at: about 2.5 s long, whole speeds from 2 to 8,
    /// so a 10 s wait plays at 4.</summary>
    public static double Speed(double length) => Math.Clamp(Math.Round(length / 2.5), 2, 8);
}
