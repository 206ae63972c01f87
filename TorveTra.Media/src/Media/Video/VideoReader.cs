using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace TorveTra.Media.Video;

/// <summary>
/// <para>The media factory, where the platform allows it: on Windows Server
/// and some N editions it ships missing.</para>
/// </summary>
public static class MediaFoundationRuntime
{
    /// <summary>
    /// 1 once MFStartup has succeeded; TryStart puts it back to 0 on failure, so the flag records
    /// only a startup that took.
    /// </summary>
    static int s_started;

    /// <summary>
    /// <para>Whether media decoding is available - asked once, by starting
    /// it.</para>
    /// </summary>
    public static bool IsAvailable { get { return !MissingForChecks && s_available.Value; } }

    /// <summary>
    /// <para>Forces the answer to "missing", for tests of that answer.</para>
    /// </summary>
    internal static bool MissingForChecks { get; set; }

    /// <summary>
    /// <para>Initializes the media foundation - once - or says why it can't
    /// be.</para>
    /// </summary>
    public static void Start() {
        // IsAvailable normally runs TryStart already, so the exchange below usually finds 1 and
        // does nothing; it covers a reset flag.
        if (!IsAvailable) throw new MediaFoundationMissingException();
        if (Interlocked.Exchange(ref s_started, 1) == 0) MediaFactory.MFStartup(fastStartup: false).CheckError();
    }

    // Any of the three ways of going: the module isn't there, the factory in
    // it isn't, or the startup won't take.
    static bool TryStart()
    {
        try {
            if (Interlocked.Exchange(ref s_started, 1) == 0)
                MediaFactory.MFStartup(fastStartup: false).CheckError();
            return true;
        } catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or SharpGenException or COMException) {
            Interlocked.Exchange(ref s_started, 0);
            return false;
        }
    }
    /// <summary>
    /// Lazy's default thread-safety mode runs TryStart once across threads and caches the answer
    /// for the process.
    /// </summary>
    static readonly Lazy<bool> s_available = new(TryStart);
}

/// <summary>
/// <para>Media decoding has no component on this machine - and the app
/// otherwise asks whether it's there, rather than learning it when it can't
/// start.</para>
/// </summary>
public sealed class MediaFoundationMissingException : InvalidOperationException
{
    public MediaFoundationMissingException() : base(
        "Windows' Media Foundation is missing: on Windows Server, add the Media Foundation feature; " +
        "on an N edition of Windows, install the Media Feature Pack.") { }
}

/// <summary>
/// <para>A video file's duration, size and frame rate.</para>
/// </summary>
public sealed record VideoInfo(double Duration, int Width, int Height, double FrameRate);

/// <summary>
/// <para>One decoded frame. Disposing it returns the pixels to the pool -
/// playback recycles its buffers rather than allocating per frame.</para>
/// </summary>
public sealed class VideoFrame : IDisposable
{
    byte[]? _pixels;

    /// <summary>
    /// Seconds. Covers widens the window by 1e-6 on each edge to absorb rounding.
    /// </summary>
    public double Time { get; }
    public double Duration { get; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Rows are packed with no padding, 4 bytes a pixel.
    /// </summary>
    public int Stride { get { return Width * 4; } }

    /// <summary>Packed BGRA, <see cref="Stride"/> bytes a row; straight
    /// alpha.</summary>
    public byte[] Pixels { get { return _pixels ?? throw new ObjectDisposedException(nameof(VideoFrame)); } }

    /// <summary>
    /// pixels must come from ArrayPool&lt;byte&gt;.Shared, since Dispose returns it there; a rented
    /// array may be longer than Stride × Height.
    /// </summary>
    internal VideoFrame(double time, double duration, int width, int height, byte[] pixels)
    {
        Time = time;
        Duration = duration;
        Width = width;
        Height = height;
        _pixels = pixels;
    }

    /// <summary>Whether the frame is on-screen at that time.</summary>
    public bool Covers(double time) { return time >= Time - 1e-6 && time < Time + Math.Max(Duration, 1e-3) - 1e-6; }

    public void Dispose()
    {
        // The exchange returns the array to the pool once only, even if Dispose runs twice or on
        // two threads; Pixels throws afterwards.
        var pixels = Interlocked.Exchange(ref _pixels, null);
        if (pixels != null) System.Buffers.ArrayPool<byte>.Shared.Return(pixels);
    }
}
