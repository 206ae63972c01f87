using TorveTra.Audio;

namespace TorveTra.Media.Audio;

/// <summary>
/// One sound of a take: its file and the volume it plays at.
/// </summary>
/// <param name="Voice">The voice settings the sound was made with, if it is a voice.</param>
public sealed record SoundTrack(string Path, double Volume, VoiceSettings? Voice = null);
