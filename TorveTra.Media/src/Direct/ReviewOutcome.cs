namespace TorveTra.Direct;

/// <summary>What the review server made of a review.</summary>
public abstract record ReviewOutcome
{
    private ReviewOutcome() { }

    public sealed record Sent : ReviewOutcome;

    /// <summary>The server already has a review from this sender.</summary>
    public sealed record AlreadySent : ReviewOutcome;

    /// <summary>The server refused a part; <see cref="Field"/> is the name it gave that part.</summary>
    public sealed record Invalid(ReviewField Part, string Field) : ReviewOutcome;

    /// <summary>The server could not be reached or cannot take reviews now.</summary>
    public sealed record TryLater : ReviewOutcome;
}

/// <summary>A part of a review.</summary>
public enum ReviewField
{
    Rating,
    Name,
    Text,
    /// <summary>A part the review window has no input for.</summary>
    Other,
}
