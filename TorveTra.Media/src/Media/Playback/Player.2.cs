using System.Diagnostics;
using TorveTra.Media.Audio;
using TorveTra.Media.Video;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// Playback of a recording plus its sound, composited from a dedicated thread, with the machine's audio
/// through the shared mixer. The host calls <see cref="Update"/> to change the edit and
/// <see cref="SetVolumes"/> for the loudnesses, both cheap to call and picked up by the playback thread.
/// </summary>
public sealed class Player : IDisposable
{
    /// <summary>The composed output frame and its time; the bitmap is reused for the next frame.</summary>
    public event Action<SKBitmap, double>? FrameReady;
    public event Action? Ended;

    private readonly MediaFrames _frames;
    private readonly AudioMixer _mixer;
    private readonly PlayerSources _sources;
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    private readonly object _lock = new();
    private IFrameComposer _composer;
    private SKSizeI _size;
    private volatile bool _stopping;
    private double _position;
    private bool _playing, _dirty = true;
    private double _playStart;
    private long _playTicks;

    // the device that plays the mixer – absent where there is no sound or no audio device, where
    // playback simply renders in silence
    private WasapiOut? _output;
    private MixerProvider? _provider;

    public Player(PlayerSources sources, IFrameComposer composer, SKSizeI size)
    {
        _sources = sources;
        _composer = composer;
        _size = size;
        _frames = new MediaFrames(sources);
        _mixer = new AudioMixer(composer.Edits, sources.Sounds);
        _thread = new Thread(Run) { IsBackground = true, Name = "TorveTra preview" };
        _thread.Start();
    }

    public double Duration => _composer.Duration;

    public bool IsPlaying { get { lock (_lock) return _playing; } }

    public double Position { get { lock (_lock) return CurrentTime(); } }

    /// <summary>Changes the edit being played – the mixer follows its edits, and the frame is redrawn
    /// at once.</summary>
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

    /// <summary>Only the loudnesses changed – re-aim the levels, the video side untouched.</summary>
    public void SetVolumes(IReadOnlyList<double> volumes)
    {
        lock (_lock) _mixer.SetVolumes(volumes);
    }

    /// <summary>The sound was edited (or cleared). While playing without a device open, sound is
    /// started where playback stands once there is something to hear.</summary>
    public void SetSound(SoundMix mix)
    {
        lock (_lock)
        {
            _mixer.Update(mix);
            if (_playing && _output == null && _mixer.HasSound)
            {
                double now = CurrentTime();
                // The sound starts a device buffer ahead of now, and the clock is reset so the
                // picture waits by the same latency.
                StartSound(now + 0.08);
                if (_output != null) { _playStart = now + Latency; _playTicks = Stopwatch.GetTimestamp(); }
            }
        }
    }

    public void Resize(SKSizeI size)
    {
        lock (_lock)
        {
            if (size == _size) return;
            _size = size;       // the thread redraws at the new size when woken
            _dirty = true;
        }
        _wake.Set();
    }

    public void Seek(double output)
    {
        lock (_lock)
        {
            // Held just under the end so a seek never lands on a time the end check treats as
            // finished.
            output = Math.Clamp(output, 0, Math.Max(_composer.Duration - 0.001, 0));
            if (_playing) { _playStart = output; _playTicks = Stopwatch.GetTimestamp(); _provider?.Restart(output); }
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
            // Playing from within 50 ms of the end starts over from the beginning.
            if (_position >= _composer.Duration - 0.05) _position = 0;
            _playing = true;
            _playStart = _position;
            _playTicks = Stopwatch.GetTimestamp();
            StartSound(_position);
        }
        _wake.Set();
    }

    public void Pause()
    {
        WasapiOut? stopping;
        lock (_lock)
        {
            if (!_playing) return;
            _position = CurrentTime();
            _playing = false;
            stopping = DetachSound();
            _dirty = true;
        }
        // The device is stopped outside the lock, since its reading thread takes the same lock and
        // could otherwise block.
        Stop(stopping);
        _wake.Set();
    }

    private double CurrentTime()
    {
        if (!_playing) return _position;
        // The picture is held back by the device latency so it matches what is heard.
        return _playStart + Stopwatch.GetElapsedTime(_playTicks).TotalSeconds - Latency;
    }

    /// <summary>How far the sound trails the clock through the device's buffer: while a device plays,
    /// the picture is held back by as much, so both arrive together.</summary>
    private double Latency => _output != null ? 0.08 : 0;

    private void StartSound(double from)
    {
        if (!_mixer.HasSound) return;   // nothing to hear – the video clock runs on its own
        try { _provider = new MixerProvider(_mixer, _lock, from); _output = new WasapiOut(AudioClientShareMode.Shared, true, 80); _output.Init(_provider); _output.Play(); }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
        { _output?.Dispose(); _output = null; _provider = null; }   // no device: play in silence
    }

    private WasapiOut? DetachSound()
    {
        var output = _output;
        _output = null; _provider = null;
        return output;
    }

    private static void Stop(WasapiOut? output)
    {
        if (output == null) return;
        try { output.Stop(); }                   // the device going away under the thread is no fault –
        catch (Exception) { }                    // the unplayed remainder just doesn't play
        output.Dispose();
    }

    private void Run()
    {
        // one bitmap, reused until the output size changes
        var bitmap = new SKBitmap();
        double shown = double.NaN;
        while (!_stopping)
        {
            IFrameComposer composer;
            SKSizeI size;
            double position;
            bool rendering, ended = false;
            WasapiOut? ending = null;
            lock (_lock)
            {
                composer = _composer;
                size = _size;
                position = CurrentTime();
                // Reaching the end stops playback here, leaving the position just inside the edit.
                if (_playing && position >= composer.Duration)
                {
                    position = composer.Duration - 0.001;
                    _position = position;
                    _playing = false;
                    ending = DetachSound();
                    ended = true;
                }
                // While playing, a frame is drawn only when time has moved more than 0.1 ms since
                // the last one shown.
                rendering = _dirty || _playing && Math.Abs(position - shown) > 1.0 / 10000;
                _dirty = false;
            }
            // Ending work and the event run outside the lock, so handlers may call back into the
            // player.
            if (ended) { Stop(ending); Ended?.Invoke(); }
            if (rendering && size.Width > 1 && size.Height > 1)
            {
                try
                {
                    if (bitmap.Width != size.Width || bitmap.Height != size.Height)
                    { bitmap.Dispose(); bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul)); }
                    composer.Render(bitmap, Math.Max(position, 0), _frames, false);
                    shown = position;
                    FrameReady?.Invoke(bitmap, position);
                }
                catch (Exception e) when (e is not OutOfMemoryException) { Trace.WriteLine(e); }   // a frame lost in decode or filtering; the next tick continues
            }
            // while playing, wake every 12 ms; otherwise wait to be nudged
            bool active;
            lock (_lock) active = _playing;
            _wake.WaitOne(active ? 12 : Timeout.Infinite);
        }
        bitmap.Dispose();
    }

    public void Dispose()
    {
        _stopping = true;
        _wake.Set();
        _thread.Join(2000);
        WasapiOut? stopping;
        lock (_lock) stopping = DetachSound();
        // Stopped after the thread, so nothing renders into a device being torn down.
        Stop(stopping);       // only after the thread has stopped
        _frames.Dispose();
        _mixer.Dispose();
        _wake.Dispose();
    }

    /// <summary>The playback's NAudio source, reading the one mixer from a position in output time.</summary>
    private sealed class MixerProvider(AudioMixer mixer, object gate, double from) : IWaveProvider
    {
        private double _position = from;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public void Restart(double from) => _position = from;
        public int Read(byte[] buffer, int offset, int count)
        {
            var target = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, count));
            // The mixer is read under the player's lock so edits and volume changes never land
            // mid-read.
            lock (gate) mixer.Read(_position, target);
            // Stereo floats: each pair of samples advances by one 48 kHz frame.
            _position += target.Length / 2d / 48000d;
            return count;   // past the ends of the sound the mixer wrote silence – playback never stops here
        }
    }
}
