using TorveTra.Foundation;

namespace TorveTra.Recording;

/// <summary>The add-step shortcut.</summary>
public static class AddStepHotKey
{
    /// <summary>Ctrl (0x2), Alt (0x1) and Shift (0x4), without auto-repeat (0x4000).</summary>
    public const uint Modifiers = 0x0002 | 0x0001 | 0x0004 | 0x4000;

    /// <summary>The S key.</summary>
    public const uint Key = 0x53;

    /// <summary>
    /// This text is not built from Modifiers and Key, so changing them leaves it unchanged.
    /// </summary>
    public static string DisplayString => $"{TorveTra.Resources.Strings.Key_Ctrl}+Alt+{TorveTra.Resources.Strings.Key_Shift}+S";
}
