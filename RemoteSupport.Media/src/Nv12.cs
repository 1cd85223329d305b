namespace RemoteSupport.Media;

/// <summary>
/// Turns decoded NV12 video into BGRA pixels with a fixed, known colour table, so the picture does not depend on
/// which converter Windows happens to pick.
/// </summary>
public static class Nv12
{
    /// <summary>
    /// BT.709 from 720 lines or 1280 columns up, BT.601 below that. This is a guess from the frame size alone.
    /// </summary>
    public static bool Is709(int width, int height) => height >= 720 || width >= 1280;

    /// <param name="y">The luma plane, <paramref name="height"/> rows of <paramref name="width"/> bytes at <paramref name="yStride"/>.</param>
    /// <param name="uv">The interleaved chroma plane, <paramref name="height"/>/2 rows at <paramref name="uvStride"/>.</param>
    /// <param name="dst">BGRA rows at <paramref name="dstStride"/>, the layout a 32-bit bitmap uses.</param>
    public static unsafe void ToBgra(byte* y, int yStride, byte* uv, int uvStride, byte* dst, int dstStride,
                                     int width, int height, bool bt709)
    {
        // BT.709 or BT.601, limited range, 16.16 fixed point. Chroma is subsampled 2 in each direction and used as is.
        var kr = bt709 ? 117489 : 104597;     // Cr to red
        var kg1 = bt709 ? -13975 : -25675;    // Cb to green
        var kg2 = bt709 ? -34925 : -53279;    // Cr to green
        var kb = bt709 ? 138438 : 132201;     // Cb to blue
        for (var j = 0; j < height; j++)
        {
            var py = y + j * yStride;
            var puv = uv + (j >> 1) * uvStride;
            var pd = dst + j * dstStride;
            int i = 0;
            for (; i + 1 < width; i += 2)
            {
                // two pixels share one chroma pair: do the chroma sums once, not twice.
                int cb = puv[i] - 128, cr = puv[i + 1] - 128;
                int b = kb * cb, g = kg1 * cb + kg2 * cr, r = kr * cr;
                var k = 76309 * (py[i] - 16);
                pd[0] = Clamp(k + b); pd[1] = Clamp(k + g); pd[2] = Clamp(k + r); pd[3] = 255;
                k = 76309 * (py[i + 1] - 16);
                pd[4] = Clamp(k + b); pd[5] = Clamp(k + g); pd[6] = Clamp(k + r); pd[7] = 255;
                pd += 8;
            }
            if (i < width)                                    // odd width: the last pixel pairs with nothing
            {
                int cb = puv[i] - 128, cr = (i + 1 < uvStride ? puv[i + 1] : 128) - 128;
                var k = 76309 * (py[i] - 16);
                pd[0] = Clamp(k + kb * cb); pd[1] = Clamp(k + kg1 * cb + kg2 * cr); pd[2] = Clamp(k + kr * cr); pd[3] = 255;
            }
        }
    }

    static byte Clamp(int fixed16)
    {
        int v = (fixed16 + 32768) >> 16;                              // round half up
        return (uint)v <= 255 ? (byte)v : v < 0 ? (byte)0 : (byte)255;
    }
}
