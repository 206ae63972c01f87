using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>
/// The small bar a session shows at the top of the recorded display: the time recorded, the steps
/// taken and why it paused, with buttons to add a step, pause or resume, and stop. No capture
/// shows it, and clicking it leaves the focus in the window being recorded.
/// </summary>
public sealed class ControlBar : Window
{
    private readonly TextBlock _time = new() { FontSize = 16, MinWidth = 56, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _steps = new() { Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _explanation = new() { Margin = new(0, 4, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _pause;

    public event Action? AddStepClicked;
    public event Action? PauseClicked;
    public event Action? StopClicked;

    public ControlBar(SessionMode mode, Int32Rect display)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.App_Name;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = display.X;
        Top = display.Y;
        _explanation.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text2);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_time);
        row.Children.Add(_steps);
        if (mode != SessionMode.Video)
            row.Children.Add(Glyph("\uE710", string.Format(CultureInfo.CurrentCulture, Strings.Session_AddStep, AddStepHotKey.DisplayString),
                () => AddStepClicked?.Invoke()));
        row.Children.Add(_pause = Glyph("\uE769", Strings.Session_Pause, () => PauseClicked?.Invoke()));
        row.Children.Add(Glyph("\uE71A", Strings.Session_Stop, () => StopClicked?.Invoke()));
        var face = new StackPanel();
        face.Children.Add(row);
        face.Children.Add(_explanation);
        var frame = new Border { BorderThickness = new(1), Padding = new(12, 4, 4, 4), Child = face };
        frame.SetResourceReference(Border.BorderBrushProperty, SettingsPalette.Border);
        Content = frame;

        SourceInitialized += (_, _) => OnScreen.Aside(this, "The control bar");
        // Placed again whenever its size changes, so it stays centred.
        SizeChanged += (_, _) => OnScreen.Put(this, display, 0.5, 0, 8);
        Update(false, 0, 0, null, mode);
    }

    /// <summary>Shows the time recorded, the steps (not for a plain video) and why it is paused.</summary>
    public void Update(bool paused, double elapsed, int steps, string? explanation, SessionMode mode)
    {
        _time.Text = Chapters.Stamp(elapsed);
        _steps.Text = string.Format(CultureInfo.CurrentCulture, Strings.Session_Steps, steps);
        _steps.Visibility = mode == SessionMode.Video ? Visibility.Collapsed : Visibility.Visible;
        _pause.Content = paused ? "\uE768" : "\uE769";
        _pause.ToolTip = paused ? Strings.Session_Resume : Strings.Session_Pause;
        AutomationProperties.SetName(_pause, (string)_pause.ToolTip);
        _explanation.Text = explanation ?? "";
        _explanation.Visibility = explanation is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Button Glyph(string glyph, string name, Action click)
    {
        var button = new Button { Content = glyph, ToolTip = name, Width = 36, Height = 32, Margin = new(4, 0, 0, 0) };
        button.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }
}
