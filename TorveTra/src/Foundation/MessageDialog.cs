using System.Windows;
using TorveTra.Resources;

namespace TorveTra.Foundation;

/// <summary>Messages and questions the app waits on until they are answered.</summary>
public static class MessageDialog
{
    /// <summary>
    /// Tells the user <paramref name="text"/>, with <paramref name="detail"/> - such as the error
    /// Windows gave - under it, and waits for OK.
    /// </summary>
    public static void Show(Window? owner, string text, string? detail = null, MessageBoxImage icon = MessageBoxImage.None)
        => new AlertDialog(text, detail, [Strings.Common_OK], 0, 0, null, icon).Ask(owner);

    /// <summary>
    /// Asks a question with one button per answer and gives the index of the one chosen, or
    /// <paramref name="closed"/> when the window is closed without one.
    /// </summary>
    public static int Ask(Window? owner, string title, string text, string[] buttons, int defaultButton, int closed,
        MessageBoxImage icon = MessageBoxImage.None)
        => new AlertDialog(title, text, buttons, defaultButton, closed, null, icon).Ask(owner);
}
