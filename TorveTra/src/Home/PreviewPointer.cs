/*
 * Draws the overlay that sits on top of the 800×500 animation preview, based on the latest Moment.
 * That overlay is a dimmed area outside a selection with a dashed edge, a translucent highlight
 * over CaptureAnimationPreview.Window, and a crosshair or hand pointer. Show stores each moment
 * but invalidates only when fields that the drawing uses have changed. OnRender then draws from
 * the stored moment.
 */
using System.Windows;
using System.Windows.Media;

using TorveTra.Animation;

namespace TorveTra.Home;



/// <summary>The faked pointer drawn over the preview, in the same place the spring model puts
/// the real one.</summary>
internal sealed class PreviewPointer : FrameworkElement
{
    /// <summary>
    /// Not hit-testable, so clicks fall through to whatever lies under the overlay.
    /// </summary>
    public PreviewPointer() { IsHitTestVisible = false; }

    private CaptureAnimationPreview.Moment _moment;

    /// <summary>Rendering only when something the preview draws has changed, so the spring's
    /// resting phase costs no frames.</summary>
    public void Show(CaptureAnimationPreview.Moment moment)
    {
        // The moment is stored even when no redraw follows. Signatures ignore Motion, Resting and
        // Scene, so two moments that differ only in Resting (say 0.3 and 0.7) compare equal and
        // cost no frame.
        var previous = Signature(_moment);
        var current = Signature(_moment = moment);
        if (previous != current) InvalidateVisual();
    }

    private static CaptureAnimationPreview.Moment Signature(CaptureAnimationPreview.Moment moment)
        => moment with { Motion = null, Resting = 0, Scene = 0 };

    protected override void OnRender(DrawingContext dc)
    {
        var moment = _moment;

        if (moment.Selection is { } selection)
        {
            // A Rect with negative width or height throws, so a selection still being dragged
            // backwards is clamped to zero size.
            var whole = new Rect(selection.X, selection.Y, Math.Max(0, selection.Width), Math.Max(0, selection.Height));
            // Everything outside the selection is covered, which is what selecting an area does.
            var outside = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, 800, 500)),
                new RectangleGeometry(whole));
            dc.DrawGeometry(Brush(Color.FromArgb(90, 0, 0, 0)), null, outside);
            var edge = new Pen(Brushes.White, 1) { DashStyle = new DashStyle(new[] { 5.0, 5.0 }, 0) };
            edge.Freeze();
            // The half-pixel offset puts the 1-pixel dashes on pixel centres so they stay crisp.
            // Shrinking by 1 keeps the line inside the area, and Max(0) covers selections narrower
            // than a pixel.
            dc.DrawRectangle(null, edge, new Rect(whole.X + .5, whole.Y + .5, Math.Max(0, whole.Width - 1), Math.Max(0, whole.Height - 1)));
        }
        if (moment.Highlight > 0)
        {
            var window = CaptureAnimationPreview.Window;
            // Highlight scales the alpha, so 1 gives 70 and 0.5 gives 35.
            dc.DrawRoundedRectangle(Brush(Color.FromArgb((byte)(70 * moment.Highlight), 80, 140, 255)),
                null, new Rect(window.X, window.Y, window.Width, window.Height), 10, 10);
        }

        if (moment.PointerAt is { } at)
        {
            if (moment.PointerKind == CaptureAnimationPreview.Pointer.Crosshair)
            {
                const double arm = 9;
                var stroke = new Pen(Brush(Color.FromArgb(160, 255, 255, 255)), 3);
                var core = new Pen(Brush(Color.FromRgb(20, 20, 20)), 1);
                // The thick translucent white pen is drawn first and the thin dark core over it.
                // This keeps the crosshair visible on both light and dark areas.
                foreach (var pen in new[] { stroke, core })
                {
                    dc.DrawLine(pen, new Point(at.X - arm, at.Y), new Point(at.X + arm, at.Y));
                    dc.DrawLine(pen, new Point(at.X, at.Y - arm), new Point(at.X, at.Y + arm));
                }
            }
            else if (moment.PointerKind == CaptureAnimationPreview.Pointer.Hand)
            {
                // The open palm at the place it presses, a touch up.
                var body = Brush(Color.FromRgb(40, 40, 40));
                // A small dark bar 9 pixels above the point, then an 18×13 white-edged body around
                // it, and a white disc centred 1 pixel below it.
                dc.DrawRectangle(body, null, new Rect(at.X - 3, at.Y - 9, 6, 3));
                dc.DrawRoundedRectangle(body, new Pen(Brushes.White, 1),
                    new Rect(at.X - 9, at.Y - 6, 18, 13), 3, 3);
                dc.DrawEllipse(Brushes.White, null, new Point(at.X, at.Y + 1), 4, 4);
            }
        }
    }

    /// <summary>
    /// Frozen brushes are immutable and cheaper to keep in the drawing that OnRender produces.
    /// </summary>
    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
