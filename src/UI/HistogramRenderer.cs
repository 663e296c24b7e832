/*
 * Draws a histogram into a transparent Skia bitmap and returns it as a WriteableBitmap through
 * BitmapInterop. All curves share one vertical scale taken from the largest interior bin of any
 * channel. Drawing order matters: gridlines first, then the translucent luma fill, then the red,
 * green and blue strokes on top so the fill never hides them.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using RaldaVik.Engine;

namespace RaldaVik.UI;

/// <summary>
/// Paints the 256-bin HistogramData on a SkiaSharp canvas and returns it as a
/// WriteableBitmap.
/// </summary>
public static class HistogramRenderer
{
    public static WriteableBitmap Render(HistogramData h, int width = 384, int height = 152)
    {
        using var bmp = new SKBitmap(new SKImageInfo(width, height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);

        // Find peak of any channel to scale vertically.
        int peak = 1;
        // Bins 0 and 255 are skipped so clipped pixels piled at the extremes don't flatten the
        // rest; those end bins are then clamped to the top. Starting peak at 1 keeps invPeak
        // finite for an empty histogram.
        for (int i = 1; i <= 254; i++)
        {
            if (h.R[i] > peak) peak = h.R[i];
            if (h.G[i] > peak) peak = h.G[i];
            if (h.B[i] > peak) peak = h.B[i];
            if (h.Luma[i] > peak) peak = h.Luma[i];
        }
        float invPeak = 1f / peak;

        // Subtle quartile gridlines.
        using (var grid = new SKPaint { Color = new SKColor(255, 255, 255, 18), StrokeWidth = 1 })
        {
            canvas.DrawLine(width * 0.25f, 0, width * 0.25f, height, grid);
            canvas.DrawLine(width * 0.50f, 0, width * 0.50f, height, grid);
            canvas.DrawLine(width * 0.75f, 0, width * 0.75f, height, grid);
        }

        // Filled luma curve behind the channel lines.
        using (var path = new SKPath())
        {
            path.MoveTo(0, height);
            for (int i = 0; i < 256; i++)
            {
                // Maps bin 0 to x = 0 and bin 255 to x = width; with width 384, bin 128 lands at
                // about 192.8.
                float x = width * i / 255f;
                // Y is inverted: a count equal to peak gives 0 (top), half of peak gives 76 at the
                // default height 152.
                float y = height * (1f - System.Math.Clamp(h.Luma[i] * invPeak, 0f, 1f));
                path.LineTo(x, y);
            }
            // Dropping back to the baseline before Close turns the curve into a fillable area.
            path.LineTo(width, height);
            path.Close();
            using var fill = new SKPaint
            {
                Color = new SKColor(255, 255, 255, 42),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            canvas.DrawPath(path, fill);
        }

        DrawChannel(canvas, h.R, width, height, invPeak, new SKColor(0xff, 0x5a, 0x4d, 0xd7));
        DrawChannel(canvas, h.G, width, height, invPeak, new SKColor(0x4d, 0xd9, 0x64, 0xd7));
        DrawChannel(canvas, h.B, width, height, invPeak, new SKColor(0x4d, 0x8d, 0xff, 0xd7));

        return BitmapInterop.ToWriteableBitmap(bmp);
    }

    private static void DrawChannel(SKCanvas canvas, int[] bins,
                                     int width, int height, float invPeak,
                                     SKColor color)
    {
        using var path = new SKPath();
        for (int i = 0; i < 256; i++)
        {
            float x = width * i / 255f;
            float y = height * (1f - System.Math.Clamp(bins[i] * invPeak, 0f, 1f));
            // Unlike the luma path, this one starts at the first bin and stays open, so it strokes
            // as a line only.
            if (i == 0) path.MoveTo(x, y);
            else path.LineTo(x, y);
        }

        using var paint = new SKPaint
        {
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2,
            IsAntialias = true,
        };
        canvas.DrawPath(path, paint);
    }
}
