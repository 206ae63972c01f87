namespace TorveTra.Model;

/// <summary>The names exported files are given.</summary>
public static class FileNaming
{
    /// <summary>A name any Windows folder takes: the characters a file name cannot hold become "_".</summary>
    public static string SafeName(string name)
    {
        var safe = new string([.. name.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c)]).Trim().TrimEnd('.');
        return safe.Length > 0 ? safe : "_";
    }

    /// <summary>The name of the export at the destination's own picture: the project's name, with
    /// the destination where it is not the standard one.</summary>
    public static string ExportName(string name, ExportDestination destination, OutputFormat output)
        => Named(name, destination, output.Shape);

    /// <summary>The name of the version in another shape, which says the shape.</summary>
    public static string VersionName(string name, ExportDestination destination, FrameShape version)
        => Named(name, destination, version);

    private static string Named(string name, ExportDestination destination, FrameShape shape)
    {
        var parts = new List<string>();
        if (destination != ExportDestination.Standard) parts.Add(destination.ToString());
        if (shape != OutputChoices.Output(destination).Shape) parts.Add(shape.ToString());
        return SafeName(parts.Count == 0 ? name : $"{name} ({string.Join(", ", parts)})");
    }
}
