/*
 * Turns a guide into a saved project folder. Each step's picture is rendered, fitted onto one
 * shared canvas over a blurred copy of itself, and given a screen time that grows with its word
 * count. MakeProject drives the whole path: it passes the resulting Step list to WriteVideo for a
 * crossfaded video, to PointerLog for eased pointer moves and clicks, and to Style for titles,
 * chapters and captions, then saves everything with a thumbnail. The Start and Length values in
 * that list form the timeline that every later output reads. MakeProject owns and disposes all
 * bitmaps, and it deletes the staging folder if any stage throws.
 */
using TorveTra.Model;
using TorveTra.Media.Video;
using TorveTra.Projects;
using SkiaSharp;
using System.Text;

namespace TorveTra.Guides;

public static class GuideVideoMaker
{
    /// <summary>
    /// FrameRate is in frames per second; the other constants are in seconds. Fade is the crossfade
    /// before each next step, MoveStart and MoveEnd bound the pointer's glide inside a step, and
    /// ClickTime is when its click lands.
    /// </summary>
    public const int FrameRate = 30;
    public const double Fade = 0.4;
    public const double MoveStart = 0.35;
    public const double MoveEnd = 1.25;
    public const double ClickTime = 1.45;
    /// <summary>
    /// Gives 2.8 s plus 0.32 s per whitespace-separated word, clamped to 3.5–12 s: 5 words give 4.4
    /// s, 1 word is raised to 3.5 s and 30 words are capped at 12 s.
    /// </summary>
    public static double Length(string title, string text)
    {
        int words = (title + " " + text).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries).Length;
        return Math.Min(Math.Max(2.8 + words * 0.32, 3.5), 12);
    }
    /// <summary>
    /// Picks the size with the largest area, or 1920x1200 when there are none, and shrinks it so
    /// the width is at most 3840 without ever enlarging it. Each side is rounded to an even number,
    /// with a floor of 320x200; for example, 5120x2880 scales by 0.75 to 3840x2160.
    /// </summary>
    public static (int Width, int Height) Canvas(IEnumerable<(int Width, int Height)> sizes)
    {
        var all = sizes.ToList();
        var best = all.Count > 0 ? all.MaxBy(s => (long)s.Width * s.Height) : (Width: 1920, Height: 1200);
        double factor = Math.Min(1, 3840.0 / Math.Max(best.Width, 1));
        return (Math.Max(320, (int)Math.Round(best.Width * factor / 2) * 2), Math.Max(200, (int)Math.Round(best.Height * factor / 2) * 2));
    }
    public static string MakeProject(Guide guide, string folder, ProjectStyle look, string staging, CancellationToken cancel = default)
    {
        var accent = guide.Branding.ResolvedAccent;
        var items = new List<(SKBitmap? Image, GuideStep Step, int Number)>();
        try
        {
            for (int i = 0; i < guide.Steps.Count; i++)
            {
                var step = guide.Steps[i];
                SKBitmap? frame = null;
                // A step with no image, or one whose image fails to load, keeps a null picture and
                // later gets a plain background frame.
                if (step.Image != null)
                {
                    using var raw = GuidePictures.Image(step.Image, folder);
                    if (raw != null) frame = GuideRenderer.Render(step, raw, accent);
                }
                items.Add((frame, step, i + 1));
            }
            // Only a guide with no steps at all reaches this throw.
            if (items.Count == 0) throw GuideException.MissingImages([]);
            // Only rendered pictures feed the canvas size, so a guide without any images falls
            // back to the 1920x1200 default.
            var (width, height) = Canvas(items.Where(r => r.Image != null).Select(r => (r.Image!.Width, r.Image!.Height)));
            var steps = new List<Step>();
            double start = 0;
            foreach (var (picture, step, number) in items)
            {
                string title = step.DisplayTitle(number), text = step.Text.Trim();
                var (canvas, bounds) = Frame(picture, width, height);
                GuidePoint? point = null;
                // The click and the crop share one coordinate space. The click is re-expressed
                // inside the crop, dropped if it falls outside it, then mapped through the
                // picture's letterboxed bounds into fractions of the canvas.
                if (step.Click is GuidePoint c && picture != null)
                {
                    var crop = step.Crop ?? GuideRect.Whole;
                    // With a crop at X .2 and width .5, a click at X .45 gives u = .5; with bounds
                    // from 160 to 1760 on a 1920-wide canvas, the result is (160 + 800) / 1920 =
                    // .5. The .0001 floor keeps a zero-size crop from dividing by zero.
                    double u = (c.X - crop.X) / Math.Max(crop.Width, .0001), v = (c.Y - crop.Y) / Math.Max(crop.Height, .0001);
                    if (u is >= 0 and <= 1 && v is >= 0 and <= 1)
                        point = new GuidePoint((bounds.Left + u * bounds.Width) / width, (bounds.Top + v * bounds.Height) / height);
                }
                double length = Length(title, text);
                steps.Add(new Step(canvas, title, text, point, start, length));
                // Steps run back to back, so each Start is the sum of earlier lengths and the
                // final value is the whole duration.
                start += length;
            }
            double duration = start;
            var projectFolder = ProjectStore.MakeStagingFolder(staging);
            try
            {
                WriteVideo(steps, width, height, duration, ProjectStore.VideoPath(projectFolder), cancel);
                // Canvases at least 2000 pixels wide are recorded with a scale of 2.
                ProjectStore.Save(new Project
                {
                    Name = guide.DisplayTitle,
                    Created = DateTimeOffset.Now,
                    SourceKind = SourceKind.Display,
                    SourceName = guide.DisplayTitle,
                    Duration = duration,
                    PixelWidth = width,
                    PixelHeight = height,
                    Scale = width >= 2000 ? 2 : 1,
                    AudioSources = [],
                    FramesPerSecond = FrameRate
                }, projectFolder);
                ProjectStore.Save(PointerLog(steps, duration), projectFolder);
                ProjectStore.Save(Style(steps, guide, look), projectFolder);
                // The thumbnail is taken at 1 s, or halfway through when the video is shorter than
                // 2 s.
                TorveTra.Media.Video.Thumbnails.Write(ProjectStore.VideoPath(projectFolder), ProjectStore.ThumbnailPath(projectFolder),
                    Math.Min(1, duration / 2), 640);
                return projectFolder;
            }
            catch
            {
                // Cleanup ignores an IOException so that the original failure is the one rethrown.
                try { Directory.Delete(projectFolder, true); }
                catch (IOException) { }
                throw;
            }
            finally { foreach (var item in steps) item.Picture.Dispose(); }
        }
        finally { foreach (var item in items) item.Image?.Dispose(); }
    }
    /// <summary>
    /// Draws the image as large as fits, centred, over a blurred, desaturated and darkened copy
    /// that covers the whole canvas. Without an image it returns a plain dark frame whose bounds
    /// are the full canvas. The bounds are returned so that click points can be mapped onto the
    /// picture.
    /// </summary>
    public static (SKBitmap Canvas, SKRect Bounds) Frame(SKBitmap? image, int width, int height)
    {
        var canvas = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var c = new SKCanvas(canvas);
        c.Clear(new SKColor(31, 31, 36));
        var bounds = new SKRect(0, 0, width, height);
        if (image != null)
        {
            // For a 1000x500 image on 1920x1200, the fit scale is min(1.92, 2.4) = 1.92, giving a
            // 1920x960 picture placed 120 pixels from the top.
            float scale = Math.Min((float)width / image.Width, (float)height / image.Height);
            float w = MathF.Round(image.Width * scale), h = MathF.Round(image.Height * scale);
            bounds = SKRect.Create(MathF.Round((width - w) / 2), MathF.Round((height - h) / 2), w, h);
            // The cover scale takes the larger ratio, so the same image becomes 2400x1200 and
            // starts 240 pixels left of the canvas.
            float fill = Math.Max((float)width / image.Width, (float)height / image.Height);
            var backing = SKRect.Create((width - image.Width * fill) / 2, (height - image.Height * fill) / 2,
                image.Width * fill, image.Height * fill);
            float blur = Math.Min(width, height) * .04f;
            const float saturation = .8f, brightness = -63.75f;
            // The Rec. 709 luma weights blend each channel 80 % toward itself and 20 % toward
            // grey. The fifth column adds the negative brightness offset to every colour channel,
            // and the last row leaves alpha unchanged.
            float[] desaturate =
            [
                .2126f * (1 - saturation) + saturation, .7152f * (1 - saturation), .0722f * (1 - saturation), 0, brightness,
                .2126f * (1 - saturation), .7152f * (1 - saturation) + saturation, .0722f * (1 - saturation), 0, brightness,
                .2126f * (1 - saturation), .7152f * (1 - saturation), .0722f * (1 - saturation) + saturation, 0, brightness,
                0, 0, 0, 1, 0
            ];
            using var filter = SKImageFilter.CreateBlur(blur, blur, SKShaderTileMode.Clamp);
            using var matrix = SKColorFilter.CreateColorMatrix(desaturate);
            using var paint = new SKPaint { ImageFilter = filter, ColorFilter = matrix };
            using var raster = SKImage.FromBitmap(image);
            // The clip keeps the oversized, blurred backing inside the canvas, and Restore lifts
            // it again before the sharp picture is drawn.
            c.Save();
            c.ClipRect(new SKRect(0, 0, width, height));
            c.DrawImage(raster, backing, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
            c.Restore();
            c.DrawImage(raster, bounds, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        return (canvas, bounds);
    }
    static void WriteVideo(List<Step> steps, int width, int height, double duration, string path, CancellationToken cancel)
    {
        using var writer = VideoWriter.Create(path,
            new VideoWriterSettings(width, height, FrameRate, 24_000_000), FrameInput.Bgra);
        void Append(SKBitmap picture, double time)
        {
            cancel.ThrowIfCancellationRequested();
            // Timestamps are passed in 100-nanosecond ticks, 10^7 per second, and cancellation is
            // checked before every frame.
            writer.WriteFrame(picture.GetPixelSpan(), picture.RowBytes, (long)Math.Round(time * 1e7));
        };
        using var blend = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        for (int s = 0; s < steps.Count; s++)
        {
            var step = steps[s];
            // A step adds only one frame at its start and no more until its fade, so each picture
            // is held by timestamp rather than repeated.
            Append(step.Picture, step.Start);
            if (s + 1 >= steps.Count) continue;
            var next = steps[s + 1];
            // Fade * FrameRate rounds to 12, so frames 1 to 11 are blended; the fully faded frame
            // is the next step's own frame at its start.
            int count = (int)Math.Round(Fade * FrameRate);
            for (int i = 1; i < count; i++)
            {
                double fraction = Easing.Smoother((double)i / count);
                using (var c = new SKCanvas(blend))
                {
                    c.DrawBitmap(step.Picture, 0, 0);
                    // The next picture is drawn with an alpha that rises along the eased fraction,
                    // from almost 0 toward 255.
                    using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(fraction * 255)) };
                    c.DrawBitmap(next.Picture, 0, 0, paint);
                }
                // With the next step starting at 4.4 s, the blends fall between 4.033 s and 4.367
                // s, inside the last 0.4 s of the current step.
                Append(blend, next.Start - Fade + i / (double)FrameRate);
            }
        }
        if (steps.Count > 0)
            Append(steps[^1].Picture, Math.Max(duration - 1.0 / FrameRate, steps[^1].Start + .01));
        writer.Finish();
    }
    /// <summary>
    /// The pointer starts at the canvas centre at time 0 and glides from its last position to each
    /// step's click. Steps without a click leave it where it is.
    /// </summary>
    public static PointerLog PointerLog(IReadOnlyList<Step> steps, double duration)
    {
        var log = new PointerLog();
        double fromX = .5, fromY = .5;
        log.Samples.Add(new PointerSample(0, fromX, fromY));
        foreach (var step in steps)
        {
            if (step.Click is not GuidePoint point) continue;
            double startX = fromX, startY = fromY;
            const int count = 40;
            for (int i = 0; i <= count; i++)
            {
                // 41 eased samples are spread evenly from Start + 0.35 s to Start + 1.25 s.
                double p = Easing.Smoother((double)i / count), at = step.Start + MoveStart + (MoveEnd - MoveStart) * i / count;
                // Samples that would fall past the step's end are dropped so they cannot overlap
                // the next step's motion.
                if (at >= step.Start + step.Length) break;
                log.Samples.Add(new PointerSample(at,
                    startX + (point.X - startX) * p,
                    startY + (point.Y - startY) * p));
            }
            // The click lands at 1.45 s into the step, or 0.1 s before the step ends if the step
            // is shorter.
            double click = Math.Min(step.Start + ClickTime, step.Start + step.Length - .1);
            log.Clicks.Add(new Click(click, point.X, point.Y, MouseButton.Left));
            fromX = point.X;
            fromY = point.Y;
        }
        // The 0.1 s floor on click time can still leave samples past the end of a very short
        // video, so they are trimmed here.
        log.Samples = log.Samples.Where(s => s.Time <= duration).ToList();
        return log;
    }
    public static ProjectStyle Style(IReadOnlyList<Step> steps, Guide guide, ProjectStyle look)
    {
        // Changes go to a clone, so the caller's look is left as it was.
        var style = look.Clone();
        foreach (var step in steps)
        {
            style.Texts.Add(new TextOverlay
            {
                Text = step.Title,
                Style = TextStyle.SubtitleBox,
                Animation = TextAnimation.FadePosition,
                Horizontal = TextHorizontal.Center,
                Vertical = TextVertical.Top,
                Color = new Rgba(.1, .1, .12, .82),
                Start = step.Start + .15,
                End = step.Start + step.Length - .2,
                Size = 1.2
            });
            style.Chapters.Add(new Chapter { Time = step.Start, Title = step.Title });
            // Captions sit in a window 0.5 s after the step starts and 0.3 s before it ends, so
            // they stay clear of the crossfades.
            style.Captions.AddRange(Captions(step.Text, step.Start + .5, step.Start + step.Length - .3));
        }
        style.ShowCaptions = style.Captions.Count > 0;
        style.Intro.IsOn = true;
        style.Intro.Title = guide.DisplayTitle;
        // The subtitle is the first line of the trimmed introduction, used only when it is
        // non-blank and no longer than 90 characters.
        string? sentence = guide.Introduction.Trim().Split('\n', '\r').FirstOrDefault();
        if (sentence?.Trim() is { Length: > 0 } value && value.Length <= 90) style.Intro.Subtitle = value;
        style.TypingSounds = false;
        return style;
    }
    /// <summary>
    /// Picture is a canvas-sized frame that MakeProject disposes. Start and Length are in seconds,
    /// and Click holds fractions of the canvas.
    /// </summary>
    public sealed record Step(SKBitmap Picture, string Title, string Text, GuidePoint? Click, double Start, double Length);
    /// <summary>
    /// Sentences longer than 12 words are split into pieces, and the time window is shared between
    /// pieces in proportion to their character counts. Empty text or a window with no length gives
    /// no cues.
    /// </summary>
    public static List<CaptionCue> Captions(string text, double start, double end)
    {
        var sentences = Sentences(text);
        var pieces = new List<string>();
        foreach (string sentence in sentences)
        {
            var words = sentence.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i += 12) pieces.Add(string.Join(' ', words.Skip(i).Take(12)));
        }
        int total = pieces.Sum(p => p.Length);
        var cues = new List<CaptionCue>();
        if (total == 0 || end <= start) return cues;
        double at = start;
        foreach (string piece in pieces)
        {
            // Over a 4 s window, pieces of 30 and 10 characters get 3 s and 1 s.
            double len = (end - start) * piece.Length / total;
            // Each cue ends 0.05 s early so that consecutive cues never touch.
            cues.Add(new CaptionCue { Start = at, End = at + len - .05, Text = piece });
            at += len;
        }
        return cues;
    }
    static List<string> Sentences(string text)
    {
        var sentences = new List<string>();
        var current = new StringBuilder();
        void Flush() { string value = current.ToString().Trim(); if (value.Length > 0) sentences.Add(value); current.Clear(); }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '\n' or '\r') { Flush(); continue; }
            current.Append(c);
            // An ASCII mark ends a sentence only before whitespace or at the end of the text, so
            // "v1.2" stays whole. Full-width marks, which are above 0x3000, end one immediately.
            // Line breaks always end a sentence.
            if ((c is '.' or '!' or '?' or '。' or '！' or '？') && (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1]) || c > 0x3000)) Flush();
        }
        Flush(); return sentences;
    }
}
