using System.Runtime.InteropServices;
using TorveTra.Media.Video;
using Vortice.Direct3D11;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;

namespace TorveTra.Media.Capture;

/// <summary>
/// One frame of a capture, on the source's own texture: it is good only while
/// <see cref="ScreenCapture.FrameArrived"/> runs, since the source reuses it.
/// </summary>
/// <param name="Time">On the <see cref="RecordingClock"/>.</param>
/// <param name="Width">The picture's width, which may be less than the texture's.</param>
/// <param name="Height">The picture's height, which may be less than the texture's.</param>
public sealed record CapturedFrame(long Time, ID3D11Texture2D Texture, int Width, int Height);

/// <summary>
/// A window or a display captured with Windows' graphics capture, frame by frame onto the
/// graphics device's own textures. The pointer is left out: the recording draws its own.
/// </summary>
public sealed class ScreenCapture : IDisposable
{
    const DirectXPixelFormat PixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    const int Buffers = 2;

    static readonly Guid s_itemInterop = new("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
    static readonly Guid s_item = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    static readonly Guid s_accessStatics = new("743ed370-06ec-5040-a58a-901f0f757095");
    static readonly Guid s_session3 = new("f2cdd966-22ae-5ea1-9596-3a289344c3be");
    static readonly Guid s_dxgiAccess = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");

    /// <summary>Set once Windows has allowed captures without the border it draws.</summary>
    static bool s_borderless;

    readonly IDirect3DDevice _device;
    readonly GraphicsCaptureItem _item;
    readonly Direct3D11CaptureFramePool _pool;
    readonly object _lock = new();
    GraphicsCaptureSession? _session;
    SizeInt32 _poolSize;

    /// <summary>The source's size when the capture was made.</summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>Raised on a capture thread for each new picture.</summary>
    public event Action<CapturedFrame>? FrameArrived;

    /// <summary>The window closed or the display went away.</summary>
    public event Action? SourceClosed;

    /// <summary>Whether this Windows can capture the screen this way.</summary>
    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    ScreenCapture(GraphicsDevice gpu, GraphicsCaptureItem item)
    {
        _item = item;
        _device = gpu.CreateWinRTDevice();
        _poolSize = item.Size;
        Width = _poolSize.Width;
        Height = _poolSize.Height;
        // Free-threaded, so frames arrive on a capture thread with no dispatcher needed.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, PixelFormat, Buffers, _poolSize);
        _pool.FrameArrived += OnFrame;
        _item.Closed += OnClosed;
    }

    /// <summary>Captures a window, by its handle.</summary>
    public static ScreenCapture ForWindow(GraphicsDevice gpu, nint hwnd) => new(gpu, CreateItem(hwnd, 3));

    /// <summary>Captures a display, by its monitor handle.</summary>
    public static ScreenCapture ForDisplay(GraphicsDevice gpu, nint hmonitor) => new(gpu, CreateItem(hmonitor, 4));

    /// <summary>
    /// Asks Windows once to leave off the border it draws around what is being captured. Windows
    /// before that choice existed keep the border.
    /// </summary>
    public static async Task RequestBorderlessAsync()
    {
        if (s_borderless) return;
        IAsyncOperation<AppCapabilityAccessStatus> operation;
        try
        {
            using var statics = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureAccess", s_accessStatics);
            operation = RequestAccess(statics.ThisPtr);
        }
        catch (COMException) { return; }
        s_borderless = await operation.AsTask() == AppCapabilityAccessStatus.Allowed;
    }

    /// <summary>GraphicsCaptureAccess.RequestAccessAsync(Borderless), which this Windows SDK
    /// does not project.</summary>
    static unsafe IAsyncOperation<AppCapabilityAccessStatus> RequestAccess(nint statics)
    {
        nint result;
        var request = (delegate* unmanaged[Stdcall]<nint, int, nint*, int>)(*(nint**)statics)[6];
        Marshal.ThrowExceptionForHR(request(statics, 0, &result));
        try { return MarshalInterface<IAsyncOperation<AppCapabilityAccessStatus>>.FromAbi(result); }
        finally { Marshal.Release(result); }
    }

    /// <summary>A capture item from IGraphicsCaptureItemInterop: slot 3 takes a window, 4 a monitor.</summary>
    static unsafe GraphicsCaptureItem CreateItem(nint handle, int slot)
    {
        using var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem", s_itemInterop);
        var interop = factory.ThisPtr;
        var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(nint**)interop)[slot];
        nint item;
        var iid = s_item;
        Marshal.ThrowExceptionForHR(create(interop, handle, &iid, &item));
        // FromAbi takes its own reference; the one handed back is released.
        try { return GraphicsCaptureItem.FromAbi(item); }
        finally { Marshal.Release(item); }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_session != null) return;
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            if (s_borderless) LeaveOffBorder(_session);
            _session.StartCapture();
        }
    }

    /// <summary>IGraphicsCaptureSession3.IsBorderRequired = false, where the session has it.</summary>
    static unsafe void LeaveOffBorder(GraphicsCaptureSession session)
    {
        var iid = s_session3;
        if (Marshal.QueryInterface(((IWinRTObject)session).NativeObject.ThisPtr, in iid, out var session3) < 0) return;
        try
        {
            var setBorder = (delegate* unmanaged[Stdcall]<nint, byte, int>)(*(nint**)session3)[7];
            Marshal.ThrowExceptionForHR(setBorder(session3, 0));
        }
        finally { Marshal.Release(session3); }
    }

    void OnFrame(Direct3D11CaptureFramePool pool, object args)
    {
        using var frame = pool.TryGetNextFrame();
        if (frame == null) return;
        var content = frame.ContentSize;
        using (var texture = TextureOf(frame.Surface))
        {
            var description = texture.Description;
            FrameArrived?.Invoke(new CapturedFrame(frame.SystemRelativeTime.Ticks, texture,
                Math.Min(content.Width, (int)description.Width), Math.Min(content.Height, (int)description.Height)));
        }
        // A source that changed size gets buffers of its new size from the next frame on.
        if (content.Width != _poolSize.Width || content.Height != _poolSize.Height)
        {
            _poolSize = content;
            pool.Recreate(_device, PixelFormat, Buffers, content);
        }
    }

    /// <summary>The Direct3D texture behind a capture surface.</summary>
    static unsafe ID3D11Texture2D TextureOf(IDirect3DSurface surface)
    {
        var abi = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            var iid = s_dxgiAccess;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(abi, in iid, out var access));
            try
            {
                var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)access)[3];
                var textureIid = typeof(ID3D11Texture2D).GUID;
                nint texture;
                Marshal.ThrowExceptionForHR(getInterface(access, &textureIid, &texture));
                return new ID3D11Texture2D(texture);
            }
            finally { Marshal.Release(access); }
        }
        finally { Marshal.Release(abi); }
    }

    void OnClosed(GraphicsCaptureItem sender, object args) => SourceClosed?.Invoke();

    /// <summary>Ends the capture.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            _pool.FrameArrived -= OnFrame;
            _session?.Dispose();
            _session = null;
        }
    }

    public void Dispose()
    {
        Stop();
        _item.Closed -= OnClosed;
        _pool.Dispose();
        _device.Dispose();
    }
}
