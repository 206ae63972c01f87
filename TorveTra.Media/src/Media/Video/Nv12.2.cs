/*
 * Converts a BGRA pixel buffer to NV12: a full-size Y plane followed by one plane of interleaved
 * Cb, Cr pairs at half resolution in both directions. FromBgra checks the sizes, pins both buffers
 * and handles each 2×2 pixel block in one step, writing four luma samples and one chroma pair
 * averaged over the block.
 */
namespace TorveTra.Media.Video;

/// <summary>
///     BGRA to NV12 in the encoder's color: BT.709 coefficients with studio range, in integer arithmetic scaled by
///     256 — y = ((47r + 157g + 16b + 128) >> 8) + 16.
/// </summary>
public static class Nv12
{
    /// <summary>BT.709 luma coefficients in studio range, scaled by 256</summary>
    private const int YR = 47, YG = 157, YB = 16;
    /// <summary>
    /// The Cb coefficients sum to -1 and the Cr ones to 0, so a gray input leaves chroma at or near
    /// 128.
    /// </summary>
    private const int UR = -26, UG = -87, UB = 112;
    private const int VR = 112, VG = -102, VB = -10;
    public static unsafe void FromBgra(ReadOnlySpan<byte> bgra, int stride, int width, int height, Span<byte> nv12)
    {
        // Each chroma pair covers a 2×2 block, so an odd width or height would leave a column or
        // row without a partner.
        if (width % 2 != 0 || height % 2 != 0)
        {
            throw new ArgumentException("NV12 needs even sizes.");
        }
        // The Y plane takes width × height bytes and chroma half that again, so a 1920×1080 frame
        // needs 3,110,400 bytes.
        if (nv12.Length < width * height * 3 / 2)
        {
            throw new ArgumentException("The NV12 buffer is too small.", nameof(nv12));
        }
        fixed (byte* sourceBase = bgra)
        fixed (byte* destinationBase = nv12)
        {
            // Fixed locals cannot be captured by a lambda, so they are copied into ordinary
            // pointers. Parallel.For returns only when every pair is done, so the buffers stay
            // pinned throughout.
            var source = sourceBase;
            var destination = destinationBase;
            // Row-paired: a chroma row needs both luma rows of its pair, so the pairs are the disjoint units the rows
            // parallelize over
            Parallel.For(0, height / 2, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, pair =>
            {
                var y = pair * 2;
                // Stride is the source row length in bytes and can exceed width × 4. The long
                // arithmetic keeps offsets on large frames from overflowing int.
                var row = source + (long)y * stride;
                var nextRow = row + stride;
                var luma = destination + (long)y * width;
                var lumaNext = luma + width;
                // Chroma starts after the Y plane, and each row pair owns one chroma row of width
                // bytes, so parallel iterations write disjoint memory.
                var chroma = destination + (long)width * height + (long)pair * width;
                for (var x = 0; x < width; x += 2)
                {
                    var b = row[x * 4]; var g = row[x * 4 + 1]; var r = row[x * 4 + 2];
                    var b2 = row[x * 4 + 4]; var g2 = row[x * 4 + 5]; var r2 = row[x * 4 + 6];
                    var b3 = nextRow[x * 4]; var g3 = nextRow[x * 4 + 1]; var r3 = nextRow[x * 4 + 2];
                    var b4 = nextRow[x * 4 + 4]; var g4 = nextRow[x * 4 + 5]; var r4 = nextRow[x * 4 + 6];

                    luma[x] = Luma(r, g, b);
                    luma[x + 1] = Luma(r2, g2, b2);
                    lumaNext[x] = Luma(r3, g3, b3);
                    lumaNext[x + 1] = Luma(r4, g4, b4);

                    // Adding 2 before shifting by 2 rounds the average of four samples to the
                    // nearest value.
                    var averageRed = (r + r2 + r3 + r4 + 2) >> 2;
                    var averageGreen = (g + g2 + g3 + g4 + 2) >> 2;
                    var averageBlue = (b + b2 + b3 + b4 + 2) >> 2;
                    chroma[x] = Clamp(((UR * averageRed + UG * averageGreen + UB * averageBlue + 128) >> 8) + 128);
                    chroma[x + 1] = Clamp(((VR * averageRed + VG * averageGreen + VB * averageBlue + 128) >> 8) + 128);
                }
            });
        }
    }
    /// <summary>
    /// The 128 rounds before the shift. White gives (220 × 255 + 128) &gt;&gt; 8 = 219, then 235
    /// after adding 16, and black gives 16.
    /// </summary>
    private static byte Luma(int r, int g, int b) => Clamp(((YR * r + YG * g + YB * b + 128) >> 8) + YB);
    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
}
