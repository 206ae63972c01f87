using System.Globalization;
using System.Text;

namespace TorveTra.Model;

/// <summary>Captions as a SubRip (.srt) file, timed to the finished video.</summary>
public static class SubRip
{
    /// <summary>
    /// The cues at their output times, numbered from 1 in order. A cue the edits take out whole, or
    /// one with no text, is left out; one a cut runs through keeps what is left of it.
    /// </summary>
    public static string Text(List<CaptionCue> cues, EditMap edits)
    {
        var text = new StringBuilder();
        var number = 0;
        foreach (var cue in cues.OrderBy(c => c.Start))
        {
            double start = edits.OutputTime(cue.Start), end = edits.OutputTime(cue.End);
            var lines = cue.Text.Trim().ReplaceLineEndings("\r\n");
            if (end <= start || lines.Length == 0) continue;

            text.Append(CultureInfo.InvariantCulture, $"{++number}\r\n{Stamp(start)} --> {Stamp(end)}\r\n{lines}\r\n\r\n");
        }

        return text.ToString();
    }

    /// <summary>"hh:mm:ss,mmm".</summary>
    private static string Stamp(double seconds)
    {
        var ms = (long)Math.Round(Math.Max(seconds, 0) * 1000);
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00},{3:000}", ms / 3_600_000, ms / 60_000 % 60, ms / 1000 % 60, ms % 1000);
    }
}
