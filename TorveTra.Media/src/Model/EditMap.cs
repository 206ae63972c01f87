namespace TorveTra.Model;

/// <summary>
/// How the edits lay the recording out on the finished video: the intro card, then the kept
/// segments one after another at their speeds, then the outro card. Source times are seconds of
/// the recording, output times seconds of the finished video.
/// </summary>
public sealed class EditMap
{
    /// <summary>Faster than this, a stretch is a quick run through a wait: it plays without its
    /// sound, and the camera steps aside.</summary>
    public const double FastSpeed = 2;

    private readonly List<Range> _ranges = [];
    private readonly double _trimStart;

    /// <summary>One kept segment: Start to End in source seconds, played from OutputStart on.
    /// ContinuesPrevious is set where no cut comes between it and the one before.</summary>
    public readonly record struct Range(double Start, double End, double Speed, double OutputStart, bool ContinuesPrevious)
    {
        public double OutputLength => (End - Start) / Speed;
        public double OutputEnd => OutputStart + OutputLength;
        public bool IsFast => Speed > FastSpeed;
    }

    public EditMap(EditList edits, double duration, double intro = 0, double outro = 0)
    {
        Intro = intro;
        Outro = outro;
        _trimStart = Math.Min(edits.TrimStart, duration);

        var at = intro;
        double? previousEnd = null;
        foreach (var segment in edits.Segments(duration).Where(s => !s.IsRemoved))
        {
            var speed = segment.Speed > 0 ? segment.Speed : 1;
            var range = new Range(segment.Start, segment.End, speed, at, previousEnd == segment.Start);
            _ranges.Add(range);
            at = range.OutputEnd;
            previousEnd = segment.End;
        }

        VideoEnd = at;
        QuietSpans = Quiet();
    }

    /// <summary>How long the intro and outro cards are.</summary>
    public double Intro { get; }
    public double Outro { get; }
    public double VideoStart => Intro;
    public double VideoEnd { get; }
    public double Duration => VideoEnd + Outro;

    /// <summary>The kept segments, in order.</summary>
    public IReadOnlyList<Range> Ranges => _ranges;

    /// <summary>The output spans of the fast stretches, those next to each other joined.</summary>
    public IReadOnlyList<(double Start, double End)> QuietSpans { get; }

    /// <summary>Whether the edits keep a source time.</summary>
    public bool Contains(double source) => _ranges.Any(r => source >= r.Start && source < r.End);

    public Range? RangeAtOutput(double output)
    {
        foreach (var range in _ranges)
            if (output >= range.OutputStart && output < range.OutputEnd) return range;
        return null;
    }

    /// <summary>The source time shown at an output time. The intro shows the first kept moment,
    /// the outro the last.</summary>
    public double SourceTime(double output)
    {
        if (_ranges.Count == 0) return _trimStart;
        if (output < VideoStart) return _ranges[0].Start;
        if (RangeAtOutput(output) is { } range) return range.Start + (output - range.OutputStart) * range.Speed;
        return _ranges[^1].End;
    }

    /// <summary>Where a source time plays in the video. A time the edits take out lands where the
    /// video goes on after it; one before the kept video at its start, one after it at its end.</summary>
    public double OutputTime(double source)
    {
        foreach (var range in _ranges)
        {
            if (source < range.Start) return range.OutputStart;
            if (source < range.End) return range.OutputStart + (source - range.Start) / range.Speed;
        }

        return VideoEnd;
    }

    private List<(double Start, double End)> Quiet()
    {
        var spans = new List<(double Start, double End)>();
        foreach (var range in _ranges.Where(r => r.IsFast))
        {
            if (spans.Count > 0 && Math.Abs(spans[^1].End - range.OutputStart) < 1e-9) spans[^1] = (spans[^1].Start, range.OutputEnd);
            else spans.Add((range.OutputStart, range.OutputEnd));
        }

        return spans;
    }
}
