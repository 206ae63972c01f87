/*
 * Wraps the operating system's face detector behind IFaceFinder. Availability is checked once and
 * lazily, and Create returns null instead of throwing when the detector is unavailable or cannot
 * be built. Find copies a grey frame into an even-sized Gray8 or NV12 buffer and returns face
 * boxes in pixels. The asynchronous calls are waited on synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using TorveTra.Model;

namespace TorveTra.Media.Tracking;

/// <summary>A detector reached through the operating system, loaded only here.</summary>
public sealed class WindowsFaceFinder : IFaceFinder
{
    private readonly FaceDetector _detector;
    private readonly BitmapPixelFormat _format;

    private WindowsFaceFinder(FaceDetector detector, BitmapPixelFormat format)
    {
        _detector = detector;
        _format = format;
    }

    /// <summary>
    /// Lazy means IsSupported is queried at most once per process.
    /// </summary>
    private static readonly Lazy<bool> s_available = new(Check);
    public static bool IsAvailable => !MissingForChecks && s_available.Value;
    /// <summary>
    /// When set, IsAvailable is false whatever the system supports.
    /// </summary>
    public static bool MissingForChecks { get; set; }

    private static bool Check()
    {
        try
        {
            // Any of the exceptions caught below means the detector types cannot load or run here,
            // so the detector counts as unavailable.
            return FaceDetector.IsSupported;
        }
        catch (Exception e) when (e is TypeLoadException or COMException or InvalidCastException or NotSupportedException or System.IO.FileNotFoundException
                                        or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static WindowsFaceFinder? Create()
    {
        if (!IsAvailable) return null;

        try
        {
            var detector = FaceDetector.CreateAsync().AsTask().GetAwaiter().GetResult();
            // Gray8 is preferred, with NV12 used otherwise.
            var format = FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8) ? BitmapPixelFormat.Gray8 : BitmapPixelFormat.Nv12;
            return new WindowsFaceFinder(detector, format);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public IReadOnlyList<RectD> Find(GreyFrame frame)
    {
        // Clearing the low bit makes both sides even, as NV12 needs. For example, 1279x719 becomes
        // 1278x718, dropping the last column and row.
        var w = frame.Width & ~1;
        var h = frame.Height & ~1;
        if (w < 2 || h < 2) return [];

        byte[] data;
        if (_format == BitmapPixelFormat.Gray8)
        {
            data = new byte[w * h];
            for (var y = 0; y < h; y++)
                Array.Copy(frame.Pixels, y * frame.Width, data, y * w, w);
        }
        else
        {
            // NV12: Y plane then an interleaved UV plane holding no colour here.
            data = new byte[w * h * 3 / 2];
            for (var y = 0; y < h; y++)
                Array.Copy(frame.Pixels, y * frame.Width, data, y * w, w);
            // The chroma half is filled with 128, the neutral value, so the image stays grey.
            Array.Fill(data, (byte) 128, w * h, w * h / 2);
        }

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(data.AsBuffer(), _format, w, h);
        // Since cropping only removes pixels at the right and bottom edges, the face boxes are
        // also valid in the original frame's pixels.
        return [..(_detector.DetectFacesAsync(bitmap).AsTask().GetAwaiter().GetResult())
            .Select(f => new RectD(f.FaceBox.X, f.FaceBox.Y, f.FaceBox.Width, f.FaceBox.Height))];
    }
}
