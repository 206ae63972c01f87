namespace TorveTra.Model;

/// <summary>What fills the frame behind the recording: the project's picture, the recording
/// itself blurred, one colour, or a gradient.</summary>
public enum BackgroundKind
{
    Gradient,
    SolidColor,
    ImageFile,
    Blurred,
}
