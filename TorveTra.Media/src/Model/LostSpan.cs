namespace TorveTra.Model;

/// <summary>A stretch of source time in which a followed target was not found.</summary>
public readonly record struct LostSpan(double Start, double End)
{
    public bool Contains(double time) => time >= Start && time <= End;
}
