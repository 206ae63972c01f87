using System.Globalization;
using System.Windows;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;

namespace TorveTra.Recording;

public static partial class SessionRecovery
{
    /// <summary>
    /// At start: each session left behind that had saved its project or guide is offered back -
    /// placed among the projects and opened - or removed, as the user answers; a question closed
    /// unanswered leaves it for the next start. One that had saved neither holds nothing the app
    /// can open, and is removed as a session that recorded nothing is.
    /// </summary>
    public static void Offer(Window? owner)
    {
        foreach (var (folder, marker) in Left(StorageLocations.StagingFolder))
        {
            if (!ProjectStore.IsProject(folder) && !File.Exists(GuideStore.GuidePath(folder)))
            {
                Remove(folder);
                continue;
            }
            int answer = MessageDialog.Ask(owner, Strings.Recovery_Title,
                string.Format(CultureInfo.CurrentCulture, Strings.Recovery_Text, marker.SourceName,
                    marker.Started.ToString("g", CultureInfo.CurrentCulture)),
                [Strings.Recovery_Keep, Strings.Recovery_Remove], 0, -1, MessageBoxImage.Question);
            if (answer == 1) Remove(folder);
            if (answer != 0) continue;
            // Named as the session would have named it.
            string name = marker.Mode == nameof(SessionMode.Guide) ? Guide.DefaultTitle(marker.Started) : Project.DefaultName(marker.Started);
            string placed;
            try { placed = ProjectStore.Place(folder, name, null, StorageLocations.ProjectsFolder); }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                // Still marked, so it is offered again at the next start.
                Log.Write(problem);
                MessageDialog.Show(owner,
                    string.Format(CultureInfo.CurrentCulture, Strings.Recording_KeptInStaging, StorageLocations.ProjectsFolder),
                    folder, MessageBoxImage.Warning);
                continue;
            }
            Remove(Path.Combine(placed, MarkerFile));
            Home.HomeWindow.RefreshIfShown();
            Home.Opener.Open(placed);
        }
    }

    /// <summary>Deletes a folder, or the note in a placed one. One Windows won't let go of stays.</summary>
    private static void Remove(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
        }
        catch (IOException problem) { Log.Write(problem); }
    }
}
