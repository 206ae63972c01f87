namespace TorveTra.Model;

/// <summary>
/// How texts come on and go: each fades in and out at its ends, and its animation plays over
/// the time it takes to arrive.
/// </summary>
public static class TextAnimator
{
    public const double FadeIn = 0.25, FadeOut = 0.25;

    /// <summary>How long typing one letter takes, and the longest typing takes.</summary>
    public const double PerLetter = 0.04, LongestTyping = 1.5;

    /// <summary>How far apart the words pop in, and how long one takes.</summary>
    public const double WordStagger = 0.12, WordPop = 0.35;

    /// <summary>How long a mark or panel takes to be drawn along the text, and how long its letters
    /// then take to show.</summary>
    public const double Sweep = 0.5, LettersIn = 0.25;

    /// <summary>How far a text moving into place rises, as a fraction of the frame's short side.</summary>
    public const double Rise = 0.02;

    /// <summary>An ease out that runs past 1 and comes back: 0 at 0, 1 at 1 and after.</summary>
    public static double BackOut(double t)
    {
        const double over = 1.70158;
        var x = Math.Clamp(t, 0, 1) - 1;
        return 1 + (over + 1) * x * x * x + over * x * x;
    }

    /// <summary>How long after its start a text has fully arrived, in seconds.</summary>
    public static double Arrival(TextOverlay text) => text.Animation switch
    {
        TextAnimation.None => 0,
        TextAnimation.Typewriter => Math.Min(new System.Globalization.StringInfo(text.Text).LengthInTextElements * PerLetter, LongestTyping),
        TextAnimation.WordsStaggered => Math.Max(TextOverlay.WordRanges(text.Text).Count - 1, 0) * WordStagger + WordPop,
        TextAnimation.Underline or TextAnimation.Marker => FadeIn + Sweep + LettersIn,
        _ => FadeIn,
    };

    /// <summary>How a text looks at a source time, or null while it is off screen.</summary>
    public static TextAppearance? Look(TextOverlay text, double time)
    {
        if (time < text.Start || time >= text.End) return null;

        var since = time - text.Start;
        var leaving = Easing.Smoother((text.End - time) / FadeOut);
        var coming = Easing.Smoother(since / FadeIn);
        return text.Animation switch
        {
            TextAnimation.None => new(),
            TextAnimation.Typewriter => new() { Opacity = leaving, Reveal = Math.Clamp(since / Math.Max(Arrival(text), 1e-6), 0, 1) },
            TextAnimation.WordsStaggered => new()
            {
                Opacity = leaving,
                Words = [.. Enumerable.Range(0, TextOverlay.WordRanges(text.Text).Count).Select(i =>
                {
                    var pop = (since - i * WordStagger) / WordPop;
                    return new TextAppearance.Word(Easing.Smoother(pop * 2), 0.6 + 0.4 * BackOut(pop));
                })],
            },
            TextAnimation.Underline or TextAnimation.Marker => new()
            {
                Opacity = coming * leaving,
                Sweep = Math.Clamp((since - FadeIn) / Sweep, 0, 1),
                Letters = Easing.Smoother((since - FadeIn - Sweep) / LettersIn),
            },
            _ => new() { Opacity = coming * leaving, Offset = -Rise * (1 - coming), Blur = 0.004 * (1 - coming) },
        };
    }
}
