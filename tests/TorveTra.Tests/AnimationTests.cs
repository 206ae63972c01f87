using TorveTra.Animation;
using Xunit;

namespace TorveTra.Tests;

public class AnimationTests
{
    static readonly MotionRect Screen = new(0, 0, 1920, 1080);
    static readonly MotionInput Input = StepFlightLayout.Input(Screen, new(100, 100, 800, 450), null, 1600, 900);
    static readonly CaptureAnimation[] Motions = [CaptureAnimation.FlyBack, CaptureAnimation.Reveal, CaptureAnimation.Hologram, CaptureAnimation.Flash];

    static double Gap(MotionRect a, MotionRect b) => Math.Abs(a.CenterX - b.CenterX) + Math.Abs(a.CenterY - b.CenterY);

    /// <summary>The card at rest: only its shadow, face and picture show, in place.</summary>
    static void AssertLanded(MotionSprite[] sprites, double opacity = 1)
    {
        var shown = sprites.Where(s => s.Opacity > 0).ToArray();
        Assert.Equal([MotionPart.Shadow, MotionPart.Card, MotionPart.Picture], shown.Select(s => s.Part));
        Assert.Equal(Input.CardFrame, shown[1].Box);
        Assert.Equal(Input.Card, shown[2].Box);
        Assert.Null(shown[2].Clip);
        Assert.All(shown.Skip(1), s => Assert.Equal(opacity, s.Opacity, 6));
    }

    [Fact]
    public void EachAnimationFliesFromTheAreaToTheCardAndLands()
    {
        Assert.Equal(Motions[..3], CaptureMotion.Choices);
        foreach (var animation in Motions)
        {
            var frames = new[] { 0, 0.5, 1 }.Select(t => CaptureMotion.Frame(animation, Input, t, reduced: false)).ToArray();
            Assert.All(frames, f => Assert.Equal(frames[0].Length, f.Length));   // one stage slot per sprite throughout
            AssertLanded(frames[2]);
            if (animation == CaptureAnimation.Flash)
            {
                // Flash travels nothing: the card shows at once behind a fading flash.
                Assert.Equal(1, frames[0].Single(s => s.Part == MotionPart.Solid).Opacity);
                Assert.InRange(frames[1].Single(s => s.Part == MotionPart.Solid).Opacity, 0.01, 0.99);
                Assert.All(frames[1].Where(s => s.Part == MotionPart.Picture), s => Assert.Equal(Input.Card, s.Box));
                continue;
            }
            // At the start the picture (or its hologram) lies exactly over the captured area, and nothing of the card shows.
            Assert.Contains(frames[0], s => s.Part is MotionPart.Picture or MotionPart.Hologram && s.Box == Input.Source && s.Opacity > 0);
            Assert.DoesNotContain(frames[0], s => s.Part is MotionPart.Card or MotionPart.Shadow && s.Opacity > 0);
            // Half way it is on its way, nearer the card than the area was.
            var moving = frames[1].Where(s => s.Part is MotionPart.Picture or MotionPart.Back or MotionPart.Hologram && s.Opacity > 0 && s.Box != Input.Card).ToArray();
            Assert.NotEmpty(moving);
            Assert.All(moving, s => Assert.InRange(Gap(s.Box, Input.Card), 1, Gap(Input.Source, Input.Card) - 1));
            Assert.True(CaptureMotion.Duration(animation, reduced: false) > CaptureMotion.Duration(animation, reduced: true));
        }
        // None is the card at rest at any moment.
        AssertLanded(CaptureMotion.Frame(CaptureAnimation.None, Input, 0, reduced: false));
    }

    [Fact]
    public void ReducedMotionFadesTheCardInWhereItRests()
    {
        foreach (var animation in Motions)
        {
            Assert.True(CaptureMotion.Fades(animation, effects: false));
            Assert.False(CaptureMotion.Fades(animation, effects: true));
            Assert.Equal(0.25, CaptureMotion.Duration(animation, reduced: true));
            Assert.All(CaptureMotion.Frame(animation, Input, 0, reduced: true), s => Assert.Equal(0, s.Opacity));
            AssertLanded(CaptureMotion.Frame(animation, Input, 0.5, reduced: true), 0.5);
            AssertLanded(CaptureMotion.Frame(animation, Input, 1, reduced: true));
        }
        Assert.False(CaptureMotion.Fades(CaptureAnimation.None, effects: false));
    }

    [Fact]
    public void CardKeepsClearOfTheControlsAndFadesAfterItsHold()
    {
        var wide = StepFlightLayout.Card(Screen, new(0, 0, 1600, 400), null);
        Assert.Equal((200, 50), (wide.Width, wide.Height));
        Assert.True(wide.Right < Screen.Right && wide.Bottom < Screen.Bottom && wide.Right > 1600 && wide.Bottom > 900);
        var controls = new MotionRect(1500, 980, 400, 80);
        var moved = StepFlightLayout.Card(Screen, new(0, 0, 1600, 400), controls);
        Assert.True(moved.Bottom < controls.Top);
        Assert.True(StepFlightLayout.Input(Screen, Input.Source, controls, 1600, 900).CardFrame.Bottom < controls.Top);

        Assert.Equal(1, StepFlightLayout.Opacity(1.4, 0));
        Assert.InRange(StepFlightLayout.Opacity(1.65, 0), 0.4, 0.6);
        Assert.Equal(1, StepFlightLayout.Opacity(1.65, 0.25));   // a faded-in card holds as long once whole
        Assert.False(StepFlightLayout.IsOver(1.7, 0));
        Assert.True(StepFlightLayout.IsOver(1.8, 0));
        Assert.False(StepFlightLayout.IsOver(1.8, 0.25));
    }

    [Fact]
    public void PreviewLoopsThroughItsScenes()
    {
        const double duration = 0.8, step = 1 / 60.0;
        var moments = Enumerable.Range(0, (int)(2 * 3 * 3.6 / step)).Select(i => CaptureAnimationPreview.At(i * step, duration)).ToArray();
        for (var scene = 0; scene < 3; scene++)
        {
            var motion = moments.Where(m => m.Scene == scene && m.Motion is not null).Select(m => m.Motion!.Value).ToArray();
            Assert.True(motion.Min() < 0.03 && motion.Max() > 0.97);
            Assert.Equal(StepFlightLayout.PreviewInput(scene).Source, CaptureAnimationPreview.Source(scene));
        }
        // The first capture has no card before it; later ones land on the one before, and the loop
        // brings back the last scene's card.
        Assert.Equal(-1, moments[0].Resting);
        var landed = moments.Zip(moments.Skip(1)).Where(p => p.First.Motion is not null && p.Second.Motion is null).Select(p => (p.First.Resting, p.Second.Resting)).ToArray();
        Assert.Equal([(-1, 0), (0, 1), (1, 2), (2, 0), (0, 1), (1, 2)], landed);
        Assert.All(moments.Where(m => m.Selection is not null), m => Assert.Equal((0, CaptureAnimationPreview.Pointer.Crosshair), (m.Scene, m.PointerKind)));
        Assert.All(moments.Where(m => m.Highlight > 0), m => Assert.Equal(1, m.Scene));
        Assert.Contains(moments, m => m.Highlight == 1);
        // While the pointer rests it stays exactly put, so the pointer needs no redraw.
        var resting = moments.Where(m => m.Scene == 1 && m.Motion is not null).ToArray();
        Assert.All(resting, m => Assert.Equal(resting[0].PointerAt, m.PointerAt));
    }
}
