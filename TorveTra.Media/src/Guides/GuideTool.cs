namespace TorveTra.Guides;

/// <summary>The tools for editing a guide's images.</summary>
public enum GuideTool
{
    /// <summary>
    /// Choosing and moving existing marks.
    /// </summary>
    Select,
    Arrow,
    Highlight,
    Redact,
    Crop,
}
