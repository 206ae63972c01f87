using TorveTra.Animation;
using TorveTra.Model;
using TorveTra.Projects;
using Xunit;

namespace TorveTra.Tests;

public class ModelTimelineTests
{
    // 0-10 s: trim 1..9, 3-4 cut out, 6-8 at 2×, a 2 s intro and a 1 s outro.
    static EditMap Map(double intro = 2, double outro = 1)
    {
        var edits = new EditList();
        edits.SetTrim(10, start: 1, end: 9);
        edits.Remove(3, 4, 10);
        edits.SetSpeed(2, 6, 8, 10);
        return new EditMap(edits, 10, intro, outro);
    }

    [Fact]
    public void SourceAndOutputTimesFollowTrimsCutsSpeedsAndCards()
    {
        var map = Map();

        Assert.Equal([(1.0, 2.0, false), (4, 4, false), (6, 6, true), (8, 7, true)], map.Ranges.Select(r => (r.Start, r.OutputStart, r.ContinuesPrevious)));
        Assert.Equal((2.0, 8.0, 9.0), (map.VideoStart, map.VideoEnd, map.Duration));
        Assert.Equal(1, map.SourceTime(0.5));                 // the intro shows the first kept frame
        Assert.Equal(4.5, map.SourceTime(4.5));
        Assert.Equal(7, map.SourceTime(6.5));                 // 2× after 6
        Assert.Equal(9, map.SourceTime(8.5));                 // the outro shows the last
        Assert.Equal(4, map.OutputTime(3.5));                 // a cut-out time lands where the video goes on
        Assert.Equal(6.5, map.OutputTime(7));
        Assert.Equal((2.0, 8.0), (map.OutputTime(0.2), map.OutputTime(9.5)));
        Assert.False(map.Contains(3.5));
        Assert.False(map.Contains(9.2));
        Assert.True(map.Contains(8.9));
        Assert.Equal(2, map.RangeAtOutput(6.2)!.Value.Speed);
        Assert.Null(map.RangeAtOutput(1));
        Assert.Empty(map.QuietSpans);

        var fast = new EditList();
        fast.SetSpeed(4, 2, 4, 10);
        fast.SetSpeed(3, 4, 6, 10);
        var quiet = Assert.Single(new EditMap(fast, 10).QuietSpans);   // two fast runs in a row are one
        Assert.Equal((2.0, 3.1667), (quiet.Start, Math.Round(quiet.End, 4)));
    }

    [Fact]
    public void TransitionsPlayAtCutsAndBeforeTheOutro()
    {
        var windows = TransitionWindow.Plan(Map(), CutTransition.Crossfade);

        Assert.Equal([(TransitionWindow.Kinds.Crossfade, 4.0, 4.5, 2.999), (TransitionWindow.Kinds.Outro, 7.5, 8.0, 8.999)],
            windows.Select(w => (w.Kind, w.Start, w.End, Math.Round(w.FrozenAt, 3))));
        Assert.True(windows[0].Contains(4.2));
        Assert.Empty(TransitionWindow.Plan(Map(), CutTransition.Cut));
        Assert.Single(TransitionWindow.Plan(Map(outro: 0), CutTransition.Wipe));
    }

    [Fact]
    public void TheCameraZoomsAndTurnsAboutItsFocus()
    {
        var zoom = new ZoomSegment(1, 1.6, 3, 3.6, 2, new(0.75, 0.75), [new(2, new(0.25, 0.25))], [1.6]);
        var camera = new CameraTrack([zoom], ZoomEffect.Roll, 0.5, null);
        var layout = new CanvasLayout(new(1920, 1080), new(1920, 1080), 0);

        Assert.Equal(new CameraState(1, FocusPoint.Center), camera.State(0.5));
        Assert.Equal(new CameraState(2, new(0.75, 0.75), Roll: 3), camera.State(1.8));
        Assert.Equal(new FocusPoint(0.25, 0.25), zoom.FocusAt(2.7));
        Assert.Equal(0.5, zoom.FocusAt(2.3).X, 9);
        Assert.Equal(new FocusPoint(0.25, 0.25), zoom.FocusAt(2, settle: 0));
        // A zoom into a corner keeps what shows on the recording: the centre stops a half view in.
        Assert.Equal(new PointD(1440, 810), layout.CameraCenter(new(0.95, 0.95), 2));
        Assert.Equal(new PointD(960, 540), layout.CameraCenter(new(0.95, 0.95), 1));
        Assert.Equal(new PointD(1920, 1080), layout.OutputPoint(new(1, 1), new CameraState(2, new(1, 1))));
        Assert.Equal(100, Perspective.Project(new(100, 0), 0, 30, 1000).X, 6);
        Assert.True(Perspective.Project(new(100, 0), 30, 0, 1000).X < 100 * Math.Cos(Math.PI / 6));
    }

    [Fact]
    public void AVerticalFrameFollowsItsKeyframesInsideTheScreen()
    {
        var frame = new SizeD(1080, 1920);
        var screen = new CanvasLayout(frame, new(1920, 1080), 0.06).ScreenRect;
        var scale = Framing.BaseScaleFor(screen.Size, frame)!.Value;
        var window = Framing.WindowFor(screen.Size, frame, scale);
        var path = new ReframePath(window, 10, _ => null, [new FrameKeyframe { Time = 2, X = 0, Y = 0.5 }, new FrameKeyframe { Time = 6, X = 0.8, Y = 0.5 }], false);

        Assert.Null(Framing.BaseScaleFor(new CanvasLayout(new(1920, 1080), new(1920, 1080), 0.06).ScreenRect.Size, new(1920, 1080)));
        Assert.Equal(1, window.Height, 6);
        Assert.Equal(window.Width / 2, path.Position(0).X, 6);      // held on the screen before the first
        Assert.Equal(0.8, path.Position(7).X, 6);
        Assert.Equal(0.5, path.Position(4).Y, 6);
        Assert.Equal(scale * 1.5, new CameraTrack([new ZoomSegment(3, 3.5, 5, 5.5, 1.5, new(0.5, 0.5), [], [])], ZoomEffect.Plain, 0, new Framing(scale, path)).State(4).Scale, 6);
    }

    [Fact]
    public void TheCameraBubbleMovesOutOfThePointersWay()
    {
        var style = new ProjectStyle();
        var size = new SizeD(1920, 1080);
        var home = CameraBubbleGeometry.Frame(style, size);
        var placement = CameraPlacement.Plan(style, size, 10, t => t is >= 3 and < 5 ? [home.Center] : []);

        Assert.Equal(home, placement.Frame(1, style, size));
        Assert.True(placement.Frame(3, style, size).X < home.X);   // gone across before the pointer comes
        Assert.Equal(home, placement.Frame(9, style, size));     // and home once it has gone
        Assert.Equal(home, CameraPlacement.Fixed(new(style)).Frame(4, style, size));
    }

    [Fact]
    public void ChaptersAndSubtitlesAreTimedToTheFinishedVideo()
    {
        var map = Map();
        List<Chapter> chapters = [new() { Time = 1, Title = "Start" }, new() { Time = 3.5, Title = "Cut" }, new() { Time = 7, Title = "Fast" }, new() { Time = 9.5, Title = "Gone" }];
        var moments = Chapters.OutputChapters(chapters, map);

        Assert.Equal([(0.0, "Start"), (4, "Cut"), (6.5, "Fast")], moments.Select(c => (c.Time, c.Title)));
        Assert.Equal("0:00 Start\n0:04 Cut\n0:06 Fast", Chapters.YouTubeText(moments));
        Assert.Contains("Start", Chapters.YouTubeProblem(moments, map.Duration));
        Assert.NotNull(Chapters.YouTubeProblem(moments.Take(2).ToList(), 100));
        Assert.NotNull(Chapters.YouTubeProblem([.. moments.Skip(1)], 100));
        Assert.Null(Chapters.YouTubeProblem([new() { Time = 0 }, new() { Time = 10 }, new() { Time = 3600 }], 3700));
        Assert.Equal("1:00:00 End", Chapters.YouTubeText([new() { Time = 3600.7, Title = " End " }]));

        List<CaptionCue> cues = [new() { Start = 6.5, End = 8, Text = "fast\nline" }, new() { Start = 3.1, End = 3.9, Text = "cut" }, new() { Start = 2.5, End = 4.5, Text = "over" }];
        Assert.Equal("1\r\n00:00:03,500 --> 00:00:04,500\r\nover\r\n\r\n2\r\n00:00:06,250 --> 00:00:07,000\r\nfast\r\nline\r\n\r\n", SubRip.Text(cues, map));
    }

    [Fact]
    public void TextsAndCalloutsComeOnAndGo()
    {
        var typed = new TextOverlay { Text = "abcdefghij", Animation = TextAnimation.Typewriter, Start = 1, End = 5 };
        var words = new TextOverlay { Text = "one two three", Animation = TextAnimation.WordsStaggered, Start = 0, End = 3 };

        Assert.Equal(0.4, TextAnimator.Arrival(typed), 6);
        Assert.Equal(0.5, TextAnimator.Look(typed, 1.2)!.Reveal, 6);
        Assert.Null(TextAnimator.Look(typed, 5));
        Assert.Equal(0.59, TextAnimator.Arrival(words), 6);
        Assert.Equal((1.0, 0.0), (TextAnimator.Look(words, 0.2)!.Words[0].Opacity, TextAnimator.Look(words, 0.2)!.Words[2].Opacity));
        Assert.Equal(1, TextAnimator.Look(words, 1)!.Words[2].Scale, 6);
        Assert.True(TextAnimator.BackOut(0.7) > 1);
        Assert.Equal(1, TextAnimator.BackOut(1), 9);

        var plain = Callout.New(CalloutKind.NumberBadge, 1, 10, 1);
        var dissolving = plain with { Entrance = Entrance.Dissolve };
        Assert.Null(CalloutAnimator.Entering(plain, 1.1));
        var look = CalloutAnimator.Look(plain, 1.175)!.Value;
        Assert.Equal((1.0, 0.5), (look.Opacity, Math.Round(look.Amount, 6)));
        Assert.Equal(0.5, CalloutAnimator.Entering(dissolving, 1.3)!.Value.Progress, 6);
        Assert.Equal(1, CalloutAnimator.Look(dissolving, 2)!.Value.Amount);
        Assert.Null(CalloutAnimator.Look(plain, 4.1));
    }

    [Fact]
    public void AutomaticZoomsFollowClicksAndHandEditsKeepTheirAim()
    {
        List<Click> clicks = [new(2, 0.2, 0.2, MouseButton.Left), new(3, 0.8, 0.8, MouseButton.Left),
            new(3.2, 0.82, 0.8, MouseButton.Left), new(9, 0.5, 0.5, MouseButton.Left), new(19.9, 0.5, 0.5, MouseButton.Left)];
        var settings = new ZoomSettings { Depth = 2, Transition = 0.6 };

        var zooms = ZoomPlanner.Plan(clicks, 20, settings);
        Assert.Equal([(1, 1.6, 5, 5.6), (8, 8.6, 10.8, 11.4), (18.8, 19.4, 19.4, 20.0)],
            zooms.Select(z => (Math.Round(z.ZoomInStart, 3), Math.Round(z.ZoomInEnd, 3), Math.Round(z.ZoomOutStart, 3), Math.Round(z.ZoomOutEnd, 3))));
        Assert.Equal([2, 3, 3.2], zooms[0].ClickTimes);
        Assert.Equal(new FocusPoint(0.8, 0.8), Assert.Single(zooms[0].Pans).Focus);
        Assert.Equal(8, ZoomEdits.Automatic(zooms)[1].Start);

        List<ZoomEdit> edits = [new() { Start = 1, End = 6 }, new() { Start = 12, End = 13, Depth = 3 },
            new() { Start = 14, End = 18, Focus = new FocusPoint(0.1, 0.9) }];
        var segments = ZoomPlanner.Segments(edits, clicks, t => new FocusPoint(t / 20, 0.5), 20, settings);
        Assert.Equal([(2.0, 0.2, 0.2), (3, 0.625, 0.5), (2, 0.1, 0.9)],
            segments.Select(z => (z.Scale, Math.Round(z.Focus.X, 3), z.Focus.Y)));
        Assert.Empty(segments[2].Pans);
    }

    [Fact]
    public void TheSmoothedPointerLagsBehindTheRecordedOne()
    {
        var log = new PointerLog { Samples = [new(0, 0.1, 0.5), new(1, 0.1, 0.5), new(1.01, 0.9, 0.5), new(3, 0.9, 0.5), new(4, 1.5, 0.5)] };

        var raw = new CursorTrack(log, 4, null);
        Assert.Equal(0.5, raw.Position(1.005)!.Value.X, 2);
        Assert.Null(raw.Position(4));                         // off the recording
        var smooth = new CursorTrack(log, 4, CursorTrack.StiffnessFor(0.5));
        Assert.InRange(smooth.Position(1.1)!.Value.X, 0.1, 0.5);
        Assert.Equal(0.9, smooth.Position(2.9)!.Value.X, 2);
        Assert.True(smooth.Position(1.1)!.Value.X > new CursorTrack(log, 4, CursorTrack.StiffnessFor(1)).Position(1.1)!.Value.X);
        Assert.Null(CursorTrack.StiffnessFor(0));
        Assert.Null(new CursorTrack(new PointerLog(), 4, null).Position(1));
    }
}
