using TorveTra.Model;

namespace TorveTra.Animation;

/// <summary>
/// One thing an entrance or a cut animation paints at one moment, in the canvas's pixels. The
/// renderer paints a moment's layers in order, later ones over earlier ones.
/// </summary>
public abstract record AnimationLayer
{
    /// <summary>The layer with its strength scaled by <paramref name="opacity"/> (0 to 1).</summary>
    public abstract AnimationLayer Fading(double opacity);
}

/// <summary>
/// The part of the picture that Source names (0–1 fractions) stretched over Box. Inset keeps it in
/// from a white Card of that alpha; Shadow (0–1) lifts it with a shadow ShadowBlur wide and ShadowDrop
/// down; Radius rounds it, Unit is one design pixel; above VisibleAbove only. Darkens fades it
/// toward dark rather than toward clear.
/// </summary>
public sealed record PictureLayer(MotionRect Box, MotionRect Source, double Opacity = 1) : AnimationLayer
{
    public double Inset { get; init; }
    public double? VisibleAbove { get; init; }
    public double Shadow { get; init; }
    public double ShadowBlur { get; init; }
    public double ShadowDrop { get; init; }
    public double Card { get; init; }
    public double Radius { get; init; }
    public double Unit { get; init; } = 1;
    public bool Darkens { get; init; }

    public override AnimationLayer Fading(double opacity) => this with { Opacity = Opacity * opacity };
}

/// <summary>
/// The whole picture as a print Width × Height about Center, turned Angle degrees: a white Card of
/// that alpha (corners Radius) with the picture in Inner (the print's own pixels, corners
/// InnerRadius), lifted by Shadow (0–1) in Unit-sized design pixels.
/// </summary>
public sealed record PhotoLayer(PointD Center, double Width, double Height, double Opacity = 1) : AnimationLayer
{
    public double Angle { get; init; }
    public double Card { get; init; }
    public double Radius { get; init; }
    public MotionRect Inner { get; init; }
    public double InnerRadius { get; init; }
    public double Shadow { get; init; }
    public double Unit { get; init; } = 1;

    public override AnimationLayer Fading(double opacity) => this with { Opacity = Opacity * opacity };
}

/// <summary>The part of the picture Source names, as a tile Width × Height about Center, turned Angle degrees.</summary>
public sealed record TileLayer(PointD Center, double Width, double Height, MotionRect Source, double Angle = 0, double Opacity = 1) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this with { Opacity = Opacity * opacity };
}

/// <summary>White over Rect at Alpha.</summary>
public sealed record FlashLayer(MotionRect Rect, double Alpha) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this with { Alpha = Alpha * opacity };
}

/// <summary>Near black over Rect at Alpha.</summary>
public sealed record ShadeLayer(MotionRect Rect, double Alpha) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this with { Alpha = Alpha * opacity };
}

/// <summary>A dark shutter over Rect with a round opening of Radius about Center. It has no strength of its own to fade.</summary>
public sealed record IrisLayer(PointD Center, double Radius, MotionRect Rect) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this;
}

/// <summary>A line of light Width wide from From to To, hazed by Blur; its colour in 0–255 channels.</summary>
public sealed record BeamLayer(PointD From, PointD To, double Width, double Blur, double Alpha = 1) : AnimationLayer
{
    public double Red { get; init; } = 0x78;
    public double Green { get; init; } = 0xF0;
    public double Blue { get; init; } = 0xFF;

    public override AnimationLayer Fading(double opacity) => this with { Alpha = Alpha * opacity };
}

/// <summary>
/// The picture over Box as a cyan copy in Lines scan lines, shown from VisibleFrom down; each of its 18
/// strips is shifted across by its Offsets entry, in pixels.
/// </summary>
public sealed record HologramLayer(MotionRect Box, int Lines, double VisibleFrom, IReadOnlyList<double> Offsets, double Opacity = 1) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this with { Opacity = Opacity * opacity };
}

/// <summary>A card's white back, Box with corners Radius.</summary>
public sealed record BackLayer(MotionRect Box, double Radius, double Opacity = 1) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this with { Opacity = Opacity * opacity };
}

/// <summary>A blue ring just inside Box, Width wide and hazed by Blur.</summary>
public sealed record RingLayer(MotionRect Box, double Width, double Blur, double Opacity = 1) : AnimationLayer
{
    public override AnimationLayer Fading(double opacity) => this with { Opacity = Opacity * opacity };
}
