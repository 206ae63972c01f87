namespace TorveTra.Media.Rendering;

/// <summary>How a text is shown word by word.</summary>
public enum TextKinetic
{
    /// <summary>
    /// Each word appears on its own.
    /// </summary>
    Words,
    Panel,
    Underline,
    Marker,
}
