/*
 * Builds small WPF `Path` icons for guide tools and annotation kinds from fixed path strings drawn
 * on an 18-unit grid. `Tool` and `Kind` each map an enum value to a geometry, and any unlisted
 * value falls back to crop marks or a ring. Both hand off to `Shape`, which scales the 18x18 path
 * to the requested size and binds its stroke, plus the fill for redaction, to the foreground it
 * inherits.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using TorveTra.Guides;

namespace TorveTra.GuideEditor;

/// <summary>
/// Small stroke-only line icons for the guide editor. They inherit the button
/// foreground, so they recolour with theme, hover and disabled state instead of
/// being coloured images the theme cannot reach.
/// </summary>
internal static class GuideIcons
{
    private const string Pointer = "M 4.5,2 L 4.5,15.5 L 8,12.2 L 10.6,17.6 L 12.6,16.7 L 10,11.3 L 14.6,11.3 Z";
    private const string ArrowShape = "M 4,14 L 13.5,4.5 M 7.5,4 L 14,4 L 14,10.5";
    private const string Frame = "M 4.5,3 L 13.5,3 A 2,2 0 0 1 15.5,5 L 15.5,13 A 2,2 0 0 1 13.5,15 L 4.5,15 A 2,2 0 0 1 2.5,13 L 2.5,5 A 2,2 0 0 1 4.5,3 Z";
    private const string Box = "M 4,3.5 L 14,3.5 A 1.5,1.5 0 0 1 15.5,5 L 15.5,13 A 1.5,1.5 0 0 1 14,14.5 L 4,14.5 A 1.5,1.5 0 0 1 2.5,13 L 2.5,5 A 1.5,1.5 0 0 1 4,3.5 Z";
    private const string CropMarks = "M 5,1.5 L 5,13 L 16.5,13 M 1.5,5 L 13,5 L 13,16.5";
    /// <summary>
    /// Each arc ends 0.01 short of its start point, because an arc whose end equals its start draws
    /// nothing. This gives an outer circle of radius 6 and an inner one of radius 2.5, both centred
    /// on (9,9).
    /// </summary>
    private const string Ring = "M 9,3 A 6,6 0 1 1 8.99,3 Z M 9,6.5 A 2.5,2.5 0 1 1 8.99,6.5 Z";

    public static FrameworkElement Tool(GuideTool tool, double size = 18)
    {
        return tool switch
        {
            GuideTool.Select => Shape(Pointer, size, false),
            GuideTool.Arrow => Shape(ArrowShape, size, false),
            GuideTool.Highlight => Shape(Frame, size, false),
            GuideTool.Redact => Shape(Box, size, true),
            _ => Shape(CropMarks, size, false)
        };
    }

    public static FrameworkElement Kind(AnnotationKind kind, double size = 16)
    {
        return kind switch
        {
            AnnotationKind.Arrow => Shape(ArrowShape, size, false),
            AnnotationKind.Highlight => Shape(Frame, size, false),
            AnnotationKind.Redaction => Shape(Box, size, true),
            _ => Shape(Ring, size, false)
        };
    }

    private static Path Shape(string data, double size, bool filled)
    {
        // `Width` and `Height` stay at 18 with `Stretch.None`, so geometry coordinates map one to
        // one. The `LayoutTransform` then scales the whole path, stroke included. For example,
        // size 16 gives a factor of 16/18 ≈ 0.889, a 16x16 layout slot and a stroke of about 1.33.
        var path = new Path
        {
            Data = Geometry.Parse(data),
            Width = 18,
            Height = 18,
            Stretch = Stretch.None,
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            LayoutTransform = new ScaleTransform(size / 18.0, size / 18.0),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        // `TextElement.Foreground` is an inherited attached property, so reading it on the path
        // itself picks up whatever foreground the enclosing button currently has.
        path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding
        {
            Path = new PropertyPath(TextElement.ForegroundProperty),
            RelativeSource = RelativeSource.Self
        });
        if (filled)
        {
            // Binding the fill to `Stroke` rather than to `Foreground` keeps the filled interior
            // identical to the outline colour.
            path.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("Stroke")
            {
                RelativeSource = RelativeSource.Self
            });
        }
        return path;
    }
}
