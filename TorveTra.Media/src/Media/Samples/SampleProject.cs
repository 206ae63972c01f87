/*
 * Builds a sample project in a staging folder. It renders a 9-second 1440x900 screen video frame
 * by frame from a background plus time-dependent overlays, optionally renders a separate camera
 * clip, and derives a pointer log from the same Stops timeline before saving the log, the project
 * record and a thumbnail. The click highlights and the typed "Launch plan" text in the video use
 * the same times as the log's clicks and keys, so they line up only while those constants agree.
 * If any step fails, the folder is deleted and the exception is rethrown.
 */
using TorveTra.Media.Video;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;
using SkiaSharp;

namespace TorveTra.Media.Samples;

/// <summary>Welcome project synthesized from drawn video frames, pointer samples, clicks, and typed keys.</summary>
public static partial class SampleProject
{
    public const int Width = 1440;
    public const int Height = 900;
    public const double Scale = 1.0;
    public const double Duration = 9.0;
    public const int Fps = 30;

    private static readonly SKRect Window = SKRect.Create(150, 90, 1140, 740);

    /// <summary>
    /// One waypoint of the scripted pointer: it reaches Point at Time, may click at Click, and
    /// Target is the rectangle DrawState highlights for that click.
    /// </summary>
    private readonly record struct Stop(
        double Time,
        SKPoint Point,
        double? Click = null,
        SKRect? Target = null);

    /// <summary>
    /// Must stay sorted by Time, because Pointer walks consecutive pairs. Each click comes 0.25 s
    /// after arrival, and the pointer holds a further 0.25 s before leaving.
    /// </summary>
    private static readonly Stop[] Stops =
    [
        new(0, new SKPoint(720, 520)),
        new(1.2, new SKPoint(1112, 130), 1.45, SKRect.Create(1070, 113, 84, 34)),
        new(3.1, new SKPoint(470, 330), 3.35, SKRect.Create(400, 250, 240, 150)),
        new(5.0, new SKPoint(1010, 640), 5.25, SKRect.Create(940, 590, 240, 150)),
        new(6.7, new SKPoint(1212, 130), 6.95, SKRect.Create(1166, 113, 94, 34)),
        new(9.0, new SKPoint(1180, 300)),
    ];

    /// <summary>
    /// Returns the path of the staging folder, which holds the video, the optional camera clip, the
    /// pointer log, the project and the thumbnail.
    /// </summary>
    public static string Create(string staging, bool withCamera = true)
    {
        var folder = ProjectStore.MakeStagingFolder(staging);
        try
        {
            WriteVideo(ProjectStore.VideoPath(folder));
            // The camera clip runs 0.5 s longer than the screen video, matching the CameraLead of
            // 0.5 set below.
            if (withCamera) WriteCamera(ProjectStore.CameraPath(folder), Duration + 0.5);

            var project = new Project
            {
                Name = Strings.Sample_ProjectName,
                SourceKind = SourceKind.Display,
                SourceName = Strings.Sample_SourceName,
                Duration = Duration,
                PixelWidth = Width,
                PixelHeight = Height,
                Scale = Scale,
                CameraLead = withCamera ? 0.5 : null,
                FramesPerSecond = Fps,
                AudioSources = [],
            };
            ProjectStore.Save(PointerLogFor(), folder);
            ProjectStore.Save(project, folder);
            Thumbnails.Write(ProjectStore.VideoPath(folder), ProjectStore.ThumbnailPath(folder), 1.0, 640);
            return folder;
        }
        catch
        {
            // Only IOException from the cleanup is swallowed, so the original exception is
            // rethrown; any other exception from Delete replaces it.
            try { Directory.Delete(folder, true); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Finds the first segment whose end time is at or after time. The pointer stays at the start
    /// point until the hold ends, then eases toward the end point. Example: at t=2.0 the 0→1.2
    /// segment is skipped; the 1.2→3.1 segment holds until 1.45+0.25=1.7, so the fraction is
    /// Smoother(0.3/1.4). Negative times return the first point.
    /// </summary>
    public static SKPoint Pointer(double time)
    {
        for (var index = 0; index + 1 < Stops.Length; index++)
        {
            var start = Stops[index];
            var end = Stops[index + 1];
            if (time > end.Time) continue;
            // When Click is null, the lifted addition is null, so the hold ends at the stop's own
            // Time.
            var holdEnd = start.Click + 0.25 ?? start.Time;
            if (time <= holdEnd) return start.Point;
            // The 0.01 floor prevents division by zero when the hold reaches the segment end.
            var fraction = Easing.Smoother((time - holdEnd) / Math.Max(end.Time - holdEnd, 0.01));
            return new SKPoint(
                (float)(start.Point.X + (end.Point.X - start.Point.X) * fraction),
                (float)(start.Point.Y + (end.Point.Y - start.Point.Y) * fraction));
        }
        // Times after the last stop (9.0) stay at the final point.
        return Stops[^1].Point;
    }

    public static PointerLog PointerLogFor()
    {
        var log = new PointerLog();
        // Samples at 60 Hz. The 1e-9 slack keeps t≈9.0 in the range despite accumulated
        // floating-point error, giving 541 samples with coordinates normalized to 0..1.
        for (var t = 0.0; t <= Duration + 1e-9; t += 1.0 / 60)
        {
            var p = Pointer(t);
            log.Samples.Add(new PointerSample(Math.Round(t, 4), p.X / Width, p.Y / Height));
        }
        foreach (var stop in Stops)
        {
            if (stop.Click is { } time)
                log.Clicks.Add(new Click(time, stop.Point.X / Width, stop.Point.Y / Height, MouseButton.Left));
        }
        // Eleven keys start at 1.75 s, 0.11 s apart, so the last falls at 2.85. keyTime then reads
        // 2.96, which puts the backspace at 3.21.
        var keyTime = 1.75;
        foreach (var ch in "Launch plan")
        {
            log.Keys.Add(new KeyPress(Math.Round(keyTime, 3), ch == ' ' ? KeyKind.Space : KeyKind.Character));
            keyTime += 0.11;
        }
        log.Keys.Add(new KeyPress(Math.Round(keyTime + 0.25, 3), KeyKind.Backspace));
        log.Shortcuts.Add(new ShortcutPress(7.6, Strings.Key_Ctrl + "+S"));
        return log;
    }

    private static void WriteVideo(string path)
    {
        using var background = DrawBase();
        using var writer = VideoWriter.Create(path, new VideoWriterSettings(Width, Height, Fps, 8_000_000, VideoCodec.H264), FrameInput.Bgra);
        using var frame = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // 9.0 s at 30 fps gives 270 frames.
        var frames = (int)Math.Round(Duration * Fps);
        for (var index = 0; index < frames; index++)
        {
            var time = index / (double)Fps;
            // The bitmap is reused; each frame redraws the background and then the overlays onto
            // it.
            using (var canvas = new SKCanvas(frame))
            {
                canvas.DrawImage(background, 0, 0);
                DrawState(canvas, time);
            }
            // Timestamps are in 100-nanosecond ticks, with 1e7 per second.
            writer.WriteFrame(frame.GetPixelSpan(), frame.RowBytes, (long)Math.Round(time * 1e7));
        }
        writer.Finish();
    }

    private static void DrawState(SKCanvas canvas, double time)
    {
        using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 40), IsAntialias = true };
        using var ring = new SKPaint
        {
            Color = new SKColor(10, 132, 255),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 4,
        };
        foreach (var stop in Stops)
        {
            if (stop.Click is not { } click || stop.Target is not { } target) continue;
            // Tall targets (the 240x150 cards) keep a ring from their click onward. Short ones
            // (the 34-px buttons) flash a shadow from 50 ms before to 200 ms after the click.
            if (target.Height > 60)
            {
                if (time >= click)
                    canvas.DrawRoundRect(target, 12, 12, ring);
            }
            else if (time >= click - 0.05 && time < click + 0.2)
            {
                canvas.DrawRoundRect(target, 8, 8, shadow);
            }
        }

        if (time <= 1.75) return;
        // Mirrors the key timing in PointerLogFor: at t=2.0 the count is floor(0.25/0.11)+1=3, so
        // "Lau" is drawn. The count is capped at the 11 characters.
        var typed = Math.Min("Launch plan".Length, (int)((time - 1.75) / 0.11) + 1);
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 22);
        using var paint = new SKPaint { Color = new SKColor(30, 30, 34), IsAntialias = true };
        canvas.DrawText("Launch plan"[..typed], 420, 290, font, paint);
    }

    /// <summary>
    /// Draws a rounded button. Only the non-accent style gets a border.
    /// </summary>
    private static void Button(SKCanvas c, string title, SKRect rect, bool accent)
    {
        using var fill = new SKPaint
        {
            Color = accent ? new SKColor(10, 132, 255) : new SKColor(255, 255, 255),
            IsAntialias = true,
        };
        using var border = new SKPaint
        {
            Color = new SKColor(210, 212, 218),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1,
        };
        c.DrawRoundRect(rect, 8, 8, fill);
        if (!accent)
            c.DrawRoundRect(rect, 8, 8, border);

        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 16);
        using var text = new SKPaint { Color = accent ? SKColors.White : new SKColor(30, 30, 34), IsAntialias = true };
        var width = font.MeasureText(title);
        // Centers the title horizontally by its measured width and places the baseline 6 px below
        // the vertical middle.
        c.DrawText(title, rect.MidX - width / 2, rect.MidY + 6, font, text);
    }

    private static void WriteCamera(string path, double duration)
    {
        using var writer = VideoWriter.Create(path, new VideoWriterSettings(1280, 720, Fps, 3_000_000, VideoCodec.H264), FrameInput.Bgra);
        using var frame = new SKBitmap(new SKImageInfo(1280, 720, SKColorType.Bgra8888, SKAlphaType.Premul));
        // With the 9.5 s duration passed from Create, this gives 285 frames.
        var frames = (int)Math.Round(duration * Fps);
        using var background = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint(0, 720),
                [new SKColor(224, 190, 160), new SKColor(176, 132, 104)],
                SKShaderTileMode.Clamp),
        };
        using var shoulders = new SKPaint { Color = new SKColor(52, 78, 120), IsAntialias = true };
        using var skin = new SKPaint { Color = new SKColor(238, 196, 170), IsAntialias = true };
        using var hair = new SKPaint { Color = new SKColor(70, 50, 40), IsAntialias = true };
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 34);
        using var label = new SKPaint { Color = SKColors.White, IsAntialias = true };
        for (var index = 0; index < frames; index++)
        {
            var time = index / (double)Fps;
            // Head and hair move together on a sine of ±8 px, while the shoulders stay fixed.
            var bob = (float)(Math.Sin(time * 2.2) * 8);
            using (var canvas = new SKCanvas(frame))
            {
                canvas.DrawRect(0, 0, 1280, 720, background);
                canvas.DrawOval(new SKPoint(640, 760), new SKSize(300, 230), shoulders);
                canvas.DrawOval(new SKPoint(640, 330 + bob), new SKSize(130, 160), skin);
                canvas.DrawOval(new SKPoint(640, 220 + bob), new SKSize(140, 70), hair);
                canvas.DrawText("CAM", 36, 64, font, label);
            }
            writer.WriteFrame(frame.GetPixelSpan(), frame.RowBytes, (long)Math.Round(time * 1e7));
        }
        writer.Finish();
    }
}
