using TorveTra.Animation;

namespace TorveTra.Model;

/// <summary>What one title card shows, and for how long, in seconds. An empty subtitle or action
/// is left out.</summary>
public sealed record TitleCardContent(CardRole Role, string Title, string Subtitle, string Action, Rgba ActionColor,
    double Length, Entrance Entrance);
