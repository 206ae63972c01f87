using System.Windows;

namespace TorveTra.Foundation;

/// <summary>
/// The app's windows as one set: which one the user was in last, bringing one forward, hiding all
/// of them for a recording, and the offscreen run a check rig uses.
/// </summary>
public static class AppWindows
{
    /// <summary>
    /// Where offscreen windows go: far left of and above any desktop, yet nowhere near the
    /// -32000 Windows parks minimised windows at.
    /// </summary>
    private const double Far = -20000;

    /// <summary>The tracked windows, the one active last at the end.</summary>
    private static readonly List<Window> s_tracked = [];

    /// <summary>
    /// Set by the start for a check run: every window opens off screen without taking focus, and
    /// nothing waits for a person - no dialog, sound, camera, countdown or input hook.
    /// </summary>
    public static bool Offscreen { get; set; }

    /// <summary>The standalone window the user was in last that is still on screen, or null.</summary>
    public static Window? Latest => s_tracked.LastOrDefault(w => w.IsVisible);

    /// <summary>
    /// Counts a standalone window - one with its own taskbar entry - among the app's windows, so
    /// it can become <see cref="Latest"/>. It leaves the set when it closes.
    /// </summary>
    public static void Track(Window window)
    {
        if (s_tracked.Contains(window)) return;
        // A window is tracked as it opens, so until another is activated it is the latest.
        s_tracked.Add(window);
        window.Activated += (_, _) =>
        {
            s_tracked.Remove(window);
            s_tracked.Add(window);
        };
        window.Closed += (_, _) => s_tracked.Remove(window);
    }

    /// <summary>Brings the window to the front, restoring it when minimised. Offscreen it stays where it is.</summary>
    public static void Activate(Window window)
    {
        if (Offscreen) return;
        // Restore, unlike setting Normal, brings a window minimised from maximised back maximised.
        if (window.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(window);
        window.Activate();
    }

    /// <summary>The app's open windows of one kind, tracked or not.</summary>
    public static IEnumerable<T> OfType<T>() where T : Window
        => Application.Current?.Windows.OfType<T>() ?? [];

    /// <summary>
    /// Hides every window of the app that is on screen and returns what shows them again; a window
    /// closed in between stays closed.
    /// </summary>
    public static Action HideAll()
    {
        List<Window> hidden = Application.Current?.Windows.OfType<Window>().Where(w => w.IsVisible).ToList() ?? [];
        foreach (var window in hidden) window.Hide();
        return () =>
        {
            // Shown in the order they were made, so an owner is back before what it owns.
            foreach (var window in hidden)
                if (!WindowClosing.IsClosingOrClosed(window)) window.Show();
        };
    }

    /// <summary>
    /// Puts a window that has not been shown yet off every screen, where it still lays out and
    /// draws - and can be saved as a picture - but takes no focus and has no taskbar entry.
    /// </summary>
    public static void PlaceOffscreen(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = Far;
        window.Top = Far;
        window.ShowActivated = false;
        window.ShowInTaskbar = false;
    }
}
