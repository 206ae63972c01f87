/*
 * Lets the user move where a zoom looks by dragging its area over a frame. ViewFor turns Target
 * into the rect to draw, as fractions of the image, and everything outside that rect is dimmed.
 * Press records where inside the area it was grabbed, and Drag keeps that offset while moving
 * Target, clamped to 0..1. The dialog reads only Target.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TorveTra.Model;

namespace TorveTra.Editor;

// Drags one zoom's on-screen area over a frame.
internal sealed class ZoomCanvas : FrameCanvas
{
    // The zoom's desired focus and the rect it would show there.
    public FocusPoint Target { get; set; } = FocusPoint.Center;
    /// <summary>
    /// Fallback used until the dialog supplies the zoom's real mapping: a centred half-size rect.
    /// </summary>
    public Func<FocusPoint, RectD> ViewFor { get; set; } = _ => new RectD(0.25, 0.25, 0.5, 0.5);

    private Vector? _hold;

    private Rect AreaIn(Rect image)
    {
        var r = ViewFor(Target);
        return new Rect(image.X + r.X * image.Width, image.Y + r.Y * image.Height, r.Width * image.Width, r.Height * image.Height);
    }

    protected override void DrawOverlay(DrawingContext dc, Rect image)
    {
        var area = AreaIn(image);
        var dim = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(image), new RectangleGeometry(area));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), null, dim);
        dc.DrawRoundedRectangle(null, new Pen(Brushes.White, 2), area, 3, 3);
    }

    // Grab the area where it sits and it stays under the finger; press anywhere else and it jumps there.
    protected override void Press(Point point, Rect image)
    {
        var area = AreaIn(image);
        // The offset from the area's centre is stored as a fraction of the image. With the centre
        // at 200, a press at 220 and width 400, the offset is 0.05, so a drag to 300 (image.X 0)
        // sets X to 0.75 − 0.05 = 0.7. A press outside the area uses no offset, so the area jumps
        // there.
        _hold = area.Contains(point)
            ? new Vector((point.X - (area.X + area.Width / 2)) / Math.Max(image.Width, 1), (point.Y - (area.Y + area.Height / 2)) / Math.Max(image.Height, 1))
            : new Vector(0, 0);
        Drag(point, image);
    }

    protected override void Drag(Point point, Rect image)
    {
        // Ignores moves when no press is in progress.
        if (_hold is not Vector hold) return;
        double fx = (point.X - image.X) / Math.Max(image.Width, 1) - hold.X;
        double fy = (point.Y - image.Y) / Math.Max(image.Height, 1) - hold.Y;
        Target = new FocusPoint(Math.Clamp(fx, 0, 1), Math.Clamp(fy, 0, 1));
    }

    protected override void Release() => _hold = null;

    protected override Cursor CursorAt(Point point, Rect image) => AreaIn(image).Contains(point) ? Cursors.SizeAll : Cursors.Hand;
}
