using System.IO;
using System.Runtime.InteropServices;

using TorveTra.Foundation;
using TorveTra.Media.Capture;
using TorveTra.Projects;

using SkiaSharp;
namespace TorveTra.Recording;

/// <summary>Samples the system cursor while a project records, keeping each distinct shape as a PNG and all the appearances keyed by the clock timeline project coordinates use, so playback replays them without timing drift.</summary>
public sealed class CursorShapeRecorder : IDisposable
{
    private const int DI_MASK = 0x0001;
    private const int DI_IMAGE = 0x0002;

    private readonly string _folder;
    private readonly System.Threading.Timer _timer;
    private readonly object _lock = new();
    private readonly Dictionary<IntPtr, int> _known = new();
    private readonly List<CursorShape> _shapes = [];
    private readonly List<CursorShapeChange> _changes = [];
    /// <summary>
    /// The system arrow is never saved. It is logged as index -1, the same as a hidden handle or a
    /// failed capture.
    /// </summary>
    private readonly IntPtr _arrow = LoadCursor(0, 0x7F00);
    /// <summary>
    /// Starting below every real index makes the first sample always log a change, even to -1.
    /// </summary>
    private int _current = int.MinValue;
    /// <summary>
    /// Volatile because the setter runs on another thread while the timer thread reads it.
    /// </summary>
    private volatile bool _paused;

    public CursorShapeRecorder(string folder)
    {
        _folder = folder;
        // Fires at once and then every 50 ms on pool threads. Runs can overlap, so the shared
        // lists are only touched under _lock.
        _timer = new System.Threading.Timer(_ => Sample(), null, 0, 50);
    }

    public bool Paused { get => _paused; set => _paused = value; }

    private void Sample()
    {
        if (_paused)
        {
            return;
        }

        CURSORINFO info = new() { cbSize = Marshal.SizeOf<CURSORINFO>() };
        // When the cursor is hidden nothing is logged, so the last shape stays current.
        if (!GetCursorInfo(ref info) || (info.flags & 1) == 0)
        {
            return;
        }

        // Time is read before taking the lock, so waiting on it does not delay the timestamp.
        long now = RecordingClock.Now;
        lock (_lock)
        {
            int index = -1;
            // Failed captures are cached as -1 too, so a handle that fails is never retried.
            if (info.hCursor != _arrow && info.hCursor != 0 && !_known.TryGetValue(info.hCursor, out index))
            {
                index = Capture(info.hCursor);
                _known[info.hCursor] = index;
            }
            if (index != _current)
            {
                _current = index;
                _changes.Add(new CursorShapeChange(now, index));
            }
        }
    }

    /// <summary>Renders the cursor twice, once over black and once over white: subtracting those gives the alpha of each pixel, the technique for antialiased cursors without AND masks.</summary>
    private int Capture(IntPtr cursor)
    {
        if (!GetIconInfo(cursor, out ICONINFO icon))
        {
            return -1;
        }
        try
        {
            int width = 32;
            int height = 32;
            // The default is 32x32 when the bitmap can't be read.
            if (GetObject(icon.hbmColor != 0 ? icon.hbmColor : icon.hbmMask, Marshal.SizeOf<BITMAP>(), out BITMAP bitmap) != 0)
            {
                width = bitmap.bmWidth;
                // A mask-only cursor stacks its AND and XOR halves in one bitmap, so 32x64 means a
                // 32x32 cursor.
                height = icon.hbmColor != 0 ? bitmap.bmHeight : bitmap.bmHeight / 2;
            }
            // Sizes outside 1..512 are rejected before allocating two buffers.
            if (width <= 0 || height <= 0 || width > 512 || height > 512)
            {
                return -1;
            }

            byte[]? over0 = Draw(cursor, width, height, 0x000000);
            byte[]? over255 = Draw(cursor, width, height, 0xFFFFFF);
            if (over0 is null || over255 is null)
            {
                return -1;
            }

            using SKBitmap alphaBitmap = new(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4; // BGRA
                    int b0 = over0[i], g0 = over0[i + 1], r0 = over0[i + 2];
                    int b1 = over255[i], g1 = over255[i + 1], r1 = over255[i + 2];
                    // Average channel difference between the white and black renders. An opaque
                    // pixel looks the same on both, so spread is 0 and alpha is 255. A clear pixel
                    // gives spread 255 and alpha 0.
                    int spread = (r1 - r0 + (g1 - g0) + (b1 - b0)) / 3;
                    if (spread < 0)
                    {
                        alphaBitmap.SetPixel(x, y, new SKColor(20, 20, 20, 255)); // couldn't see edges against either background, keep the visible colours opaque rather than dropping the cursor
                        continue;
                    }
                    // For example, r0 = 64 with alpha 128 gives 127. Min caps rounding past 255.
                    int alpha = Math.Clamp(255 - spread, 0, 255);
                    // Unpremul BGRA needs the straight (un-multiplied) colour, so divide back out of what was drawn over black.
                    alphaBitmap.SetPixel(x, y, alpha == 0 ? SKColors.Transparent : new SKColor((byte)Math.Min(255, r0 * 255 / alpha), (byte)Math.Min(255, g0 * 255 / alpha), (byte)Math.Min(255, b0 * 255 / alpha), (byte)alpha));
                }
            }

            // Only called under _lock, so Count is stable. The index is both the list position and
            // the file name, e.g. cursor-3.png.
            int index = _shapes.Count;
            string file = $"cursor-{index}.png";
            using (SKImage image = SKImage.FromBitmap(alphaBitmap))
            using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
            using (FileStream stream = File.Create(Path.Combine(_folder, file)))
            {
                data.SaveTo(stream);
            }

            // DrawIconEx goes back to the physical pixels of whatever DPI the system is on, so the same cursor is twice the size on a 200% screen: the image saves physical pixels, the logical size is what the hotspot and draw size mean on the overlay.
            double logicalScale = GetDpiForSystem() / 96.0;
            // At 192 DPI the scale is 2, so a 64-pixel image with hotspot 20 becomes 32 logical
            // with hotspot 10.
            _shapes.Add(new CursorShape(file, width / logicalScale, height / logicalScale, icon.xHotspot / logicalScale, icon.yHotspot / logicalScale));
            return index;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ExternalException)
        {
            return -1;
        }
        finally
        {
            // GetIconInfo hands over new bitmaps. They are freed on every path, including the
            // early -1 returns.
            if (icon.hbmColor != 0)
            {
                DeleteObject(icon.hbmColor);
            }
            if (icon.hbmMask != 0)
            {
                DeleteObject(icon.hbmMask);
            }
        }
    }

    /// <summary>DrawIconEx onto a memory bitmap filled with a colour.</summary>
    private static byte[]? Draw(IntPtr cursor, int width, int height, int background)
    {
        IntPtr screen = GetDC(0);
        IntPtr memory = CreateCompatibleDC(screen);
        // The memory DC stays valid after the screen DC it was made from is released.
        ReleaseDC(0, screen);

        BITMAPINFOHEADER header = new()
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height, // top-down
            biPlanes = 1,
            biBitCount = 32
        };
        IntPtr bitmap = CreateDIBSection(memory, ref header, 0, out IntPtr bits, 0, 0);
        if (bitmap == 0)
        {
            DeleteDC(memory);
            return null;
        }

        IntPtr previous = SelectObject(memory, bitmap);
        try
        {
            // With 32 bits per pixel rows have no padding, so width*4 bytes per row matches the
            // DIB layout.
            byte[] fill = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                fill[i * 4] = (byte)(background & 0xFF);
                fill[i * 4 + 1] = (byte)((background >> 8) & 0xFF);
                fill[i * 4 + 2] = (byte)((background >> 16) & 0xFF);
                // Alpha left zero: DrawIconEx treats the image as pre-multiplied, and an icon whose alpha channel is all zeros is drawn untouched, so this says nothing about the cursor's own transparency.
            }
            Marshal.Copy(fill, 0, bits, fill.Length);

            if (!DrawIconEx(memory, 0, 0, cursor, width, height, 0, 0, DI_IMAGE | DI_MASK))
            {
                return null;
            }
            // Flushes batched GDI drawing so the bits read next include the cursor.
            GdiFlush();

            byte[] result = new byte[width * height * 4];
            Marshal.Copy(bits, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The DIB is swapped out first because a bitmap still selected into a DC can't be
            // deleted.
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
        }
    }

    /// <summary>The shapes and appearances gathered so far, copied under the lock.</summary>
    public (List<CursorShape> Shapes, List<CursorShapeChange> Changes) Snapshot()
    {
        lock (_lock)
        {
            // Copies, so callers can read them while sampling goes on.
            return (_shapes.ToList(), _changes.ToList());
        }
    }

    /// <summary>
    /// A callback already running may still finish after this returns.
    /// </summary>
    public void Dispose() => _timer.Dispose();

    [StructLayout(LayoutKind.Sequential)]private struct CURSORINFO
    {
        public int cbSize; public int flags; public nint hCursor; public int x; public int y;
    }

    [StructLayout(LayoutKind.Sequential)]private struct ICONINFO
    {
        public bool fIcon; public int xHotspot; public int yHotspot; public nint hbmMask; public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]private struct BITMAP
    {
        public int bmType; public int bmWidth; public int bmHeight; public int bmWidthBytes;
        public short bmPlanes; public short bmBitsPixel; public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]private struct BITMAPINFOHEADER
    {
        public int biSize; public int biWidth; public int biHeight; public short biPlanes; public short biBitCount;
        public int biCompression; public int biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter;
        public int biClrUsed; public int biClrImportant;
    }

    [DllImport("user32.dll")]private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")]private static extern nint LoadCursor(nint instance, int name);
    [DllImport("user32.dll")]private static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("user32.dll")]private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, int step, nint brush, int flags);
    [DllImport("user32.dll")]private static extern nint GetDC(nint window);
    [DllImport("user32.dll")]private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("user32.dll")]private static extern uint GetDpiForSystem();
    [DllImport("gdi32.dll")]private static extern int GetObject(nint handle, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")]private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")]private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")]private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")]private static extern nint SelectObject(nint dc, nint item);
    [DllImport("gdi32.dll")]private static extern bool DeleteObject(nint item);
    [DllImport("gdi32.dll")]private static extern bool GdiFlush();
}
