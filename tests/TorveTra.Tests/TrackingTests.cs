using TorveTra.Media.Tracking;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Tests;

public class TrackingTests
{
    const int W = 160, H = 120;

    /// <summary>A 24 px patch of 4 px cells in random greys, different for each seed.</summary>
    static byte[] Patch(int seed)
    {
        var random = new Random(seed);
        var cells = Enumerable.Range(0, 36).Select(_ => (byte)random.Next(40, 250)).ToArray();
        return [.. Enumerable.Range(0, 24 * 24).Select(i => cells[i / 24 / 4 * 6 + i % 24 / 4])];
    }

    static readonly byte[] s_a = Patch(1), s_b = Patch(2);

    /// <summary>A flat grey frame with the given patches drawn at their top-left corners.</summary>
    static GreyFrame Frame(double time, params (byte[] Patch, int X, int Y)[] patches)
    {
        var pixels = Enumerable.Repeat((byte)100, W * H).ToArray();
        foreach (var (patch, x, y) in patches)
            for (var i = 0; i < patch.Length; i++) pixels[(y + i / 24) * W + x + i % 24] = patch[i];
        return new(time, W, H, pixels);
    }

    static RectD Box(double x, double y, double side = 24) => new(x / W, y / H, side / W, side / H);

    static void Near(RectD expected, RectD actual)
    {
        Assert.Equal(expected.X, actual.X, 0.01);
        Assert.Equal(expected.Y, actual.Y, 0.01);
        Assert.Equal(expected.Width, actual.Width, 0.01);
        Assert.Equal(expected.Height, actual.Height, 0.01);
    }

    static TrackResult Area(List<GreyFrame> frames, BlurFollow follow)
        => BlurTracker.Track(new GreyFrameList(frames), () => new AreaTracker(), follow, frames[0].Time, frames[^1].Time);

    static RectD At(BlurFollow follow, TrackResult result, double time) => (follow with { Path = result.Path }).At(time);

    [Fact]
    public void AreaIsFollowedBothWaysFromTheAnchor()
    {
        var frames = Enumerable.Range(0, 11).Select(i => Frame(i * 0.1, (s_a, 20 + 8 * i, 40 + 2 * i))).ToList();
        var follow = new BlurFollow { Target = BlurTarget.Text, Anchor = BlurBox.At(0.5, Box(60, 50)) };
        var result = Area(frames, follow);

        Assert.Empty(result.Lost);
        Assert.Equal(0, result.Path[0].Time, 9);
        Assert.Equal(1, result.Path[^1].Time, 9);
        for (var i = 0; i <= 10; i++) Near(Box(20 + 8 * i, 40 + 2 * i), At(follow, result, i * 0.1));
    }

    [Fact]
    public void AreaThatLeavesIsLostThenFoundAgain()
    {
        // Once found again it stays put, though a like patch shows where its jump would carry it on.
        var frames = Enumerable.Range(0, 10).Select(i => i < 4 ? Frame(i * 0.1, (s_a, 40, 40)) : i < 7 ? Frame(i * 0.1)
            : i == 7 ? Frame(i * 0.1, (s_a, 100, 60)) : Frame(i * 0.1, (s_a, 100, 60), (s_a, 130, 70))).ToList();
        var follow = new BlurFollow { Target = BlurTarget.Text, Anchor = BlurBox.At(0, Box(40, 40)) };
        var result = Area(frames, follow);

        var lost = Assert.Single(result.Lost);
        Assert.Equal(0.4, lost.Start, 6);
        Assert.Equal(0.7, lost.End, 6);
        Near(Box(40, 40), At(follow, result, 0.69));   // held where it was last seen while lost
        Near(Box(100, 60), At(follow, result, 0.8));
        Near(Box(100, 60), At(follow, result, 0.9));
    }

    [Fact]
    public void KeyframesAreKeptAndRestartTheSearch()
    {
        // A is followed until it goes at 0.3; the editor's keyframe at 0.5 puts the area on B, which ends the lost span.
        var frames = Enumerable.Range(0, 11).Select(i => i < 3 ? Frame(i * 0.1, (s_a, 20, 40), (s_b, 110, 60)) : Frame(i * 0.1, (s_b, 110, 60))).ToList();
        var keyframe = BlurBox.At(0.5, Box(110, 60));
        var follow = new BlurFollow { Target = BlurTarget.Text, Anchor = BlurBox.At(0, Box(20, 40)), Keyframes = [keyframe] };
        var result = Area(frames, follow);

        Assert.Contains(keyframe, result.Path);
        var lost = Assert.Single(result.Lost);
        Assert.Equal(0.3, lost.Start, 6);
        Assert.Equal(0.5, lost.End, 6);
        Near(Box(20, 40), At(follow, result, 0.49));
        Near(Box(110, 60), At(follow, result, 1));
    }

    /// <summary>Stands in for the Windows detector: the bright pixels' bounds are the one face.</summary>
    sealed class DiscFinder : IFaceFinder
    {
        public IReadOnlyList<RectD> Find(GreyFrame frame)
        {
            var lit = Enumerable.Range(0, frame.Pixels.Length).Where(i => frame.Pixels[i] > 200).ToList();
            if (lit.Count == 0) return [];
            int x0 = lit.Min(i => i % frame.Width), x1 = lit.Max(i => i % frame.Width), y0 = lit.Min(i => i / frame.Width), y1 = lit.Max(i => i / frame.Width);
            return [new RectD(x0, y0, x1 - x0 + 1, y1 - y0 + 1)];
        }
    }

    static GreyFrame Disc(double time, int cx, int cy)
    {
        var pixels = new byte[W * H];
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = (byte)(Math.Pow(i % W - cx, 2) + Math.Pow(i / W - cy, 2) <= 64 ? 240 : 30);
        return new(time, W, H, pixels);
    }

    [Fact]
    public void FaceIsFollowedWithItsHead()
    {
        // The preview's choice: the face centred in the drawn area wins over a bigger one beside it.
        var face = Box(26, 52, 17);
        Assert.Equal(face, FaceTracker.FaceIn([Box(45, 30, 40), face], Box(10, 40, 50)));

        var frames = Enumerable.Range(0, 10).Select(i => Disc(i * 0.1, 34 + 10 * i, 60 - 2 * i)).ToList();
        var follow = new BlurFollow { Target = BlurTarget.Face, Anchor = BlurBox.At(0, FaceTracker.Head(face)) };
        var result = BlurTracker.Track(new GreyFrameList(frames), () => new FaceTracker(new DiscFinder()), follow, 0, 0.9);

        Assert.Empty(result.Lost);
        Near(FaceTracker.Head(Box(116, 34, 17)), At(follow, result, 0.9));
    }

    [Fact]
    public void WindowIsFollowedThroughTheLog()
    {
        LoggedWindow Seven(double x, double y) => new(7, new(x, y, 0.4, 0.4));
        LoggedWindow desktop = new(3, new(0, 0, 1, 1));
        var log = new WindowLog
        {
            Snapshots = [new(0, [Seven(0.1, 0.1), desktop]), new(1, [Seven(0.3, 0.2), desktop]), new(2, [desktop]), new(3, [Seven(0.5, 0.5), desktop])],
        };
        // The window the follow names is not in the log, so the frontmost one under the box is followed.
        var follow = new BlurFollow { Target = BlurTarget.Window, Window = 99, Anchor = BlurBox.At(0.5, new(0.2, 0.2, 0.1, 0.1)) };
        var result = BlurTracker.TrackWindow(log, follow, 0, 4);

        Assert.Equal([new LostSpan(2, 3)], result.Lost);
        Near(new(0.2, 0.2, 0.1, 0.1), At(follow, result, 0.9));
        Near(new(0.4, 0.3, 0.1, 0.1), At(follow, result, 2.5));
        Near(new(0.6, 0.6, 0.1, 0.1), At(follow, result, 3.5));
    }
}
