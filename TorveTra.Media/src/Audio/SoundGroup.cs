namespace TorveTra.Audio;

/// <summary>The two sounds the people choose, each a built-in set or a file of their own.</summary>
public enum SoundGroup
{
    Click,
    Typing,
}
