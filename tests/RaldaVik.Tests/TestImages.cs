/*
 * Builds gradient bitmaps in memory, totals how far two bitmaps differ, and makes a fresh temp
 * folder for tests.
 */
using SkiaSharp;

namespace RaldaVik.Tests;

/// <summary>Generated photos for the tests: no image files are shipped.</summary>
internal static class TestImages
{
    /// <summary>A colour ramp: red across, green down, blue fixed.</summary>
    public static SKBitmap Gradient(int width, int height)
    {
        var bmp = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Multiplying before the integer division keeps each step: width 100 and x 99 give red 40
        // + 17820/100 = 218, so red stays below 220 and green below 210.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bmp.SetPixel(x, y, new SKColor((byte)(40 + 180 * x / width), (byte)(60 + 150 * y / height), 110));
        return bmp;
    }

    /// <summary>
    /// Loops over a's size, so b must be at least as large; alpha is ignored.
    /// </summary>
    public static long Difference(SKBitmap a, SKBitmap b)
    {
        long sum = 0;
        for (int y = 0; y < a.Height; y++)
            for (int x = 0; x < a.Width; x++)
            {
                SKColor p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                sum += Math.Abs(p.Red - q.Red) + Math.Abs(p.Green - q.Green) + Math.Abs(p.Blue - q.Blue);
            }
        return sum;
    }

    public static string TempDir()
    {
        // "N" gives 32 hex digits without hyphens, so each call gets its own folder.
        string dir = Path.Combine(Path.GetTempPath(), "raldavik-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
