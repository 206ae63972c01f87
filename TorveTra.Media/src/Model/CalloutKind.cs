namespace TorveTra.Model;

/// <summary>What a callout draws. Area kinds span A to B; an arrow runs from its tail A to its tip B;
/// a number badge and a label sit at A.</summary>
public enum CalloutKind
{
    Rectangle,
    Ellipse,
    Spotlight,
    Arrow,
    NumberBadge,
    Label,
}

/// <summary>What the callout kinds have in common.</summary>
public static class CalloutKinds
{
    /// <summary>Every kind but the spotlight, which dims what is around its area.</summary>
    public static bool HasColor(CalloutKind kind) => kind != CalloutKind.Spotlight;

    public static bool IsArea(CalloutKind kind) => kind is CalloutKind.Rectangle or CalloutKind.Ellipse or CalloutKind.Spotlight;

    public static bool IsPoint(CalloutKind kind) => kind is CalloutKind.NumberBadge or CalloutKind.Label;
}
