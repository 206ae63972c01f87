/*
 * Measures how loud a take is over time. Each recording is opened with AudioFileReader, and for
 * every step of AudioLevels.Step seconds the stereo-averaged samples of all readers are summed
 * into one mono mixdown. The energy of that mixdown becomes one decibel frame through
 * AudioLevels.Decibels. The second overload turns sources into file paths and measures the mix. It
 * also measures the microphone alone, reusing the mix when the microphone is the only file.
 */
using System.Runtime.InteropServices;
using TorveTra.Audio;
using TorveTra.Projects;

namespace TorveTra.Media.Audio;

/// <summary>
/// The level curves the waveform shows — measured off a take's recordings, mixed down, in
/// 50 ms steps.
/// </summary>
public static class AudioAnalyzer
{
    public static AudioLevels? Measure(IReadOnlyList<string> paths,
        CancellationToken cancel = default)
    {
        var readers = new List<AudioFileReader>();
        try
        {
            foreach (var path in paths)
            {
                // A missing file is skipped silently, like one that fails to open.
                if (!File.Exists(path)) continue;
                // A file that cannot be opened is left out.
                try { readers.Add(new AudioFileReader(path)); }
                catch (Exception e) when (e is SharpGen.Runtime.SharpGenException
                                              or COMException) { }
            }
            // Null means nothing could be opened.
            if (readers.Count == 0) return null;

            // Step in frames: with a Step of 0.05 this is 2400 frames, and the buffer holds 4800
            // interleaved floats.
            var step = (int)Math.Round(AudioLevels.Step * AudioFileWriter.SampleRate);
            var buffer = new float[step * AudioFileWriter.Channels];
            var mixdown = new float[step];
            var frames = new List<float>();
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                Array.Clear(mixdown);
                var longest = 0;
                foreach (var reader in readers)
                {
                    // Read counts floats, so dividing by the channel count gives frames.
                    var got = reader.Read(buffer) / AudioFileWriter.Channels;
                    for (var i = 0; i < got; i++)
                        mixdown[i] += (buffer[2 * i] + buffer[2 * i + 1]) / 2;
                    longest = Math.Max(longest, got);
                }
                if (longest == 0) break;
                double energy = 0;
                // Energy is taken over the longest reader's frames only, so the zeros past the end
                // of a short final step do not dilute it.
                for (var i = 0; i < longest; i++) energy += (double)mixdown[i] * mixdown[i];
                frames.Add(AudioLevels.Decibels(energy, longest));
                // Read returns less than a full buffer only at the end of a file, so a short step
                // means every reader has ended.
                if (longest < step) break;
            }
            return new AudioLevels(frames);
        }
        finally { foreach (var reader in readers) reader.Dispose(); }
    }

    /// <summary>The levels of a take's recordings mixed, and of its microphone alone.</summary>
    public static AudioAnalysis? Measure(string folder, IReadOnlyList<AudioSource> sources,
        CancellationToken cancel = default)
    {
        // Only sources whose file exists are kept, each paired with its path.
        var files = sources
            .Select(s => (s, path: ProjectStore.AudioPath(folder, s)))
            .Where(f => File.Exists(f.path))
            .ToList();
        var mixed = Measure(files.Select(f => f.path).ToList(), cancel);
        if (mixed == null) return null;

        AudioLevels? microphone = null;
        // When there is no microphone source, the default tuple's path is null.
        var mic = files.FirstOrDefault(f => f.s == AudioSource.Microphone).path;
        if (mic != null)
            microphone = files.Count == 1 ? mixed : Measure([mic], cancel);
        return new AudioAnalysis { Mixed = mixed, Microphone = microphone };
    }
}
