using System.Windows;
using System.Windows.Interop;
using TorveTra.Foundation;

namespace TorveTra.Recording;

/// <summary>Puts a session's own windows in their places on the desktop, in its pixels.</summary>
internal static class OnScreen
{
    /// <summary>
    /// Moves the window within <paramref name="area"/>, <paramref name="inset"/> pixels in from its
    /// edges: <paramref name="across"/> and <paramref name="down"/> go from 0 (left, top) to 1
    /// (right, bottom). In an offscreen run it stays where it was put.
    /// </summary>
    public static void Put(Window window, Int32Rect area, double across, double down, int inset)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (AppWindows.Offscreen || handle == 0 || !Native.GetWindowRect(handle, out var bounds)) return;
        Native.MoveTo(handle,
            area.X + inset + (int)((area.Width - 2 * inset - bounds.Width) * across),
            area.Y + inset + (int)((area.Height - 2 * inset - bounds.Height) * down));
    }

    /// <summary>Keeps a window that stays up while recording out of the picture and out of the
    /// way: no capture shows it, and it takes no focus. <paramref name="what"/> names it in the log.</summary>
    public static void Aside(Window window, string what)
    {
        var handle = new WindowInteropHelper(window).Handle;
        Native.ExcludeFromCapture(handle, what);
        Native.NoActivate(handle);
    }
}
