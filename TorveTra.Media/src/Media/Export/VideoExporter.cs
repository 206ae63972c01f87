/*
 * Turns a project into a single video file. ExportSettings derives size, frame rate, codec and bit
 * rate from the project style. Export renders each frame through the composer into one reused BGRA
 * bitmap, passes it to the writer with a 100 ns timestamp, and interleaves mixed stereo audio
 * between frames so the sound stays up to a second ahead.
 */
namespace TorveTra.Media.Export;

using TorveTra.Media.Audio;
using TorveTra.Media.Playback;
using TorveTra.Media.Video;
using TorveTra.Model;
using SkiaSharp;

public sealed record ExportSettings(int Width, int Height, int FrameRate, VideoCodec Codec, int BitRate)
{
    public static ExportSettings For(ProjectStyle style, FrameShape? shape = null)
    {
        // An explicit shape overrides the style's own, and both size and bit rate come from this
        // adjusted output.
        var output = style.ResolvedOutput with { Shape = shape ?? style.OwnShape };
        var size = OutputChoices.Size(output);
        int frameRate = style.ResolvedFrameRate;
        var codec = style.ResolvedCodec;
        return new((int)size.Width, (int)size.Height, frameRate, codec,
            ExportQuality.BitRate(output, codec, frameRate));
    }
}

public static class VideoExporter
{
    /// <summary>
    /// One pass: the composer's predicted frames go to the encoder and the mixer's bytes go to the
    /// same encoder. There is no intermediate picture, timeline or audio file.
    /// </summary>
    public static void Export(PlayerSources sources, IFrameComposer composer, ExportSettings settings, string path,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        double duration = composer.Duration;
        // The small subtraction stops a float product just above a whole number from adding a
        // frame, so 10 s at 30 fps gives 300; at least one frame is written even for zero
        // duration.
        int totalFrames = Math.Max(1, (int)Math.Ceiling(duration * settings.FrameRate - 1e-6));
        using var mixer = new AudioMixer(composer.Edits, sources.Sounds);

        using var frames = new MediaFrames(sources);
        // The audio bit rate is set only when the mixer has sound, and is null otherwise.
        using var output = VideoWriter.Create(path, new VideoWriterSettings(settings.Width, settings.Height,
            settings.FrameRate, settings.BitRate, settings.Codec)
        { AudioBitRate = mixer.HasSound ? 192_000 : null }, FrameInput.Bgra, null);

        // Bgra8888 premultiplied matches FrameInput.Bgra, and this single bitmap is overwritten
        // for every frame.
        using var bitmap = new SKBitmap(new SKImageInfo(settings.Width, settings.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        double read = 0;
        // Two channels interleaved, one second each pass.
        var floats = new float[AudioFileWriter.SampleRate * 2];
        var pcm = new short[floats.Length];
        for (int index = 0; index < totalFrames; index++)
        {
            cancel.ThrowIfCancellationRequested();
            double time = index / (double)settings.FrameRate;
            composer.Render(bitmap, time, frames, export: true);
            output.WriteFrame(bitmap.GetPixelSpan(), bitmap.RowBytes,
                (long)Math.Round(time * 10_000_000));

            // Sound is kept up to a second ahead of this frame.
            while (mixer.HasSound && read < Math.Min(duration, time + 1))
            {
                // The last block is shortened to whatever remains of the duration, the count is
                // doubled for two channels, and a count of zero or less ends the loop.
                int samples = (int)Math.Round(Math.Min(1, duration - read) * AudioFileWriter.SampleRate) * 2;
                if (samples <= 0) break;
                mixer.Read(read, floats.AsSpan(0, samples));
                for (int i = 0; i < samples; i++)
                    pcm[i] = AudioFileWriter.ToShort(floats[i]);
                output.WriteAudio(pcm.AsSpan(0, samples), (long)Math.Round(read * 10_000_000));
                // read advances by the seconds actually converted, so the next audio timestamp
                // follows on directly.
                read += samples / 2.0 / AudioFileWriter.SampleRate;
            }
            progress?.Report((index + 1) / (double)totalFrames);
        }
        // Finish runs only after the last frame and its audio; a cancellation throws before it is
        // reached.
        output.Finish();
    }
}
