using System.Runtime.InteropServices;

namespace TorveTra.Foundation;

/// <summary>
/// The Win32 calls the recording side makes to find displays and windows and to keep its own
/// windows out of a capture. Sizes and positions are physical pixels on the whole desktop.
/// </summary>
public static class Native
{
    /// <summary>A rectangle by its edges, as Win32 hands it over.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    /// <summary>
    /// A monitor with its device name. cbSize must hold the structure's size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        /// <summary>Bit 1 marks the primary monitor.</summary>
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    public delegate bool MonitorEnumProc(nint monitor, nint dc, ref RECT bounds, nint data);
    public delegate bool WindowEnumProc(nint window, nint data);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    /// <summary>Kind 0 is the effective DPI. Returns 0 on success.</summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int kind, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(WindowEnumProc callback, nint data);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint window, out RECT bounds);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern long GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, char[] text, int length);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    /// <summary>Leaves the window out of screen captures while it stays on screen (Windows 10 2004 on).</summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// A window's title bar text, or "" when it has none.
    /// </summary>
    public static string WindowTitle(nint window)
    {
        int length = GetWindowTextLength(window);
        if (length <= 0) return "";
        // One more for the terminating zero the call always writes.
        var text = new char[length + 1];
        int copied = GetWindowText(window, text, text.Length);
        return new string(text, 0, Math.Max(0, copied));
    }

    /// <summary>
    /// Whether the window is cloaked: present and "visible" but not drawn, as a window on
    /// another virtual desktop or a suspended store app is.
    /// </summary>
    public static bool IsCloaked(nint window)
        => DwmGetWindowAttribute(window, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>
    /// What the window visibly covers. The window rectangle also holds the invisible resize
    /// borders of Windows 10 and later, so the frame bounds DWM draws are used where it gives
    /// them.
    /// </summary>
    public static RECT VisibleBounds(nint window)
    {
        if (DwmGetWindowAttribute(window, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frame, Marshal.SizeOf<RECT>()) == 0)
            return frame;
        GetWindowRect(window, out RECT bounds);
        return bounds;
    }

    /// <summary>
    /// Keeps one of the app's own windows out of every capture. <paramref name="what"/> names it
    /// in the log when Windows refuses, and the window is then recorded like any other.
    /// </summary>
    public static void ExcludeFromCapture(nint window, string what)
    {
        if (!SetWindowDisplayAffinity(window, WDA_EXCLUDEFROMCAPTURE))
            Log.Write($"{what} could not be left out of captures (error {Marshal.GetLastPInvokeError()}).");
    }

    /// <summary>Moves a window's top left corner to a desktop point; its size, its place among the
    /// windows and the focus stay as they are.</summary>
    public static void MoveTo(nint window, int x, int y)
        => SetWindowPos(window, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

    /// <summary>Makes a window one that a click does not activate and Alt+Tab does not list, so the
    /// window being worked in keeps the focus.</summary>
    public static void NoActivate(nint window)
        => SetWindowLongPtr(window, GWL_EXSTYLE, (nint)(GetWindowLongPtr(window, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
}
