using TorveTra.Animation;

namespace TorveTra.Model;

/// <summary>The settings of the card at one end of the video. An empty title shows the project's name.</summary>
public sealed class TitleCard
{
    public bool IsOn { get; set; }
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>The words on the card's button; none when empty.</summary>
    public string Action { get; set; } = "";
    public Rgba ActionColor { get; set; } = new(0.949, 0.522, 0.133);
    public double Length { get; set; } = 3;
    public Entrance Entrance { get; set; }

    /// <summary>What the card shows in a role, or nothing while it is off.</summary>
    public TitleCardContent? Content(CardRole role, string name)
        => IsOn ? new(role, Title.Trim().Length > 0 ? Title : name, Subtitle, Action, ActionColor, Length, Entrance) : null;
}
