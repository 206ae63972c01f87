/*
 * Declares FrameInput, choosing between GPU-side NV12 frames and BGRA frames.
 */
namespace TorveTra.Media.Video;

public enum FrameInput { GpuNv12, Bgra }
