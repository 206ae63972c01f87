using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Media.Playback;
using TorveTra.Media.Video;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;
using Pictures = TorveTra.Guides.GuidePictures;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using System.Threading.Tasks;

namespace TorveTra.Editor;

public static class EditorCommands
{
    public static void EditText(this EditorModel model, Guid id, Func<TextOverlay, TextOverlay> edit, string? coalesce = null)
    {
        // An unknown id does nothing, and the edit function is not called.
        if (model.Style.Texts.FirstOrDefault(t => t.Id == id) is { } old)
            model.UpdateText(edit(old), coalesce);
    }

    public static void EditCallout(this EditorModel model, Guid id, Func<Callout, Callout> edit, string? coalesce = null)
    {
        if (model.Style.Callouts.FirstOrDefault(c => c.Id == id) is { } old)
            model.UpdateCallout(edit(old), coalesce);
    }

    public static void EditZoom(this EditorModel model, Guid id, Func<ZoomEdit, ZoomEdit> edit, string? coalesce = null)
    {
        if (model.ZoomItems.FirstOrDefault(z => z.Id == id) is { } old)
            model.UpdateZoom(edit(old), coalesce);
    }

    public static void EditCameraMoment(this EditorModel model, Guid id, Func<Model.CameraMoment, Model.CameraMoment> edit)
    {
        if (model.Style.CameraMoments.FirstOrDefault(m => m.Id == id) is { } old)
            model.UpdateCameraMoment(edit(old));
    }

    /// <summary>
    /// Takes back every zoom that was ever drawn by hand.  Not only the drawn
    /// ones go: a hand-drawn zoom can overlap an automatic one, and a mix on the
    /// timeline is the one thing this exists to end.  The settings stay.
    /// </summary>
    public static void ResetZoomsToAutomatic(this EditorModel model)
    {
        model.Change(style =>
        {
            // A null Zooms is what ZoomSegments reads as automatic. An empty list would still
            // count as hand-drawn.
            style.Zooms = null;
            style.AutoZoom = true;
        });
        // The selected zoom no longer exists after the reset.
        model.SelectedZoomId = null;
    }

    /// <summary>
    /// The segments the project is rendered with, finished for drawing.
    ///
    /// A hand-edited story is one segment per edit, each framing is where *its*
    /// marker points, and the two hand-set numbers - how long one framing holds
    /// and how often a glide updates it - take their own places.  The rule's
    /// opening WAIT comes from the same settings `ZoomPlanner.Automatic` applies
    /// in the same place, so a hand-drawn framing that starts where an automatic
    /// one would have held the moment does not fire at the first frame of the
    /// video, already zoomed into the corner the start button sits in.
    /// </summary>
    public static List<ZoomSegment> ZoomSegments(this EditorModel model)
    {
        ProjectStyle style = model.Style;
        if (style.Zooms is null)
            return model.AutomaticSegments();

        var edits = new EditMap(style.Edits, model.Project.Duration);
        var cursor = new CursorTrack(model.Log, model.Project.Duration, CursorTrack.StiffnessFor(style.CursorSmoothing));
        // Only clicks that fall inside the kept footage can drive a framing.
        ZoomSettings settings = ZoomSettingsFor(model);
        // A zoom's own depth is halved where the settings' is, as the renderer plans it.
        List<ZoomEdit> zooms = Halves(model) ? [.. style.Zooms.Select(z => z with { Depth = z.Depth is { } d ? 1 + (d - 1) * 0.5 : null })] : style.Zooms;
        return ZoomPlanner.Segments(zooms, model.Log.Clicks.Where(c => edits.Contains(c.Time)),
            t => cursor.Position(t), model.Project.Duration, settings);
    }

    /// <summary>
    /// How far one framing reaches for a screen shown *inside* an already
    /// magnified picture.  Such a screen reaches half as deep, and the screen
    /// has to be small before it is one: on a 1:1 canvas there is no stack at
    /// all, and on a wallpaper the desktop itself is the picture.
    /// </summary>
    static ZoomSettings ZoomSettingsFor(EditorModel model)
    {
        ProjectStyle style = model.Style;
        ZoomSettings settings = style.ZoomSettings;

        // When there is no magnified stack, the user's settings apply unchanged.
        if (!Halves(model))
            return settings;
        // The extra depth is halved, so a depth of 2 becomes 1.5, and a depth of 1 stays 1.
        return settings with { Depth = 1 + (style.ZoomDepth - 1) * 0.5 };
    }

    /// <summary>Whether the screen stands inside a magnified picture, where zooms reach half as deep.</summary>
    static bool Halves(EditorModel model)
    {
        SizeD frame = model.PreviewFrame;
        SizeD screen = new CanvasLayout(frame, model.Project.PixelSize, model.Style.Padding).ScreenRect.Size;
        return Framing.BaseScaleFor(screen, frame) is not null;
    }

    static ZoomSegment? SegmentOf(EditorModel model, ZoomEdit zoom)
        => model.ZoomSegments().FirstOrDefault(s => Math.Abs(s.ZoomInStart - Math.Max(zoom.Start, 0)) < 0.001);

    /// <summary>
    /// A hand-set focus wins. Otherwise the focus is where the segment lands once it has zoomed in,
    /// and with no segment it is the centre.
    /// </summary>
    public static FocusPoint ZoomFocus(this EditorModel model, ZoomEdit zoom)
        => zoom.Focus ?? (SegmentOf(model, zoom) is { } segment
            ? segment.FocusAt(segment.ZoomInEnd, settle: 0)
            : FocusPoint.Center);

    /// <summary>
    /// The scale this zoom holds at its deepest moment - what the marker draws,
    /// and what "Apply level to all" copies across.  Read from the placement the
    /// renderer builds, so an edited zoom shows the scale it will render at; a
    /// zoom with no placement yet reads its own level, halved on a small screen.
    /// </summary>
    public static double ZoomScale(this EditorModel model, ZoomEdit zoom)
    {
        if (SegmentOf(model, zoom) is { } segment)
            return segment.Scale;
        // This applies the same halving as ZoomSettingsFor, so a level of 2.4 reads 1.7 on a small
        // screen.
        double depth = zoom.Depth ?? model.Style.ZoomDepth;
        return Halves(model) ? 1 + (depth - 1) * 0.5 : depth;
    }

    /// <summary>
    /// The crop a framing asks for, as the preview's two sliders receive it.
    /// One conversion for every place the crop is drawn, so the marker and the
    /// player can never frame two different rectangles.
    /// </summary>
    public static RectD ZoomView(this EditorModel model, FocusPoint focus, double scale)
    {
        ProjectStyle style = model.Style;
        SizeD frame = model.PreviewFrame;
        var layout = new CanvasLayout(frame, model.Project.PixelSize, style.Padding);
        // A scale below 1 would ask for a crop larger than the frame.
        scale = Math.Max(scale, 1);
        PointD center = layout.CameraCenter(focus, scale);
        double width = frame.Width / scale, height = frame.Height / scale;
        RectD r = layout.ScreenRect;
        // The crop is given as fractions of the screen rectangle. At scale 2, a 1920×1080 frame
        // crops 960×540, which is a width of 0.6 on a screen 1600 wide.
        return new RectD((center.X - width / 2 - r.MinX) / r.Width, (center.Y - height / 2 - r.MinY) / r.Height,
            width / r.Width, height / r.Height);
    }

    /// <summary>
    /// The deepest moment is the end of the zoom-in, capped at half the zoom's length. With a 0.6
    /// transition, a zoom 0.8 long peaks 0.4 after its start.
    /// </summary>
    public static double ZoomMoment(this EditorModel model, ZoomEdit zoom)
        => zoom.Start + Math.Min(model.Style.ZoomSettings.Transition, (zoom.End - zoom.Start) / 2);

    public static void SelectText(this EditorModel model, Guid? id)
    {
        model.SelectedItemId = id;
        if (id is not { } actual || model.Style.Texts.FirstOrDefault(t => t.Id == actual) is not { } text)
            return;
        double arrived = TextAnimator.Arrival(text);
        double asked = model.SourceTime;
        // The playhead moves only if the text has not yet arrived or is in its last 0.35 seconds.
        // It lands 0.3 after arrival, but no later than the midpoint, so a short text is still on
        // screen.
        if (asked < text.Start + arrived || asked > text.End - 0.35)
            model.ShowMoment(Math.Min(text.Start + arrived + 0.3, (text.Start + text.End) / 2));
    }

    public static void SelectCallout(this EditorModel model, Guid? id)
    {
        model.SelectedItemId = id;
        if (id is not { } actual || model.Style.Callouts.FirstOrDefault(c => c.Id == actual) is not { } callout)
            return;
        // An element the video has not reached yet has an empty thumbnail frame:
        // the renderer clamps the source into the video, so an element drawn
        // before its own start holds the very first frame.  Show the element at
        // its entrance - the instant it is actually in the footage - so the
        // inspector is never showing a picture of somewhere else, and a tail
        // handle chosen up front is reachable without a guess.
        if (!callout.IsActive(model.SourceTime))
            model.ShowMoment(Math.Min(callout.Start + CalloutAnimator.Arrival + 0.2, callout.End));
    }

    /// <summary>
    /// Move the preview to a source moment the user asked to see - an item
    /// selected in a list, whose frame is empty if the playhead stays where the
    /// user happens to be.  Stops first, both for sanity and because the player
    /// would otherwise pull the playhead away on the next tick.
    /// </summary>
    public static void ShowMoment(this EditorModel model, double source)
    {
        if (model.IsPlaying) model.TogglePlayback();
        model.SeekSource(source);
    }

    /// <summary>
    /// The number the next step badge should carry: one more than the highest
    /// in use, so a badge numbered 3 in between is never handed out twice and
    /// the list keeps counting up as it is built.
    /// </summary>
    public static int NextCalloutNumber(this EditorModel model)
        => model.Style.Callouts
            .Where(c => c.Kind == CalloutKind.NumberBadge)
            .Select(c => int.TryParse(c.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// The same item as a different kind, carried over as far as the two
    /// technically go.  Colour is carried only between kinds that have one;
    /// an area meeting a point keeps its position, and changing a number back into
    /// a badge picks the next number in use.
    /// </summary>
    public static Callout ChangingKind(this EditorModel model, Callout old, CalloutKind kind)
    {
        double duration = model.Project.Duration;
        // Identity, timing and entrance carry over. The number passed in is counted with the old
        // callout still in the list.
        var converted = Callout.New(kind, old.Start, duration, model.NextCalloutNumber()) with
        {
            Id = old.Id,
            Start = old.Start,
            End = old.End,
            Entrance = old.Entrance
        };
        if (CalloutKinds.HasColor(kind) && CalloutKinds.HasColor(old.Kind))
            converted.Color = old.Color;

        RectD rect = old.Area;
        // An arrow turned into an area keeps its two points as the area's corners.
        if (CalloutKinds.IsArea(kind) && (CalloutKinds.IsArea(old.Kind) || old.Kind == CalloutKind.Arrow))
        {
            converted.A = old.A;
            converted.B = old.B;
        }
        else if (kind == CalloutKind.Arrow && CalloutKinds.IsArea(old.Kind))
        {
            // The arrow's head sits on the area's lower-left corner, and its tail sits 0.08
            // further out below and to the left.
            converted.A = new FocusPoint(rect.MinX - 0.08, rect.MaxY + 0.08);
            converted.B = new FocusPoint(rect.MinX, rect.MaxY);
        }
        else if (CalloutKinds.IsPoint(kind))
            converted.A = CalloutKinds.IsPoint(old.Kind) ? old.A! : new FocusPoint(rect.MidX, rect.MidY);
        // Normalising last brings every carried value into the project's duration.
        return converted.Normalized(duration);
    }

    // How much of a card shows at a moment of output.  The two wallpapers are
    // shown for their whole time; every transition between this and a clip is
    // the renderer's fade, so the preview and the file cannot disagree about it.
    public static bool IsShowingCard(this EditorModel model, CardRole role)
    {
        EditMap edits = model.Edits;
        // A card of zero length never shows. The introduction ends just before the video starts,
        // and the outro starts at the video's end itself.
        return role == CardRole.Introduction
            ? edits.Intro > 0 && model.OutputTime < edits.VideoStart
            : edits.Outro > 0 && model.OutputTime >= edits.VideoEnd;
    }

    public static void PreviewCard(this EditorModel model, CardRole role)
    {
        EditMap edits = model.Edits;
        // The introduction is previewed 1.6 in, or three quarters through a shorter card, so a
        // 2-second card shows at 1.5. The outro is shown 1.6 after the video ends, kept 0.05
        // inside the output.
        double? moment = role == CardRole.Introduction
            ? edits.Intro > 0 ? Math.Min(1.6, edits.Intro * 0.75) : null
            : edits.Outro > 0 ? Math.Min(edits.VideoEnd + 1.6, edits.Duration - 0.05) : null;
        if (moment is not { } actual) return;
        if (model.IsPlaying) model.TogglePlayback();
        model.Seek(actual);
    }

    /// <summary>
    /// One chapter where a text moment starts - the title is its own first line,
    /// which for the released tutorials is the chapter name the viewer saw.  The
    /// first one replaces whatever was there, because chapters are a list and not
    /// a set the user can add to one entry at a time.
    /// </summary>
    public static void MakeChaptersFromTexts(this EditorModel model)
    {
        // Only the first line of each text becomes the title, and chapters are sorted by time.
        // With no texts, the existing chapters are left untouched.
        var chapters = model.Style.Texts.Select(t => new Chapter { Time = t.Start, Title = t.Text.Split('\n')[0].Trim() }).OrderBy(c => c.Time).ToList();
        if (chapters.Count == 0)
            return;
        model.Change(style => style.Chapters = chapters);
    }

    /// <summary>
    /// YouTube's own rules, checked against the moments the chapters will actually
    /// be written at - a cut before the first chapter opens the file and would
    /// leave a video with no chapters even though the timeline was made correctly.
    /// </summary>
    public static string? ChapterProblem(this EditorModel model)
    {
        // The chapters are mapped through the cuts first, so the check sees the times the file
        // will carry.
        var moments = Chapters.OutputChapters(model.Style.Chapters, model.Edits);
        return Chapters.YouTubeProblem(moments, model.OutputDuration);
    }

    public static void UpdateCaption(this EditorModel model, Guid id, string text, string? coalesce = null)
        => model.Change(style => style.Captions = style.Captions
            .Select(c => c.Id == id ? c with { Text = text } : c).ToList(), coalesce);

    public static void RemoveCaption(this EditorModel model, Guid id)
        => model.Change(style => style.Captions.RemoveAll(c => c.Id == id));

    /// <summary>
    /// Writes the voice-over as a .srt beside the project.  This is the whole
    /// point of keeping the transcript editable: the text the renderer burns in
    /// is also exactly what a platform wants uploaded, translated, or read by
    /// assistive technology, and none of that needs Studio to be installed.
    /// Returns the path the file was placed at.
    /// </summary>
    public static string ExportCaptions(this EditorModel model, string folder)
    {
        string text = SubRip.Text(model.Style.Captions, model.Edits);
        // The one write that cannot be atomic across machines: it goes to
        // different devices.  Staged, then placed - so a folder named on the
        // command line lands in that folder, and a full one tells the user.
        string staged = Path.Combine(StorageLocations.StagingFolder, Guid.NewGuid().ToString("N") + ".srt");
        // UTF-8 is written without a byte order mark.
        File.WriteAllText(staged, text, new UTF8Encoding(false));
        try { return ProjectStore.Place(staged, model.ExportName, "srt", folder); }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }

    // ----- Logo and wallpaper -----

    /// <summary>
    /// The logo is stored as a ready PNG, not as a link to the user's picture -
    /// the project has to still open on a machine that has none of their files.
    /// </summary>
    public static void SetLogo(this EditorModel model, string picture)
    {
        // Orientation before resizing: a phone's logo is stored sideways and must
        // not stamp sideways onto the video, and the stored PNG loses its tags.
        string? name;
        // When ReadUpright returns null, the user gets the unreadable-picture message as an
        // InvalidDataException.
        using (var loaded = Pictures.ReadImage(picture, 1024) ?? throw new InvalidDataException(Strings.Inspector_PictureUnreadable))
        {
            // Each logo gets a fresh name, so writing a new one never overwrites the file an
            // earlier step refers to.
            name = "logo-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
            Pictures.WritePng(loaded, Path.Combine(model.Folder, name));
            // The file is written before the style points at it. Other logo settings are kept and
            // only the file changes.
            model.Change(style => style.Logo = (style.Logo ?? new ProjectLogo()) with { File = name });
        }
    }

    public static void RemoveLogo(this EditorModel model)
        => model.Change(style => style.Logo = null);

    /// <summary>
    /// The wallpaper is fitted once, here, rather than every frame at export:
    /// the picture is read upright at a bounded size and stored as a JPEG in the
    /// project folder, so the project still opens on a machine without the
    /// user's files.
    /// </summary>
    public static void SetWallpaper(this EditorModel model, string picture)
    {
        string name;
        using (var loaded = Pictures.ReadImage(picture, 3840) ?? throw new InvalidDataException(Strings.Inspector_PictureUnreadable))
        {
            name = "wallpaper-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".jpg";
            Pictures.WriteJpeg(loaded, Path.Combine(model.Folder, name), 90);
            // Setting a wallpaper also switches the background to it, in the same undo step.
            model.Change(style => { style.Wallpaper = name; style.BackgroundKind = BackgroundKind.ImageFile; });
        }
    }

    public static void RemoveWallpaper(this EditorModel model)
        => model.Change(style =>
        {
            style.Wallpaper = null;
            // Another background kind the user chose stays. Only a background left pointing at the
            // removed picture falls back.
            if (style.BackgroundKind == BackgroundKind.ImageFile)
                style.BackgroundKind = BackgroundKind.Gradient;
        });

    /// <summary>
    /// One brand click, and it means the whole surface: the caption backing, the
    /// wallpaper's plainer end, and the ring a recording leaves behind are all
    /// the one accent.  Doing the conversions in a second step would let undo
    /// and redo split them, which is exactly the disagreement this exists to
    /// stop.  Opaque, because the caption backing is filled and the ring is the
    /// style's own half-transparent field layered again on top.
    /// </summary>
    public static void UseBrandColor(this EditorModel model, Rgba color)
        => model.Change(style =>
        {
            style.BackgroundKind = BackgroundKind.SolidColor;
            style.Color = color with { Alpha = 1 };
            style.CaptionHighlight = color with { Alpha = 1 };
            // The halo keeps the brand hue at 0.45 alpha.
            style.CursorHaloColor = color with { Alpha = 0.45 };
        });

    /// <summary>
    /// One frame of the source at a position, as WPF pixels, without turning
    /// the style's leader background off - which is what an export frame is.
    /// </summary>
    public static Task<System.Windows.Media.Imaging.BitmapSource?> RawFrameAsync(this EditorModel model, double time, int maximumSide = 1600)
    {
        string path = ProjectStore.VideoPath(model.Folder);
        // Decoding runs off the UI thread, and the frozen bitmap can then be handed back to it.
        return Task.Run(() =>
        {
            try
            {
                using var source = new FrameSource(path);
                VideoFrame? frame = source.FrameAt(time);
                if (frame is null) return null;
                // Stride can exceed width times four, so the whole stride is copied for every row.
                var bytes = new byte[frame.Stride * frame.Height];
                System.Buffer.BlockCopy(frame.Pixels, 0, bytes, 0, bytes.Length);
                var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr32, null, bytes, frame.Stride);
                // A thumbnail, not the source: 3840 pixels of scrolled code in a
                // 28-pixel tile was the one remaining way to read my own password
                // here.  1600px is still enough to tell a zoom region apart.
                double ratio = Math.Min(1, (double)maximumSide / Math.Max(frame.Width, frame.Height));
                if (ratio < 1)
                    bitmap = new System.Windows.Media.Imaging.TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(ratio, ratio));
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SharpGen.Runtime.SharpGenException)
            {
                Log.Write(ex);
                return null;
            }
        });
    }
}
