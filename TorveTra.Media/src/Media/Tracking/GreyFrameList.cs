namespace TorveTra.Media.Tracking;

/// <summary>Reduced frames held in MEMORY, for footage that has already been decoded once. Only ever a reader of
/// the frames it is handed, so disposing it releases nothing.</summary>
public sealed class GreyFrameList(IReadOnlyList<GreyFrame> frames) : IGreyFrames
{
    readonly IReadOnlyList<GreyFrame> frames = frames;

    // The index whose time is not after the asked moment, so a moment between two frames still resolves to the one
    // on screen then rather than to none.
    int Showing(double time)
    {
        // Stays 0 when the time precedes every frame, so an early start resolves to the first
        // frame. The last match is the frame on screen only when frames are in time order.
        var at = 0;
        for (var i = 0; i < frames.Count; i++)
            if (frames[i].Time <= time + 1e-6) at = i;
        return at;
    }

    public IEnumerable<GreyFrame> Forward(double from, double to, CancellationToken cancel)
    {
        for (var i = Showing(from); i <= Showing(to) && i < frames.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            yield return frames[i];
        }
    }

    public IEnumerable<GreyFrame> Backward(double from, double to, CancellationToken cancel)
    {
        // The upper check stops an empty list, where Showing still returns 0.
        for (var i = Showing(from); i >= Showing(to) && i >= 0 && i < frames.Count; i--)
        {
            cancel.ThrowIfCancellationRequested();
            yield return frames[i];
        }
    }

    public void Dispose() { }
}
