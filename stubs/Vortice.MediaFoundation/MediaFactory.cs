// Stands in for the Vortice.MediaFoundation bindings (Windows Media Foundation), which no
// package feed here serves. Compile-level only: it encodes and decodes nothing. Every call
// fails as the real binding does where mfplat.dll is absent.
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.MediaFoundation;

/// <summary>The platform's free functions. None of them can reach Media Foundation here, so
/// each throws <see cref="DllNotFoundException"/>.</summary>
public static class MediaFactory
{
    public static Result MFStartup(bool fastStartup = false) => throw Platform.Missing();

    public static IMFAttributes MFCreateAttributes(int initialSize) => throw Platform.Missing();

    public static IMFMediaType MFCreateMediaType() => throw Platform.Missing();

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
        => throw Platform.Missing();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, IMFByteStream? byteStream, IMFAttributes? attributes)
        => throw Platform.Missing();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Platform.Missing();

    public static IMFSample MFCreateSample() => throw Platform.Missing();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Platform.Missing();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ID3D11Texture2D surface, int subresourceIndex, bool bottomUpWhenLinear)
        => throw Platform.Missing();

    /// <summary>Width and height packed into one attribute.</summary>
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height)
        => throw Platform.Missing();

    /// <summary>Numerator and denominator packed into one attribute.</summary>
    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator)
        => throw Platform.Missing();

    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid key, out uint width, out uint height)
        => throw Platform.Missing();

    public static Result MFGetAttributeRatio(IMFAttributes attributes, Guid key, out uint numerator, out uint denominator)
        => throw Platform.Missing();
}

/// <summary>The one answer every call gets: the platform's module isn't there.</summary>
static class Platform
{
    internal static DllNotFoundException Missing()
        => new("Unable to load DLL 'mfplat.dll': Windows Media Foundation is not on this machine.");
}

/// <summary>Which stream of the source a reader call is about. The four special values are the
/// platform's own (0xFFFFFFFC to 0xFFFFFFFF).</summary>
public enum SourceReaderIndex
{
    FirstVideoStream = unchecked((int)0xFFFFFFFC),
    FirstAudioStream = unchecked((int)0xFFFFFFFD),
    AllStreams = unchecked((int)0xFFFFFFFE),
    MediaSource = unchecked((int)0xFFFFFFFF),
}

public enum SourceReaderControlFlag
{
    None = 0,
}

/// <summary>What a read reports about the stream.</summary>
[Flags]
public enum SourceReaderFlag
{
    Error = 1,
    EndOfStream = 2,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

public enum MFVideoTransferMatrix
{
    Bt709 = 1,
}

public enum MFVideoPrimaries
{
    Bt709 = 2,
}

public enum MFVideoTransferFunction
{
    Bt709 = 5,
}

public enum MFNominalRange
{
    /// <summary>Studio range: black at 16, white at 235.</summary>
    Range16_235 = 2,
}
