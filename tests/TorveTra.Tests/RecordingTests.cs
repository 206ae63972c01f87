using TorveTra.Media.Capture;
using TorveTra.Projects;
using TorveTra.Recording;

namespace TorveTra.Tests;

public class RecordingTests
{
    private static long Ticks(double seconds) => (long)(seconds * 10_000_000);

    /// <summary>
    /// A window recorded at half size moves and is then recorded at full size: each desktop point
    /// lands on the video's unit square by the area that held at its moment, and before the first
    /// note by the first.
    /// </summary>
    [Fact]
    public void PointsMapByTheAreaOfTheirMoment()
    {
        var mapping = new PointerMapping(960, 540);
        mapping.Note(1, 100, 50, 0.5);
        mapping.Note(10, 300, 80, 1);

        Assert.Equal(new(0.5, 0.5), mapping.Map(5, 1060, 590));
        Assert.Equal(new(0.5, 0.5), mapping.Map(0, 1060, 590));
        Assert.Equal(new(0.5, 0.5), mapping.Map(12, 780, 350));
        Assert.Equal(-0.1, mapping.Map(10, 204, 80).X, 9);
        Assert.Equal([0.5, 1, 1], new[] { mapping.At(9.99).Scale, mapping.At(10).Scale, mapping.At(99).Scale });
    }

    /// <summary>
    /// A session's own numbers, taken through PointerLog.Aligned as the session saves them: the
    /// video starts at its first frame and loses its pause, so a move before the start holds from
    /// 0, a rest keeps the last place, a press after the end is dropped, and a step's video time
    /// and the bar's clock agree with the log.
    /// </summary>
    [Fact]
    public void SessionLogFollowsTheVideoClock()
    {
        var pauses = new PauseTimeline();
        pauses.PauseAt(8);
        pauses.ResumeAt(11);
        var mapping = new PointerMapping(1920, 1080);
        mapping.Note(5, 0, 0, 1);
        List<(long Time, int X, int Y)> moves = [(Ticks(4), 0, 0), (Ticks(6), 960, 540), (Ticks(12), 1920, 1080)];
        List<InputLogger.Press> presses = [new(Ticks(7), 480, 270, MouseButton.Left), new(Ticks(30), 0, 0, MouseButton.Right)];
        List<long> logged = [Ticks(11.9)];
        double origin = 5.5, duration = 20 - origin - 3;

        var log = PointerLog.Aligned(
            moves.Select(m => { var t = RecordingClock.Seconds(m.Time); var p = mapping.Map(t, m.X, m.Y); return new PointerSample(t, p.X, p.Y); }),
            presses.Select(c => { var t = RecordingClock.Seconds(c.Time); var p = mapping.Map(t, c.X, c.Y); return new Click(t, p.X, p.Y, c.Button); }),
            origin, duration, [], [], [new KeyPress(7.5, KeyKind.Character)], [], logged.Select(RecordingClock.Seconds), pauses);

        Assert.Equal([new(0, 0, 0), new(0.5, 0.5, 0.5), new(3.4, 0.5, 0.5), new(3.5, 1, 1)],
            log.Samples.Select(s => s with { Time = Math.Round(s.Time, 6) }));
        Assert.Equal([new Click(1.5, 0.25, 0.25, MouseButton.Left)], log.Clicks);
        Assert.Equal(2, log.Keys.Single().Time, 9);
        // A step at 12 s has the move's time; the bar shows 12 s from the session's start at 5 s.
        Assert.Equal(3.5, 12 - origin - pauses.PausedDuration(12), 9);
        Assert.Equal(12, pauses.ActiveDuration(5, 20), 9);
    }

    /// <summary>
    /// A display records at the rate chosen for it or the one nearest 60, always one it offers, so
    /// the settings' list finds it; with nothing offered the rate stays.
    /// </summary>
    [Fact]
    public void FrameRateIsOneTheDisplayOffers()
    {
        Assert.Equal(75, FrameRates.Clamp(144, [60, 75]));
        Assert.Equal(48, FrameRates.Clamp(50, [52, 48]));
        Assert.Equal(30, FrameRates.Clamp(30, []));
        Assert.Equal(59, FrameRates.Preferred([50, 59, 144]));
        Assert.Equal(60, FrameRates.Preferred([]));
    }
}
