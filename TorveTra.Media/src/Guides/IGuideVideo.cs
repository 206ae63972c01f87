using TorveTra.Model;

namespace TorveTra.Guides;

/// <summary>What the guide editor needs from the video it is made from.</summary>
public interface IGuideVideo
{
    /// <summary>The clip's edits.</summary>
    EditList? Edits { get; }

    /// <summary>The clip's duration in seconds.</summary>
    double Duration { get; }

    /// <summary>The length of the intro in seconds.</summary>
    double Intro { get; }

    /// <summary>Where the playhead is, in seconds.</summary>
    double Playhead { get; }

    /// <summary>Whether the clip recorded clicks that steps can be made from.</summary>
    bool HasClicks { get; }

    /// <summary>Shows the given time in the video.</summary>
    void ShowInVideo(double time);

    /// <summary>Plays a preview from the given time in the video.</summary>
    void PreviewInVideo(double time);

    /// <summary>Gives back the segment a preview temporarily replaced.</summary>
    void RestoreSegment(double start);

    /// <summary>The frame at <paramref name="time"/> as the clip shows it.</summary>
    Task<SkiaSharp.SKBitmap?> FrameAsync(double time);

    /// <summary>Adds a step at each click the clip recorded.</summary>
    Task MakeStepsFromClicksAsync();
}
