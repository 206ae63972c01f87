using System.Globalization;
using TorveTra.Resources;

namespace TorveTra.Model;

/// <summary>What each destination takes.</summary>
public static class OutputChoices
{
    public static string Title(ExportDestination destination) => destination switch
    {
        ExportDestination.YouTube => Strings.Destination_YouTube,
        ExportDestination.Shorts => Strings.Destination_Shorts,
        ExportDestination.Email => Strings.Destination_Email,
        _ => Strings.Destination_Standard,
    };

    /// <summary>The picture a destination takes: vertical for short-video sites, smaller for
    /// mail, 1440 lines for YouTube, which keeps more of it.</summary>
    public static OutputFormat Output(ExportDestination destination) => destination switch
    {
        ExportDestination.YouTube => new(FrameShape.Wide, 1440),
        ExportDestination.Shorts => new(FrameShape.Vertical, 1080),
        ExportDestination.Email => new(FrameShape.Wide, 720),
        _ => new(FrameShape.Wide, 1080),
    };

    public static int FrameRate(ExportDestination destination) => destination == ExportDestination.Email ? 30 : 60;

    /// <summary>The frame in pixels, both sides even: 1080 lines wide is 1920 × 1080, vertical 1080 × 1920.</summary>
    public static SizeD Size(OutputFormat output)
    {
        double side = output.ShortSide;
        double other = output.Shape == FrameShape.Square ? side : Math.Round(side * 16 / 9 / 2) * 2;
        return output.Shape == FrameShape.Vertical ? new(side, other) : new(other, side);
    }

    /// <summary>The longest video a destination takes, in seconds, and what to tell when it is longer.</summary>
    public static (double Seconds, string Message)? LengthLimit(ExportDestination destination)
        => destination == ExportDestination.Shorts
            ? (180, string.Format(CultureInfo.CurrentCulture, Strings.Export_TooLong, Title(destination), 180))
            : null;

    /// <summary>The largest file a destination takes, in bytes, and what to tell when it is larger.</summary>
    public static (long Bytes, string Message)? FileSizeLimit(ExportDestination destination)
        => destination == ExportDestination.Email
            ? (25_000_000, string.Format(CultureInfo.CurrentCulture, Strings.Export_TooLarge, Title(destination), 25))
            : null;
}
