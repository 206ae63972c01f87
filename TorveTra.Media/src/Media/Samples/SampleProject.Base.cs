using TorveTra.Media.Rendering;
using SkiaSharp;

namespace TorveTra.Media.Samples;

public static partial class SampleProject
{
    /// <summary>The sample's desktop as every frame starts from: a planning board in its window, its
    /// toolbar buttons and cards, and a taskbar. What changes (typing, clicks) is drawn over it.</summary>
    private static SKImage DrawBase() => Sk.Picture(Width, Height, c =>
    {
        using var desktop = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(Width, Height),
                [new SKColor(58, 96, 168), new SKColor(120, 84, 160)], SKShaderTileMode.Clamp),
        };
        c.DrawRect(0, 0, Width, Height, desktop);
        using var taskbar = new SKPaint { Color = new SKColor(24, 26, 32, 230) };
        c.DrawRect(0, Height - 48, Width, 48, taskbar);
        using var icon = new SKPaint { Color = new SKColor(210, 214, 224), IsAntialias = true };
        for (var i = 0; i < 5; i++) c.DrawRoundRect(SKRect.Create(Width / 2f - 110 + i * 46, Height - 38, 28, 28), 6, 6, icon);

        // The window, lifted off the desktop by a soft shadow.
        using (var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 18))
        using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 90), MaskFilter = blur, IsAntialias = true })
            c.DrawRoundRect(SKRect.Create(Window.Left, Window.Top + 10, Window.Width, Window.Height), 12, 12, shadow);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        c.DrawRoundRect(Window, 12, 12, paint);
        c.Save();
        c.ClipRoundRect(new SKRoundRect(Window, 12), antialias: true);
        paint.Color = new SKColor(243, 244, 247);
        c.DrawRect(Window.Left, Window.Top, Window.Width, 70, paint);
        c.DrawRect(Window.Left, Window.Top + 70, 220, Window.Height - 70, paint);
        c.Restore();
        paint.Color = new SKColor(226, 228, 234);
        c.DrawRect(Window.Left, Window.Top + 70, Window.Width, 1, paint);
        c.DrawRect(Window.Left + 220, Window.Top + 70, 1, Window.Height - 70, paint);

        using var bold = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 18);
        using var regular = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal), 15);
        using var ink = new SKPaint { Color = new SKColor(30, 30, 34), IsAntialias = true };
        using var quiet = new SKPaint { Color = new SKColor(110, 114, 124), IsAntialias = true };
        c.DrawText("Planner", Window.Left + 24, Window.Top + 42, bold, ink);
        Button(c, "+ New", SKRect.Create(1070, 113, 84, 34), false);
        Button(c, "Share", SKRect.Create(1166, 113, 94, 34), true);

        // The sidebar's places, the first one chosen.
        string[] places = ["Board", "Timeline", "Notes", "Team"];
        for (var i = 0; i < places.Length; i++)
        {
            if (i == 0)
            {
                paint.Color = new SKColor(222, 234, 252);
                c.DrawRoundRect(SKRect.Create(Window.Left + 12, Window.Top + 92 + i * 40, 196, 32), 8, 8, paint);
            }
            c.DrawText(places[i], Window.Left + 28, Window.Top + 113 + i * 40, regular, i == 0 ? ink : quiet);
        }

        // The board: a heading over three rows of cards, their text still grey bars.
        using var heading = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 26);
        c.DrawText("Board", 400, 222, heading, ink);
        using var border = new SKPaint { Color = new SKColor(214, 217, 224), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 3; column++)
            {
                var card = SKRect.Create(400 + column * 270, 250 + row * 170, 240, 150);
                paint.Color = new SKColor(251, 251, 253);
                c.DrawRoundRect(card, 12, 12, paint);
                c.DrawRoundRect(card, 12, 12, border);
                paint.Color = new SKColor(228, 230, 236);
                // The first card's title is typed in the video; the others show a title bar.
                if (row + column > 0) c.DrawRoundRect(SKRect.Create(card.Left + 20, card.Top + 24, 130, 14), 7, 7, paint);
                c.DrawRoundRect(SKRect.Create(card.Left + 20, card.Top + 66, 200, 10), 5, 5, paint);
                c.DrawRoundRect(SKRect.Create(card.Left + 20, card.Top + 88, 150, 10), 5, 5, paint);
                paint.Color = (row + column) % 3 == 0 ? new SKColor(52, 199, 89) : new SKColor(255, 159, 10);
                c.DrawCircle(card.Left + 28, card.Bottom - 24, 6, paint);
            }
    });
}
