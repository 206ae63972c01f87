using System.IO;

namespace TorveTra.Foundation;

/// <summary>
/// Where the app keeps its work: the projects folder the user chose in Settings or, by default,
/// one in Videos; and the staging folder in the app's local data, where a recording or an export
/// is written before it is moved to its place.
/// </summary>
public static class StorageLocations
{
    /// <summary>The projects folder when none is chosen: TorveTra in the user's Videos.</summary>
    public static string DefaultProjectsFolder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TorveTra");

    /// <summary>The folder chosen in Settings, or the default one while none is.</summary>
    public static string ProjectsFolder => Preferences.Shared.ProjectsFolder ?? DefaultProjectsFolder;

    /// <summary>
    /// Whether projects go to the default folder, also when that folder was chosen by its path.
    /// Paths compare as Windows does, ignoring case and a closing separator.
    /// </summary>
    public static bool ProjectsInDefault => string.Equals(DisplayPath(ProjectsFolder), DisplayPath(DefaultProjectsFolder),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Made on use, so a file can be written straight into it. It stays in the app's data folder
    /// whichever projects folder is chosen, so a session left behind is still there at the next
    /// start.
    /// </summary>
    public static string StagingFolder => Directory.CreateDirectory(Path.Combine(Preferences.LocalFolder, "Staging")).FullName;

    /// <summary>A folder as the user reads it: the full path, without a closing separator.</summary>
    public static string DisplayPath(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
}
