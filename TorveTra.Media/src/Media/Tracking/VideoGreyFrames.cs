using TorveTra.Media.Video;

namespace TorveTra.Media.Tracking;

/// <summary>Reduced frames produced by DECODING the footage during the search, for when every frame cannot be kept.
/// Only what is asked for is decoded, and the reader it holds open is released on dispose.</summary>
public sealed class VideoGreyFrames(string path, int longSide) : IGreyFrames
{
    int longSide = longSide;

    readonly VideoReader _reader = new(path);

    /// <summary>How many seconds one step of a backward walk decodes forwards before handing its frames back.</summary>
    const double Chunk = 2.0;

    public VideoInfo Info => _reader.Info;

    /// <summary>Decodes only forwards, so a backward walk decodes a chunk at a time and hands its frames over in
    /// reverse order.</summary>
    public IEnumerable<GreyFrame> Backward(double from, double to, CancellationToken cancel)
    {
        var chunkTo = from;
        // The time of the earliest frame already passed on, so a chunk does not hand out the frame at its end a
        // second time.
        var handedOut = double.PositiveInfinity;
        while (true)
        {
            // From 10 s back to 5 s, the chunks are 8–10, 6–8, then 5–6, never starting before the
            // end point.
            var chunkFrom = Math.Max(to, chunkTo - Chunk);
            // Each chunk opens with the frame on screen at its start, which the previous chunk
            // already handed out, and the filter drops it. ToList drains the forward walk before
            // any frame is handed back.
            var chunk = Forward(chunkFrom, chunkTo, cancel).Where(f => f.Time < handedOut - 1e-6).ToList();
            for (var i = chunk.Count - 1; i >= 0; i--)
            {
                cancel.ThrowIfCancellationRequested();
                handedOut = chunk[i].Time;
                yield return chunk[i];
            }
            // An empty chunk also ends the walk, even short of the end point.
            if (chunkFrom <= to + 1e-6 || chunk.Count == 0) yield break;
            chunkTo = chunkFrom;
        }
    }

    // Reduced straight from the decoded colour frame.
    GreyFrame Grey(VideoFrame frame) => GreyFrame.FromBgra(frame.Time, frame.Pixels, frame.Width, frame.Height, frame.Stride, longSide);

    public void Dispose() => _reader.Dispose();

    /// <summary>Seeks a little before the start and decodes forwards, handing out the frame on screen at the start
    /// and every frame after it up to the end.</summary>
    public IEnumerable<GreyFrame> Forward(double from, double to, CancellationToken cancel)
    {
        // Seeks slightly early, never below 0, so the frame on screen at the start is among those
        // read.
        _reader.Seek(Math.Max(from - 0.05, 0));

        // The last frame at or before the start, which is the one on screen at that moment.
        VideoFrame? showing = null;
        try
        {
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                var next = _reader.ReadNext();
                if (next is null) break;
                if (next.Time <= from + 1e-6) { showing?.Dispose(); showing = next; continue; }

                // The finally runs even when the caller stops after a yield, since disposing the
                // enumerator runs it.
                VideoFrame? held = next;
                try
                {
                    if (showing is not null)
                    {
                        var first = Grey(showing);
                        showing.Dispose();
                        showing = null;
                        yield return first;
                    }
                    if (next.Time > to + 1e-6) yield break;
                    yield return Grey(next);
                }
                finally { held.Dispose(); }
            }
            // The stream ended with no frame after the start, so the one on screen then is still
            // handed out.
            if (showing is not null)
                yield return Grey(showing);
        }
        finally { showing?.Dispose(); }
    }
}
