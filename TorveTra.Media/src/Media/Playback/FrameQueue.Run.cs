using System.Threading;
using TorveTra.Media.Video;

namespace TorveTra.Media.Playback;

public sealed partial class FrameQueue
{
    /// <summary>
    /// The decode thread: seeks when asked, reads on while fewer than <see cref="Depth"/> frames
    /// wait, and rests at the end of the film until the next seek.
    /// </summary>
    private void Run()
    {
        while (true)
        {
            int generation;
            lock (_lock)
            {
                while (!_stopping && !(_started && (_seekTo != null || (_ahead.Count < Depth && !_ended))))
                    Monitor.Wait(_lock);
                if (_stopping)
                    return;
                if (_seekTo is double seekTo)
                {
                    _seekTo = null;
                    _reader.Seek(seekTo);
                }
                generation = _generation;
            }
            VideoFrame? frame = _reader.ReadNext();
            lock (_lock)
            {
                // A frame read for a position that has since been left, or after the stop, is
                // dropped.
                if (generation != _generation || _stopping)
                    frame?.Dispose();
                else if (frame == null)
                    _ended = true;
                else
                    _ahead.Add(frame);
                Monitor.PulseAll(_lock);
            }
        }
    }
}
