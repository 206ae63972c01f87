using System.Windows;

namespace TorveTra.Foundation;

/// <summary>
/// Where a settings window opens: where the last one was left, or else over the window it was
/// opened from; off screen in an offscreen run.
/// </summary>
public static class SettingsPlacement
{
    /// <summary>The place and size the last settings window was left at, for this run.</summary>
    private static Rect? s_last;

    /// <summary>Places a window not yet shown, and keeps where it is left when it closes.</summary>
    public static void Place(Window window, Window? owner)
    {
        if (AppWindows.Offscreen)
        {
            AppWindows.PlaceOffscreen(window);
            return;
        }
        // Taken while closing: once closed, a window no longer has its bounds.
        window.Closing += (_, _) => s_last = window.RestoreBounds;
        if (s_last is { IsEmpty: false } last)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            (window.Left, window.Top, window.Width, window.Height) = (last.Left, last.Top, last.Width, last.Height);
        }
        else if (owner is { IsVisible: true, WindowState: WindowState.Normal } && !WindowClosing.IsClosingOrClosed(owner))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = owner.Left + (owner.ActualWidth - window.Width) / 2;
            window.Top = owner.Top + (owner.ActualHeight - window.Height) / 2;
        }
    }
}
