/*
 * Decodes the first video stream of a file into BGRA frames with the Media Foundation source
 * reader. The constructor selects only that stream and asks for RGB32 output, converted either by
 * the graphics card's video processor or in software. It records size, frame rate and duration in
 * Info. Callers may Seek, then call ReadNext until it returns null; each returned VideoFrame owns
 * a pooled pixel array and must be disposed by the caller. Media Foundation times come in
 * 100-nanosecond ticks and are converted to seconds throughout.
 */
using System;
using System.Buffers;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace TorveTra.Media.Video;

public sealed class VideoReader : IDisposable
{
    private readonly IMFSourceReader _reader;
    /// <summary>
    /// Set once end of stream is reported, so later ReadNext calls return null without touching the
    /// reader; Seek clears it.
    /// </summary>
    private bool _ended;

    public VideoInfo Info { get; }

    public string Path { get; }

    /// <summary>True when the film decodes on the graphics card.</summary>
    public bool Hardware { get; }

    /// <summary>
    /// With a device that has a video processor, the film decodes on its card (DXVA through
    /// <see cref="GraphicsDevice.Manager"/>); the frames still come back as BGRA in memory.
    /// </summary>
    public VideoReader(string path, GraphicsDevice? gpu = null)
    {
        // Media Foundation is started before the first MediaFactory call.
        MediaFoundationRuntime.Start();
        Path = path;
        Hardware = gpu is { HasVideoProcessor: true };
        using var attributes = MediaFactory.MFCreateAttributes(2);
        // On the card path the Direct3D device manager is handed to the reader; otherwise the
        // reader's own video processing performs the RGB32 conversion.
        if (Hardware)
        {
            attributes.Set(SourceReaderAttributeKeys.D3DManager, gpu!.Manager);
            // The card's video processor converts the decoder's output to the requested RGB32.
            attributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
        }
        else
        attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
        _reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
        // Deselecting every stream first leaves only the first video stream being read, so no
        // audio samples are decoded or queued.
        _reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
        _reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);
        using (var output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            // RGB32 gives four bytes per pixel, which ReadNext's stride and VideoFrame.Stride rely
            // on. Its fourth byte is not a dependable alpha, hence MakeOpaque.
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            _reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, output);
        }
        using var current = _reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
        // The size is read back from the negotiated type, so Info matches the frames actually
        // delivered.
        MediaFactory.MFGetAttributeSize(current, MediaTypeAttributeKeys.FrameSize, out var width, out var height);
        var rate = MediaFactory.MFGetAttributeRatio(current, MediaTypeAttributeKeys.FrameRate, out var numerator, out var denominator);
        // For example, 30000/1001 gives 29.97; a failed read or a zero denominator falls back to
        // 30.
        var frameRate = rate.Success && denominator > 0 ? numerator / (double)denominator : 30.0;
        Info = new(DurationOf(_reader), (int)width, (int)height, frameRate);
    }

    public static VideoInfo Probe(string path)
    {
        using var reader = new VideoReader(path);
        return reader.Info;
    }

    /// <summary>
    /// The duration attribute counts 100 ns ticks, so 600,000,000 becomes 60 seconds. An unexpected
    /// value type or a failing call gives 0.
    /// </summary>
    private static double DurationOf(IMFSourceReader reader)
    {
        try
        {
            var value = reader.GetPresentationAttribute(SourceReaderIndex.MediaSource, PresentationDescriptionAttributeKeys.Duration);
            return value.Value switch
            {
                ulong unsigned => unsigned / 10_000_000.0,
                long signed => signed / 10_000_000.0,
                _ => 0,
            };
        }
        catch (SharpGenException)
        {
            return 0;
        }
    }

    public void Seek(double seconds)
    {
        // For example, 2.5 seconds becomes 25,000,000 ticks, and negative times seek to the start.
        // Clearing _ended lets reading resume after the end was reached.
        _reader.SetCurrentPosition((long)(Math.Max(seconds, 0) * 10_000_000));
        _ended = false;
    }

    public unsafe VideoFrame? ReadNext()
    {
        // A null sample without the end or error flag is skipped and the next sample is read.
        while (!_ended)
        {
            var sample = _reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0,
                out var _, out var flags, out var timestamp);
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                _ended = true;
                sample?.Dispose();
                return null;
            }

            // Decode errors surface as InvalidDataException, one of the types Thumbnails.Write
            // turns into false.
            if ((flags & SourceReaderFlag.Error) != 0)
            {
                sample?.Dispose();
                throw new InvalidDataException("The video could not be read.");
            }

            if (sample is null) continue;

            using (sample)
            {
                var duration = sample.SampleDuration;
                // Joins a sample made of several buffers into one, so it can be locked as a whole.
                using var buffer = sample.ConvertToContiguousBuffer();
                var width = Info.Width;
                var height = Info.Height;
                var stride = width * 4;
                // The rented array may be larger than needed, so span limits copying to exactly
                // stride * height bytes. Ownership of the array passes to the returned VideoFrame.
                var pixels = ArrayPool<byte>.Shared.Rent(stride * height);
                var span = pixels.AsSpan(0, stride * height);
                using var two = buffer.QueryInterfaceOrNull<IMF2DBuffer>();
                // A 2D buffer reports its own pitch, which may exceed width * 4. Copying row by
                // row drops that padding: with pitch 7680 and stride 7672, 8 bytes per row are
                // skipped.
                if (two is not null)
                {
                    two.Lock2D(out var scan, out var pitch);
                    try
                    {
                        for (var row = 0; row < height; row++)
                        {
                            var source = new ReadOnlySpan<byte>((void*)(scan + (long)row * pitch), stride);
                            source.CopyTo(span.Slice(row * stride, stride));
                        }
                    }
                    finally
                    {
                        two.Unlock2D();
                    }
                }
                else
                {
                    // A plain buffer is taken as tightly packed rows, and at most its current
                    // length is copied.
                    buffer.Lock(out var data, out var _, out var current);
                    try
                    {
                        var source = new ReadOnlySpan<byte>((void*)data, Math.Min(current, stride * height));
                        source.CopyTo(span);
                    }
                    finally
                    {
                        buffer.Unlock();
                    }
                }
                MakeOpaque(span);
                // When a sample has no duration, the frame rate supplies one: 25 fps gives 0.04 s.
                // Rates below 1 count as 1.
                return new VideoFrame(timestamp / 10_000_000.0, duration > 0 ? duration / 10_000_000.0 : 1 / Math.Max(Info.FrameRate, 1), width, height, pixels);
            }
        }
        return null;
    }

    /// <summary>
    /// Forces the alpha byte of every BGRA pixel to 0xFF; on little-endian hardware that byte is
    /// the top byte of each uint. Whole Vector&lt;uint&gt; blocks are handled first, then the
    /// leftover words one by one. For example, 10 pixels with 8 lanes take one vector step and two
    /// scalar steps.
    /// </summary>
    internal static void MakeOpaque(Span<byte> pixels)
    {
        var words = MemoryMarshal.Cast<byte, uint>(pixels);
        var vectors = MemoryMarshal.Cast<uint, Vector<uint>>(words);
        var alpha = new Vector<uint>(0xFF00_0000u);
        for (var index = 0; index < vectors.Length; index++)
        {
            ref var value = ref vectors[index];
            value = Vector.BitwiseOr(value, alpha);
        }
        for (var index = vectors.Length * Vector<uint>.Count; index < words.Length; index++)
        {
            ref var value = ref words[index];
            value |= 0xFF00_0000u;
        }
    }

    public void Dispose()
    {
        // Frames already returned keep their own managed arrays, so they stay usable after the
        // reader is disposed.
        _reader.Dispose();
    }
}
