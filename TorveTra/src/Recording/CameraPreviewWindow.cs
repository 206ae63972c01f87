using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>
/// What the camera sees while a session records, small in the bottom right corner of the display.
/// The camera is a track of its own, so no capture shows this window.
/// </summary>
public sealed class CameraPreviewWindow : Window
{
    /// <summary>A frame as the camera hands it over.</summary>
    private sealed record Frame(byte[] Bgra, int Width, int Height);

    private readonly Image _picture = new() { Stretch = Stretch.UniformToFill };
    private WriteableBitmap? _bitmap;
    /// <summary>The newest frame not drawn yet; a newer one replaces it.</summary>
    private Frame? _pending;
    /// <summary>1 while a draw is queued on the window's thread.</summary>
    private int _queued;

    /// <summary>Shows the preview on <paramref name="display"/>, as a mirror shows a face when
    /// <paramref name="mirrored"/>.</summary>
    public CameraPreviewWindow(Int32Rect display, bool mirrored)
    {
        Title = Strings.App_Name;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        Width = 256;
        Height = 144;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = display.X;
        Top = display.Y;
        if (mirrored)
        {
            _picture.RenderTransformOrigin = new(0.5, 0.5);
            _picture.RenderTransform = new ScaleTransform(-1, 1);
        }
        Content = _picture;
        SourceInitialized += (_, _) => OnScreen.Aside(this, "The camera preview");
        SizeChanged += (_, _) => OnScreen.Put(this, display, 1, 1, 24);
    }

    /// <summary>
    /// Takes a frame on the camera's thread and draws it on the window's own, without waiting for
    /// it; frames that come faster than they are drawn are skipped. Never throws.
    /// </summary>
    public void Show(byte[] bgra, int width, int height)
    {
        Volatile.Write(ref _pending, new Frame(bgra, width, height));
        // A dispatcher that has shut down aborts the call instead of throwing.
        if (Interlocked.Exchange(ref _queued, 1) == 0)
            Dispatcher.BeginInvoke(new Action(Draw), DispatcherPriority.Render);
    }

    private void Draw()
    {
        // Cleared first, so a frame coming in now queues a draw of its own.
        Interlocked.Exchange(ref _queued, 0);
        if (Interlocked.Exchange(ref _pending, null) is not { } frame || WindowClosing.IsClosingOrClosed(this)) return;
        if (_bitmap is null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
            _picture.Source = _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null);
        _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Bgra, frame.Width * 4, 0);
    }
}
