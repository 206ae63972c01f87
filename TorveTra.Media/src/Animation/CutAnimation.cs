using TorveTra.Model;

namespace TorveTra.Animation;

/// <summary>
/// The animated cuts as layers laid over the picture coming in: what is left of the picture going out,
/// which fills the Width × Height canvas, from progress 0 (all of it) to 1 (none).
/// </summary>
public static class CutAnimation
{
    private static readonly MotionRect Whole = new(0, 0, 1, 1);

    public static IReadOnlyList<AnimationLayer> Layers(CutTransition kind, double width, double height, double progress)
    {
        var p = Math.Clamp(progress, 0, 1);
        var frame = new MotionRect(0, 0, width, height);
        var unit = Math.Min(width, height) / 1080;
        if (p >= 1) return [];
        return kind switch
        {
            CutTransition.Wipe => Wipe(frame, p, unit),
            CutTransition.Iris => Iris(frame, p),
            CutTransition.Blinds => Blinds(frame, p),
            CutTransition.Spin => Spin(frame, p, unit),
            CutTransition.Shatter => Shatter(frame, p),
            CutTransition.Glitch => Glitch(frame, p, unit),
            _ => [],
        };
    }

    /// <summary>The picture coming in is uncovered from the left, under the shadow of the one going out, a light
    /// running along the edge between them.</summary>
    private static List<AnimationLayer> Wipe(MotionRect frame, double p, double unit)
    {
        var edge = Easing.Smoother(p);
        var x = frame.Width * edge;
        return
        [
            new PictureLayer(new(x, 0, frame.Width - x, frame.Height), new(edge, 0, 1 - edge, 1)) { Shadow = 1, ShadowBlur = 24 * unit },
            new BeamLayer(new(x, 0), new(x, frame.Height), 2 * unit, 8 * unit, 4 * edge * (1 - edge)),
        ];
    }

    /// <summary>A shutter closes on the picture going out over the first half and opens on the one coming in.</summary>
    private static List<AnimationLayer> Iris(MotionRect frame, double p)
    {
        var center = new PointD(frame.CenterX, frame.CenterY);
        var open = Math.Sqrt(frame.Width * frame.Width + frame.Height * frame.Height) / 2;
        return p < 0.5
            ? [new PictureLayer(frame, Whole), new IrisLayer(center, open * (1 - Easing.Smoother(p / 0.5)), frame)]
            : [new IrisLayer(center, open * Easing.Smoother((p - 0.5) / 0.5), frame)];
    }

    /// <summary>Eight slats close on their middle lines, each a little after the one above.</summary>
    private static List<AnimationLayer> Blinds(MotionRect frame, double p)
    {
        const int slats = 8;
        var layers = new List<AnimationLayer>();
        for (var i = 0; i < slats; i++)
        {
            var left = 1 - Easing.Smoother((p - i * 0.04) / (1 - (slats - 1) * 0.04));
            var top = (i + 0.5 - left / 2) / slats;
            if (left > 0) layers.Add(new PictureLayer(new(0, top * frame.Height, frame.Width, left / slats * frame.Height), new(0, top, 1, left / slats)));
        }
        return layers;
    }

    /// <summary>The picture going out lifts, turns and shrinks away, from over a shade that lifts off the one coming in.</summary>
    private static List<AnimationLayer> Spin(MotionRect frame, double p, double unit)
    {
        var away = Easing.Smoother(p);
        double w = frame.Width * (1 - away), h = frame.Height * (1 - away), lift = Math.Min(1, p * 4);
        var radius = 24 * unit * lift;
        return
        [
            new ShadeLayer(frame, 0.6 * (1 - away)),
            new PhotoLayer(new(frame.CenterX, frame.CenterY), w, h, 1 - Easing.Smoother((p - 0.6) / 0.4))
            {
                Angle = 200 * away, Radius = radius, Inner = new(0, 0, w, h), InnerRadius = radius, Shadow = lift, Unit = unit,
            },
        ];
    }

    /// <summary>The picture going out breaks into pieces that let go one after another and fall, turning and fading.</summary>
    private static List<AnimationLayer> Shatter(MotionRect frame, double p)
    {
        const int columns = 8;
        var rows = Math.Max(1, (int)Math.Round(columns * frame.Height / Math.Max(frame.Width, 1)));
        var layers = new List<AnimationLayer>();
        foreach (var (index, cell, source) in EntranceAnimation.Cells(frame, columns, rows))
        {
            var fall = Math.Clamp((p - 0.3 * EntranceAnimation.Noise(index, 4)) / 0.7, 0, 1);
            var drop = fall * fall;
            var shown = 1 - Easing.Smoother((fall - 0.5) / 0.5);
            if (shown <= 0) continue;
            layers.Add(new TileLayer(
                new(cell.CenterX + (EntranceAnimation.Noise(index, 5) - 0.5) * 0.4 * frame.Width * drop, cell.CenterY + 1.2 * frame.Height * drop),
                cell.Width * (1 - 0.3 * drop), cell.Height * (1 - 0.3 * drop), source, (EntranceAnimation.Noise(index, 6) - 0.5) * 240 * drop, shown));
        }
        return layers;
    }

    /// <summary>The picture going out breaks up into a jumping hologram of itself, a flash at the switch, and
    /// the hologram fades off the picture coming in.</summary>
    private static List<AnimationLayer> Glitch(MotionRect frame, double p, double unit)
    {
        // The strips jump to new places twelve times over the cut, furthest in the middle.
        var step = (int)(p * 12);
        var offsets = Enumerable.Range(0, 18).Select(i => (EntranceAnimation.Noise(i, step) - 0.5) * 60 * unit * Math.Sin(Math.PI * p)).ToList();
        var layers = new List<AnimationLayer>();
        if (p < 0.5) layers.Add(new PictureLayer(frame, Whole));
        layers.Add(new HologramLayer(frame, Math.Max(4, (int)(frame.Height / (6 * unit))), 0, offsets,
            p < 0.5 ? Easing.Smoother(p / 0.25) : 1 - Easing.Smoother((p - 0.5) / 0.5)));
        layers.Add(new FlashLayer(frame, 0.6 * Math.Max(0, 1 - Math.Abs(p - 0.5) / 0.08)));
        return layers;
    }
}
