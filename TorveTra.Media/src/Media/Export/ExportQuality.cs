using TorveTra.Media.Video;
using TorveTra.Model;

namespace TorveTra.Media.Export;

/// <summary>The bit rate an exported video is written with.</summary>
public static class ExportQuality
{
    /// <summary>Bits a pixel in each frame for H.264.</summary>
    private const double BitsPerPixel = 0.1;

    /// <summary>
    /// Bits a second for the output's frame at that rate: 1920×1080 at 60 gives 12.4 Mbit/s in
    /// H.264; HEVC keeps the same picture in about 60 % of that.
    /// </summary>
    public static int BitRate(OutputFormat output, VideoCodec codec, int frameRate)
    {
        var size = OutputChoices.Size(output);
        var bits = size.Width * size.Height * frameRate * BitsPerPixel;
        return (int)Math.Round(codec == VideoCodec.Hevc ? bits * 0.6 : bits);
    }
}
