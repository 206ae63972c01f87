using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Tests;

public class ProjectsTests
{
    static readonly string s_root = Directory.CreateTempSubdirectory("projects").FullName;

    static void Near(RectD expected, RectD actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
        Assert.Equal(expected.Size, actual.Size);
    }

    [Fact]
    public void ProjectSavedPlacedAndLoadedBack()
    {
        var folder = ProjectStore.MakeStagingFolder(Path.Combine(s_root, "staging"));
        var name = Project.DefaultName(new DateTime(2025, 3, 4, 13, 5, 6));
        var project = new Project
        {
            Name = name, Created = new DateTime(2025, 3, 4, 13, 5, 6), SourceKind = SourceKind.Window, SourceName = "Notes",
            Duration = 9.5, PixelWidth = 1920, PixelHeight = 1080, Scale = 1.5, FramesPerSecond = 60,
            AudioSources = [AudioSource.SystemAudio, AudioSource.Microphone], CameraLead = 0.25,
        };
        var log = new PointerLog
        {
            Samples = [new(0, 0.5, 0.5)], Clicks = [new(1, 0.2, 0.3, MouseButton.Right)], Keys = [new(2, KeyKind.Backspace)],
            Shortcuts = [new(3, "Ctrl+S")], Shapes = [new("cursor-0.png", 32, 32, 4, 2)], ShapeChanges = [new(1.5, 0)],
        };
        ProjectStore.Save(log, folder);
        ProjectStore.Save(new WindowLog { Snapshots = [new(0, [new(7, new(0.1, 0.2, 0.3, 0.4))])] }, folder);
        ProjectStore.Save(new ProjectStyle { ZoomDepth = 3 }, folder);
        Assert.False(ProjectStore.IsProject(folder));
        ProjectStore.Save(project, folder);

        var placed = ProjectStore.Place(folder, name, null, Path.Combine(s_root, "library"));
        Assert.False(Directory.Exists(folder));
        Assert.DoesNotContain(':', Path.GetFileName(placed));
        Assert.True(ProjectStore.IsProject(placed));
        var read = ProjectStore.Load(placed).Project;
        Assert.Equal((name, project.Created, SourceKind.Window, "Notes", 9.5, new SizeD(1920, 1080), 1.5, 60, 0.25),
            (read.Name, read.Created, read.SourceKind, read.SourceName, read.Duration, read.PixelSize, read.Scale, read.FramesPerSecond, read.CameraLead));
        Assert.Equal(project.AudioSources, read.AudioSources);
        Assert.Contains("\"systemAudio\"", File.ReadAllText(Path.Combine(placed, "project.json")));
        Assert.DoesNotContain("pixelSize", File.ReadAllText(Path.Combine(placed, "project.json")));
        var pointer = ProjectStore.LoadPointer(placed);
        Assert.Equal(log.Samples, pointer.Samples);
        Assert.Equal(log.Clicks, pointer.Clicks);
        Assert.Equal(log.Keys, pointer.Keys);
        Assert.Equal(log.Shortcuts, pointer.Shortcuts);
        Assert.Equal(log.Shapes, pointer.Shapes);
        Assert.Equal(log.ShapeChanges, pointer.ShapeChanges);
        Assert.Equal(new RectD(0.1, 0.2, 0.3, 0.4), ProjectStore.LoadWindows(placed)!.At(5)!.Find(7)!.Rect);
        Assert.Equal(3, ProjectStore.LoadStyle(placed, () => new ProjectStyle()).ZoomDepth);

        // A folder with nothing of a project in it, or a damaged file.
        var empty = ProjectStore.MakeStagingFolder(s_root);
        File.WriteAllText(ProjectStore.StylePath(empty), "{ broken");
        Assert.Empty(ProjectStore.LoadPointer(empty).Samples);
        Assert.Null(ProjectStore.LoadWindows(empty));
        Assert.Equal(4, ProjectStore.LoadStyle(empty, () => new ProjectStyle { ZoomDepth = 4 }).ZoomDepth);
        Assert.Throws<InvalidDataException>(() => ProjectStore.Load(empty));
    }

    [Fact]
    public void PlaceTakesTheNextFreeName()
    {
        var library = Path.Combine(s_root, "taken");
        string Folder() => ProjectStore.MakeStagingFolder(s_root);
        Assert.Equal(Path.Combine(library, "Demo"), ProjectStore.Place(Folder(), "Demo", null, library));
        Assert.Equal(Path.Combine(library, "Demo 2"), ProjectStore.Place(Folder(), "Demo", null, library));
        Assert.Equal(Path.Combine(library, "Demo 3"), ProjectStore.Place(Folder(), "Demo", null, library));

        string File1() { var path = Path.Combine(s_root, Guid.NewGuid() + ".tmp"); File.WriteAllText(path, "x"); return path; }
        Assert.Equal(Path.Combine(library, "Demo.mp4"), ProjectStore.Place(File1(), "Demo", "mp4", library));
        Assert.Equal(Path.Combine(library, "Demo 2.mp4"), ProjectStore.Place(File1(), "Demo", "mp4", library));
    }

    [Fact]
    public void AlignedTakesOutTheStartAndThePauses()
    {
        // The video's first frame came at 100 s; a pause ran from 103 to 106, so 7 s were recorded
        // by 110.
        var pauses = new PauseTimeline();
        pauses.PauseAt(103);
        pauses.ResumeAt(106);
        Assert.Equal(3, pauses.ActiveDuration(100, 104));
        Assert.Equal(3, pauses.PausedDuration(110));

        var log = PointerLog.Aligned(
            [new(99, 0.1, 0.1), new(99.5, 0.2, 0.2), new(102, 0.3, 0.3), new(104, 0.4, 0.4), new(107, 0.5, 0.5), new(111, 0.6, 0.6)],
            [new(99, 0, 0, MouseButton.Left), new(107, 0.5, 0.5, MouseButton.Left), new(120, 0, 0, MouseButton.Left)],
            100, 7, [], [new(98, 0), new(105, 1)], [new(102.5, KeyKind.Character)], [new(106.5, "Ctrl+C")], [108], pauses);

        Assert.Equal([(0.0, 0.2), (2, 0.3), (3, 0.4), (4, 0.5), (5, 0.5)], log.Samples.Select(s => (s.Time, s.X)));
        Assert.Equal([new Click(4, 0.5, 0.5, MouseButton.Left)], log.Clicks);
        Assert.Equal([new CursorShapeChange(0, 0), new CursorShapeChange(3, 1)], log.ShapeChanges);
        Assert.Equal([new KeyPress(2.5, KeyKind.Character)], log.Keys);
        Assert.Equal([new ShortcutPress(3.5, "Ctrl+C")], log.Shortcuts);

        var open = new PauseTimeline();
        open.PauseAt(5);
        Assert.Equal(5, open.ActiveDuration(0, 8));
    }

    [Fact]
    public void WindowTrackFollowsAMovingWindowAndNotesWhereItWasGone()
    {
        RectD desk = new(0, 0, 1, 1), first = new(0.1, 0.1, 0.4, 0.4), moved = new(0.3, 0.2, 0.4, 0.4), back = new(0.5, 0.5, 0.4, 0.4);
        WindowSnapshot Shot(double time, RectD? window) => new(time, [.. window is { } w ? [new LoggedWindow(1, w)] : Array.Empty<LoggedWindow>(), new(2, desk)]);
        var log = WindowLog.Aligned([Shot(10, first), Shot(12, moved), Shot(14, null), Shot(16, back), Shot(30, null)], 10, 8, new PauseTimeline());

        Assert.Equal(4, log.Snapshots.Count);
        Assert.Equal(1, log.WindowUnder(new(0.15, 0.15, 0.1, 0.1), 1));
        Assert.Equal(2, log.WindowUnder(new(0.85, 0.85, 0.1, 0.1), 1));
        Assert.Null(log.At(5)!.Find(1));

        var (path, lost) = log.Track(1, [BlurBox.At(1, new(0.15, 0.15, 0.1, 0.1))], 0, 8);
        Assert.Equal([new LostSpan(4, 6)], lost);
        var follow = new BlurFollow { Anchor = BlurBox.At(1, default), Path = path };
        Near(new(0.15, 0.15, 0.1, 0.1), follow.At(1.5));
        Near(new(0.35, 0.25, 0.1, 0.1), follow.At(3));
        Near(new(0.35, 0.25, 0.1, 0.1), follow.At(5.5));
        Near(new(0.55, 0.55, 0.1, 0.1), follow.At(7));

        var (none, gone) = log.Track(3, [BlurBox.At(1, new(0.15, 0.15, 0.1, 0.1))], 0, 8);
        Assert.Equal([BlurBox.At(0, new(0.15, 0.15, 0.1, 0.1)), BlurBox.At(8, new(0.15, 0.15, 0.1, 0.1))], none);
        Assert.Equal([new LostSpan(0, 8)], gone);
    }
}
