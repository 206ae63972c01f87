namespace TorveTra.Audio;

/// <summary>How loud a recording is, in 50 ms steps, in decibels below full scale.</summary>
public sealed class AudioLevels(List<float> levels)
{
    /// <summary>Seconds per step.</summary>
    public const double Step = 0.05;

    /// <summary>What a silent step measures, as digital silence has no level in decibels.</summary>
    public const float Silence = -100;

    public IReadOnlyList<float> Values { get; } = levels;

    public double Duration => Values.Count * Step;

    /// <summary>The level of <paramref name="count"/> samples whose squares add up to <paramref name="energy"/>.</summary>
    public static float Decibels(double energy, int count) =>
        energy > 0 && count > 0 ? Math.Max((float)(10 * Math.Log10(energy / count)), Silence) : Silence;

    /// <summary>The level that this share of the steps stay at or under: 0.1 is the quiet between words,
    /// 0.9 the voice.</summary>
    public float Level(double share)
    {
        if (Values.Count == 0) return Silence;
        var sorted = Values.Order().ToArray();
        return sorted[(int)Math.Round(Math.Clamp(share, 0, 1) * (sorted.Length - 1))];
    }

    /// <summary>Where something is heard: the steps well above the recording's own quiet, each stretch
    /// widened by <paramref name="margin"/> seconds on both sides and joined to the next one across a gap
    /// shorter than <paramref name="gap"/>, in time order.</summary>
    public IReadOnlyList<(double Start, double End)> Heard(double margin, double gap)
    {
        // 12 dB over the quiet, and never quieter than -55 dB, so a recording's hiss or digital silence
        // counts as nothing heard.
        float loud = Math.Max(Level(0.1) + 12, -55);
        var heard = new List<(double Start, double End)>();
        for (int i = 0; i < Values.Count; i++)
        {
            if (Values[i] <= loud) continue;
            double start = Math.Max(i * Step - margin, 0), end = Math.Min((i + 1) * Step + margin, Duration);
            if (heard.Count > 0 && start - heard[^1].End < gap)
                heard[^1] = (heard[^1].Start, end);
            else
                heard.Add((start, end));
        }
        return heard;
    }
}
