using TorveTra.Media.Capture;
using TorveTra.Media.Video;
using TorveTra.Model;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using WinRT;
using WinRT.Interop;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace TorveTra.Recording;

/// <summary>
/// 用 WinRT 的 MediaCapture 录制镜头：每一帧转成 BGRA，推给预览并写入视频文件；
/// 暂停的时长会从写入的时间戳里扣除。
/// </summary>
public sealed class CameraRecorder : IAsyncDisposable
{
    private readonly Windows.Media.Capture.MediaCapture _capture;
    private readonly MediaFrameReader _reader;
    private readonly VideoWriter _writer;
    private readonly object _lock = new();
    private long? _first;
    private long _lastWritten = long.MinValue;
    /// <summary>
    /// Continuations run asynchronously so waiters never resume on the frame thread while the lock
    /// is held.
    /// </summary>
    private readonly TaskCompletionSource _firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public int Width { get; }
    public int Height { get; }
    public Exception? Failure { get; private set; }

    private CameraRecorder(Windows.Media.Capture.MediaCapture capture, MediaFrameReader reader, VideoWriter writer, int width, int height)
    {
        _capture = capture; _reader = reader; _writer = writer; Width = width; Height = height;
        _reader.FrameArrived += OnFrame;
    }

    /// <summary>打开镜头并准备写入 path；无镜头或初始化失败时抛出。
    ///
    /// 捕获格式取最接近 1280×720、30 fps 的支持格式。</summary>
    public static async Task<CameraRecorder> OpenAsync(string path, string? deviceId)
    {
        Windows.Media.Capture.MediaCapture capture = new();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId ?? "",
                StreamingCaptureMode = StreamingCaptureMode.Video,
                // CPU：帧以 SoftwareBitmap 交付
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            });

            // Prefers the colour stream meant for recording and falls back to any colour source.
            MediaFrameSource source =
                capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color
                                                              && s.Info.MediaStreamType == Windows.Media.Capture.MediaStreamType.VideoRecord)
                ?? capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                ?? throw new InvalidOperationException("The camera has no picture.");

            // 最接近 1280×720、30 fps 的支持格式
            MediaFrameFormat? format = source.SupportedFormats
                .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 1280) + Math.Abs((int)f.VideoFormat.Height - 720))
                .ThenBy(f => Math.Abs((double)f.FrameRate.Numerator / Math.Max(f.FrameRate.Denominator, 1) - 30))
                .FirstOrDefault();
            if (format is not null) await source.SetFormatAsync(format);

            // Rounded down to even: 1281×721 becomes 1280×720. Frames smaller than this are only
            // previewed.
            int width = (int)(source.CurrentFormat.VideoFormat.Width / 2) * 2;
            int height = (int)(source.CurrentFormat.VideoFormat.Height / 2) * 2;
            MediaFrameReader reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;   // 只取最新一帧

            VideoWriter writer = VideoWriter.Create(path,
                new VideoWriterSettings(width, height, 30, 6_000_000, VideoCodec.H264),
                FrameInput.Bgra, null);
            return new CameraRecorder(capture, reader, writer, width, height);
        }
        catch
        {
            // On failure this method disposes the capture. On success the recorder owns it.
            capture.Dispose();
            throw;
        }
    }

    public async Task StartAsync()
    {
        MediaFrameReaderStartStatus status = await _reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException($"The camera did not start ({status}).");
    }

    /// <summary>镜头首帧比屏幕首帧提前的秒数；镜头还没有写下帧时为 null。</summary>
    public double? Lead(long screenFirstFrame)
        => _first is { } f ? RecordingClock.Seconds(screenFirstFrame - f) : null;

    /// <summary>最多等 most 的时间，返回镜头的首帧是否已写下。</summary>
    public async Task<bool> WaitForFirstFrameAsync(TimeSpan most)
        => await Task.WhenAny(_firstFrame.Task, Task.Delay(most)) == _firstFrame.Task;

    /// <summary>每一帧都推给预览（BGRA 像素、宽、高），暂停时也一样。</summary>
    public event Action<byte[], int, int>? Preview;

    private long _pausedTotal;
    private long? _pausedAt;

    /// <summary>
    /// Repeated pauses keep the earliest pause time.
    /// </summary>
    public void Pause(long time) { lock (_lock) _pausedAt ??= time; }
    public void Resume(long time)
    {
        lock (_lock)
        {
            if (_pausedAt is not { } p) return;
            // Only paused time after the first written frame is counted. First 100, paused at 50,
            // resumed at 300 adds 200. Before any frame, nothing is added.
            if (_first is { } f) _pausedTotal += Math.Max(0, time - Math.Max(p, f));
            _pausedAt = null;
        }
    }

    private bool _stopped;
    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        using MediaFrameReference? frame = sender.TryAcquireLatestFrame();
        if (frame?.VideoMediaFrame?.SoftwareBitmap is not { } raw || frame.SystemRelativeTime is not { } t) return;
        using (raw)
        using (SoftwareBitmap? converted = raw.BitmapPixelFormat == BitmapPixelFormat.Bgra8 ? null : SoftwareBitmap.Convert(raw, BitmapPixelFormat.Bgra8))
        {
            SoftwareBitmap bitmap = converted ?? raw;
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
            Windows.Storage.Streams.Buffer buffer = new((uint)(width * height * 4));
            bitmap.CopyToBuffer(buffer);
            byte[] pixels = buffer.ToArray();

            long time = t.Ticks;
            lock (_lock)
            {
                if (_stopped || Failure is not null) return;   // 停止后或写入失败后不再碰已关闭的流
                // Handlers run on the frame thread while the lock is held.
                Preview?.Invoke(pixels, width, height);

                // 暂停中，或画面小于录制尺寸 → 只推给预览，不写文件。
                if (_pausedAt is not null || width < Width || height < Height) return;
                _first ??= time;
                _firstFrame.TrySetResult();
                // First 1000, now 5000, paused 1500 gives 2500.
                long presentation = time - _first.Value - _pausedTotal;
                // Keeps written timestamps strictly increasing and drops repeated or earlier ones.
                if (presentation <= _lastWritten) return;
                // A failed write is kept in Failure, and every later frame is ignored.
                try { _writer.WriteFrame(pixels, width * 4, presentation); _lastWritten = presentation; }
                catch (Exception ex) { Failure = ex; }
            }
        }
    }

    /// <summary>停下镜头并收口已写的部分；返回是否写下过画面。</summary>
    public async Task<bool> StopAsync()
    {
        // Taking the lock waits for any frame that is still writing, so the writer is never
        // disposed while a frame is being written.
        lock (_lock) _stopped = true;   // 此后的帧不要碰已经关闭的流（FrameArrived 不随 StopAsync 停止）
        // Any write raises this above its starting value.
        bool opened = _lastWritten > long.MinValue;
        await DisposeAsync();
        return opened;
    }

    public async ValueTask DisposeAsync()
    {
        _reader.FrameArrived -= OnFrame;
        try { await _reader.StopAsync(); } catch { /* the session closed on its own */ }
        _reader.Dispose();
        _writer.Dispose();
        _capture.Dispose();
    }
}
