using TorveTra.Model;
using Xunit;

namespace TorveTra.Tests;

public class ModelStyleTests
{
    static ProjectStyle Busy()
    {
        var style = new ProjectStyle { BackgroundKind = BackgroundKind.ImageFile, Wallpaper = "w.jpg", Destination = ExportDestination.Shorts, Versions = [FrameShape.Wide] };
        style.Edits.Split(4, 10);
        style.Edits.SetSpeed(2.5, 6, 8, 10);
        style.Texts.Add(TextOverlay.New(1, 10));
        style.Callouts.Add(Callout.New(CalloutKind.NumberBadge, 2, 10, 3));
        style.Blurs.Add(new BlurRegion { Width = 0.2, Height = 0.2, End = 10, Follow = new BlurFollow { Target = BlurTarget.Face, Anchor = BlurBox.At(1, new(0, 0, 0.1, 0.1)) } });
        style.Captions.Add(new CaptionCue { Start = 1, End = 2, Text = "one two", Words = [new("one", 1, 1.4), new("two", 1.5, 2)] });
        style.Intro.IsOn = true;
        return style;
    }

    [Fact]
    public void JsonRoundTripsDeterministicallyAndToleratesOtherFiles()
    {
        var style = Busy();
        var json = ProjectJson.Write(style);
        var read = ProjectJson.ReadStyle(json)!;

        Assert.Equal(json, ProjectJson.Write(read));
        Assert.Contains("\"numberBadge\"", json);
        Assert.DoesNotContain("resolvedOutput", json, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("\"area\"", json);
        Assert.Equal([(0.0, 4.0, 1.0), (4, 6, 1), (6, 8, 2.5), (8, 10, 1)], read.Edits.Segments(10).Select(s => (s.Start, s.End, s.Speed)));
        Assert.Equal(1.5, read.Captions[0].TimedWords()[1].Start);

        var clone = style.Clone();
        clone.Intro.IsOn = false;
        clone.Texts.Clear();
        Assert.True(style.Intro.IsOn);
        Assert.Single(style.Texts);
        Assert.False(clone.SameAs(style));

        var old = ProjectJson.ReadStyle("{\"zoomDepth\": 3, \"addedLater\": {\"x\": 1}}")!;
        Assert.Equal(3, old.ZoomDepth);
        Assert.True(old.SameAs(new ProjectStyle { ZoomDepth = 3 }));
        Assert.Null(ProjectJson.ReadStyle("not a style"));
    }

    [Fact]
    public void EditsSplitCutAndSpeedSegments()
    {
        var edits = new EditList();
        edits.Split(3, 10);
        edits.Split(6, 10);
        edits.ToggleRemoved(3, 10);
        edits.Split(4, 10);                      // both halves stay removed
        edits.SetSpeed(2, 0);
        edits.Remove(8, 9, 10);
        edits.SetTrim(10, start: 1, end: 9.5);

        Assert.Equal([(1.0, 3.0, false, 2.0), (3, 4, true, 1), (4, 6, true, 1), (6, 8, false, 1), (8, 9, true, 1), (9, 9.5, false, 1)],
            edits.Segments(10).Select(s => (s.Start, s.End, s.IsRemoved, s.Speed)));

        edits.ToggleRemoved(3.98, 10);           // the nearest segment start, 4
        edits.ResetSpeeds();
        edits.SetTrim(10, end: 12);
        Assert.Null(edits.TrimEnd);
        Assert.Equal([(false, 1.0), (true, 1), (false, 1), (false, 1), (true, 1), (false, 1)], edits.Segments(10).Select(s => (s.IsRemoved, s.Speed)));
    }

    [Fact]
    public void ZoomsMoveAndGrowOnlyIntoRoom()
    {
        var a = new ZoomEdit { Start = 1, End = 3 };
        var b = new ZoomEdit { Start = 5, End = 6 };
        List<ZoomEdit> zooms = [a, b];

        Assert.Equal(3, ZoomEdits.Moving(zooms, b.Id, -4, 10).Single(z => z.Id == b.Id).Start);
        Assert.Equal((9.0, 10.0), ZoomEdits.Moving(zooms, b.Id, 7, 10).Select(z => (z.Start, z.End)).Last());
        Assert.Equal(5, ZoomEdits.Resizing(zooms, a.Id, ZoomEdits.Edge.End, 8, 10)[0].End);
        Assert.Equal(2.5, ZoomEdits.Resizing(zooms, a.Id, ZoomEdits.Edge.Start, 2.9, 10)[0].Start);

        Assert.Null(ZoomEdits.Adding(2, zooms, 10));
        Assert.Null(ZoomEdits.Adding(3.2, [a, b with { Start = 3.3 }], 10));
        var added = ZoomEdits.Adding(4, zooms, 10)!;
        Assert.Equal((3.0, 5.0), (added.Start, added.End));
        var late = ZoomEdits.Adding(9.5, zooms, 10)!;
        Assert.Equal((7.0, 10.0), (late.Start, late.End));
    }

    [Fact]
    public void ItemsAreHeldInsideTheRecordingAndTheFrame()
    {
        var callout = (Callout.New(CalloutKind.Arrow, 9.99, 10, 1) with { A = new(-1, 2) }).Normalized(10);
        Assert.Equal((9.9, 10.0, new FocusPoint(0, 1)), (callout.Start, callout.End, callout.A));

        var blur = new BlurRegion { X = 0.9, Width = 0.5, Height = 0.1, Start = 4, End = 3.999 }.Normalized(10, 0.01);
        Assert.Equal((3.999, 4.009, 0.1), (Math.Round(blur.Start, 9), Math.Round(blur.End, 9), Math.Round(blur.Width, 9)));

        var moments = CameraMoment.Normalized([CameraMoment.New(CameraLayout.FullScreen, 5, 10), CameraMoment.New(CameraLayout.Hidden, 2, 10), new() { Start = 12, End = 14 }], 10);
        Assert.Equal([(2.0, 5.0), (5.0, 9.0)], moments.Select(m => (m.Start, m.End)));

        Assert.Equal([0.0, 10], FrameKeyframe.Normalized([new() { Time = 11 }, new() { Time = -1 }], 10).Select(k => k.Time));
    }

    [Fact]
    public void FollowKeyframesPathsAndRequests()
    {
        RectD box = new(0.1, 0.1, 0.2, 0.2), moved = new(0.5, 0.1, 0.2, 0.2);
        var follow = new BlurFollow { Target = BlurTarget.Text, Anchor = BlurBox.At(2, box) }
            .WithKeyframe(BlurBox.At(6, moved)).WithKeyframe(BlurBox.At(6.001, box)).WithKeyframe(BlurBox.At(4, moved));

        Assert.Equal([4, 6.001], follow.Keyframes.Select(k => k.Time));
        Assert.Equal([4.0], follow.WithoutKeyframe(6, 0.05).Keyframes.Select(k => k.Time));
        Assert.Equal([2, 4, 6.001], follow.Seeds.Select(k => k.Time));

        var within = follow.Within(3, 5);
        Assert.Equal((3.0, 1), (within.Anchor.Time, within.Keyframes.Count));
        Assert.False(within.SameRequest(follow));

        List<BlurBox> path = [BlurBox.At(0, box), BlurBox.At(1, box with { X = 0.2 }), BlurBox.At(2, box with { X = 0.3 }), BlurBox.At(2.999, box with { X = 0.3 }), BlurBox.At(3, moved), BlurBox.At(10, moved)];
        var tracked = follow with { Path = BlurFollow.Simplified(path) };
        Assert.Equal([0, 2, 2.999, 3, 10], tracked.Path.Select(p => p.Time));
        Assert.True(tracked.SameRequest(follow));
        Assert.True(tracked.Covers(0, 10));
        Assert.False(follow.Covers(0, 10));

        var region = new BlurRegion { End = 10, Follow = tracked };
        Assert.Equal(0.25, region.AreaAt(1.5).X, 9);
        Assert.Equal(moved, region.AreaAt(20));
        Assert.Equal(moved, (region with { Follow = follow }).AreaAt(5));
    }

    [Fact]
    public void CaptionWordsFollowTheTextAndTheTime()
    {
        var heard = new CaptionCue { Start = 0, End = 4, Text = "ab  cdef", Words = [new("ab", 0, 1), new("cdef", 3, 4)] };
        Assert.Equal([0.0, 3], heard.TimedWords().Select(w => w.Start));
        var edited = heard with { Text = "ab cd" };
        Assert.Equal([0.0, 2], edited.TimedWords().Select(w => w.Start));
        Assert.Equal([(0, 2), (3, 2)], CaptionCue.Ranges(edited.TimedWords()));
        Assert.Null(CaptionCue.ActiveWord(heard.TimedWords(), -0.1));
        Assert.Equal(0, CaptionCue.ActiveWord(heard.TimedWords(), 2));
        Assert.Equal([(0, 2), (4, 4)], TextOverlay.WordRanges(heard.Text));
    }

    [Fact]
    public void LooksKeepTheProjectsOwnContent()
    {
        var project = Busy();
        var look = new ProjectStyle { ZoomDepth = 3, BackgroundKind = BackgroundKind.ImageFile, Intro = { IsOn = false, Title = "Look" } };
        project.Intro.Title = "Mine";
        var applied = Looks.Applying(project, look);

        Assert.Equal((3.0, "Mine", false, "w.jpg"), (applied.ZoomDepth, applied.Intro.Title, applied.Intro.IsOn, applied.Wallpaper));
        Assert.Equal(ProjectJson.Write(new ProjectStyle { Texts = project.Texts }), ProjectJson.Write(new ProjectStyle { Texts = applied.Texts }));
        Assert.Equal(BackgroundKind.Blurred, Looks.Applying(new ProjectStyle(), look).BackgroundKind);
    }

    [Fact]
    public void ShapesAndVersionsAreSizedAndNamedApart()
    {
        var style = new ProjectStyle { Destination = ExportDestination.Shorts };
        Assert.Equal((new SizeD(1080, 1920), new SizeD(1920, 1080)), (style.FrameSize(null), style.FrameSize(FrameShape.Wide)));
        Assert.Equal([FrameShape.Vertical], style.ResolvedVersions);
        Assert.NotEqual(FileNaming.ExportName("a:b", style.Destination, style.ResolvedOutput), FileNaming.VersionName("a:b", style.Destination, FrameShape.Wide));
        Assert.Equal("a_b", FileNaming.ExportName("a:b", ExportDestination.Standard, new ProjectStyle().ResolvedOutput));
        Assert.NotNull(OutputChoices.LengthLimit(style.Destination));
        Assert.True(style.HasReframedVersion);
    }
}
