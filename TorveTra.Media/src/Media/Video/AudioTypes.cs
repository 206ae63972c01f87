/*
 * Builds Media Foundation media types for uncompressed interleaved audio, 16-bit integer or 32-bit
 * float, from a sample rate and channel count; both methods set the same attributes and differ
 * only in subtype and sample width.
 */
namespace TorveTra.Media.Video;

using Vortice.MediaFoundation;

/// <summary>Uncompressed audio media types for Media Foundation readers and writers.</summary>
public static class AudioTypes {

    /// <summary>Interleaved 16-bit integer PCM.</summary>
    public static IMFMediaType Pcm16(int sampleRate, int channels) {

        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint) sampleRate);
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint) channels);
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        // One block holds one sample per channel at two bytes each, so stereo gives 4.
        type.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint) (channels * 2));
        // Byte rate is sample rate times block size: 48000 Hz stereo gives 48000 × 4 = 192000.
        type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint) (sampleRate * channels * 2));
        // Uncompressed PCM has no dependencies between samples, so each one is marked independent.
        type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        return type;
    }

    /// <summary>Interleaved 32-bit float PCM.</summary>
    public static IMFMediaType Float32(int sampleRate, int channels) {

        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float);
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint) sampleRate);
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint) channels);
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 32u);
        // Four bytes per float sample, so a stereo block is 8 bytes.
        type.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint) (channels * 4));
        // At 48000 Hz stereo this is 48000 × 8 = 384000 bytes per second.
        type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint) (sampleRate * channels * 4));
        type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        return type;
    }
}
