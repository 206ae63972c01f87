/*
 * Immutable video writer settings; the keyframe interval defaults to 1 and the audio bit rate may
 * be null.
 */
using TorveTra.Model;

namespace TorveTra.Media.Video;

public sealed record VideoWriterSettings(int Width, int Height, int FrameRate, int BitRate, VideoCodec Codec = default)
{
    public double KeyframeInterval { get; init; } = 1;
    public int? AudioBitRate { get; init; }
}
