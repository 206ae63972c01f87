using System.Diagnostics;

namespace TorveTra.Home;

/// <summary>
/// Opens a page in the Windows Settings app — we have no business restyling an OS
/// page, only linking to it from the card that needs it.
/// </summary>
public static class WindowsSettings
{
    /// <summary>
    /// <paramref name="page"/> is a "ms-settings:…" URI.
    /// </summary>
    public static void Open(string page)
    {
        // Anything that is not a Settings page URI returns without starting a process, so this
        // never launches an arbitrary file or program.
        if (!page.StartsWith("ms-settings:", System.StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            // UseShellExecute lets the shell resolve the ms-settings: scheme, which is not an
            // executable path.
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
        }
        catch
        {
            // Nothing to do — the page could not be opened.
        }
    }
}
