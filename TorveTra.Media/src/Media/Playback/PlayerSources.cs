using TorveTra.Media.Audio;

namespace TorveTra.Media.Playback;

/// <summary>The files an edit plays from: the recording, an optional camera video shifted by its lead,
/// and the sound files with their volumes, or a prepared mix in their place.</summary>
public sealed record PlayerSources(string Recording, string? Camera, double CameraLead,
    IReadOnlyList<(string Path, double Volume)> Sound)
{
    public SoundMix? Mix { get; init; }

    /// <summary>
    /// A prepared mix wins; otherwise one is built from the files each time this is read.
    /// </summary>
    public SoundMix Sounds => Mix ?? SoundMix.FromFiles(Sound);
}
