using TorveTra.Recording;

namespace TorveTra.Tests;

public class RecordingTests
{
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
