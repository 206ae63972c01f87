namespace TorveTra.Model;

/// <summary>Where the finished video is meant to go; it decides the picture, the frame rate and
/// the limits the export is checked against (see <see cref="OutputChoices"/>).</summary>
public enum ExportDestination
{
    Standard,
    YouTube,
    Shorts,
    Email,
}
