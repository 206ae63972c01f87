namespace TorveTra.Audio;

/// <summary>Where each choice of sound lives: the built-in sets are folders named after them.</summary>
public static class SoundChoices
{
    /// <summary>The sound a kind is chosen under: clicks alone, every key under typing.</summary>
    public static SoundGroup Group(SoundKind kind) => kind == SoundKind.Click ? SoundGroup.Click : SoundGroup.Typing;

    /// <summary>The folder of a built-in set, under the program's "Sounds" folder.</summary>
    public static string Folder(ClickSound sound) => sound.ToString();

    public static string Folder(TypingSound sound) => sound.ToString();

    /// <summary>The kind as it is written into cached file names, e.g. "space".</summary>
    public static string Name(SoundKind kind) => kind.ToString().ToLowerInvariant();
}
