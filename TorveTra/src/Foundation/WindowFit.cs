using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

using TorveTra.Resources;

namespace TorveTra.Foundation;

/// <summary>
/// Every dialog in this project is made for a standard monitor.  On a display
/// smaller than that - a laptop - `Window.ShowDialog()` still happily centres a
/// window taller than the whole screen, which puts its title bar above the top
/// edge where it cannot even be dragged, and cuts its buttons off at the bottom.
///
/// Clamping inside `Show` would be circular: the clamped size is what the next
/// person asks for again.  What matters is the size a window is actually drawn
/// at - `SizeToContent` rewrites `Width`/`Height` from the measured content
/// whenever the content changes - so the fit runs there, the one place that
/// knows the final size.
/// </summary>
public static class WindowFit
{
    public const double Margin = 8;
    static bool s_used;

    public static void UseForEveryWindow()
    {
        // Class handlers cannot be unregistered, so a second call would attach both handlers again
        // and run every fit twice.
        if (s_used) return;
        s_used = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Fit((Window)sender)));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((sender, _) =>
            {
                var window = (Window)sender;
                // Only windows still sized to their content are refitted on resize. Fit switches a
                // window to Manual, so its own resize, or one the user drags, does not start
                // another fit.
                if (window.SizeToContent != SizeToContent.Manual && window.IsLoaded)
                    Fit(window);
            }));
    }

    /// <summary>
    /// A window only ever clips the same way: its body is taller than its
    /// screen and the body took `VerticalAlignment.Center`, which on equal
    /// margins hides the title and gives the footer the same bite.  A
    /// `ScrollViewer` around the body is the entire fit - the body scrolls and
    /// the title and footer stay where they always were, so every dialog is
    /// identical on a small display and on a large one.
    /// </summary>
    public static System.Windows.Controls.ScrollViewer Scrolling(UIElement body) => new()
    {
        Content = body,
        // Content too large to fit keeps its natural size inside the viewport,
        // where a column of dropdowns with long values becomes one fixed-width
        // stack that the scroll bar then cannot match.  Wrapping keeps the
        // viewport and the content in agreement, so the scrollable extent is
        // the content's height and no more - wider content wraps inside the
        // body, which every body in this project does by design (`WrapPanel`,
        // `TextWrapping="Wrap"`).  The fit cannot force the window narrower:
        // `WindowFit.Fitted` pins the width at the window's minimum, which
        // this project sets wholly with the needs of its text in mind.
        Focusable = false,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
    };

    public static void Fit(Window window)
    {
        // Borderless, maximised and minimised windows have no title bar the fit could bring back
        // on screen.
        if (window.WindowStyle == WindowStyle.None || window.WindowState != WindowState.Normal)
            return;
        if (WorkArea(window) is not { } area || area.IsEmpty)
            return;

        // Before the first layout the actual size is 0, so the requested size stands in. A NaN
        // width, height or position means there is nothing to place yet.
        double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (double.IsNaN(width) || double.IsNaN(height) || double.IsNaN(window.Left) || double.IsNaN(window.Top))
            return;

        // Never ask for more than the area can give, or the minimum below would pin
        // the window to an unreachable size and `Fitted` would park it off screen.
        double cap = Math.Max(0, area.Width - Margin * 2);
        double capHeight = Math.Max(0, area.Height - Margin * 2);
        // A minimum is lowered only, never raised. For example, a 768-pixel work area gives
        // capHeight 752, so MinHeight 900 becomes 752.
        if (window.MinWidth > cap) window.MinWidth = cap;
        if (window.MinHeight > capHeight) window.MinHeight = capHeight;

        Rect fitted = Fitted(new Rect(window.Left, window.Top, width, height), area, window.MinWidth, window.MinHeight);
        if (fitted.Width != width || fitted.Height != height)
        {
            // This has to be Manual before the sizes are set, or SizeToContent writes the measured
            // content size straight back over them.
            window.SizeToContent = SizeToContent.Manual;
            window.Width = fitted.Width;
            window.Height = fitted.Height;
        }
        if (fitted.Left != window.Left) window.Left = fitted.Left;
        if (fitted.Top != window.Top) window.Top = fitted.Top;
    }

    /// <summary>
    /// A rectangle small enough for <paramref name="area"/> with the title bar
    /// (the top) on screen.  Exposed as its own function because the geometry
    /// needs no screen at all, and proving it does not would otherwise mean
    /// showing a window to a machine.
    /// </summary>
    public static Rect Fitted(Rect bounds, Rect area, double minWidth, double minHeight)
    {
        // The half-pixel slack absorbs fractions left by the DPI division, so a window flush with
        // an edge is returned unchanged.
        if (bounds.Left >= area.Left - 0.5 && bounds.Top >= area.Top - 0.5
            && bounds.Right <= area.Right + 0.5 && bounds.Bottom <= area.Bottom + 0.5)
            return bounds;

        var room = new Rect(area.Left + Margin, area.Top + Margin,
                            Math.Max(0, area.Width - Margin * 2), Math.Max(0, area.Height - Margin * 2));

        // A window that even the entire screen cannot hold is shrunk to what it
        // can hold.  The place it had centred to is wrong whatever else is
        // done - half of a too-tall window above the top edge cannot be reached
        // by dragging because the bar with its handles is off screen.
        double width = bounds.Width > area.Width + 0.5 ? Math.Max(minWidth, room.Width) : bounds.Width;
        // For example, a 1200-high window in a 1080 area becomes max(minHeight, 1064), the area
        // less both margins.
        double height = bounds.Height > area.Height + 0.5 ? Math.Max(minHeight, room.Height) : bounds.Height;

        // A window whose size held within half a pixel keeps its place, slid back inside the area.
        // A resized one is centred afresh.
        double left = Math.Abs(width - bounds.Width) <= 0.5
            ? Math.Min(Math.Max(bounds.Left, area.Left), area.Right - width)
            : Centred(width, room.Left, room.Width, area.Left, area.Width);
        double top = Math.Abs(height - bounds.Height) <= 0.5
            ? Math.Min(Math.Max(bounds.Top, area.Top), area.Bottom - height)
            : Centred(height, room.Top, room.Height, area.Top, area.Height);

        // A title clipped off the left edge is as unreachable as one off the top.
        left = Math.Max(left, area.Left);
        // This runs after the right and bottom clamps, so a window wider or taller than the area
        // keeps its left and top edges visible and overflows the other way.
        top = Math.Max(top, area.Top);
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Content that fits the room is centred between the margins. Anything longer is centred on the
    /// whole area, starting at its edge once it is longer than the area itself.
    /// </summary>
    static double Centred(double length, double roomStart, double roomLength, double areaStart, double areaLength)
        => length <= roomLength ? roomStart + (roomLength - length) / 2 : areaStart + Math.Max(0, areaLength - length) / 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// This must hold the structure's own size before the call, because GetMonitorInfo reads it
        /// to know which layout it is filling.
        /// </summary>
        public int Size;
        public Native.RECT Monitor;
        public Native.RECT Work;
        public int Flags;
    }

    /// <summary>
    /// With this flag a window lying off every monitor still gets the nearest monitor instead of 0.
    /// </summary>
    const int MonitorDefaultToNearest = 2;

    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    static extern nint MonitorFromWindow(nint window, int flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    static Rect? MonitorWorkArea(Window window)
    {
        // Measuring a desktop that is not there would refuse every dialog at
        // its minimum - the whole machine under the build, which reports no
        // displays at all, is the rig, not a small screen.
        if (AppWindows.Offscreen)
            return null;
        nint handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A window that has no native handle yet cannot be measured.
        if (handle == 0) return null;
        nint monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return null;
        // The monitor reports physical pixels and WPF lays out in device-independent units. At
        // 150%, a 2880-pixel work area becomes 1920 units.
        DpiScale scale = VisualTreeHelper.GetDpi(window);
        Native.RECT work = info.Work;
        return new Rect(work.Left / scale.DpiScaleX, work.Top / scale.DpiScaleY,
                        (work.Right - work.Left) / scale.DpiScaleX, (work.Bottom - work.Top) / scale.DpiScaleY);
    }

    /// <summary>The test seam: a fake screen returns its own working area.</summary>
    internal static Func<Window, Rect?> WorkArea { get; set; } = MonitorWorkArea;
}
