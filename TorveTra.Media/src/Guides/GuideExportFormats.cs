using SkiaSharp;
using TorveTra.Resources;

namespace TorveTra.Guides;

/// <summary>
/// Static descriptors of <see cref="GuideExportFormat"/>: display title, file
/// extension and the longest edge each export format can hold.
/// </summary>
public static class GuideExportFormats
{
    /// <summary>
    /// Present-tense name of an export format, as the user names what they are
    /// about to do. Keyed by the enum itself rather than by a position in a
    /// list.
    /// </summary>
    public static string Title(this GuideExportFormat format) => format switch
    {
        GuideExportFormat.Pdf => Strings.GuideExport_Pdf,
        GuideExportFormat.Html => Strings.GuideExport_Html,
        _ => Strings.GuideExport_Markdown,
    };

    /// <summary>File extension, without the separator, for the format's single-file exports.</summary>
    public static string? FileExtension(this GuideExportFormat format) => format switch
    {
        GuideExportFormat.Pdf => "pdf",
        GuideExportFormat.Html => "html",
        _ => null,
    };

    /// <summary>
    /// Widest an image may be in this format. A4 is taller than it is
    /// wide; common screenshots are not.
    /// </summary>
    public static int MaximumImageWidth(this GuideExportFormat format) => format == GuideExportFormat.Pdf ? 1240 : 1600;

    /// <summary>The tall edge matching <see cref="MaximumImageWidth"/>.</summary>
    public static int MaximumImageHeight(this GuideExportFormat format) => format == GuideExportFormat.Pdf ? 1600 : 2400;
}
