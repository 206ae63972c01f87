namespace TorveTra.Model;

/// <summary>Where a hidden area is at one moment, as fractions of the frame.</summary>
public sealed record BlurBox
{
    public double Time { get; init; }
    public RectD Rect { get; init; }

    public static BlurBox At(double time, RectD rect) => new() { Time = time, Rect = rect };
}
