// Stands in for the Vortice.MediaFoundation bindings (Windows Media Foundation), which no
// package feed here serves. Compile-level only: it encodes and decodes nothing. No object of
// these types can be made here (every MediaFactory function throws), and a call on one would
// fail as a call into the absent mfplat.dll does.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.MediaFoundation;

/// <summary>A store of values under <see cref="Guid"/> keys.</summary>
public class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    public void Set(Guid key, Guid value) => throw Platform.Missing();

    public void Set(Guid key, uint value) => throw Platform.Missing();

    public void Set(Guid key, IMFDXGIDeviceManager value) => throw Platform.Missing();
}

/// <summary>A stream format, described by its attributes.</summary>
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}

/// <summary>Pulls decoded samples out of a file.</summary>
public class IMFSourceReader : ComObject
{
    public IMFSourceReader(IntPtr nativePtr) : base(nativePtr) { }

    public void SetStreamSelection(SourceReaderIndex streamIndex, bool selected) => throw Platform.Missing();

    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType) => throw Platform.Missing();

    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex) => throw Platform.Missing();

    public PropVariant GetPresentationAttribute(SourceReaderIndex streamIndex, Guid key) => throw Platform.Missing();

    /// <summary>Position in 100 ns units.</summary>
    public void SetCurrentPosition(long position) => throw Platform.Missing();

    /// <summary>The next sample, or null with the end or a gap reported in <paramref name="streamFlags"/>.</summary>
    public IMFSample? ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlag controlFlags,
        out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp) => throw Platform.Missing();
}

/// <summary>Encodes samples into a file.</summary>
public class IMFSinkWriter : ComObject
{
    public IMFSinkWriter(IntPtr nativePtr) : base(nativePtr) { }

    public int AddStream(IMFMediaType targetMediaType) => throw Platform.Missing();

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => throw Platform.Missing();

    public void BeginWriting() => throw Platform.Missing();

    public void WriteSample(int streamIndex, IMFSample sample) => throw Platform.Missing();

    /// <summary>Completes the file.</summary>
    public void Finalize() => throw Platform.Missing();
}

/// <summary>One timed unit of media made of buffers; times in 100 ns units.</summary>
public class IMFSample : ComObject
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    public long SampleTime { set => throw Platform.Missing(); }

    public long SampleDuration { get => throw Platform.Missing(); set => throw Platform.Missing(); }

    public void AddBuffer(IMFMediaBuffer buffer) => throw Platform.Missing();

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw Platform.Missing();
}

/// <summary>A block of memory holding media data.</summary>
public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Bytes of valid data.</summary>
    public int CurrentLength { set => throw Platform.Missing(); }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw Platform.Missing();

    public void Unlock() => throw Platform.Missing();
}

/// <summary>A buffer holding an image, read row by row.</summary>
[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Bytes the image takes with its rows packed.</summary>
    public int ContiguousLength => throw Platform.Missing();

    /// <summary>The first row and the bytes from one row to the next (negative bottom-up).</summary>
    public void Lock2D(out IntPtr scanline0, out int pitch) => throw Platform.Missing();

    public void Unlock2D() => throw Platform.Missing();
}

/// <summary>Shares a Direct3D 11 device with the platform's encoders and decoders.</summary>
public class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(IntPtr nativePtr) : base(nativePtr) { }

    public Result ResetDevice(ID3D11Device device) => throw Platform.Missing();
}

/// <summary>A byte stream; the callers only ever pass null.</summary>
public class IMFByteStream : ComObject
{
    public IMFByteStream(IntPtr nativePtr) : base(nativePtr) { }
}

/// <summary>A typed value read from the platform; <see cref="Value"/> holds it boxed.</summary>
public readonly record struct PropVariant(object? Value);
