/*
 * Reads a Direct3D 11 texture back to the CPU and draws it into a fixed-size, opaque BGRA Skia
 * bitmap whose pixels and stride callers read after Convert. Convert copies the source into a
 * cached staging texture, maps it and draws the frame shrunk to fit at the top-left on black;
 * before the first Convert the bitmap is all black. Dispose releases the staging texture and the
 * bitmap.
 */
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TorveTra.Media.Video;

public sealed class CpuFrameScaler : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    private readonly GraphicsDevice _gpu;
    private readonly SKBitmap _output;
    private ID3D11Texture2D? _staging;

    public CpuFrameScaler(GraphicsDevice gpu, int width, int height)
    {
        _gpu = gpu;
        Width = width;
        Height = height;
        _output = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        _output.Erase(SKColors.Black);
    }

    public ReadOnlySpan<byte> Pixels => _output.GetPixelSpan();
    public int Stride => _output.RowBytes;

    // Fits the frame within the target and returns the applied scale (0-1]; content smaller than the target is never enlarged.
    public double Convert(ID3D11Texture2D source, int width, int height)
    {
        // Scale is capped at 1: a 1920 by 1080 frame into 1280 by 720 gives 2/3 and 1280 by 720,
        // while a 640 by 480 frame stays 640 by 480 with black beyond it.
        var scale = Math.Min(1, Math.Min((double)Width / width, (double)Height / height));
        var outWidth = Math.Max(2, (int)Math.Round(width * scale));
        var outHeight = Math.Max(2, (int)Math.Round(height * scale));
        var description = source.Description;
        _gpu.Use(context =>
        {
            // The staging texture is reused across calls and rebuilt only on a size change, since
            // CopyResource needs matching dimensions; the source must also be BGRA-compatible.
            if (_staging == null || _staging.Description.Width != description.Width || _staging.Description.Height != description.Height)
            {
                _staging?.Dispose();
                _staging = _gpu.CreateTexture((int)description.Width, (int)description.Height, Format.B8G8R8A8_UNorm, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
            }
            context.CopyResource(_staging, source);
            var mapped = context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // Clamping to the texture size keeps reads inside the mapped data, and RowPitch
                // accounts for padded rows.
                var srcWidth = (int)Math.Min(width, description.Width);
                var srcHeight = (int)Math.Min(height, description.Height);
                using var frame = SKImage.FromPixels(new SKImageInfo(srcWidth, srcHeight, SKColorType.Bgra8888, SKAlphaType.Opaque), mapped.DataPointer, (int)mapped.RowPitch);
                using var canvas = new SKCanvas(_output);
                canvas.Clear(SKColors.Black);
                var sampling = scale < 1 ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest);
                canvas.DrawImage(frame, SKRect.Create(0, 0, outWidth, outHeight), sampling, null);
            }
            finally { context.Unmap(_staging, 0); }
        });
        return scale;
    }

    public void Dispose() { _staging?.Dispose(); _output.Dispose(); }
}
