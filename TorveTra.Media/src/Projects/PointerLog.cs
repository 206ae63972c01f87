namespace TorveTra.Projects;

/// <summary>Where the pointer was at a moment, in fractions of the video (0..1 across and down).</summary>
public sealed record PointerSample(double Time, double X, double Y);

/// <summary>A press of a mouse button, placed as a <see cref="PointerSample"/> is.</summary>
public sealed record Click(double Time, double X, double Y, MouseButton Button);

public enum MouseButton
{
    Left,
    Right,
    Middle,
}

/// <summary>A key typed, by what kind of key it was; which key is not kept.</summary>
public sealed record KeyPress(double Time, KeyKind Kind);

public enum KeyKind
{
    Character,
    Space,
    Backspace,
}

/// <summary>A key combination pressed, with the label it is shown with ("Ctrl+S").</summary>
public sealed record ShortcutPress(double Time, string Keys);

/// <summary>A cursor picture saved in the project folder, with its size and hot spot in points.</summary>
public sealed record CursorShape(string File, double Width, double Height, double HotSpotX, double HotSpotY);

/// <summary>The cursor taking a shape: an index into <see cref="PointerLog.Shapes"/>, or -1 for the
/// system arrow.</summary>
public sealed record CursorShapeChange(double Time, int Index);

/// <summary>What the pointer and the keyboard did while a project recorded, timed in seconds of its
/// video.</summary>
public sealed class PointerLog
{
    public List<PointerSample> Samples { get; set; } = [];
    public List<Click> Clicks { get; set; } = [];
    public List<KeyPress> Keys { get; set; } = [];
    public List<ShortcutPress> Shortcuts { get; set; } = [];
    public List<CursorShape> Shapes { get; set; } = [];
    public List<CursorShapeChange> ShapeChanges { get; set; } = [];

    /// <summary>
    /// The log of a session whose video began at origin and runs for duration, from what the
    /// session took down in seconds on the recording clock. <paramref name="logged"/> are the
    /// moments the pointer was noted where it rests, without a move: each holds the place of the
    /// last move before it. Pauses are taken out, as the video takes them out.
    /// </summary>
    public static PointerLog Aligned(IEnumerable<PointerSample> samples, IEnumerable<Click> clicks, double origin, double duration,
        List<CursorShape> shapes, IEnumerable<CursorShapeChange> shapeChanges, IEnumerable<KeyPress> keys,
        IEnumerable<ShortcutPress> shortcuts, IEnumerable<double> logged, PauseTimeline pauses)
    {
        var moves = samples.OrderBy(s => s.Time).ToList();
        var rests = new List<PointerSample>();
        var next = 0;
        foreach (var time in logged.Order())
        {
            while (next < moves.Count && moves[next].Time <= time) next++;
            if (next > 0) rests.Add(moves[next - 1] with { Time = time });
        }
        return new()
        {
            Samples = pauses.Aligned(moves.Concat(rests), s => s.Time, (s, t) => s with { Time = t }, origin, duration, true),
            Clicks = pauses.Aligned(clicks, c => c.Time, (c, t) => c with { Time = t }, origin, duration, false),
            Keys = pauses.Aligned(keys, k => k.Time, (k, t) => k with { Time = t }, origin, duration, false),
            Shortcuts = pauses.Aligned(shortcuts, s => s.Time, (s, t) => s with { Time = t }, origin, duration, false),
            Shapes = shapes,
            ShapeChanges = pauses.Aligned(shapeChanges, c => c.Time, (c, t) => c with { Time = t }, origin, duration, true),
        };
    }
}
