namespace TorveTra.Audio;

/// <summary>The built-in sets a click can sound with; the first is the one a new choice starts with.</summary>
public enum ClickSound
{
    Soft,
}
