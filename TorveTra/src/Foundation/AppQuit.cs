using System.Windows;

namespace TorveTra.Foundation;

/// <summary>Ends the app.</summary>
public static class AppQuit
{
    /// <summary>Closes every window and ends the app.</summary>
    public static void Quit() => Application.Current.Shutdown();
}
