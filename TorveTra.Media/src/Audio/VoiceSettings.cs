namespace TorveTra.Audio;

/// <summary>How a voice is cleaned up as it plays, and the levels of the voice it is set for.</summary>
public sealed record VoiceSettings
{
    public bool Enhance { get; init; }

    public bool ReduceNoise { get; init; }

    /// <summary>The quiet between words, in dB.</summary>
    public double NoiseFloor { get; init; } = -60;

    /// <summary>How loud the voice speaks, in dB.</summary>
    public double SpeechLevel { get; init; } = -20;

    /// <summary>Whether the voice is changed at all.</summary>
    public bool IsActive => Enhance || ReduceNoise;

    /// <summary>Settings for a voice measured as <paramref name="levels"/>; without them the usual levels
    /// of a voice are taken.</summary>
    public static VoiceSettings Make(bool reduceNoise, bool enhance, AudioLevels? levels) => new()
    {
        ReduceNoise = reduceNoise,
        Enhance = enhance,
        NoiseFloor = levels?.Level(0.1) ?? -60,
        SpeechLevel = levels?.Level(0.9) ?? -20,
    };
}
