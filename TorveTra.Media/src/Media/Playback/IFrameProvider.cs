using SkiaSharp;

namespace TorveTra.Media.Playback;

// One interface, three kinds of frames the playback region asks for. Preview reads it at segment ends, during scrubs and on manual
// big jumps, so an implementation with a bounded synchronous wait is fine; a buffered provider must satisfy that.
public interface IFrameProvider
{
    // Real captured frame at sourceTime, 1:1 from the recording. Null if the video cannot deliver one.
    SKImage? Recording(double sourceTime);

    // Most recent real frame at or before sourceTime, held through a stutter so the preview never blanks.
    SKImage? Held(double sourceTime);

    // Simulated webcam for sourceTime.
    SKImage? Camera(double sourceTime);
}
