using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TorveTra.Media.Video;

/// <summary>
///     Converts capture frames to the encoder's NV12 input with the GPU's own video processor — scaling, the color
///     representation change, and the copy in one <c>VideoProcessorBlt</c>, so the encode never steps back to the CPU
///     for pixel conversion.
/// </summary>
public sealed class FrameConverter : IDisposable
{
    /// <summary>Output buffers in flight, reused round-robin</summary>
    private const int RingSize = 12;
    /// <summary>
    /// Each slot is written again only after RingSize more conversions, so a returned texture stays
    /// valid until then.
    /// </summary>
    private readonly ID3D11Texture2D[] _ring = new ID3D11Texture2D[RingSize];
    private readonly GraphicsDevice _gpu;
    private readonly ID3D11VideoDevice _video;
    private readonly ID3D11VideoContext _context;
    private readonly ID3D11VideoProcessorOutputView[] _outputs = new ID3D11VideoProcessorOutputView[RingSize];
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private (int Width, int Height) _input;
    private int _next;
    public int Width { get; }
    public int Height { get; }

    public FrameConverter(GraphicsDevice gpu, int width, int height)
    {
        _gpu = gpu;
        Width = width;
        Height = height;
        _video = gpu.Device.QueryInterface<ID3D11VideoDevice>();
        _context = gpu.Context.QueryInterface<ID3D11VideoContext>();
        for (var i = 0; i < RingSize; i++)
        {
            // NV12 textures need even sizes, so the width and height given here must be even.
            _ring[i] = gpu.CreateTexture(width, height, Format.NV12, BindFlags.RenderTarget);
        }
    }

    /// <summary>Converts a captured frame at its own full size.</summary>
    public (ID3D11Texture2D Texture, double FillRatio) Convert(ID3D11Texture2D source)
    {
        var description = source.Description;
        var width = (int)description.Width;
        var height = (int)description.Height;
        return Convert(source, width, height);
    }
    /// <summary>
    ///     Converts a captured frame — fit into the encoder's dimensions with its aspect kept, never upscaled — and tells
    ///     the caller how much of the output it covers, since the rest stays black.
    /// </summary>
    public (ID3D11Texture2D Texture, double FillRatio) Convert(ID3D11Texture2D source, int width, int height) =>
        _gpu.Use(_ =>
        {
            // The processor depends on the input size, so it is rebuilt only when that size
            // changes.
            if (_processor is null || _input != (width, height))
            {
                Prepare(width, height);
            }
            var slot = _next;
            _next = (_next + 1) % RingSize;
            // Fit ratio, capped at 1 so small frames are never enlarged. A 2560 by 1440 frame into
            // 1920 by 1080 gives 0.75; the same ratio is returned as the fill.
            var scale = Math.Min(1D, Math.Min((double)Width / width, (double)Height / height));
            // At least 2 pixels, since chroma covers 2 by 2 blocks and a smaller destination would
            // be empty.
            var scaledWidth = Math.Max(2, (int)Math.Round(width * scale));
            var scaledHeight = Math.Max(2, (int)Math.Round(height * scale));
            var inputDescription = new VideoProcessorInputViewDescription
            {
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
            };
            // The view is tied to the enumerator, so it must be made after Prepare and is released
            // once the blit is done.
            using var input = _video.CreateVideoProcessorInputView(source, _enumerator!, inputDescription);
            _context.VideoProcessorSetStreamSourceRect(_processor!, 0, true, new RawRect(0, 0, width, height));
            // The scaled picture sits in the top-left corner; the rest of the output takes the
            // background colour.
            _context.VideoProcessorSetStreamDestRect(_processor!, 0, true, new RawRect(0, 0, scaledWidth, scaledHeight));
            _context.VideoProcessorSetOutputTargetRect(_processor!, true, new RawRect(0, 0, Width, Height));
            // The letterbox is studio-range black: luma 16 with neutral chroma
            _context.VideoProcessorSetOutputBackgroundColor(_processor!, true, new VideoColor
            {
                YCbCr = new VideoColorYCbCrA { Y = 16f / 255, Cb = 0.5f, Cr = 0.5f, A = 1 },
            });
            var stream = new VideoProcessorStream { Enable = true, InputSurface = input };
            _context.VideoProcessorBlt(_processor!, _outputs[slot], 0, 1, [stream]).CheckError();
            return (_ring[slot], scale);
        });

    /// <summary>
    ///     (Re)creates the processor and its output views for an input size — the frame size changes only when the
    ///     captured window resizes
    /// </summary>
    private void Prepare(int width, int height)
    {
        // Old views and processor are released first because they belong to the enumerator being
        // replaced.
        foreach (var output in _outputs)
        {
            output?.Dispose();
        }
        _processor?.Dispose();
        _enumerator?.Dispose();
        var contentDescription = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)width, InputHeight = (uint)height, OutputWidth = (uint)Width, OutputHeight = (uint)Height,
            InputFrameRate = new Rational(60, 1), OutputFrameRate = new Rational(60, 1), Usage = VideoUsage.PlaybackNormal,
        };
        _enumerator = _video.CreateVideoProcessorEnumerator(contentDescription);
        _processor = _video.CreateVideoProcessor(_enumerator, 0);
        var outputDescription = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        };
        for (var i = 0; i < RingSize; i++)
        {
            _outputs[i] = _video.CreateVideoProcessorOutputView(_ring[i], _enumerator, outputDescription);
        }
        // The input is declared full-range RGB with Rec.709 primaries, the output studio-range BT.709 YCbCr
        var context1 = _context.QueryInterfaceOrNull<ID3D11VideoContext1>();
        context1?.VideoProcessorSetStreamColorSpace1(_processor, 0, ColorSpaceType.RgbFullG22NoneP709);
        context1?.VideoProcessorSetOutputColorSpace1(_processor, ColorSpaceType.YcbcrStudioG22LeftP709);
        context1?.Dispose();
        // Automatic processing is switched off so the driver adds no enhancement beyond the
        // conversion.
        _context.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);
        _input = (width, height);
    }
    public void Dispose()
    {
        foreach (var output in _outputs)
        {
            output?.Dispose();
        }
        foreach (var texture in _ring)
        {
            texture?.Dispose();
        }
        _processor?.Dispose();
        _enumerator?.Dispose();
        _context.Dispose();
        _video.Dispose();
    }
}
