namespace TorveTra.Model;

/// <summary>What a hidden area follows: a window from the window log, a face, or text seen in the
/// video.</summary>
public enum BlurTarget
{
    Window,
    Face,
    Text,
}

/// <summary>What the follow targets have in common.</summary>
public static class BlurTargets
{
    /// <summary>Whether the target is found in the video's pictures, where keyframes start the
    /// search again; a window comes from the log.</summary>
    public static bool IsSeen(BlurTarget target) => target != BlurTarget.Window;
}

/// <summary>The words for what a follow needs and could not have.</summary>
public static class FollowWording
{
    public static string Follow(BlurTarget target) => target switch
    {
        BlurTarget.Window => "Following a window needs the window log recorded with the session.",
        BlurTarget.Face => "Following a face needs face detection, which this computer does not offer.",
        _ => "Following text needs the recording's video.",
    };
}
