using System.ComponentModel;
using System.Diagnostics;

namespace TorveTra.Foundation;

/// <summary>
/// Hands links and folders to Windows: a web address opens in the browser, a mailto link in the
/// mail app, a folder in File Explorer. What Windows cannot open is logged, not thrown.
/// </summary>
public static class LinkOpener
{
    public static void Open(Uri link) => Start(link.AbsoluteUri);

    public static void OpenFolder(string folder) => Start(folder);

    private static void Start(string target)
    {
        try
        {
            // Only the shell knows which program a link or folder belongs to.
            using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception problem) when (problem is Win32Exception or InvalidOperationException)
        {
            Log.Write(problem);
        }
    }
}
