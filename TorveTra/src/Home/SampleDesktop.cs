/*
 * Paints a fixed 800×500 desktop scene once and keeps it as a frozen bitmap. The scene has a
 * gradient background, soft glows, a folder icon, a window with a shadow, caption bar, header,
 * stat cards, bar chart and list, and a taskbar. Picture renders the scene on first read and
 * returns the cached bitmap afterwards. Draw records every shape into one DrawingVisual, using
 * Folder and Text as helpers, then rasterises it at 96 DPI. Every coordinate is in pixels of that
 * 800×500 canvas, the same size PreviewPointer assumes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorveTra.Home;



/// <summary>
/// A small stand-in screenshot for the animation preview: a window on a desktop, drawn once
/// with the same vectors the preview animates over, so the guided tour can show a capture
/// without reaching the screen.
/// </summary>
internal static class SampleDesktop
{
    /// <summary>
    /// Null until Picture is first read, then reused for every later read.
    /// </summary>
    private static BitmapSource? s_picture;

    /// <summary>The image's pixel size is the preview's canvas.</summary>
    public static BitmapSource Picture => s_picture ??= Draw();

    private static BitmapSource Draw()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Brush points are relative to the filled rectangle, so (0,0) to (1,1) runs the
            // gradient diagonally from the top-left corner to the bottom-right.
            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(228, 236, 252),
                    Color.FromRgb(196, 211, 246), new Point(0, 0), new Point(1, 1)), null, new Rect(0, 0, 800, 500));
            // Each glow fades from partial alpha to zero, so the ellipse has no visible edge.
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(150, 255, 255, 255),
                    Color.FromArgb(0, 255, 255, 255)), null, new Point(620, 380), 260, 200);
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(90, 150, 170, 255),
                    Color.FromArgb(0, 150, 170, 255)), null, new Point(120, 120), 240, 180);

            // The folder is 42 pixels wide from x 704, so its centre is 725, where the label is
            // centred. The label at y 336 sits just under the folder's bottom at 330.
            Folder(dc, 704, 296);
            Text(dc, "Screenshots", 725, 336, 9, Color.FromRgb(30, 30, 30), center: true);

            // The window: soft diffused shadow, light caption bar with a sensible title (the
            // tour shouldn't look like it came from a company's own desktop), client area
            // below.
            var frame = new Rect(161, 61, 478, 373);
            // Six rings, each 1 pixel larger and shifted 4 pixels down, at alpha 9. Near the frame
            // all six overlap for about alpha 54, fading outward. The growing corner radius keeps
            // the rings' corners concentric.
            for (var i = 1; i <= 6; i++)
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(9, 0, 0, 0)), null,
                    new Rect(frame.X - i, frame.Y - i + 4, frame.Width + 2 * i, frame.Height + 2 * i), 8 + i, 8 + i);
            dc.DrawRoundedRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 1), frame, 8, 8);
            // Inset 1 pixel inside the 161–639 frame, 27 pixels tall, ending at y 89, where the
            // 1-pixel divider line below is drawn.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(243, 243, 243)), null, new Rect(162, 62, 476, 27));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(232, 232, 232)), null, new Rect(162, 89, 476, 1));

            Text(dc, "Project Atlas", 176, 69, 10, Color.FromRgb(40, 40, 40));
            var glyph = new Pen(new SolidColorBrush(Color.FromRgb(60, 60, 60)), 1);
            dc.DrawLine(glyph, new Point(557, 76), new Point(565, 76));       // minimise
            // The .5 offsets put a 1-pixel outline on pixel centres.
            dc.DrawRectangle(null, glyph, new Rect(584.5, 71.5, 8, 8));        // maximise
            dc.DrawLine(glyph, new Point(612, 72), new Point(620, 80));       // close, X form
            dc.DrawLine(glyph, new Point(620, 72), new Point(612, 80));

            Text(dc, "Project Atlas", 176, 96, 18, Color.FromRgb(20, 20, 20), true);
            Text(dc, "Release 2.4 · Sprint 18", 176, 119, 9.5, Color.FromRgb(110, 110, 110));
            // A corner radius of 9 on an 18-pixel-tall rectangle rounds the ends fully. The label
            // centred at 604 is the pill's midpoint, 584 + 40/2.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0, 103, 192)), null,
                new Rect(584, 100, 40, 18), 9, 9);
            Text(dc, "Share", 604, 103, 9, Colors.White, true, true);

            var stats = new[] { ("Open issues", "128", "-12% this week", Color.FromRgb(16, 140, 60)),
                                ("Pull requests", "24", "6 awaiting review", Color.FromRgb(200, 120, 0)),
                                ("Build time", "4m 12s", "+8% vs last week", Color.FromRgb(200, 50, 40)) };
            for (var i = 0; i < stats.Length; i++)
            {
                // Cards are 144 wide on a 152 step, giving 8-pixel gaps at x 176, 328 and 480. The
                // last one ends at 624, the content's right edge.
                var x = 176 + i * 152;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(245, 246, 248)), null, new Rect(x, 136, 144, 52), 6, 6);
                Text(dc, stats[i].Item1, x + 8, 141, 8.5, Color.FromRgb(100, 100, 100));
                Text(dc, stats[i].Item2, x + 8, 152, 15, Color.FromRgb(20, 20, 20), true);
                Text(dc, stats[i].Item3, x + 8, 174, 8, stats[i].Item4);
            }

            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(245, 246, 248)), null, new Rect(176, 196, 448, 92), 6, 6);
            // Bar heights in pixels, each bar standing on y 280, 8 pixels above the chart panel's
            // bottom at 288. The tallest bar, 70, reaches y 210.
            var bars = new[] { 30, 40, 35, 50, 45, 57, 55, 66, 49, 61, 70, 63 };
            var bar = new SolidColorBrush(Color.FromRgb(76, 154, 245));
            for (var i = 0; i < bars.Length; i++)
                dc.DrawRoundedRectangle(bar, null, new Rect(186 + i * 24, 280 - bars[i], 17, bars[i]), 2, 2);

            var people = new[] { ("Maria Lopez", "maria.lopez@atlas-team.example", "Design review", Color.FromRgb(240, 90, 110)),
                                 ("Jonas Weber", "jonas.weber@atlas-team.example", "API rate limits", Color.FromRgb(70, 190, 200)),
                                 ("Aiko Tanaka", "aiko.tanaka@atlas-team.example", "Onboarding flow", Color.FromRgb(130, 100, 240)),
                                 ("Sam Carter", "sam.carter@atlas-team.example", "Crash on export", Color.FromRgb(245, 150, 70)),
                                 ("Lea Martin", "lea.martin@atlas-team.example", "Dark mode polish", Color.FromRgb(80, 200, 150)) };
            var rule = new Pen(new SolidColorBrush(Color.FromRgb(230, 230, 230)), 1);
            for (var i = 0; i < people.Length; i++)
            {
                // Rows are 24 pixels apart from y 302. The half-pixel rule under each row keeps
                // the separator 1 pixel sharp, and the last one lands at 419.5.
                var y = 302 + i * 24;
                dc.DrawEllipse(new SolidColorBrush(people[i].Item4), null, new Point(183, y + 9), 7, 7);
                Text(dc, people[i].Item1, 196, y + 3, 9, Color.FromRgb(30, 30, 30), true);
                Text(dc, people[i].Item2, 270, y + 4, 8, Color.FromRgb(120, 120, 120));
                Text(dc, people[i].Item3, 403, y + 3, 9, Color.FromRgb(40, 40, 40));
                dc.DrawLine(rule, new Point(176, y + 21.5), new Point(624, y + 21.5));
            }

            // Taskbar: a translucent strip with a four-pane start button and a row of app
            // icons beside it, the detail that makes a synthetic screenshot read as a
            // screenshot.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(225, 243, 245, 250)), null,
                new Rect(0, 476, 800, 24));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)), null,
                new Rect(0, 476, 800, 1));
            var pane = new SolidColorBrush(Color.FromRgb(0, 120, 212));
            for (var i = 0; i < 4; i++)
                dc.DrawRectangle(pane, null, new Rect(347 + i % 2 * 7, 481 + i / 2 * 7, 6, 6));
            var tray = new[] { Color.FromRgb(120, 120, 130), Color.FromRgb(250, 200, 70),
                               Color.FromRgb(30, 150, 240), Color.FromRgb(60, 180, 120),
                               Color.FromRgb(230, 80, 80) };
            for (var i = 0; i < tray.Length; i++)
                dc.DrawRoundedRectangle(new SolidColorBrush(tray[i]), null,
                    new Rect(370 + i * 20, 481, 13, 13), 3, 3);
            Text(dc, "09:41", 772, 482, 8.5, Color.FromRgb(40, 40, 40), center: true);
        }

        // At 96 DPI one pixel equals one device-independent unit, so the bitmap is 800×500 pixels,
        // matching the drawing coordinates. Freezing makes it immutable so the cached copy can be
        // shared.
        var target = new RenderTargetBitmap(800, 500, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Back tab, then the body 4 pixels lower, then a lighter front flap 9 pixels down that covers
    /// most of the body.
    /// </summary>
    private static void Folder(DrawingContext dc, double x, double y)
    {
        var fill = new SolidColorBrush(Color.FromRgb(232, 170, 40));
        var tab = new SolidColorBrush(Color.FromRgb(252, 204, 80));
        dc.DrawRoundedRectangle(fill, null, new Rect(x, y, 16, 8), 2, 2);
        dc.DrawRoundedRectangle(fill, null, new Rect(x, y + 4, 42, 28), 3, 3);
        dc.DrawRoundedRectangle(tab, null, new Rect(x, y + 9, 42, 25), 3, 3);
    }

    /// <summary>
    /// (x, y) is the top-left of the text box. With center the text is shifted left by half its
    /// measured width, so x becomes its horizontal midpoint. Layout uses a fixed font, invariant
    /// culture and 1 pixel per DIP, so it does not depend on the machine's settings.
    /// </summary>
    private static void Text(DrawingContext dc, string text, double x, double y, double size, Color color, bool bold = false, bool center = false)
    {
        var glyphs = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, new SolidColorBrush(color), 1);
        dc.DrawText(glyphs, new Point(center ? x - glyphs.Width / 2 : x, y));
    }
}
