using System.IO;
using TorveTra.Media.Audio;
using TorveTra.Media.Video;
using TorveTra.Model;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TorveTra.Media.Capture;

/// <summary>
/// Records the video of a capture. The file is made at a steady rate whether or not frames
/// are still coming in: a source that has nothing new to show produces no frames at all, so
/// the last frame is held and written again.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    private readonly GraphicsDevice _gpu;
    private readonly ScreenCapture _capture;
    private readonly FrameConverter _converter;
    private readonly VideoWriter? _writer;
    private readonly ID3D11Texture2D _held;
    private readonly long _frameInterval;
    private readonly Timer _keepAlive;
    // Three threads — capture events, the ticker, the stop — share the state below.
    private readonly object _lock = new();

    /// <summary>The two most recent frames, copied out of the source's textures;
    /// _recentNext is the slot the next one goes into.</summary>
    private readonly ID3D11Texture2D?[] _recent = new ID3D11Texture2D?[2];
    private readonly long[] _recentTimes = new long[2];
    private readonly (int Width, int Height)[] _recentSizes = new (int, int)[2];
    private int _recentNext;

    private bool _stopped, _hasHeld;
    private long _pausedTotal;
    private long? _pausedAt;
    private long _lastWritten = long.MinValue;

    public int Width { get; }
    public int Height { get; }
    public int FrameRate { get; }

    /// <summary>How the last frame was scaled down to fit — 1 when it fitted as it is.</summary>
    public double Scale { get; private set; } = 1;

    /// <summary>On the raw clock of the capture's frames. Null until the first.</summary>
    public long? FirstFrame { get; private set; }

    public long Written => _writer?.FrameCount ?? 0;

    /// <summary>Frames the source produced too soon after the last written one to be
    /// written.</summary>
    public long Skipped { get; private set; }

    /// <summary>Whether it keeps the most recent frames, for <see cref="FrameBefore"/>.</summary>
    public bool KeepsFrames { get; }

    /// <summary>What went wrong while writing the file; null until then.</summary>
    public Exception? Failure { get; private set; }

    /// <summary>The source vanished; the recording on it has ended.</summary>
    public event Action? SourceClosed;

    public ScreenRecorder(GraphicsDevice gpu, ScreenCapture capture, string? path, int frameRate,
                          bool keepsFrames)
    {
        _gpu = gpu;
        _capture = capture;
        KeepsFrames = keepsFrames;
        // Clamped to 1–240 so the division below never divides by zero. At 30 frames a second the
        // interval is 333,333 ticks of 100 ns.
        FrameRate = Math.Clamp(frameRate, 1, 240);
        _frameInterval = 10_000_000 / FrameRate;

        (Width, Height) = RecordingSize.For(capture.Width, capture.Height);
        _converter = new FrameConverter(gpu, Width, Height);
        _held = gpu.CreateTexture(Width, Height, Format.NV12, BindFlags.RenderTarget,
            ResourceUsage.Default, CpuAccessFlags.None)!;

        if (path != null)
            _writer = VideoWriter.Create(path,
                new VideoWriterSettings(Width, Height, FrameRate, RecordingSize.BitRate(Width, Height, FrameRate)),
                FrameInput.GpuNv12, gpu);

        _capture.FrameArrived += OnFrame;
        _capture.SourceClosed += () => SourceClosed?.Invoke();

        // The file is made at a steady rate whatever the source does: the held frame is
        // written again when no new one has come.
        _keepAlive = new Timer(_ => KeepAlive(), null, 1_000, 500);
    }

    public void Start() => _capture.Start();

    /// <summary>Time on the clock the file is timed by: from the first frame, less the
    /// pauses.</summary>
    private long VideoTime(long time) => time - (FirstFrame ?? time) - _pausedTotal;

    private void OnFrame(CapturedFrame frame)
    {
        ID3D11Texture2D converted;
        lock (_lock)
        {
            // After a stop or a write failure, frames are dropped, and nothing is kept either.
            if (_stopped || Failure != null) return;
            // Frames are kept even while paused, so FrameBefore still has something to return
            // during a pause.
            if (KeepsFrames) Keep(frame);
            if (_pausedAt != null) return;

            // The first frame sets zero on the file's clock. Frames that come during a pause never
            // set it.
            FirstFrame ??= frame.Time;
            var time = VideoTime(frame.Time);
            // The tolerance is 90% of an interval, so jitter in arrival times doesn't drop frames.
            // At 30 fps a frame 300,000 ticks after the last written one is still written.
            if (_lastWritten != long.MinValue && time < _lastWritten + _frameInterval * 9 / 10)
            { Skipped++; return; }

            try
            {
                (converted, Scale) = _converter.Convert(frame.Texture, frame.Width, frame.Height);
                // The converter's output is copied into _held because the ticker and Stop write it
                // again later. _hasHeld is set even when there is no writer.
                _gpu.Use(context => context.CopyResource(_held, converted));
                _hasHeld = true;
                if (_writer != null)
                {
                    _writer.WriteFrame(converted, time);
                    _lastWritten = time;
                }
            }
            catch (Exception e) { Failure = e; }
        }
    }

    /// <summary>Whenever the recording has gone a second without a frame, the last frame is
    /// written again on the current clock.</summary>
    private void KeepAlive()
    {
        lock (_lock)
        {
            // Nothing is repeated before the first frame has arrived, because there is no picture
            // and no zero on the clock yet.
            if (_stopped || _pausedAt != null || _writer == null || !_hasHeld
                || FirstFrame == null || Failure != null) return;
            var time = VideoTime(RecordingClock.Now);
            // A repeat only happens after a full second (10,000,000 ticks) without a write. The
            // timer fires every 500 ms, so a gap can run up to about 1.5 s.
            if (time - _lastWritten < 10_000_000) return;
            try { _writer.WriteFrame(_held, time); _lastWritten = time; }
            catch (Exception e) { Failure = e; }
        }
    }

    /// <summary>Copies a frame where it stays valid: a source's texture is its own and the
    /// next one changes it, so its contents are kept.</summary>
    private void Keep(CapturedFrame frame)
    {
        var slot = _recentNext;
        // The two slots alternate, so after this line _recentNext points at the older of the two
        // frames.
        _recentNext = (_recentNext + 1) % _recent.Length;

        var description = frame.Texture.Description;
        var previous = _recent[slot];
        // A slot's staging texture is only recreated when the source size changes. Otherwise it is
        // reused.
        if (previous == null || previous.Description.Width != description.Width
                             || previous.Description.Height != description.Height)
        {
            previous?.Dispose();
            // This is a staging texture with CPU read access, so FrameBefore can map it.
            previous = _gpu.CreateTexture((int)description.Width, (int)description.Height, Format.B8G8R8A8_UNorm,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
            _recent[slot] = previous;
        }

        _gpu.Use(context => context.CopyResource(previous!, frame.Texture));
        _recentTimes[slot] = frame.Time;
        _recentSizes[slot] = (frame.Width, frame.Height);
    }

    /// <summary>The newest kept frame taken at or before <paramref name="time"/> on the raw
    /// clock of frames — or, if there is none, the newest kept. BGRA, rows top down.</summary>
    public unsafe (byte[] Bgra, int Width, int Height)? FrameBefore(long time)
    {
        lock (_lock)
        {
            // This is the slot written most recently; the other slot holds the older frame, or
            // nothing yet.
            var newest = (_recentNext + _recent.Length - 1) % _recent.Length;
            var other = _recentNext;
            var slot = _recent[newest] != null && _recentTimes[newest] <= time ? newest
                : _recent[other] != null && _recentTimes[other] <= time ? other
                : _recent[newest] != null ? newest : -1;
            if (slot < 0) return null;

            var texture = _recent[slot]!;
            var (width, height) = _recentSizes[slot];
            return _gpu.Use(context =>
            {
                MappedSubresource map = context.Map(texture, 0, MapMode.Read);
                try
                {
                    // Rows are copied one at a time because RowPitch may be larger than width × 4.
                    // Width and height are the frame's size, which can be smaller than the
                    // texture.
                    var bytes = new byte[width * height * 4];
                    for (var y = 0; y < height; y++)
                        new ReadOnlySpan<byte>((void*)(map.DataPointer + y * (long)map.RowPitch), width * 4)
                            .CopyTo(bytes.AsSpan(y * width * 4));
                    return (bytes, width, height);
                }
                finally { context.Unmap(texture, 0); }
            });
        }
    }

    public void Pause(long time) { lock (_lock) _pausedAt ??= time; }
    public void Resume(long time)
    {
        lock (_lock)
        {
            if (_pausedAt is not { } paused) return;
            // Only time after the first frame counts as paused. A pause that began before any
            // frame adds nothing to the total, because VideoTime starts at the first frame anyway.
            if (FirstFrame is { } first) _pausedTotal += Math.Max(0, time - Math.Max(paused, first));
            _pausedAt = null;
        }
    }

    /// <summary>Writes the held frame once more at <paramref name="time"/> — the file then
    /// runs the same length as the recording — and finishes the file. Returns how many seconds
    /// of video are in it.</summary>
    public double Stop(long time)
    {
        // The timer and the capture are stopped before taking the lock, so no repeat or new frame
        // can slip in after the last write.
        _keepAlive.Dispose();
        _capture.Stop();
        lock (_lock)
        {
            if (_stopped) return 0;
            _stopped = true;

            var written = 0.0;
            if (_writer != null)
            {
                // If the recording is stopped while paused, the file ends where the pause began.
                if (_pausedAt is { } paused) time = paused;
                var videoTime = FirstFrame != null ? VideoTime(time) : 0;
                // The closing frame is written only if it is more than half an interval past the
                // last write, so it never lands on top of one.
                if (_hasHeld && Failure == null && videoTime > _lastWritten + _frameInterval / 2)
                    try { _writer.WriteFrame(_held, videoTime); _lastWritten = videoTime; }
                    catch (Exception e) { Failure = e; }
                // The last frame counts for one frame period. With _lastWritten at 2 s and 30 fps,
                // this gives about 2.033 s.
                written = Math.Max(0, RecordingClock.Seconds(_lastWritten) + 1.0 / FrameRate);
                _writer.Finish();
            }
            return written;
        }
    }

    public void Dispose()
    {
        _keepAlive.Dispose();
        _capture.FrameArrived -= OnFrame;
        _capture.Dispose();
        _writer?.Dispose();
        _converter.Dispose();
        _held.Dispose();
        foreach (var recent in _recent) recent?.Dispose();
    }
}
