using System.Diagnostics;
using System.Runtime.InteropServices;
using TorveTra.Media.Audio;
using TorveTra.Media.Video;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SharpGen.Runtime;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// Delivers timeline frames at a small interactive size on a background thread, and plays the edit's sound
/// alongside them. While sound is playing, the pictures follow the sound's latency.
/// </summary>
public sealed class Player : IDisposable
{
    private readonly GraphicsDevice? _gpu;
    private readonly MediaFrames _frames;
    private readonly AudioMixer _mixer;
    private readonly PlayerSources _sources;
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Guards every field here together with the mixer; MixerProvider takes this same lock for each
    /// device read.
    /// </summary>
    private readonly object _lock = new();

    private IFrameComposer _composer;
    private SKSizeI _size;
    private volatile bool _stopping;
    private bool _dirty = true;

    private double _position;
    private bool _playing;
    private double _playStart;
    private long _playTicks;
    private WasapiOut? _output;
    private MixerProvider? _provider;

    public event Action<SKBitmap, double>? FrameReady;
    public event Action? Ended;

    /// <summary>
    /// The rate playback targets, held between 1 and 240 frames a second.
    /// </summary>
    public double FrameRate { get; set; } = 60;

    public Player(PlayerSources sources, IFrameComposer composer, SKSizeI size)
    {
        _sources = sources;
        _composer = composer;
        _size = size;

        try { _gpu = GraphicsDevice.Create(); }
        catch (SharpGenException) { _gpu = null; } // no usable adapter, so decoding uses software memory

        try { _frames = new MediaFrames(sources, _gpu, decodeAhead: true); }
        catch { _gpu?.Dispose(); throw; }

        _mixer = new AudioMixer(composer.Edits, sources.Sounds);

        _thread = new Thread(Run) { IsBackground = true, Name = "TorveTra preview" };
        _thread.Start();
    }

    public double Duration => _composer.Duration;

    /// <summary>Whether this machine decodes the recording without leaving the graphics card.</summary>
    public bool DecodesOnGraphicsCard => _frames.RecordingOnGraphicsCard;

    public bool IsPlaying { get { lock (_lock) return _playing; } }
    public double Position { get { lock (_lock) return CurrentTime(); } }

    public void Update(IFrameComposer composer)
    {
        lock (_lock)
        {
            _composer = composer;
            _mixer.Update(composer.Edits);
            _dirty = true;
        }
        _wake.Set();
    }

    public void SetVolumes(IReadOnlyList<double> volumes) { lock (_lock) _mixer.SetVolumes(volumes); }

    /// <summary>
    /// Picks up a new sound mix. If playback has been silent so far, the sound starts at the current position
    /// and the clock is reset to follow it.
    /// </summary>
    public void SetSound(SoundMix mix)
    {
        lock (_lock)
        {
            _mixer.Update(mix);

            // Only a play that has been silent so far gains sound here; a device already running
            // keeps its own position.
            if (_playing && _output is null && _mixer.HasSound)
            {
                double point = CurrentTime();
                // Sound starts 0.08 s ahead of the picture. With the clock reset below and Latency
                // now 0.08, CurrentTime reads point plus elapsed, so the picture carries on
                // without a jump. At 3.00 s the sound starts at 3.08 and is heard as the picture
                // reaches it.
                StartSound(point + 0.08);
                if (_output is not null)
                {
                    _playStart = point + Latency;
                    _playTicks = Stopwatch.GetTimestamp();
                }
            }
        }
    }

    public void Resize(SKSizeI size)
    {
        lock (_lock) { if (size == _size) return; _size = size; _dirty = true; }
        _wake.Set();
    }

    public void Seek(double output)
    {
        lock (_lock)
        {
            // Kept just short of the end, because Run ends playback at Duration: a 10 s edit seeks
            // to at most 9.999. A duration under 1 ms gives 0.
            output = Math.Clamp(output, 0, Math.Max(_composer.Duration - 0.001, 0));
            if (_playing)
            {
                _playStart = output;
                _playTicks = Stopwatch.GetTimestamp();
                // The sound jumps with the clock so both carry on from the same point.
                _provider?.Restart(output);
            }
            _position = output;
            _dirty = true;
        }
        _wake.Set();
    }

    public void Play()
    {
        lock (_lock)
        {
            if (_playing) return;

            // Playing from within 50 ms of the end starts again from the beginning.
            if (_position >= _composer.Duration - 0.05) _position = 0;
            _playing = true;
            _playStart = _position;
            _playTicks = Stopwatch.GetTimestamp();
            // Once a device is open Latency is 0.08, so CurrentTime starts 0.08 s below _position
            // and the pictures wait for the sound to be heard. From 0 it is briefly negative.
            StartSound(_position);
        }

        _wake.Set();
    }

    public void Pause()
    {
        // The device is stopped after the lock is released, because its reads take the same lock
        // through MixerProvider.
        WasapiOut? discard;
        lock (_lock)
        {
            if (!_playing) return;
            _position = CurrentTime();
            _playing = false;
            discard = DetachSound();
            _dirty = true;
        }

        Stop(discard);
        _wake.Set();
    }

    /// <summary>
    /// With sound, starting at 2.00 s and 1.50 s later, this gives 2.00 + 1.50 - 0.08 = 3.42 s.
    /// </summary>
    private double CurrentTime() =>
        _playing ? _playStart + Stopwatch.GetElapsedTime(_playTicks).TotalSeconds - Latency : _position;

    /// <summary>
    /// The sound is heard this far after its position is set, which is what keeps the pictures behind it.
    /// Without a sound device there is nothing to wait for.
    /// </summary>
    private double Latency => _output is null ? 0 : 0.08;

    private void StartSound(double from)
    {
        if (!_mixer.HasSound) return;
        try
        {
            _provider = new MixerProvider(_mixer, _lock, from);
            // The 80 ms here and the 0.08 in Latency have to change together.
            _output = new WasapiOut(AudioClientShareMode.Shared, useEventSync: true, latency: 80);
            _output.Init(_provider);
            _output.Play();
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or ArgumentException)
        {
            // No audio device. Picture still has to play.
            _output?.Dispose(); _output = null; _provider = null;
        }
    }

    /// <summary>
    /// Called under the lock; the caller stops the returned device after leaving it.
    /// </summary>
    private WasapiOut? DetachSound()
    {
        WasapiOut? output = _output;
        _output = null; _provider = null;
        return output;
    }

    private static void Stop(WasapiOut? output)
    {
        if (output is null) return;
        // A failed stop still disposes the device.
        try { output.Stop(); } catch (Exception) { }
        output.Dispose();
    }

    private void Run()
    {
        SKBitmap bitmap = new();
        // Any comparison with NaN is false, so until a frame has been shown only _dirty triggers a
        // draw, and it starts true.
        double shown = double.NaN;
        long cadence = 0;

        while (!_stopping)
        {
            // Taken before any work, so NextFrameIn subtracts the whole pass, lock and render
            // included.
            cadence = Stopwatch.GetTimestamp();

            IFrameComposer composer;
            SKSizeI size;
            double position;
            bool draw, playing;

            bool reached;
            NAudio.Wave.WasapiOut? stale = null;

            lock (_lock)
            {
                composer = _composer;
                size = _size;
                position = CurrentTime();

                if (_playing && position >= composer.Duration)
                {
                    // Parked 1 ms before the end so the last frame is drawn and a later Play
                    // rewinds.
                    position = composer.Duration - 0.001;
                    _position = position;
                    _playing = false;
                    stale = DetachSound();
                    reached = true;
                }
                else reached = false;

                draw = _dirty || (_playing && Math.Abs(position - shown) > 1e-4);
                playing = _playing;
                // Cleared in the same lock as the snapshot, so a change made after it marks the
                // next pass.
                _dirty = false;
            }

            // Ended is raised on this preview thread, outside the lock, once the device has
            // stopped.
            if (reached)
            {
                Stop(stale);
                Ended?.Invoke();
            }

            // A width or height of 0 or 1 skips rendering.
            if (draw && size.Width > 1 && size.Height > 1)
            {
                try
                {
                    if (bitmap.Width != size.Width || bitmap.Height != size.Height)
                    {
                        bitmap.Dispose();
                        bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                    }

                    _frames.Live = playing;
                    // Position can be below zero just after Play, while the clock waits out
                    // Latency.
                    composer.Render(bitmap, Math.Max(position, 0), _frames, export: false);
                    shown = position;
                    // Handlers run on this thread. The bitmap is redrawn on the next pass or
                    // disposed on a resize, so anything kept has to be copied.
                    FrameReady?.Invoke(bitmap, position);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // A bad frame is held back rather than shown; the next one will try again.
                    Trace.WriteLine(exception);
                }
            }

            // Read again because Play or Pause may have run during the render. When paused the
            // wait has no timeout and only _wake ends it.
            lock (_lock) { playing = _playing; }

            // Playback sleeps until the next frame is due rather than spinning. Time already spent decoding and
            // rendering comes out of the wait, so a frame that overran the interval is followed by a short one and the
            // long-running average stays on the rate.
            _wake.WaitOne(playing ? NextFrameIn(cadence, FrameRate) : -1);
        }

        bitmap.Dispose();
    }

    public void Dispose()
    {
        // The wake ends an untimed wait so the loop sees _stopping. The join gives up after two
        // seconds.
        _stopping = true;
        _wake.Set();
        _thread.Join(2000);

        WasapiOut? output;
        lock (_lock) { output = DetachSound(); }
        Stop(output);

        _frames.Dispose();
        _gpu?.Dispose();
        _mixer.Dispose();
        _wake.Dispose();
    }

    /// <summary>
    /// The time to wait before the next frame, measured from when work on the current one started. Subtracting the
    /// time already spent working on it is what keeps the average on the rate, so playback does not trail further behind
    /// with every frame that takes a little longer. Never negative — there is nothing to wait for once a frame is overdue.
    /// </summary>
    internal static int NextFrameIn(long started, double frameRate, long? now = null)
    {
        double interval = 1000.0 / Math.Clamp(frameRate, 1, 240);
        double spent = ((now ?? Stopwatch.GetTimestamp()) - started) * 1000.0 / Stopwatch.Frequency;
        // At 60 fps the interval is 16.67 ms: 5 ms of work leaves 11 ms, and 20 ms leaves 0.
        return Math.Max(0, (int)Math.Floor(interval - spent));
    }

    /// <summary>Feeds the sound device from the mixer, advancing its own position by what it has read.</summary>
    private sealed class MixerProvider(AudioMixer mixer, object gate, double from) : IWaveProvider
    {
        private double _position = from;

        /// <summary>
        /// 48 kHz stereo float, so one sample frame is 8 bytes.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioFileWriter.SampleRate, 2);

        public void Restart(double from) => _position = from;

        public int Read(Span<byte> buffer)
        {
            Span<float> samples = MemoryMarshal.Cast<byte, float>(buffer);
            lock (gate) mixer.Read(_position, samples);
            // Two floats make one stereo frame: 3840 bytes are 960 floats, 480 frames, 0.01 s.
            _position += samples.Length / 2.0 / AudioFileWriter.SampleRate;
            // Always reports a full buffer, so the device never sees an end of stream; Run decides
            // when playback ends.
            return buffer.Length;
        }
    }
}
