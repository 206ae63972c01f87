namespace TorveTra.Audio;

/// <summary>A sound of one channel and the rate its samples were taken at; a copy can be given other samples
/// without changing the sound it was copied from.</summary>
public record struct MonoSound(float[] Samples, double SampleRate);
