namespace TorveTra.Model;

/// <summary>The logo drawn in a corner of the video: a picture in the project folder, its height a
/// fraction of the frame's short side.</summary>
public sealed record ProjectLogo
{
    public string File { get; init; } = "";
    public double Size { get; init; } = 0.1;
    public TextHorizontal Horizontal { get; init; } = TextHorizontal.Right;
    public TextVertical Vertical { get; init; } = TextVertical.Bottom;
    public double Opacity { get; init; } = 1;
}
