/*
 * Suggests a label for a guide step by reading, with Windows OCR, the on-screen text nearest the
 * step's click point. TextAtAsync crops a box around the click, doubles it, recognizes it, splits
 * each recognized line into phrases with Groups and returns the phrase closest to the click within
 * a limit, or null. SuggestionAsync wraps that text in a localized string, and IsAvailable
 * performs the same engine probe on its own.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TorveTra.Model;
using TorveTra.Resources;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;

namespace TorveTra.Guides;

public static class StepSuggester
{
    public static bool IsAvailable
    {
        get
        {
            // A null engine or one of the listed platform exceptions reports OCR as unavailable
            // rather than throwing.
            try { return OcrEngine.TryCreateFromUserProfileLanguages() != null; }
            catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or TypeLoadException) { return false; }
        }
    }

    public static async Task<string?> SuggestionAsync(GuideStep step, SKBitmap image)
    {
        // Only steps with a click point get a suggestion, and a null from the text search passes
        // straight through.
        if (step.Click is not GuidePoint point) return null;
        var text = await TextAtAsync(point, image).ConfigureAwait(false);
        return text is null ? null : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.GuideEditor_SuggestionText, text);
    }

    public static async Task<string?> TextAtAsync(GuidePoint point, SKBitmap image)
    {
        OcrEngine? engine;
        try { engine = OcrEngine.TryCreateFromUserProfileLanguages(); }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or TypeLoadException) { return null; }
        if (engine is null) return null;
        var width = image.Width;
        var height = image.Height;
        // The point is a fraction of the image size; a 640 by 140 pixel box is centered on it and
        // clipped to the image, so a click at (0.5, 0.5) on 1920 by 1080 gives 640..1280 by
        // 470..610.
        var local = new RectD(point.X * width - 320, point.Y * height - 70, 640, 140).Integral()
            .Intersect(new RectD(0, 0, width, height));
        if (local.Width <= 8 || local.Height <= 8) return null;
        var scale = 2;
        var scaledWidth = (int)local.Width * scale;
        var scaledHeight = (int)local.Height * scale;
        using var scaled = GuidePictures.NewBitmap(scaledWidth, scaledHeight);
        using (var canvas = new SKCanvas(scaled))
        {
            canvas.Clear(SKColors.White);
            using var source = SKImage.FromBitmap(image);
            canvas.DrawImage(source, SKRect.Create((float)local.X, (float)local.Y, (float)local.Width, (float)local.Height),
                SKRect.Create(0, 0, scaledWidth, scaledHeight), new SKSamplingOptions(SKCubicResampler.CatmullRom));
        }
        var bytes = scaled.Bytes;
        var buffer = CryptographicBuffer.CreateFromByteArray(bytes);
        SoftwareBitmap bitmap;
        OcrResult result;
        try
        {
            // The buffer is read as premultiplied BGRA, so the bitmap's bytes must be in that
            // layout; recognition failures of the listed kinds return null.
            bitmap = SoftwareBitmap.CreateCopyFromBuffer(buffer, BitmapPixelFormat.Bgra8, scaledWidth, scaledHeight, BitmapAlphaMode.Premultiplied);
            using (bitmap)
                result = await engine.RecognizeAsync(bitmap);
        }
        catch (Exception exception) when (exception is COMException or ArgumentException or InvalidOperationException) { return null; }
        // The click is mapped into the doubled crop space that the OCR word boxes use.
        var left = (point.X * width - local.X) * scale;
        var top = (point.Y * height - local.Y) * scale;
        var spaced = engine.RecognizerLanguage.LanguageTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            || engine.RecognizerLanguage.LanguageTag.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        string? best = null;
        var bestDistance = double.MaxValue;
        foreach (var line in result.Lines)
            foreach (var (text, bounds) in Groups(line, spaced))
            {
                if (text.Length == 0 || text.Length > 40) continue;
                // Each axis gap is zero inside the box and is halved back to source pixels; with a
                // box spanning 100..200 and left at 250, dx is 25, already past the 24-pixel
                // limit.
                var dx = Math.Max(Math.Max(bounds.X - left, 0), left - (bounds.X + bounds.Width)) / 2;
                var dy = Math.Max(Math.Max(bounds.Y - top, 0), top - (bounds.Y + bounds.Height)) / 2;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance < 24 * 1 && distance < bestDistance) { best = text; bestDistance = distance; }
            }
        return best;
    }

    // Words closer than about a line height join one phrase; a wider gap starts the next.
    private static IEnumerable<(string, RectD)> Groups(OcrLine line, bool joined)
    {
        var words = line.Words.Select(word =>
            (word.Text, box: new RectD(word.BoundingRect.X, word.BoundingRect.Y, word.BoundingRect.Width, word.BoundingRect.Height)))
            .Where(word => word.box.Width > 0 && word.box.Height > 0).OrderBy(word => word.box.X).ToList();
        if (words.Count == 0) yield break;
        var lineHeight = words.Max(word => word.box.Height);
        var group = new List<(string Text, RectD Box)> { words[0] };
        // Running to i == Count flushes the last group; with a tallest word of 20 pixels, gaps up
        // to 18 join the current phrase.
        for (var i = 1; i <= words.Count; i++)
        {
            if (i < words.Count && words[i].box.X - group[^1].Box.MaxX <= lineHeight * 0.9) { group.Add(words[i]); continue; }
            var left = group.Min(word => word.Box.X);
            var top = group.Min(word => word.Box.Y);
            var right = group.Max(word => word.Box.MaxX);
            var bottom = group.Max(word => word.Box.MaxY);
            // The phrase box is the union of its words' boxes.
            yield return (string.Join(joined ? "" : " ", group.Select(word => word.Text)).Trim(), new RectD(left, top, right - left, bottom - top));
            if (i < words.Count) group = [words[i]];
        }
    }
}
