using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;
using SkiaSharp;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorveTra.Guides;

/// <summary>
/// Renders a <see cref="Guide"/> into a self-contained export: Markdown with its
/// images as separate PNG files, an HTML page with the images inline as data
/// URIs, or a PDF document.
///
/// Long edges are capped per format.
/// </summary>
public static class GuideExporter
{
    /// <summary>
    /// Characters that can start Markdown emphasis, code, links, HTML or tables anywhere in a line;
    /// each gets a backslash before it.
    /// </summary>
    private static readonly HashSet<char> MarkdownSpecial =
        ['\\', '`', '*', '_', '[', ']', '<', '>', '|', '~', '&', '!'];

    // Page sizes in points (PDF user units): A4 is 210 x 297 mm, Letter 8.5 x 11 in, 72 pt per inch.
    public static readonly SKSize A4 = new(595.28f, 841.89f);
    /// <summary>
    /// 612 x 792 is 8.5 x 11 inches at 72 points per inch.
    /// </summary>
    public static readonly SKSize Letter = new(612, 792);

    /// <summary>
    /// Writes <paramref name="guide"/> to <paramref name="destination"/> per
    /// <paramref name="format"/>: a file for the two single-file formats, a
    /// folder for Markdown (document plus an <c>images</c> subfolder).
    ///
    /// The document is rendered into <paramref name="staging"/> first and moved
    /// into place, so a replaced file is not lost if rendering fails and an
    /// abandoned export leaves nothing visible.
    /// </summary>
    public static void Export(Guide guide, string folder, GuideExportFormat format, string destination, string staging)
    {
        PreparedGuide prepared = PreparedGuide.Make(guide, folder, format);
        Directory.CreateDirectory(staging);
        // The staged name is a fresh GUID so concurrent or abandoned exports never collide;
        // Markdown gets no extension because the staged item is a folder, not a file.
        string item = Path.Combine(staging, Guid.NewGuid().ToString("N") + (format.FileExtension() is { } extension ? "." + extension : ""));
        try
        {
            switch (format)
            {
                case GuideExportFormat.Pdf:
                    File.WriteAllBytes(item, Pdf(prepared));
                    break;
                case GuideExportFormat.Html:
                    File.WriteAllText(item, Html(prepared), new UTF8Encoding(false));
                    break;
                default:
                    // The Markdown document is named after the destination folder's last segment;
                    // trimming a trailing separator first keeps a path like "out/guide/" from
                    // yielding an empty name.
                    WriteMarkdown(prepared, item, Path.GetFileName(Path.TrimEndingDirectorySeparator(destination)));
                    break;
            }
            MoveIntoPlace(item, destination);
        }
        finally
        {
            // Runs on success too: after a successful move the staged path no longer exists and
            // Remove does nothing, while on failure it clears the half-written file or folder.
            Remove(item);
        }
    }

    /// <summary>
    /// Moves a staged document or folder to <paramref name="destination"/>. An existing folder is
    /// never replaced; an existing file is. On one volume this is a rename; across volumes the
    /// copy is staged under a hidden name beside the destination and then renamed, so it never
    /// appears under its final name half-written.
    /// </summary>
    private static void MoveIntoPlace(string item, string destination)
    {
        destination = Path.GetFullPath(destination);
        // A folder here means the Markdown export; the other formats stage a single file.
        bool isFolder = Directory.Exists(item);
        string parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // Refusing an existing folder keeps a previous Markdown export's images from being merged
        // with or replaced by new ones.
        if (isFolder && Directory.Exists(destination))
            throw new IOException(string.Format(CultureInfo.CurrentCulture, Strings.GuideExport_FolderExists, Path.GetFileName(destination)));
        // A rename is only attempted when both paths share a root; comparing roots
        // case-insensitively treats "c:\" and "C:\" as the same volume.
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(item)), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (isFolder) Directory.Move(item, destination);
                else File.Move(item, destination, true);
                return;
            }
            catch (IOException) when (!isFolder || !Directory.Exists(destination))
            {
            }
        }
        // The leading dot and the hidden attribute keep the in-progress copy out of sight; it sits
        // in the destination's parent so the final step is a same-volume rename.
        string transient = Path.Combine(parent, "." + Path.GetFileName(destination) + ".partial");
        // Clears a leftover from an earlier interrupted export, since File.Copy and CopyFolder
        // expect the target to be absent.
        Remove(transient);
        try
        {
            if (isFolder) CopyFolder(item, transient);
            else File.Copy(item, transient);
            File.SetAttributes(transient, File.GetAttributes(transient) | FileAttributes.Hidden);
            if (isFolder) Directory.Move(transient, destination);
            else File.Move(transient, destination, true);
            // The hidden attribute travels with the rename, so it must be cleared on the final
            // name or the finished export would stay hidden.
            File.SetAttributes(destination, File.GetAttributes(destination) & ~FileAttributes.Hidden);
        }
        finally
        {
            // After a successful rename the transient path is gone and this does nothing; after a
            // failure it removes the partial copy.
            Remove(transient);
        }
    }

    /// <summary>Copies <paramref name="source"/> into a new folder at <paramref name="target"/>.</summary>
    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (string directory in Directory.EnumerateDirectories(source))
            CopyFolder(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>Deletes a file or folder, ignoring it if absent or locked.</summary>
    private static void Remove(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Line endings normalized to LF so every export looks the same on every platform.</summary>
    public static string Normalized(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// HTML-escapes <paramref name="text"/>, quotes included, since captions and
    /// titles may end up in an attribute as well as in element content.
    /// </summary>
    public static string EscapeHtml(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (char ch in text)
            result.Append(ch switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => ch.ToString(),
            });
        return result.ToString();
    }

    /// <summary>
    /// Each paragraph as its own <c>&lt;p&gt;</c>, hard breaks as <c>&lt;br&gt;</c>.
    /// Takes the raw caption text, not an already-escaped version of it.
    /// </summary>
    public static string HtmlParagraphs(string text, string? className = null)
    {
        string attribute = className is null ? "" : " class=\"" + className + "\"";
        return string.Join("\n", Paragraphs(text).Select(paragraph =>
            "<p" + attribute + ">" + string.Join("<br>", paragraph.Split('\n').Select(EscapeHtml)) + "</p>"));
    }

    /// <summary>
    /// Markdown-escapes a caption line by line, so accidental structure from the
    /// text (a number followed by a dot starting a list, for instance) does not
    /// survive into the export.
    /// </summary>
    public static string EscapeMarkdown(string text)
    {
        // Normalizing first lets a lone "\r" split lines too, so every line is checked for the
        // leading-character rules.
        return string.Join("\n", Normalized(text).Split('\n').Select(line =>
        {
            var escaped = new StringBuilder();
            foreach (char ch in line)
            {
                if (MarkdownSpecial.Contains(ch)) escaped.Append('\\');
                escaped.Append(ch);
            }
            string result = escaped.ToString();
            // A leading '#', '+', '-' or '=' could start a heading, list item or setext underline,
            // so only the first character needs escaping.
            if (result.Length > 0 && "#+-=".Contains(result[0])) result = "\\" + result;
            // A line like "3." or "3)" would start an ordered list; the backslash goes between the
            // digits and the punctuation, giving "3\.".
            var numbered = Regex.Match(result, @"^([0-9]+)([.)])");
            if (numbered.Success)
                result = numbered.Groups[1].Value + "\\" + result[numbered.Groups[1].Value.Length..];
            return result;
        }));
    }

    /// <summary>
    /// Splits a caption into paragraphs on blank lines, dropping any that are empty
    /// after trimming so no renderer emits an empty <c>&lt;p&gt;</c>.
    /// </summary>
    public static List<string> Paragraphs(string text)
        => Normalized(text).Split("\n\n")
            .Select(paragraph => paragraph.Trim())
            .Where(paragraph => paragraph.Length > 0)
            .ToList();

    /// <summary>
    /// The guide as one self-contained HTML document under <c>color-scheme:
    /// light dark</c>, accent applied to the step badge. Images are inline PNG
    /// <c>data:</c> URIs carrying explicit width/height attributes at
    /// half-resolution so they size correctly before decoding.
    ///
    /// A Content-Security-Policy meta tag pins the file down: scripts and remote
    /// content cannot load, yet nothing displayed changes. <c>default-src 'none'</c> allows
    /// nothing unless a more specific directive permits it; <c>img-src data:</c>
    /// keeps the inline PNGs working with no network fetch; <c>style-src
    /// 'unsafe-inline'</c> is what the <c>&lt;style&gt;</c> block here needs.
    /// </summary>
    public static string Html(PreparedGuide guide)
    {
        string accent = guide.Accent.Hex;
        string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The invariant culture reports "iv", which is not a language tag, so it and an empty name
        // fall back to "en".
        string language = culture is { Length: > 0 } and not "iv" ? culture : "en";
        var body = new StringBuilder();
        if (guide.LogoPng is { } logo)
            body.Append("<img class=\"logo\" src=\"data:image/png;base64,")
                .Append(Convert.ToBase64String(logo)).Append("\" alt=\"\">\n");
        body.Append("<h1>").Append(EscapeHtml(guide.Title)).Append("</h1>\n");
        if (guide.Introduction.Length > 0)
            body.Append(HtmlParagraphs(guide.Introduction, "intro")).Append('\n');
        body.Append("<ol class=\"steps\">\n");
        foreach (PreparedGuide.Step step in guide.Steps)
        {
            // Step numbers are formatted with the invariant culture so ids and badges always use
            // ASCII digits.
            body.Append(CultureInfo.InvariantCulture, $"<li class=\"step\" id=\"step-{step.Number}\">\n");
            body.Append(CultureInfo.InvariantCulture, $"<div class=\"head\"><span class=\"badge\" aria-hidden=\"true\">{step.Number}</span>");
            body.Append("<h2>").Append(EscapeHtml(step.Title)).Append("</h2></div>\n");
            if (step.Text.Length > 0)
                body.Append(HtmlParagraphs(step.Text)).Append('\n');
            if (step.Png is { } shot)
            {
                string alt = EscapeHtml(string.Format(CultureInfo.CurrentCulture,
                    Strings.Guide_PictureAlt, step.Number));
                body.Append("<img class=\"shot\" src=\"data:image/png;base64,")
                    .Append(Convert.ToBase64String(shot)).Append("\" ");
                // Half the pixel size, so a 1600 x 900 PNG is declared 800 x 450 and shows sharp
                // on a 2x display; integer division drops an odd pixel.
                body.Append(CultureInfo.InvariantCulture, $"width=\"{step.PixelWidth / 2}\" height=\"{step.PixelHeight / 2}\" alt=\"{alt}\">\n");
            }
            body.Append("</li>\n");
        }
        body.Append("</ol>\n");
        return $$"""
            <!DOCTYPE html>
            <html lang="{{EscapeHtml(language)}}">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src data:; style-src 'unsafe-inline'">
            <meta name="generator" content="TorveTra">
            <title>{{EscapeHtml(guide.Title)}}</title>
            <style>
            :root { color-scheme: light dark; --accent: {{accent}}; }
            body { margin: 0; font: 17px/1.55 "Segoe UI", system-ui, -apple-system, BlinkMacSystemFont, "Helvetica Neue", Arial, sans-serif; color: #1d1d1f; background: #fff; }
            main { max-width: 880px; margin: 0 auto; padding: 56px 28px 72px; }
            .logo { display: block; max-height: 52px; max-width: 220px; margin: 0 0 28px; }
            h1 { font-size: 2.1em; line-height: 1.15; margin: 0 0 .5em; letter-spacing: -0.01em; }
            .intro { color: #424245; margin: 0 0 .8em; }
            .steps { list-style: none; margin: 48px 0 0; padding: 0; }
            .step { margin: 0 0 56px; }
            .head { display: flex; align-items: center; gap: 12px; margin: 0 0 10px; }
            .badge { flex: none; width: 30px; height: 30px; border-radius: 50%; background: var(--accent); color: #fff; font-weight: 700; font-size: 15px; display: flex; align-items: center; justify-content: center; }
            h2 { font-size: 1.3em; line-height: 1.25; margin: 0; }
            .step p { margin: 0 0 14px; }
            .shot { display: block; max-width: 100%; height: auto; border-radius: 10px; border: 1px solid rgba(0, 0, 0, .14); }
            @media (prefers-color-scheme: dark) {
              body { background: #1c1c1e; color: #f5f5f7; }
              .intro { color: #c7c7cc; }
              .shot { border-color: rgba(255, 255, 255, .18); }
            }
            @media print { main { padding: 0; } .step { break-inside: avoid; } }
            </style>
            </head>
            <body>
            <main>
            {{body}}</main>
            </body>
            </html>

            """.Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// The guide as a Markdown document and an <c>images</c> subfolder inside
    /// <paramref name="folder"/>, the document named after
    /// <paramref name="name"/>. The logo, if any, is the first image on its own
    /// line; image references use forward slashes throughout.
    /// </summary>
    public static void WriteMarkdown(PreparedGuide guide, string folder, string name)
    {
        string files = Path.Combine(folder, "images");
        Directory.CreateDirectory(files);
        var text = new StringBuilder();
        if (guide.LogoPng is { } logo)
        {
            File.WriteAllBytes(Path.Combine(files, "logo.png"), logo);
            text.Append("![](images/logo.png)\n\n");
        }
        text.Append("# ").Append(EscapeMarkdown(guide.Title)).Append("\n\n");
        // Introduction and captions are split into paragraphs so blank runs never produce empty
        // Markdown paragraphs.
        foreach (string paragraph in Paragraphs(guide.Introduction))
            text.Append(MarkdownParagraph(paragraph)).Append("\n\n");
        foreach (PreparedGuide.Step step in guide.Steps)
        {
            string label = GuideStep.NumberLabel(step.Number);
            // A step without its own title already carries the number label as its title, so
            // repeating it as "label: label" is avoided.
            string heading = step.Title == label ? label : $"{label}: {step.Title}";
            text.Append("## ").Append(EscapeMarkdown(heading)).Append("\n\n");
            foreach (string paragraph in Paragraphs(step.Text))
                text.Append(MarkdownParagraph(paragraph)).Append("\n\n");
            if (step.Png is { } shot)
            {
                // Two-digit zero padding makes "step-01.png" through "step-99.png" sort in step
                // order.
                string image = string.Create(CultureInfo.InvariantCulture, $"step-{step.Number:00}.png");
                File.WriteAllBytes(Path.Combine(files, image), shot);
                string alt = EscapeMarkdown(string.Format(CultureInfo.CurrentCulture,
                    Strings.Guide_PictureAlt, step.Number));
                text.Append("![").Append(alt).Append("](images/").Append(image).Append(")\n\n");
            }
        }
        File.WriteAllText(Path.Combine(folder, FileNaming.SafeName(name) + ".md"), text.ToString(), new UTF8Encoding(false));
    }

    /// <summary>A paragraph with each line escaped, the lines joined by explicit backslash
    /// hard breaks.</summary>
    private static string MarkdownParagraph(string paragraph)
        => string.Join("\\\n", paragraph.Split('\n').Select(EscapeMarkdown));

    /// <summary>
    /// Letter in the United States, Canada, Mexico and the Philippines, where it
    /// is the norm; everywhere else A4. The parameter is a two-letter region code
    /// such as <see cref="RegionInfo.TwoLetterISORegionName"/>, compared
    /// case-insensitively, so the mapping is testable without the OS.
    /// </summary>
    public static SKSize PageSizeFor(string region) => region.ToUpperInvariant() switch
    {
        "US" or "CA" or "MX" or "PH" => Letter,
        _ => A4,
    };

    public static SKSize PageSize
    {
        get
        {
            // RegionInfo.CurrentRegion can throw ArgumentException when the system region cannot
            // be resolved; A4 is the fallback.
            try { return PageSizeFor(RegionInfo.CurrentRegion.TwoLetterISORegionName); }
            catch (ArgumentException) { return A4; }
        }
    }

    /// <summary>
    /// The guide as a PDF document on <paramref name="pageSize"/>, or on the
    /// regional <see cref="PageSize"/> when none is given: the logo if any, the
    /// title, the introduction, then each step, all laid out by
    /// <see cref="PdfPageWriter"/>.
    /// </summary>
    public static byte[] Pdf(PreparedGuide guide, SKSize? pageSize = null)
    {
        // The region decides the page only when the caller gives no size, which keeps tests
        // independent of the machine's settings.
        SKSize page = pageSize ?? PageSize;
        using var output = new MemoryStream();
        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Title = guide.Title;
        metadata.Creator = "TorveTra";
        metadata.Producer = "TorveTra";
        using (SKDocument document = SKDocument.CreatePdf(output, metadata))
        using (var writer = new PdfPageWriter(document, page, guide.Accent))
        {
            writer.BeginPage();
            if (guide.LogoPng is { } logo)
                writer.DrawLogo(logo, guide.LogoWidth, guide.LogoHeight);
            writer.DrawText(guide.Title, PdfPageWriter.TitleStyle);
            if (guide.Introduction.Length > 0)
            {
                writer.Space(10);
                writer.DrawText(guide.Introduction, PdfPageWriter.IntroductionStyle);
            }
            writer.Space(26);
            foreach (PreparedGuide.Step step in guide.Steps)
                writer.DrawStep(step);
            writer.EndPage();
            // The document is closed before the using blocks end so the PDF is complete in the
            // stream before ToArray reads it.
            document.Close();
        }
        // ToArray still works after the stream is disposed, so reading it outside the using blocks
        // is valid.
        return output.ToArray();
    }
}

/// <summary>
/// Immutable projection of a <see cref="Guide"/>, pairing each step with its
/// normalized caption text and the shaped picture's PNG bytes so writers
/// don't re-read from disk on every pass.
/// </summary>
public sealed class PreparedGuide
{
    public required string Title { get; init; }
    public required string Introduction { get; init; }
    public byte[]? LogoPng { get; init; }
    public int LogoWidth { get; init; }
    public int LogoHeight { get; init; }
    public Rgba Accent { get; init; }
    public required IReadOnlyList<Step> Steps { get; init; }

    /// <summary>
    /// Projects <paramref name="guide"/> into a write-ready form, rendering each
    /// step's transform pipeline. Fails with
    /// <see cref="GuideException"/> (<c>MissingImages</c>) if any step
    /// references a missing file.
    /// </summary>
    public static PreparedGuide Make(Guide guide, string folder, GuideExportFormat format)
    {
        Rgba accent = guide.Branding.ResolvedAccent;
        // All missing pictures are gathered first so the error lists every affected step number,
        // 1-based, instead of stopping at the first.
        var missing = guide.Steps
            .Select((step, index) => (step, index))
            .Where(item => item.step.Image is { } name && !GuideStore.ImageExists(name, folder))
            .Select(item => item.index + 1)
            .ToList();
        if (missing.Count > 0) throw GuideException.MissingImages(missing);
        var steps = new List<Step>();
        for (int index = 0; index < guide.Steps.Count; index++)
        {
            GuideStep step = guide.Steps[index];
            byte[]? png = null;
            int width = 0, height = 0;
            if (step.Image is { } name)
            {
                using SKBitmap source = GuidePictures.Image(name, folder) ?? throw GuideException.MissingImages([index + 1]);
                using SKBitmap shaped = GuideRenderer.Render(step, source, accent, format.MaximumImageWidth(), format.MaximumImageHeight());
                png = GuidePictures.PngData(shaped);
                width = shaped.Width;
                height = shaped.Height;
            }
            steps.Add(new Step(
                index + 1,
                step.DisplayTitle(index + 1),
                GuideExporter.Normalized(step.Text).Trim(),
                png,
                width,
                height));
        }
        // The logo is optional, unlike a step's picture: one that cannot be
        // loaded is left out rather than refusing to export at all.
        byte[]? logoPng = null;
        int logoWidth = 0, logoHeight = 0;
        // The logo bitmap is disposed once its PNG bytes and size are taken; only the bytes are
        // kept.
        if (guide.Branding.Logo is { } logoName && GuidePictures.Logo(logoName, folder) is { } logo)
        {
            using (logo)
            {
                logoPng = GuidePictures.PngData(logo);
                logoWidth = logo.Width;
                logoHeight = logo.Height;
            }
        }

        return new PreparedGuide
        {
            Title = guide.DisplayTitle,
            Introduction = GuideExporter.Normalized(guide.Introduction).Trim(),
            LogoPng = logoPng,
            LogoWidth = logoWidth,
            LogoHeight = logoHeight,
            Accent = accent,
            Steps = steps,
        };
    }

    /// <summary>One guide step's write-time projection.</summary>
    /// <param name="Number">1-based position in the guide.</param>
    /// <param name="Title">
    /// The step's own title when it has one, <see cref="GuideStep.NumberLabel"/>
    /// otherwise.
    /// </param>
    /// <param name="Text">Caption, the shared line-ending form and surrounding whitespace stripped.</param>
    /// <param name="Png">
    /// PNG of the shaped picture, the image's transform pipeline already applied.
    /// <c>null</c> for a text-only step, so every writer emits the caption alone
    /// rather than an image frame holding nothing.
    /// </param>
    /// <param name="PixelWidth">
    /// Width in pixels of the shaped PNG, <c>0</c> when
    /// <see cref="Png"/> is <c>null</c>. The HTML writer sizes the embedded image
    /// with explicit <c>width</c>/<c>height</c> attributes at half resolution.
    /// </param>
    /// <param name="PixelHeight">Height in pixels of <paramref name="Png"/>; <c>0</c> when <paramref name="Png"/> is <c>null</c>.</param>
    public sealed record Step(int Number, string Title, string Text, byte[]? Png, int PixelWidth, int PixelHeight);
}
