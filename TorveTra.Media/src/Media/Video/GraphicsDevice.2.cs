using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace TorveTra.Media.Video;

/// <summary>
///     The GPU both halves of a recording run on — the capturing's zero-copy frames only pay off while the encoding
///     that follows them is a zero-copy conversion rather than a round trip through system memory, so the two share one
///     device and one DXGI device manager.
/// </summary>
public sealed class GraphicsDevice : IDisposable
{
    /// <summary>
    /// Serializes all work on the shared immediate context across threads.
    /// </summary>
    private readonly object _lock = new();

    private GraphicsDevice(ID3D11Device device)
    {
        Device = device;
        // ImmediateContext hands out a new managed instance per access, so it is read once and held
        Context = device.ImmediateContext;
        // The context is shared between the capture's and the encoder's threads, so Direct3D's own multithread
        // protection is switched on
        using (var multithread = device.QueryInterface<ID3D11Multithread>())
        {
            multithread.SetMultithreadProtected(true);
        }
        // The device manager needs Media Foundation started, so Start runs before it is created.
        MediaFoundationRuntime.Start();
        Manager = MediaFactory.MFCreateDXGIDeviceManager();
        // Hands this device to the manager so encoders opened through it work on the same GPU.
        Manager.ResetDevice(device).CheckError();
    }
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public IMFDXGIDeviceManager Manager { get; }
    /// <summary>
    ///     Runs work under the immediate context's lock — the capture and the encoder both submit their work through it
    /// </summary>
    public void Use(Action<ID3D11DeviceContext> action)
    {
        lock (_lock)
        {
            // The action must not keep the context past its return, since the lock is released
            // then.
            action(Context);
        }
    }
    /// <summary>See <see cref="Use(Action{ID3D11DeviceContext})"/></summary>
    public T Use<T>(Func<ID3D11DeviceContext, T> action)
    {
        lock (_lock)
        {
            return action(Context);
        }
    }
    public ID3D11Texture2D CreateTexture(int width, int height, Format format, BindFlags bind, ResourceUsage usage = ResourceUsage.Default,
        CpuAccessFlags cpu = CpuAccessFlags.None)
    {
        var description = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDescription = new SampleDescription(1, 0),
            Usage = usage, BindFlags = bind, CPUAccessFlags = cpu,
        };
        return Device.CreateTexture2D(description);
    }
    /// <summary>The device over the same underlying Direct3D device, as the WinRT type Windows Graphics Capture takes</summary>
    public Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice CreateWinRTDevice()
    {
        using var dxgiDevice = Device.QueryInterface<IDXGIDevice>();
        // A failing HRESULT throws here before any pointer is released.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var graphicsDevice));
        try
        {
            return WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(graphicsDevice);
        }
        finally
        {
            // FromAbi takes its own reference, so the one the creation handed back is released here
            Marshal.Release(graphicsDevice);
        }
    }
    public void Dispose()
    {
        // The manager goes first because it refers to the device.
        Manager.Dispose();
        Context.Dispose();
        Device.Dispose();
    }

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);
}
