namespace TorveTra.Model;

/// <summary>How burned-in captions look: a plain box, the spoken word in bold colour, large
/// outlined words for vertical video, or the line revealed as it is said.</summary>
public enum CaptionStyle
{
    Plain,
    Bold,
    Shorts,
    Karaoke,
}
