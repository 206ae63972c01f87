/*
 * Turns a guide step's click into a suggested label by reading the words nearest that point with
 * Windows OCR. SuggestionAsync passes the click to TextAtAsync. TextAtAsync crops a 640×140 window
 * around the point, doubles its size, runs the recognizer over it and asks Groups to merge each
 * recognized line's words into runs. The run closest to the click, within 24 capture pixels, wins.
 * A missing click, OCR language or nearby text, an undersized region, or one of the caught
 * recognizer errors ends in null.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using TorveTra.Model;
using TorveTra.Resources;
using SkiaSharp;

namespace TorveTra.Guides;

/// <summary>Suggests a step's label by recognizing the text around its clicked point with Windows OCR.</summary>
public static class StepSuggester
{
    public static async Task<string?> SuggestionAsync(GuideStep step, SKBitmap image)
    {
        // A step without a click point has nothing to read, so no suggestion is made.
        if (step.Click is not { } click)
        {
            return null;
        }
        var text = await TextAtAsync(click, image).ConfigureAwait(false);
        // The recognized text is wrapped into the localized suggestion template, and a null text
        // stays null.
        return text is null ? null : string.Format(CultureInfo.CurrentCulture, Strings.GuideEditor_SuggestionText, text);
    }
    /// <summary>Whether this machine can recognize text at all — there may be no OCR language.</summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                // A null engine means no installed OCR language matches the user's profile
                // languages.
                return Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages() is not null;
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TypeLoadException)
            {
                // These failures from the WinRT layer are read as "no OCR here" rather than raised
                // to the caller.
                return false;
            }
        }
    }
    /// <summary>The text under a point of the capture, or null where there is none to find.</summary>
    public static async Task<string?> TextAtAsync(GuidePoint point, SKBitmap image)
    {
        Windows.Media.Ocr.OcrEngine? engine;
        try
        {
            engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or TypeLoadException)
        {
            return null;
        }
        if (engine is null)
        {
            return null;
        }
        double imageWidth = image.Width;
        double imageHeight = image.Height;
        // The click coordinates are fractions of the capture, scaled here to pixels, and the
        // 640×140 window is centred on them and then clipped to the image. A click at pixel (500,
        // 300) gives a window at (180, 230), while a click near an edge gets a narrower window.
        var region = new RectD(point.X * imageWidth - 320, point.Y * imageHeight - 70, 640, 140).Integral()
            .Intersect(new RectD(0, 0, imageWidth, imageHeight));
        // A window clipped down to a sliver leaves too little to read.
        if (region.Width <= 8 || region.Height <= 8)
        {
            return null;
        }
        // Upscaled: small type reads far better for the recognizer
        const int scale = 2;
        var width = (int)region.Width * scale;
        var height = (int)region.Height * scale;
        byte[] pixels;
        using (var crop = GuidePictures.NewBitmap(width, height))
        {
            using (var canvas = new SKCanvas(crop))
            {
                canvas.Clear(SKColors.White);
                using var source = SKImage.FromBitmap(image);
                // The window is stretched over the whole doubled crop with Catmull-Rom cubic
                // sampling, which interpolates smoothly between source pixels.
                canvas.DrawImage(source, SKRect.Create((float)region.X, (float)region.Y, (float)region.Width, (float)region.Height),
                    SKRect.Create(0, 0, width, height), new SKSamplingOptions(SKCubicResampler.CatmullRom), null);
            }
            pixels = crop.Bytes;
        }
        Windows.Media.Ocr.OcrResult result;
        try
        {
            var buffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(pixels);
            // The byte array is wrapped as a width×height Bgra8 premultiplied frame, so its length
            // has to match that size.
            using var frame = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(buffer, Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                width, height, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            result = await engine.RecognizeAsync(frame);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
        // The click is mapped into the crop's doubled coordinates. For the window at (180, 230)
        // and a click at (500, 300), it lands at (640, 140), the crop's centre.
        var clicked = ((point.X * imageWidth - region.X) * scale, (point.Y * imageHeight - region.Y) * scale);
        // Chinese and Japanese recognizer output is joined with no separator between words.
        var needsNoSpaces = engine.RecognizerLanguage.LanguageTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || engine.RecognizerLanguage.LanguageTag.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        string? best = null;
        var bestDistance = double.MaxValue;
        foreach (var line in result.Lines)
        {
            foreach (var (text, rect) in Groups(line, needsNoSpaces))
            {
                // Empty runs and runs longer than 40 characters are not taken as labels.
                if (text.Length == 0 || text.Length > 40)
                {
                    continue;
                }
                // On each axis the distance is zero where the click lies within the run's
                // rectangle, and otherwise it is the gap to the nearer edge. Dividing by scale
                // turns it back into capture pixels, so a run starting at crop x 700 with the
                // click at 640 gives dx = 60 / 2 = 30.
                var dx = Math.Max(Math.Max(rect.X - clicked.Item1, 0), clicked.Item1 - rect.MaxX) / scale;
                var dy = Math.Max(Math.Max(rect.Y - clicked.Item2, 0), clicked.Item2 - rect.MaxY) / scale;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                // Only runs within 24 capture pixels count. Because the test is strict, a tie
                // keeps the run found first.
                if (distance < 24 && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = text;
                }
            }
        }
        return best;
    }
    /// <summary>A line's words merged into runs joined across small gaps.</summary>
    private static IEnumerable<(string Text, RectD Bounds)> Groups(Windows.Media.Ocr.OcrLine line, bool joined)
    {
        // Words of zero width or height are dropped and the rest are sorted left to right, so each
        // gap is measured from the previous word's right edge.
        var words = line.Words.Select(w => (w.Text, Bounds: new RectD(w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height)))
            .Where(w => w.Bounds.Width > 0 && w.Bounds.Height > 0).OrderBy(w => w.Bounds.X).ToList();
        if (words.Count == 0)
        {
            yield break;
        }
        // The tallest word sets the gap limit, so on a 20-pixel line gaps up to 18 pixels join.
        // Overlapping words give a negative gap and always join.
        var lineHeight = words.Max(w => w.Bounds.Height);
        var group = new List<(string Text, RectD Bounds)> { words[0] };
        // The loop runs one step past the last word so that the final run is emitted on that pass.
        for (var i = 1; i <= words.Count; i++)
        {
            // a gap wider than most of the line's height starts a new run
            if (i < words.Count && words[i].Bounds.X - group[^1].Bounds.MaxX <= lineHeight * 0.9)
            {
                group.Add(words[i]);
                continue;
            }
            // A run's bounds are the union of its words' rectangles.
            var left = group.Min(w => w.Bounds.X);
            var top = group.Min(w => w.Bounds.Y);
            var right = group.Max(w => w.Bounds.MaxX);
            var bottom = group.Max(w => w.Bounds.MaxY);
            yield return (string.Join(joined ? "" : " ", group.Select(w => w.Text)).Trim(), new RectD(left, top, right - left, bottom - top));
            if (i < words.Count)
            {
                // After a run is emitted, the word that broke it starts the next one.
                group = [words[i]];
            }
        }
    }
}
