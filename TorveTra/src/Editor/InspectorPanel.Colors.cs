using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorveTra.Model;

namespace TorveTra.Editor;

/// <summary>The inspector's colours as WPF draws them, and its plain button.</summary>
public partial class InspectorPanel
{
    /// <summary>The style is a thread-bound WPF object, so each thread keeps its own.</summary>
    [ThreadStatic] private static Style? s_plainButton;

    /// <summary>A button with no chrome of its own: only its content, over a clear background that still takes clicks.</summary>
    public static Style PlainButton
    {
        get
        {
            if (s_plainButton is { } made) return made;
            var back = new FrameworkElementFactory(typeof(Border));
            back.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            back.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            back.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = back }));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            return s_plainButton = style;
        }
    }

    public static Color ToColor(Rgba color) => Color.FromArgb(Byte(color.Alpha), Byte(color.Red), Byte(color.Green), Byte(color.Blue));

    public static Brush BrushOf(Rgba color)
    {
        var brush = new SolidColorBrush(ToColor(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>Whether two colours draw the same: equal in every 8-bit channel.</summary>
    public static bool Same(Rgba a, Rgba b) => ToColor(a) == ToColor(b);

    /// <summary>The colour typed as hex, or null while the text is none yet.</summary>
    public static Rgba? ParseHex(string text) => StyleFile.Color(text);

    private static byte Byte(double channel) => (byte)Math.Round(Math.Clamp(channel, 0, 1) * 255);
}
