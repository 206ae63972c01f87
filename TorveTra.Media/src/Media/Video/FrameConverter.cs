using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TorveTra.Media.Video;

/// <summary>
/// <para>GPU scale-and-convert from BGRA to NV12, through the video processor.</para>
/// <para>Scales down only, never up, and letterboxes on limited-range black.</para>
/// <para>Each frame writes the next slot of a ring of textures whose processor
/// output views are built in Prepare, so a slot isn't overwritten while the
/// frames before it may still be read.</para>
/// </summary>
public sealed class FrameConverter : IDisposable
{
    /// <summary>
    /// A returned texture is overwritten after 12 more Convert calls; readers must be done with it
    /// by then.
    /// </summary>
    const int RingSize = 12;

    readonly GraphicsDevice _gpu;
    readonly ID3D11VideoDevice _video;
    readonly ID3D11VideoContext _context;

    readonly ID3D11Texture2D[] _ring = new ID3D11Texture2D[RingSize];
    readonly ID3D11VideoProcessorOutputView[] _outputs = new ID3D11VideoProcessorOutputView[RingSize];
    ID3D11VideoProcessorEnumerator? _enumerator;
    ID3D11VideoProcessor? _processor;
    (int, int) _input;

    int _next;

    /// <summary>The output width.</summary>
    public int Width { get; }

    /// <summary>The output height.</summary>
    public int Height { get; }

    public FrameConverter(GraphicsDevice gpu, int width, int height)
    {
        _gpu = gpu;
        Width = width;
        Height = height;
        // Throws when the device has no video device, as on WARP. Check HasVideoProcessor first.
        _video = gpu.Device.QueryInterface<ID3D11VideoDevice>();
        _context = gpu.Context.QueryInterface<ID3D11VideoContext>();

        for (var index = 0; index < RingSize; index++)
            _ring[index] = gpu.CreateTexture(width, height, Format.NV12,
                BindFlags.RenderTarget);
    }

    /// <summary>
    /// <para>Scales and converts the whole source into the next ring slot,
    /// NV12 limited range BT.709; the return is the slot written and its
    /// scale.</para>
    /// </summary>
    public (ID3D11Texture2D Texture, double Scale) Convert(ID3D11Texture2D source)
    {
        var description = source.Description;
        return Convert(source, (int)description.Width, (int)description.Height);
    }

    /// <summary>Size-overriding entry: converts the given width and height
    /// of the source, since the processor scales what it's told to
    /// show.</summary>
    public (ID3D11Texture2D Texture, double Scale) Convert(ID3D11Texture2D source, int width, int height)
    {
        // The video context works on the immediate context, so every call happens under the device
        // lock.
        return _gpu.Use(_ =>
        {
        // Output views belong to the enumerator, so a new input size rebuilds both.
        if (_processor == null || _input != (width, height)) Prepare(width, height);

        var slot = _next; _next = (_next + 1) % RingSize;
        // Bounded: the processor never upscales a small source to the
        // ring's size.
        var scale = Math.Min(1.0, Math.Min(Width / (double)width, Height / (double)height));
        // 2560×1080 into 1280×720 scales by 0.5 to 1280×540; the rest is background. 800×600 stays
        // 800×600 at top-left.
        var target = (Math.Max(2, (int)Math.Round(width * scale)), Math.Max(2, (int)Math.Round(height * scale)));
        var input = new VideoProcessorInputViewDescription {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
        };
        // Made per frame for the given source and released when the lambda returns.
        using var view = _video.CreateVideoProcessorInputView(
            source, _enumerator!, input);

        // Source to the top-left target rect, inside the full output.
            _context.VideoProcessorSetStreamSourceRect(
                _processor!, 0, true,
                new Vortice.RawRect(0, 0, width, height));
            _context.VideoProcessorSetStreamDestRect(
                _processor!, 0, true,
                new Vortice.RawRect(0, 0, target.Item1, target.Item2));
            _context.VideoProcessorSetOutputTargetRect(
                _processor!, true,
                new Vortice.RawRect(0, 0, Width, Height));
            _context.VideoProcessorSetOutputBackgroundColor(_processor!, true, new VideoColor {
                // Black, limited range.
                YCbCr = new VideoColorYCbCrA {
                    Y = 16f / 255f, Cb = 0.5f, Cr = 0.5f, A = 1,
                },
            });
        var stream = new VideoProcessorStream { Enable = true, InputSurface = view! };
        _context.VideoProcessorBlt(_processor!, _outputs[slot], 0, 1, new[] { stream })
            .CheckError();
        return (_ring[slot], scale);
        });
    }

    void Prepare(int width, int height)
    {
        // Only the views, processor and enumerator are rebuilt; the ring keeps its fixed output
        // size.
        foreach (var view in _outputs) view?.Dispose();
        _processor?.Dispose(); _enumerator?.Dispose();

        var content = new VideoProcessorContentDescription {
            // Progressive only - the source never interlaces.
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)width, InputHeight = (uint)height,
            OutputWidth = (uint)Width, OutputHeight = (uint)Height,
            // The rates are never sent to anything downstream - informational.
            InputFrameRate = new Rational(60, 1), OutputFrameRate = new Rational(60, 1),
            Usage = VideoUsage.PlaybackNormal,
        };
        _enumerator = _video.CreateVideoProcessorEnumerator(content);
        _processor = _video.CreateVideoProcessor(_enumerator, 0);

        // Full-range RGB in, BT.709 limited-range YCbCr out.
        using (var context1 = _context.QueryInterfaceOrNull<ID3D11VideoContext1>()) {
            // Without the newer interface, no color space is set here.
            if (context1 != null) {
                context1.VideoProcessorSetStreamColorSpace1(_processor, 0,
                    Vortice.DXGI.ColorSpaceType.RgbFullG22NoneP709);
                context1.VideoProcessorSetOutputColorSpace1(_processor,
                    Vortice.DXGI.ColorSpaceType.YcbcrStudioG22LeftP709);
            }
        }
        // No automatic enhancements - the output is the plain conversion.
        _context.VideoProcessorSetStreamAutoProcessingMode(_processor, 0, false);

        var output = new VideoProcessorOutputViewDescription {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        };

        for (var index = 0; index < RingSize; index++)
            _outputs[index] = _video.CreateVideoProcessorOutputView(
                _ring[index], _enumerator, output);

        _input = (width, height);
    }

    public void Dispose()
    {
        foreach (var output in _outputs) output?.Dispose();
        foreach (var texture in _ring) texture?.Dispose();
        _processor?.Dispose(); _enumerator?.Dispose();
        _context.Dispose(); _video.Dispose();
    }
}
