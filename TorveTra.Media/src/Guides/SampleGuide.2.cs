/*
 * Draws a synthetic app screen in a 1440x900 point space: a window, a "New" and an "Export"
 * button, and cards placed on a grid. Clicks scripts four pointer targets, each with an optional
 * card rectangle. The text helpers build a font per call and dispose it, so callers hold no font
 * state.
 */
using SkiaSharp;

namespace TorveTra.Guides;

public static class SampleGuide
{
    static readonly SKSize Points = new(1440, 900);
    static readonly SKRect Window = SKRect.Create(150, 90, 1140, 740);
    static readonly SKRect NewButton = SKRect.Create(1070, 136, 84, 34);
    static readonly SKRect ExportButton = SKRect.Create(1166, 136, 94, 34);
    static readonly SKColor Accent = SKColor.Parse("#F28522");
    /// <summary>
    /// The first and last points are the centres of NewButton and ExportButton, and the middle two
    /// fall inside Card(0, 0) and Card(1, 2).
    /// </summary>
    static readonly (SKPoint, SKRect?)[] Clicks =
    [
        (new(1112, 153), null), (new(470, 330), Card(0, 0)), (new(1010, 640), Card(1, 2)), (new(1212, 153), null)
    ];
    /// <summary>
    /// Cards are 240x150, spaced 270 apart across and 340 apart down, starting at (400, 250).
    /// </summary>
    static SKRect Card(int row, int column) => SKRect.Create(400 + column * 270, 250 + row * 340, 240, 150);
    static void DrawNamedCard(SKCanvas c, SKRect card)
    {
        // A white label strip runs from 102 to 146 points down the 150-point card, holding the
        // title and a grey timestamp line.
        using (var fill = new SKPaint { Color = SKColors.White }) c.DrawRect(SKRect.Create(card.Left + 8, card.Top + 102, card.Width - 16, 44), fill);
        Text(c, "Launch plan", card.Left + 14, card.Top + 120, 15, new SKColor(31, 31, 31), true);
        Text(c, "Edited just now", card.Left + 14, card.Top + 140, 12, new SKColor(128, 128, 128), false);
    }
    static void Button(SKCanvas c, string title, SKRect rect, bool accent)
    {
        using (var fill = new SKPaint { Color = accent ? Accent : new SKColor(255, 255, 255), IsAntialias = true })
            c.DrawRoundRect(rect, 4, 4, fill);
        if (!accent)
        {
            using var edge = new SKPaint { Color = new SKColor(0, 0, 0, 40), IsAntialias = true, StrokeWidth = 1, Style = SKPaintStyle.Stroke };
            c.DrawRoundRect(rect, 4, 4, edge);
        }
        // The title is centred across the button by its measured width, and its baseline sits 5
        // points below the midline.
        float w = TextWidth(title, 14, true);
        Text(c, title, rect.MidX - w / 2, rect.MidY + 5, 14, accent ? SKColors.White : new SKColor(38, 38, 38), true);
    }
    /// <summary>
    /// Falls back to the default typeface when Segoe UI cannot be found.
    /// </summary>
    static SKFont Font(float size, bool bold) => new(SKTypeface.FromFamilyName("Segoe UI", bold ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default, size)
    { Edging = SKFontEdging.Antialias, Subpixel = true };
    static float TextWidth(string text, float size, bool bold) { using var f = Font(size, bold); return f.MeasureText(text); }
    static void Text(SKCanvas c, string text, float x, float y, float size, SKColor color, bool bold)
    {
        using var font = Font(size, bold);
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        c.DrawText(text, x, y, font, paint);
    }
}
