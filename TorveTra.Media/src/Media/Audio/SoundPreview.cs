using System.Runtime.InteropServices;
using NAudio.Wave;
using NWaveFormat = NAudio.Wave.WaveFormat;

namespace TorveTra.Media.Audio;

/// <summary>The model's sounds, played back as they would sit in a take: a sound is added where it
/// would start relative to now and finishes on its own, so settings are heard immediately and a
/// new preview replaces the sounds still pending.</summary>
public sealed class SoundPreview : IDisposable
{
    readonly object _lock = new();
    /// <summary>
    /// Created lazily on the first Play and kept open, so later previews only reschedule.
    /// </summary>
    NAudio.Wave.WasapiOut? _output;
    Scheduler? _scheduler;

    public void Play(IReadOnlyList<(double start, float[] samples)> sounds)
    {
        lock (_lock)
        {
            if (_output == null)
            {
                // The default endpoint in shared mode, fed 48 kHz stereo.
                try
                {
                    _scheduler = new Scheduler();
                    _output = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync: true, latency: 30);
                    _output.Init(_scheduler);
                    _output.Play();
                }
                catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
                {
                    // Everything is reset so the next Play tries to open the device afresh.
                    _output?.Dispose(); _output = null; _scheduler = null;
                    return; // a broken device must not take the slider with it
                }
            }
            _scheduler?.Schedule(sounds);
        }
    }

    public void Dispose()
    {
        NAudio.Wave.WasapiOut? output;
        // The fields are cleared under the lock but the device is stopped outside it, so a Play
        // waiting for the lock is not held up by shutdown.
        lock (_lock) { output = _output; _output = null; _scheduler = null; }
        if (output == null) return;
        try { output.Stop(); } catch (Exception) { }
        output.Dispose();
    }

    /// <summary>Feeds mono sounds to the device, each for its own duration only.</summary>
    sealed class Scheduler : IWaveProvider
    {
        public NWaveFormat WaveFormat { get; } = NWaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        readonly object _lock = new();
        readonly List<(long start, float[] samples)> _sounds = [];
        long _frame;

        public void Schedule(IReadOnlyList<(double start, float[] samples)> sounds)
        {
            lock (_lock)
            {
                _sounds.Clear();
                // Sounds start 30 ms ahead, matching the output latency, so the first one is not
                // clipped at its start.
                long begin = _frame + 48000 * 30 / 1000;
                foreach ((double start, float[] samples) in sounds)
                    if (samples.Length > 0)
                        _sounds.Add((begin + (long)Math.Round(start * WaveFormat.SampleRate), samples));
            }
        }

        public int Read(Span<byte> buffer)
        {
            // The device is assumed to ask for whole float stereo frames.
            var output = MemoryMarshal.Cast<byte, float>(buffer);
            output.Clear(); // silence is what remains once the last sound has finished
            int frames = output.Length / 2;
            lock (_lock)
            {
                long end = _frame + frames;
                foreach ((long start, float[] samples) in _sounds)
                    for (long frame = Math.Max(start, _frame); frame < Math.Min(end, start + samples.Length); frame++)
                    {
                        float sample = samples[frame - start];
                        output[(int)(frame - _frame) * 2] += sample;
                        output[(int)(frame - _frame) * 2 + 1] += sample;
                    }
                // Finished sounds are removed here; sounds still running stay until their last
                // frame is played.
                _sounds.RemoveAll(s => s.start + s.samples.Length <= end);
                _frame = end;
            }
            // Always reports a full buffer so playback never ends; silence fills the gaps.
            return buffer.Length;
        }
    }
}
