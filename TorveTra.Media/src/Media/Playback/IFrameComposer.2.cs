using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// Draws the output frame of an edit – shared by the preview and the export.
/// </summary>
public interface IFrameComposer
{
    double Duration { get; }
    EditMap Edits { get; }

    void Draw(SKCanvas canvas, SKSizeI size, double output, IFrameProvider frames, bool export);

    /// <summary>The picture at <paramref name="output"/> – from black, as both the preview and the
    /// export show it.</summary>
    public void Render(SKBitmap target, double output, IFrameProvider frames, bool export)
    {
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.Black);
        // Drawing always starts from black, so preview and export agree on uncovered areas.
        Draw(canvas, new(target.Width, target.Height), output, frames, export);
    }
}
