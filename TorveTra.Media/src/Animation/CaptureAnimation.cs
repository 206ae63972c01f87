using TorveTra.Resources;

namespace TorveTra.Animation;

/// <summary>
/// How a guide step's captured picture reaches its card. The first member is the setting's default, so
/// a new guide session shows its steps flying.
/// </summary>
public enum CaptureAnimation
{
    /// <summary>The picture lifts off the captured area in a white print and flies to its card, tilting on the way.</summary>
    FlyBack,
    /// <summary>The picture turns over where it was taken, flies face down and turns back over on its card.</summary>
    Reveal,
    /// <summary>The area is scanned into a hologram that a beam draws to the card, where it is scanned back into the picture.</summary>
    Hologram,
    /// <summary>The card's own entrance where it rests, a flash and an opening shutter. Nothing travels, so a step
    /// flight plays nothing for it; its end is the card every flight lands on.</summary>
    Flash,
    /// <summary>No animation: steps are taken without a card.</summary>
    None,
}

/// <summary>The names the settings show for each animation.</summary>
public static class CaptureAnimationTitles
{
    public static string Title(CaptureAnimation animation) => animation switch
    {
        CaptureAnimation.FlyBack => Strings.CaptureAnimation_FlyBack,
        CaptureAnimation.Reveal => Strings.CaptureAnimation_Reveal,
        CaptureAnimation.Hologram => Strings.CaptureAnimation_Hologram,
        CaptureAnimation.Flash => Strings.CaptureAnimation_Flash,
        _ => Strings.CaptureAnimation_None,
    };
}
