using TorveTra.Media.Video;
using Vortice.MediaFoundation;

namespace TorveTra.Media.Audio;

/// <summary>
/// The far end of <see cref="AudioFileWriter"/> — a sound file, decoded as 48 kHz stereo
/// float whatever it was written as.
/// </summary>
public sealed class AudioFileReader : IDisposable
{
    private readonly IMFSourceReader _reader;
    private float[] _pending = [];
    private int _pendingOffset;
    private bool _ended;

    /// <summary>Seconds — the length the file says it has.</summary>
    public double Duration { get; }

    public AudioFileReader(string path)
    {
        MediaFoundationRuntime.Start();
        _reader = MediaFactory.MFCreateSourceReaderFromURL(path, null)!;
        try
        {
            // Only the first audio stream is decoded. Any other streams are deselected so they don't
            // pile up samples.
            _reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            _reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);
            using (var output = AudioTypes.Float32(AudioFileWriter.SampleRate, AudioFileWriter.Channels))
                _reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, output);
        }
        catch
        {
            _reader.Dispose();
            throw;
        }

        try
        {
            // 100 ns units, as the sample times the writer is fed are.
            var attribute = _reader.GetPresentationAttribute(
                SourceReaderIndex.MediaSource,
                PresentationDescriptionAttributeKeys.Duration);
            // The duration may come back as a signed or unsigned value. Anything else counts as
            // unknown and gives 0.
            Duration = attribute.Value switch
            {
                ulong ticks => ticks / 10_000_000d,
                long ticks => ticks / 10_000_000d,
                _ => 0.0,
            };
        }
        catch (SharpGen.Runtime.SharpGenException) { Duration = 0; }
    }

    /// <summary>Whether the file can be opened as sound.</summary>
    public static bool HasAudio(string path)
    {
        try { using var reader = new AudioFileReader(path); return true; }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException
                                     or System.Runtime.InteropServices.COMException) { return false; }
    }

    /// <summary>The sample a seek asked for — the source reader's own seek lands at or before
    /// it, so the samples ahead of it are dropped from the next decoded block.</summary>
    private long? _skipTo;

    public void Seek(double seconds)
    {
        // Negative positions are treated as 0.
        _reader.SetCurrentPosition((long)(Math.Max(seconds, 0) * 10_000_000d));
        _pending = [];
        _pendingOffset = 0;
        _ended = false;
        // For example, 1.5 s becomes frame 72,000.
        _skipTo = (long)Math.Round(Math.Max(seconds, 0) * AudioFileWriter.SampleRate);
    }

    /// <summary>Up to the whole buffer of samples — zero at the end of the file.</summary>
    public int Read(Span<float> target)
    {
        var written = 0;
        while (written < target.Length)
        {
            // Decodes only once the pending block is used up. A false result means the end of the
            // file, so fewer samples are returned.
            if (_pendingOffset >= _pending.Length && !Decode()) break;
            var take = Math.Min(target.Length - written, _pending.Length - _pendingOffset);
            _pending.AsSpan(_pendingOffset, take).CopyTo(target.Slice(written));
            _pendingOffset += take;
            written += take;
        }
        return written;
    }

    /// <summary>The rest of the file.</summary>
    public float[] ReadAll()
    {
        var all = new List<float>();
        var buffer = new float[AudioFileWriter.SampleRate * AudioFileWriter.Channels];
        while (true)
        {
            var n = Read(buffer);
            if (n == 0) break;
            all.AddRange(buffer.AsSpan(0, n));
        }
        return all.ToArray();
    }

    private unsafe bool Decode()
    {
        while (!_ended)
        {
            using var sample = _reader.ReadSample(
                SourceReaderIndex.FirstAudioStream,
                SourceReaderControlFlag.None, out _, out var flags, out var time);
            // After the end of the stream, Decode keeps returning false until the next Seek clears
            // _ended.
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                _ended = true;
                return false;
            }
            // Null samples without the end flag, such as stream ticks, are skipped.
            if (sample == null) continue;

            using var buffer = sample.ConvertToContiguousBuffer();
            buffer.Lock(out var pointer, out _, out var currentLength);
            try
            {
                var source = new ReadOnlySpan<float>((void*)pointer, currentLength / sizeof(float));
                var skip = 0;
                if (_skipTo is { } frame)
                {
                    var at = (long)Math.Round(time / 10_000_000d
                                              * AudioFileWriter.SampleRate);
                    // The skip is counted in interleaved floats and clamped to the block. When the
                    // wanted frame lies beyond this block, the whole block is dropped, but _skipTo
                    // is still cleared.
                    skip = (int)Math.Clamp((frame - at) * AudioFileWriter.Channels, 0, source.Length);
                    _skipTo = null;
                }
                _pending = source[skip..].ToArray();
                _pendingOffset = 0;
            }
            finally { buffer.Unlock(); }

            // An empty block, such as one wholly skipped, doesn't end the read, and the loop
            // decodes the next one.
            if (_pending.Length > 0) return true;
        }
        return false;
    }

    public void Dispose() => _reader.Dispose();
}
