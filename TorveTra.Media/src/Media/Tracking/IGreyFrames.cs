using System.Collections.Generic;
using System.Threading;

namespace TorveTra.Media.Tracking;

// An open-ended window of greyscale frames onto the capture, decoded one at a time as the consumer walks it — never materialized
// whole, because a recording's frames at working size are gigabytes.
public interface IGreyFrames : System.IDisposable
{
    // Each frame that exists in [from, to] — Backward walks the other way.
    IEnumerable<GreyFrame> Forward(double from, double to, CancellationToken cancel);
    /// <summary>
    /// Frames are decoded lazily as the enumeration advances, so stopping early or cancelling skips
    /// decoding the rest.
    /// </summary>
    IEnumerable<GreyFrame> Backward(double from, double to, CancellationToken cancel);
}
