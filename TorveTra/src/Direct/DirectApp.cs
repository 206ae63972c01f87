using System.Net.Http;
using System.Windows;
using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Recording;

namespace TorveTra.Direct;

/// <summary>
/// The edition sold from the maker's own site: its version, the review sender, the update
/// notifier, and their rows on the General settings page.
/// </summary>
public static class DirectApp
{
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The running version; the About window shows the same one.</summary>
    public static Version CurrentVersion { get; } = typeof(DirectApp).Assembly.GetName().Version ?? new Version(1, 0, 0, 1);

    public static Version WindowsVersion => Environment.OSVersion.Version;

    /// <summary>Sends reviews; the draft and whether one was sent are kept in the settings.</summary>
    public static Reviewer Reviews { get; } = new(s_http,
        () => Preferences.Shared.ReviewDraft,
        draft => Preferences.Shared.ReviewDraft = draft,
        () => Preferences.Shared.ReviewSent = true);

    /// <summary>The update notifier, once <see cref="Start"/> has made it.</summary>
    public static UpdateNotifier? Updates { get; private set; }

    /// <summary>Starts the background update check; the start of the app calls this once.</summary>
    public static void Start(CancellationToken stop)
    {
        Updates = new UpdateNotifier(new UpdateChecker(s_http), () => SessionController.Shared.IsRunning);
        Updates.Start(stop);
    }

    /// <summary>
    /// The updates section and the review row. The parts find their own window, so the settings
    /// window passed in is not needed.
    /// </summary>
    public static IEnumerable<UIElement> SettingsSection(Window owner)
        => [.. UpdateNotifier.SettingsSection(), SettingsPages.Card(ReviewWindow.SettingsRow())];
}
