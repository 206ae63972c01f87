namespace TorveTra.Model;

/// <summary>
/// How a text looks at one moment of its animation. Reveal is the share of its letters typed;
/// Scale grows it about its centre; Shift and Offset move it right and up, and Blur softens it,
/// each as a fraction of the frame's short side; Sweep is how far a mark or panel has been drawn
/// along it and Letters how strongly the letters on a panel show (0 to 1); Words, where it pops in
/// word by word, holds each word's look.
/// </summary>
public sealed record TextAppearance
{
    public double Reveal { get; init; } = 1;
    public double Opacity { get; init; } = 1;
    public double Scale { get; init; } = 1;
    public double Shift { get; init; }
    public double Offset { get; init; }
    public double Blur { get; init; }
    public double Sweep { get; init; } = 1;
    public double Letters { get; init; } = 1;
    public IReadOnlyList<Word> Words { get; init; } = [];

    /// <summary>One word's look while the words pop in.</summary>
    public sealed record Word(double Opacity = 1, double Scale = 1);
}
