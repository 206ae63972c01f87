using TorveTra.Media.Capture;
using TorveTra.Media.Export;
using TorveTra.Media.Video;
using TorveTra.Model;

namespace TorveTra.Tests;

public class VideoTests
{
    [Fact]
    public void RecordingsAreMadeInEvenSizesOfAtMostFullHdAsTheWriterNeeds()
    {
        Assert.Equal((1920, 1080), RecordingSize.For(3840, 2160));
        Assert.Equal((1920, 1080), RecordingSize.For(2560, 1440));
        Assert.Equal((1366, 768), RecordingSize.For(1366, 768));
        Assert.Equal((1280, 720), RecordingSize.For(1281, 721));
        var (width, height) = RecordingSize.For(5120, 1440);
        Assert.True(width % 2 == 0 && height % 2 == 0 && width * height <= 1920 * 1080);
        Assert.InRange(width / (double)height, 3.5, 3.6);
        Assert.Equal((2, 2), RecordingSize.For(1, 1));
        Assert.Equal(2 * RecordingSize.BitRate(1920, 1080, 30), RecordingSize.BitRate(1920, 1080, 60));
        // The writer takes only even sizes, and frames on the card only with the card.
        Assert.Throws<ArgumentException>(() => VideoWriter.Create("odd.mp4", new(1281, 720, 30, 1), FrameInput.Bgra));
        Assert.Throws<ArgumentException>(() => VideoWriter.Create("gpu.mp4", new(1280, 720, 30, 1), FrameInput.GpuNv12));
    }

    [Fact]
    public void GifDelaysFollowTheFrameEndsWithoutDriftAndNeverGoBelowTwo()
    {
        var clock = new GifClock();
        var delays = Enumerable.Range(1, 12).Select(i => (int)clock.DelayUntil(TimeSpan.FromSeconds(i / 12.0))).ToList();
        Assert.Equal([8, 9, 8, 8, 9, 8, 8, 9, 8, 8, 9, 8], delays);
        Assert.Equal(100, delays.Sum());

        var fast = new GifClock();
        Assert.Equal([2, 2, 2, 4], new[] { 5, 10, 50, 100 }.Select(ms => (int)fast.DelayUntil(TimeSpan.FromMilliseconds(ms))));
    }

    [Fact]
    public void EachVersionIsExportedAtItsShapesEvenSizeWithABitRateForItsPixels()
    {
        var youTube = new ProjectStyle { Destination = ExportDestination.YouTube };
        var wide = ExportSettings.For(youTube, FrameShape.Wide);
        var square = ExportSettings.For(youTube, FrameShape.Square);
        var vertical = ExportSettings.For(youTube, FrameShape.Vertical);
        Assert.Equal((2560, 1440, 60, VideoCodec.H264), (wide.Width, wide.Height, wide.FrameRate, wide.Codec));
        Assert.Equal((1440, 1440, 1440, 2560), (square.Width, square.Height, vertical.Width, vertical.Height));
        Assert.Equal(wide.BitRate, vertical.BitRate);
        Assert.InRange(square.BitRate, 1, wide.BitRate - 1);
        // Without a shape the destination's own one: Shorts are vertical.
        Assert.Equal(ExportSettings.For(new ProjectStyle { Destination = ExportDestination.Shorts }, FrameShape.Vertical),
            ExportSettings.For(new ProjectStyle { Destination = ExportDestination.Shorts }));
        var email = ExportSettings.For(new ProjectStyle { Destination = ExportDestination.Email }, FrameShape.Vertical);
        Assert.Equal((720, 1280, 30), (email.Width, email.Height, email.FrameRate));
        Assert.InRange(email.BitRate, 1, wide.BitRate / 4);
        Assert.True(ExportQuality.BitRate(youTube.ResolvedOutput, VideoCodec.Hevc, 60) < wide.BitRate);
    }

    [Fact]
    public void GifsAreTwelveFramesASecondAtMost960OnTheLongerSideInEvenSizes()
    {
        Assert.Equal(12, GifExporter.FrameRate);
        Assert.Equal([(960, 540), (540, 960), (960, 960), (960, 540), (640, 360), (500, 280)],
            new SizeD[] { new(2560, 1440), new(1080, 1920), new(1440, 1440), new(1000, 563), new(640, 360), new(501, 281) }.Select(GifExporter.Size));
    }
}
