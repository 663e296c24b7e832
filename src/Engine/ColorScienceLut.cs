using SkiaSharp;

namespace RaldaVik.Engine;

/// <summary>
/// LUT-based per-channel color curves for skin tones and teal shadows.
/// Each LUT is a fixed 256-entry table applied identically to every pixel,
/// so the work is pure memory lookups after a one-time table build.
/// </summary>
public static class ColorScienceLut
{
    private static readonly byte[] SkinR = BuildLut(1.01f);
    private static readonly byte[] SkinG = BuildLut(1.04f);
    private static readonly byte[] TealB = BuildLut(1.02f);

    /// <summary>
    /// Maps each byte to round(i * mul), clamped to 0..255. With 1.04, 200 becomes 208 and 250
    /// becomes 255, since 260 is clamped.
    /// </summary>
    private static byte[] BuildLut(float mul)
    {
        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
            lut[i] = (byte)Math.Clamp((int)MathF.Round(i * mul), 0, 255);
        return lut;
    }

    public static unsafe void ApplyInPlace(SKBitmap bitmap)
    {
        int width = bitmap.Width, height = bitmap.Height, rowBytes = bitmap.RowBytes;
        var basePtr = bitmap.GetPixels();
        // Only Bgra8888 swaps red and blue. Every other color type is read in RGBA order.
        bool isBgra = bitmap.ColorType == SKColorType.Bgra8888;

        PixelRows.ForEach(width, height, y =>
        {
            // Each callback reads and writes only row y.
            byte* row = (byte*)basePtr + y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                int off = x * 4;
                int r = isBgra ? row[off + 2] : row[off + 0];
                int g = row[off + 1];
                int b = isBgra ? row[off + 0] : row[off + 2];

                // Warm skin tones: only when R > G > B and R is in a realistic skin band.
                if (r > g && g > b && r > 70)
                {
                    int diff = r - g;
                    // Example: r=180, g=140, b=100 gives diff 40, so r becomes 182 and g becomes
                    // 146.
                    if (diff >= 15 && diff <= 70)
                    {
                        r = SkinR[r];
                        g = SkinG[g];
                    }
                }

                // Teal the deep shadows: only when dark enough.
                int lum = (r + g + b) / 3;
                // Luminance uses r and g after any skin boost. The factor runs from 1 at black
                // down to 0 at lum 80. With lum 20 and b=40, TealB gives 41 and b becomes
                // round(40.75) = 41.
                if (lum < 80)
                {
                    float factor = (80 - lum) / 80f;
                    b = Math.Clamp((int)MathF.Round(b + (TealB[b] - b) * factor), 0, 255);
                }

                if (isBgra)
                {
                    row[off + 0] = (byte)b;
                    row[off + 1] = (byte)g;
                    row[off + 2] = (byte)r;
                }
                else
                {
                    // The byte at off + 3 (alpha) is never written.
                    row[off + 0] = (byte)r;
                    row[off + 1] = (byte)g;
                    row[off + 2] = (byte)b;
                }
            }
        });
    }
}
