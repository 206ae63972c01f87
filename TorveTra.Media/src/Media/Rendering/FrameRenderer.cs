using TorveTra.Model;
using TorveTra.Projects;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Composes one output frame from a render plan: the intro or outro card, or else the backdrop, the
/// recording where the camera puts it with what lies on it (hidden areas, callouts, the pointer and its
/// clicks), then the camera, texts, captions, shortcuts, logo and speed badge over it; across a cut
/// both sides, through the transition. It keeps the renderers and their caches, so one renderer
/// serves every frame of a preview or an export.
/// </summary>
public sealed class FrameRenderer : IDisposable
{
    /// <summary>How long a click's ripple spreads, in seconds.</summary>
    public const double Ripple = 0.5;

    /// <summary>How long the pointer stands still before it hides, when the style hides it, and how long it takes.</summary>
    public const double StillFor = 1.5, Hiding = 0.3;

    /// <summary>How long the camera takes to grow to or leave a moment's layout, in seconds.</summary>
    public const double MomentGlide = 0.4;

    private readonly BackgroundRenderer _backgrounds = new();
    private readonly TextRenderer _texts = new();
    private readonly CalloutRenderer _callouts = new();
    private readonly ActionButton _buttons = new();
    private readonly SpeedBadge _speed = new();
    private readonly object _lock = new();
    /// <summary>The logo read for its path, null where it can't be read. A replaced one is dropped, not
    /// disposed, as a frame on another thread may still draw it.</summary>
    private (string Path, SKImage? Image)? _logo;

    /// <summary>The frame at <paramref name="output"/> seconds of the finished video, over the whole canvas.</summary>
    /// <param name="recording">The recording's frame at the source time the edits show.</param>
    /// <param name="held">The frame held before a cut, for its transition; null otherwise.</param>
    public void Draw(SKCanvas canvas, SKSizeI size, double output, SKImage? recording, SKImage? camera, SKImage? held, RenderPlan plan)
    {
        var frame = new SizeD(size.Width, size.Height);
        var edits = plan.Edits;
        var logo = Logo(plan.LogoPath);
        canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, size.Width, size.Height));
        void Now(SKCanvas c) => Scene(c, frame, output, edits.SourceTime(output), recording, camera, plan, logo);
        if (plan.Intro is { } intro && output < edits.VideoStart)
            Card(canvas, intro, output, output, plan, frame, logo);
        else if (plan.Outro is { } outro && output >= edits.VideoEnd)
            Card(canvas, outro, output - edits.VideoEnd, output, plan, frame, logo);
        else if (plan.TransitionAt(output) is { } transition)
        {
            // Before the outro the video gives way to the card's first moment; at a cut the held frame
            // gives way to the video after it.
            Action<SKCanvas> from = transition.Kind == TransitionWindow.Kinds.Crossfade && held is not null
                ? c => Scene(c, frame, output, transition.FrozenAt, held, camera, plan, logo) : Now;
            Action<SKCanvas> to = transition.Kind == TransitionWindow.Kinds.Outro && plan.Outro is { } card
                ? c => Card(c, card, 0, output, plan, frame, logo) : Now;
            var progress = (output - transition.Start) / Math.Max(transition.End - transition.Start, 1e-6);
            TransitionRenderer.Blend(canvas, from, to, progress, plan.Style.Transition, frame,
                plan.Purpose == RenderPurpose.Preview, Threads(plan));
        }
        else Now(canvas);
        canvas.Restore();
    }

    /// <summary>The same frame into pixels: recorded once, then played in bands on every core an export has.</summary>
    public void Render(SKPixmap target, double output, SKImage? recording, SKImage? camera, SKImage? held, RenderPlan plan)
    {
        using var recorder = new SKPictureRecorder();
        var canvas = recorder.BeginRecording(new SKRect(0, 0, target.Width, target.Height));
        canvas.Clear(SKColors.Black);
        Draw(canvas, new SKSizeI(target.Width, target.Height), output, recording, camera, held, plan);
        using var picture = recorder.EndRecording();
        Sk.Play(picture, target, Threads(plan));
    }

    /// <summary>A soft shadow under a rounded rectangle, lowered by <paramref name="drop"/> of its blur's sigma.</summary>
    public static void Shadow(SKCanvas canvas, SKRect rect, float radius, double alpha, double sigma, double drop)
    {
        rect.Offset(0, (float)(sigma * drop));
        Sk.Shadow(canvas, rect, radius, alpha, (float)sigma);
    }

    public void Dispose()
    {
        _backgrounds.Free();
        _texts.Free();
        _callouts.Free();
        _buttons.Free();
        _speed.Free();
        lock (_lock)
        {
            _logo?.Image?.Dispose();
            _logo = null;
        }
    }

    /// <summary>An export's bands run on every core; a preview draws on its own thread.</summary>
    private static int Threads(RenderPlan plan) => plan.Purpose == RenderPurpose.Export ? Environment.ProcessorCount : 1;

    private SKImage? Logo(string? path)
    {
        if (path is null) return null;
        lock (_lock)
        {
            if (_logo is not { } read || read.Path != path) _logo = read = (path, BackgroundRenderer.Read(path));
            return read.Image;
        }
    }

    /// <summary>A title card over the backdrop, <paramref name="time"/> seconds into it.</summary>
    private void Card(SKCanvas canvas, TitleCardContent card, double time, double output, RenderPlan plan, SizeD frame, SKImage? logo)
        => CardRenderer.Draw(canvas, card, time, plan.Style, frame,
            c => _backgrounds.Draw(c, plan.Style, frame, output, plan.WallpaperPath, SKMatrix.Identity),
            _texts, _buttons, _backgrounds, logo);

    /// <summary>The video at a source time: under the camera, then what is laid over the frame.</summary>
    private void Scene(SKCanvas canvas, SizeD frame, double output, double time, SKImage? recording, SKImage? camera, RenderPlan plan, SKImage? logo)
    {
        var style = plan.Style;
        var layout = new CanvasLayout(frame, plan.RecordingSize, style.Padding);
        var shot = new Shot(time, plan, layout, frame);
        if (style.BackgroundKind == BackgroundKind.Blurred && recording is not null)
            Blurred(canvas, recording, shot, frame);
        else
            _backgrounds.Draw(canvas, style, frame, output, plan.WallpaperPath, shot.BackgroundView);

        // While the camera moves, the picture is the average of where it is over half a frame back.
        var reach = 0.5 / Math.Max(plan.FrameRate, 1) * (plan.Edits.RangeAtOutput(output)?.Speed ?? 1);
        var samples = Moves(shot, new Shot(time - reach, plan, layout, frame), layout.ScreenRect) ? plan.Purpose.MotionSamples() : 1;
        if (samples == 1)
            Screen(canvas, shot, layout, time, recording, plan, frame);
        else
        {
            var bounds = new SKRect(0, 0, (float)frame.Width, (float)frame.Height);
            canvas.SaveLayer(bounds, null);
            for (var i = 0; i < samples; i++)
            {
                var at = new Shot(time - reach * i / (samples - 1), plan, layout, frame);
                TransitionRenderer.Add(canvas, c => Screen(c, at, layout, time, recording, plan, frame), 1.0 / samples, bounds);
            }
            canvas.Restore();
        }

        if (camera is not null && style.ShowCamera) Camera(canvas, camera, time, output, plan, frame);
        foreach (var text in style.Texts)
            if (TextAnimator.Look(text, time) is { } look) _texts.Composite(canvas, text, look, frame, style.FontFamily);
        if (style.ShowCaptions) CaptionRenderer.Draw(canvas, style.Captions, time, style, frame, _texts);
        ShortcutRenderer.Draw(canvas, plan.Shortcuts, time, style, frame, _texts);
        RectD? banner = null;
        if (style.Logo is { } mark && logo is not null)
        {
            LogoRenderer.Draw(canvas, mark, logo, frame);
            banner = LogoRenderer.Place(mark, logo.Width, logo.Height, frame);
        }
        _speed.Draw(canvas, plan.Edits, output, frame, banner);
    }

    /// <summary>Whether a corner of the screen lands half a pixel or more apart in the two shots.</summary>
    private static bool Moves(Shot a, Shot b, RectD screen)
    {
        foreach (var corner in new PointD[] { new(screen.MinX, screen.MinY), new(screen.MaxX, screen.MaxY) })
            if (a.Project(corner).DistanceTo(b.Project(corner)) >= 0.5) return true;
        return false;
    }

    /// <summary>The recording itself as the backdrop: filling the frame, blurred, at the camera's slower parallax.</summary>
    private static void Blurred(SKCanvas canvas, SKImage recording, Shot shot, SizeD frame)
    {
        double cover = Math.Max(frame.Width / recording.Width, frame.Height / recording.Height);
        // Blurred this much, a quarter of the pixels show the same.
        var small = Sk.Reduced(recording, cover / 4, out _);
        float sigma = (float)(BackgroundRenderer.StrongestBlur * Math.Min(frame.Width, frame.Height));
        double width = recording.Width * cover, height = recording.Height * cover;
        canvas.Save();
        var view = shot.PictureView;
        canvas.Concat(in view);
        using (var blur = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp))
        using (var paint = new SKPaint { ImageFilter = blur })
            canvas.DrawImage(small, SKRect.Create((float)((frame.Width - width) / 2), (float)((frame.Height - height) / 2), (float)width, (float)height), Sk.Linear, paint);
        canvas.Restore();
        if (!ReferenceEquals(small, recording)) small.Dispose();
    }

    /// <summary>
    /// The recording in its place under the camera, floating on a shadow with rounded corners where the
    /// style leaves room round it; its hidden areas blurred; the callouts, the clicks and the pointer on it.
    /// </summary>
    private void Screen(SKCanvas canvas, Shot shot, CanvasLayout layout, double time, SKImage? recording, RenderPlan plan, SizeD frame)
    {
        var style = plan.Style;
        var screen = layout.ScreenRect;
        var rect = Sk.Rect(screen);
        double side = Math.Min(frame.Width, frame.Height);
        float radius = style.Padding > 0 ? (float)(side * 0.012) : 0;
        canvas.Save();
        var plane = shot.Plane(screen);
        canvas.Concat(in plane);
        if (radius > 0) Shadow(canvas, rect, radius, 0.45, side * 0.025, 0.3);
        if (recording is not null)
        {
            canvas.Save();
            canvas.ClipRoundRect(new SKRoundRect(rect, radius), antialias: true);
            var picture = Sk.Reduced(recording, screen.Width * shot.Scale / recording.Width, out _);
            canvas.DrawImage(picture, rect, Sk.Linear);
            foreach (var region in style.Blurs)
            {
                if (time < region.Start || time > region.End) continue;
                var area = region.AreaAt(time);
                canvas.Save();
                canvas.ClipRect(SKRect.Create((float)(screen.X + area.X * screen.Width), (float)(screen.Y + area.Y * screen.Height),
                    (float)(area.Width * screen.Width), (float)(area.Height * screen.Height)), antialias: true);
                float sigma = (float)(Math.Min(screen.Width, screen.Height) * region.Strength);
                using (var blur = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp))
                using (var paint = new SKPaint { ImageFilter = blur })
                    canvas.DrawImage(picture, rect, Sk.Linear, paint);
                canvas.Restore();
            }
            if (!ReferenceEquals(picture, recording)) picture.Dispose();
            canvas.Restore();
        }

        // Callouts are placed in fractions of the recording, drawn at the frame's scale.
        canvas.Save();
        canvas.Translate(rect.Left, rect.Top);
        _callouts.Draw(canvas, style.Callouts, time, screen.Size, side / 1080);
        canvas.Restore();
        if (style.ShowCursor) Pointer(canvas, plan, layout, time);
        canvas.Restore();
    }

    /// <summary>The ripples of recent clicks, then the pointer in the shape it had, in the screen's pixels.</summary>
    private static void Pointer(SKCanvas canvas, RenderPlan plan, CanvasLayout layout, double time)
    {
        var style = plan.Style;
        // Screen pixels per point the cursor was recorded in.
        var perPoint = (float)(plan.RecordingScale * layout.ScreenRect.Width / Math.Max(plan.RecordingSize.Width, 1));
        foreach (var click in plan.Clicks)
        {
            var since = (time - click.Time) / Ripple;
            if (since is < 0 or >= 1) continue;
            CursorArtwork.DrawRipple(canvas, Sk.Point(layout.Point(new FocusPoint(click.X, click.Y))),
                perPoint * (float)(30 * (0.4 + 0.6 * (1 - Math.Pow(1 - since, 3)))), 1 - since);
        }

        if (plan.Cursor is not { } track || track.Position(time) is not { } position) return;
        var opacity = style.CursorHidesWhenStill ? 1 - Easing.Smoother((Still(track, time, position) - StillFor) / Hiding) : 1;
        if (opacity <= 0.004) return;
        var tip = Sk.Point(layout.Point(position));
        if (style.CursorHalo)
        {
            using var halo = new SKPaint { IsAntialias = true, Color = Sk.Color(style.CursorHaloColor, opacity) };
            canvas.DrawCircle(tip, perPoint * 22, halo);
        }
        canvas.Save();
        canvas.Translate(tip.X, tip.Y);
        var shape = plan.ShapeChanges.LastOrDefault(c => c.Time <= time)?.Index ?? -1;
        if (plan.CursorShapes.TryGetValue(shape, out var artwork) && artwork.Image is { } image)
        {
            var scale = perPoint / artwork.PixelsPerPoint;
            canvas.Scale(scale);
            using var fade = opacity < 0.999 ? Sk.Fade(opacity) : null;
            canvas.DrawImage(image, -artwork.HotSpot.X, -artwork.HotSpot.Y, Sk.Sampling(scale), fade);
        }
        else
        {
            canvas.Scale(perPoint);
            CursorArtwork.DrawArrow(canvas, opacity);
        }
        canvas.Restore();
    }

    /// <summary>How long the pointer has stood where it is at <paramref name="time"/>, looking back no further than it takes to hide.</summary>
    private static double Still(CursorTrack track, double time, FocusPoint at)
    {
        for (var back = 0.1; back <= StillFor + Hiding; back += 0.1)
            if (track.Position(time - back) is not { } before || Math.Abs(before.X - at.X) + Math.Abs(before.Y - at.Y) > 0.002)
                return back - 0.1;
        return StillFor + Hiding;
    }

    /// <summary>The camera in its bubble, faded around quiet spans; a moment grows it over the frame or hides it.</summary>
    private static void Camera(SKCanvas canvas, SKImage camera, double time, double output, RenderPlan plan, SizeD frame)
    {
        var style = plan.Style;
        var bubble = plan.CameraPlacement.Frame(time, style, frame);
        var moment = plan.CameraMoments.FirstOrDefault(m => time >= m.Start && time < m.End);
        var into = moment is null ? 0 : Easing.Smoother(Math.Min(time - moment.Start, moment.End - time) / MomentGlide);
        double full = moment?.Layout == CameraLayout.FullScreen ? into : 0, hidden = moment?.Layout == CameraLayout.Hidden ? into : 0;
        if (hidden >= 0.999) return;
        var target = new RectD(bubble.X * (1 - full), bubble.Y * (1 - full),
            bubble.Width + (frame.Width - bubble.Width) * full, bubble.Height + (frame.Height - bubble.Height) * full);
        CameraBubble.Draw(canvas, camera, style, frame, target, plan.CameraPresence(output) * (1 - hidden),
            CameraBubbleGeometry.Radius(style.CameraShape, bubble.Height) * (1 - full), 1 - full);
    }
}
