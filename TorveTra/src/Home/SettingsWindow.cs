using System.Windows;
using System.Windows.Input;
using TorveTra.Foundation;

namespace TorveTra.Home;

/// <summary>
/// The app's preferences: one window, opened on demand, split into named
/// sections. Every control is connected to Preferences, so a change here takes effect
/// immediately and the next launch finds it the way it was left.
/// </summary>
public sealed class SettingsWindow : Window
{
    public const double StartWidth = 880;
    public const double StartHeight = 640;

    public const double MinimumWidth = 720;
    public const double MinimumHeight = 420;

    /// <summary>
    /// At most one settings window exists. This is cleared when it closes.
    /// </summary>
    private static SettingsWindow? s_shown;

    /// <summary>Opens the one settings window, or brings the one already open to the front.</summary>
    public static void ShowSingle(string section)
    {
        // Open earlier, still running its slide out: let that finish and open a new one rather
        // than handing focus to a window the user already chose to close.
        if (TorveTra.Foundation.WindowClosing.WaitIfClosing(ref s_shown, () => ShowSingle(section))) return;
        if (s_shown is null)
        {
            var owner = HomeWindow.Shown ?? TorveTra.Foundation.AppWindows.Latest;
            s_shown = new SettingsWindow();
            s_shown.Closed += (_, _) => s_shown = null;
            // Placed before anything shows it, so the window opens where it should have last
            // time rather than in the middle of the screen and then jumping.
            SettingsPlacement.Place(s_shown, owner);
            TorveTra.Foundation.AppWindows.Track(s_shown);
            // Selected before Show, so the first frame already shows the requested section.
            s_shown.Select(section);
            s_shown.Show();
        }
        else s_shown.Select(section);

        TorveTra.Foundation.AppWindows.Activate(s_shown);

        // Kept in a local because s_shown may be null by the time the callback runs, if the window
        // closed in between.
        var shown = s_shown;
        // Runs at Input priority, after activation has settled. Focus moves only if the window
        // really became active.
        shown.Panel.Dispatcher.BeginInvoke(() =>
        {
            if (shown.IsActive) shown.Panel.FocusSections();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    internal static SettingsWindow? Shown => s_shown;
    private readonly SettingsPanel _panel;

    internal SettingsPanel Panel => _panel;

    private SettingsWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = TorveTra.Resources.Strings.Settings_WindowTitle;
        Width = StartWidth; Height = StartHeight;
        MinWidth = MinimumWidth; MinHeight = MinimumHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        _panel = SettingsPages.CreatePanel(this);

        _panel.CloseRequested += () => TorveTra.Foundation.WindowClosing.CloseSafely(this);
        // Tab and Ctrl+Tab wrap around inside the panel instead of leaving it.
        KeyboardNavigation.SetTabNavigation(_panel, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(_panel, KeyboardNavigationMode.Cycle);
        Content = _panel;
        // Ctrl+W closes through the same path as the panel's own close request.
        InputBindings.Add(new KeyBinding(new Command(() => TorveTra.Foundation.WindowClosing.CloseSafely(this)),
            Key.W, ModifierKeys.Control));
    }

    internal void Select(string section)
    {
        // An unknown section name opens "General" instead of nothing.
        _panel.Select(_panel.Sections.Items.Cast<System.Windows.Controls.ListBoxItem>()
            .Any(item => (string?)item.Tag == section) ? section : "General");
    }

    /// <summary>Needs no route to a window.</summary>
    private sealed class Command(Action action) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so there is never a change to announce.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }
}
