/*
 * Lets the user place one callout over a frame with the mouse, keeping positions as fractions of
 * the image through Normalized and mapping them back to the screen with View. Press picks a
 * gesture mode from where the pointer lands: a handle, the callout's body, or empty space. Drag
 * then rewrites Callout according to that mode, and Release ends the gesture. Point kinds have no
 * handles and are only placed or moved, while other kinds can also be drawn out or reshaped by
 * their handles. DrawOverlay renders each kind from the same A, B and Area values.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TorveTra.Model;

namespace TorveTra.Editor;

// Places one callout over the current frame by clicking and dragging.
internal sealed class CalloutCanvas : FrameCanvas
{
    /// <summary>
    /// Replaced as a whole with a `with` copy on every press and drag step; the dialog reads the
    /// finished value from here.
    /// </summary>
    public Callout Callout { get; set; } = new Callout();

    /// <summary>
    /// The current gesture, or null when no button is held, in which case Drag matches no case and
    /// does nothing.
    /// </summary>
    private Mode? _mode;
    /// <summary>
    /// Snapshot taken when a move starts, so each drag step offsets from the original position
    /// rather than accumulating.
    /// </summary>
    private Callout _start = new Callout();
    /// <summary>
    /// Normalised press point that a Draw or Move gesture measures from.
    /// </summary>
    private FocusPoint _anchor;
    private enum Mode { Draw, Move, HandleA, HandleB }

    /// <summary>
    /// Point kinds get no handles, so Press and CursorAt can never pick HandleA or HandleB for
    /// them.
    /// </summary>
    private Point[] Handles(Rect image) =>
        CalloutKinds.IsPoint(Callout.Kind)
            ? Array.Empty<Point>()
            : [View(image, Callout.A.X, Callout.A.Y), View(image, Callout.B.X, Callout.B.Y)];

    /// <summary>
    /// Treats Area as fractions of the image: with X 0.5, image.X 10 and width 400, the left edge
    /// lands at 210.
    /// </summary>
    private Rect AreaIn(Rect image)
    {
        var r = Callout.Area;
        return new Rect(image.X + r.X * image.Width, image.Y + r.Y * image.Height, r.Width * image.Width, r.Height * image.Height);
    }

    private bool Contains(Point point, Rect image)
    {
        switch (Callout.Kind)
        {
            case CalloutKind.Arrow:
            {
                // Within 14 dip of the segment.
                var from = View(image, Callout.A.X, Callout.A.Y);
                var to = View(image, Callout.B.X, Callout.B.Y);
                // The pointer is projected onto the segment and t is clamped to 0..1, so past
                // either end the distance is measured to that end. Length is floored at 1 so A
                // equal to B does not divide by zero.
                var seg = to - from;
                double length = Math.Max(seg.Length, 1);
                double t = Math.Clamp(((point.X - from.X) * seg.X + (point.Y - from.Y) * seg.Y) / (length * length), 0, 1);
                var nearest = new Point(from.X + seg.X * t, from.Y + seg.Y * t);
                return (nearest - point).Length < 14;
            }
            case CalloutKind.NumberBadge:
            case CalloutKind.Label:
                // The anchor is all there is to grab on a point mark.
                return (View(image, Callout.A.X, Callout.A.Y) - point).Length < 28;
            default:
                return AreaIn(image).Contains(point);
        }
    }

    /// <summary>
    /// Order sets priority: handles (12 dip) come before the body, and A comes before B when the
    /// two overlap. Only a press on empty space starts drawing a new shape.
    /// </summary>
    protected override void Press(Point point, Rect image)
    {
        var handles = Handles(image);
        var p = Normalized(image, point);
        if (handles.Length == 2 && (handles[0] - point).Length < 12) { _mode = Mode.HandleA; return; }
        if (handles.Length == 2 && (handles[1] - point).Length < 12) { _mode = Mode.HandleB; return; }
        if (Contains(point, image))
        {
            _mode = Mode.Move;
            // Kept for Drag's Move case; the Draw branch below does not need it, since Drag
            // rebuilds A and B from _anchor.
            _start = Callout;
            _anchor = p;
            return;
        }
        // A point mark has no extent to drag out: pressing anywhere just places it.
        if (CalloutKinds.IsPoint(Callout.Kind))
        {
            Callout = Callout with { A = p, B = p };
            _mode = Mode.Move;
            _start = Callout;
            _anchor = p;
            return;
        }
        _mode = Mode.Draw;
        _anchor = p;
        Callout = Callout with { A = p, B = p };
    }

    protected override void Drag(Point point, Rect image)
    {
        var p = Normalized(image, point);
        switch (_mode)
        {
            case Mode.Draw:
                Callout = Callout with { A = _anchor, B = p };
                break;
            case Mode.HandleA:
                Callout = Callout with { A = p };
                break;
            case Mode.HandleB:
                Callout = Callout with { B = p };
                break;
            case Mode.Move:
            {
                // The shape stays wholly on screen: move by the same amount keeping its size.
                double dx = p.X - _anchor.X, dy = p.Y - _anchor.Y;
                double[] xs = CalloutKinds.IsPoint(_start.Kind) ? [_start.A.X] : [_start.A.X, _start.B.X];
                double[] ys = CalloutKinds.IsPoint(_start.Kind) ? [_start.A.Y] : [_start.A.Y, _start.B.Y];
                // The offset is clamped so the lowest coordinate stays at or above 0 and the
                // highest stays at or below 1. With A.X 0.2, B.X 0.7 and dx 0.5, dx becomes 0.3
                // and the right edge stops at 1.
                dx = Math.Min(Math.Max(dx, -xs.Min()), 1 - xs.Max());
                dy = Math.Min(Math.Max(dy, -ys.Min()), 1 - ys.Max());
                Callout = Callout with
                {
                    A = new FocusPoint(_start.A.X + dx, _start.A.Y + dy),
                    B = new FocusPoint(_start.B.X + dx, _start.B.Y + dy)
                };
                break;
            }
        }
    }

    protected override void Release() => _mode = null;

    protected override Cursor CursorAt(Point point, Rect image)
    {
        if (Handles(image).Any(h => (h - point).Length < 12)) return Cursors.Hand;
        // Outside the shape, a point kind shows Hand because a press places it there, and other
        // kinds show Cross to draw.
        return Contains(point, image) ? Cursors.SizeAll : CalloutKinds.IsPoint(Callout.Kind) ? Cursors.Hand : Cursors.Cross;
    }

    protected override void DrawOverlay(DrawingContext dc, Rect image)
    {
        var style = Callout.Color;
        // The stroke brush is built with Alpha forced to 1; only the Rectangle fill adds its own
        // faint alpha (26).
        style.Alpha = 1;
        var color = InspectorPanel.ToColor(style);
        var brush = new SolidColorBrush(color);
        var area = AreaIn(image);
        var a = View(image, Callout.A.X, Callout.A.Y);
        var b = View(image, Callout.B.X, Callout.B.Y);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        switch (Callout.Kind)
        {
            case CalloutKind.Rectangle:
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(26, color.R, color.G, color.B)),
                    new Pen(brush, 2.5), area, 5, 5);
                break;
            case CalloutKind.Ellipse:
                // Drawn a little outside the area.
                area.Inflate(4, 4);
                dc.DrawEllipse(null, new Pen(brush, 2.5),
                    new Point(area.X + area.Width / 2, area.Y + area.Height / 2), area.Width / 2, area.Height / 2);
                break;
            case CalloutKind.Spotlight:
            {
                // A hole shows the frame; the rest of the image is darkened.
                var hole = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(image), new RectangleGeometry(area, 8, 8));
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), null, hole);
                break;
            }
            case CalloutKind.Arrow:
                if (Arrow(a, b) is { } arrow) dc.DrawGeometry(brush, null, arrow);
                break;
            case CalloutKind.NumberBadge:
            {
                // A disc with the number centred on it.
                var text = new FormattedText(Callout.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 13, Brushes.White, dpi);
                // The badge widens to fit its text but never gets narrower than a 13 dip circle.
                // Text 20 dip wide gives a horizontal radius of 17, while text 8 dip wide gives
                // 11, which is raised to 13.
                double radius = Math.Max(13, text.Width / 2 + 7);
                dc.DrawEllipse(brush, null, a, radius, 13);
                dc.DrawText(text, new Point(a.X - text.Width / 2, a.Y - text.Height / 2));
                break;
            }
            case CalloutKind.Label:
            {
                var pill = Callout.Color;
                // Red plus Green above 1.4 gets black text, otherwise white. For example, Red 0.9
                // and Green 0.8 sum to 1.7 and give black.
                var ink = pill.Red + pill.Green > 1.4 ? Brushes.Black : Brushes.White;
                var text = new FormattedText(Callout.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 12, ink, dpi);
                // The pill pads the text by 10 dip on each side and 5 dip above and below, and its
                // corner radius is half its height so the ends are round.
                var card = new Rect(a.X - text.Width / 2 - 10, a.Y - text.Height / 2 - 5, text.Width + 20, text.Height + 10);
                dc.DrawRoundedRectangle(brush, null, card, card.Height / 2, card.Height / 2);
                dc.DrawText(text, new Point(card.X + 10, card.Y + 5));
                break;
            }
        }

        foreach (var h in Handles(image)) Handle(dc, h, Accent);
    }

    /// <summary>
    /// Returns null for a span of 2 dip or less, so a click without a drag draws nothing. The shaft
    /// is a filled quad 3 dip wide that stops 11.2 dip (14 × 0.8) short of the tip, under the head.
    /// </summary>
    private static Geometry? Arrow(Point from, Point to)
    {
        if ((to - from).Length <= 2) return null;
        double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
        var tail = new Point(to.X - Math.Cos(angle) * 14 * 0.8, to.Y - Math.Sin(angle) * 14 * 0.8);
        var normal = new Vector(-Math.Sin(angle) * 3 / 2, Math.Cos(angle) * 3 / 2);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(from + normal, true, true);
            ctx.LineTo(tail + normal, false, false);
            ctx.LineTo(tail - normal, false, false);
            ctx.LineTo(from - normal, false, false);
            // The head is a triangle at `to`, with two barbs 14 dip back, each turned by the same
            // constant to either side of the shaft direction.
            ctx.BeginFigure(to, true, true);
            ctx.LineTo(new Point(to.X - Math.Cos(angle - 0.5340707511102649) * 14, to.Y - Math.Sin(angle - 0.5340707511102649) * 14), false, false);
            ctx.LineTo(new Point(to.X - Math.Cos(angle + 0.5340707511102649) * 14, to.Y - Math.Sin(angle + 0.5340707511102649) * 14), false, false);
        }
        // Frozen, so the geometry cannot be modified after it is returned.
        geo.Freeze();
        return geo;
    }
}
