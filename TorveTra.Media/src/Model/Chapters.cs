using System.Globalization;
using TorveTra.Resources;

namespace TorveTra.Model;

/// <summary>The chapters as the finished video has them, and as YouTube reads them from a description.</summary>
public static class Chapters
{
    /// <summary>The fewest chapters YouTube shows, and the shortest one, in seconds.</summary>
    public const int Fewest = 3;
    public const double Shortest = 10;

    /// <summary>
    /// The chapters at their output times, in order. One the edits take out starts where the video
    /// goes on; one at the start of the video opens the file, card and all; one past the video's
    /// end is left out, as is one another starts at the same moment.
    /// </summary>
    public static List<Chapter> OutputChapters(List<Chapter> chapters, EditMap edits)
    {
        var moments = new List<Chapter>();
        foreach (var chapter in chapters.OrderBy(c => c.Time))
        {
            var time = edits.OutputTime(chapter.Time);
            if (time >= edits.VideoEnd) continue;
            if (time <= edits.VideoStart + 1e-6) time = 0;
            if (moments.Count > 0 && Math.Abs(moments[^1].Time - time) < 1e-6) moments.RemoveAt(moments.Count - 1);
            moments.Add(chapter with { Time = time });
        }

        return moments;
    }

    /// <summary>The chapters as lines of a video description: "1:05 Title".</summary>
    public static string YouTubeText(IEnumerable<Chapter> chapters)
        => string.Join("\n", chapters.Select(c => $"{Stamp(c.Time)} {c.Title.Trim()}"));

    /// <summary>Why YouTube would not show these chapters in a video so long, or null when it would
    /// (or there are none).</summary>
    public static string? YouTubeProblem(IReadOnlyList<Chapter> chapters, double duration)
    {
        if (chapters.Count == 0) return null;
        if (chapters[0].Time > 0) return Strings.Chapters_FirstNotAtStart;
        if (chapters.Count < Fewest) return string.Format(CultureInfo.CurrentCulture, Strings.Chapters_TooFew, Fewest);

        for (var i = 0; i < chapters.Count; i++)
        {
            var end = i + 1 < chapters.Count ? chapters[i + 1].Time : duration;
            if (end - chapters[i].Time < Shortest)
                return string.Format(CultureInfo.CurrentCulture, Strings.Chapters_TooShort, chapters[i].Title.Trim(), Shortest);
        }

        return null;
    }

    /// <summary>"m:ss", or "h:mm:ss" from an hour on, in whole seconds.</summary>
    public static string Stamp(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Floor(Math.Max(seconds, 0)));
        return time.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", time.Minutes, time.Seconds);
    }
}
