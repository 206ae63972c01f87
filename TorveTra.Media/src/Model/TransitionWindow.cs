namespace TorveTra.Model;

/// <summary>
/// The output time over which one part of the video gives way to the next. At a cut the last kept
/// frame before it, at source time FrozenAt, is held and the video after the cut comes in over it
/// from Start to End; before the outro the video's last moments give way to the card.
/// </summary>
public sealed record TransitionWindow(TransitionWindow.Kinds Kind, double Start, double End, double FrozenAt)
{
    /// <summary>How long a transition lasts, in seconds, where the parts either side allow it.</summary>
    public const double Length = 0.5;

    public enum Kinds
    {
        /// <summary>The held frame before a cut gives way to the video after it.</summary>
        Crossfade,
        /// <summary>The end of the video gives way to the outro card.</summary>
        Outro,
    }

    public bool Contains(double output) => output >= Start && output < End;

    /// <summary>The windows at every cut between kept segments and before the outro, in output
    /// order; none for a hard cut. Each takes at most half of the segment it plays over.</summary>
    public static List<TransitionWindow> Plan(EditMap edits, CutTransition transition)
    {
        var windows = new List<TransitionWindow>();
        if (transition == CutTransition.Cut || edits.Ranges.Count == 0) return windows;

        for (var i = 1; i < edits.Ranges.Count; i++)
        {
            var range = edits.Ranges[i];
            if (range.ContinuesPrevious) continue;
            var before = edits.Ranges[i - 1];
            windows.Add(new(Kinds.Crossfade, range.OutputStart, range.OutputStart + Math.Min(Length, range.OutputLength / 2), Held(before)));
        }

        if (edits.Outro > 0)
        {
            var last = edits.Ranges[^1];
            windows.Add(new(Kinds.Outro, edits.VideoEnd - Math.Min(Length, last.OutputLength / 2), edits.VideoEnd, Held(last)));
        }

        return windows;
    }

    /// <summary>The last frame's time in a segment, just inside its end.</summary>
    private static double Held(EditMap.Range range) => Math.Max(range.Start, range.End - 0.001);
}
