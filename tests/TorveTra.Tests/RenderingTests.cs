/*
 * Renders single export frames of a fixed 8-second, 320 by 200 project into a 960 by 540 bitmap
 * through StudioComposer and FrameRenderer, with Frames handing over set pictures in place of
 * decoded video, and checks pixels where the recording rests. The static Screen, Size and Placed
 * values are shared by every test, and At and Near read and compare pixels against them. The tests
 * cover the intro card, callouts, captions, zoom and click ripples, cut transitions, callout
 * entrances, wallpaper, camera and pointer drawing, and blur strength.
 */
using SkiaSharp;
using TorveTra.Animation;
using TorveTra.Media.Playback;
using TorveTra.Media.Rendering;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Tests;

/// <summary>Hands the composer fixed frames, as the program's decoder hands it decoded ones.</summary>
sealed class Frames(SKImage recording, SKImage? held = null, SKImage? camera = null) : IFrameProvider
{
    /// <summary>
    /// The same picture is returned for every source time, so any frame the composer asks for is
    /// identical.
    /// </summary>
    public SKImage? Recording(double sourceTime) => recording;
    /// <summary>
    /// With no held picture given, the held frame is the recording itself, so a cut shows the same
    /// image on both sides.
    /// </summary>
    public SKImage? Held(double sourceTime) => held ?? recording;
    public SKImage? Camera(double sourceTime) => camera;
}

public class RenderingTests
{
    /// <summary>
    /// Every plan below is built on this project, so its pixel size sets the shape the layout
    /// places in the frame.
    /// </summary>
    static readonly Project Screen = new() { Name = "Test", Duration = 8, PixelWidth = 320, PixelHeight = 200, Scale = 1, CameraLead = 0 };
    static readonly SizeD Size = new(960, 540);
    /// <summary>
    /// Placed is computed with the default style's padding, so At is only right for styles that
    /// leave the padding as it is.
    /// </summary>
    static readonly RectD Placed = new CanvasLayout(Size, Screen.PixelSize, new ProjectStyle().Padding).ScreenRect;

    /// <summary>
    /// The default size matches the project's pixel size, so a picture fills the recording exactly.
    /// </summary>
    static SKImage Picture(SKColor color, Action<SKCanvas>? draw = null, int width = 320, int height = 200)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Clear(color);
        draw?.Invoke(surface.Canvas);
        return surface.Snapshot();
    }

    /// <summary>The frame at an output time, as an export renders it.</summary>
    static SKBitmap Frame(RenderPlan plan, double output, IFrameProvider frames)
    {
        // The bitmap is sized to the 960 by 540 output in premultiplied BGRA, as an exported frame
        // is.
        var bitmap = new SKBitmap(new SKImageInfo((int)Size.Width, (int)Size.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var renderer = new FrameRenderer();
        new StudioComposer(plan, renderer).Render(bitmap, output, frames, true);
        return bitmap;
    }

    /// <summary>The pixel at a point of the recording (fractions) where it rests in the frame.</summary>
    static SKColor At(SKBitmap frame, double x, double y) => frame.GetPixel((int)(Placed.X + x * Placed.Width), (int)(Placed.Y + y * Placed.Height));

    /// <summary>
    /// Channels are compared by the sum of absolute differences, ignoring alpha: (250, 4, 4)
    /// against pure red sums 5 + 4 + 4 = 13 and so is not near.
    /// </summary>
    static bool Near(SKColor a, SKColor b) => Math.Abs(a.Red - b.Red) + Math.Abs(a.Green - b.Green) + Math.Abs(a.Blue - b.Blue) <= 12;

    [Fact]
    public void AnEditedFrameShowsTheCardTheRecordingAndWhatLiesOnIt()
    {
        // The red block spans x 240 to 280 and y 40 to 80 of 320 by 200, that is 0.75 to 0.875
        // across and 0.2 to 0.4 down, so the click at (0.8125, 0.3) falls on its centre.
        using var recording = Picture(SKColors.White, c => c.DrawRect(240, 40, 40, 40, new SKPaint { Color = SKColors.Red }));
        // The pointer stays at (0.1, 0.9) for the whole recording, well away from the block and
        // the callout.
        var log = new PointerLog { Samples = [new(0, 0.1, 0.9), new(8, 0.1, 0.9)], Clicks = [new(4, 0.8125, 0.3, MouseButton.Left)] };
        var style = new ProjectStyle
        {
            BackgroundKind = BackgroundKind.SolidColor, Color = new(0.1, 0.6, 0.2),
            ShowCaptions = true, Captions = [new CaptionCue { Start = 0, End = 5, Text = "Hello there" }],
            Callouts = [new Callout { Kind = CalloutKind.Rectangle, A = new(0.1, 0.1), B = new(0.3, 0.3), Color = new(0, 0, 1), Start = 1, End = 3 }],
        };
        // A 2-second intro shifts every source time by 2, which is how the output times below map
        // to the source times in their comments.
        style.Intro.IsOn = true;
        style.Intro.Length = 2;
        var plan = RenderPlan.Make(Screen, log, style, purpose: RenderPurpose.Export);
        var frames = new Frames(recording);
        using var card = Frame(plan, 0.5, frames);
        using var plain = Frame(plan, 2.5, frames);      // source 0.5
        using var marked = Frame(plan, 4, frames);       // source 2: the callout is up
        using var clicked = Frame(plan, 6.1, frames);    // source 4.1: zoomed in on the click, its ripple spreading
        using var zoomed = Frame(plan, 6.7, frames);     // source 4.7: still zoomed, the ripple gone
        using var later = Frame(plan, 8.5, frames);      // source 6.5: zoomed out, the caption over
        // Red counts strongly red pixels, a measure of how large the block appears; Captioned
        // scans the centre column over rows 400 to 539 for a dark pixel.
        static int Red(SKBitmap frame) => frame.Pixels.Count(p => p.Red > 200 && p.Green < 90 && p.Blue < 90);
        static bool Captioned(SKBitmap frame) => Enumerable.Range(400, 140).Any(y => frame.GetPixel(480, y) is var p && p.Red + p.Green + p.Blue < 200);

        // The intro card covers the frame in the style's colour; then the recording shows in its place.
        var backdrop = At(card, 0.1, 0.1);
        // The style colour (0.1, 0.6, 0.2) is mostly green, so green must exceed both other
        // channels by a clear margin.
        Assert.True(backdrop.Green > backdrop.Red + 60 && backdrop.Green > backdrop.Blue + 60, backdrop.ToString());
        Assert.Equal(SKColors.White, At(plain, 0.1, 0.1));
        // The callout tints its area in its colour while it is up.
        Assert.True(At(marked, 0.2, 0.2).Blue > At(marked, 0.2, 0.2).Red + 15);
        Assert.Equal(SKColors.White, At(plain, 0.2, 0.2));
        // The caption's band sits at the bottom while its cue is on.
        Assert.True(Captioned(plain));
        Assert.False(Captioned(later));
        // The zoom makes the red block bigger; the click's ripple lights it where it was clicked.
        Assert.True(Red(zoomed) > 3 * Red(plain));
        Assert.True(Red(later) < 1.2 * Red(plain));
        // The click is mapped through the camera state at source 4.1, so the sampled point follows
        // the zoom onto the block.
        var click = new CanvasLayout(Size, Screen.PixelSize, style.Padding).OutputPoint(new(0.8125, 0.3), plan.Camera.State(4.1));
        // The block's pixels have no green, so green at the click point can only come from the
        // ripple.
        Assert.True(clicked.GetPixel((int)click.X, (int)click.Y).Green > 20);
        Assert.True(zoomed.GetPixel((int)click.X, (int)click.Y).Green < 10);

        // A karaoke caption at its last word shows the whole line, however its words are spaced.
        SKBitmap Sung(CaptionStyle kind) => Frame(RenderPlan.Make(Screen, new PointerLog(), new ProjectStyle { ShowCaptions = true, CaptionStyle = kind,
            Captions = [new CaptionCue { Start = 0, End = 5, Text = "Hello  there" }] }, purpose: RenderPurpose.Export), 4.5, frames);
        // The caption text has a double space; karaoke and plain styles must give byte-identical
        // frames at this time.
        using (var sung = Sung(CaptionStyle.Karaoke)) using (var said = Sung(CaptionStyle.Plain))
            Assert.Equal(said.Pixels, sung.Pixels);

        // A card's text contrasts a measured wallpaper, and the gradient a blurred kind's card stands on.
        string white = Path.Combine(Directory.CreateTempSubdirectory("card").FullName, "white.png");
        // The white PNG is written to a fresh temporary folder and used as the wallpaper file.
        using (var png = Picture(SKColors.White).Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(white, png.ToArray());
        var backgrounds = new BackgroundRenderer();
        var papered = new ProjectStyle { BackgroundKind = BackgroundKind.ImageFile, Wallpaper = white };
        // Drawing the wallpaper once through this renderer lets the overload that takes it use the
        // measured image, so its text colour differs from the one chosen without it.
        using (var canvas = new SKCanvas(new SKBitmap(96, 54))) backgrounds.Draw(canvas, papered, new(96, 54), 0, white, SKMatrix.Identity);
        Assert.NotEqual(CardRenderer.TextColor(papered), CardRenderer.TextColor(papered, backgrounds));
        // For the blurred kind the card stands on its gradient, so both overloads agree.
        papered.BackgroundKind = BackgroundKind.Blurred;
        Assert.Equal(CardRenderer.TextColor(papered), CardRenderer.TextColor(papered, backgrounds));
    }

    [Fact]
    public void AtACutTheHeldFrameGivesWayToTheNextPart()
    {
        var style = new ProjectStyle { Transition = CutTransition.Crossfade };
        // Removing this part of the source gives the plan exactly one cut, which the Single
        // assertion below depends on.
        style.Edits.Remove(2, 3, 8);
        var plan = RenderPlan.Make(Screen, new PointerLog(), style);
        using var blue = Picture(SKColors.Blue);
        using var red = Picture(SKColors.Red);
        var cut = Assert.Single(plan.Transitions);
        // Just after the cut starts the held red frame is still shown; just before it ends the
        // blue recording has taken over.
        using (var start = Frame(plan, cut.Start + 0.01, new Frames(blue, held: red)))
            Assert.True(Near(At(start, 0.5, 0.5), SKColors.Red));
        using (var end = Frame(plan, cut.End - 0.01, new Frames(blue, held: red)))
            Assert.True(Near(At(end, 0.5, 0.5), SKColors.Blue));

        // Each animated cut starts on the picture going out, ends on the one coming in, and shows a mix between.
        foreach (var kind in new[] { CutTransition.Wipe, CutTransition.Iris, CutTransition.Blinds, CutTransition.Spin, CutTransition.Shatter, CutTransition.Glitch })
        {
            // The 5 by 5 samples fall at x 32 to 288 in steps of 64 and y 18 to 162 in steps of
            // 36, the centres of an even grid over 320 by 180.
            using var bitmap = new SKBitmap(320, 180);
            SKColor[] Sampled(double progress)
            {
                using (var canvas = new SKCanvas(bitmap))
                    TransitionRenderer.Blend(canvas, c => c.Clear(SKColors.White), c => c.Clear(SKColors.Blue), progress, kind, new SizeD(320, 180));
                return [.. Enumerable.Range(0, 5).SelectMany(i => Enumerable.Range(0, 5).Select(j => bitmap.GetPixel(32 + i * 64, 18 + j * 36)))];
            }
            Assert.All(Sampled(0), p => Assert.Equal(SKColors.White, p));
            // Progress 0.98 rather than 1 checks that each kind has fully arrived before its end.
            Assert.All(Sampled(0.98), p => Assert.Equal(SKColors.Blue, p));
            var between = Sampled(0.5);
            Assert.True(between.Any(p => p != SKColors.Blue) && between.Any(p => p != SKColors.White), kind.ToString());
        }
    }

    [Fact]
    public void AnEntranceBringsTheCalloutInToWhereItRests()
    {
        Assert.Equal(0, Entrances.Duration(Entrance.None, 3));
        // An entrance is capped at half the time the callout is on, so with 1 second it lasts 0.5.
        Assert.Equal(0.5, Entrances.Duration(Entrance.Hologram, 1));    // at most half the time it is on
        var renderer = new CalloutRenderer();
        SKColor Middle(Callout callout, double time)
        {
            using var bitmap = new SKBitmap(400, 300);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                renderer.Draw(canvas, [callout], time, new SizeD(400, 300), 1);
            }
            return bitmap.GetPixel(200, 150);
        }
        // The label sits at the centre of the canvas and is on for 3 seconds, from 1 to 4.
        var label = new Callout { Kind = CalloutKind.Label, A = new(0.5, 0.5), Color = new(1, 0, 0), Start = 1, End = 4 };
        var rest = Middle(label, 2.5);
        Assert.True(rest.Red > 200 && rest.Green < 60);
        // Every entrance except the first declared value is checked.
        foreach (var entrance in Enum.GetValues<Entrance>().Skip(1))
        {
            var entering = label with { Entrance = entrance };
            // A thousandth of a second after the start, nothing has yet reached the centre.
            Assert.Equal(SKColors.White, Middle(entering, 1.001));
            // At 99.5 percent of the entrance's length, capped by the 3 seconds the label is on,
            // the centre must nearly match the resting colour.
            Assert.True(Near(rest, Middle(entering, 1 + 0.995 * Entrances.Duration(entrance, 3))), entrance.ToString());
        }
    }

    [Fact]
    public void TheProjectFoldersWallpaperCameraAndPointerShow()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // An empty file is placed at the camera path; the camera pictures themselves come from
            // Frames.
            File.WriteAllBytes(ProjectStore.CameraPath(folder), []);
            // A wallpaper stored on its side, left red and right blue, with the EXIF orientation that stands it up.
            using (var wall = Picture(SKColors.Red, c => c.DrawRect(32, 0, 32, 32, new SKPaint { Color = SKColors.Blue }), 64, 32))
            {
                var jpeg = wall.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
                byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0II*\0\b\0\0\0\u0001\0\u0012\u0001\u0003\0\u0001\0\0\0\u0006\0\0\0\0\0\0\0"u8];
                // The segment is spliced right after the JPEG's two-byte start marker, ahead of
                // the encoder's own segments.
                File.WriteAllBytes(Path.Combine(folder, "wall.jpg"), [.. jpeg[..2], .. exif, .. jpeg[2..]]);
            }
            using (var arrow = Picture(SKColors.Cyan, width: 16, height: 16)) File.WriteAllBytes(Path.Combine(folder, "arrow.png"), arrow.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            // The pointer rests at (0.3, 0.3); at 2 seconds it takes the 16 by 16 cyan shape whose
            // hot spot is its top-left corner.
            var log = new PointerLog
            {
                Samples = [new(0, 0.3, 0.3), new(8, 0.3, 0.3)],
                Shapes = [new("arrow.png", 16, 16, 0, 0)], ShapeChanges = [new(2, 0)],
            };
            // With automatic moves off, the camera is full screen from 4 to 6 and hidden from 6 to
            // 8, and rests in its bubble before that.
            var style = new ProjectStyle
            {
                BackgroundKind = BackgroundKind.ImageFile, Wallpaper = "wall.jpg", CameraAutoMove = false,
                CameraMoments = [new() { Layout = CameraLayout.FullScreen, Start = 4, End = 6 }, new() { Layout = CameraLayout.Hidden, Start = 6, End = 8 }],
            };
            using var white = Picture(SKColors.White);
            using var green = Picture(SKColors.Lime);
            var frames = new Frames(white, camera: green);
            var plan = RenderPlan.Make(Screen, log, style, folder);
            var bubble = CameraBubbleGeometry.Frame(style, Size);
            using var resting = Frame(plan, 1, frames);
            using var shaped = Frame(plan, 3, frames);
            using var full = Frame(plan, 5, frames);
            using var hidden = Frame(plan, 7, frames);

            // The stood-up wallpaper puts the red half at the top and the blue half at the bottom,
            // sampled near the left edge.
            SKColor top = resting.GetPixel(3, 3), bottom = resting.GetPixel(3, 536);
            Assert.True(top.Red > 200 && top.Blue < 60 && bottom.Blue > 200 && bottom.Red < 60, $"{top} {bottom}");
            Assert.True(Near(resting.GetPixel((int)bubble.MidX, (int)bubble.MidY), SKColors.Lime));
            Assert.True(Near(full.GetPixel(3, 3), SKColors.Lime));
            Assert.False(Near(hidden.GetPixel((int)bubble.MidX, (int)bubble.MidY), SKColors.Lime));
            // The arrow until the recorded shape is taken, then the shape, placed by its hot spot.
            Assert.True(At(resting, 0.31, 0.33).Red < 60);
            // The shape hangs right and down from its top-left hot spot, so a point 0.03 past the
            // pointer is cyan.
            Assert.True(Near(At(shaped, 0.33, 0.33), SKColors.Cyan));

            // The pointer hides once it has stood still; the blurred recording stands in for the wallpaper.
            style.CursorHidesWhenStill = true;
            style.BackgroundKind = BackgroundKind.Blurred;
            using var still = Frame(RenderPlan.Make(Screen, log, style, folder), 3, new Frames(white));
            // The pointer has not moved since 0, so by 3 it is hidden and the recording shows
            // through.
            Assert.Equal(SKColors.White, At(still, 0.33, 0.33));
            Assert.Equal(SKColors.White, still.GetPixel(3, 3));
        }
        finally
        {
            // The temporary project folder is removed even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AStrongerBlurChangesTheHiddenAreaMore()
    {
        // Black stripes 32 pixels wide repeat every 64, giving the blur sharp edges to soften.
        using var stripes = Picture(SKColors.White, c =>
        {
            using var black = new SKPaint { Color = SKColors.Black };
            for (int x = 0; x < 320; x += 64) c.DrawRect(x, 0, 32, 200, black);
        });
        using var plain = Frame(RenderPlan.Make(Screen, new PointerLog(), new ProjectStyle()), 1, new Frames(stripes));
        // How far the hidden area's pixels stand from the recording's own.
        double Changed(BlurRegion region)
        {
            var style = new ProjectStyle { Blurs = [region] };
            using var frame = Frame(RenderPlan.Make(Screen, new PointerLog(), style), 1, new Frames(stripes));
            // Sixty samples along the middle row run from 0.3 to 0.595 across, all inside the
            // blurred region, and average the red channel's change.
            return Enumerable.Range(0, 60).Average(i => Math.Abs(At(frame, 0.3 + i * 0.005, 0.5).Red - At(plain, 0.3 + i * 0.005, 0.5).Red));
        }
        // The region covers the middle half of the recording and stays on until the project's end
        // at 8 seconds.
        var hidden = new BlurRegion { X = 0.25, Y = 0.25, Width = 0.5, Height = 0.5, End = 8 };

        double light = Changed(hidden with { Strength = 0.005 }), standard = Changed(hidden), strong = Changed(hidden with { Strength = 0.05 });
        Assert.True(light < standard && standard < strong, $"{light} {standard} {strong}");
    }
}
