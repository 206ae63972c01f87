namespace TorveTra.Model;

/// <summary>The picture an export is made at: the frame's shape, and its shorter side in pixels.</summary>
public readonly record struct OutputFormat(FrameShape Shape, int ShortSide);
