namespace TorveTra.Model;

/// <summary>How a text comes on and lives on screen.</summary>
public enum TextAnimation
{
    None,
    Typewriter,
    WordsStaggered,
    Underline,
    Marker,
    FadePosition,
}
