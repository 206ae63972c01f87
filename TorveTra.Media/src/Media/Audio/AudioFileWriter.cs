/*
 * Encodes interleaved float audio into an AAC file through a Media Foundation sink writer. The
 * constructor replaces any existing file, declares AAC output and 16-bit PCM input at 48 kHz
 * stereo, and starts writing. Write converts each block to 16-bit, wraps it in a sample timed from
 * Frames, and hands it to the writer. Finish closes the file, or deletes it if no frame was
 * written. Dispose finalizes if Finish was not called and then releases the writer.
 */
using System.IO;
using TorveTra.Media.Video;
using Vortice.MediaFoundation;

namespace TorveTra.Media.Audio;

/// <summary>The recording's sound, as AAC at 48 kHz stereo.</summary>
public sealed class AudioFileWriter : IDisposable
{
    /// <summary>
    /// AudioFileReader decodes to this same rate and channel count, and AudioAnalyzer relies on
    /// both.
    /// </summary>
    public const int SampleRate = 48000;
    public const int Channels = 2;

    private readonly IMFSinkWriter _writer;
    private readonly int _stream;
    private bool _finished;

    public string Path { get; }

    /// <summary>Frames written so far — a frame is one sample on each channel.</summary>
    public long Frames { get; private set; }
    /// <summary>
    /// For example, 96000 frames give 2.0 seconds.
    /// </summary>
    public double Duration => Frames / (double)SampleRate;

    public AudioFileWriter(string path, int bitRate = 192_000)
    {
        MediaFoundationRuntime.Start();
        Path = path;
        if (File.Exists(path)) File.Delete(path);

        _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, null)!;
        using (var output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
            output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)SampleRate);
            output.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)Channels);
            output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            // Bits per second become bytes per second: the default 192000 gives 24000.
            output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(bitRate / 8));
            _stream = _writer.AddStream(output);
        }
        using (var input = AudioTypes.Pcm16(SampleRate, Channels))
            _writer.SetInputMediaType(_stream, input, null);
        // Writing can begin only after the stream and its input type are set.
        _writer.BeginWriting();
    }

    /// <summary>Interleaved float samples, written as 16-bit.</summary>
    public unsafe void Write(ReadOnlySpan<float> samples)
    {
        // An odd trailing sample is dropped: 5 floats make 2 frames, and 4 samples are written.
        var frames = samples.Length / Channels;
        if (frames == 0) return;
        var byteCount = frames * Channels * 2;

        using var buffer = MediaFactory.MFCreateMemoryBuffer(byteCount);
        buffer.Lock(out var pointer, out _, out _);
        try
        {
            var destination = new Span<short>((void*)pointer, frames * Channels);
            for (var i = 0; i < destination.Length; i++) destination[i] = ToShort(samples[i]);
        }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = byteCount;

        using var sample = MediaFactory.MFCreateSample()!;
        sample.AddBuffer(buffer);
        // 100 ns units, set from the frame count so the times never drift.
        sample.SampleTime = Frames * 10_000_000L / SampleRate;
        // At 48000 frames the next sample time is exactly 10_000_000, and 480 frames last 100000
        // units.
        sample.SampleDuration = frames * 10_000_000L / SampleRate;
        _writer.WriteSample(_stream, sample);
        // Frames advances only after the write succeeds, so a throwing WriteSample leaves the
        // clock unchanged.
        Frames += frames;
    }

    public void WriteSilence(long frames)
    {
        // A single zeroed chunk of at most one second is reused; zero frames write nothing.
        var chunk = new float[Math.Min(frames, SampleRate) * Channels];
        while (frames > 0)
        {
            // For example, 100000 frames are written as 48000, 48000 and 4000.
            var n = (int)Math.Min(frames, SampleRate);
            Write(chunk.AsSpan(0, n * Channels));
            frames -= n;
        }
    }

    /// <summary>Rounds a sample to 16 bits, clamped to the range.</summary>
    public static short ToShort(float value)
    {
        // 1.0 maps to 32767 and -1.0 to -32767; values beyond the range, such as 1.5, clamp.
        var sample = value * 32767f;
        return sample >= 32767 ? short.MaxValue
             : sample <= -32768 ? short.MinValue
             : (short)MathF.Round(sample);
    }

    /// <summary>Closes the file. Safe to call again.</summary>
    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        if (Frames == 0)
        {
            // An empty file cannot be finalized.
            _writer.Dispose();
            // A file that cannot be deleted is left in place.
            try { File.Delete(Path); } catch (IOException) { }
            return;
        }
        _writer.Finalize();
    }

    public void Dispose()
    {
        if (!_finished)
        {
            _finished = true;
            // Errors while finalizing are swallowed so the writer below is still released.
            try { if (Frames > 0) _writer.Finalize(); }
            catch (SharpGen.Runtime.SharpGenException) { }
        }
        _writer.Dispose();
    }
}
