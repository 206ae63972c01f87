using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.GuideEditor;
using TorveTra.Projects;

namespace TorveTra.Home;

/// <summary>Opens saved work in the window that edits it: a project in the editor, a guide in the guide editor.</summary>
public static class Opener
{
    /// <summary>Opens the project or guide in <paramref name="path"/>, a folder the app saved.</summary>
    public static void Open(string path)
    {
        if (ProjectStore.IsProject(path)) EditorWindow.Open(path);
        else GuideEditorWindow.Open(path);
    }

    /// <summary>Moves a project made in staging among the projects under <paramref name="name"/>, shows it in the home list and opens it.</summary>
    public static void PlaceAndOpen(string made, string name)
    {
        string placed = ProjectStore.Place(made, name, null, StorageLocations.ProjectsFolder);
        HomeWindow.RefreshIfShown();
        Open(placed);
    }
}
