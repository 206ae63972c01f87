using TorveTra.Model;
using Vortice.Direct3D11;
using SR = System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using IO = System.IO;

namespace TorveTra.Media.Video;

/// <summary>
/// Writes frames into an MP4 file. Two kinds of frame can be handed in, described by
/// <see cref="FrameInput"/>: a picture already on the graphics card, or one in memory.
/// Sound can be added with <see cref="WriteAudio"/>.
/// </summary>
public sealed class VideoWriter : IDisposable
{
    readonly IMFSinkWriter _writer;
    readonly int _video;
    readonly int _audio = -1;
    readonly FrameInput _input;
    readonly long _frameDuration;
    bool _finished;

    /// <summary>The settings it was made from.</summary>
    public VideoWriterSettings Settings { get; }
    /// <summary>The file being written.</summary>
    public string Path { get; }
    /// <summary>True when frames stay on the graphics card to be encoded.</summary>
    public bool Hardware { get; }
    /// <summary>How many frames have been written.</summary>
    public long FrameCount { get; private set; }

    VideoWriter(string path, VideoWriterSettings settings, FrameInput input, GraphicsDevice? gpu)
    {
        MediaFoundationRuntime.Start();
        Path = path;
        Settings = settings;
        _input = input;
        // Times are in 100 ns ticks: 30 frames a second gives 333,333 ticks per frame. A frame
        // rate of zero or below is treated as 1, so this never divides by zero.
        _frameDuration = 10_000_000L / Math.Max(settings.FrameRate, 1);
        // An old file at this path is removed first, so a failed recording never leaves the
        // previous one looking current.
        if (IO.File.Exists(path)) IO.File.Delete(path);

        using var attrs = MediaFactory.MFCreateAttributes(4);
        // Lets Media Foundation pick a hardware encoder when one exists. When a device is given on
        // the next line, the frames can stay on the card.
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        if (gpu != null)
        {
            attrs.Set(SinkWriterAttributeKeys.D3DManager, gpu.Manager);
            Hardware = true;
        }

        _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attrs);

        using (var output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, settings.Codec == VideoCodec.Hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)settings.BitRate);
            output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            MediaFactory.MFSetAttributeSize(output, MediaTypeAttributeKeys.FrameSize, (uint)settings.Width, (uint)settings.Height);
            MediaFactory.MFSetAttributeRatio(output, MediaTypeAttributeKeys.FrameRate, (uint)settings.FrameRate, 1);
            MediaFactory.MFSetAttributeRatio(output, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
            // An H.264 stream plays in an MP4 only if it identifies the profile its data uses (100: High).
            if (settings.Codec == VideoCodec.H264) output.Set(MFMpeg2Profile, 100u);
            ColorTags(output);
            _video = _writer.AddStream(output);
        }

        // The encoder is handed NV12 frames of the video's size, with the rate and keyframe
        // settings below.
        using (var inputType = MediaFactory.MFCreateMediaType())
        {
            inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            MediaFactory.MFSetAttributeSize(inputType, MediaTypeAttributeKeys.FrameSize, (uint)settings.Width, (uint)settings.Height);
            MediaFactory.MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.FrameRate, (uint)settings.FrameRate, 1);
            MediaFactory.MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1);
            // For NV12 the stride of the Y plane is one byte per pixel, so it equals the width.
            // The memory frames are packed to match.
            inputType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)settings.Width);
            ColorTags(inputType);
            using var encoding = MediaFactory.MFCreateAttributes(4);
            encoding.Set(AVEncCommonRateControlMode, 1u);
            encoding.Set(AVEncCommonMeanBitRate, (uint)settings.BitRate);
            // The keyframe interval is in seconds, so 30 fps with a 2 s interval gives 60 frames.
            // It never drops below 1.
            encoding.Set(AVEncMPVGOPSize, (uint)Math.Max(1, Math.Round(settings.FrameRate * settings.KeyframeInterval)));
            // No B-frames, so frames come out in the order they went in.
            encoding.Set(AVEncMPVDefaultBPictureCount, 0u);
            _writer.SetInputMediaType(_video, inputType, encoding);
        }

        // The sound track exists only when an audio bitrate is set. Without one, _audio stays -1
        // and WriteAudio refuses.
        if (settings.AudioBitRate is int audioBitRate)
        {
            using (var audio = MediaFactory.MFCreateMediaType())
            {
                audio.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                audio.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                audio.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                audio.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                audio.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                // The bitrate is in bits per second, while this attribute is in bytes per second.
                // 128000 becomes 16000.
                audio.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audioBitRate / 8));
                _audio = _writer.AddStream(audio);
                // The input is fixed at 48 kHz stereo PCM to match the output above. WriteAudio
                // counts on that for its durations.
                using var audioIn = AudioTypes.Pcm16(48000, 2);
                _writer.SetInputMediaType(_audio, audioIn, null);
            }
        }

        // Every stream and its types must be set before this point. After it no stream can be
        // added.
        _writer.BeginWriting();
    }

    /// <summary>
    /// Colour tags for a viewer: BT.709 colours at studio range, so it reads the colours back as
    /// they are meant rather than guessing.
    /// </summary>
    static void ColorTags(IMFMediaType type)
    {
        type.Set(MediaTypeAttributeKeys.YuvMatrix, (uint)MFVideoTransferMatrix.Bt709);
        type.Set(MediaTypeAttributeKeys.VideoPrimaries, (uint)MFVideoPrimaries.Bt709);
        type.Set(MediaTypeAttributeKeys.TransferFunction, (uint)MFVideoTransferFunction.Bt709);
        type.Set(MediaTypeAttributeKeys.VideoNominalRange, (uint)MFNominalRange.Range16_235);
    }

    /// <summary>Make a writer. For hardware frames the device in <paramref name="gpu"/> must be given.</summary>
    public static VideoWriter Create(string path, VideoWriterSettings settings, FrameInput input, GraphicsDevice? gpu = null)
    {
        if (input == FrameInput.GpuNv12 && gpu == null)
            throw new ArgumentException("NV12 frames from the graphics card need its device.", nameof(gpu));
        // Even sizes are needed because NV12 shares each colour sample between 2x2 pixels.
        if (settings.Width % 2 != 0 || settings.Height % 2 != 0)
            throw new ArgumentException("Video sizes are even.", nameof(settings));
        // Unless the input is hardware, the device is dropped, so memory frames are never tied to
        // the graphics card's D3D manager.
        return new VideoWriter(path, settings, input, input == FrameInput.GpuNv12 ? gpu : null);
    }

    /// <summary>Hand over a picture that is already on the graphics card.</summary>
    public void WriteFrame(ID3D11Texture2D nv12, long time)
    {
        if (_input != FrameInput.GpuNv12) throw new InvalidOperationException("This writer takes frames in memory.");
        using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, nv12, 0, false);
        using (var grid = buffer.QueryInterface<IMF2DBuffer>())
            buffer.CurrentLength = grid.ContiguousLength;
        Write(buffer, time);
    }

    /// <summary>
    /// Hand over one picture, in 8-bit BGRA from left to right down the rows, <paramref name="stride"/>
    /// bytes apart. It is turned into an NV12 frame of the video's size in memory before it reaches
    /// the encoder.
    /// </summary>
    public unsafe void WriteFrame(ReadOnlySpan<byte> bgra, int stride, long time)
    {
        if (_input != FrameInput.Bgra) throw new InvalidOperationException("This writer takes frames on the graphics card.");
        int w = Settings.Width, h = Settings.Height;
        // NV12 is a full-size Y plane plus a half-height plane of interleaved U and V, so
        // 1920x1080 needs 1920*1080*3/2 = 3,110,400 bytes. This is why Create rejects odd sizes.
        int size = w * h * 3 / 2;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(size);
        buffer.Lock(out nint ptr, out _, out _);
        try { Nv12.FromBgra(bgra, stride, w, h, new Span<byte>((void*)ptr, size)); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = size;
        Write(buffer, time);
    }

    void Write(IMFMediaBuffer buffer, long time)
    {
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // Negative times are clamped to zero, so a frame with an early time lands at the start
        // rather than before it.
        sample.SampleTime = Math.Max(time, 0);
        sample.SampleDuration = _frameDuration;
        _writer.WriteSample(_video, sample);
        FrameCount++;
    }

    /// <summary>
    /// Add sound at the times given to the frames: 48 kHz stereo, 16-bit little-endian.
    /// </summary>
    public unsafe void WriteAudio(ReadOnlySpan<short> samples, long time)
    {
        if (_audio < 0) throw new InvalidOperationException("This writer has no sound track.");
        // An empty span writes nothing and doesn't throw.
        if (samples.Length == 0) return;
        // Each sample is 16 bits, so the buffer holds two bytes per short, copied in the machine's
        // byte order.
        int bytes = samples.Length * sizeof(short);
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        buffer.Lock(out nint ptr, out _, out _);
        try { SR.MemoryMarshal.AsBytes(samples).CopyTo(new Span<byte>((void*)ptr, bytes)); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = bytes;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        // Sample count is per channel: the span holds interleaved stereo pairs, so 960 shorts are
        // 480 frames, and 480 * 10,000,000 / 48000 gives 100,000 ticks, 10 ms. The long cast comes
        // first so the product can't overflow int.
        sample.SampleDuration = (long)(samples.Length / 2) * 10_000_000L / 48000;
        _writer.WriteSample(_audio, sample);
    }

    /// <summary>Finish the file. Without this it is left incomplete and won't play.</summary>
    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        // Nothing here checks the order of calls. This block closes the writer and deletes the
        // file before it throws, and _finished is already set, so Dispose won't try to finalize it
        // again.
        if (FrameCount == 0)
        {
            // No frame was written. Finishing the file now would give back something that only
            // looks like a movie.
            _writer.Dispose();
            try { IO.File.Delete(Path); } catch (IO.IOException) { }
            throw new InvalidOperationException("Nothing was recorded.");
        }
        _writer.Finalize();
    }

    public void Dispose()
    {
        // An error from finalizing is swallowed so disposing never throws. The file may then be
        // left incomplete, and the writer is still released.
        if (!_finished) { _finished = true; try { _writer.Finalize(); } catch (SharpGen.Runtime.SharpGenException) { } }
        _writer.Dispose();
    }

    /// <summary>Bitrate targeting rather than quality targeting, so the size is as stated.</summary>
    static readonly Guid AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    static readonly Guid AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    static readonly Guid AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    static readonly Guid AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    /// <summary>Which MPEG-2 (and so H.264) profile the data uses — the MP4 muxer can't tell otherwise.</summary>
    static readonly Guid MFMpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

public static class AudioTypes
{
    /// <summary>16-bit little-endian PCM, the form the recorder has to be handed in.</summary>
    public static IMFMediaType Pcm16(int sampleRate, int channels)
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate);
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
        // Block alignment is one frame across all channels: 2 bytes each, so 4 for stereo. The
        // same holds for the average rate: 48000 * 2 * 2 = 192,000 bytes a second.
        type.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 2));
        type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(sampleRate * channels * 2));
        type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        return type;
    }

    /// <summary>32-bit float PCM.</summary>
    public static IMFMediaType Float32(int sampleRate, int channels)
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        type.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float);
        type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate);
        type.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
        type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 32u);
        // Float samples take 4 bytes, so stereo blocks are 8 bytes.
        type.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 4));
        type.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(sampleRate * channels * 4));
        type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        return type;
    }
}
