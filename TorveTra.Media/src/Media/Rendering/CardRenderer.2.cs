using System.Collections.Concurrent;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>One framed card frame: a vignette over the supplied background, then each line rising into place while it fades in.</summary>
public static class CardRenderer
{
    // Every card face uses the same motion: the title starts at 0.15s, the subtitle at 0.4s, each rises
    // 0.035 * min(w, h) while it fades in over 0.7s.
    public const double TitleDelay = 0.15;
    /// <summary>
    /// The subtitle starts 0.25s after the title, so the two lines arrive staggered.
    /// </summary>
    public const double SubtitleDelay = 0.4;
    public const double Rise = 0.7;

    /// <summary>The fixed ids given to the generated overlays.</summary>
    private static readonly Dictionary<CardRole, (Guid Title, Guid Subtitle)> Ids = new()
    {
        [CardRole.Intro] = (Guid.Parse("5c1d0001-0000-4000-8000-0000000000a1"), Guid.Parse("5c1d0001-0000-4000-8000-0000000000a2")),
        [CardRole.Outro] = (Guid.Parse("5c1d0001-0000-4000-8000-0000000000b1"), Guid.Parse("5c1d0001-0000-4000-8000-0000000000b2")),
    };

    /// <param name="background">Draws the backdrop for this card</param>
    /// <param name="logo">Drawn above the title, when set</param>
    public static void Draw(
        SKCanvas canvas,
        TitleCardContent card,
        double time,
        ProjectStyle style,
        SizeD size,
        Action<SKCanvas> background,
        TextRenderer texts,
        ActionButton buttons,
        BackgroundRenderer backgrounds,
        SKImage? logo = null)
    {
        var full = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        var minDimension = Math.Min(size.Width, size.Height);
        canvas.Save();
        canvas.ClipRect(full);
        background(canvas);

        // The white vignette's alpha derives from the backdrop's lightness, not the text.
        var lightness = Lightness(style, backgrounds);
        // Returns the alpha that gives the same result over this backdrop as the nominal alpha
        // would in the encoded space. Over a backdrop of lightness 0.999 or more it is 0, which
        // also avoids dividing by zero.
        double Alpha(double alpha) => lightness < 0.999 ? (Sk.Encode(alpha + (1 - alpha) * Sk.Decode(lightness)) - lightness) / (1 - lightness) : 0;
        using (var glow = SKShader.CreateRadialGradient(
            new SKPoint((float)(size.Width / 2), (float)(size.Height * 0.42)),
            (float)(Math.Max(size.Width, size.Height) * 0.6),
            Enumerable.Range(0, 7).Select(i => Sk.Gray(1, Alpha(0.14 * (1 - i / 6.0)))).ToArray(),
            Enumerable.Range(0, 7).Select(i => i / 6f).ToArray(),
            SKShaderTileMode.Clamp))
        using (var glowPaint = new SKPaint { IsDither = true, Shader = glow })
        {
            canvas.DrawRect(full, glowPaint);
        }

        var color = TextColor(style, backgrounds);

        // The card's font comes from the style.
        var fonts = Ids[card.Role];
        var extra = new TextExtra { Plain = true, FontFamily = style.FontFamily };
        var title = new TextOverlay
        {
            Id = fonts.Title,
            Text = card.Title,
            Style = TextStyle.Title,
            Animation = TextAnimation.None,
            Horizontal = TextHorizontal.Center,
            Vertical = TextVertical.Center,
            Color = color,
            Start = 0,
            End = card.Length,
            Size = size.Height > size.Width * 1.2 ? 1.05 : 1.2,
        };
        var subtitle = new TextOverlay
        {
            Id = fonts.Subtitle,
            Text = card.Subtitle,
            Style = TextStyle.Subtitle,
            Animation = TextAnimation.None,
            Horizontal = TextHorizontal.Center,
            Vertical = TextVertical.Center,
            Color = color.WithAlpha(0.78),
            Start = 0,
            End = card.Length,
            Size = 0.9,
        };
        var titleText = texts.Drawn(title, size, extra: extra);
        // An empty subtitle or action adds nothing, and no spacing, to the block height.
        var subtitleText = card.Subtitle.Length == 0 ? null : texts.Drawn(subtitle, size, extra: extra);
        var pill = card.Action.Length == 0 ? null : buttons.Get(card.Action, card.ActionColor, style.FontFamily, size);

        // One centred block: logo, title, subtitle, pill.
        var spacing = minDimension * 0.025;
        var logoHeight = logo is null ? 0 : minDimension * 0.12;
        var titleLines = titleText?.Block.Height ?? 0;
        var subtitleLines = subtitleText?.Block.Height ?? 0;
        var linesHeight = titleLines + (subtitleText is null ? 0 : spacing + subtitleLines);
        var pillHeight = pill is null ? 0 : minDimension * 0.05 + pill.Pill.Height;
        // The logo and its 1.6 spacing are counted here so the whole block is centred vertically,
        // not only the text.
        var blockHeight = (logo is null ? 0 : logoHeight + spacing * 1.6) + linesHeight + pillHeight;
        var top = (size.Height - blockHeight) / 2;

        // A logo with zero height is skipped in drawing, but its height is still counted in the
        // block.
        if (logo is not null && logo.Height > 0)
        {
            var logoScale = logoHeight / logo.Height;
            var logoWidth = logo.Width * logoScale;
            var appearing = Easing.Smoother(time / Rise);
            var image = SKRect.Create((float)((size.Width - logoWidth) / 2), (float)(top + (1 - appearing) * 0.03 * minDimension), (float)logoWidth, (float)logoHeight);
            using var paint = Sk.Fade(appearing);
            canvas.DrawImage(logo, image, Sk.Sampling(logoScale), paint);
            // Title and subtitle positions are measured from below the logo.
            top += logoHeight + spacing * 1.6;
        }

        if (titleText is not null)
        {
            Place(canvas, titleText, top, size, (time - TitleDelay) / Rise);
        }

        if (subtitleText is not null)
        {
            Place(canvas, subtitleText, top + titleLines + spacing, size, (time - SubtitleDelay) / Rise);
        }

        if (pill is not null)
        {
            // The pill is centred in its reserved band below the lines, after a gap of 5% of the
            // short side.
            var center = new SKPoint((float)(size.Width / 2), (float)(top + linesHeight + pillHeight - pill.Pill.Height / 2));
            ActionButton.Composite(canvas, pill, center, time, card.Length, size);
        }

        canvas.Restore();
    }

    /// <summary>Fades and rises a prerendered line into place; once settled it draws unfaded on whole pixels.</summary>
    private static void Place(SKCanvas canvas, DrawnText drawn, double top, SizeD size, double appearing)
    {
        var eased = Easing.Smoother(appearing);
        // Before its delay a line is skipped entirely, because the easing stays at or near 0.
        if (eased <= 0.001)
        {
            return;
        }

        var box = drawn.Block;
        // Example: on a 1920x1080 frame the line starts 37.8px low and eases up to rest.
        var rise = (1 - eased) * 0.035 * Math.Min(size.Width, size.Height);
        var dx = (size.Width - box.Width) / 2 - box.Left;
        var dy = top + rise - box.Top;
        if (eased >= 0.999)
        {
            // Settled lines snap to whole pixels.
            dx = Math.Round(dx);
            dy = Math.Round(dy);
        }

        // A settled line is drawn without a fade layer, so the last frames cost no more than a
        // plain draw.
        using var paint = eased < 0.999 ? Sk.Fade(eased) : null;
        canvas.DrawImage(drawn.Image, (float)dx, (float)dy, new SKSamplingOptions(SKFilterMode.Linear), paint);
    }

    /// <summary>White over a dark backdrop, near-black over a light one, so the lines stay legible without ever leaving the style.</summary>
    public static Rgba TextColor(ProjectStyle style, BackgroundRenderer? backgrounds = null)
        => Lightness(style, backgrounds) > 0.62 ? new Rgba(0.08, 0.08, 0.1, 1) : Rgba.White;

    /// <summary>The backdrop's average luminance, what the text color contrasts against. A custom photo uses its measured brightness; any photo not measured yet
    /// counts as the style's gradient.</summary>
    private static double Lightness(ProjectStyle style, BackgroundRenderer? backgrounds)
    {
        // Uses Rec. 709 luma weights on the colour's channels.
        static double Luminance(Rgba color) => 0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
        var gradient = BackgroundGradient.Preset(style.Gradient);
        var gradientLightness = (Luminance(gradient.Start) + Luminance(gradient.End)) / 2;
        return style.BackgroundKind switch
        {
            BackgroundKind.Gradient or BackgroundKind.Blurred => gradientLightness,
            BackgroundKind.Solid => Luminance(style.Color),
            _ => style.Wallpaper is not null && backgrounds?.Brightness(style.Wallpaper) is { } measured ? measured : gradientLightness,
        };
    }
}
