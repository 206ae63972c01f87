using System;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// Evaluates where the camera is looking at an instant and turns it into the matrices that place picture coordinates
/// in the output frame.
internal sealed class Shot {
    private readonly CanvasLayout _layout;

    /// The camera state at this instant.
    public CameraState Camera { get; }

    public double Scale { get; }

    /// Takes picture coordinates into output space: the zoom about the camera centre, plus any roll about the focus.
    public SKMatrix View { get; }

    /// The backdrop zooms less than the content, by the parallax factor.
    public SKMatrix BackgroundView { get; }

    /// The picture layer uses the same reduced zoom, centred on its own camera centre for that zoom.
    public SKMatrix PictureView { get; }

    /// The camera focus in picture coordinates; a tilted camera turns the content about it.
    public PointD Pivot { get; }

    /// The eye's distance for the perspective projection, relative to the larger side of the output.
    public double Distance { get; }

    public Shot(double time, RenderPlan plan, CanvasLayout layout, SizeD size) {
        _layout = layout;
        Camera = plan.Camera.State(time);
        Scale = Camera.Scale;
        PointD center = layout.CameraCenter(Camera.Focus, Camera.Scale);
        SKMatrix projection = Project(Scale, center, size);
        if (Camera.Roll != 0d) {
            // The roll pivot is where the focus lands after the zoom, so the focus stays fixed on
            // screen while the frame turns.
            SKPoint pivot = projection.MapPoint(Sk.Point(layout.Point(Camera.Focus)));
            // The roll is applied after the zoom, so it turns in output space. Its sign is
            // negated, so positive Roll turns opposite to Skia's rotation direction.
            projection = projection.PostConcat(SKMatrix.CreateRotationDegrees((float)-Camera.Roll, pivot.X, pivot.Y));
        }
        View = projection;

        // The backdrop keeps 35% of the extra zoom. Scale 2 gives 1.35, scale 1 gives 1, and scale
        // 0.5 gives 0.825.
        double parallax = 1d + (Scale - 1d) * 0.35;
        BackgroundView = Project(parallax, center, size);
        // The picture layer gets its own camera centre for the reduced zoom, while the backdrop
        // reuses the content's centre.
        PictureView = Project(parallax, layout.CameraCenter(Camera.Focus, parallax), size);

        Pivot = layout.Point(Camera.Focus);
        // For a 1920x1080 output this gives 3072.
        Distance = 1.6 * Math.Max(size.Width, size.Height);
    }

    /// True once yaw or pitch turns the camera off the plane.
    public bool IsTilted => Camera.Yaw != 0d || Camera.Pitch != 0d;

    /// Maps a picture point into output space. Without tilt this is View. With tilt the point is turned about the pivot
    /// in perspective and placed relative to where View puts the pivot.
    public PointD Project(PointD point) {
        if (!IsTilted) {
            SKPoint flat = View.MapPoint((float)point.X, (float)point.Y);
            return new PointD(flat.X, flat.Y);
        }
        // The offset from the pivot is zoomed before the perspective turn, so the tilt acts on
        // output-sized distances.
        PointD turned = Perspective.Project(new PointD((point.X - Pivot.X) * Scale, (point.Y - Pivot.Y) * Scale), Camera.Yaw, Camera.Pitch, Distance);
        SKPoint anchor = View.MapPoint((float)Pivot.X, (float)Pivot.Y);
        return new PointD(anchor.X + turned.X, anchor.Y + turned.Y);
    }

    /// The matrix a plane must be drawn with - a rectangle of picture coordinates to the output quad it lands at.
    /// While nothing tilts the camera this is View.
    public SKMatrix Plane(RectD screen) {
        if (!IsTilted) {
            return View;
        }
        // The corners go top-left, top-right, bottom-right, bottom-left, matching the rectangle's
        // own corner order.
        return Sk.Quad(screen, Project(new PointD(screen.MinX, screen.MinY)), Project(new PointD(screen.MaxX, screen.MinY)), Project(new PointD(screen.MaxX, screen.MaxY)), Project(new PointD(screen.MinX, screen.MaxY)));
    }

    /// The matrix for drawing content of the given pixel size into a placed rectangle: content pixels to picture
    /// coordinates first, then through the camera.
    public SKMatrix Content(RectD screen, SizeD content) {
        // The content is scaled to fill the placed rectangle. For example, 800 content pixels into
        // a width of 400 scales by 0.5.
        SKMatrix placement = SKMatrix.CreateScale((float)(screen.Width / content.Width), (float)(screen.Height / content.Height)).PostConcat(SKMatrix.CreateTranslation((float)screen.MinX, (float)screen.MinY));
        if (!IsTilted) {
            return placement.PostConcat(View);
        }
        // The source is the content's pixel rectangle, so the quad maps content pixels straight
        // onto the projected corners.
        return Sk.Quad(new RectD(0, 0, content.Width, content.Height), Project(new PointD(screen.MinX, screen.MinY)), Project(new PointD(screen.MaxX, screen.MinY)), Project(new PointD(screen.MaxX, screen.MaxY)), Project(new PointD(screen.MinX, screen.MaxY)));
    }

    /// The part of a layer that can reach the output, widened by the margin, at this instant, in that layer's own pixels
    /// and clipped to its bounds. Falls back to the whole bounds when View cannot be inverted.
    public SKRectI VisibleLayerRect(SizeD output, RectD screen, double perCanvas, SKRect bounds, double margin) {
        SKRect reachable = new SKRect((float)-margin, (float)-margin, (float)(output.Width + margin), (float)(output.Height + margin));
        if (!View.TryInvert(out SKMatrix inverted)) {
            // A View that cannot be inverted gives no usable mapping, so the whole layer is kept.
            return SKRectI.Ceiling(bounds, true);
        }
        SKRect mapped = inverted.MapRect(reachable);
        // The rectangle is shifted to the layer's origin, then scaled from picture units into
        // layer pixels.
        SKRect visible = new SKRect((float)((mapped.Left - screen.MinX) * perCanvas), (float)((mapped.Top - screen.MinY) * perCanvas), (float)((mapped.Right - screen.MinX) * perCanvas), (float)((mapped.Bottom - screen.MinY) * perCanvas));
        visible.Intersect(bounds);
        // Rounding outward keeps partly covered pixels.
        return SKRectI.Ceiling(visible, true);
    }

    private static SKMatrix Project(double zoom, PointD point, SizeD output) {
        SKMatrix zoomed = SKMatrix.CreateTranslation((float)-point.X, (float)-point.Y);
        // Zoom about the camera centre, then move that centre to the middle of the output. At zoom
        // 2 with a 1920x1080 output, the centre lands at (960, 540) and a point 10 units to its
        // right lands at (980, 540).
        zoomed = zoomed.PostConcat(SKMatrix.CreateScale((float)zoom, (float)zoom));
        return zoomed.PostConcat(SKMatrix.CreateTranslation((float)(output.Width / 2d), (float)(output.Height / 2d)));
    }
}
