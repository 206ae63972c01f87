using TorveTra.Projects;

namespace TorveTra.Media.Audio;

// Click and typing effects taken from a recording's pointer log.
public sealed record SoundEffects(
    PointerLog Log,
    bool Clicks,
    bool Typing,
    double Volume,
    SoundChoice Choice);
