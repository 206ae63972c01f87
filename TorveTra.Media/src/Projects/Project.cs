using System.Globalization;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Projects;

/// <summary>What a project is: its name, where its recording came from and what the recording holds.</summary>
public sealed class Project
{
    public string Name { get; init; } = "";
    public DateTimeOffset Created { get; init; }
    public SourceKind SourceKind { get; init; }
    public string SourceName { get; init; } = "";
    /// <summary>The video's length in seconds.</summary>
    public double Duration { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    /// <summary>Video pixels per point of the recorded screen.</summary>
    public double Scale { get; init; } = 1;
    public int FramesPerSecond { get; init; }
    /// <summary>The sound tracks recorded beside the video.</summary>
    public List<AudioSource> AudioSources { get; init; } = [];
    /// <summary>How many seconds the camera clip starts before the video; null without a camera.</summary>
    public double? CameraLead { get; init; }

    public SizeD PixelSize => new(PixelWidth, PixelHeight);

    /// <summary>The name a recording started at that moment gets; it is also its folder's name.</summary>
    public static string DefaultName(DateTime started) => string.Format(CultureInfo.CurrentCulture, Strings.Project_DefaultName, started);
}

/// <summary>What was recorded: a whole display or one window.</summary>
public enum SourceKind
{
    Display,
    Window,
}

/// <summary>A sound track recorded beside the video.</summary>
public enum AudioSource
{
    Microphone,
    SystemAudio,
}
