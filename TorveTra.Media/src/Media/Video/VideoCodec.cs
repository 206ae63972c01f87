namespace TorveTra.Media.Video;

/// <summary>The compression a video is written with.</summary>
public enum VideoCodec
{
    H264,
    Hevc,
}
