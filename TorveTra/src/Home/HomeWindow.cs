using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TorveTra.Direct;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Projects;
using TorveTra.Recording;
using TorveTra.Resources;

namespace TorveTra.Home;

/// <summary>
/// The main window: how to record and what, the button that starts it, and the projects and
/// guides in the projects folder to open. Its menu holds the settings, help, updates, the review
/// and About; Ctrl+, opens the settings and F1 the help.
/// </summary>
public sealed class HomeWindow : Window
{
    private static HomeWindow? s_shown;

    private readonly ComboBox _mode = new() { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _source = new() { MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220 };
    private readonly ListBox _projects = new() { BorderThickness = new(0) };

    /// <summary>What each entry of the source list records, in the list's order.</summary>
    private List<CaptureTarget> _targets = [];

    /// <summary>The home window while it is open, or null.</summary>
    public static HomeWindow? Shown => s_shown;

    /// <summary>Brings the open home window up to date, after a recording is saved.</summary>
    public static void RefreshIfShown() => s_shown?.RefreshChoices();

    public HomeWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.App_Name;
        Width = 760; Height = 580;
        MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        if (AppWindows.Offscreen) AppWindows.PlaceOffscreen(this);
        s_shown = this;
        Closed += (_, _) => s_shown = null;
        AppWindows.Track(this);

        foreach (string mode in new[] { Strings.Home_ModeVideo, Strings.Home_ModeGuide, Strings.Home_ModeVideoAndGuide })
            _mode.Items.Add(mode);
        _mode.SelectionChanged += (_, _) =>
        {
            if (_mode.SelectedIndex >= 0) Preferences.Shared.Mode = (SessionMode)_mode.SelectedIndex;
        };
        // Windows open and close while this one waits, so the sources are listed again each time the list opens.
        _source.DropDownOpened += (_, _) => ListSources();
        AutomationProperties.SetName(_mode, Strings.Home_Mode);
        AutomationProperties.SetName(_source, Strings.Home_Source);

        var record = new Button
        {
            Content = Strings.Home_Record, MinWidth = 140, Padding = new(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 16, 0, 0)
        };
        record.SetResourceReference(StyleProperty, "AccentButtonStyle");
        record.Click += (_, _) =>
        {
            if (_source.SelectedIndex >= 0) SessionController.Shared.Start(_targets[_source.SelectedIndex]);
        };
        // Record waits while a session records and while it saves.
        void followSession() => record.IsEnabled = !SessionController.Shared.IsRunning;
        followSession();
        SessionController.Shared.StateChanged += followSession;
        Closed += (_, _) => SessionController.Shared.StateChanged -= followSession;
        // Another projects folder, or a mode that settings sync brought, shows at once.
        void followPreferences(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(Preferences.ProjectsFolder) or nameof(Preferences.Mode))
                Dispatcher.BeginInvoke(RefreshChoices);
        }
        Preferences.Shared.PropertyChanged += followPreferences;
        Closed += (_, _) => Preferences.Shared.PropertyChanged -= followPreferences;

        _projects.SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        _projects.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        _projects.MouseDoubleClick += (_, _) => OpenChosen();
        _projects.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) OpenChosen();
        };
        AutomationProperties.SetName(_projects, Strings.Home_Projects);

        var menu = new Button { Content = "\uE700", ToolTip = Strings.Home_Menu, Width = 36, Height = 32 };
        menu.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(menu, Strings.Home_Menu);
        menu.Click += (_, _) =>
        {
            // Made afresh each time, so the update and review entries say what holds now.
            menu.ContextMenu = Menu();
            menu.ContextMenu.PlacementTarget = menu;
            menu.ContextMenu.Placement = PlacementMode.Bottom;
            menu.ContextMenu.IsOpen = true;
        };

        var top = new DockPanel();
        DockPanel.SetDock(menu, Dock.Right);
        top.Children.Add(menu);
        top.Children.Add(new TextBlock { Text = Strings.App_Name, FontSize = 24, FontWeight = FontWeights.SemiBold });
        var choices = new StackPanel { Margin = new(0, 12, 0, 20) };
        choices.Children.Add(new TextBlock { Text = Strings.Home_Mode, Margin = new(0, 0, 0, 4) });
        choices.Children.Add(_mode);
        choices.Children.Add(new TextBlock { Text = Strings.Home_Source, Margin = new(0, 12, 0, 4) });
        choices.Children.Add(_source);
        choices.Children.Add(record);
        var heading = new TextBlock { Text = Strings.Home_Projects, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) };

        var root = new DockPanel { Margin = new(24) };
        foreach (var part in new FrameworkElement[] { top, choices, heading })
        {
            DockPanel.SetDock(part, Dock.Top);
            root.Children.Add(part);
        }
        root.Children.Add(_projects);
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) HelpWindow.ShowSingle();
            else if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control) SettingsPages.Show();
            else return;
            e.Handled = true;
        };
        RefreshChoices();
    }

    /// <summary>Shows the mode set now, the displays and windows there are, and the projects and guides saved.</summary>
    public void RefreshChoices()
    {
        _mode.SelectedIndex = (int)Preferences.Shared.Mode;
        ListSources();

        _projects.Items.Clear();
        string saved = StorageLocations.ProjectsFolder;
        if (!Directory.Exists(saved)) return;
        // The newest first.
        foreach (string folder in Directory.EnumerateDirectories(saved).OrderByDescending(Directory.GetLastWriteTime))
        {
            bool project = ProjectStore.IsProject(folder);
            // Anything else in the folder is none of the app's.
            if (!project && !File.Exists(GuideStore.GuidePath(folder))) continue;
            var entry = new StackPanel { Margin = new(4, 6, 4, 6) };
            entry.Children.Add(new TextBlock { Text = Path.GetFileName(folder), FontWeight = FontWeights.SemiBold });
            var detail = new TextBlock
            {
                Text = (project ? Strings.Home_ModeVideo : Strings.Home_ModeGuide) + " \u00B7 "
                    + Directory.GetLastWriteTime(folder).ToString("g", CultureInfo.CurrentCulture)
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            entry.Children.Add(detail);
            _projects.Items.Add(new ListBoxItem { Content = entry, Tag = folder });
        }
    }

    /// <summary>Lists the displays, the main one first, then the windows; what was chosen stays chosen while it is there.</summary>
    private void ListSources()
    {
        CaptureTarget? chosen = _source.SelectedIndex >= 0 ? _targets[_source.SelectedIndex] : null;
        _targets = [.. CaptureSources.Displays().Select(CaptureTarget.ForDisplay), .. CaptureSources.Windows().Select(CaptureTarget.ForWindow)];
        _source.Items.Clear();
        foreach (var target in _targets) _source.Items.Add(target.Name);
        int same = chosen is null ? -1
            : _targets.FindIndex(t => t.Display?.DeviceName == chosen.Display?.DeviceName && t.Window?.Handle == chosen.Window?.Handle);
        _source.SelectedIndex = _targets.Count == 0 ? -1 : Math.Max(0, same);
    }

    private void OpenChosen()
    {
        if (_projects.SelectedItem is ListBoxItem { Tag: string folder }) Opener.Open(folder);
    }

    /// <summary>The menu: settings, help and welcome, the updates and the review, and About.</summary>
    private ContextMenu Menu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item(Strings.About_Settings, "Ctrl+,", () => SettingsPages.Show()));
        menu.Items.Add(Item(Strings.Help_Window, "F1", HelpWindow.ShowSingle));
        menu.Items.Add(Item(Strings.Help_WelcomeGuide, "", WelcomeWindow.ShowSingle));
        menu.Items.Add(new Separator());
        foreach (var item in UpdateNotifier.MenuItems()) menu.Items.Add(item);
        foreach (var item in ReviewWindow.MenuItems()) menu.Items.Add(item);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Strings.About_Title, "", () => AboutWindow.ShowSingle(this)));
        return menu;
    }

    private static MenuItem Item(string header, string keys, Action action)
    {
        var item = new MenuItem { Header = header, InputGestureText = keys };
        item.Click += (_, _) => action();
        return item;
    }
}
