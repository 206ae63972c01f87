using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TorveTra.Media.Audio;

namespace TorveTra.Media.Capture;

/// <summary>
/// Records a microphone or what the computer plays into a sound file of the recording, on the
/// <see cref="RecordingClock"/>: the track starts at the origin (the screen's first frame),
/// leaves out the pauses, fills with silence where the device gave nothing, and is cut to the
/// video's length at the stop.
/// </summary>
public sealed class AudioRecorder : IDisposable
{
    const int Rate = AudioFileWriter.SampleRate;
    const int Channels = AudioFileWriter.Channels;

    /// <summary>A gap longer than this (0.1 s, in ticks) between what was written and a packet's
    /// time is silence the device skipped; shorter ones are the jitter of its delivery.</summary>
    const long Gap = 1_000_000;

    /// <summary>The last second is held back from the file, so the stop can cut it.</summary>
    const int HeldFrames = Rate;

    readonly WasapiRecorder _capture;
    readonly AudioFileWriter _writer;
    readonly object _lock = new();
    /// <summary>Packets heard before the origin was known, with their times.</summary>
    readonly List<(long Time, float[] Samples)> _early = new();
    readonly List<(long Start, long End)> _pauses = new();
    readonly List<float> _held = new();
    long? _origin;
    long? _pausedAt;
    bool _started, _stopped;

    AudioRecorder(WasapiRecorderBuilder builder, string path)
    {
        // Shared mode converts whatever the device has to the file's own format.
        _capture = builder.WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels)).Build();
        try
        {
            _writer = new AudioFileWriter(path);
            _capture.DataAvailable += OnData;
            // Opened now, so a refused device is known before the recording starts.
            _capture.StartRecording();
        }
        catch
        {
            _writer?.Dispose();
            _capture.Dispose();
            throw;
        }
    }

    /// <summary>The microphone with that id, or the default one.</summary>
    public static AudioRecorder Microphone(string path, string? deviceId)
    {
        using var devices = new MMDeviceEnumerator();
        var device = string.IsNullOrEmpty(deviceId)
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            : devices.GetDevice(deviceId);
        return new AudioRecorder(new WasapiRecorderBuilder().WithDevice(device), path);
    }

    /// <summary>What the default output device plays.</summary>
    public static AudioRecorder ComputerAudio(string path) => new(new WasapiRecorderBuilder().WithLoopbackCapture(), path);

    /// <summary>Sound heard from now on goes into the track.</summary>
    public void Start() { lock (_lock) _started = true; }

    public void Pause(long time) { lock (_lock) _pausedAt ??= time; }

    public void Resume(long time)
    {
        lock (_lock)
        {
            if (_pausedAt is not { } paused) return;
            _pauses.Add((paused, time));
            _pausedAt = null;
        }
    }

    /// <summary>
    /// The time, on the <see cref="RecordingClock"/>, that is the track's zero. Setting it again
    /// with the same time changes nothing.
    /// </summary>
    public void SetOrigin(long ticks)
    {
        lock (_lock)
        {
            if (_origin != null || _stopped) return;
            _origin = ticks;
            foreach (var (time, samples) in _early) Place(time, samples);
            _early.Clear();
        }
    }

    /// <summary>A packet from the device; its time is the performance counter's, in 100 ns, as
    /// the <see cref="RecordingClock"/> counts.</summary>
    void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long time)
    {
        var samples = (flags & AudioClientBufferFlags.Silent) != 0
            ? new float[buffer.Length / sizeof(float)]
            : MemoryMarshal.Cast<byte, float>(buffer).ToArray();
        lock (_lock)
        {
            if (!_started || _stopped || _pausedAt != null) return;
            if (_origin == null) _early.Add((time, samples));
            else Place(time, samples);
        }
    }

    /// <summary>Puts a packet at its place in the track: what lies before the origin is
    /// dropped, a gap before it is filled with silence.</summary>
    void Place(long time, float[] samples)
    {
        var at = Frame(time);
        var skip = (int)Math.Clamp(-at, 0, samples.Length / Channels);
        var written = _writer.Frames + _held.Count / Channels;
        // The start is always filled; later only gaps the device left.
        if (at > written && (written == 0 || at - written > Gap * Rate / 10_000_000))
        {
            Write(_held.Count / Channels);
            _writer.WriteSilence(at - written);
        }
        _held.AddRange(samples.AsSpan(skip * Channels));
        Write(_held.Count / Channels - HeldFrames);
    }

    /// <summary>Writes the first <paramref name="frames"/> held frames into the file.</summary>
    void Write(long frames)
    {
        if (frames <= 0) return;
        var count = (int)frames * Channels;
        _writer.Write(CollectionsMarshal.AsSpan(_held)[..count]);
        _held.RemoveRange(0, count);
    }

    /// <summary>Where a time falls in the track, in frames: after the origin, less the pauses
    /// since.</summary>
    long Frame(long time)
    {
        var origin = _origin!.Value;
        var paused = 0L;
        foreach (var (start, end) in _pauses)
            paused += Math.Max(0, Math.Min(end, time) - Math.Max(start, origin));
        return (time - origin - paused) * Rate / 10_000_000;
    }

    /// <summary>Ends the recording and cuts the track to <paramref name="seconds"/>, with silence
    /// at the end if the sound ran short. With no origin nothing was recorded, and no file is
    /// left.</summary>
    public void Stop(double seconds)
    {
        _capture.StopRecording();
        lock (_lock)
        {
            if (_stopped) return;
            _stopped = true;
            if (_origin != null)
            {
                var length = (long)Math.Round(seconds * Rate);
                Write(Math.Min(length - _writer.Frames, _held.Count / Channels));
                if (length > _writer.Frames) _writer.WriteSilence(length - _writer.Frames);
            }
            _writer.Finish();
        }
    }

    public void Dispose()
    {
        _capture.DataAvailable -= OnData;
        _capture.Dispose();
        lock (_lock) _writer.Dispose();
    }
}
