namespace TorveTra.Media.Audio;

// Background music over the export, optionally ducked over the "Heard" ranges.
public sealed record MusicTrack(
    string Path,
    double Volume,
    bool Ducks,
    IReadOnlyList<(double Start, double End)> Heard);
