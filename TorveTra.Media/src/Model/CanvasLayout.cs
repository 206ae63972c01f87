namespace TorveTra.Model;

/// <summary>
/// Where the recording sits in the output frame, in output pixels: as large as it fits with the
/// padding (a fraction of the frame's short side) left round it, in the middle. Points of the
/// recording are fractions of it; the camera zooms about a centre in these pixels.
/// </summary>
public sealed class CanvasLayout
{
    private readonly SizeD _output;

    public CanvasLayout(SizeD output, SizeD recording, double padding)
    {
        _output = output;
        var margin = Math.Max(padding, 0) * Math.Min(output.Width, output.Height);
        double room = Math.Max(output.Width - 2 * margin, 1), height = Math.Max(output.Height - 2 * margin, 1);
        var fit = recording.Width > 0 && recording.Height > 0 ? Math.Min(room / recording.Width, height / recording.Height) : 0;
        var size = fit > 0 ? new SizeD(recording.Width * fit, recording.Height * fit) : new SizeD(room, height);
        ScreenRect = new((output.Width - size.Width) / 2, (output.Height - size.Height) / 2, size.Width, size.Height);
    }

    /// <summary>The recording's place in the frame.</summary>
    public RectD ScreenRect { get; }

    /// <summary>A point of the recording in the frame, unzoomed.</summary>
    public PointD Point(FocusPoint focus) => new(ScreenRect.X + focus.X * ScreenRect.Width, ScreenRect.Y + focus.Y * ScreenRect.Height);

    /// <summary>
    /// The point of the unzoomed frame that lands in the middle of the output when the camera
    /// zooms by <paramref name="scale"/> towards a focus: the focus itself, held so what shows
    /// stays on the recording where it can, and on the frame where the recording is too small.
    /// </summary>
    public PointD CameraCenter(FocusPoint focus, double scale)
    {
        var point = Point(focus);
        var s = Math.Max(scale, 1e-6);
        return new(Held(point.X, _output.Width / s / 2, ScreenRect.MinX, ScreenRect.MaxX, _output.Width / 2),
            Held(point.Y, _output.Height / s / 2, ScreenRect.MinY, ScreenRect.MaxY, _output.Height / 2));

        static double Held(double at, double half, double low, double high, double middle)
            => Math.Clamp(at, Math.Min(low + half, middle), Math.Max(high - half, middle));
    }

    /// <summary>Where a point of the recording shows in the output under the camera.</summary>
    public PointD OutputPoint(FocusPoint point, CameraState camera)
    {
        var center = CameraCenter(camera.Focus, camera.Scale);
        var at = Point(point);
        double x = (at.X - center.X) * camera.Scale + _output.Width / 2, y = (at.Y - center.Y) * camera.Scale + _output.Height / 2;
        if (camera.Roll == 0) return new(x, y);

        // The roll turns the output about where the focus lands, the other way to the angle.
        var focus = Point(camera.Focus);
        double px = (focus.X - center.X) * camera.Scale + _output.Width / 2, py = (focus.Y - center.Y) * camera.Scale + _output.Height / 2;
        double a = -camera.Roll * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        return new(px + (x - px) * cos - (y - py) * sin, py + (x - px) * sin + (y - py) * cos);
    }
}
