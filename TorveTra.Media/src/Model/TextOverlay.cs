using TorveTra.Resources;

namespace TorveTra.Model;

/// <summary>A text shown over the video from Start to End, in source seconds. Size scales the
/// style's own size; with a panel, Color is the panel's.</summary>
public sealed record TextOverlay
{
    /// <summary>How long a new text lasts, in seconds.</summary>
    public const double Length = 3;

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; init; } = "";
    public TextStyle Style { get; init; }
    public TextAnimation Animation { get; init; }
    public TextHorizontal Horizontal { get; init; } = TextHorizontal.Center;
    public TextVertical Vertical { get; init; } = TextVertical.Center;
    public Rgba Color { get; set; } = Rgba.White;
    public double Start { get; init; }
    public double End { get; init; }
    public double Size { get; init; } = 1;

    /// <summary>A title from a source time, as long as the recording leaves room for.</summary>
    public static TextOverlay New(double time, double duration)
    {
        var start = Math.Clamp(time, 0, Math.Max(duration - Length, 0));
        return new() { Text = Strings.Text_NewTitle, Start = start, End = Math.Min(start + Length, duration) };
    }

    /// <summary>Where each word of the text starts, and its length: the runs between white space.</summary>
    public static List<(int Start, int Length)> WordRanges(string text)
    {
        var ranges = new List<(int Start, int Length)>();
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i])) continue;
            var start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            ranges.Add((start, i - start));
        }

        return ranges;
    }
}
