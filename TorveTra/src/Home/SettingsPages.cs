using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Recording;
using TorveTra.Resources;

namespace TorveTra.Home;

/// <summary>
/// The settings — the sidebar and page fills — drawn by the shared <see cref="SettingsWindow"/>, over
/// <see cref="SettingsPanel"/>, the pieces every settings window shares.
/// </summary>
public static class SettingsPages
{
    /// <summary>The sections of the settings, in the order the sidebar lists them.</summary>
    public enum Section { General, Recording, Animation, NewProjects, Storage, Permissions, About }

    /// <summary>Extra pages that join the list after New Projects. Each tools editor may hold one of its
    /// own.</summary>
    public static readonly List<(string Id, string Title, string Icon, Func<Window, UIElement> Content)>
        ExtraPages = [];

    /// <summary>The order those pages take in the sidebar, so the tools hold their places whatever joins.</summary>
    private static readonly string[] ExtraOrder = ["Brand", "Sounds", "Captions"];

    /// <summary>Opens a link in the browser; replaceable, so something else can stand in for the browser.</summary>
    internal static Action<Uri> OpenLink { get; set; } = LinkOpener.Open;

    /// <summary>
    /// General until a section has been shown.
    /// </summary>
    private static string s_last = nameof(Section.General);

    /// <summary>The section last shown.</summary>
    internal static string? LastSection => s_last;

    /// <summary>Opens the settings — the one window — at <paramref name="section"/>, or where it was left.</summary>
    public static void Show(Section? section = null) => Show(section?.ToString());

    /// <summary>Opens the settings at the section named, so a link elsewhere points at the very section.</summary>
    public static void Show(string? id)
    {
        // Read the synced settings first, so the pages show what is current.
        App.SettingsSync?.Read();
        // With no section given, the window opens at the one last shown, which is General before
        // any has been.
        SettingsWindow.ShowSingle(id ?? s_last);
    }

    /// <summary>Whether the settings are on screen — the one window, whichever section it shows, so one that is
    /// answers for every tool.</summary>
    public static bool IsOpen => SettingsWindow.Shown is not null;

    /// <summary>A section's title, for the sidebar and the window's name.</summary>
    public static string SectionTitle(Section section) => section switch
    {
        Section.General => Strings.Settings_General,
        Section.Recording => Strings.Settings_Recording,
        Section.Animation => Strings.Settings_Animation,
        Section.NewProjects => Strings.Settings_NewProjects,
        Section.Storage => Strings.Settings_Storage,
        Section.Permissions => Strings.Settings_PermissionsSection,
        _ => Strings.Settings_About,
    };

    /// <summary>Each section's mark in the Segoe symbol font.</summary>
    private static string Glyph(Section section) => section switch
    {
        Section.General => "\uE713",
        Section.Recording => "\uE7C8",
        Section.Animation => "\uE786",
        Section.NewProjects => "\uE790",
        Section.Storage => "\uE8B7",
        Section.Permissions => "\uE72E",
        _ => "\uE946",
    };

    /// <summary>The sections, each with what fills its page. Drawn only once it shows, so the settings opens
    /// fast.</summary>
    internal static List<(string Id, string Title, string Icon, Func<Window, PageHost, UIElement?> Fill)>
        Sections()
    {
        var rows = new List<(string, string, string, Func<Window, PageHost, UIElement?>)>();
        // Each built-in section fills the page itself and returns null, so CreatePanel adds
        // nothing more for it.
        void section(Section which, Action<Window, PageHost> fill)
            => rows.Add((which.ToString(), SectionTitle(which), Glyph(which),
                (owner, page) => { fill(owner, page); return null; }));

        section(Section.General, General);

        section(Section.Recording, (_, page) => RecordingPage(page));

        // Animation — the rows its own settings build.
        section(Section.Animation, (_, page) =>
        {
            // The animation rows come ready-made and are added as they are, with no card around
            // them.
            foreach (var element in AnimationSettings.Build()) page.Children.Add(element);
        });

        section(Section.NewProjects, (_, page) => NewProjects(page));

        // Extra tools' pages, in the place each has in the sidebar; ones not listed come last.
        foreach (var (id, title, icon, content) in ExtraPages
            .OrderBy(p => Array.IndexOf(ExtraOrder, p.Id) is var i && i < 0 ? ExtraOrder.Length : i))
            rows.Add((id, title, icon, (owner, _) => content(owner)));

        // Storage and the sections after it come after any extra pages in the sidebar.
        section(Section.Storage, Storage);
        section(Section.Permissions, (_, page) => Permissions(page));
        section(Section.About, About);
        return rows;
    }

    /// <summary>Builds the settings to put in the window — its sidebar and filling pages, over
    /// <see cref="SettingsPanel"/>.</summary>
    internal static SettingsPanel CreatePanel(Window owner)
    {
        var hosts = new Dictionary<string, PageHost>();
        var pages = Sections().Select(section =>
            new SettingsPage(section.Id, section.Title, section.Icon, () =>
            {
                var page = new PageHost(each =>
                {
                    var content = section.Fill(owner, each);
                    if (content is not null) each.Children.Add(content);
                });
                // Only pages that have been built get a host here. A section never opened has no
                // entry, so SectionChanged leaves it to its factory.
                hosts[section.Id] = page;
                page.FillFirst();
                return page;
            })).ToList();

        // The app's mark for the sidebar; without it the panel goes on unmarked.
        ImageSource? mark = null;
        // Only these exception types are swallowed, leaving the sidebar unmarked. Any other
        // exception still propagates.
        try { mark = AppIcons.Entry(AppIcons.AppIsDark, 16); }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException
            or InvalidOperationException) { }
        var panel = new SettingsPanel(pages, Strings.Common_Close, new CoffeeLink(), mark, "Studio",
            AboutWindow.Version);
        panel.SectionChanged += id =>
        {
            // Remembered so that Show with no section reopens here.
            s_last = id;
            // A section already filled is filled again when it shows once more.
            if (hosts.TryGetValue(id, out var page)) page.ShowAgain();
        };
        return panel;
    }

    /// <summary>Fills the open section of the settings again, so it shows a change made elsewhere.</summary>
    internal static void Refresh()
    {
        // Does nothing unless the window is shown and a section is selected. Every PageHost under
        // the open page is filled again, including nested ones.
        if (SettingsWindow.Shown?.Panel is { } panel && panel.SelectedId is { } id && panel.PageOf(id) is { } page)
            foreach (var host in Descendants<PageHost>(page))
                host.Fill();
    }

    /// <summary>A page — or the resting place of one — every frame of it the tree holds.</summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T frame) yield return frame;
        // LogicalTreeHelper can return plain strings and other non-dependency objects as children,
        // so only dependency objects are walked.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var nested in Descendants<T>(child))
                yield return nested;
    }

    /// <summary>Spaces a page: a heading at the top loses its top margin, and a card with none of its own that
    /// does not follow a heading is set apart from what is above it.</summary>
    private static void Space(Panel page)
    {
        // A heading is recognised only by a font size of 13 together with the
        // SettingsPanel.Heading weight. A heading drawn any other way keeps its top margin and
        // counts as an ordinary element.
        if (page.Children.Count > 0 && page.Children[0] is TextBlock title
            && title.FontSize == 13 && title.FontWeight == SettingsPanel.Heading)
            title.Margin = new Thickness(title.Margin.Left, 0, title.Margin.Right, title.Margin.Bottom);
        // The loop starts at 1, so the first child is never pushed down. A card that sets its own
        // top margin keeps it; a card with none gets 18, unless it sits right under a heading.
        for (var i = 1; i < page.Children.Count; i++)
            if (page.Children[i] is Border card && card.Margin.Top == 0
                && !(page.Children[i - 1] is TextBlock { FontSize: 13 } heading
                    && heading.FontWeight == SettingsPanel.Heading))
                card.Margin = new Thickness(0, 18, 0, 0);
    }

    /// <summary>A group of rows drawn as one card — the cards the whole app draws in. Given to the tools'
    /// editors, which take the same pieces this window draws with.</summary>
    public static Border Card(params UIElement[] rows) => SettingsParts.Card(rows);

    /// <summary>One setting's row: its name on the left, the control on the right, a line of small secondary
    /// text beneath when one is given.</summary>
    public static Grid Row(string name, UIElement control, string? detail = null)
        => SettingsParts.Row(name, detail, control);

    /// <summary>A line of small secondary text — a note beneath a row, or the note under a group of them. The
    /// <paramref name="size"/> changes the size; the colour stays the theme's secondary.</summary>
    public static TextBlock Secondary(string text, double? size = null)
    {
        var block = SettingsParts.Sub(text);
        if (size is { } fontSize) block.FontSize = fontSize;
        return block;
    }

    /// <summary>A section's heading. Given to the tools' editors, which take the same pieces the settings window
    /// draws with.</summary>
    public static TextBlock HeadingText(string text) => SettingsParts.GroupTitle(text);

    /// <summary>A footnote under a group of settings.</summary>
    public static TextBlock FooterText(string text) => SettingsParts.Note(text);

    /// <summary>A drop-down of the things shown as the items say — the shipped look of one. <paramref name="chosen"/>
    /// gets the index of what was picked.</summary>
    public static ComboBox Choice(IReadOnlyList<string> titles, int selected, Action<int> chosen,
        double minWidth = 220)
    {
        var box = new ComboBox { MinWidth = minWidth };
        foreach (var title in titles) box.Items.Add(title);
        // Set before the handler is attached, so the starting choice never calls chosen. An index
        // of -1, from a value not among the items, leaves the box empty.
        box.SelectedIndex = selected;
        box.SelectionChanged += (_, _) =>
        {
            // -1 means the selection was cleared rather than picked, so it is not passed on.
            if (box.SelectedIndex >= 0) chosen(box.SelectedIndex);
        };
        return box;
    }

    /// <summary>A pill toggle — the shipped look of one — that sets a value as switched.</summary>
    public static CheckBox Switch(bool value, Action<bool> changed)
    {
        var toggle = SettingsParts.Switch();
        toggle.IsChecked = value;
        // Click is raised only by the user, so setting IsChecked in code never calls changed.
        toggle.Click += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>A button that acts on a click. Given to the tools' editors, which take the same pieces the
    /// settings window draws with.</summary>
    public static Button Button(string text, Action action) => SettingsParts.Button(text, action);

    /// <summary>Buttons side by side, spaced.</summary>
    public static StackPanel Buttons(params UIElement[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            // The first button keeps its own margin. Every later one has its margin replaced by an
            // 8-pixel gap on the left.
            if (row.Children.Count > 0 && button is FrameworkElement element) element.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Appearance, language, sync, and the learning links.</summary>
    private static void General(Window owner, PageHost page)
    {
        var preferences = Preferences.Shared;

        void add(UIElement element) => page.Children.Add(element);

        // The app's language — System follows the Windows language — and a restart to apply it, shown only while
        // the choice differs from the language the app started with.
        var startedWith = preferences.Language ?? "";
        // Index 0 is the System choice. Its empty code stands for a stored null, and the codes
        // line up one-for-one with the titles below.
        var cultures = new List<string> { "" };
        cultures.AddRange(AppLanguage.Languages.Select(l => l.Code));
        var restart = Row(Strings.Language_RestartNote,
            Button(Strings.Language_RestartNow, App.Restart));
        restart.Visibility = Visibility.Collapsed;

        var titles = new List<string> { Strings.Language_System };
        titles.AddRange(AppLanguage.Languages.Select(l => l.Title));
        // A stored code that is not among the languages gives -1, which shows as System.
        var language = Choice(titles, Math.Max(0, cultures.IndexOf(startedWith)), index =>
        {
            preferences.Language = cultures[index].Length > 0 ? cultures[index] : null;
            // Hidden again when the user picks the language the app started with.
            restart.Visibility = cultures[index] == startedWith ? Visibility.Collapsed : Visibility.Visible;
        });

        // Appearance and playing sounds are looks and toggles.
        add(Card(
            Row(Strings.Settings_Appearance, Choice(
            [Strings.Settings_AppearanceSystem, Strings.Settings_AppearanceLight, Strings.Settings_AppearanceDark],
            (int)preferences.Appearance, index =>
            {
                // The cast relies on the three titles being in the same order as the Appearance
                // values.
                preferences.Appearance = (Appearance)index;
                App.ApplyAppearance();
            })),
            Row(Strings.Language_Label, language),
            restart,
            Row(Strings.Settings_PlaySounds, Switch(preferences.PlaySounds, value => preferences.PlaySounds = value))));

        // Sync, when the app has it.
        if (App.SettingsSync is { } sync)
            foreach (var element in SettingsSyncSection.Build(owner, sync)) add(element);

        // Help, and the learning links.
        add(HeadingText(Strings.Settings_Learning));
        add(Card(
            Row(Strings.Help_WelcomeGuide, Button(Strings.Settings_Show, WelcomeWindow.ShowSingle)),
            Row(Strings.Help_Window, Button(Strings.Settings_OpenHelp, () => HelpWindow.ShowSingle()))));

        // The direct studio's own general settings.
        foreach (var element in Direct.DirectApp.SettingsSection(owner)) add(element);
    }

    /// <summary>Recording — the frame rate of each display, the countdown, and what a recording captures from
    /// the camera, the audio and the keyboard.</summary>
    private static void RecordingPage(PageHost page)
    {
        var preferences = Preferences.Shared;

        void add(UIElement element) => page.Children.Add(element);

        add(HeadingText(Strings.Settings_Video));
        // The frame rate of each display the machine has, by its device name — a row per display with its own
        // drop-down of the rates the display offers.
        var rates = new List<UIElement>();
        foreach (var display in CaptureSources.Displays())
        {
            var choices = DisplayModes.FrameRateChoices(display.DeviceName);
            // A saved rate, or the display's preferred one when none is saved, is clamped to what
            // the display offers now. Rates are keyed by device name, not by the display's shown
            // name.
            var current = FrameRates.Clamp(preferences.DisplayFrameRates
                .TryGetValue(display.DeviceName, out var set) ? set : FrameRates.Preferred(choices), choices);
            // A new dictionary is assigned rather than the stored one changed in place, so the
            // change goes through the DisplayFrameRates setter.
            rates.Add(Row(display.Name,
                Choice([.. choices.Select(c => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_Fps, c))],
                        choices.IndexOf(current), choice => preferences.DisplayFrameRates
                            = new Dictionary<string, int>(preferences.DisplayFrameRates)
                            {
                                [display.DeviceName] = choices[choice],
                            }, 140)));
        }
        // Indexes map to seconds as 0 to 0, 1 to 3 and 2 to 5. Any stored value other than 0 or 5
        // shows as 3 seconds.
        rates.Add(Row(Strings.Settings_Countdown, Choice(
            [Strings.Settings_CountdownOff, Strings.Settings_Countdown3, Strings.Settings_Countdown5],
            preferences.Countdown switch { 0 => 0, 5 => 2, _ => 1 },
            index => preferences.Countdown = index switch { 0 => 0, 2 => 5, _ => 3 }, 140)));
        add(Card([.. rates]));
        add(FooterText(Strings.Settings_VideoFooter));

        add(HeadingText(Strings.Settings_Camera));
        var cameras = Devices.Cameras();
        // Index 0 is Automatic and stores null, so every device sits one place up. A missing or
        // unknown device gives -1 + 1 = 0, which shows as Automatic.
        var camera = Choice([Strings.Settings_Automatic, .. cameras.Select(c => c.Name)],
            Math.Max(0, cameras.FindIndex(c => c.Id == preferences.CameraDevice) + 1), index =>
            preferences.CameraDevice = index == 0 ? null : cameras[index - 1].Id);
        add(Card(Row(Strings.Settings_RecordCamera, Switch(preferences.Camera, value => preferences.Camera = value)),
            Row(Strings.Settings_GuideCamera, Switch(preferences.GuideCamera, value => preferences.GuideCamera = value)),
            Row(Strings.Settings_CameraDevice, camera)));
        add(FooterText(Strings.Settings_CameraFooter));

        add(HeadingText(Strings.Settings_Audio));
        var microphones = Devices.Microphones();
        // Same one-place shift as the cameras: index 0 is the default microphone and stores null.
        var microphone = Choice([Strings.Settings_DefaultMicrophone, .. microphones.Select(m => m.Name)],
            Math.Max(0, microphones.FindIndex(m => m.Id == preferences.MicrophoneDevice) + 1), index =>
            preferences.MicrophoneDevice = index == 0 ? null : microphones[index - 1].Id);
        add(Card(Row(Strings.Settings_RecordComputerAudio,
                Switch(preferences.SystemAudio, value => preferences.SystemAudio = value)),
            Row(Strings.Settings_RecordMicrophone,
                Switch(preferences.Microphone, value => preferences.Microphone = value)),
            Row(Strings.Settings_GuideComputerAudio,
                Switch(preferences.GuideSystemAudio, value => preferences.GuideSystemAudio = value)),
            Row(Strings.Settings_GuideMicrophone,
                Switch(preferences.GuideMicrophone, value => preferences.GuideMicrophone = value)),
            Row(Strings.Settings_MicrophoneDevice, microphone)));
        add(FooterText(Strings.Settings_AudioFooter));

        add(HeadingText(Strings.Settings_Keyboard));
        add(Card(Row(Strings.Settings_RecordTyping,
                Switch(preferences.RecordTyping, value => preferences.RecordTyping = value)),
            Row(Strings.Settings_RecordShortcuts,
                Switch(preferences.RecordShortcuts, value => preferences.RecordShortcuts = value)),
            Row(Strings.Settings_StepsOnClick,
                Switch(preferences.StepsOnClick, value => preferences.StepsOnClick = value))));
        add(FooterText(Strings.Settings_KeyboardFooter));
        add(FooterText(Strings.Settings_RecordingFooter));
    }

    /// <summary>New Projects — the defaults a new project takes: the background, what zooms and how the cursor
    /// is dressed, the sounds, and where an export goes.</summary>
    private static void NewProjects(PageHost page)
    {
        var preferences = Preferences.Shared;
        var style = preferences.NewProjectStyle;

        void add(UIElement element) => page.Children.Add(element);

        // Each change reads the stored style, changes it and writes it back whole.
        void change(Action<ProjectStyle> apply)
        {
            // The style is read again at each change rather than taken from the copy captured when
            // the page filled. The assignment below is what stores it.
            var changed = preferences.NewProjectStyle;
            apply(changed);
            preferences.NewProjectStyle = changed;
        }

        add(Secondary(Strings.Settings_NewProjectsIntro));

        // The background: a gradient or a single colour, which gradient, and whether it moves slowly.
        add(HeadingText(Strings.Settings_Background));
        var gradients = BackgroundGradient.Presets;
        add(Card(
            Row(Strings.Settings_BackgroundKind, Choice(
            [Strings.Background_Gradient, Strings.Background_Color],
            style.BackgroundKind == BackgroundKind.SolidColor ? 1 : 0,
            index => change(s => s.BackgroundKind = index == 1
                ? BackgroundKind.SolidColor : BackgroundKind.Gradient))),
            Row(Strings.Background_Gradient, Choice(
            [.. gradients.Select(g => GradientName(g.Id))],
            Math.Clamp(style.Gradient, 0, gradients.Count - 1), index => change(s => s.Gradient = index))),
            Row(Strings.Settings_MoveSlowly, Switch(style.AnimateBackground, value =>
                change(s => s.AnimateBackground = value)), Strings.Settings_MoveSlowlyDetail)));

        // How the recording reads over time: the clicks that zoom on what was pressed, the zoom's shape, and the
        // cursor — hidden while it rests, and highlighted.
        add(HeadingText(Strings.Settings_ZoomAndCursor));
        var effects = Enum.GetValues<ZoomEffect>();
        add(Card(
            Row(Strings.Settings_ZoomOnClicks, Switch(style.AutoZoom, value => change(s => s.AutoZoom = value))),
            Row(Strings.Settings_ZoomEffect, Choice(
            [.. effects.Select(e => ZoomEffects.Title(e))],
            Array.IndexOf(effects, style.ZoomEffect), index => change(s => s.ZoomEffect = effects[index]))),
            Row(Strings.Settings_HideCursor, Switch(style.CursorHidesWhenStill,
                value => change(s => s.CursorHidesWhenStill = value))),
            Row(Strings.Settings_CursorHighlight, Switch(style.CursorHalo,
                value => change(s => s.CursorHalo = value)))));

        // Sounds: the clicks and typing the recordings are scored with, and how loud they are.
        add(HeadingText(Strings.Settings_Sounds));
        var volume = new Slider { Minimum = 0, Maximum = 1, Value = style.SoundVolume, Width = 200 };
        // Written on every step of a drag, not only when it ends.
        volume.ValueChanged += (_, e) => change(s => s.SoundVolume = e.NewValue);
        add(Card(Row(Strings.Inspector_ClickSounds,
                Switch(style.ClickSounds, value => change(s => s.ClickSounds = value))),
            Row(Strings.Inspector_TypingSounds,
                Switch(style.TypingSounds, value => change(s => s.TypingSounds = value))),
            Row(Strings.Inspector_Volume, volume)));

        // Export: where a new project's finished recording goes.
        add(HeadingText(Strings.Settings_Export));
        var destinations = Enum.GetValues<ExportDestination>();
        add(Card(Row(Strings.Settings_ExportFor, Choice(
            [.. destinations.Select(d => OutputChoices.Title(d))],
            Array.IndexOf(destinations, style.Destination),
            index => change(s => s.Destination = destinations[index])))));

        var reset = Button(Strings.Settings_StandardLook, () =>
        {
            // A fresh ProjectStyle is taken as the standard look.
            preferences.NewProjectStyle = new ProjectStyle();
            // Filled again so every control shows the standard style just stored.
            page.Fill();
        });
        reset.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        reset.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        add(reset);
    }

    /// <summary>A gradient preset's name, by its id.</summary>
    public static string GradientName(int id) => id switch
    {
        0 => Strings.Gradient_Amber,
        1 => Strings.Gradient_Ocean,
        2 => Strings.Gradient_Violet,
        3 => Strings.Gradient_Mint,
        4 => Strings.Gradient_Rose,
        5 => Strings.Gradient_Sky,
        6 => Strings.Gradient_Graphite,
        _ => Strings.Gradient_Mist,
    };

    /// <summary>Where recordings live: the projects folder, and the folder exports go to.</summary>
    private static void Storage(Window owner, PageHost page)
    {
        var preferences = Preferences.Shared;

        void add(UIElement element) => page.Children.Add(element);

        void chooseProjectsFolder()
        {
            var folder = PickFolder(owner, StorageLocations.ProjectsFolder);
            if (folder is null) return;
            // Choosing the default folder stores null, so the setting goes back to following the
            // default. The comparison ignores case, as Windows paths do.
            preferences.ProjectsFolder = string.Equals(folder, StorageLocations.DefaultProjectsFolder,
                StringComparison.OrdinalIgnoreCase) ? null : folder;
            // The path shown and the Use Videos button both depend on the folder, so the page is
            // drawn again.
            page.Fill();
        }

        void useProjectsInVideos()
        {
            // Null means projects follow the default folder.
            preferences.ProjectsFolder = null;
            page.Fill();
        }

        void chooseExportFolder()
        {
            var folder = PickFolder(owner, preferences.ExportFolder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            if (folder is null) return;
            preferences.ExportFolder = folder;
            page.Fill();
        }

        add(Secondary(Strings.Settings_StorageIntro));

        // The folder projects are kept in — the default one, or one chosen here; choosing the default again
        // goes back to following it.
        add(HeadingText(Strings.Settings_ProjectsFolder));
        var buttons = new List<UIElement> { Button(Strings.Settings_OpenFolder,
                () => LinkOpener.OpenFolder(StorageLocations.ProjectsFolder)),
            Button(Strings.Settings_Change, chooseProjectsFolder) };
        // Offered only while projects are kept outside the default folder.
        if (!StorageLocations.ProjectsInDefault)
            buttons.Add(Button(Strings.Settings_UseVideos, useProjectsInVideos));
        add(Card(Row(StorageLocations.DisplayPath(StorageLocations.ProjectsFolder), Buttons([.. buttons]))));
        add(FooterText(Strings.Settings_ProjectsFooter));

        // Where an export lands: the folder still to choose when not, with a way there once it has been chosen.
        add(HeadingText(Strings.Settings_ExportFolder));
        // Held in a local so the Open button acts on the folder shown, even if the setting changes
        // before the page is filled again.
        var exports = preferences.ExportFolder;
        var rows = new List<UIElement>();
        if (exports is not null) rows.Add(Button(Strings.Settings_OpenFolder,
            () => LinkOpener.OpenFolder(exports)));
        // Reads Choose until a folder has been picked, then Change.
        rows.Add(Button(preferences.ExportFolder is null
            ? Strings.Settings_Choose : Strings.Settings_Change, chooseExportFolder));
        add(Card(Row(preferences.ExportFolder ?? Strings.Settings_ExportNotChosen, Buttons([.. rows]))));
        add(FooterText(Strings.Settings_ExportFooter));
    }

    /// <summary>Asks for a folder, starting at <paramref name="start"/> when it exists and the videos folder
    /// otherwise.</summary>
    public static string? PickFolder(Window owner, string start)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(start) ? start
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        // ShowDialog returns a nullable bool. Only true counts as a pick; cancelling or closing
        // gives null.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Privacy: what the app does with recordings, the camera and microphone access Windows grants, and the
    /// privacy policy.
    /// </summary>
    private static void Permissions(PageHost page)
    {
        void add(UIElement element) => page.Children.Add(element);
        add(Secondary(Strings.Settings_PrivacyIntro));

        // Camera and microphone access — the switches Windows keeps, with what each is set to now.
        add(HeadingText(Strings.Settings_Permissions));
        add(Card(
            Row(Strings.Settings_CameraAccess,
                Button(Strings.Settings_OpenWindowsSettings,
                    () => WindowsSettings.Open("ms-settings:privacy-webcam")),
                PrivacyAccess.Describe(PrivacyAccess.Camera())),
            Row(Strings.Settings_MicrophoneAccess,
                Button(Strings.Settings_OpenWindowsSettings,
                    () => WindowsSettings.Open("ms-settings:privacy-microphone")),
                PrivacyAccess.Describe(PrivacyAccess.Microphone()))));
        add(FooterText(Strings.Settings_PermissionsFooter));
        var policy = SettingsParts.Link(Strings.About_Privacy, () => OpenLink(Website.PrivacyPolicy),
            Website.PrivacyPolicy.AbsoluteUri);
        policy.Margin = new Thickness(2, 12, 0, 0);
        add(policy);
    }

    /// <summary>About the studio: its logo, version and summary, its links, the privacy note and the copyright
    /// lines.</summary>
    private static void About(Window owner, PageHost page)
    {
        var links = new List<UIElement>
        {
            SettingsParts.LinkLine(Strings.About_Website, () => OpenLink(Website.HomeInLanguage()),
                Website.HomeInLanguage().AbsoluteUri, true, null, true),
            SettingsParts.LinkLine(Strings.Help_WelcomeGuide, WelcomeWindow.ShowSingle, null, true, null, false),
            SettingsParts.LinkLine(Strings.Update_WhatsNew, () => OpenLink(Website.WhatsNew()),
                Website.WhatsNew().AbsoluteUri, true, null, true),
            SettingsParts.LinkLine(Strings.About_Support, () => OpenLink(Website.SupportPage()),
                Website.SupportPage().AbsoluteUri, true, null, true),
        };
        // Offered until a review has been sent.
        if (!Preferences.Shared.ReviewSent)
            links.Add(SettingsParts.LinkLine(Strings.Review_Write,
                () => Direct.ReviewWindow.ShowSingle(owner), null, true, null, false));
        // From here on the links are added whether or not a review has been sent.
        links.Add(SettingsParts.LinkLine(Strings.Idea_Suggest, Direct.InstallationIdSection.SuggestFeature,
            null, true, null, true));
        links.Add(SettingsParts.LinkLine(Strings.About_Acknowledgements,
            () => AboutWindow.ShowAcknowledgements(owner), null, true, null, false));
        links.Add(SettingsParts.LinkLine(Strings.Settings_BuyCoffee,
            () => OpenLink(new Uri(CoffeeLink.Address)), CoffeeLink.Address, true, null, true));

        // The privacy note, with the link to the policy.
        var identity = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        identity.Children.Add(new TextBlock { Text = Strings.Settings_PrivacyHeadline, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var privacyText = SettingsParts.Sub(Strings.About_PrivacyText);
        privacyText.Margin = new Thickness(0, 4, 0, 8);
        identity.Children.Add(privacyText);
        identity.Children.Add(SettingsParts.Link(Strings.About_Privacy,
            () => OpenLink(Website.PrivacyPolicy), Website.PrivacyPolicy.AbsoluteUri));
        var mark = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        // The copyright lines.
        foreach (var line in new[] { Strings.About_Copyright, Strings.About_MadeIn })
        {
            var note = SettingsParts.Sub(line);
            note.FontSize = 12;
            note.Margin = new Thickness(2, 1, 0, 1);
            mark.Children.Add(note);
        }
        ImageSource? logo = null;
        // A logo that cannot load leaves the About page drawn without one. Other exception types
        // still propagate.
        try { logo = AppIcons.Logo; }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException
            or InvalidOperationException) { }
        page.Children.Add(SettingsParts.About(logo, "Studio",
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.About_Version, AboutWindow.Version),
            Strings.About_Summary,
            SettingsParts.Group(Strings.Settings_Links, links.ToArray()),
            SettingsParts.Group(Strings.Settings_Privacy, identity),
            mark));
    }

    /// <summary>A section's page: filled from its fill, spaced, and filled again whenever it shows after the
    /// first time.</summary>
    internal sealed class PageHost : StackPanel
    {
        private readonly Action<PageHost> _fill;
        /// <summary>
        /// Set by FillFirst and cleared by the next ShowAgain, so a page just built is not filled a
        /// second time straight away; every later ShowAgain fills it anew.
        /// </summary>
        private bool _fresh;

        public PageHost(Action<PageHost> fill)
        {
            _fill = fill;
        }

        public void Fill()
        {
            Children.Clear();
            _fill(this);
            Space(this);
            // Sections built by the local helper return null and add their own rows. Only an extra
            // page hands back one element, and when that element is a panel its children are
            // spaced as well.
            if (Children.Count == 1 && Children[0] is Panel inner)
                Space(inner);
        }

        public void FillFirst()
        {
            Fill();
            _fresh = true;
        }

        /// <summary>
        /// The first call after FillFirst only clears the flag. Every later call empties the page
        /// and fills it again, so it shows values changed while it was hidden.
        /// </summary>
        public void ShowAgain()
        {
            if (_fresh)
            {
                _fresh = false;
                return;
            }
            Fill();
        }
    }
}
