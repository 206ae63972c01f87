namespace TorveTra.Model;

/// <summary>One zoom as the editor set it, from Start to End in source seconds. A null Focus
/// follows the action, and a null Depth takes the project's zoom depth.</summary>
public sealed record ZoomEdit
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public double Start { get; init; }
    public double End { get; init; }
    public FocusPoint? Focus { get; init; }
    public double? Depth { get; init; }

    public bool Contains(double time) => time >= Start && time <= End;
}
