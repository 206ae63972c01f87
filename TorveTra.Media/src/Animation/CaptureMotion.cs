using TorveTra.Model;
using static TorveTra.Animation.CaptureAnimation;

namespace TorveTra.Animation;

/// <summary>What a sprite draws.</summary>
public enum MotionPart
{
    /// <summary>The captured picture.</summary>
    Picture,
    /// <summary>The picture's blue-cyan scanline copy.</summary>
    Hologram,
    /// <summary>A soft shadow, spread by Blur.</summary>
    Shadow,
    /// <summary>The card's white face.</summary>
    Card,
    /// <summary>The white border of a picture in flight, like a print's.</summary>
    Frame,
    /// <summary>A card's other side.</summary>
    Back,
    /// <summary>A white flash.</summary>
    Solid,
    /// <summary>A dark shutter with a round opening of radius Hole.</summary>
    Iris,
    /// <summary>A blue ring in the box.</summary>
    Ring,
    /// <summary>A beam of light from the box's top left to its bottom right, Radius wide.</summary>
    Wall,
    /// <summary>A scan line, drawn like a beam.</summary>
    Scan,
}

/// <summary>
/// One thing drawn at one moment. Box and Clip (what may show, null for all) are in the stage's pixels,
/// Crop in 0–1 fractions of the picture (null for all of it). Radius rounds the corners (a beam's
/// width), Angle turns the box about its centre in degrees, Blur spreads a shadow or a light, Hole is
/// an iris's opening.
/// </summary>
public readonly record struct MotionSprite(MotionPart Part, MotionRect Box, double Opacity = 1, double Radius = 0,
    double Angle = 0, double Blur = 0, double Hole = 0, MotionRect? Crop = null, MotionRect? Clip = null);

/// <summary>Where a motion runs, in the stage's pixels: the screen, the captured area, the picture on its card and the card's face.</summary>
public sealed record MotionInput(MotionRect Screen, MotionRect Source, MotionRect Card, MotionRect CardFrame);

/// <summary>
/// The capture animations as sprites: each moment of a motion, from the captured area (progress 0) to
/// the card it rests on (progress 1).
/// </summary>
public static class CaptureMotion
{
    /// <summary>The fade that stands for every motion when less motion is asked for.</summary>
    private const double FadeLength = 0.25;
    private const double CardRadius = 10;
    private const double PictureRadius = 5;
    private const double ShadowAlpha = 0.3;
    private const double ShadowBlur = 8;
    private const double ShadowDrop = 4;

    /// <summary>The animations that move, in the order the settings list them after none. Flash is the
    /// card's own appearance and has no flight, so it is not offered.</summary>
    public static IReadOnlyList<CaptureAnimation> Choices { get; } = [FlyBack, Reveal, Hologram];

    /// <summary>One run's length in seconds.</summary>
    public static double Duration(CaptureAnimation animation, bool reduced) => reduced ? FadeLength : animation switch
    {
        FlyBack => 0.8,
        Reveal => 0.9,
        Hologram => 1.3,
        Flash => 0.45,
        _ => FadeLength,
    };

    /// <summary>Whether the animation plays as a fade: it moves, but the system's animation effects are off.</summary>
    public static bool Fades(CaptureAnimation animation, bool effects) => !effects && animation != None;

    /// <summary>The animation's name in the settings file.</summary>
    public static string Id(CaptureAnimation animation) => animation switch
    {
        FlyBack => "fly_back",
        Reveal => "reveal",
        Hologram => "hologram",
        Flash => "flash",
        _ => "none",
    };

    /// <summary>The animation a settings file names, or null for a name no animation has.</summary>
    public static CaptureAnimation? FromId(string? id)
    {
        foreach (var animation in Enum.GetValues<CaptureAnimation>())
            if (Id(animation) == id) return animation;
        return null;
    }

    /// <summary>
    /// The sprites at progress <paramref name="t"/> (0 to 1), back to front. Every moment of one
    /// animation has the same sprites in the same order, so a stage keeps one slot per sprite. Reduced,
    /// every motion is the card fading in where it rests; none is the card at rest.
    /// </summary>
    public static MotionSprite[] Frame(CaptureAnimation animation, MotionInput input, double t, bool reduced)
    {
        t = Math.Clamp(t, 0, 1);
        if (animation == None) return Landed(input, 1);
        if (reduced) return Landed(input, Easing.Smoother(t));
        return animation switch
        {
            FlyBack => Fly(input, t),
            Reveal => Turn(input, t),
            Hologram => Beam(input, t),
            _ => Snap(input, t),
        };
    }

    /// <summary>The card at rest: its shadow, its face and the picture on it.</summary>
    private static MotionSprite[] Landed(MotionInput input, double opacity) =>
    [
        Shadow(input.CardFrame, opacity, 0),
        new(MotionPart.Card, input.CardFrame, opacity, CardRadius),
        new(MotionPart.Picture, input.Card, opacity, PictureRadius),
    ];

    private static MotionSprite Shadow(MotionRect box, double opacity, double angle, double lift = 0) =>
        new(MotionPart.Shadow, box.Offset(0, ShadowDrop + 10 * lift), ShadowAlpha * opacity, CardRadius, angle, ShadowBlur + 10 * lift);

    /// <summary>The picture lifts off in a white border, flies up and over to the card tilting, and the border becomes the card.</summary>
    private static MotionSprite[] Fly(MotionInput input, double t)
    {
        var lift = Easing.Smoother(t / 0.2);
        var go = Easing.Smoother((t - 0.15) / 0.7);
        var land = Easing.Smoother((t - 0.85) / 0.15);
        // 0 at both ends and 1 half way; the rise is less where the screen's top is near.
        var arc = 4 * go * (1 - go);
        var picture = Lerp(input.Source, input.Card, go);
        var up = -arc * Math.Min(60, Math.Max(0, picture.Top - input.Screen.Top - 12));
        picture = picture.Offset(0, up);
        var border = Lerp(input.Source.Inflate((input.Card.X - input.CardFrame.X) * lift), input.CardFrame, go).Offset(0, up);
        var angle = -8 * arc;
        return
        [
            Shadow(border, lift, angle, arc),
            new(MotionPart.Card, border, land, CardRadius, angle),
            new(MotionPart.Frame, border, lift * (1 - land), CardRadius * lift, angle),
            new(MotionPart.Picture, picture, 1, PictureRadius * lift, angle),
        ];
    }

    /// <summary>The picture turns face down where it was taken, flies to the card and turns face up on it; a ring spreads from it.</summary>
    private static MotionSprite[] Turn(MotionInput input, double t)
    {
        var lift = Easing.Smoother(t / 0.15);
        var go = Easing.Smoother((t - 0.15) / 0.6);
        // The turn in radians: half a turn in the first 0.3, the other half from 0.65 to 0.95. The
        // width follows its cosine, and the back shows while that is negative.
        var turn = Math.PI * (t < 0.5 ? Easing.Smoother(t / 0.3) : 1 + Easing.Smoother((t - 0.65) / 0.3));
        var cos = Math.Cos(turn);
        double face = cos >= 0 ? 1 : 0, width = Math.Abs(cos);
        var card = Narrow(Lerp(input.Source, input.CardFrame, go), width);
        // Over the last 0.2, counted back from the end so that it is exactly 1 there.
        var ring = Easing.Smoother(1 - (1 - t) / 0.2);
        var side = Math.Max(input.CardFrame.Width, input.CardFrame.Height) * (0.6 + 0.8 * ring);
        return
        [
            Shadow(card, lift, 0),
            new(MotionPart.Card, card, t > 0.5 ? face : 0, CardRadius),
            new(MotionPart.Back, card, 1 - face, CardRadius),
            new(MotionPart.Picture, Narrow(Lerp(input.Source, input.Card, go), width), face, PictureRadius * lift),
            new(MotionPart.Ring, new(input.CardFrame.CenterX - side / 2, input.CardFrame.CenterY - side / 2, side, side),
                t >= 0.8 ? 1 - ring : 0, Blur: 6),
        ];
    }

    /// <summary>A scan line turns the area into a hologram, beams draw it to the card, and a second scan turns it back into the picture there.</summary>
    private static MotionSprite[] Beam(MotionInput input, double t)
    {
        MotionRect source = input.Source, card = input.Card, frame = input.CardFrame;
        var into = Math.Clamp(t / 0.25, 0, 1);
        var back = Math.Clamp((t - 0.75) / 0.25, 0, 1);
        var go = Easing.Smoother((t - 0.25) / 0.5);
        var rise = Easing.Smoother((t - 0.2) / 0.25);
        var beams = 0.8 * Math.Min(Easing.Smoother((t - 0.2) / 0.15), 1 - Easing.Smoother((t - 0.65) / 0.15));
        var hologram = Lerp(source, card, go);
        // Above the first scan line, then whole in flight, then below the second.
        MotionRect? shown = t < 0.25 ? MotionRect.FromEdges(source.Left, source.Top, source.Right, source.Top + source.Height * into)
            : t < 0.75 ? null : MotionRect.FromEdges(card.Left, card.Top + card.Height * back, card.Right, card.Bottom);
        var scan = t < 0.25 ? source with { Y = source.Top + source.Height * into, Height = 0 }
            : card with { Y = card.Top + card.Height * back, Height = 0 };
        var flicker = t is > 0.25 and < 0.75 ? 0.8 + 0.2 * Math.Abs(Math.Cos(t * 50)) : 1;
        return
        [
            Shadow(frame, rise, 0),
            new(MotionPart.Card, frame, rise, CardRadius),
            new(MotionPart.Picture, card, t >= 0.75 ? 1 : 0, PictureRadius,
                Clip: back < 1 ? MotionRect.FromEdges(card.Left, card.Top, card.Right, card.Top + card.Height * back) : null),
            new(MotionPart.Hologram, hologram, back < 1 ? flicker : 0, PictureRadius * go, Clip: shown),
            new(MotionPart.Wall, MotionRect.FromEdges(frame.CenterX, frame.Top, hologram.Left, hologram.Bottom), beams, 2, Blur: 6),
            new(MotionPart.Wall, MotionRect.FromEdges(frame.CenterX, frame.Top, hologram.Right, hologram.Bottom), beams, 2, Blur: 6),
            new(MotionPart.Scan, scan, t < 0.25 || t >= 0.75 && back < 1 ? 1 : 0, 2, Blur: 3),
        ];
    }

    /// <summary>The card shows where it rests behind a white flash, and a shutter over it opens.</summary>
    private static MotionSprite[] Snap(MotionInput input, double t)
    {
        var frame = input.CardFrame;
        var open = Easing.Smoother(t / 0.8);
        // Open once the hole reaches the corners, half the diagonal from the centre.
        var corners = Math.Sqrt(frame.Width * frame.Width + frame.Height * frame.Height) / 2;
        return
        [
            .. Landed(input, 1),
            new(MotionPart.Iris, frame, open < 1 ? 1 : 0, Hole: corners * open),
            new(MotionPart.Solid, frame, 1 - Easing.Smoother(t / 0.6)),
        ];
    }

    /// <summary>From <paramref name="a"/> at 0 to exactly <paramref name="b"/> at 1.</summary>
    private static MotionRect Lerp(MotionRect a, MotionRect b, double k) =>
        new(a.X * (1 - k) + b.X * k, a.Y * (1 - k) + b.Y * k, a.Width * (1 - k) + b.Width * k, a.Height * (1 - k) + b.Height * k);

    /// <summary>The rectangle at <paramref name="width"/> of its width about its centre, as a card turning seen from the front.</summary>
    private static MotionRect Narrow(MotionRect r, double width) => r with { X = r.X + r.Width * (1 - width) / 2, Width = r.Width * width };
}
