using System.Globalization;
using TorveTra.Resources;

namespace TorveTra.Guides;

/// <summary>A guide or one of its pictures that cannot be used; the message says why.</summary>
public sealed class GuideException(string message) : Exception(message)
{
    /// <summary>The pictures of these steps, numbered from 1, are not on disk; with none listed, the guide has no steps.</summary>
    public static GuideException MissingImages(IReadOnlyList<int> steps) => new(steps.Count == 0
        ? Strings.Guide_NoSteps
        : string.Format(CultureInfo.CurrentCulture, Strings.Guide_MissingImages, string.Join(", ", steps)));

    /// <summary>A file that does not read as a picture.</summary>
    public static GuideException UnreadableImage() => new(Strings.Guide_UnreadableImage);
}
