namespace TorveTra.Audio;

/// <summary>Cleans up a voice as it plays. Noise reduction turns the quiet between words down, under the
/// room's own hiss, and lets the voice through; enhancement filters out the rumble under the voice and
/// raises a quiet voice towards a common level without letting it clip.</summary>
public sealed class VoiceProcessor
{
    /// <summary>Speech is raised towards this level, in dB, by at most 12 dB; it is never lowered.</summary>
    const double Target = -20, MostRaise = 12;

    /// <summary>The voice passes from 10 dB over the measured noise; under it the sound goes down twice as
    /// fast as it gets quieter, by at most 18 dB.</summary>
    const double Opening = 10, Depth = 18;

    /// <summary>Rumble under 80 Hz is filtered out.</summary>
    const double Lowest = 80;

    readonly VoiceSettings _settings;
    readonly float _raise, _highPass, _smooth, _open, _close;
    float[] _lastIn = [], _lastOut = [];
    float _envelope, _gate = 1;

    public VoiceProcessor(VoiceSettings settings, int sampleRate)
    {
        _settings = settings;
        _raise = (float)Math.Pow(10, Math.Clamp(Target - settings.SpeechLevel, 0, MostRaise) / 20);
        double rc = 1 / (2 * Math.PI * Lowest);
        _highPass = (float)(rc / (rc + 1.0 / sampleRate));
        // The loudness is taken over about 20 ms; the gate opens within 5 ms and closes within 100 ms.
        _smooth = Coefficient(0.02, sampleRate);
        _open = Coefficient(0.005, sampleRate);
        _close = Coefficient(0.1, sampleRate);
    }

    static float Coefficient(double seconds, int sampleRate) => (float)(1 - Math.Exp(-1 / (seconds * sampleRate)));

    /// <summary>Forgets the sound before, for a read that does not follow on from the last.</summary>
    public void Reset()
    {
        Array.Clear(_lastIn);
        Array.Clear(_lastOut);
        _envelope = 0;
        _gate = 1;
    }

    /// <summary>Works on interleaved samples in place.</summary>
    public void Process(Span<float> samples, int channels)
    {
        if (_lastIn.Length != channels)
        {
            _lastIn = new float[channels];
            _lastOut = new float[channels];
        }
        for (int at = 0; at + channels <= samples.Length; at += channels)
        {
            var frame = samples.Slice(at, channels);
            float power = 0;
            for (int c = 0; c < channels; c++)
            {
                if (_settings.Enhance)
                {
                    // One-pole high-pass: what changes slowly is taken away.
                    float output = _highPass * (_lastOut[c] + frame[c] - _lastIn[c]);
                    _lastIn[c] = frame[c];
                    frame[c] = _lastOut[c] = output;
                }
                power += frame[c] * frame[c] / channels;
            }

            float gain = 1;
            if (_settings.ReduceNoise)
            {
                // The mean square, as the measured levels are.
                _envelope += _smooth * (power - _envelope);
                double under = _settings.NoiseFloor + Opening - 10 * Math.Log10(_envelope + 1e-12);
                float wanted = under <= 0 ? 1 : (float)Math.Pow(10, -Math.Min(under, Depth) / 20);
                _gate += (wanted > _gate ? _open : _close) * (wanted - _gate);
                gain = _gate;
            }
            if (_settings.Enhance) gain *= _raise;

            for (int c = 0; c < channels; c++)
            {
                float value = frame[c] * gain;
                // Above 0.8 the sound is bent softly towards 1 rather than cut off.
                float size = Math.Abs(value);
                frame[c] = _settings.Enhance && size > 0.8f
                    ? MathF.CopySign(0.8f + 0.2f * MathF.Tanh((size - 0.8f) / 0.2f), value)
                    : value;
            }
        }
    }
}
