namespace TorveTra.Model;

/// <summary>How the camera is shown during a camera moment.</summary>
public enum CameraLayout
{
    Bubble,
    FullScreen,
    Hidden,
}
