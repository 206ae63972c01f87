namespace TorveTra.Guides;

/// <summary>
/// Where a guide lives on disk: its folder holds the guide file, the step pictures in
/// <c>images</c>, the logo in <c>assets</c> and a cover picture. A video project keeps its guide
/// in a folder named "Guide" inside it.
/// </summary>
public static class GuideStore
{
    public static string GuidePath(string folder) => Path.Combine(folder, "guide.json");

    public static string ThumbnailPath(string folder) => Path.Combine(folder, "thumbnail.jpg");

    public static string ImagesFolder(string folder) => Path.Combine(folder, "images");

    public static string AssetsFolder(string folder) => Path.Combine(folder, "assets");

    public static string ImagePath(string name, string folder) => Path.Combine(ImagesFolder(folder), name);

    public static bool ImageExists(string name, string folder) => File.Exists(ImagePath(name, folder));

    /// <summary>The guide folder of the video project in <paramref name="project"/>.</summary>
    public static string FolderInProject(string project) => Path.Combine(project, "Guide");

    /// <summary>True when the video project has a guide written.</summary>
    public static bool HasGuide(string project) => File.Exists(GuidePath(FolderInProject(project)));

    /// <summary>The guide in <paramref name="folder"/>. A file that is not a guide throws <see cref="System.Text.Json.JsonException"/>.</summary>
    public static Guide Load(string folder) => GuideJson.Read(File.ReadAllText(GuidePath(folder)));

    public static void Save(Guide guide, string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(GuidePath(folder), GuideJson.Write(guide));
    }

    /// <summary>Deletes the step pictures and logos the guide no longer names. One that cannot be
    /// deleted now stays until the next time.</summary>
    public static void RemoveUnusedImages(Guide guide, string folder)
    {
        var used = guide.Steps.Select(step => step.Image).Append(guide.Branding.Logo).OfType<string>().ToHashSet();
        foreach (string directory in new[] { ImagesFolder(folder), AssetsFolder(folder) }.Where(Directory.Exists))
            foreach (string file in Directory.EnumerateFiles(directory).Where(file => !used.Contains(Path.GetFileName(file))))
            {
                try { File.Delete(file); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
    }
}
