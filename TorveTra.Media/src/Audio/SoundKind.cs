namespace TorveTra.Audio;

/// <summary>What one sound is played for: a click, or a key, the space bar or return while typing.</summary>
public enum SoundKind
{
    Click,
    Key,
    Space,
    Return,
}
