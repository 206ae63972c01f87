namespace TorveTra.Audio;

/// <summary>Makes the sound one click or key plays from a set's recordings, so that a run of them does not
/// sound like one recording over and over: every recording comes once in each round, in an order the round
/// shuffles, a little higher or lower and louder or softer each time, the space bar and return deeper.</summary>
public static class SoundBank
{
    const int Rate = 48_000;

    /// <summary>The variant's sound at 48 kHz. A recording with no usable sample rate throws
    /// <see cref="ArgumentException"/>, as does an empty list.</summary>
    public static float[] Variation(IReadOnlyList<MonoSound> recordings, SoundKind kind, int variant)
    {
        if (recordings.Count == 0)
            throw new ArgumentException("There is no recording to vary.", nameof(recordings));
        // Variants 0 to 2 of three recordings play each of them once; 3 to 5 again, in another order.
        var order = Enumerable.Range(0, recordings.Count).ToArray();
        new Random(variant / order.Length).Shuffle(order);
        var sound = recordings[order[variant % order.Length]];
        if (!double.IsFinite(sound.SampleRate) || sound.SampleRate <= 0)
            throw new ArgumentException("The recording has no sample rate.", nameof(recordings));

        // The same variant always sounds the same, so a cached file and a fresh one agree.
        var random = new Random(variant * 4 + (int)kind);
        double pitch = (kind switch { SoundKind.Space => 0.85, SoundKind.Return => 0.75, _ => 1.0 })
            * (0.97 + 0.06 * random.NextDouble());
        float gain = (float)((kind == SoundKind.Return ? 1.1 : 1.0) * (0.9 + 0.2 * random.NextDouble()));

        // Read faster than the output for a higher sound, slower for a deeper one, between neighbouring samples.
        var samples = sound.Samples;
        double step = sound.SampleRate / Rate * pitch;
        var result = new float[samples.Length == 0 ? 0 : (int)((samples.Length - 1) / step) + 1];
        for (int i = 0; i < result.Length; i++)
        {
            double at = i * step;
            int j = (int)at;
            float next = samples[Math.Min(j + 1, samples.Length - 1)];
            result[i] = (samples[j] + (next - samples[j]) * (float)(at - j)) * gain;
        }
        // The last 5 ms fade out, so a recording cut short stops without a click of its own.
        int fade = Math.Min(result.Length, Rate / 200);
        for (int i = 0; i < fade; i++)
            result[result.Length - fade + i] *= (fade - i - 1f) / fade;
        return result;
    }
}
