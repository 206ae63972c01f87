namespace TorveTra.Guides;

/// <summary>A mark drawn over a step's picture, in fractions of the picture.</summary>
public sealed record GuideAnnotation
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public AnnotationKind Kind { get; init; }

    /// <summary>The area of a highlight, redaction or click.</summary>
    public GuideRect Rect { get; init; }

    /// <summary>Where an arrow starts.</summary>
    public GuidePoint Start { get; init; }

    /// <summary>Where an arrow points.</summary>
    public GuidePoint End { get; init; }
}

public enum AnnotationKind
{
    /// <summary>The ring around where the step's click was.</summary>
    Click,
    Arrow,
    Highlight,
    /// <summary>An opaque box that hides what is under it.</summary>
    Redaction,
}

/// <summary>A point in fractions of a picture: 0 is the left or top edge, 1 the right or bottom.</summary>
public readonly record struct GuidePoint(double X, double Y);

/// <summary>A rectangle in fractions of a picture.</summary>
public readonly record struct GuideRect(double X, double Y, double Width, double Height)
{
    /// <summary>The whole picture.</summary>
    public static GuideRect Whole => new(0, 0, 1, 1);

    /// <summary>True when the rectangle takes in the whole picture.</summary>
    public bool IsWhole => X <= 0 && Y <= 0 && X + Width >= 1 && Y + Height >= 1;
}
