namespace TorveTra.Model;

/// <summary>
/// Where the camera looks at one moment: how far it is zoomed (1 shows the whole frame), the
/// point of the recording it centres on, and how far it turns about that point, in degrees.
/// </summary>
public readonly record struct CameraState(double Scale, FocusPoint Focus, double Roll = 0, double Yaw = 0, double Pitch = 0);
