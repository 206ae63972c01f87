using TorveTra.Model;

namespace TorveTra.Animation;

/// <summary>
/// The entrances as layers. The picture of what comes on (a card's content, a callout) fills Box, in
/// the canvas's pixels; progress runs from 0 (nothing shown yet) to 1 (at rest, as it is drawn plainly).
/// </summary>
public static class EntranceAnimation
{
    private static readonly MotionRect Whole = new(0, 0, 1, 1);

    /// <param name="width">The canvas's width and height; one design pixel is a 1080th of the shorter.</param>
    public static IReadOnlyList<AnimationLayer> Layers(Entrance entrance, MotionRect box, double width, double height, double progress)
    {
        var p = Math.Clamp(progress, 0, 1);
        var unit = Math.Min(width, height) / 1080;
        return entrance switch
        {
            Entrance.Dissolve => Dissolve(box, p, unit),
            Entrance.Mosaic => Mosaic(box, p),
            Entrance.Flip => Flip(box, p, unit),
            Entrance.Hologram => Hologram(box, p, unit),
            // The flash rises at once and fades over the picture showing under it.
            Entrance.Flash =>
            [
                new PictureLayer(box, Whole, Easing.Smoother((p - 0.05) / 0.2)),
                new FlashLayer(box.Inflate(4 * unit), Easing.Smoother(p / 0.1) * (1 - Easing.Smoother((p - 0.1) / 0.7))),
            ],
            _ => [new PictureLayer(box, Whole)],
        };
    }

    /// <summary>Squares about 24 design pixels wide, each fading in over the last 30 % from its own moment.</summary>
    private static List<AnimationLayer> Dissolve(MotionRect box, double p, double unit)
    {
        var layers = new List<AnimationLayer>();
        foreach (var (index, cell, source) in Cells(box, Count(box.Width, 24 * unit), Count(box.Height, 24 * unit)))
        {
            var shown = Easing.Smoother((p - 0.7 * Noise(index, 1)) / 0.3);
            if (shown > 0) layers.Add(new TileLayer(new(cell.CenterX, cell.CenterY), cell.Width, cell.Height, source, Opacity: shown));
        }
        return layers;
    }

    /// <summary>About eight tiles across the longer side; those nearer the middle come first, each flying in from
    /// further out, turned and small.</summary>
    private static List<AnimationLayer> Mosaic(MotionRect box, double p)
    {
        var side = Math.Max(box.Width, box.Height) / 8;
        var reach = Math.Max(Math.Sqrt(box.Width * box.Width + box.Height * box.Height) / 2, 1);
        var layers = new List<AnimationLayer>();
        foreach (var (index, cell, source) in Cells(box, Count(box.Width, side), Count(box.Height, side)))
        {
            double dx = cell.CenterX - box.CenterX, dy = cell.CenterY - box.CenterY;
            var k = Easing.Smoother((p - 0.4 * Math.Sqrt(dx * dx + dy * dy) / reach) / 0.6);
            if (k <= 0) continue;
            // Out along the line from the middle; the middle tile picks its own way.
            var way = dx * dx + dy * dy > 1 ? Math.Atan2(dy, dx) : 2 * Math.PI * Noise(index, 2);
            var away = (1 - k) * reach * (0.4 + 0.3 * Noise(index, 3));
            var size = 0.5 + 0.5 * k;
            layers.Add(new TileLayer(new(cell.CenterX + Math.Cos(way) * away, cell.CenterY + Math.Sin(way) * away),
                cell.Width * size, cell.Height * size, source, (Noise(index, 4) - 0.5) * 90 * (1 - k), Easing.Smoother(k * 2)));
        }
        return layers;
    }

    /// <summary>The back narrows to its edge, the front opens from it on a white card that fades, and a ring spreads.</summary>
    private static List<AnimationLayer> Flip(MotionRect box, double p, double unit)
    {
        var turn = Easing.Smoother(p / 0.85);
        var width = Math.Abs(Math.Cos(Math.PI * turn));
        var radius = 10 * unit;
        var layers = new List<AnimationLayer>();
        if (turn < 0.5)
            layers.Add(new BackLayer(box with { X = box.X + box.Width * (1 - width) / 2, Width = box.Width * width }, radius, Easing.Smoother(p / 0.1)));
        else
        {
            var card = 1 - Easing.Smoother((p - 0.6) / 0.4);
            layers.Add(new PhotoLayer(new(box.CenterX, box.CenterY), box.Width * width, box.Height)
            {
                Card = card, Radius = radius, Inner = new(0, 0, box.Width * width, box.Height), Shadow = card, Unit = unit,
            });
        }
        var ring = Easing.Smoother((p - 0.7) / 0.3);
        var side = Math.Max(box.Width, box.Height) * (0.6 + 0.8 * ring);
        if (ring > 0) layers.Add(new RingLayer(new(box.CenterX - side / 2, box.CenterY - side / 2, side, side), 4 * unit, 6 * unit, 1 - ring));
        return layers;
    }

    /// <summary>A hologram of it flickers on, then a scan line runs down, leaving it whole above the line.</summary>
    private static List<AnimationLayer> Hologram(MotionRect box, double p, double unit)
    {
        var scan = box.Top + box.Height * Easing.Smoother((p - 0.15) / 0.85);
        var offsets = Enumerable.Range(0, 18).Select(i => (1 - p) * 6 * unit * Math.Sin(i * 2.1 + p * 40)).ToList();
        return
        [
            new HologramLayer(box, Math.Max(4, (int)(box.Height / (6 * unit))), scan, offsets, Easing.Smoother(p / 0.15)),
            new PictureLayer(box, Whole) { VisibleAbove = scan },
            new BeamLayer(new(box.Left, scan), new(box.Right, scan), 2 * unit, 3 * unit),
        ];
    }

    /// <summary>How many cells of about <paramref name="side"/> fit a length: 1 to 48.</summary>
    private static int Count(double length, double side) => Math.Clamp((int)Math.Round(length / Math.Max(side, 1)), 1, 48);

    /// <summary>The box cut into columns × rows cells, row by row: each cell's number, place and part of the picture.</summary>
    internal static IEnumerable<(int Index, MotionRect Cell, MotionRect Source)> Cells(MotionRect box, int columns, int rows)
    {
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                var source = new MotionRect((double)column / columns, (double)row / rows, 1.0 / columns, 1.0 / rows);
                yield return (row * columns + column,
                    new(box.X + source.X * box.Width, box.Y + source.Y * box.Height, box.Width / columns, box.Height / rows), source);
            }
    }

    /// <summary>A number from 0 to 1 fixed for a cell and a salt, so every moment scatters the cells alike.</summary>
    internal static double Noise(int index, int salt)
    {
        var x = Math.Sin(index * 12.9898 + salt * 78.233) * 43758.5453;
        return x - Math.Floor(x);
    }
}
