using System.Collections.Generic;
using TorveTra.Media.Audio;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// One frame of a moving picture, drawn for one moment of the output.
/// </summary>
public interface IFrameComposer
{
    double Duration { get; }
    EditMap Edits { get; }

    /// <summary>Draws the frame at an output time onto a canvas of the given size.</summary>
    void Draw(SKCanvas canvas, SKSizeI size, double output, IFrameProvider frames, bool export);

    /// <summary>Draws the frame at an output time into a bitmap, over black.</summary>
    void Render(SKBitmap target, double output, IFrameProvider frames, bool export)
    {
        using var canvas = new SKCanvas(target);
        // The frame starts black, so any area Draw leaves empty shows black.
        canvas.Clear(SKColors.Black);
        Draw(canvas, new SKSizeI(target.Width, target.Height), output, frames, export);
    }
}

/// <summary>
/// The readings a show brings — its recording, a camera read at a measured offset from
/// it, and its sound files — in one record for both preview and export.
/// </summary>
public sealed record PlayerSources(
    string Recording,
    string Camera,
    double CameraLead,
    IReadOnlyList<(string Path, double T)> Sound)
{

    /// <summary>
    /// The output's sound when one has been mixed; without it, <see cref="Sounds"/> mixes
    /// the sound files.
    /// </summary>
    public SoundMix Mix { get; init; }

    /// <summary>
    /// Without a Mix, every read calls FromFiles anew.
    /// </summary>
    public SoundMix Sounds => Mix ?? SoundMix.FromFiles(Sound);
}
