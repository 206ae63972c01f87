using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorveTra;

/// <summary>每个可见窗口存一张 PNG。</summary>
public static class Snapshots
{
    /// <summary>
    /// One file per visible window goes into folder. Any exception is logged and ends the loop, so
    /// the windows after a failing one are not saved.
    /// </summary>
    public static void Save(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            int i = 0;
            foreach (Window window in Application.Current.Windows)
            {
                // Skips windows whose content has no layout width, which would give an empty
                // bitmap.
                if (!window.IsVisible || window.Content is not FrameworkElement root || root.ActualWidth < 1) continue;
                // Characters not allowed in file names become '_'. The index prefix keeps windows
                // with the same title from overwriting each other.
                string name = string.Concat(window.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                Save(window, Path.Combine(folder, $"{i++}-{name}.png"));
            }
        }
        catch (Exception ex) { TorveTra.Foundation.Log.Write(ex); }
    }

    public static void Save(Window window, string path)
    {
        if (window.Content is not FrameworkElement root) return;
        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        // Bounds include the root's margins, so the backdrop also covers the margin area around
        // the content.
        Rect bounds = new(0, 0,
            root.ActualWidth + root.Margin.Left + root.Margin.Right,
            root.ActualHeight + root.Margin.Top + root.Margin.Bottom);

        DrawingVisual backdrop = new();
        using (DrawingContext dc = backdrop.RenderOpen())
        {
            // 要垫底：窗口背景不是不透明纯色时，直接 RenderTargetBitmap 只拿到透明色。
            Brush fill = window.Background is SolidColorBrush s && s.Color.A == 255
                ? s
                : window.TryFindResource("SolidBackgroundFillColorBaseBrush") as Brush ?? Brushes.White;
            dc.DrawRectangle(fill, null, bounds);
        }

        // Pixel size follows the window DPI: 800 units wide at 150% gives 1200 pixels at 144 DPI.
        RenderTargetBitmap target = new((int)Math.Ceiling(bounds.Width * dpi.DpiScaleX),
                                        (int)Math.Ceiling(bounds.Height * dpi.DpiScaleY),
                                        96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        // The backdrop is rendered first so the content is composited over an opaque fill.
        target.Render(backdrop);
        target.Render(root);

        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }
}
