namespace TorveTra.Media.Rendering;

/// <summary>What a frame is rendered for.</summary>
public enum RenderPurpose
{
    /// <summary>
    /// Shown while editing.
    /// </summary>
    Preview,
    Export,
}
