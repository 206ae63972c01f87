using System;
using System.Runtime.InteropServices;
using System.Threading;
using TorveTra.Media.Video;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// Decodes one film on a thread of its own, a few frames ahead of the display. The
/// display does not wait long for a frame: it asks what the film is at its time and is
/// given what the decode thread has there. <see cref="FrameSource"/> is the same answer
/// for an export's own single thread, where there is nothing to be ahead of.
/// </summary>
public sealed partial class FrameQueue : IDisposable
{
    // How far past the last decoded frame a request may land, in seconds, before it is
    // a seek rather than a wait.
    private const double ForwardReach = 1.5;

    private const int Depth = 3;

    // How long the display waits for a frame before it falls back to the last one it has
    // — a picture that stops is worse than one that is a frame old.
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(3);

    private readonly VideoReader _reader;
    private readonly Thread _thread;
    private readonly object _lock = new();
    private readonly System.Collections.Generic.List<VideoFrame> _ahead = new();
    private VideoFrame _shown;
    private SKImage _image;
    private VideoFrame _imageFrame;
    private GCHandle _pinned;
    private double? _seekTo;
    private bool _started, _ended, _stopping;
    private int _generation;

    public VideoInfo Info => _reader.Info;
    public bool Hardware => _reader.Hardware;

    /// <summary>
    /// While set, the frame on show stands for any later time until a newer one has been
    /// decoded, rather than being waited past.
    /// </summary>
    public bool Live { get; set; }

    /// <summary>Opens the film and starts decoding it on a background thread.</summary>
    public FrameQueue(string path, GraphicsDevice gpu = null)
    {
        _reader = new VideoReader(path, gpu);
        _thread = new Thread(Run) { IsBackground = true, Name = "TorveTra frames ahead" };
        _thread.Start();
    }

    /// <summary>
    /// The frame at a time as a Skia picture, good until the next asking; the last one
    /// the queue had is shown until a new one comes.
    /// </summary>
    public SKImage ImageAt(double time)
    {
        // Times before the start are asked as 0.
        time = Math.Max(time, 0.0);
        VideoFrame frame = FrameAt(time);
        if (frame == null)
            return null;
        // The picture is rebuilt only when the frame changes, since it reads that frame's pixels
        // in place.
        if (_image == null || _imageFrame != frame)
        {
            ReleaseImage();
            // Pinned so the collector cannot move the pixels while Skia reads them. They are
            // unpinned before the frame is disposed.
            _pinned = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
            var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            _image = SKImage.FromPixels(new SKPixmap(info, _pinned.AddrOfPinnedObject(), frame.Stride));
            _imageFrame = frame;
        }
        return _image;
    }

    private VideoFrame FrameAt(double time)
    {
        // The deadline is fixed once, so repeated wake-ups never stretch the wait past 3 seconds.
        DateTime limit = DateTime.UtcNow + Patience;
        lock (_lock)
        {
            if (NeedsSeek(time))
                Seek(time);
            while (true)
            {
                // Frames due by the asked time are taken in turn; then the one on show
                // stands, the first decoded one is shown when nothing is on show yet, or
                // the wait runs until a frame comes or patience runs out.
                if (_ahead.Count > 0 && _ahead[0].Time <= time + 1e-6)
                {
                    // Each due frame is taken in turn, disposing the one before it, until the
                    // latest due frame is on show.
                    Show(_ahead[0]);
                    continue;
                }
                else if (_shown != null && (_ahead.Count > 0 || _ended || _shown.Covers(time) || Live))
                    return _shown;
                else if (_shown == null && _ahead.Count > 0)
                    return Show(_ahead[0]);
                else if (_ended)
                    return _shown;
                TimeSpan left = limit - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return _shown;
                // Waiting releases the lock until it is pulsed or the time left runs out.
                Monitor.Wait(_lock, left);
            }
        }
    }

    private bool NeedsSeek(double time)
    {
        // The first asking always seeks.
        if (!_started)
            return true;
        if (_seekTo is double asked)
            // A seek still pending covers requests from its time to a little past it.
            return time < asked - 1e-6 || time > asked + ForwardReach;
        double? from = _shown?.Time ?? (_ahead.Count > 0 ? (double?)_ahead[0].Time : null);
        // An asking earlier than the earliest frame held is a seek backwards.
        if (from is double first && time < first - 1e-6)
            return true;
        double last = _ahead.Count > 0 ? _ahead[^1].Time : _shown?.Time ?? double.NegativeInfinity;
        // For example, with the last decoded frame at 10.0, an asking at 11.4 waits and one at
        // 11.6 seeks. Past the end of a film that has ended, the last frame stands instead.
        return time > last + ForwardReach
               && !(_ended && _ahead.Count == 0 && _shown != null && time >= _shown.Time);
    }

    private void Seek(double time)
    {
        _started = true;
        _seekTo = time;
        _ended = false;
        _generation++;
        foreach (VideoFrame frame in _ahead)
            frame.Dispose();
        _ahead.Clear();
        // The frame on show and its picture belong to the old position and are dropped.
        SetShown(null);
        Monitor.PulseAll(_lock);
    }

    private VideoFrame Show(VideoFrame frame)
    {
        _ahead.Remove(frame);
        SetShown(frame);
        Monitor.PulseAll(_lock);
        return frame;
    }

    private void SetShown(VideoFrame frame)
    {
        // Showing the same frame again keeps it. The picture is released before its frame is
        // disposed, since it reads that frame's pixels.
        if (_shown != null && !ReferenceEquals(_shown, frame))
        {
            if (ReferenceEquals(_imageFrame, _shown))
                ReleaseImage();
            _shown.Dispose();
        }
        _shown = frame;
    }

    private void ReleaseImage()
    {
        _image?.Dispose();
        _image = null;
        _imageFrame = null;
        if (_pinned.IsAllocated)
            _pinned.Free();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Set under the lock and pulsed so a waiting thread sees the stop.
            _stopping = true;
            Monitor.PulseAll(_lock);
        }
        // The join is bounded to 2 seconds; the frames are freed after it, under the lock.
        _thread.Join(2000);
        lock (_lock)
        {
            ReleaseImage();
            foreach (VideoFrame frame in _ahead)
                frame.Dispose();
            _ahead.Clear();
            _shown?.Dispose();
            _shown = null;
        }
        _reader.Dispose();
    }
}
