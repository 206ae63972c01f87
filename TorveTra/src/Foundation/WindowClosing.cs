using System.Runtime.CompilerServices;
using System.Windows;

namespace TorveTra.Foundation;

/// <summary>
/// Closing windows without tripping over WPF: a window cannot be closed, shown or made an owner
/// while it is closing, and cannot own anything once it has closed. A close asked for here keeps
/// the window marked as closing until it has closed, so what would open it again waits for that.
/// </summary>
public static class WindowClosing
{
    /// <summary>Windows a close was asked for and not finished, with what waits for each.</summary>
    private static readonly Dictionary<Window, List<Action>> s_closing = [];

    /// <summary>Windows seen to close. Weak, so a closed window is not kept alive by being listed.</summary>
    private static readonly ConditionalWeakTable<Window, object> s_closed = new();

    /// <summary>
    /// Whether the window is on its way out or gone, so it can neither be shown nor own another.
    /// A window that has never been shown has no screen presence either and answers true.
    /// </summary>
    public static bool IsClosingOrClosed(Window window)
        => s_closing.ContainsKey(window) || s_closed.TryGetValue(window, out _)
           || PresentationSource.FromVisual(window) is null;

    /// <summary>
    /// For a single-window slot: when the window in it is still closing, runs
    /// <paramref name="retry"/> once it has closed (or once its close was called off) and returns
    /// true, so the caller stops. A window already closed is cleared from the slot.
    /// </summary>
    public static bool WaitIfClosing<T>(ref T? slot, Action retry) where T : Window
    {
        if (slot is not { } window) return false;
        if (s_closing.TryGetValue(window, out var waiting))
        {
            waiting.Add(retry);
            return true;
        }
        if (s_closed.TryGetValue(window, out _)) slot = null;
        return false;
    }

    /// <summary>
    /// Closes the window unless it is closing or closed already. A close WPF refuses because the
    /// window is in the middle of closing is left to the close under way.
    /// </summary>
    public static void CloseSafely(Window window)
    {
        if (s_closing.ContainsKey(window) || s_closed.TryGetValue(window, out _)) return;
        s_closing[window] = [];
        window.Closed += (_, _) =>
        {
            s_closed.AddOrUpdate(window, window);
            Release(window);
        };
        try { window.Close(); }
        // WPF refuses while the window is already closing; that close goes on without this one.
        catch (InvalidOperationException) { }
        // Not closed now: a Closing handler cancelled, or the close under way is not this one's.
        if (!s_closed.TryGetValue(window, out _)) Release(window);
    }

    /// <summary>Ends the window's closing and runs what waited for it, after the close has settled.</summary>
    private static void Release(Window window)
    {
        if (!s_closing.Remove(window, out var waiting)) return;
        foreach (var retry in waiting) window.Dispatcher.BeginInvoke(retry);
    }
}
