using TorveTra.Animation;

namespace TorveTra.Model;

/// <summary>
/// How a callout comes on and goes: with an entrance, that plays first; without one it fades in
/// while its settle (an arrow drawing itself, a ring settling, a badge popping) plays over
/// <see cref="Arrival"/>. Either way it fades out at its end.
/// </summary>
public static class CalloutAnimator
{
    public const double FadeIn = 0.15, FadeOut = 0.2;

    /// <summary>How long a callout's settle takes, in seconds.</summary>
    public const double Arrival = 0.35;

    /// <summary>A callout's look: its opacity, and how far its settle has come (0 to 1).</summary>
    public readonly record struct Settled(double Opacity, double Amount);

    /// <summary>A callout in its entrance: how it comes on and how far it has come (0 to 1).</summary>
    public readonly record struct Arriving(double Opacity, Entrance Fill, double Progress);

    /// <summary>The callout's entrance at a source time, or null outside it or without one.</summary>
    public static Arriving? Entering(Callout callout, double time)
    {
        if (callout.Entrance == Entrance.None) return null;
        var length = Length(callout);
        return time >= callout.Start && time < callout.Start + length ? new(1, callout.Entrance, (time - callout.Start) / length) : null;
    }

    /// <summary>The callout's look at a source time once any entrance is over, or null while it is
    /// off screen.</summary>
    public static Settled? Look(Callout callout, double time)
    {
        if (!callout.IsActive(time)) return null;

        var since = time - callout.Start;
        var leaving = Easing.Smoother((callout.End - time) / FadeOut);
        return callout.Entrance == Entrance.None
            ? new(Easing.Smoother(since / FadeIn) * leaving, Math.Clamp(since / Arrival, 0, 1))
            : new(leaving, 1);
    }

    private static double Length(Callout callout) => Entrances.Duration(callout.Entrance, callout.End - callout.Start);
}
