/*
 * Builds a 256-entry table that first compresses values above 0.6 with a smoothstep shoulder, then
 * applies a symmetric power S-curve, and maps each pixel's first three bytes through it row by
 * row, leaving the fourth byte unchanged.
 */
using SkiaSharp;

namespace RaldaVik.Engine;

public static class ToneCurve
{
    /// <summary>An S-shaped contrast curve with a soft highlight shoulder.</summary>
    public static unsafe void ApplyInPlace(SKBitmap bitmap, float contrast, float rollOff)
    {
        var lut = new byte[256];
        // Contrast at or below 0 gives strength 1, where the S-curve is the identity; contrast 120
        // or more caps it at 3.
        float strength = 1 + Math.Clamp(contrast / 60f, 0f, 2f);
        float shoulder = rollOff / 100f * 0.5f;

        for (int i = 0; i < 256; i++)
        {
            float v = i / 255f;
            if (v > 0.6f) // rolls the top down instead of clipping it
            {
                float t = (v - 0.6f) / 0.4f;
                float soft = t * t * (3 - 2 * t);
                v = 0.6f + (v - 0.6f) * (1f - shoulder * soft);
            }
            v = v < 0.5f
                ? 0.5f * MathF.Pow(v * 2f, strength)
                : 1f - 0.5f * MathF.Pow((1f - v) * 2f, strength);
            // Example: rollOff 100 and contrast 60 take input 255 through the shoulder to 0.8,
            // then to 1 − 0.5 × 0.4² = 0.92, stored as 234.
            lut[i] = (byte)Math.Clamp((int)(v * 255f), 0, 255);
        }

        int w = bitmap.Width, h = bitmap.Height, rowBytes = bitmap.RowBytes;
        var basePtr = bitmap.GetPixels();
        bool isBgra = bitmap.ColorType == SKColorType.Bgra8888;
        PixelRows.ForEach(w, h, y =>
        {
            byte* row = (byte*)basePtr + y * rowBytes;
            for (int x = 0; x < w; x++)
            {
                int i = x * 4;
                if (isBgra)
                {
                    row[i] = lut[row[i]];
                    row[i + 1] = lut[row[i + 1]];
                    row[i + 2] = lut[row[i + 2]];
                }
                else
                {
                    row[i] = lut[row[i]];
                    row[i + 1] = lut[row[i + 1]];
                    row[i + 2] = lut[row[i + 2]];
                }
            }
        });
    }
}
