using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Paints the desktop behind every design.<br/>
/// A custom image is <i>filled</i> to the requested size and blurred as the blur
/// setting rises. The image is read once per path, and the fill and its blur are
/// baked once per size, blur and zoom, so each frame only draws the baked
/// picture. A gradient or flat colour is painted directly.
/// </summary>
public sealed partial class BackgroundRenderer
{
    private readonly object _lock = new();
    /// <summary>One read at a time: a second fill of the same content waits for the first rather than reading the full-resolution source again.</summary>
    private readonly object _filling = new();
    /// <summary>Read once per image <i>path</i> rather than per frame: the decode is the slow half of the fill, and a video can repeat a wallpaper over and over.</summary>
    private readonly Dictionary<string, SKImage> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unreadable = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Key, SKImage> _filled = new();
    /// <summary>Measured once per content's picture: the editor's icons flip to match the backdrop over its <i>real</i> pixels (see <see cref="BrightnessOf"/>).</summary>
    private readonly Dictionary<string, double> _light = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What 100% blur means: a Gaussian whose sigma is this fraction of the
    /// shorter side of the filled picture.
    /// </summary>
    public const double StrongestBlur = 0.05;

    /// <summary>
    /// How many filled backdrops the cache holds before it starts over; once
    /// the source is read, a dropped one repaints cheaply, so the cache is
    /// bounded rather than kept forever.
    /// </summary>
    private const int BackdropsPerContent = 6;

    /// <summary>Releases every cached picture and fill.</summary>
    internal void Free()
    {
        lock (_lock)
        {
            // Drawn pictures may still be in use on other threads, so disposal happens under the
            // same lock that hands them out.
            foreach (SKImage picture in _pictures.Values)
            {
                picture.Dispose();
            }
            foreach (SKImage filled in _filled.Values)
            {
                filled.Dispose();
            }
            _pictures.Clear();
            _filled.Clear();
        }
    }

    /// <summary>
    /// Covers the <i>whole work</i> with the backdrop, drawn through the
    /// document's <paramref name="view"/>.
    /// </summary>
    public void Draw(
        SKCanvas canvas, ProjectStyle style, SizeD size, double time, string wallpaper, SKMatrix view)
    {
        bool animated = style.AnimateBackground;
        canvas.Save();
        // The document's pan/zoom for the screen pass (and the preview), so the
        // backdrop pans with the rig too; identity for the export, whose canvas
        // is already the work and so leaves the fill behaviour untouched.
        canvas.Concat(ref view);

        if (style.BackgroundKind == BackgroundKind.ImageFile && wallpaper is { } path &&
            Wallpaper(path, size, style.WallpaperBlur,
                      animated ? time : null,
                      out SKImage picture, out SKRect place))
        {
            lock (_lock)
            {
                // Free disposes under this same lock, so a picture whose handle is still live here
                // stays alive while it is drawn; a released one falls back to the gradient.
                if (picture.Handle != IntPtr.Zero)
                {
                    canvas.DrawImage(picture, place, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
                    // This early return must undo the Save made above, just as the end of the method does.
                    canvas.Restore();
                    return;
                }
            }
        }

        // Solid colour or gradient (which is also what a broken image choice
        // falls back to).
        SKShader shader = null;
        using (SKPaint paint = new() { IsAntialias = false, IsDither = true })
        {
            if (style.BackgroundKind == BackgroundKind.SolidColor)
            {
                paint.Color = Sk.Color(style.Color);
            }
            else
            {
                BackgroundGradient gradient = BackgroundGradient.Preset(style.Gradient);
                // The base angle follows the work's diagonal, and the animated swing, given in
                // degrees, is subtracted after conversion to radians.
                double angle = Math.Atan2(size.Height, size.Width) -
                    (animated ? BackgroundMotion.Swing(time) : 0) * Math.PI / 180;
                double dx = Math.Cos(angle);
                double dy = Math.Sin(angle);
                // The gradient axis is projected through the picture diagonal,
                // centred on the document, so the ends of the gradient land on
                // the edges of the work however the axis turns.
                double half = size.Width / 2 * Math.Abs(dx) + size.Height / 2 * Math.Abs(dy);
                SKPoint from = new((float)(size.Width / 2 - (dx * half)),
                                   (float)(size.Height / 2 - (dy * half)));
                SKPoint to = new((float)(size.Width / 2 + (dx * half)),
                                 (float)(size.Height / 2 + (dy * half)));
                shader = SKShader.CreateLinearGradient(
                    from, to,
                    [Sk.Color(gradient.Start), Sk.Color(gradient.End)],
                    SKShaderTileMode.Clamp);
                paint.Shader = shader;
            }

            canvas.DrawPaint(paint);
        }
        // The shader is disposed only once the paint using it has been disposed.
        shader?.Dispose();

        if (animated)
        {
            PointD highlight = BackgroundMotion.Light(time);
            using SKShader wash = SKShader.CreateRadialGradient(
                new SKPoint((float)(size.Width * highlight.X), (float)(size.Height * highlight.Y)),
                (float)(Math.Max(size.Width, size.Height) * 0.75),
                [Sk.Gray(1, 0.08), Sk.Gray(1, 0)], SKShaderTileMode.Clamp);
            using SKPaint wash_paint = new() { IsDither = true, Shader = wash };
            canvas.DrawPaint(wash_paint);
        }

        canvas.Restore();
    }

    /// <summary>Null until the picture has been measured; thread-safe (the cache is shared and the UI thread reads it while the worker fills it).</summary>
    public double? Brightness(string file)
    {
        lock (_lock)
        {
            return _light.TryGetValue(Path.GetFileName(file), out double light) ? light : null;
        }
    }

    /// <summary>
    /// Fills <paramref name="picture"/> for an arbitrary size and tells where
    /// it lands in <paramref name="place"/>. With a <paramref name="time"/> the
    /// picture slowly pans and zooms around its anchor; null for the still
    /// image, which lands centred.
    /// </summary>
    public bool Wallpaper(
        string path, SizeD size, double blur, double? time, out SKImage picture, out SKRect place)
    {
        // The moving fill is baked larger so the motion's pan and zoom
        // reveal no empty corners.
        double zoom = time == null ? 1 : BackgroundMotion.LargestZoom;
        place = SKRect.Empty;
        SKImage filled = Filled(path, size, blur, zoom);
        if (filled == null)
        {
            picture = null;
            return false;
        }
        (double scale, PointD offset) = time == null
            ? (1, PointD.Zero) : BackgroundMotion.KenBurns(time.GetValueOrDefault());
        // How the motion scale and anchor come out in picture pixels.
        double normalScale = scale / zoom;
        double width = filled.Width * normalScale;
        double height = filled.Height * normalScale;
        double cx = size.Width * (0.5 + offset.X);
        double cy = size.Height * (0.5 + offset.Y);
        picture = filled;
        place = new SKRect((float)(cx - width / 2), (float)(cy - height / 2),
                           (float)(cx + width / 2), (float)(cy + height / 2));
        return true;
    }

    /// <summary>
    /// The full-resolution image for a path, read once and measured for its
    /// brightness; null, and remembered as such, when it cannot be read.
    /// </summary>
    private SKImage Picture(string path)
    {
        lock (_lock)
        {
            if (_pictures.TryGetValue(path, out SKImage cached))
            {
                return cached;
            }
            if (_unreadable.Contains(path))
            {
                return null;
            }
        }

        SKImage picture = Read(path);
        lock (_lock)
        {
            // An unreadable path is remembered, so later frames do not keep trying to read it.
            if (picture is null) _unreadable.Add(path);
            else
            {
                // At most two full-resolution sources are kept in memory; a third path clears both
                // before it is stored.
                if (_pictures.Count >= 2) _pictures.Clear();
                _pictures[path] = picture;
                // Brightness is keyed by file name alone, the same way Brightness looks it up, so
                // two folders holding the same name share one entry.
                _light[Path.GetFileName(path)] = BrightnessOf(picture);
            }
        }
        return picture;
    }

    private readonly record struct Key(string Path, int Width, int Height, int Blur, double Zoom);

    /// <summary>The fill's blur-and-shrink target, cached per size and blur.</summary>
    private SKImage Filled(string path, SizeD size, double blur, double zoom)
    {
        // Sizes are rounded to whole pixels and blur to whole percentages, so nearly equal
        // requests share one cached bake.
        Key key = new(path, (int)Math.Round(size.Width), (int)Math.Round(size.Height),
                      // Whole percentages for the key, so the many frames a
                      // drag renders share one bake instead of one per
                      // fractional value.
                      (int)Math.Round(Math.Clamp(blur, 0, 1) * 100),
                      zoom);
        // A size that rounds to zero pixels has nothing to fill, so it returns before any source
        // is read.
        if (key.Width <= 0 || key.Height <= 0)
        {
            return null;
        }
        lock (_lock)
        {
            if (_filled.TryGetValue(key, out SKImage cached))
            {
                return cached;
            }
        }

        // Serialized on their own lock (the cache lock stays free for the UI's
        // drawing), and the value re-read inside: a second fill of the same
        // content starts only after the first stored its picture, so a burst of
        // frames reads the source once instead of once per in-flight frame.
        lock (_filling)
        {
            // A fill may have been stored while this thread waited on the filling lock, so the
            // cache is checked again here.
            lock (_lock)
            {
                if (_filled.TryGetValue(key, out SKImage cached))
                {
                    return cached;
                }
            }

            SKImage source = Picture(path);
            if (source is null)
            {
                return null;
            }
            SKImage filled = Fill(source, key);
            lock (_lock)
            {
                // Once the cache is full it is emptied completely rather than pruned; dropped
                // fills rebuild from the source picture, which is still cached.
                if (_filled.Count >= BackdropsPerContent)
                {
                    _filled.Clear();
                }
                _filled[key] = filled;
            }
            return filled;
        }
    }

    /// <summary>The matrix that draws a picture stored with the given origin upright.</summary>
    private static SKMatrix Orientation(SKEncodedOrigin origin, int width, int height) => origin switch
    {
        SKEncodedOrigin.TopRight => new(-1, 0, width, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new(-1, 0, width, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new(1, 0, 0, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new(0, -1, height, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new(0, -1, height, -1, 0, width, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new(0, 1, 0, -1, 0, width, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    /// <summary>Rec. 709 luma of the average colour over the centre 60% of a sample (sRGB is linearised before averaging).</summary>
    private static double BrightnessOf(SKImage picture)
    {
        static double Linear(byte t)
        {
            double u = t / 255.0;
            return u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        }
        static double Encoded(double w) =>
            w <= 0.0031308 ? w * 12.92 : 1.055 * Math.Pow(w, 1 / 2.4) - 0.055;
        using SKPixmap pixels = picture.PeekPixels();
        if (pixels is null)
        {
            // When pixels cannot be read directly, a mid-grey value of 0.5 is reported.
            return 0.5;
        }
        // The sample skips 20% on every edge, keeping the centre 60%; on a 1000-pixel side it
        // begins at 200 and spans 600.
        int left = (int)(picture.Width * 0.2), top = (int)(picture.Height * 0.2);
        // At least one pixel is kept, so a picture too small to leave a centre still yields a
        // sample.
        int width = Math.Max(picture.Width - 2 * left, 1), height = Math.Max(picture.Height - 2 * top, 1);
        double red = 0, green = 0, blue = 0;
        int n = 0;
        // A fixed 48x48 grid means 2304 reads at any resolution; on small pictures the same pixel
        // can be counted more than once.
        const int grid = 48;
        for (int row = 0; row < grid; row++)
        {
            for (int column = 0; column < grid; column++)
            {
                SKColor pixel = pixels.GetPixelColor(left + column * width / grid,
                                                     top + row * height / grid);
                red += Linear(pixel.Red);
                green += Linear(pixel.Green);
                blue += Linear(pixel.Blue);
                n++;
            }
        }
        // The averages are re-encoded before weighting, so the result sits on the 0 to 1 sRGB
        // scale, not in linear light.
        return 0.2126 * Encoded(red / n) + 0.7152 * Encoded(green / n) + 0.0722 * Encoded(blue / n);
    }

    /// <summary>
    /// Scales the picture to cover the key's size (with the zoom and a small
    /// bleed), centred, then blurs it by the key's blur; a blur too small to
    /// see is skipped.
    /// </summary>
    private static SKImage Fill(SKImage picture, Key key)
    {
        // Four extra pixels are baked on each axis, and the zoom widens the fill further; with
        // zoom 1.06 a 1920x1080 key bakes 2040x1149.
        int width = (int)Math.Ceiling(key.Width * key.Zoom) + 4;
        int height = (int)Math.Ceiling(key.Height * key.Zoom) + 4;
        // The scale is the larger of the two ratios so the picture covers both sides; a 4000x3000
        // source into a 1924x1084 fill takes max(0.481, 0.361) = 0.481 and overflows the height,
        // which is trimmed evenly by the centred target.
        double cover = Math.Max((double)width / picture.Width, (double)height / picture.Height);
        double w = picture.Width * cover, h = picture.Height * cover;
        SKRect target = SKRect.Create((float)((width - w) / 2), (float)((height - h) / 2),
                                      (float)w, (float)h);
        // The picture is reduced toward the target scale first, so the
        // resample below reads far fewer pixels than the full resolution.
        SKImage reduced = Sk.Reduced(picture, cover, out _);
        SKRect from = new(0, 0, reduced.Width, reduced.Height);
        SKImage filled = Sk.Picture(width, height, canvas =>
            canvas.DrawImage(reduced, from, target, Sk.Linear));
        // The reduced copy is released only when it is a new image; the source belongs to the
        // picture cache and stays alive.
        if (!ReferenceEquals(reduced, picture))
        {
            reduced.Dispose();
        }
        // The sigma grows with the shorter side of the work, so a given blur percentage looks
        // alike at every size; at 50% on 1920x1080 with zoom 1 it is 0.5 * 0.05 * 1080 = 27.
        double sigma = key.Blur / 100.0 * StrongestBlur * Math.Min(key.Width, key.Height) * key.Zoom;
        // Below about a third of a pixel a Gaussian barely changes the result, so the unblurred
        // fill is returned as is.
        if (sigma <= 0.3)
        {
            return filled;
        }
        using (filled)
        {
            return Sk.Picture(width, height, canvas =>
            {
                using SKImageFilter blur = SKImageFilter.CreateBlur((float)sigma, (float)sigma, SKShaderTileMode.Clamp);
                using SKPaint paint = new() { ImageFilter = blur };
                canvas.DrawImage(filled, 0, 0, paint);
            });
        }
    }
}
