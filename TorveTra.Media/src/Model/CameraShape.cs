namespace TorveTra.Model;

/// <summary>The outline of the camera bubble.</summary>
public enum CameraShape
{
    Circle,
    Rounded,
    Rectangle,
}
