namespace TorveTra.Media.Rendering;

using TorveTra.Model;
using TorveTra.Projects;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Project = TorveTra.Projects.Project;

/// <summary>
/// Everything a render needs, computed once and shared by the preview and the export:
/// which moments survive the edits, how the camera moves, and how the different
/// streams line up in time.
/// </summary>
public sealed class RenderPlan
{
    /// <summary>
    /// How long the camera takes to fade out and back in around a quiet span, in seconds.
    /// </summary>
    public const double CameraFade = 0.3;

    /// <summary>The theme this render is drawn with — a snapshot, so a slider drag renders this version.</summary>
    public required ProjectStyle Style { get; init; }
    /// <summary>
    /// Make never leaves this at zero or below. It falls back to 1.
    /// </summary>
    public double RecordingScale { get; init; } = 1;
    public required CameraTrack Camera { get; init; }
    public int FrameRate { get; init; } = 60;
    /// <summary>How each recorded cursor shape was drawn, keyed by its index in the log.</summary>
    public IReadOnlyDictionary<int, CursorArtwork> CursorShapes { get; init; } = new Dictionary<int, CursorArtwork>();
    public CursorTrack? Cursor { get; init; }
    /// <summary>The recording's size in pixels.</summary>
    public SizeD RecordingSize { get; init; }
    public RenderPurpose Purpose { get; init; }
    public IReadOnlyList<ShortcutPress> Shortcuts { get; init; } = [];
    /// <summary>The clicks the edits keep, and when the cursor took each recorded shape.</summary>
    public IReadOnlyList<Click> Clicks { get; init; } = [];
    public IReadOnlyList<CursorShapeChange> ShapeChanges { get; init; } = [];
    public required EditMap Edits { get; init; }
    /// <summary>
    /// Where the camera sits in the finished image.
    /// </summary>
    public CameraPlacement CameraPlacement { get; init; } = CameraPlacement.Fixed(new CameraPlacement.Place(TextHorizontal.Right, TextVertical.Bottom));
    public IReadOnlyList<TransitionWindow> Transitions { get; init; } = [];
    /// <summary>
    /// The camera's moments, normalized over the recording.
    /// Empty when the recording has no camera.
    /// </summary>
    public IReadOnlyList<CameraMoment> CameraMoments { get; init; } = [];
    public string? CameraVideoPath { get; init; }
    /// <summary>
    /// Seconds added to a source time to reach the camera video's clock. Zero when the project has
    /// none.
    /// </summary>
    public double CameraLead { get; init; }
    /// <summary>The opening and closing title cards, if any.</summary>
    public TitleCardContent? Intro { get; init; }
    public TitleCardContent? Outro { get; init; }
    /// <summary>The logo file in the project folder. Null when no logo is chosen or the file is missing.</summary>
    public string? LogoPath { get; init; }
    public string? WallpaperPath { get; init; }

    public bool HasCamera => CameraVideoPath is not null;

    /// <summary>
    /// Clones the style first, so later changes to the caller's style leave this plan as it was.
    /// </summary>
    public static RenderPlan Make(Project project, PointerLog log,
        ProjectStyle style, string? projectFolder = null,
        RenderPurpose purpose = RenderPurpose.Preview, int frameRate = 60, RenderCache? cache = null,
        FrameShape? version = null)
    {
        // Everything below reads the style. A copy that can keep changing under a render is
        // not a snapshot of anything, so this owns one of its own.
        style = style.Clone();
        // Path.GetFileName returns an empty string for a path ending in a separator, so trailing
        // separators are trimmed first. Without a folder, the project name stands in.
        string name = projectFolder is null ? project.Name : Path.GetFileName(projectFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        TitleCardContent? intro = style.Intro.Content(CardRole.Introduction, name), outro = style.Outro.Content(CardRole.Outro, name);
        var edits = new EditMap(style.Edits, project.Duration,
            intro?.Length ?? 0, outro?.Length ?? 0);
        // Clicks in cut-away moments are dropped so no zoom is planned around them.
        var clicks = log.Clicks.Where(c => edits.Contains(c.Time)).ToList();
        var screenSize = style.FrameSize(version);
        var screenRect = new CanvasLayout(screenSize, project.PixelSize, style.Padding).ScreenRect;
        // A null base scale means the frame is not fitted. Only the fitted case halves zoom depth,
        // both here and for hand-edited zooms.
        double? baseScale = Framing.BaseScaleFor(screenRect.Size, screenSize);
        // When the frame is fitted, zooms go half as deep.
        var zoomSettings = baseScale is null ? style.ZoomSettings : style.ZoomSettings with
        {
            Depth = 1 + (style.ZoomDepth - 1) * 0.5
        };
        var cursor = Track(CursorTrack.StiffnessFor(style.CursorSmoothing), log, project.Duration, cache);

        // A plan the user has edited is used as it stands; otherwise one is planned from the clicks.
        IReadOnlyList<ZoomSegment> segments = style.Zooms is { } chosen
            ? ZoomPlanner.Segments([.. chosen.Select(zoom => zoom with
                {
                    Depth = baseScale is null
                        ? zoom.Depth ?? style.ZoomDepth
                        : 1 + ((zoom.Depth ?? style.ZoomDepth) - 1) * 0.5
                })],
                clicks, cursor.Position, project.Duration, zoomSettings)
            : style.AutoZoom ? ZoomPlanner.Plan(clicks, project.Duration, zoomSettings)
                : [];
        Framing? framing = null;
        if (baseScale is double still)
        {
            var track = Track(null, log, project.Duration, cache);
            var fit = new RenderCache.ReframeInputs(
                Framing.WindowFor(screenRect.Size, screenSize, still),
                project.Duration, track,
                style.FrameKeyframes, style.FrameFollows);
            // The path is built only when there is no cache or it has no match.
            var path = cache?.Reframe(fit) ?? new ReframePath(fit.Window, project.Duration, track.Position,
                style.FrameKeyframes, style.FrameFollows);
            cache?.Remember(path, fit);
            framing = new Framing(still, path);
        }

        var motion = new CameraTrack(segments, style.ZoomEffect, style.EffectStrength, framing);
        // There is a camera video only with a folder, a recorded lead and the file on disk.
        // Otherwise HasCamera is false and CameraMoments stays empty.
        string? cameraVideoPath = projectFolder is not null && project.CameraLead is not null
            && File.Exists(ProjectStore.CameraPath(projectFolder))
                ? ProjectStore.CameraPath(projectFolder)
                : null;

        // When asked to, the camera moves out of the way of what is on screen.
        var placement = CameraPlacement.Fixed(new CameraPlacement.Place(style));
        // Without all three conditions, the camera stays at the style's fixed place.
        if (style.ShowCamera && style.CameraAutoMove && cameraVideoPath is not null)
        {
            var inputs = new RenderCache.PlacementInputs(motion, style.CursorSmoothing, style.ShowCursor,
                style.CameraSize, style.CameraShape, new CameraPlacement.Place(style),
                style.Padding, screenSize, project.Duration);
            if (cache?.Placement(inputs) is { } cached)
                placement = cached;
            else
            {
                double resting = framing?.BaseScale ?? 1;
                placement = CameraPlacement.Plan(style, screenSize, project.Duration, time =>
                {
                    // Where the cursor and a zoomed-in focus sit in the output, so the camera
                    // keeps out of their way.
                    var state = motion.State(time);
                    var layout = new CanvasLayout(screenSize, project.PixelSize, style.Padding);
                    var occupied = new List<PointD>();
                    if (style.ShowCursor && cursor.Position(time) is { } cursorPosition)
                        occupied.Add(layout.OutputPoint(cursorPosition, state));
                    // A zoomed-in focus only counts once the scale is over 5% past the resting
                    // scale. A resting scale of 0.8 needs more than 0.84.
                    if (state.Scale > resting * 1.05)
                        occupied.Add(layout.OutputPoint(state.Focus, state));
                    return occupied;
                });
                cache?.Remember(placement, inputs);
            }
        }

        // Without a project folder, no cursor shapes are drawn.
        var cursorShapes = new Dictionary<int, CursorArtwork>();
        if (projectFolder is not null)
            cursorShapes = cache?.Artwork(projectFolder) ?? Loaded();

        return new RenderPlan
        {
            Style = style,
            Camera = motion,
            Cursor = cursor,
            RecordingScale = project.Scale > 0 ? project.Scale : 1,
            RecordingSize = project.PixelSize,
            Purpose = purpose,
            FrameRate = frameRate,
            CursorShapes = cursorShapes,
            Edits = edits,
            CameraVideoPath = cameraVideoPath,
            CameraLead = project.CameraLead ?? 0,
            CameraPlacement = placement,
            Shortcuts = style.ShowShortcuts
                ? [.. log.Shortcuts.Where(s => edits.Contains(s.Time))]
                : [],
            Clicks = clicks, ShapeChanges = log.ShapeChanges,
            Intro = intro,
            Outro = outro,
            Transitions = TransitionWindow.Plan(edits, style.Transition),
            CameraMoments = cameraVideoPath is null ? [] : CameraMoment.Normalized(style.CameraMoments, project.Duration),
            LogoPath = Attached(style.Logo?.File), WallpaperPath = style.BackgroundKind == BackgroundKind.ImageFile ? Attached(style.Wallpaper) : null,
        };

        // The cursor shapes saved with the recording, loaded once and handed to the cache.
        Dictionary<int, CursorArtwork> Loaded()
        {
            var values = new Dictionary<int, CursorArtwork>();
            // Keys are indices into log.Shapes. Shapes that fail to load are skipped and leave
            // gaps in the keys.
            for (int i = 0; i < log.Shapes.Count; i++)
                if (CursorArtwork.Recorded(log.Shapes[i], projectFolder) is { } artwork) values[i] = artwork;
            cache?.Remember(values, projectFolder);
            return values;
        }

        // Null when there is no file name or folder, or the file is missing.
        string? Attached(string? file) => file is null || projectFolder is null
            || !File.Exists(Path.Combine(projectFolder, file)) ? null : Path.Combine(projectFolder, file);
    }

    static CursorTrack Track(double? stiffness, PointerLog log, double duration, RenderCache? cache)
    {
        // The cache keeps one track per stiffness, so the smoothed and unsmoothed tracks don't
        // overwrite each other.
        if (cache?.CursorTrack(stiffness) is { } cached) return cached;
        var track = new CursorTrack(log, duration, stiffness);
        cache?.Remember(track, stiffness);
        return track;
    }

    /// <summary>The transition playing at an output time, if any.</summary>
    public TransitionWindow? TransitionAt(double output)
        => Transitions.FirstOrDefault(t => t.Contains(output));

    /// <summary>
    /// How much of the camera shows at an output time: none inside a quiet span
    /// (<see cref="EditMap.QuietSpans"/>), fading back in over <see cref="CameraFade"/> on either side.
    /// </summary>
    public double CameraPresence(double output)
    {
        double presence = 1;
        foreach (var (start, end) in Edits.QuietSpans)
        {
            // Inside any quiet span the camera is fully hidden, whatever the other spans give.
            if (output >= start && output <= end) return 0;
            // Distance to the nearer edge of this span, before it or after it.
            double distance = output < start ? start - output : output - end;
            // The closest quiet span wins. Presence starts at 1 and only goes down. At 0.15 s from
            // an edge, Smoother gets 0.15 / 0.3 = 0.5.
            presence = System.Math.Min(presence, Easing.Smoother(distance / CameraFade));
        }

        return presence;
    }

    /// <summary>
    /// Where the closing transition starts, or the end of the video when there is none.
    /// </summary>
    public double OutroStart
        => Transitions.LastOrDefault(t => t.Kind == TransitionWindow.Kinds.Outro)?.Start
            ?? Edits.VideoEnd;

    /// <summary>
    /// A source instant's place on the camera video's own clock, which starts before the
    /// recording it belongs to. (<see cref="ProjectStore.CameraPath"/>.)
    /// </summary>
    public double CameraTime(double source) => source + CameraLead;
}
