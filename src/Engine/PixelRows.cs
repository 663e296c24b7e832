/*
 * Runs a per-row callback over an image, in order for small images and through Parallel.For for
 * large ones, so callbacks must treat rows independently.
 */
using System.Threading.Tasks;

namespace RaldaVik.Engine;

internal static class PixelRows
{
    public static void ForEach(int width, int height, Action<int> row)
    {
        if (!ShouldParallelize(width, height)) // thread startup would outweigh small images
        {
            for (int y = 0; y < height; y++) row(y);
            return;
        }
        Parallel.For(0, height, row);
    }

    /// <summary>
    /// The long product avoids int overflow; 400 × 300 stays sequential, while 500 × 300 goes
    /// parallel.
    /// </summary>
    public static bool ShouldParallelize(int width, int height)
        => (long)width * height >= 150_000;
}
