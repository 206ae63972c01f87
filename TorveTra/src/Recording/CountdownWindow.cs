using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>
/// Counts the seconds down before a recording starts, large in the middle of the area to be
/// recorded. Esc, or closing it, calls the recording off.
/// </summary>
public sealed class CountdownWindow : Window
{
    private readonly TextBlock _number = new()
    {
        FontSize = 96, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
    };
    private readonly CancellationTokenSource _cancel = new();

    public CountdownWindow(Int32Rect area)
    {
        Title = Strings.App_Name;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = area.X;
        Top = area.Y;

        var face = new StackPanel();
        face.Children.Add(_number);
        face.Children.Add(new TextBlock { Text = Strings.Countdown_Cancel, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)), CornerRadius = new(24),
            Padding = new(40, 8, 40, 24), MinWidth = 200, Child = face,
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) _cancel.Cancel();
        };
        Closed += (_, _) => _cancel.Cancel();
        SizeChanged += (_, _) => OnScreen.Put(this, area, 0.5, 0.5, 0);
    }

    /// <summary>
    /// Shows <paramref name="seconds"/> down to 1, a second each, then closes. Called off, it
    /// closes at once and throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task RunAsync(int seconds)
    {
        Show();
        // Active, so Esc reaches it.
        Activate();
        try
        {
            for (var left = seconds; left > 0; left--)
            {
                _number.Text = left.ToString(CultureInfo.CurrentCulture);
                await Task.Delay(TimeSpan.FromSeconds(1), _cancel.Token);
            }
        }
        finally
        {
            WindowClosing.CloseSafely(this);
        }
    }
}
