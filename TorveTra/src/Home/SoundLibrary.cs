using System.Runtime.InteropServices;
using TorveTra.Media.Audio;
using TorveTra.Foundation;
using TorveTra.Audio;

namespace TorveTra.Home;

/// <summary>
/// Which sound the click and the typing sound are, and the people's own sounds that
/// can replace them. Custom files are kept in the one folder the app owns.
/// </summary>
public static class SoundLibrary
{
    /// <summary>
    /// Raised after the two sounds or either custom file changes.
    /// </summary>
    public static event Action? Changed;

    internal static void NotifyChanged() => Changed?.Invoke();

    public static string CustomFolder => Path.Combine(Preferences.Folder, "Sounds");

    /// <summary>The two sounds, with any custom files the people added.</summary>
    public static SoundChoice Choice
    {
        get
        {
            // Set on every read so SoundFiles knows where to cache before any sound is decoded.
            SoundFiles.CacheRoot = Preferences.LocalFolder;
            var preferences = Preferences.Shared;
            return new SoundChoice(preferences.ClickSound, preferences.TypingSound,
                CustomPath(preferences.CustomClickSound), CustomPath(preferences.CustomTypingSound));
        }
    }

    /// <summary>
    /// An empty name or a file gone from the folder counts as no custom sound, so the built-in one
    /// plays.
    /// </summary>
    private static string? CustomPath(string? name) => name is { Length: > 0 } && File.Exists(Path.Combine(CustomFolder, name))
        ? Path.Combine(CustomFolder, name) : null;

    /// <summary>The filename a custom sound was imported under, for showing alongside the choice.</summary>
    public static string? CustomName(SoundGroup group)
    {
        var preferences = Preferences.Shared;
        var file = group == SoundGroup.Click ? preferences.CustomClickSound : preferences.CustomTypingSound;
        // The imported name is shown only while its file still exists.
        if (CustomPath(file) is null) return null;
        var name = group == SoundGroup.Click ? preferences.CustomClickSoundName : preferences.CustomTypingSoundName;
        return name ?? file; // Settings from before the name was kept
    }

    public static ClickSound Click
    {
        get => Preferences.Shared.ClickSound;
        set
        {
            // Setting the same sound again raises no Changed.
            if (Preferences.Shared.ClickSound == value) return;
            Preferences.Shared.ClickSound = value;
            Changed?.Invoke();
        }
    }

    public static TypingSound Typing
    {
        get => Preferences.Shared.TypingSound;
        set
        {
            if (Preferences.Shared.TypingSound == value) return;
            Preferences.Shared.TypingSound = value;
            Changed?.Invoke();
        }
    }

    /// <summary>Copies the file into the app's own folder, where the people can always find it again.</summary>
    public static bool Import(string source, SoundGroup group)
    {
        if (!SoundFiles.IsUsable(source, group)) return false;
        var extension = Path.GetExtension(source);
        // A fresh name each time, so an import never overwrites another file. Example: "Click.WAV"
        // becomes 32 hex digits plus ".wav"; a file with no extension gets ".audio".
        var name = Guid.NewGuid().ToString("N") + (extension.Length > 0 ? extension.ToLowerInvariant() : ".audio");
        try
        {
            Directory.CreateDirectory(CustomFolder);
            File.Copy(source, Path.Combine(CustomFolder, name));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }

        // Only reached after the copy succeeded, so a failed import keeps the previous custom
        // sound.
        RemoveFile(group); // if this is a replacement, the old file no longer names a sound
        var p = Preferences.Shared;
        // The stored name is only for display; the file itself is found by the generated name.
        if (group == SoundGroup.Click) { p.CustomClickSound = name; p.CustomClickSoundName = Path.GetFileName(source); }
        else { p.CustomTypingSound = name; p.CustomTypingSoundName = Path.GetFileName(source); }
        Changed?.Invoke();
        return true;
    }

    public static void UseBuiltIn(SoundGroup group)
    {
        RemoveFile(group);
        var p = Preferences.Shared;
        if (group == SoundGroup.Click) { p.CustomClickSound = null; p.CustomClickSoundName = null; }
        else { p.CustomTypingSound = null; p.CustomTypingSoundName = null; }
        Changed?.Invoke();
    }

    private static void RemoveFile(SoundGroup group)
    {
        var path = CustomPath(group == SoundGroup.Click
            ? Preferences.Shared.CustomClickSound : Preferences.Shared.CustomTypingSound);
        if (path is null) return;
        // Dropped from the cache before deleting, so nothing keeps playing the removed file.
        SoundFiles.ForgetCustom(path);
        // A file that can't be deleted is left behind; the preferences still stop pointing at it.
        try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Plays the choice exactly as it will sound in a recording.</summary>
    public static void Preview(SoundGroup group) => Play(group, null, brief: false);

    /// <summary>Plays another built-in sound now, briefly.</summary>
    public static void Preview(ClickSound sound) => Play(SoundGroup.Click, SoundChoices.Folder(sound), brief: true);
    public static void Preview(TypingSound sound) => Play(SoundGroup.Typing, SoundChoices.Folder(sound), brief: true);

    /// <summary>"Previewing nothing" — a sound already playing has to go at once, not finish first.</summary>
    public static void StopPreviewing()
    {
        // Disposing stops any sound mid-play. The next preview opens a new output.
        s_preview?.Dispose();
        s_preview = null;
    }

    /// <summary>Previews reuse one output instead of opening a device for each preview.</summary>
    private static SoundPreview? s_preview;

    private static void Play(SoundGroup group, string? builtIn, bool brief)
    {
        // A single click for the click sound; a short run of keystrokes for the typing sound.
        var beats = group == SoundGroup.Click
            ? new[] { (SoundKind.Click, 0, 0d) }.ToList()
            : brief
                ? new List<(SoundKind, int, double)> { (SoundKind.Key, 0, 0), (SoundKind.Key, 1, 0.11), (SoundKind.Key, 2, 0.20), (SoundKind.Space, 0, 0.32), (SoundKind.Key, 3, 0.43) }
                : new List<(SoundKind, int, double)> { (SoundKind.Key, 0, 0), (SoundKind.Key, 1, 0.12), (SoundKind.Key, 2, 0.21), (SoundKind.Space, 0, 0.36), (SoundKind.Key, 3, 0.50), (SoundKind.Key, 4, 0.60), (SoundKind.Return, 0, 0.80) };
        var choice = Choice;
        // A null builtIn plays the current choice, custom files included.
        var clips = beats.Select(s => (at: s.Item3, samples: SoundFiles.Variation(choice, s.Item1, s.Item2, builtIn))).ToList();
        (s_preview ??= new SoundPreview()).Play(clips);
    }
}
