using TorveTra.Foundation;
using TorveTra.Resources;
using TorveTra.Sync;
using Microsoft.Win32;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TorveTra.Home;

/// <summary>"Standard, Sync" — where everything lives, and whose copy wins when that isn't obvious.</summary>
internal static class SettingsSyncSection
{
    // The two answers to the one question, and what opening that window returns — so the caller
    // reads an answer instead of comparing button captions, and "no answer" is no answer at all.
    internal const int UseFolderSettings = 0;
    internal const int UseThisComputersSettings = 1;
    internal const int Closed = 2;

    /// <summary>Swapped by tests, which can't drive a dialog.</summary>
    [ThreadStatic]
    internal static Func<string>? PickFolder;

    public static UIElement[] Build(Window owner, SettingsSyncEngine engine)
    {
        // Declared before the switch exists so the switch's own callback can turn it back off.
        CheckBox toggle = null!;
        var preferences = Preferences.Shared;
        var folder = SettingsPages.Secondary("", 12);
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.TextWrapping = TextWrapping.NoWrap;
        var status = SettingsPages.Secondary("", 12);
        var syncNow = SettingsPages.Button(Strings.SettingsSync_SyncNow, engine.SyncNow);

        toggle = SettingsPages.Switch(preferences.SettingsSyncEnabled, on =>
        {
            if (on)
            {
                var folder = preferences.SettingsSyncFolder;
                // A folder kept from an earlier time is reused while it still exists; otherwise
                // the picker is shown.
                var chosen = folder is not null && Directory.Exists(folder) ? folder : Pick(owner);
                // A cancelled picker or an unanswered question puts the switch back off, so it
                // never shows on without a folder in use.
                if (chosen is null || !Start(owner, engine, chosen)) toggle.IsChecked = false;
            }
            else engine.Disable();
            // Runs on both paths because it reads the enabled flag back from Preferences, not from
            // the switch.
            Refresh();
        });
        var choose = SettingsPages.Button(Strings.SettingsSync_Choose, () =>
        {
            var chosen = Pick(owner);
            if (chosen is null) return;
            // While sync is on, a new folder goes through the same question as turning it on.
            // While off, the folder is only remembered, and the question waits until the switch
            // goes on.
            if (preferences.SettingsSyncEnabled) Start(owner, engine, chosen);
            else preferences.SettingsSyncFolder = chosen;
            Refresh();
        });

        var folderRow = SettingsPages.Row(Strings.SettingsSync_Folder, choose);
        // The path goes under the row's label, so a long path is trimmed there instead of pushing
        // the button aside.
        folderRow.Children.OfType<StackPanel>().First().Children.Add(folder);
        var statusRow = SettingsPages.Row("", syncNow);
        var statusStack = statusRow.Children.OfType<StackPanel>().First();
        // This row's label is replaced entirely by the status line.
        statusStack.Children.Clear();
        statusStack.Children.Add(status);

        var card = SettingsPages.Card(
            SettingsPages.Row(Strings.SettingsSync_Keep, toggle), folderRow, statusRow);

        void Refresh()
        {
            toggle.IsChecked = preferences.SettingsSyncEnabled;
            folder.Text = preferences.SettingsSyncFolder ?? Strings.SettingsSync_NoFolder;
            folder.ToolTip = preferences.SettingsSyncFolder;
            syncNow.IsEnabled = preferences.SettingsSyncEnabled;
            status.Text = StatusText(engine.Status, preferences.SettingsSyncLastSynced);
            status.SetResourceReference(TextBlock.ForegroundProperty,
                engine.Status == SettingsSyncStatus.CannotRead ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        }
        // A sweep that finishes in the background can still change a word shown — and the note has
        // to clear when the switch goes off, not when someone next opens this page.
        var changed = new Action(() => card.Dispatcher.BeginInvoke(Refresh));
        // Loaded can fire again each time the page is shown, so the handler is removed before it
        // is added. Otherwise one change would refresh twice.
        card.Loaded += (_, _) => { engine.StatusChanged -= changed; engine.StatusChanged += changed; Refresh(); };
        // A page that is no longer shown stops listening, so the engine doesn't keep refreshing
        // it.
        card.Unloaded += (_, _) => engine.StatusChanged -= changed;
        Refresh();

        return [SettingsPages.HeadingText(Strings.SettingsSync_Section), card,
            SettingsPages.FooterText(Strings.SettingsSync_Note)];
    }

    /// <summary>
    /// A sync today shows only the time; an earlier day shows date and time. Synced with no
    /// recorded time, and any other status, shows nothing.
    /// </summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced) => status switch
    {
        SettingsSyncStatus.Waiting => Strings.SettingsSync_Waiting,
        SettingsSyncStatus.CannotRead => Strings.SettingsSync_CannotRead,
        SettingsSyncStatus.Synced when lastSynced is { } && lastSynced.Value.ToLocalTime().Date == DateTime.Today
            => string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_LastSyncedToday,
                lastSynced.Value.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
        SettingsSyncStatus.Synced when lastSynced is { } =>
            string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_LastSyncedOn,
                lastSynced.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture),
                lastSynced.Value.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
        _ => "",
    };

    private static string? Pick(Window owner)
    {
        // A test's picker replaces the dialog completely.
        if (PickFolder is { } injected) return injected();
        var dialog = new OpenFolderDialog { Title = Strings.SettingsSync_ChooseFolderTitle };
        if (Preferences.Shared.SettingsSyncFolder is { } folder && Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Answers the one question turning it on leaves open: a folder that already has settings
    /// is not blank, so which copy wins has to be chosen before the switch goes on.
    /// </summary>
    internal static bool Start(Window owner, SettingsSyncEngine engine, string folder)
    {
        var useFolderSettings = true;
        // An empty folder leaves nothing to choose between, so no question is asked.
        if (engine.FolderHasSettings(folder))
        {
            var answer = MessageDialog.Ask(owner,
                string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_AskTitle, Strings.App_Name),
                Strings.SettingsSync_Note,
                [Strings.SettingsSync_UseFolder, Strings.SettingsSync_UseThis],
                UseFolderSettings, Closed, MessageBoxImage.Question);
            // Closing the window, or any answer besides the two, leaves sync off and the folder
            // unchanged.
            if (answer is not (UseFolderSettings or UseThisComputersSettings)) return false;
            useFolderSettings = answer == UseFolderSettings;
        }
        engine.Enable(folder, useFolderSettings);
        return true;
    }

    /// <summary>
    /// Turns this computer's settings into the ones sync carries. Called once from <c>App</c>, so
    /// every window that changes a setting is followed without each one knowing about sync.
    /// </summary>
    public static void Follow(Preferences preferences, BrandKit brand, LookLibrary looks, SettingsSyncEngine engine)
    {
        preferences.PropertyChanged += (_, e) =>
        {
            // Only the properties listed as synced are sent; anything else stays on this computer.
            if (e.PropertyName is { } property && SyncedPreferences.Properties.Contains(property))
                engine.LocalChanged();
        };
        brand.Changed += engine.LocalChanged;
        looks.Changed += engine.LocalChanged;
    }

    /// <summary>
    /// Makes the parts of one computer that are already open take an incoming change. The next
    /// startup would read it anyway, but a sweep also runs while this is open — so a theme
    /// switched elsewhere would otherwise be a file on disk until the next launch, and look
    /// like sync had failed.
    /// </summary>
    public static void TakeEffect(SyncedPreferences.Changes changes)
    {
        if (changes.HasFlag(SyncedPreferences.Changes.Appearance)) App.ApplyAppearance();
        if (changes.HasFlag(SyncedPreferences.Changes.Sounds)) SoundLibrary.NotifyChanged();
        // An open settings page reads every value again, so it shows what sync just wrote.
        if (SettingsPages.IsOpen) Application.Current?.Dispatcher.BeginInvoke((Action)SettingsPages.Refresh);
        // Walks a copy, and each window refreshes on its own dispatcher.
        foreach (var window in AppWindows.OfType<HomeWindow>().ToList())
            window.Dispatcher.BeginInvoke(new Action(window.RefreshChoices));
    }
}
