namespace TorveTra.Model;

/// <summary>How zooms are made: how deep they go (a scale), and how many seconds the zoom in
/// and the zoom out each take.</summary>
public sealed record ZoomSettings
{
    public double Depth { get; init; } = 2;
    public double Transition { get; init; } = 0.6;
}
