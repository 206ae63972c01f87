namespace TorveTra.Model;

/// <summary>A named point of the video, at a source time.</summary>
public sealed record Chapter
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public double Time { get; init; }
    public string Title { get; init; } = "";
}
