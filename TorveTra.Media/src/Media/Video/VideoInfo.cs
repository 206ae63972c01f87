/*
 * Immutable facts about a video: duration in seconds, frame size, frames per second.
 */
namespace TorveTra.Media.Video;

public sealed record VideoInfo(double Duration, int Width, int Height, double FrameRate);
