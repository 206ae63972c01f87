using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Everything about one output frame's geometry, resolved once (Chapter 19):
/// the fitted transform, the isometric view, the ground matrix with its
/// matching picture transform, and the content's pivot.
/// </summary>
internal sealed class Shot
{
    private readonly CanvasLayout _layout;

    public CameraState Camera { get; }

    public double Scale { get; }

    /// <summary>Canvas space to composition space: fit, scale, roll, isometric.</summary>
    public SKMatrix View { get; }

    /// <summary>The background ground in screen space; reaches past every screen.</summary>
    public SKMatrix BackgroundView { get; }

    /// <summary>The picture mapped along with the ground, so the frame's own space stays.</summary>
    public SKMatrix PictureView { get; }

    /// <summary>The content's pivot in canvas space.</summary>
    public PointD Pivot { get; }

    /// <summary>Distance of the notional viewer, in screen units.</summary>
    public double Distance { get; }

    public Shot(double time, RenderPlan plan, CanvasLayout layout, SizeD size)
    {
        _layout = layout;
        Camera = plan.Camera.State(time);
        Scale = Camera.Scale;

        // The pivot is the focus point mapped to canvas space; at a scale of 2 the frame shows
        // half the canvas width around it.
        PointD focusCenter = layout.CameraCenter(Camera.Focus, Camera.Scale);
        double screenWidth = size.Width;
        double screenHeight = size.Height;

        // Moves the point to the origin, zooms about it, then puts it at the screen centre, so the
        // point always lands mid-screen.
        SKMatrix Framing(double zoom, PointD point) =>
            SKMatrix.CreateTranslation((float)-point.X, (float)-point.Y)
                .PostConcat(SKMatrix.CreateScale((float)zoom, (float)zoom))
                .PostConcat(SKMatrix.CreateTranslation(
                    (float)(screenWidth / 2.0), (float)(screenHeight / 2.0)));

        SKMatrix view = Framing(Scale, focusCenter);
        // Roll turns about the focus as it appears on screen, not about the screen centre, so the
        // focused spot stays put while the frame rotates.
        if (Camera.Roll != 0.0)
        {
            SKPoint roll = view.MapPoint(Sk.Point(layout.Point(Camera.Focus)));
            view = view.PostConcat(
                SKMatrix.CreateRotationDegrees((float)-Camera.Roll, roll.X, roll.Y));
        }
        View = view;

        // The ground dolly-zooms more gently than the picture so the backdrop sits
        // farther behind instead of pulling ahead of it.
        double backgroundZoom = 1.0 + (Scale - 1.0) * 0.35;
        // With a scale of 3 the ground zooms only 1.7 (1 + 2 × 0.35).
        BackgroundView = Framing(backgroundZoom, focusCenter);
        // The picture is centred for the same gentler zoom as the ground, so the two stay
        // registered while the picture's own space is unchanged.
        PictureView = Framing(backgroundZoom, layout.CameraCenter(Camera.Focus, backgroundZoom));
        Pivot = layout.Point(Camera.Focus);
        // A 1920 × 1080 screen puts the viewer at 3072 units; a larger distance flattens the tilt.
        Distance = 1.6 * Math.Max(screenWidth, screenHeight);
    }

    /// <summary>Whether the composition is isometric at this moment.</summary>
    public bool IsTilted => Camera.Yaw != 0.0 || Camera.Pitch != 0.0;

    /// <summary>Canvas space to composition space, tilted when isometric.</summary>
    public PointD Project(PointD point)
    {
        if (!IsTilted)
        {
            SKPoint flat = View.MapPoint((float)point.X, (float)point.Y);
            return new PointD(flat.X, flat.Y);
        }

        // Offsets from the pivot are scaled before the tilt, so yaw and pitch act on screen-sized
        // distances and the pivot itself never moves.
        PointD local = Perspective.Project(
            new PointD((point.X - Pivot.X) * Scale, (point.Y - Pivot.Y) * Scale),
            Camera.Yaw, Camera.Pitch, Distance);
        // The View carries the screen translation; the perspective keeps 0,0 fixed.
        SKPoint pivot = View.MapPoint((float)Pivot.X, (float)Pivot.Y);
        return new PointD(pivot.X + local.X, pivot.Y + local.Y);
    }

    /// <summary>Composition space to ground space, tilted when isometric.</summary>
    public SKMatrix Plane(RectD screen)
    {
        if (!IsTilted)
        {
            return View;
        }

        // The four projected corners give a perspective matrix; a flat affine View cannot express
        // the tilt.
        return Sk.Quad(
            screen,
            Project(new PointD(screen.MinX, screen.MinY)),
            Project(new PointD(screen.MaxX, screen.MinY)),
            Project(new PointD(screen.MaxX, screen.MaxY)),
            Project(new PointD(screen.MinX, screen.MaxY)));
    }

    /// <summary>A bitmap of content size mapped into the screen, tilted when isometric.</summary>
    public SKMatrix Content(RectD screen, SizeD content)
    {
        // Maps content pixels onto the screen rectangle; a content size of zero gives an infinite
        // scale.
        SKMatrix flat = SKMatrix.CreateScale(
                (float)(screen.Width / content.Width), (float)(screen.Height / content.Height))
            .PostConcat(SKMatrix.CreateTranslation((float)screen.MinX, (float)screen.MinY));
        if (!IsTilted)
        {
            return flat.PostConcat(View);
        }

        // The source rectangle is the bitmap's own pixel grid, so the tilted quad is filled
        // directly from content pixels without the flat step.
        return Sk.Quad(
            new RectD(0, 0, content.Width, content.Height),
            Project(new PointD(screen.MinX, screen.MinY)),
            Project(new PointD(screen.MaxX, screen.MinY)),
            Project(new PointD(screen.MaxX, screen.MaxY)),
            Project(new PointD(screen.MinX, screen.MaxY)));
    }

    /// <summary>
    /// The footage rectangle an output frame actually samples (Chapter 25): the
    /// union of its pixels' footage footprints, plus a margin for the filter tap,
    /// clamped to the recording. Requesting this instead of the whole frame is
    /// what keeps a zoomed preview or export fast.
    /// </summary>
    public SKRectI VisibleLayerRect(SizeD output, RectD screen, double perCanvas, SKRect bounds, double margin)
    {
        // The margin widens the output on every side so the filter's taps at the edges still find
        // footage.
        SKRect viewport = new SKRect(
            (float)-margin, (float)-margin,
            (float)(output.Width + margin), (float)(output.Height + margin));

        SKMatrix inverse;
        // A singular View, such as a zero scale, has no footprint, so the whole recording is
        // requested.
        if (!View.TryInvert(out inverse))
        {
            return SKRectI.Ceiling(bounds, true);
        }

        // Only the untilted View is inverted, so a tilted frame gets the footprint of its flat
        // framing.
        SKRect footprint = inverse.MapRect(viewport);
        // Canvas offsets become footage pixels; perCanvas is footage pixels per canvas unit.
        SKRect canvas = new SKRect(
            (float)((footprint.Left - screen.MinX) * perCanvas),
            (float)((footprint.Top - screen.MinY) * perCanvas),
            (float)((footprint.Right - screen.MinX) * perCanvas),
            (float)((footprint.Bottom - screen.MinY) * perCanvas));
        // If the footprint misses the recording entirely, the intersect leaves the canvas
        // rectangle unchanged rather than empty.
        canvas.Intersect(bounds);
        return SKRectI.Ceiling(canvas, true);
    }
}
