namespace TorveTra.Model;

/// <summary>The shape of the finished frame: 16:9, 1:1 or 9:16.</summary>
public enum FrameShape
{
    Wide,
    Square,
    Vertical,
}

/// <summary>What the frame shapes have in common.</summary>
public static class FrameShapes
{
    /// <summary>Whether the shape shows a moving part of the screen rather than all of it: a
    /// screen recording is wide, so only the wide frame holds it whole.</summary>
    public static bool IsReframed(FrameShape shape) => shape != FrameShape.Wide;
}
