using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>The frames the composer draws from, read from the real files: the recording, a second
/// reader of it for held frames, and the camera shifted by its lead (nothing outside its length).</summary>
public sealed class MediaFrames : IFrameProvider, IDisposable
{
    private readonly FrameSource _recording;
    private readonly FrameSource _held;
    private readonly FrameSource? _camera;
    private readonly double _cameraLead;

    public MediaFrames(PlayerSources sources)
    {
        _recording = new FrameSource(sources.Recording);
        // A separate reader for held frames, so drawing a still does not make the main reader seek
        // away from playback.
        _held = new FrameSource(sources.Recording);
        _camera = sources.Camera != null && File.Exists(sources.Camera) ? new FrameSource(sources.Camera) : null;
        _cameraLead = sources.CameraLead;
    }

    public SKImage? Recording(double sourceTime) => _recording.ImageAt(sourceTime);
    public SKImage? Held(double sourceTime) => _held.ImageAt(sourceTime);
    public SKImage? Camera(double sourceTime)
    {
        if (_camera == null) return null;
        double time = sourceTime + _cameraLead;
        // A tenth of a second of slack past the end keeps the last camera frame near its end.
        return time < 0 || time > _camera.Info.Duration + 0.1 ? null : _camera.ImageAt(time);
    }

    public void Dispose() { _recording.Dispose(); _held.Dispose(); _camera?.Dispose(); }
}
