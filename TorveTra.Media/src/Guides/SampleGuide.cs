/*
 * Defines the fixed layout of a sample guide picture on a 1440 by 900 canvas (window, toolbar
 * buttons and a grid of cards) and paints buttons, card labels and text onto a Skia canvas. Button
 * and DrawNamedCard draw their text through Text and TextWidth, which build and dispose a new font
 * on each call.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using TorveTra.Model;
using TorveTra.Resources;
using SkiaSharp;

namespace TorveTra.Guides;

public static class SampleGuide
{
    private static readonly SKSize Points = new(1440, 900);
    private static readonly SKRect Window = SKRect.Create(150, 90, 1140, 740);
    private static readonly SKRect NewButton = SKRect.Create(1070, 136, 84, 34);
    private static readonly SKRect ExportButton = SKRect.Create(1166, 136, 94, 34);
    private static readonly SKColor Accent = SKColor.Parse("#F28522");

    /// <summary>
    /// Each entry pairs a click point with the card it falls inside, or null where it lands on a
    /// toolbar button: (1112, 153) is inside NewButton and (1212, 153) inside ExportButton.
    /// </summary>
    private static readonly (SKPoint point, SKRect? card)[] Clicks =
    [
        (new SKPoint(1112, 153), null), (new SKPoint(470, 330), Card(0, 0)),
        (new SKPoint(1010, 640), Card(1, 2)), (new SKPoint(1212, 153), null)
    ];

    /// <summary>
    /// Cards sit on a grid with a 270-point column pitch and 340-point row pitch; Card(1, 2) gives
    /// left 940, top 590, 240 by 150, which contains the click at (1010, 640).
    /// </summary>
    private static SKRect Card(int row, int column) =>
        SKRect.Create(400 + column * 270, 250 + row * 340, 240, 150);

    private static void DrawNamedCard(SKCanvas c, SKRect card)
    {
        using var white = new SKPaint { Color = SKColors.White };
        c.DrawRect(SKRect.Create(card.Left + 8, card.Top + 102, card.Width - 16, 44), white);
        Text(c, "Launch plan", card.Left + 14, card.Top + 120, 15, new SKColor(31, 31, 31), true);
        Text(c, "Edited just now", card.Left + 14, card.Top + 140, 12, new SKColor(128, 128, 128), false);
    }

    private static void Button(SKCanvas c, string title, SKRect rect, bool accent)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = accent ? Accent : new SKColor(255, 255, 255) };
        c.DrawRoundRect(rect, 4, 4, paint);
        if (!accent)
        {
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(0, 0, 0, 40) };
            c.DrawRoundRect(rect, 4, 4, stroke);
        }
        // The measured width centers the title horizontally, and the +5 baseline offset roughly
        // centers 14-point text vertically, so NewButton's baseline falls at 158.
        var width = TextWidth(title, 14, true);
        Text(c, title, rect.MidX - width / 2, rect.MidY + 5, 14, accent ? SKColors.White : new SKColor(38, 38, 38), true);
    }

    private static SKFont Font(float size, bool bold) => new(SKTypeface.FromFamilyName("Segoe UI", bold ? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default, size)
    {
        Edging = SKFontEdging.Antialias,
        Subpixel = true
    };
    private static float TextWidth(string text, float size, bool bold) { using var font = Font(size, bold); return font.MeasureText(text); }
    private static void Text(SKCanvas c, string text, float x, float y, float size, SKColor color, bool bold)
    {
        using var font = Font(size, bold);
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        c.DrawText(text, x, y, font, paint);
    }
}
