using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorveTra.Media.Video;
using SkiaSharp;

namespace TorveTra.Media.Playback;

/// <summary>
/// A composition's video reading, decoded — the recording and the camera of a
/// <see cref="PlayerSources"/>, each behind its own reader.
/// </summary>
public sealed class MediaFrames : IFrameProvider, IDisposable
{
    private readonly Func<double, SKImage> _recording;
    private readonly FrameSource _held;
    private readonly Func<double, SKImage> _camera;
    private readonly double _cameraDuration;
    private readonly double _cameraLead;
    private readonly IDisposable[] _readers;
    private readonly FrameQueue[] _queues;

    /// <summary>Reads every film in order on the asking thread, without a graphics device.</summary>
    public MediaFrames(PlayerSources sources)
        : this(sources, gpu: null, decodeAhead: false) { }

    /// <param name="decodeAhead">
    /// Decode a few frames ahead of the asked time on a thread of its own rather than on
    /// the asking thread.
    /// </param>
    public MediaFrames(PlayerSources sources, GraphicsDevice gpu, bool decodeAhead)
    {
        // Each reader is kept as it opens, so if a later one throws, the ones already open are
        // disposed before the exception goes on.
        var disposables = new List<IDisposable>();
        try
        {
            if (decodeAhead)
            {
                var ahead = new FrameQueue(sources.Recording, gpu);
                disposables.Add(ahead);
                _recording = ahead.ImageAt;
                RecordingOnGraphicsCard = ahead.Hardware;
            }
            else
            {
                var direct = new FrameSource(sources.Recording, gpu);
                disposables.Add(direct);
                _recording = direct.ImageAt;
                RecordingOnGraphicsCard = direct.Hardware;
            }

            // A second, in-order reading of the same recording for held pictures.
            var held = new FrameSource(sources.Recording, gpu);
            disposables.Add(held);
            // A reader of its own, so held pictures never move the main reading's position.
            _held = held;

            string camera = sources.Camera;
            // The camera is optional: with no path or no file, Camera always answers null.
            if (camera != null && File.Exists(camera))
            {
                if (decodeAhead)
                {
                    var ahead = new FrameQueue(camera, gpu);
                    disposables.Add(ahead);
                    _camera = ahead.ImageAt;
                    _cameraDuration = ahead.Info.Duration;
                }
                else
                {
                    var direct = new FrameSource(camera, gpu);
                    disposables.Add(direct);
                    _camera = direct.ImageAt;
                    _cameraDuration = direct.Info.Duration;
                }
            }
        }
        catch
        {
            foreach (var disposable in disposables)
                disposable.Dispose();
            throw;
        }
        _readers = disposables.ToArray();
        // Queues exist only when decoding ahead; otherwise Live changes nothing.
        _queues = _readers.OfType<FrameQueue>().ToArray();
        _cameraLead = sources.CameraLead;
    }

    /// <summary>Passed on to every decode-ahead queue; see <see cref="FrameQueue.Live"/>.</summary>
    public bool Live { set { foreach (var queue in _queues) queue.Live = value; } }

    /// <summary>True when the recording decodes on the graphics card.</summary>
    public bool RecordingOnGraphicsCard { get; }

    public SKImage Recording(double sourceTime) => _recording(sourceTime);

    /// <summary>
    /// The recording's picture at a time, from its own in-order reading of the file.
    /// </summary>
    public SKImage Held(double sourceTime) => _held.ImageAt(sourceTime);

    public SKImage Camera(double sourceTime)
    {
        if (_camera == null)
            return null;
        // The camera's time is the source time plus the lead. For example, with a lead of 2.0 and
        // a duration of 60, source 58.05 reads at 60.05, while 58.2 falls outside and gives null.
        double at = sourceTime + _cameraLead;
        return at < 0 || at > _cameraDuration + 0.1 ? null : _camera(at);
    }

    public void Dispose()
    {
        foreach (var reader in _readers)
            reader.Dispose();
    }

}
