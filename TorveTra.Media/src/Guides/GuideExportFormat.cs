namespace TorveTra.Guides;

/// <summary>The formats a guide can be exported to.</summary>
public enum GuideExportFormat
{
    /// <summary>
    /// Portable document output.
    /// </summary>
    Pdf,
    Html,
    Markdown,
}
