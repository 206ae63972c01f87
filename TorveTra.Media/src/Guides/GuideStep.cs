using System.Globalization;
using TorveTra.Resources;

namespace TorveTra.Guides;

/// <summary>One step of a guide: a picture with its click, marks and crop, and the words for it.</summary>
public sealed record GuideStep
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = "";

    public string Text { get; set; } = "";

    /// <summary>The picture's file name in the guide's images folder; null for a step of words alone.</summary>
    public string? Image { get; set; }

    public int PixelWidth { get; set; }

    public int PixelHeight { get; set; }

    /// <summary>Where the click was, in fractions of the picture.</summary>
    public GuidePoint? Click { get; set; }

    /// <summary>The moment in the recording the picture was taken at, in seconds.</summary>
    public double? VideoTime { get; set; }

    public StepOrigin Origin { get; set; }

    /// <summary>The part of the picture that is shown, in fractions of it; null shows all of it.</summary>
    public GuideRect? Crop { get; set; }

    public List<GuideAnnotation> Annotations { get; set; } = [];

    /// <summary>The title, or the step's number label where it has none.</summary>
    public string DisplayTitle(int number) => Title.Trim() is { Length: > 0 } title ? title : NumberLabel(number);

    /// <summary>"Step 3": what a step is called by its number.</summary>
    public static string NumberLabel(int number) => string.Format(CultureInfo.CurrentCulture, Strings.Guide_StepNumber, number);
}

/// <summary>How a step was made.</summary>
public enum StepOrigin
{
    /// <summary>By a click while recording, or from a click in the video.</summary>
    Clicked,
    /// <summary>By the hotkey or the step button while recording.</summary>
    Timed,
    /// <summary>From the picture at the video's playhead.</summary>
    FromVideo,
    /// <summary>From a picture file.</summary>
    Imported,
}
