using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TorveTra.Direct;

/// <summary>
/// One to five stars, chosen with a click, the arrow keys or the digits 1 to 5. 0 is no rating.
/// </summary>
public sealed class StarRating : StackPanel
{
    private readonly TextBlock[] _stars = new TextBlock[5];
    private int _value;

    public StarRating()
    {
        Orientation = Orientation.Horizontal;
        Focusable = true;
        Background = Brushes.Transparent;
        for (int i = 0; i < _stars.Length; i++)
        {
            int value = i + 1;
            var star = new TextBlock
            {
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 28,
                Margin = new(0, 0, 6, 0), Cursor = Cursors.Hand
            };
            star.MouseLeftButtonUp += (_, _) => { Value = value; Focus(); };
            _stars[i] = star;
            Children.Add(star);
        }
        Paint();
    }

    public int Value
    {
        get => _value;
        set
        {
            _value = value;
            Paint();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        int? chosen = e.Key switch
        {
            Key.Left or Key.Down => Math.Max(1, _value - 1),
            Key.Right or Key.Up => Math.Min(5, _value + 1),
            >= Key.D1 and <= Key.D5 => e.Key - Key.D0,
            >= Key.NumPad1 and <= Key.NumPad5 => e.Key - Key.NumPad0,
            _ => null,
        };
        if (chosen is not { } value) return;
        Value = value;
        e.Handled = true;
    }

    private void Paint()
    {
        for (int i = 0; i < _stars.Length; i++)
        {
            // Filled and outlined star glyphs.
            _stars[i].Text = i < _value ? "\uE735" : "\uE734";
            _stars[i].SetResourceReference(TextBlock.ForegroundProperty, i < _value ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        }
        AutomationProperties.SetItemStatus(this, $"{_value}/5");
    }
}
