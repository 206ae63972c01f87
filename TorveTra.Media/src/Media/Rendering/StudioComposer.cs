using TorveTra.Media.Playback;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// The studio composer: the editing project's renderer, now also the
/// timeline's. One editing frame at an output frame; the timeline
/// transition's frozen source or the footage's shown frame; the renderer
/// style's own design; the canvas's animated output through the miniplayer's
/// export crop.
/// </summary>
public sealed class StudioComposer : IFrameComposer
{
    /// <summary>
    /// The plan has no readonly modifier, but nothing shown reassigns it.
    /// </summary>
    private RenderPlan plan;
    private readonly FrameRenderer renderer;

    public StudioComposer(RenderPlan plan, FrameRenderer renderer)
    {
        this.plan = plan;
        this.renderer = renderer;
    }

    /// <summary>The plan this composer renders.</summary>
    public RenderPlan Plan => plan;

    public double Duration => plan.Edits.Duration;

    public EditMap Edits => plan.Edits;

    public void Draw(SKCanvas canvas, SKSizeI size, double output, IFrameProvider frames, bool export)
    {
        // Draw and Render fetch the same three frames, so preview and pixmap output match.
        var (recorded, camera, heldFresh) = Frames(output, frames);
        this.renderer.Draw(canvas, size, output, recorded, camera, heldFresh, this.plan);
    }

    /// <summary>The manual constructor's own pixmap — same frames, same style.</summary>
    public void Render(SKBitmap target, double output, IFrameProvider frames, bool export)
    {
        var (recorded, camera, heldFresh) = Frames(output, frames);
        using SKPixmap pixels = target.PeekPixels();
        this.renderer.Render(pixels, output, recorded, camera, heldFresh, this.plan);
    }

    private (SKImage recorded, SKImage camera, SKImage heldFresh) Frames(
        double output, IFrameProvider frames)
    {
        // The output time is mapped through the edits to recording time, so cuts and speed changes
        // pick the right footage frame.
        double recordedTime = this.plan.Edits.SourceTime(output);
        SKImage recorded = frames.Recording(recordedTime);
        // Without a camera track no camera frame is fetched, and the renderer receives null.
        SKImage camera = this.plan.HasCamera ? frames.Camera(recordedTime) : null;
        // Only a crossfade transition needs its frozen frame; any other kind, or no transition,
        // passes null.
        SKImage heldFresh =
            this.plan.TransitionAt(output) is { Kind: TransitionWindow.Kinds.Crossfade } transition
                ? frames.Held(transition.FrozenAt) : null;
        return (recorded, camera, heldFresh);
    }
}
