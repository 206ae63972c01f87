using TorveTra.Media.Video;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// Frames of one video by source time: forward playback just decodes on, and a request behind what is
/// held, or far ahead of it, seeks first. The current frame is also kept as one <see cref="SKImage"/>
/// over its pinned pixels, so a frame asked for repeatedly is wrapped only once.
/// Only the composing thread reads it.
/// </summary>
public sealed class FrameSource : IDisposable
{
    /// <summary>
    /// A jump of 1.5 s or more forward is cheaper as a seek than as decoding every frame between.
    /// </summary>
    private const double ForwardReach = 1.5; // ahead of the held frame by at least this, behind it by any,
                                             // means a seek instead of decoding on

    private readonly VideoReader _reader;
    private VideoFrame? _current, _next;
    private SKImage? _image;                 // the held frame as an image, shared by everything that draws
    private VideoFrame? _imageFrame;         // the frame the image was made from
    private System.Runtime.InteropServices.GCHandle _pinned;   // that frame's pixels, pinned for the image
    private bool _ended;

    public VideoInfo Info => _reader.Info;
    public string Path => _reader.Path;

    public FrameSource(string path) => _reader = new VideoReader(path);

    /// <summary>The frame on screen at <paramref name="time"/> as an image over its pinned pixels,
    /// rebuilt only when the frame itself changes; the image goes when its frame is released.</summary>
    public SKImage? ImageAt(double time)
    {
        var frame = FrameAt(time);
        if (frame == null) return null;
        if (_image == null || !ReferenceEquals(_imageFrame, frame))
        {
            ReleaseImage();
            // Pixels are pinned because the image reads them in place; they stay pinned until the
            // image is released.
            _pinned = System.Runtime.InteropServices.GCHandle.Alloc(frame.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            _image = SKImage.FromPixels(new SKPixmap(info, _pinned.AddrOfPinnedObject(), frame.Stride));
            _imageFrame = frame;
        }
        return _image;
    }

    /// <summary>The real frame shown at <paramref name="time"/>: forward playback just decodes,
    /// and a request behind, or far ahead of, what is held seeks the keyframe before it.</summary>
    public VideoFrame? FrameAt(double time)
    {
        time = Math.Max(time, 0);
        // The held frame still covers the time, so the request costs nothing.
        if (_current != null && _current.Covers(time)) return _current;   // the bulk of a normal leg
        if (_current == null || time < _current.Time || time - _current.Time >= ForwardReach)
        {
            Drop();   // a frame already decoded ahead may already be past the new start
            _reader.Seek(time);
            _ended = false;
        }
        do
        {
            _next ??= _ended ? null : _reader.ReadNext();
            // At the end of the stream the last frame stays shown for any later time.
            if (_next == null) { _ended = true; return _current; }
            // The next frame is still in the future, so the held one stays on screen and the
            // read-ahead is kept.
            if (_next.Time > time + 1e-6 && _current != null) return _current;
            // The image over a frame must go before that frame is disposed, or it would read freed
            // pixels.
            ReleaseImageOf(_current);
            _current?.Dispose();
            (_current, _next) = (_next, null);
        } while (!_current.Covers(time) && _current.Time <= time);
        return _current;
    }

    private void ReleaseImageOf(VideoFrame? frame)
    {
        if (frame != null && ReferenceEquals(_imageFrame, frame)) ReleaseImage();
    }

    private void ReleaseImage()
    {
        _image?.Dispose();
        _image = null;
        _imageFrame = null;
        if (_pinned.IsAllocated) _pinned.Free();
    }

    private void Drop() { ReleaseImage(); _current?.Dispose(); _current = null; _next?.Dispose(); _next = null; }

    public void Dispose() { Drop(); _reader.Dispose(); }
}
