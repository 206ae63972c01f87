/*
 * Turns a project, its pointer log and a style into one fixed description of a render, then
 * answers per-frame questions about time. Make derives things in order: the edit map and the kept
 * clicks, the cursor and camera tracks, the camera video's placement, the cursor artwork and the
 * attachment paths. An optional RenderCache is checked before each costly step and filled after
 * it. Repeated calls that share a cache therefore rebuild only what a setting change affects.
 * CameraPresence, TransitionAt, OutroStart and CameraTime are read from the finished plan while
 * rendering.
 */
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Media.Rendering;

/// <summary>Everything the whole-video pipeline needs: the recording, its tracks, the edits.</summary>
public sealed class RenderPlan
{
    public required ProjectStyle Style { get; init; }
    public required CameraTrack Camera { get; init; }
    public CursorTrack Cursor { get; init; }
    public double RecordingScale { get; init; } = 1;
    public SizeD RecordingSize { get; init; }

    public RenderPurpose Purpose { get; init; }
    public int FrameRate { get; init; } = 60;
    public required EditMap Edits { get; init; }

    public IReadOnlyDictionary<int, CursorArtwork> CursorShapes { get; init; } = new Dictionary<int, CursorArtwork>();
    public string? CameraVideoPath { get; init; }
    public bool HasCamera => CameraVideoPath != null;
    public double CameraLead { get; init; }
    public CameraPlacement CameraPlacement { get; init; } = CameraPlacement.Fixed(new CameraPlacement.Place(TextHorizontal.Right, TextVertical.Bottom));

    public IReadOnlyList<ShortcutPress> Shortcuts { get; init; } = Array.Empty<ShortcutPress>();

    public TitleCardContent? Intro { get; init; }
    public TitleCardContent? Outro { get; init; }
    public IReadOnlyList<TransitionWindow> Transitions { get; init; } = Array.Empty<TransitionWindow>();
    public IReadOnlyList<CameraMoment> CameraMoments { get; init; } = Array.Empty<CameraMoment>();
    public string? LogoPath { get; init; }
    public string? WallpaperPath { get; init; }

    /// <summary>Turns a recording and its style into a plan: edits, cursor and camera tracks, the camera's placement, cursor artwork and attachments.</summary>
    public static RenderPlan Make(Project project, PointerLog log, ProjectStyle style, string? projectFolder = null, RenderPurpose purpose = RenderPurpose.Preview, int frameRate = 60, RenderCache? cache = null)
    {
        // Later steps read and adjust this clone, and the plan stores it, so the caller's style
        // object is not the one handed on.
        style = style.Clone();
        // Trailing separators are trimmed so GetFileName yields the folder's own name; for example
        // "Demo/" gives "Demo" rather than an empty string.
        var name = projectFolder is null ? project.Name : Path.GetFileName(projectFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var intro = style.Intro.Content(CardRole.Intro, name);
        var outro = style.Outro.Content(CardRole.Outro, name);
        // A missing intro or outro counts as zero length in the edit map.
        var edits = new EditMap(style.Edits, project.Duration, intro?.Length ?? 0, outro?.Length ?? 0);
        // Clicks that the edits keep are the only ones that drive zoom planning.
        var clicks = log.Clicks.Where(c => edits.Contains(c.Time)).ToList();
        var output = OutputChoices.Size(style.ResolvedOutput);
        var screen = new CanvasLayout(output, project.PixelSize, style.Padding).ScreenRect.Size;
        var baseScale = Framing.BaseScaleFor(screen, output);
        var zoom = style.ZoomSettings;
        // When a base scale exists, the depth is moved halfway toward 1, so a depth of 3 becomes 1
        // + (3 - 1) * 0.5 = 2. Manual zooms below get the same halving.
        if (baseScale != null) zoom.Depth = 1 + (style.ZoomDepth - 1) * 0.5;
        // Tracks are cached by stiffness, so changing an unrelated setting reuses this one.
        var cursor = Track(CursorTrack.StiffnessFor(style.CursorSmoothing), log, project.Duration, cache);
        // Manual zooms win over AutoZoom, and with neither the plan has no zoom segments.
        var zooms = style.Zooms is { } manual
            ? ZoomPlanner.Segments(manual.Select(z => { var depth = z.Depth ?? style.ZoomDepth; return z with { Depth = baseScale != null ? 1 + (depth - 1) * 0.5 : depth }; }).ToList(), clicks, cursor.Position, project.Duration, zoom)
            : style.AutoZoom ? ZoomPlanner.Plan(clicks, project.Duration, zoom) : [];
        // Letting the camera glide takes its own smoothing — the cursor's wander would travel with it.
        var framing = baseScale is { } bs ? new Framing(bs, Track(2.2, log, project.Duration, cache)) : null;
        var camera = new CameraTrack(zooms, style.ZoomEffect, style.EffectStrength, framing);

        // The face lands wherever the resting anchor is: the moves reason about that corner.
        var cameraPath = projectFolder is not null && project.CameraLead != null && File.Exists(ProjectStore.CameraPath(projectFolder)) ? ProjectStore.CameraPath(projectFolder) : null;
        var placement = CameraPlacement.Fixed(new(style));
        if (style.ShowCamera && style.CameraAutoMove && cameraPath != null)
        {
            var inputs = new RenderCache.PlacementInputs(
                camera, style.CursorSmoothing, style.ShowCursor,
                style.CameraSize, style.CameraShape, new(style), style.Padding, output, project.Duration);
            // A hit needs equal inputs, which compare the camera by its segment values rather than
            // by reference, because this camera object was just rebuilt.
            if (cache?.Placement(inputs) is { } remembered) placement = remembered;
            else
            {
                var layout = new CanvasLayout(output, project.PixelSize, style.Padding);
                double still = framing?.BaseScale ?? 1;   // a camera that holds still has nothing to protect the cursor from
                // The callback gives the output-space points the camera should keep clear of at
                // each time. These are the shown cursor, and the zoom focus once the scale passes
                // 5% above resting. With still = 1, a scale of 1.04 adds no focus point but 1.1
                // does.
                placement = CameraPlacement.Plan(style, output, project.Duration, time =>
                {
                    var state = camera.State(time);   // where it will actually be, not just where it zooms to
                    var keep = new List<PointD>();
                    if (style.ShowCursor && cursor.Position(time) is { } c) keep.Add(layout.OutputPoint(c, state));
                    if (state.Scale > still * 1.05) keep.Add(layout.OutputPoint(state.Focus, state));
                    return keep;
                });
                // A fresh placement is stored under the same inputs so the next equal plan skips
                // planning.
                cache?.Remember(placement, inputs);
            }
        }

        // Without a project folder, the plan carries no cursor artwork.
        var artwork = new Dictionary<int, CursorArtwork>();
        if (projectFolder is not null)
        {
            // The cached artwork is matched on the folder alone, ignoring case.
            if (cache?.Artwork(projectFolder) is { } cached) artwork = cached;
            else
            {
                // Keys are shape indexes in the log, and shapes for which Recorded returns null
                // leave gaps.
                for (int k = 0; k < log.Shapes.Count; k++)
                {
                    var shape = CursorArtwork.Recorded(log.Shapes[k], projectFolder);
                    if (shape != null) artwork[k] = shape;
                }
                cache?.Remember(artwork, projectFolder);
            }
        }

        return new RenderPlan
        {
            Style = style,
            Camera = camera,
            Cursor = cursor,
            RecordingScale = project.Scale > 0 ? project.Scale : 1,
            RecordingSize = project.PixelSize,
            Purpose = purpose,
            FrameRate = frameRate,
            CursorShapes = artwork,
            Edits = edits,
            CameraVideoPath = cameraPath,
            CameraLead = project.CameraLead ?? 0,
            CameraPlacement = placement,
            Shortcuts = !style.ShowShortcuts ? [] : [..log.Shortcuts.Where(s => edits.Contains(s.Time))],
            Intro = intro,
            Outro = outro,
            Transitions = TransitionWindow.Plan(edits, style.Transition),
            CameraMoments = cameraPath == null ? [] : CameraMoment.Normalized(style.CameraMoments, project.Duration),
            LogoPath = ExistingAttachment(style.Logo?.File),
            WallpaperPath = style.BackgroundKind == BackgroundKind.Image ? ExistingAttachment(style.Wallpaper) : null,
        };

        // Attachment names are resolved against the project folder, and the path is returned only
        // if that file exists.
        string? ExistingAttachment(string? file) => file != null && projectFolder != null && File.Exists(Path.Combine(projectFolder, file)) ? Path.Combine(projectFolder, file) : null;
    }

    private static CursorTrack Track(double? stiffness, PointerLog log, double duration, RenderCache? cache)
    {
        // A null stiffness is stored under -1, so all null requests share one track.
        if (cache?.CursorTrack(stiffness) is { } remembered) return remembered;
        var fresh = new CursorTrack(log, duration, stiffness);
        cache?.Remember(fresh, stiffness);
        return fresh;
    }

    // ——— render-time reads ———
    public TransitionWindow? TransitionAt(double output) => Transitions.FirstOrDefault(t => t.Contains(output));

    /// <summary>How far, in seconds, the camera eases in and out at the edges of a quiet span.</summary>
    public const double CameraFade = 0.3;

    /// <summary>
    /// Returns 0 inside any quiet span, ends included. Elsewhere it returns the lowest eased value
    /// of distance / CameraFade over all spans. A time 0.15 s before a span gives Smoother(0.5),
    /// and with no spans the result is 1.
    /// </summary>
    public double CameraPresence(double output)
    {
        double presence = 1;
        foreach (var (from, to) in Edits.QuietSpans)
        {
            if (output >= from && output <= to) return 0;
            double distance = output < from ? from - output : output - to;
            presence = Math.Min(presence, Easing.Smoother(distance / CameraFade));
        }
        return presence;
    }

    /// <summary>
    /// The outro begins at the last boundary transition's start, or at the video end when there is
    /// none.
    /// </summary>
    public double OutroStart => Transitions.LastOrDefault(t => t.Kind == TransitionWindow.Kinds.Boundary)?.Start ?? Edits.VideoEnd;

    /// <summary>Where a recording timestamp lands on the camera's own timeline.</summary>
    public double CameraTime(double source) => source + CameraLead;
}
