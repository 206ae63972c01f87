namespace TorveTra.Guides;

/// <summary>One captured guide frame: where it lives, its real image size, its
/// click, and when it lands on the timeline.</summary>
public readonly record struct GuideClickFrame(string Image, int Width, int Height,
    GuidePoint Click, double Time);
