/*
 * Lists the monitors and top-level windows that can be recorded and wraps the chosen one as a
 * capture target. Displays collects each monitor's handle, bounds and DPI scale through a native
 * enumeration callback, then sorts and numbers them for their localized names. DisplayOf maps a
 * window onto one of those displays. Windows filters the window enumeration down to recordable
 * windows of other processes and names each by its executable. No state is kept between calls, so
 * every call enumerates again.
 */
using System.Runtime.InteropServices;

using TorveTra.Foundation;
using TorveTra.Projects;
using TorveTra.Resources;

using System.Windows;
using System.Windows.Interop;
namespace TorveTra.Recording;

public sealed record WindowInfo(IntPtr Handle, string Title, string AppName, Int32Rect Bounds, uint ProcessId);

public sealed record CaptureTarget(DisplayInfo? Display, WindowInfo? Window)
{
    public static CaptureTarget ForDisplay(DisplayInfo display) => new(display, null);
    public static CaptureTarget ForWindow(WindowInfo window) => new(null, window);

    /// <summary>
    /// A target with a window counts as a window source; otherwise it is a display source.
    /// </summary>
    public SourceKind Kind => Window is null ? SourceKind.Display : SourceKind.Window;

    /// <summary>
    /// The app name is prefixed only when the title lacks it: "Notepad" with "notes.txt" gives
    /// "Notepad - notes.txt", but with "notes.txt - Notepad" it gives the title alone; an empty app
    /// name also gives the title alone.
    /// </summary>
    public string Name => Window is { } w
        ? w.AppName.Length > 0 && !w.Title.Contains(w.AppName, StringComparison.OrdinalIgnoreCase)
            ? $"{w.AppName} - {w.Title}" : w.Title
        : Display?.Name ?? "";
}

public static class CaptureSources
{
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x80;

    public static IReadOnlyList<DisplayInfo> Displays()
    {
        List<(IntPtr Handle, string Device, Int32Rect Bounds, double Scale, bool Primary)> found = new();

        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr handle, IntPtr _, ref Native.RECT _, IntPtr _) =>
        {
            Native.MONITORINFOEX info = new() { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            if (Native.GetMonitorInfo(handle, ref info))
            {
                // Zero means success, so 144 dpi gives a scale of 1.5; on failure the scale falls
                // back to 1.0.
                double scale = Native.GetDpiForMonitor(handle, 0, out uint dpi, out _) == 0 ? dpi / 96.0 : 1.0;
                Native.RECT monitor = info.rcMonitor;
                found.Add((handle, info.szDevice, new Int32Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height), scale, (info.dwFlags & 1) != 0));
            }
            // Returning true keeps enumerating, so a monitor whose info cannot be read is skipped
            // rather than ending the list.
            return true;
        }, IntPtr.Zero);

        // The primary sorts first, the rest left to right and then top to bottom, and numbering
        // follows that order, so the primary is always display 1.
        return [.. found.OrderByDescending(d => d.Primary).ThenBy(d => d.Bounds.X).ThenBy(d => d.Bounds.Y)
            .Select((d, index) => new DisplayInfo(d.Handle, d.Device,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, d.Primary ? Strings.Display_NamePrimary : Strings.Display_Name, index + 1, d.Bounds.Width, d.Bounds.Height), d.Bounds, d.Scale, d.Primary))];
    }

    public static DisplayInfo DisplayOf(IntPtr window)
    {
        // The flag picks the nearest monitor when the window lies on none.
        IntPtr monitor = Native.MonitorFromWindow(window, 2u);
        IReadOnlyList<DisplayInfo> displays = Displays();
        // Falls back to the first display, which is the primary under the sort in Displays.
        return displays.FirstOrDefault(d => d.Handle == monitor) ?? displays[0];
    }

    /// <summary>Visible, titled top-level windows of other processes, in enumeration order.</summary>
    public static IReadOnlyList<WindowInfo> Windows()
    {
        List<WindowInfo> windows = [];
        uint self = (uint)Environment.ProcessId;
        // Caches app names so each process is inspected only once, however many windows it owns.
        Dictionary<uint, string> names = [];

        Native.EnumWindows((handle, _) =>
        {
            if (!Native.IsWindowVisible(handle) || Native.IsIconic(handle) || Native.IsCloaked(handle))
            {
                return true;
            }
            if ((Native.GetWindowLongPtr(handle, GwlExStyle) & WsExToolWindow) != 0)
            {
                return true;
            }

            string title = Native.WindowTitle(handle);
            if (title.Length == 0)
            {
                return true;
            }

            Native.GetWindowThreadProcessId(handle, out uint process);
            if (process == self)
            {
                return true;
            }

            Native.RECT bounds = Native.VisibleBounds(handle);
            // Skips windows under 40 pixels in either direction.
            if (bounds.Width < 40 || bounds.Height < 40)
            {
                return true;
            }

            if (!names.TryGetValue(process, out string? app))
            {
                app = AppName(process);
                names[process] = app;
            }

            windows.Add(new WindowInfo(handle, title, app, new Int32Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height), process));
            return true;
        }, 0);

        return windows;
    }

    /// <summary>
    /// Prefers the executable's file description, then the process name; returns empty when the
    /// process cannot be inspected, which leaves the target's name as the bare title.
    /// </summary>
    private static string AppName(uint process)
    {
        try
        {
            using System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)process);
            string? path = p.MainModule?.FileName;
            if (path is null)
            {
                return p.ProcessName;
            }
            string description = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription ?? "";
            return string.IsNullOrWhiteSpace(description) ? p.ProcessName : description.Trim();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return "";
        }
    }
}
