using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorveTra.Audio;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Home;

/// <summary>
/// The Sounds settings page: which built-in click and typing sound recordings are given, a sound
/// file of the people's own in place of either, and a listen to each; registers itself as a
/// settings page.
/// </summary>
public static class SoundSettings
{
    private static bool s_registered;

    /// <summary>Adds the page to Settings the first time it is called; later calls do nothing.</summary>
    public static void Register()
    {
        if (s_registered) return;
        s_registered = true;
        SettingsPages.ExtraPages.Add(("Sounds", Strings.Settings_Sounds, "\uE767", w => new SoundPage(w)));
    }

    /// <summary>A built-in sound's name.</summary>
    private static string Title(Enum sound) => sound switch
    {
        ClickSound.Soft => Strings.Sounds_Soft,
        TypingSound.Click => Strings.Sounds_OneClick,
        TypingSound.Sequence => Strings.Sounds_Keys,
        _ => sound.ToString(),
    };

    private sealed class SoundPage : StackPanel
    {
        private readonly Window _owner;

        public SoundPage(Window owner)
        {
            _owner = owner;
            // Drawn again whenever a sound changes, here or elsewhere; a page no longer shown stops
            // listening, and stops what it was playing.
            SoundLibrary.Changed += Build;
            Unloaded += (_, _) =>
            {
                SoundLibrary.Changed -= Build;
                SoundLibrary.StopPreviewing();
            };
            Build();
        }

        private void Build()
        {
            Children.Clear();
            Children.Add(SettingsPages.Secondary(Strings.Sounds_Intro));
            Group(SoundGroup.Click, Strings.Inspector_ClickSounds, Enum.GetValues<ClickSound>(), SoundLibrary.Click,
                sound => { SoundLibrary.Preview(sound); SoundLibrary.Click = sound; });
            Group(SoundGroup.Typing, Strings.Inspector_TypingSounds, Enum.GetValues<TypingSound>(), SoundLibrary.Typing,
                sound => { SoundLibrary.Preview(sound); SoundLibrary.Typing = sound; });
        }

        /// <summary>One sound's heading and card: the built-in choice, the people's own file, and a listen.</summary>
        private void Group<T>(SoundGroup group, string title, T[] sounds, T current, Action<T> choose) where T : struct, Enum
        {
            var own = SoundLibrary.CustomName(group);
            var file = own is null
                ? SettingsPages.Button(Strings.Settings_Choose, () => Import(group))
                : (UIElement)SettingsPages.Buttons(SettingsPages.Button(Strings.Settings_Change, () => Import(group)),
                    SettingsPages.Button(Strings.Inspector_Remove, () => SoundLibrary.UseBuiltIn(group)));
            Children.Add(SettingsPages.HeadingText(title));
            Children.Add(SettingsPages.Card(
                SettingsPages.Row(Strings.Sounds_BuiltIn, SettingsPages.Choice([.. sounds.Select(s => Title(s))],
                    Array.IndexOf(sounds, current), index => choose(sounds[index]))),
                SettingsPages.Row(Strings.Sounds_Own, file, own ?? Strings.Sounds_NoOwn),
                SettingsPages.Row(Strings.Sounds_Listen, SettingsPages.Button(Strings.Pauses_Preview,
                    () => SoundLibrary.Preview(group)))));
        }

        private void Import(SoundGroup group)
        {
            var picker = new OpenFileDialog
            {
                Filter = $"{Strings.Editor_SoundFiles}|*.mp3;*.m4a;*.aac;*.wav;*.wma;*.flac;*.aif;*.aiff;*.mp4;*.m4v;*.mov;*.wmv",
                CheckFileExists = true,
            };
            if (picker.ShowDialog(_owner) != true) return;
            // A file taken is shown by the page drawn again on Changed.
            if (!SoundLibrary.Import(picker.FileName, group))
                MessageDialog.Show(_owner, Strings.Sounds_Unusable, icon: MessageBoxImage.Warning);
        }
    }
}
