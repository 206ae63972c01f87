using TorveTra.Animation;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// A card's still: backdrop, centered content, entrance — omitted once it is
/// complete (the rest is opaque backdrop). While entering, the settled content
/// is rendered once into a still covering its field, and the entrance's
/// layers animate that still.
public static class CardRenderer
{
    /// <summary>
    /// These share the units of `time`. The title starts rising at 0.15 and has settled by 0.85.
    /// The subtitle runs from 0.4 to 1.1.
    /// </summary>
    public const double TitleDelay = 0.15, SubtitleDelay = 0.4, Rise = 0.7;

    /// A field in the content's own measure: the dressing hugs the rest
    /// rectangle so the entrance can expand into what IT adds, while the
    /// settled blocks stay where plain placement puts them.
    public const double EntrancePadding = 0.04;

    /// <summary>
    /// Every return path restores the frame clamp saved below, so the canvas leaves as balanced as
    /// it came in.
    /// </summary>
    public static void Draw(
        SKCanvas canvas, TitleCardContent card, double time,
        ProjectStyle style, SizeD size, Action<SKCanvas> background,
        TextRenderer texts, ActionButton buttons, BackgroundRenderer? backgrounds,
        SKImage? logo = null)
    {
        var bounds = new SKRect(0, 0, (float)size.Width, (float)size.Height);
        double shortSide = Math.Min(size.Width, size.Height);
        // The backdrop and content clamp to the frame: the tail of an enter
        // effect can briefly scale or shift the field past it, and the frame
        // is drawn UNDER this still (the lead card). Nothing of the field
        // must leak out either way.
        canvas.Save();
        canvas.ClipRect(bounds);
        double lightness = Lightness(style, backgrounds);

        // The white alpha that lifts the backdrop by `alpha` in encoded
        // terms; none once the backdrop is white already.
        double Lift(double alpha) => lightness < 0.999
            ? (Sk.Encode(alpha + (1 - alpha) * Sk.Decode(lightness)) - lightness) / (1 - lightness) : 0;

        // The backdrop plus a soft radial glow centered a little above the middle.
        void Backdrop(SKCanvas c)
        {
            background(c);
            // Seven stops run from Lift(0.14) at the center down to no lift at the rim. The radius
            // is 0.6 of the long side, for example 1152 px on a 1920×1080 frame.
            using var glow = SKShader.CreateRadialGradient(
                new SKPoint((float)(size.Width / 2), (float)(size.Height * 0.42)),
                (float)(Math.Max(size.Width, size.Height) * 0.6),
                Enumerable.Range(0, 7).Select(i => Sk.Gray(1, Lift(0.14 * (1 - i / 6.0)))).ToArray(),
                Enumerable.Range(0, 7).Select(i => i / 6f).ToArray(),
                SKShaderTileMode.Clamp);
            using var paint = new SKPaint { IsDither = true, Shader = glow };
            c.DrawRect(bounds, paint);
        }

        Backdrop(canvas);

        bool entering = card.Entrance != Entrance.None;
        var color = TextColor(style, backgrounds);
        var (titleId, subtitleId) = Ids[card.Role];
        var extra = new TextExtra { Plain = true, FontFamily = style.FontFamily };

        // Portrait frames, taller than 1.2 times their width, get a smaller title so it fits the
        // narrow measure.
        double measure = size.Height > size.Width * 1.2 ? 1.05 : 1.2;
        var titleOverlay = new TextOverlay
        {
            Id = titleId, Text = card.Title, Style = TextStyle.Title,
            Animation = TextAnimation.None,
            Horizontal = TextHorizontal.Center, Vertical = TextVertical.Center,
            Color = color, Start = 0, End = card.Length, Size = measure,
        };
        var subtitleOverlay = new TextOverlay
        {
            Id = subtitleId, Text = card.Subtitle, Style = TextStyle.Normal,
            Animation = TextAnimation.None,
            Horizontal = TextHorizontal.Center, Vertical = TextVertical.Center,
            Color = color.WithAlpha(0.78), Start = 0, End = card.Length, Size = 0.9,
        };
        var drawnTitle = texts.Drawn(titleOverlay, size, null, extra);
        var drawnSubtitle = card.Subtitle.Length == 0 ? null
            : texts.Drawn(subtitleOverlay, size, null, extra);
        var button = card.Action.Length == 0 ? null
            : buttons.Get(card.Action, card.ActionColor, style.FontFamily, size);

        // Laid out as one centered block: the optional logo, the title, the
        // optional subtitle, and (under both) the optional affordance.
        double gap = shortSide * 0.025;
        // Example on a 1080-high frame: logo 129.6 px, gap 27 px, and 43.2 px between logo and
        // title.
        double logoHeight = logo == null ? 0 : shortSide * 0.12;
        double totalText = (drawnTitle?.Block.Height ?? 0)
            + (drawnSubtitle == null ? 0 : gap + (drawnSubtitle.Block.Height))
            + (button == null ? 0 : shortSide * 0.05 + button.Pill.Height);
        double blockHeight = (logo == null ? 0 : logoHeight + gap * 1.6)
            + totalText;
        // The top that centers the whole block vertically. It advances past the logo below, then
        // stays fixed for the later blocks.
        double top = (size.Height - blockHeight) / 2;

        var content = SKRect.Empty;
        void Track(SKRect rect)
        {
            // Zero-area blocks are ignored. If nothing has area, `content` stays empty and the
            // card is drawn plainly.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }
            if (content.IsEmpty)
            {
                content = rect;
            }
            else
            {
                content.Union(rect);
            }
        }
        var steps = new List<Action<SKCanvas>>();
        // Track RESTED placements' bounds only, not where a block is while
        // it settles. Steps run independently; only `content` aggregates.

        if (logo != null && logo.Height > 0)
        {
            double scale = logoHeight / logo.Height;
            double width = logo.Width * scale;
            // Rises from the start, ahead of the title: the wordmark frames
            // the title.
            double eased = entering ? 1 : Easing.Smoother(time / Rise);
            var place = SKRect.Create(
                (float)((size.Width - width) / 2), (float)(top + (1 - eased) * 0.03 * shortSide), (float)width, (float)logoHeight);
            steps.Add(c =>
            {
                using var fade = Sk.Fade(eased);
                c.DrawImage(logo, place, Sk.Sampling(scale), fade);
            });
            // Tracks the rested spot, not the eased one in `place`, so the field does not move
            // with the rise.
            Track(SKRect.Create(
                (float)((size.Width - width) / 2), (float)top, (float)width, (float)logoHeight));
            top += logoHeight + gap * 1.6;
        }

        if (drawnTitle != null)
        {
            double titleTop = top;
            // Steps run later, possibly inside the still, so each captures its own top rather than
            // the shared `top`.
            steps.Add(c => Place(c, drawnTitle, titleTop, size, entering ? 1 : (time - TitleDelay) / Rise));
            Track(SKRect.Create(
                (float)((size.Width - drawnTitle.Block.Width) / 2), (float)titleTop,
                (float)drawnTitle.Block.Width, (float)drawnTitle.Block.Height));
        }
        if (drawnSubtitle != null)
        {
            double subtitleTop = top + (drawnTitle?.Block.Height ?? 0) + gap;
            steps.Add(c => Place(c, drawnSubtitle, subtitleTop, size, entering ? 1 : (time - SubtitleDelay) / Rise));
            Track(SKRect.Create(
                (float)((size.Width - drawnSubtitle.Block.Width) / 2), (float)subtitleTop,
                (float)drawnSubtitle.Block.Width, (float)drawnSubtitle.Block.Height));
        }
        if (button != null)
        {
            // The button's center sits below the title and the optional subtitle, plus a 5%
            // short-side gap and half the pill's height.
            var center = new SKPoint(
                (float)(size.Width / 2), (float)(top + (drawnTitle?.Block.Height ?? 0)
                    + (drawnSubtitle == null ? 0 : gap + drawnSubtitle.Block.Height)
                    + shortSide * 0.05 + button.Pill.Height / 2));
            steps.Add(c => ActionButton.Composite(c, button, center, time, card.Length, size));
            Track(SKRect.Create(
                center.X - button.Pill.Width / 2, center.Y - button.Pill.Height / 2,
                button.Pill.Width, button.Pill.Height));
        }

        double envelope = Entrances.Duration(card.Entrance, card.Length);
        // Draws directly when there is no entrance, when the entrance is over, or when nothing has
        // area to animate.
        if (!entering || time >= envelope || content.IsEmpty)
        {
            steps.ForEach(s => s(canvas));
            canvas.Restore();
            return;
        }
        // The field, measured: the dressing covers the settled content
        // plus EntrancePadding on each side so everything the entrance
        // ADDS (the field blocks, extra motion) is covered too — but no
        // deeper: the SETTLED content stays exactly where plain placement
        // puts it. Intersected with the frame: nothing off-frame needs
        // dressing.
        float pad = (float)(shortSide * EntrancePadding);
        var field = SKRect.Inflate(content, pad, pad);
        // An off-frame field becomes empty, which fails the size check below and falls back to
        // plain drawing.
        if (!field.IntersectsWith(bounds))
        {
            field = SKRect.Empty;
        }
        else
        {
            field.Intersect(bounds);
        }
        if (field.Width < 1 || field.Height < 1)
        {
            steps.ForEach(s => s(canvas));
            canvas.Restore();
            return;
        }
        // The still: everything placed, rendered once into the field's
        // pixels, rounded OUTWARD so the cut cannot clip what it covers.
        // Two of the entrances carry the backdrop inside the field too.
        bool withBackground = card.Entrance
            is Entrance.Dissolve or Entrance.Mosaic;
        // Example: a field from 10.4 to 200.6 becomes pixels 10 to 201, so the still covers every
        // partly covered pixel.
        var pixels = new SKRectI(
            (int)Math.Floor(field.Left), (int)Math.Floor(field.Top),
            (int)Math.Ceiling(field.Right), (int)Math.Ceiling(field.Bottom));
        using var still = Sk.Picture(pixels.Width, pixels.Height, c =>
        {
            // Moves the field's pixel origin to the still's top-left corner.
            c.Translate(-pixels.Left, -pixels.Top);
            if (withBackground)
            {
                Backdrop(c);
            }
            steps.ForEach(s => s(c));
        });

        var motion = new MotionRect(field.Left, field.Top, field.Width, field.Height);
        var layers = EntranceAnimation.Layers(
            card.Entrance, motion, size.Width, size.Height, Math.Max(time, 0) / envelope);
        // The field's sub-pixel offset inside the rounded-out still.
        var rect = SKRect.Create(
            (float)(field.Left - pixels.Left), (float)(field.Top - pixels.Top),
            field.Width, field.Height);
        AnimationRenderer.Draw(canvas, layers, still, rect);
        canvas.Restore(); // the frame clamp
    }

    /// One block settling in: a slide up plus a fade, starting close to
    /// the block's rested spot — like the stagger's settle, never a jump.
    private static void Place(SKCanvas canvas, DrawnText drawn, double top, SizeD size, double appearing)
    {
        double eased = Easing.Smoother(appearing);
        // A block that has not yet visibly begun is skipped entirely.
        if (eased <= 0.001)
        {
            return;
        }
        var block = drawn.Block;
        // The slide starts 3.5% of the short side below the rested spot, for example 37.8 px on a
        // 1080-high frame.
        double dy = (1 - eased) * 0.035 * Math.Min(size.Width, size.Height);
        // The block's Left and Top are its offset inside the image, so they are subtracted to put
        // the block itself at the centered spot.
        double x = (size.Width - block.Width) / 2 - block.Left;
        double y = top + dy - block.Top;
        // Settled blocks land on whole pixels; the slides in between stay
        // sub-pixel, drawn bilinearly.
        if (eased >= 0.999)
        {
            x = Math.Round(x);
            y = Math.Round(y);
        }
        using var paint = eased < 0.999 ? Sk.Fade(eased) : null;
        canvas.DrawImage(drawn.Image, (float)x, (float)y, new SKSamplingOptions(SKFilterMode.Linear), paint);
    }

    /// The text legible against the backdrop come what may.
    public static Rgba TextColor(ProjectStyle style, BackgroundRenderer? backgrounds = null) =>
        Lightness(style, backgrounds) > 0.62 ? new Rgba(0.08, 0.08, 0.1, 1) : Rgba.White;

    /// Perceptual luminance of the backdrop, 0 (black) to 1 (white).
    private static double Lightness(ProjectStyle style, BackgroundRenderer? backgrounds)
    {
        // Rec. 709 luma weights, applied to the components as stored.
        static double Luminance(Rgba color) =>
            0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
        var gradient = BackgroundGradient.Preset(style.Gradient);
        double gradientLightness = (Luminance(gradient.Start) + Luminance(gradient.End)) / 2;
        // A wallpaper backdrop uses the renderer's brightness when one is known. Otherwise it
        // falls back to the gradient preset's lightness, which is also what a blurred kind's card
        // stands on.
        return style.BackgroundKind switch
        {
            BackgroundKind.SolidColor => Luminance(style.Color),
            BackgroundKind.Gradient or BackgroundKind.Blurred => gradientLightness,
            _ => style.Wallpaper is string { } wallpaper && backgrounds?.Brightness(wallpaper) is { } m
                ? m : gradientLightness,
        };
    }

    /// Each role's two text animators, named for the project file.
    private static readonly Dictionary<CardRole, (Guid Title, Guid Subtitle)> Ids = new()
    {
        [CardRole.Introduction] = (
            Guid.Parse("5C1D0001-0000-4000-8000-0000000000A1"),
            Guid.Parse("5C1D0001-0000-4000-8000-0000000000A2")),
        [CardRole.Outro] = (
            Guid.Parse("5C1D0001-0000-4000-8000-0000000000B1"),
            Guid.Parse("5C1D0001-0000-4000-8000-0000000000B2")),
    };
}
