using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace TorveTra.Media.Video;

/// <summary>
/// <para>The video shell's graphics device: one D3D11 device for the decode
/// path and for WinRT capture.</para>
/// </summary>
public sealed class GraphicsDevice : IDisposable
{
    readonly object _lock = new();

    /// <summary>
    /// Tried in this order; the device gets the first level the adapter supports.
    /// </summary>
    static readonly FeatureLevel[] Levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0, FeatureLevel.Level_10_1 };

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }

    /// <summary>Whether the device can convert on the graphics path - the
    /// software rasterizer can't.</summary>
    public bool HasVideoProcessor { get; }

    /// <summary>
    /// hardware is false for WARP, which leaves HasVideoProcessor false, so FrameConverter must not
    /// be built on it.
    /// </summary>
    GraphicsDevice(ID3D11Device device, bool hardware)
    {
        Device = device;
        Context = device.ImmediateContext;

        // One device, several threads: the decode, the capture's delivery
        // and the clock all reach in - the lock is the contract, and
        // multithread-protected is the wire.
        using (var multithread = device.QueryInterface<ID3D11Multithread>())
            multithread.SetMultithreadProtected(true);

        // Only a hardware device is asked for a video device.
        if (hardware) {
            using var video = device.QueryInterfaceOrNull<ID3D11VideoDevice>();
            if (video != null) HasVideoProcessor = true;
        }
    }

    /// <summary>The DXGI device manager shared with the MFTs, so their texture
    /// outputs are D3D11 textures on this device.</summary>
    public IMFDXGIDeviceManager Manager {
        get {
            // Same lock as Use, so creating the manager can't interleave with context work.
            lock (_lock) {
                if (_manager == null) {
                    // Throws MediaFoundationMissingException before anything is cached, so a later
                    // read tries again.
                    MediaFoundationRuntime.Start();
                    var manager = MediaFactory.MFCreateDXGIDeviceManager();
                    // Binds the manager to this device, so MFT outputs land on textures this
                    // context can read.
                    manager.ResetDevice(Device).CheckError();
                    _manager = manager;
                }
                return _manager;
            }
        }
    }
    IMFDXGIDeviceManager? _manager;

    public static GraphicsDevice Create()
    {
        // BGRA support is what the conversion and the upload both presume;
        // video support is what the decode wants for its textures.
        var flags = DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport;
        ID3D11Device? device;
        // VideoSupport is asked only of hardware; CreateSoftware leaves it off.
        var result = D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, flags, Levels, out device);
        if (result.Success && device != null) return new GraphicsDevice(device, hardware: true);

        // No adapter is not a failure: the software rasterizer takes over.
        return CreateSoftware();
    }

    /// <summary>The Basic Render Driver device - the last resort when the
    /// adapter is missing or refuses.</summary>
    public static GraphicsDevice CreateSoftware()
    {
        // CheckError throws if even WARP fails, so Create never returns without a device.
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Warp, DeviceCreationFlags.BgraSupport,
            Levels, out var device).CheckError();
        return new GraphicsDevice(device!, hardware: false);
    }

    /// <summary>Runs an action against the context under the device lock -
    /// every library user goes through this, so the lock is the
    /// contract.</summary>
    public void Use(Action<ID3D11DeviceContext> action)
    {
        // Monitor locks are reentrant, so an action can call Use or Manager again on the same
        // thread.
        lock (_lock) action(Context);
    }

    /// <summary>Value-returning form of <see cref="Use(Action{ID3D11DeviceContext})"/> -
    /// the conversion's entry point needs it.</summary>
    public T Use<T>(Func<ID3D11DeviceContext, T> action)
    {
        lock (_lock) return action(Context);
    }

    /// <summary>A single-mip texture of the given format and bind - the
    /// conversion's ring.</summary>
    public ID3D11Texture2D CreateTexture(int width, int height, Format format, BindFlags bind,
        ResourceUsage usage = ResourceUsage.Default, CpuAccessFlags cpu = CpuAccessFlags.None)
    {
        var description = new Texture2DDescription {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = usage, BindFlags = bind, CPUAccessFlags = cpu,
        };
        return Device.CreateTexture2D(ref description);
    }

    /// <summary>
    /// <para>A <c>Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice</c> over
    /// this device - the shape WGC wants for its frame pool, and what lets a
    /// captured frame reach the pool's texture with no copy and no readback.</para>
    /// </summary>
    public Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice CreateWinRTDevice()
    {
        using var dxgi = Device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var pointer));
        // The marshalled device holds its own reference; ours is released on
        // every path.
        try {
            // FromAbi takes its own reference; the Release in finally drops the one the bridge
            // handed back.
            return WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(pointer);
        }
        finally {
            Marshal.Release(pointer);
        }
    }

    // The DXGI-to-WinRT device bridge.
    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    public void Dispose()
    {
        // The manager holds the device, so it goes first; the device goes last.
        _manager?.Dispose();
        Context.Dispose();
        Device.Dispose();
    }
}
