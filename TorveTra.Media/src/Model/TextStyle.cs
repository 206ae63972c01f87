namespace TorveTra.Model;

/// <summary>The look of a text: its size class and whether it sits on a panel.</summary>
public enum TextStyle
{
    Title,
    Caption,
    CornerLabel,
    Plain,
    Normal,
    Box,
    Outline,
    SubtitleBox,
}

/// <summary>What the text styles have in common.</summary>
public static class TextKinds
{
    /// <summary>Whether the text sits on a filled panel, whose colour is the text's own Color; the
    /// letters then take a colour that reads on it.</summary>
    public static bool HasPanel(TextStyle style) => style is TextStyle.Plain or TextStyle.CornerLabel or TextStyle.Box or TextStyle.SubtitleBox;
}
