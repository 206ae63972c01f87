using System.Text.Json;
using TorveTra.Model;

namespace TorveTra.Projects;

/// <summary>
/// Projects on disk. A project is a folder: the recording's video, camera clip and sound, its
/// pointer and window logs, its style and a thumbnail. The logs and the project are JSON in the
/// form <see cref="ProjectJson"/> gives a style, and each file is replaced in one step, so a crash
/// never leaves half of one.
/// </summary>
public static class ProjectStore
{
    private const string ProjectFile = "project.json";

    /// <summary>A new empty folder under root, for a project being made.</summary>
    public static string MakeStagingFolder(string root)
        => Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;

    public static string VideoPath(string folder) => Path.Combine(folder, "screen.mp4");
    public static string CameraPath(string folder) => Path.Combine(folder, "camera.mp4");
    public static string AudioPath(string folder, AudioSource source)
        => Path.Combine(folder, source == AudioSource.Microphone ? "microphone.m4a" : "system-audio.m4a");
    public static string StylePath(string folder) => Path.Combine(folder, "style.json");
    public static string ThumbnailPath(string folder) => Path.Combine(folder, "thumbnail.jpg");
    private static string PointerPath(string folder) => Path.Combine(folder, "pointer.json");
    private static string WindowsPath(string folder) => Path.Combine(folder, "windows.json");

    /// <summary>Whether the folder holds a project: its project file is written last.</summary>
    public static bool IsProject(string folder) => File.Exists(Path.Combine(folder, ProjectFile));

    public static void Save(Project project, string folder) => Write(project, Path.Combine(folder, ProjectFile));
    public static void Save(PointerLog log, string folder) => Write(log, PointerPath(folder));
    public static void Save(WindowLog log, string folder) => Write(log, WindowsPath(folder));
    public static void Save(ProjectStyle style, string folder) => WriteAtomically(StylePath(folder), ProjectJson.Write(style));

    /// <summary>The project in a folder; <see cref="InvalidDataException"/> where it holds none that
    /// can be read.</summary>
    public static (string Folder, Project Project) Load(string folder)
        => (folder, Read<Project>(Path.Combine(folder, ProjectFile))
            ?? throw new InvalidDataException($"{folder} holds no readable {ProjectFile}."));

    /// <summary>The pointer log, empty where the project has none that can be read.</summary>
    public static PointerLog LoadPointer(string folder) => Read<PointerLog>(PointerPath(folder)) ?? new();

    /// <summary>The window log, which only a display recording has; null without one.</summary>
    public static WindowLog? LoadWindows(string folder) => Read<WindowLog>(WindowsPath(folder));

    /// <summary>The project's style, or the fallback's where the project has none that can be read.</summary>
    public static ProjectStyle LoadStyle(string folder, Func<ProjectStyle> fallback)
        => File.Exists(StylePath(folder)) && ProjectJson.ReadStyle(File.ReadAllText(StylePath(folder))) is { } style
            ? style : fallback();

    /// <summary>Writes the text beside the file, then puts it in the file's place in one step.</summary>
    public static void WriteAtomically(string path, string text)
    {
        var written = path + ".tmp";
        File.WriteAllText(written, text);
        File.Move(written, path, true);
    }

    /// <summary>
    /// Moves a finished folder, or a file given the extension, into destination under the name, or
    /// under "name 2", "name 3"... where that is taken, and returns where it went. A folder that
    /// cannot move to another drive is copied there and then deleted.
    /// </summary>
    public static string Place(string path, string name, string? ext, string destination)
    {
        Directory.CreateDirectory(destination);
        name = FileNaming.SafeName(name);
        var target = Named(name);
        for (var number = 2; Path.Exists(target); number++) target = Named($"{name} {number}");
        if (!Directory.Exists(path)) File.Move(path, target);
        else
        {
            try { Directory.Move(path, target); }
            catch (IOException) when (!Path.Exists(target))
            {
                Copy(path, target);
                Directory.Delete(path, true);
            }
        }
        return target;

        string Named(string taken) => Path.Combine(destination, ext is null ? taken : taken + "." + ext);
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    private static void Write<T>(T value, string path) => WriteAtomically(path, JsonSerializer.Serialize(value, ProjectJson.Options));

    /// <summary>What the file holds, or null where it is missing or does not read as one.</summary>
    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), ProjectJson.Options); }
        catch (JsonException) { return null; }
    }
}
