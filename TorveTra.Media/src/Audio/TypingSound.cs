namespace TorveTra.Audio;

/// <summary>The built-in sets typing can sound with: one click per key, or a run of different keys.</summary>
public enum TypingSound
{
    Click,
    Sequence,
}
