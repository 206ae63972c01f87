namespace TorveTra.Model;

/// <summary>One of the gradients a background can be painted with, from Start to End.</summary>
public sealed record BackgroundGradient(int Id, Rgba Start, Rgba End)
{
    /// <summary>Amber, ocean, violet, mint, rose, sky, graphite and mist, by Id.</summary>
    public static IReadOnlyList<BackgroundGradient> Presets { get; } =
    [
        new(0, new(0.98, 0.72, 0.35), new(0.86, 0.33, 0.18)),
        new(1, new(0.10, 0.45, 0.72), new(0.05, 0.16, 0.36)),
        new(2, new(0.55, 0.36, 0.90), new(0.24, 0.13, 0.52)),
        new(3, new(0.55, 0.88, 0.74), new(0.14, 0.55, 0.52)),
        new(4, new(0.98, 0.66, 0.72), new(0.78, 0.29, 0.45)),
        new(5, new(0.66, 0.86, 0.99), new(0.30, 0.56, 0.90)),
        new(6, new(0.30, 0.31, 0.34), new(0.10, 0.10, 0.12)),
        new(7, new(0.93, 0.94, 0.96), new(0.76, 0.79, 0.84)),
    ];

    /// <summary>The preset with this id; the first for an id there is none of.</summary>
    public static BackgroundGradient Preset(int id) => id >= 0 && id < Presets.Count ? Presets[id] : Presets[0];
}
