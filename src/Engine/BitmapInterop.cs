/*
 * Copies Skia pixel memory into a WinUI WriteableBitmap's pixel buffer, as a whole image or a
 * rectangle of rows, then invalidates the bitmap so it redraws.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using Windows.Storage.Streams;

namespace RaldaVik.Engine;

/// <summary>
/// Copies Skia pixels into WinUI WriteableBitmaps.
/// </summary>
public static class BitmapInterop
{
    public static WriteableBitmap ToWriteableBitmap(SKBitmap skBitmap)
    {
        var wb = new WriteableBitmap(skBitmap.Width, skBitmap.Height);
        CopyIntoWriteableBitmap(skBitmap, wb);
        return wb;
    }

    /// <summary>
    /// Copy a region of a Skia bitmap into a WriteableBitmap's pixel buffer, row by row.
    /// </summary>
    public static unsafe void CopyRegion(SKBitmap source, SKRectI region, WriteableBitmap target)
    {
        using var stream = target.PixelBuffer.AsStream();
        IntPtr basePtr = source.GetPixels();
        for (int y = region.Top; y < region.Bottom; y++)
        {
            // Each row starts at y * RowBytes, computed in long so tall bitmaps don't overflow
            // int, plus Left * 4 at four bytes per pixel; writes land back to back in the target
            // stream.
            stream.Write(new ReadOnlySpan<byte>(
                (void*)(basePtr + (nint)((long)y * source.RowBytes) + region.Left * 4),
                region.Width * 4));
        }
        target.Invalidate();
    }

    public static unsafe void CopyIntoWriteableBitmap(SKBitmap skBitmap, WriteableBitmap wb)
    {
        var pixelBuffer = wb.PixelBuffer;
        using var stream = pixelBuffer.AsStream();
        int byteCount = skBitmap.RowBytes * skBitmap.Height;
        // Copies RowBytes * Height bytes in one write, row padding included; for example, 50 rows
        // of 400 bytes give 20000 bytes.
        stream.Write(new ReadOnlySpan<byte>((void*)skBitmap.GetPixels(), byteCount));
        wb.Invalidate();
    }
}
