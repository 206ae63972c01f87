/*
 * Paints animation layers onto a Skia canvas in the order they are listed, sending each layer by
 * its runtime type to a private painter. Layers that show the captured picture go through Part,
 * which turns a MotionRect of picture fractions into a shader-backed Painted that owns its Skia
 * objects. Picture, Photo, Tile, Beam and Hologram each pair every Save or SaveLayer with a
 * Restore, so transforms, clips and layers do not leak into the next layer. A layer whose type
 * matches no case is skipped.
 */
using TorveTra.Animation;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Paints one frame of a motion's layers, in order.
/// </summary>
internal static partial class AnimationRenderer
{
    /// <summary>
    /// Colour for shade fills and for the dark outside of the iris.
    /// </summary>
    static readonly SKColor Dark = new SKColor(0x0A, 0x0A, 0x0E);
    static readonly SKColor BackOutline = new SKColor(0xDC, 0xE1, 0xEB);
    static readonly SKColor RingColor = new SKColor(0x5A, 0x96, 0xFF);

    /// <param name="picture">The captured picture; its top left corner is at <paramref name="pictureRect"/>.</param>
    /// <param name="pictureRect">Where the picture was placed in canvas pixels.</param>
    public static void Draw(SKCanvas canvas, IEnumerable<AnimationLayer> layers, SKImage picture, SKRect pictureRect)
    {
        // Later layers paint over earlier ones.
        foreach (var layer in layers)
        {
            switch (layer)
            {
                case PictureLayer p: Picture(canvas, p, picture, pictureRect); break;
                case PhotoLayer p: Photo(canvas, p, picture, pictureRect); break;
                case BackLayer b: Back(canvas, b); break;
                case TileLayer t: Tile(canvas, t, picture, pictureRect); break;
                // Flash and shade differ only in colour; both go through Fill with the layer's own
                // alpha.
                case FlashLayer f: Fill(canvas, f.Rect, SKColors.White, f.Alpha); break;
                case ShadeLayer s: Fill(canvas, s.Rect, Dark, s.Alpha); break;
                case IrisLayer i: Iris(canvas, i); break;
                case RingLayer r: Ring(canvas, r); break;
                case BeamLayer b: Beam(canvas, b); break;
                case HologramLayer h: Hologram(canvas, h, picture, pictureRect); break;
            }
        }
    }

    /// <summary>
    /// Copies X and Y as left and top with no normalising, so a negative width gives an inverted
    /// SKRect.
    /// </summary>
    static SKRect Rect(MotionRect r) => SKRect.Create((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);

    /// <summary>Paints the part of the picture that <paramref name="source"/> names, stretched over <paramref name="into"/>.</summary>
    static Painted Part(SKImage picture, SKRect pictureRect, MotionRect source, SKRect into)
    {
        // Source values are fractions of the placed picture; with pictureRect at (100, 50) sized
        // 400 by 300 and source X 0.25, sx is 100 + 0.25 * 400 = 200.
        float sx = pictureRect.Left + (float)source.X * pictureRect.Width;
        float sy = pictureRect.Top + (float)source.Y * pictureRect.Height;
        // The 0.001 floor keeps the scale division finite when a source side is zero.
        float sw = MathF.Max((float)source.Width * pictureRect.Width, 0.001f);
        float sh = MathF.Max((float)source.Height * pictureRect.Height, 0.001f);
        float scaleX = into.Width / sw;
        float scaleY = into.Height / sh;

        // The shader matrix moves (sx, sy) to the origin, scales it, then moves it to into's
        // corner, so sw units of source span into.Width.
        var map = SKMatrix.CreateTranslation(-sx, -sy).PostConcat(SKMatrix.CreateScale(scaleX, scaleY))
            .PostConcat(SKMatrix.CreateTranslation(into.Left, into.Top));
        // Mipmaps are used only when shrinking below half size; a scale of 0.4 on either axis
        // picks them.
        var sampling = MathF.Min(scaleX, scaleY) < 0.5f ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear) : Sk.Linear;
        // Clamp repeats edge pixels wherever the drawn shape reaches past the source.
        return new Painted(picture.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, sampling, map));
    }

    static SKRoundRect Rounded(SKRect rect, double radius)
    {
        // The radius is held between 0 and half the shorter side; a 100 by 40 rect asked for 30
        // gets 20.
        float r = (float)Math.Clamp(radius, 0, MathF.Min(rect.Width, rect.Height) / 2f);
        return new SKRoundRect(rect, r, r);
    }

    static void BeginShadowed(SKCanvas canvas, double alpha, double blur, double dx, double dy)
    {
        // Blur is floored at 0.01 and alpha is clamped to 0..1.
        using var shadow = Sk.DropShadow((float)dx, (float)dy, (float)Math.Max(blur, 0.01), Math.Clamp(alpha, 0, 1));
        using var paint = new SKPaint { ImageFilter = shadow };
        // Everything drawn until the caller's matching Restore is composited with the shadow.
        canvas.SaveLayer(paint);
    }

    static void Picture(SKCanvas canvas, PictureLayer p, SKImage picture, SKRect pictureRect)
    {
        // Nearly transparent layers and boxes under half a pixel are skipped before any Save.
        if (p.Opacity <= 0.002 || p.Box.Width <= 0.5 || p.Box.Height <= 0.5) return;
        var box = Rect(p.Box);
        // Inset shrinks every side; a negative inset grows the content past the box.
        var content = SKRect.Inflate(box, -(float)p.Inset, -(float)p.Inset);

        canvas.Save();

        // Only content above the boundary y stays; the 10^6 bounds leave the other sides
        // effectively open.
        if (p.VisibleAbove is double boundary)
            canvas.ClipRect(new SKRect(-MathF.Pow(10, 6), -MathF.Pow(10, 6), MathF.Pow(10, 6), (float)boundary), SKClipOperation.Intersect);

        bool shadowed = p.Shadow > 0;
        if (shadowed) BeginShadowed(canvas, 0.27450980392156865 * p.Shadow, p.ShadowBlur, 0, p.ShadowDrop);

        // The white card fills the whole box with a radius 2 * Unit larger than the content's, and
        // its alpha follows Opacity too.
        if (p.Card > 0)
        {
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.White.WithAlpha(Sk.Byte(p.Card * p.Opacity))
            };
            canvas.DrawRoundRect(Rounded(box, p.Radius + 2 * p.Unit), paint);
        }

        // Content disappears when the inset takes more than half of the box.
        if (content.Width > 0.5f && content.Height > 0.5f)
        {
            using var paint = Part(picture, pictureRect, p.Source, content);
            if (p.Opacity < 0.999)
            {
                // The matrix scales colour and alpha by k alike, so the picture darkens as it
                // fades; the other branch lowers only alpha.
                if (p.Darkens)
                {
                    float k = (float)p.Opacity;
                    paint.ColorFilter = SKColorFilter.CreateColorMatrix(
                    [
                        k, 0, 0, 0, 0,
                        0, k, 0, 0, 0,
                        0, 0, k, 0, 0,
                        0, 0, 0, k, 0
                    ]);
                }
                else paint.Color = SKColors.White.WithAlpha(Sk.Byte(p.Opacity));
            }

            if (p.Radius > 0.01) canvas.DrawRoundRect(Rounded(content, p.Radius), paint);
            else canvas.DrawRect(content, paint);
        }

        // The shadow layer is popped before the Save that holds the clip.
        if (shadowed) canvas.Restore();
        canvas.Restore();
    }

    static void Photo(SKCanvas canvas, PhotoLayer p, SKImage picture, SKRect pictureRect)
    {
        if (p.Opacity <= 0.002) return;
        float w = (float)p.Width, h = (float)p.Height;

        canvas.Save();
        bool shadowed = p.Shadow > 0;
        // Shadow blur and offsets grow with Unit.
        if (shadowed) BeginShadowed(canvas, 0.35 * p.Shadow, 10 * p.Unit, 4 * p.Unit, 10 * p.Unit);

        // Moving to Center, rotating by -Angle and then shifting by half the size turns the card
        // about its centre with its local origin at the top-left corner.
        canvas.Translate((float)p.Center.X, (float)p.Center.Y);
        canvas.RotateDegrees(-(float)p.Angle);
        canvas.Translate(-w / 2f, -h / 2f);

        // The fade is one layer, so card and picture fade together instead of the picture showing
        // through the card.
        bool faded = p.Opacity < 0.999;
        if (faded)
        {
            using var paint = Sk.Fade(p.Opacity);
            canvas.SaveLayer(paint);
        }

        if (p.Card > 0)
        {
            using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(Sk.Byte(p.Card)) };
            canvas.DrawRoundRect(Rounded(new SKRect(0, 0, w, h), p.Radius), paint);
        }

        // Inner is in the card's rotated local coordinates.
        var inner = Rect(p.Inner);
        using (var paint = Part(picture, pictureRect, new MotionRect(0, 0, 1, 1), inner))
        {
            if (p.InnerRadius > 0.01) canvas.DrawRoundRect(Rounded(inner, p.InnerRadius), paint);
            else canvas.DrawRect(inner, paint);
        }

        // Layers are popped in reverse order of opening.
        if (faded) canvas.Restore();
        if (shadowed) canvas.Restore();
        canvas.Restore();
    }

    static void Tile(SKCanvas canvas, TileLayer t, SKImage picture, SKRect pictureRect)
    {
        if (t.Opacity <= 0.002 || t.Width <= 0.05 || t.Height <= 0.05) return;
        float tw = (float)t.Width, th = (float)t.Height;
        // The rect is centred on the origin so the rotation turns the tile about Center.
        var local = new SKRect(-tw / 2f, -th / 2f, tw / 2f, th / 2f);

        canvas.Save();
        canvas.Translate((float)t.Center.X, (float)t.Center.Y);
        if (t.Angle != 0) canvas.RotateDegrees(-(float)t.Angle);
        // The shader is built in local coordinates, so the picture turns with the tile.
        using var paint = Part(picture, pictureRect, t.Source, local);
        if (t.Opacity < 0.999) paint.Color = SKColors.White.WithAlpha(Sk.Byte(t.Opacity));
        canvas.DrawRect(local, paint);
        canvas.Restore();
    }

    static void Fill(SKCanvas canvas, MotionRect rect, SKColor color, double alpha)
    {
        if (alpha <= 0.001 || rect.Width <= 0 || rect.Height <= 0) return;
        using var paint = new SKPaint { Color = color.WithAlpha(Sk.Byte(alpha)) };
        canvas.DrawRect(Rect(rect), paint);
    }

    static void Iris(SKCanvas canvas, IrisLayer i)
    {
        float radius = (float)Math.Max(i.Radius, 0);
        // Transparent inside Radius, the gradient ramps to Dark over one pixel; at radius 99 the
        // stop is 0.99 of 100. Clamp keeps Dark everywhere past the circle.
        using var shader = SKShader.CreateRadialGradient(new SKPoint((float)i.Center.X, (float)i.Center.Y),
            radius + 1, [SKColors.Transparent, Dark], [radius / (radius + 1), 1], SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader };
        canvas.DrawRect(Rect(i.Rect), paint);
    }

    static void Beam(SKCanvas canvas, BeamLayer b)
    {
        if (b.Alpha <= 0.001) return;
        double dx = b.To.X - b.From.X, dy = b.To.Y - b.From.Y, length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length beam has no direction, so it is skipped.
        if (length <= 0.01) return;
        // Colour channels are divided by 255 to match the fraction scale that Alpha is passed to
        // Sk.Byte in.
        var color = new SKColor(Sk.Byte(b.Red / 255), Sk.Byte(b.Green / 255), Sk.Byte(b.Blue / 255), Sk.Byte(b.Alpha));

        canvas.Save();
        canvas.Translate((float)b.From.X, (float)b.From.Y);
        // The local x axis now runs from From toward To.
        canvas.RotateRadians((float)Math.Atan2(dy, dx));
        // The rect spans the beam's length and is centred across it.
        var local = new SKRect(0, -(float)(b.Width / 2), (float)length, (float)(b.Width / 2));

        // A blurred glow is drawn first, then a sharp core of the same colour on top.
        using (var haze = b.Blur > 0.05 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)b.Blur) : null)
        using (var paint = new SKPaint { IsAntialias = true, Color = color, MaskFilter = haze })
            canvas.DrawRect(local, paint);
        using (var paint = new SKPaint { IsAntialias = true, Color = color }) canvas.DrawRect(local, paint);
        canvas.Restore();
    }

    static readonly float[] HologramTint = Tint();

    /// <summary>
    /// Each of the first three rows of this 4 by 5 colour matrix gives luminance times one cyan
    /// part, so a white pixel comes out as the cyan itself; m[18] keeps alpha and the offsets stay
    /// zero.
    /// </summary>
    static float[] Tint()
    {
        // Saturation zero under the cyan at full strength.
        float[] gray = [0.299f, 0.587f, 0.114f], cyan = [0.23529412f, 0.8627451f, 1.0f];
        var m = new float[20];
        for (int j = 0; j < 3; j++)
            for (int i = 0; i < 3; i++)
                m[j * 5 + i] = gray[i] * cyan[j];
        m[18] = 1;
        return m;
    }

    static void Hologram(SKCanvas canvas, HologramLayer h, SKImage picture, SKRect pictureRect)
    {
        if (h.Opacity <= 0.002 || h.Box.Width <= 0.5 || h.Box.Height <= 0.5) return;
        var box = Rect(h.Box);
        // Period is the height of one scan line, with Lines counted as at least 1.
        double period = h.Box.Height / Math.Max(h.Lines, 1);

        // The clear bands are drawn as integer pixel rows.
        int rows = Math.Max(1, (int)Math.Ceiling(h.Box.Height));
        using var clear = new SKPath();
        for (int i = 0; i < rows; i++)
        {
            double rowCenter = i + 0.5;
            // Only the first third of each period stays clear; with period 9, rows 0 to 2, 9 to 11
            // and so on are kept.
            if (rowCenter % period >= period / 3) continue;
            // Rows above VisibleFrom in canvas y are left out.
            if (h.Box.Y + rowCenter < h.VisibleFrom) continue;
            clear.AddRect(new SKRect(box.Left, box.Top + i, box.Right, box.Top + i + 1));
        }
        // Returning before Save means no Restore is owed.
        if (clear.IsEmpty) return;

        canvas.Save();
        canvas.ClipRect(box, SKClipOperation.Intersect, false);
        canvas.ClipPath(clear, SKClipOperation.Intersect, false);

        // Tint and alpha apply to the whole layer when it is composited at the final Restore.
        using (var filter = SKColorFilter.CreateColorMatrix(HologramTint))
        using (var paint = new SKPaint { ColorFilter = filter, Color = SKColors.White.WithAlpha(Sk.Byte(210d / 255 * h.Opacity)) })
            canvas.SaveLayer(box, paint);

        // The box is split into 18 strips, each showing the whole picture shifted sideways by its
        // own offset; absent offsets are 0.
        float strip = box.Height / 18f;
        for (int j = 0; j < 18; j++)
        {
            float offset = j < h.Offsets.Count ? (float)h.Offsets[j] : 0;
            var destination = new SKRect(box.Left, box.Top + j * strip, box.Right, box.Top + (j + 1) * strip);
            var source = box;
            source.Offset(offset, 0);

            using var paint = Part(picture, pictureRect, new MotionRect(0, 0, 1, 1), source);
            // Antialiasing is off so strip edges stay hard.
            paint.IsAntialias = false;
            canvas.DrawRect(destination, paint);
        }

        // Pops the tinted layer, then the Save that holds the clips.
        canvas.Restore(); canvas.Restore();
    }

    /// <summary>A paint over a picture shader that owns the shader and any colour filter set on it.</summary>
    sealed class Painted : IDisposable
    {
        readonly SKShader _shader;
        SKColorFilter _filter;

        public Painted(SKShader shader)
        {
            _shader = shader;
            Paint = new SKPaint { IsAntialias = true, Shader = _shader };
        }

        public SKPaint Paint { get; }

        public SKColor Color
        {
            get => Paint.Color;
            set => Paint.Color = value;
        }

        public bool IsAntialias
        {
            get => Paint.IsAntialias;
            set => Paint.IsAntialias = value;
        }

        public SKColorFilter ColorFilter
        {
            get => _filter;
            set
            {
                // Setting a new filter disposes the one set before it.
                _filter?.Dispose();
                _filter = value;
                Paint.ColorFilter = value;
            }
        }

        /// <summary>
        /// Lets a Painted be passed wherever an SKPaint is expected.
        /// </summary>
        public static implicit operator SKPaint(Painted painted) => painted.Paint;

        public void Dispose()
        {
            Paint.Dispose();
            _shader.Dispose();
            _filter?.Dispose();
        }
    }
}
