namespace TorveTra.Model;

/// <summary>The soundtrack: a copy in the project folder, its volume, and whether it gets quieter
/// while someone speaks.</summary>
public sealed record BackgroundMusic
{
    public string File { get; init; } = "";
    public string Title { get; init; } = "";
    public double Volume { get; init; } = 0.25;
    public bool Ducks { get; init; } = true;
}
