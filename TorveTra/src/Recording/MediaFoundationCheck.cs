using System.Windows;
using TorveTra.Foundation;
using TorveTra.Media.Video;

namespace TorveTra.Recording;

/// <summary>Whether this Windows can record and play videos.</summary>
public static class MediaFoundationCheck
{
    /// <summary>
    /// True when Media Foundation is there; otherwise the user is told what to add to Windows,
    /// and the answer is false.
    /// </summary>
    public static bool VideosWork(Window? owner)
    {
        if (MediaFoundationRuntime.IsAvailable) return true;
        MessageDialog.Show(owner, new MediaFoundationMissingException().Message, null, MessageBoxImage.Error);
        return false;
    }
}
