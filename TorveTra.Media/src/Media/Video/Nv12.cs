using System.Runtime.CompilerServices;

namespace TorveTra.Media.Video;

/// <summary>
/// <para>NV12 from BGRA: BT.709, limited range - a fixed mapping, since
/// the only consumer is a video encoder.</para>
/// <para>Chroma is the rounded 2×2 average.</para>
/// </summary>
public static class Nv12
{
    // The matrix as integer weights: luma scaled by 256 and to the black and
    // white points, chroma exact to ±1 after its own scaling.
    const int YR = 47, YG = 157, YB = 16;         // BT.709 luma weights times 219: white lands on 235
    const int UR = -26, UG = -87, UB = 112;       // Cb
    const int VR = 112, VG = -102, VB = -10;      // Cr
    /// <summary>
    /// <para>NV12 from packed BGRA, a pair of rows per parallel step - the
    /// pair of rows shares one row of chroma.</para>
    /// <para>The spans are pinned and read through pointers, since a span is
    /// a ref struct a delegate can't capture.</para>
    /// </summary>
    public static unsafe void FromBgra(ReadOnlySpan<byte> bgra, int stride, int width, int height, Span<byte> nv12)
    {
        if (width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException("NV12 needs even sizes.");
        // 1920×1080 needs 3,110,400 bytes: the 2,073,600-byte Y plane, then half that for
        // interleaved UV.
        if (nv12.Length < width * height * 3 / 2)
            throw new ArgumentException("The NV12 buffer is too small.", nameof(nv12));

        // The pointers stay valid because Parallel.For returns only after every iteration, all
        // inside the fixed block.
        fixed (byte* sourceStart = bgra)
        fixed (byte* targetStart = nv12) {
            var source = sourceStart;
            var target = targetStart;
        var pairs = height / 2;
        // Each step writes its own two Y rows and one UV row, so steps never overlap. At least one
        // worker even on one core.
        System.Threading.Tasks.Parallel.For(0, pairs,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
            pair => {
            var row = pair * 2;
            // long keeps the byte offset from overflowing int on large frames. stride is the
            // source's bytes a row.
            var sourceRow = source + (long)row * stride;
            var belowRow = sourceRow + stride;
            var yRow = target + (long)row * width;
            var belowY = yRow + width;
            // Each row pair owns one UV row of width bytes: width/2 U,V pairs after the Y plane.
            var uvRow = target + (long)width * height + (long)pair * width;

            for (var column = 0; column < width; column += 2) {
                // The block's four pixels, BGRA.
                var ab = column * 4;     var tb = ab + 4;

                // Alpha at offset 3 is ignored.
                int b00 = sourceRow[ab], g00 = sourceRow[ab + 1], r00 = sourceRow[ab + 2];
                int b10 = sourceRow[tb], g10 = sourceRow[tb + 1], r10 = sourceRow[tb + 2];
                int b01 = belowRow[ab],  g01 = belowRow[ab + 1],  r01 = belowRow[ab + 2];
                int b11 = belowRow[tb],  g11 = belowRow[tb + 1],  r11 = belowRow[tb + 2];

                yRow[column] = Luma(r00, g00, b00);
                yRow[column + 1] = Luma(r10, g10, b10);
                belowY[column] = Luma(r01, g01, b01);
                belowY[column + 1] = Luma(r11, g11, b11);

                // +2 rounds the 2×2 sum: 1,2,2,2 sums to 7, so (7+2)>>2 = 2.
                var r = (r00 + r10 + r01 + r11 + 2) >> 2;
                var g = (g00 + g10 + g01 + g11 + 2) >> 2;
                var bl = (b00 + b10 + b01 + b11 + 2) >> 2;

                // Black averages to 0, so 128 >>8 = 0 and +128 gives the neutral 128 for both U
                // and V.
                uvRow[column] = Clamp(((UR * r + UG * g + UB * bl + 128) >> 8) + 128);
                uvRow[column + 1] = Clamp(((VR * r + VG * g + VB * bl + 128) >> 8) + 128);
            }
        });
        }
    }

    /// <summary>
    /// White: 220 × 255 + 128 = 56228, &gt;&gt;8 = 219, +16 = 235; black gives 16.
    /// </summary>
    static byte Luma(int r, int g, int b) { return Clamp(((YR * r + YG * g + YB * b + 128) >> 8) + YB); }
    static byte Clamp(int value) { return value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value; }
}
