/*
 * Bundles an export's audio: sound tracks, plus optional effects and music set by initializer.
 */
using TorveTra.Audio;

namespace TorveTra.Media.Audio;

public sealed record SoundMix(IReadOnlyList<SoundTrack> Tracks)
{
    public SoundEffects? Effects { get; init; }

    public MusicTrack? Music { get; init; }

    /// <summary>
    /// Enumerates the files once into a new list, one track per path and volume.
    /// </summary>
    public static SoundMix FromFiles(IEnumerable<(string Path, double Volume)> files) =>
        new([.. files.Select(f => new SoundTrack(f.Path, f.Volume))]);
}
