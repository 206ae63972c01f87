using TorveTra.Model;

namespace TorveTra.Guides;

/// <summary>How a step reads alongside the video it was made from.</summary>
public abstract record GuideVideoLink
{
    /// <summary>The step's moment is in the part of the video that is kept.</summary>
    public sealed record InVideo : GuideVideoLink;

    /// <summary>The step has no moment, or its moment was trimmed or cut out.</summary>
    public sealed record NoMoment : GuideVideoLink;

    /// <summary>Where <paramref name="time"/>, in seconds of the recording, falls in the edit.
    /// The intro card plays before the recording and holds no step's moment.</summary>
    public static GuideVideoLink Link(double? time, EditList? edits, double duration, double intro)
    {
        if (time is not { } moment) return new NoMoment();
        bool kept = edits is null
            ? moment >= 0 && moment <= duration
            : edits.Segments(duration).Any(segment => !segment.IsRemoved && segment.Contains(moment));
        return kept ? new InVideo() : new NoMoment();
    }
}
