namespace TorveTra.Media.Video;

/// <summary>The pixel format frames arrive in.</summary>
public enum FrameInput
{
    /// <summary>
    /// NV12 frames that stay in GPU memory.
    /// </summary>
    GpuNv12,
    Bgra,
}
