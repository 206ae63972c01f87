namespace TorveTra.Model;

/// <summary>A stretch of the recording the editor offers to cut, in source seconds: a pause, or a filler
/// word with its <paramref name="Text"/>.</summary>
public sealed record SpeechTrim(double Start, double End, string? Text = null)
{
    public bool IsPause => Text is null;

    public double Length => End - Start;
}
