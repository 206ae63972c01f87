using System;
using System.Runtime.InteropServices;
using TorveTra.Media.Video;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// A moving picture as an export reads one: asked by time and read forwards. A frame is
/// one Skia picture kept for the run of output frames that show it.
/// </summary>
public sealed class FrameSource : IDisposable
{
    // How far the output may run ahead of the current frame, in seconds, before the
    // reader seeks rather than reads on.
    private const double ForwardReach = 1.5;

    private readonly VideoReader _reader;
    private VideoFrame _current;
    private VideoFrame _next;
    private SKImage _image;

    // The frame the Skia picture is made from, and its pinned pixels — the picture reads
    // them in place, so they stay pinned until the picture is released.
    private VideoFrame _imageFrame;
    private GCHandle _pinned;
    private bool _ended;

    public VideoInfo Info => _reader.Info;
    public string Path => _reader.Path;

    public FrameSource(string path, GraphicsDevice gpu = null) => _reader = new VideoReader(path, gpu);

    /// <summary>True when the film decodes on the graphics card.</summary>
    public bool Hardware => _reader.Hardware;

    /// <summary>
    /// The film as a Skia picture at the time asked for. The picture belongs to this
    /// source and is only good until the next asking.
    /// </summary>
    public SKImage ImageAt(double time)
    {
        VideoFrame frame = FrameAt(time);
        if (frame == null)
            return null;
        if (_image == null || _imageFrame != frame)
        {
            ReleaseImage();
            _pinned = GCHandle.Alloc(frame.Pixels, GCHandleType.Pinned);
            var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            _image = SKImage.FromPixels(new SKPixmap(info, _pinned.AddrOfPinnedObject(), frame.Stride));
            _imageFrame = frame;
        }
        return _image;
    }

    /// <summary>
    /// The film's own frame at a time. Pixels stay until the next asking moves past them,
    /// which is why one image is prepared and held per frame rather than per asking.
    /// </summary>
    public VideoFrame FrameAt(double time)
    {
        time = Math.Max(time, 0.0);
        // A covered time keeps the same frame and so the same picture.
        if (_current != null && _current.Covers(time))
            return _current;
        // Reads on only forwards and within 1.5 s. For example, from a frame at 4.0, an asking at
        // 5.4 reads on and one at 5.5 seeks.
        if (_current == null || time < _current.Time || time - _current.Time >= ForwardReach)
        {
            Drop();
            _reader.Seek(time);
            _ended = false;
        }
        while (true)
        {
            // A frame read past the asked time is kept here for a later asking. After the end,
            // nothing more is read until a seek.
            _next ??= _ended ? null : _reader.ReadNext();
            if (_next == null)
            {
                _ended = true;
                // At the end the last frame stands, or null when nothing was read.
                return _current;
            }
            if (_next.Time > time + 1e-6 && _current != null)
                return _current;
            // The picture goes before the frame whose pixels it reads.
            ReleaseImageOf(_current);
            _current?.Dispose();
            _current = _next;
            _next = null;
            // After a seek, the first frame may start after the asked time; it is shown rather
            // than read past.
            if (_current.Covers(time) || _current.Time > time)
                return _current;
        }
    }

    private void ReleaseImageOf(VideoFrame frame)
    {
        if (frame != null && ReferenceEquals(_imageFrame, frame))
            ReleaseImage();
    }

    /// <summary>Frees the picture and unpins its pixels — the frame does not go with it.</summary>
    private void ReleaseImage()
    {
        _image?.Dispose();
        _image = null;
        _imageFrame = null;
        if (_pinned.IsAllocated)
            _pinned.Free();
    }

    private void Drop()
    {
        // The picture is released before the frames it may read from.
        ReleaseImage();
        _current?.Dispose();
        _current = null;
        _next?.Dispose();
        _next = null;
    }

    public void Dispose()
    {
        Drop();
        _reader.Dispose();
    }
}
