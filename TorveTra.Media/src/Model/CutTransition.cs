namespace TorveTra.Model;

/// <summary>How one part of the video gives way to the next at a cut. Cut is a hard cut; Slide
/// moves both pictures across.</summary>
public enum CutTransition
{
    Cut,
    Crossfade,
    Slide,
    ZoomBlur,
    Wipe,
    Iris,
    Blinds,
    Spin,
    Shatter,
    Glitch,
}
