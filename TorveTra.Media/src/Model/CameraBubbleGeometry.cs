namespace TorveTra.Model;

/// <summary>
/// The camera bubble's size and place in the output frame, in pixels: CameraSize of the frame's
/// short side tall, round or 4:3, set in from a corner or edge by a margin.
/// </summary>
public static class CameraBubbleGeometry
{
    /// <summary>The room between the bubble and the frame's edge, as a fraction of the short side.</summary>
    public const double Margin = 0.04;

    /// <summary>The bubble where the style puts it.</summary>
    public static RectD Frame(ProjectStyle style, SizeD size) => Frame(style, size, new CameraPlacement.Place(style));

    /// <summary>The bubble of the style's size and shape at a place.</summary>
    public static RectD Frame(ProjectStyle style, SizeD size, CameraPlacement.Place place)
    {
        var side = Math.Min(size.Width, size.Height);
        var height = style.CameraSize * side;
        var width = style.CameraShape == CameraShape.Circle ? height : height * 4 / 3;
        var margin = Margin * side;
        var x = place.Horizontal switch
        {
            TextHorizontal.Leading => margin,
            TextHorizontal.Center => (size.Width - width) / 2,
            _ => size.Width - margin - width,
        };
        var y = place.Vertical switch
        {
            TextVertical.Top => margin,
            TextVertical.Center => (size.Height - height) / 2,
            _ => size.Height - margin - height,
        };
        return new(x, y, width, height);
    }

    /// <summary>The corner radius of a shape for a bubble so tall.</summary>
    public static double Radius(CameraShape shape, double height) => shape switch
    {
        CameraShape.Circle => height / 2,
        CameraShape.Rounded => height * 0.16,
        _ => 0,
    };
}
