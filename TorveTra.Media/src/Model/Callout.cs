using System.Globalization;
using TorveTra.Animation;

namespace TorveTra.Model;

/// <summary>
/// A mark drawn over the recording from Start to End, in source seconds: an area, a spotlight, an
/// arrow, a number badge or a label. A and B are fractions of the frame (see <see cref="CalloutKind"/>).
/// </summary>
public sealed record Callout
{
    /// <summary>How long a new callout lasts, in seconds.</summary>
    public const double Length = 3;

    /// <summary>The shortest a callout lasts.</summary>
    public const double Shortest = 0.1;

    public Guid Id { get; init; } = Guid.NewGuid();
    public CalloutKind Kind { get; init; }
    public double Start { get; init; }
    public double End { get; init; }
    public FocusPoint A { get; set; }
    public FocusPoint B { get; set; }
    public Rgba Color { get; set; } = new(0.949, 0.522, 0.133);
    /// <summary>A badge's number or a label's words.</summary>
    public string Text { get; init; } = "";
    public Entrance Entrance { get; init; }

    /// <summary>The rectangle A and B span.</summary>
    public RectD Area => new(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y), Math.Abs(A.X - B.X), Math.Abs(A.Y - B.Y));

    /// <summary>A callout of a kind placed in the middle of the frame from a source time; a number
    /// badge carries <paramref name="number"/>.</summary>
    public static Callout New(CalloutKind kind, double time, double duration, int number)
    {
        var (a, b) = kind switch
        {
            CalloutKind.Arrow => (new FocusPoint(0.35, 0.65), new FocusPoint(0.5, 0.5)),
            _ when CalloutKinds.IsPoint(kind) => (FocusPoint.Center, FocusPoint.Center),
            _ => (new FocusPoint(0.35, 0.35), new FocusPoint(0.65, 0.65)),
        };

        return new Callout
        {
            Kind = kind, Start = time, End = time + Length, A = a, B = b,
            Text = kind == CalloutKind.NumberBadge ? number.ToString(CultureInfo.InvariantCulture) : "",
        }.Normalized(duration);
    }

    /// <summary>The callout kept inside the recording and the frame, lasting at least
    /// <see cref="Shortest"/> where the recording allows it.</summary>
    public Callout Normalized(double duration)
    {
        var start = Math.Clamp(Math.Min(Start, End), 0, Math.Max(duration - Shortest, 0));
        var end = Math.Clamp(Math.Max(Start, End), Math.Min(start + Shortest, duration), duration);
        return this with { Start = start, End = end, A = A.Clamped(), B = B.Clamped() };
    }

    public bool IsActive(double time) => time >= Start && time <= End;
}
