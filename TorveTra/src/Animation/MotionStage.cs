using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TorveTra.Animation;

/// <summary>
/// Draws a capture animation as a set of sprites, one <see cref="DrawingVisual"/> slot per sprite, each
/// under a <see cref="ContainerVisual"/> that carries the sprite's clip. A slot is only touched when its
/// sprite differs from the one it drew last.
/// </summary>
internal sealed class MotionStage : FrameworkElement
{
    public CaptureAnimation Animation { get; }
    public bool Reduced { get; }

    /// <summary>One cycle's length.</summary>
    public double Duration => CaptureMotion.Duration(Animation, Reduced);

    /// <summary>Frames drawn so far.</summary>
    public int Frames { get; private set; }

    // One slot per sprite of the first frame; the sprite each slot last drew is kept in `_drawn`.
    private readonly VisualCollection _children;
    private readonly ContainerVisual[] _clips;
    private readonly DrawingVisual[] _slots;
    private readonly MotionSprite[] _drawn;
    private readonly MatrixTransform[] _transforms;

    private readonly BitmapSource _picture;
    private BitmapSource? _hologram;

    private readonly MotionInput _input;

    /// <param name="picture">The capture drawn as the card's texture.</param>
    /// <param name="input">The input every frame of the animation is computed from.</param>
    public MotionStage(BitmapSource picture, CaptureAnimation animation, MotionInput input, bool reduced, BitmapSource? hologram = null)
    {
        _picture = picture;
        _hologram = hologram;
        _input = input;
        Animation = animation;
        Reduced = reduced;
        _children = new VisualCollection(this);
        // The hologram's tinted copy is made off the UI thread; a copy that is already there is kept.
        if (hologram == null && animation == CaptureAnimation.Hologram && !reduced && picture.IsFrozen)
        {
            // The picture is read on a worker thread only when frozen, because WPF lets other
            // threads use only frozen objects. Make freezes its result so it can return to the UI
            // thread.
            Task.Run(() => HologramBitmap.Make(picture)).ContinueWith(made =>
            {
                // A failed make leaves _hologram null, and hologram slots then stay hidden.
                if (made.IsCompletedSuccessfully)
                    Dispatcher.BeginInvoke(() => { _hologram ??= made.Result; });
            }, TaskScheduler.Default);
        }
        IsHitTestVisible = false;    // decorative: clicks pass through
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        var initial = CaptureMotion.Frame(animation, input, 0, reduced);
        _clips = new ContainerVisual[initial.Length];
        _slots = new DrawingVisual[initial.Length];
        _drawn = new MotionSprite[initial.Length];
        _transforms = new MatrixTransform[initial.Length];
        for (var i = 0; i < initial.Length; i++)
        {
            var slot = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(slot, BitmapScalingMode.HighQuality);
            var clip = new ContainerVisual();
            clip.Children.Add(slot);
            _slots[i] = slot;
            _clips[i] = clip;
            _children.Add(clip);
            // Opacity -1 marks the slot as never drawn, so the first Show paints it.
            _drawn[i] = initial[i] with { Opacity = -1, Clip = null };
        }
        // Draws time 0 at once, so the element has content before any later Show.
        Show(0);
    }

    /// <summary>
    /// The null check covers calls that arrive before the constructor assigns _children.
    /// </summary>
    protected override int VisualChildrenCount => _children?.Count ?? 0;
    protected override Visual GetVisualChild(int index) => _children[index];

    /// <summary>Draws the sprite set for time <paramref name="t"/>. A slot is updated only when its sprite
    /// changed; its clip only when the sprite's clip changed.</summary>
    public void Show(double t)
    {
        var sprites = CaptureMotion.Frame(Animation, _input, t, Reduced);
        // Only as many sprites as the first frame had get slots. Extra sprites are dropped, and
        // slots past a shorter frame keep what they last drew.
        for (var i = 0; i < Math.Min(sprites.Length, _slots.Length); i++)
        {
            var sprite = sprites[i];
            var before = _drawn[i];
            if (sprite == before) continue;        // steady state: nothing this slot draws changes
            if (sprite.Clip != before.Clip)
                _clips[i].Clip = sprite.Clip is { } c ? Frozen(new RectangleGeometry(Rect(c))) : null;
            _drawn[i] = sprite;
            if (sprite.Part is MotionPart.Picture or MotionPart.Hologram)
                ShowPicture(i, sprite, before);
            else
                Draw(_slots[i], sprite);
        }
        Frames++;
    }

    /// <summary>Draws a picture slot's texture when its crop or part changed, then places it with a transform,
    /// a rounded clip and an opacity; hides the slot when there is nothing to show.</summary>
    private void ShowPicture(int index, MotionSprite sprite, MotionSprite before)
    {
        var slot = _slots[index];
        // A frozen picture's hologram comes from the background task and is null until it arrives.
        // An unfrozen picture's hologram is made here on the UI thread and kept.
        BitmapSource? source = sprite.Part == MotionPart.Hologram ? _hologram ?? (!_picture.IsFrozen ? _hologram = HologramBitmap.Make(_picture) : null) : _picture;
        if (source is null)
        {
            // Marking the slot undrawn makes the next Show differ from it, so the slot is retried
            // once the hologram exists.
            slot.Opacity = 0;
            _drawn[index] = sprite with { Opacity = -1 };
            return;
        }
        var sxPx = source.Width;
        var syPx = source.Height;
        // Crop is in 0–1 units of the source. An empty or negative crop means the whole picture.
        var crop = sprite.Crop is { Width: > 0, Height: > 0 } c ? c : new MotionRect(0, 0, 1, 1);
        // The floor keeps the scale below from dividing by zero. Example: a crop width of 0.5 on
        // an 800-wide source gives 400, and a 200-wide box then scales by 0.5.
        var cw = Math.Max(0.001, crop.Width * sxPx);
        var ch = Math.Max(0.001, crop.Height * syPx);
        // The texture is re-rendered only on first draw or on a crop or part change. Moves and
        // fades only update the transform and opacity.
        if (before.Opacity < 0 || sprite.Crop != before.Crop || sprite.Part != before.Part)
        {
            using var dc = slot.RenderOpen();
            if (crop == new MotionRect(0, 0, 1, 1))
                dc.DrawImage(source, new Rect(0, 0, cw, ch));
            else
            {
                var viewbox = new ImageBrush(source) { Viewbox = new Rect(crop.X, crop.Y, crop.Width, crop.Height), ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Stretch = Stretch.Fill };
                RenderOptions.SetBitmapScalingMode(viewbox, BitmapScalingMode.HighQuality);
                viewbox.Freeze();
                dc.DrawRectangle(viewbox, null, new Rect(0, 0, cw, ch));
            }
        }
        // The texture is left in place, so a slot that fades back in needs no re-render.
        if (sprite.Opacity <= 0 || sprite.Box.Width <= 0 || sprite.Box.Height <= 0)
        {
            slot.Opacity = 0;
            return;
        }
        var sx = sprite.Box.Width / cw;
        var sy = sprite.Box.Height / ch;
        var matrix = Matrix.Identity;
        matrix.Scale(sx, sy);
        // Matrix calls append, so the order is: scale to box size, centre on the origin, rotate,
        // then move to the box centre.
        if (sprite.Angle != 0)
        {
            matrix.Translate(-sprite.Box.Width / 2, -sprite.Box.Height / 2);
            matrix.Rotate(sprite.Angle);
            matrix.Translate(sprite.Box.CenterX, sprite.Box.CenterY);
        }
        else
            matrix.Translate(sprite.Box.Left, sprite.Box.Top);
        // Each slot reuses one transform, left unfrozen because its matrix changes every frame.
        var transform = _transforms[index] ??= new MatrixTransform();
        transform.Matrix = matrix;
        slot.Transform = transform;
        // The clip applies before the transform scales it, so the radius is divided by the scale.
        // Radius 12 at sx 0.5 clips 24 texture units, which is 12 on screen.
        slot.Clip = sprite.Radius > 0 ? Frozen(new RectangleGeometry(new Rect(0, 0, cw, ch), sprite.Radius / sx, sprite.Radius / sy)) : null;
        slot.Opacity = Math.Clamp(sprite.Opacity, 0, 1);
    }

    /// <summary>
    /// RenderOpen replaces the slot's whole drawing, so each call redraws the sprite from nothing.
    /// </summary>
    private static void Draw(DrawingVisual slot, MotionSprite sprite)
    {
        using var dc = slot.RenderOpen();
        var alpha = Math.Clamp(sprite.Opacity, 0, 1);
        if (alpha <= 0) return;          // empty drawing
        var box = sprite.Box;
        var rotated = sprite.Angle != 0;
        // Rotates about the box centre. The Pop at the end must stay paired with this push.
        if (rotated) dc.PushTransform(new RotateTransform(sprite.Angle, box.CenterX, box.CenterY));
        switch (sprite.Part)
        {
            case MotionPart.Shadow:
                SoftShadow(dc, box, sprite.Radius, sprite.Blur, alpha);
                break;
            case MotionPart.Card:
                // The card face: a white panel one pixel larger than the box, with a faint dark edge.
                const int BorderInsetPx = 1;
                // Inflating by one and insetting by half a pixel keeps the one-pixel pen inside
                // the inflated box. The corner radius drops by the same half pixel.
                var cardInset = box.Inflate(BorderInsetPx);
                dc.DrawRoundedRectangle(Brush(CardBackground, alpha), PenOf(CardBorder, alpha, 1),
                    Inset(Rect(cardInset), 0.5), sprite.Radius - 0.5, sprite.Radius - 0.5);
                break;
            case MotionPart.Frame:
                dc.DrawRoundedRectangle(Brush(System.Windows.Media.Colors.White, alpha), null, Rect(box), sprite.Radius, sprite.Radius);
                break;
            case MotionPart.Back:
            {
                // The turning card's other side: solid white with a hairline frame.
                dc.DrawRoundedRectangle(Brush(System.Windows.Media.Colors.White, alpha), PenOf(BackBorder, alpha, 1), Inset(Rect(box), 0.5), sprite.Radius, sprite.Radius);
                break;
            }
            case MotionPart.Solid:
                dc.DrawRectangle(Brush(System.Windows.Media.Colors.White, alpha), null, Rect(box));
                break;
            case MotionPart.Iris:
                // The box with a round lens window cut out of its centre.
                var iris = Rect(box);
                // Hole is the window's radius. Exclude subtracts the window from the rectangle.
                var lensWindow = new EllipseGeometry(new Point(box.CenterX, box.CenterY), sprite.Hole, sprite.Hole);
                var irisHole = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(iris), lensWindow);
                dc.DrawGeometry(Brush(IrisColor, alpha), null, irisHole);
                break;
            case MotionPart.Ring:
                // A ring inside the box: a wide faint haze widened by the blur, then the core stroke.
                const double RingOuterBleed = 1.2;
                const double RingCoreAlpha = 0.85;
                const double RingHazeAlpha = 0.25;
                // Used as both ellipse radii. Example: a 100-wide box gives 48, and the 4-wide
                // core stroke centred there reaches out to 50, the box's edge.
                var ringRadius = Math.Max(0, box.Width / 2 - 2);
                var rc = new Point(box.CenterX, box.CenterY);
                // Example: blur 5 gives a haze 4 + 2·5·1.2 = 16 wide.
                dc.DrawEllipse(null, PenOf(RingColor, alpha * RingHazeAlpha, 4 + 2 * sprite.Blur * RingOuterBleed), rc, ringRadius, ringRadius);   // haze
                dc.DrawEllipse(null, PenOf(RingColor, alpha * RingCoreAlpha, 4), rc, ringRadius, ringRadius);     // core
                break;
            case MotionPart.Wall:
            case MotionPart.Scan:
                // The sprite's Radius serves as the beam's stroke width. The beam runs from the
                // box's top-left corner to its bottom-right.
                Glow(dc, new Point(box.Left, box.Top), new Point(box.Right, box.Bottom), sprite.Part == MotionPart.Wall ? BeamColor : ScanColor, alpha, sprite.Radius, sprite.Blur);
                break;
        }
        if (rotated) dc.Pop();
    }

    /// <summary>A soft shadow: ten rounded rectangles, grown or shrunk by normal quantiles of
    /// <paramref name="sigma"/>, each at the alpha that stacks to <paramref name="alpha"/> where all of them overlap.</summary>
    private static void SoftShadow(DrawingContext dc, MotionRect box, double radius, double sigma, double alpha)
    {
        // Normal quantiles at 5%, 15% … 95%, so the edge falls off like a Gaussian of width sigma.
        ReadOnlySpan<double> quantiles = [-1.6449, -1.0364, -0.6745, -0.3853, -0.1257, 0.1257, 0.3853, 0.6745, 1.0364, 1.6449];
        // Each layer's alpha is chosen so that ten stacked layers give alpha. For example, 0.5
        // becomes 1 − 0.5^0.1 ≈ 0.067 per layer. The 0.99 cap keeps layers translucent, since at 1
        // each layer would be opaque.
        var layerAlpha = 1 - Math.Pow(1 - Math.Clamp(alpha, 0, 0.99), 1.0 / quantiles.Length);
        var brush = Brush(System.Windows.Media.Colors.Black, layerAlpha);
        foreach (var quantile in quantiles)
        {
            var by = quantile * sigma;
            var layer = box.Inflate(by);
            // Negative quantiles shrink the box, and a layer that collapses is skipped.
            if (layer.Width <= 0 || layer.Height <= 0) continue;
            var corner = Math.Max(0, radius + by);
            dc.DrawRoundedRectangle(brush, null, Rect(layer), corner, corner);
        }
    }

    /// <summary>The beam's light: three wider, faint strokes around the segment, widened by
    /// <paramref name="sigma"/>, then the core stroke at full opacity.</summary>
    private static void Glow(DrawingContext dc, Point from, Point to, Color color, double alpha, double width, double sigma)
    {
        // A zero-length segment draws nothing.
        if (from == to) return;
        ReadOnlySpan<double> spread = [0.6, 1.2, 2.0];
        foreach (var over in spread)
            dc.DrawLine(PenOf(color, alpha * 0.1, width + 2 * sigma * over), from, to);
        dc.DrawLine(PenOf(color, alpha, width), from, to);
    }

    /// <summary>
    /// Negative sizes are clamped to zero because a WPF Rect rejects them.
    /// </summary>
    private static Rect Rect(MotionRect r) => new(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));
    /// <summary>
    /// A rect too small to inset is returned unchanged rather than given a negative size.
    /// </summary>
    private static Rect Inset(Rect r, double by) => r.Width > 2 * by && r.Height > 2 * by ? new Rect(r.X + by, r.Y + by, r.Width - 2 * by, r.Height - 2 * by) : r;
    private static readonly Color CardBackground = Colors.White;
    private static readonly Color CardBorder = Color.FromArgb(0x28, 0, 0, 0);
    private static readonly Color BackBorder = Color.FromRgb(0xDC, 0xE1, 0xEB);
    private static readonly Color IrisColor = Color.FromRgb(0x0A, 0x0A, 0x0E);
    private static readonly Color RingColor = Color.FromRgb(0x5A, 0x96, 0xFF);
    private static readonly Color BeamColor = Color.FromRgb(0x3C, 0xDC, 0xFF);
    private static readonly Color ScanColor = Color.FromRgb(0x78, 0xF0, 0xFF);
    /// <summary>
    /// Scales the colour's own alpha: CardBorder's 0x28 (40) at opacity 0.5 becomes 20.
    /// </summary>
    private static SolidColorBrush Brush(Color color, double opacity) => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(color.A * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B)));
    /// <summary>
    /// Flat caps keep strokes from running past the segment's ends.
    /// </summary>
    private static Pen PenOf(Color color, double opacity, double thickness) => Frozen(new Pen(Brush(color, opacity), thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat });
    /// <summary>Freezes <paramref name="freezable"/> and returns it.</summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
