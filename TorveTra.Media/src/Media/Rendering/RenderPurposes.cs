/*
 * Maps a render purpose to the motion sample count used per frame.
 */
namespace TorveTra.Media.Rendering;

public static class RenderPurposes
{
    /// The samples a frame's motion is resolved with: 4 for a preview, 8 for an export.
    public static int MotionSamples(this RenderPurpose purpose) => purpose == RenderPurpose.Preview ? 4 : 8;
}
