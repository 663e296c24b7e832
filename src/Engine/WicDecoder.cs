/*
 * Decodes an image file through the Windows imaging decoder into a premultiplied BGRA SkiaSharp
 * bitmap, shrunk so its long edge fits an optional limit, turned to its EXIF orientation and color
 * managed to sRGB. Decode blocks on the async work and turns any failure into null with zero
 * sizes, otherwise reporting the full oriented size. DNG files first try a system raw decoder
 * found once by lookup, falling back to format detection.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using SkiaSharp;

namespace RaldaVik.Engine;

internal static class WicDecoder
{
    public static bool IsCameraRaw(string path) 
        => CameraRawExtensions.Contains(Path.GetExtension(path));

    public static SKBitmap? Decode(string filePath, int? maxLongEdge, 
                                   out int fullWidth, out int fullHeight)
    {
        try
        {
            var (r, w, h) = DecodeAsync(filePath, maxLongEdge).GetAwaiter().GetResult();
            fullWidth = w; fullHeight = h;
            return r;
        }
        catch { fullWidth = fullHeight = 0; return null; }
    }

    private static async Task<(SKBitmap, int, int)> DecodeAsync(
        string filePath, int? maxLongEdge)
    {
        BitmapDecoder decoder;
        await using var fs = File.OpenRead(filePath);
        using var ras = fs.AsRandomAccessStream();
        if (Path.GetExtension(filePath).Equals(".dng", StringComparison.OrdinalIgnoreCase)
            && RawDecoderId.Value is Guid rawId)
        {
            // A failed attempt may have read from the stream, so it is rewound before generic
            // detection.
            try { decoder = await BitmapDecoder.CreateAsync(rawId, ras).AsTask().ConfigureAwait(false); }
            catch { ras.Seek(0); decoder = await BitmapDecoder.CreateAsync(ras).AsTask().ConfigureAwait(false); }
        }
        else decoder = await BitmapDecoder.CreateAsync(ras).AsTask().ConfigureAwait(false);
        var transform = new BitmapTransform { InterpolationMode = BitmapInterpolationMode.Fant };
        // Never upscales: a 6000 × 4000 image with limit 2000 gets scale 1/3 and decodes at 2000 ×
        // 1333.
        double scale = maxLongEdge is int me
            ? Math.Min(1.0, me / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight))
            : 1.0;
        uint scaledW = Math.Max(1u, (uint)Math.Round(decoder.PixelWidth * scale));
        uint scaledH = Math.Max(1u, (uint)Math.Round(decoder.PixelHeight * scale));
        transform.ScaledWidth = scaledW;
        transform.ScaledHeight = scaledH;
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb).AsTask().ConfigureAwait(false);
        // An orientation that swaps width and height makes the oriented pixels transposed relative
        // to the scaled size, so the bitmap takes the swapped dimensions.
        bool swap = decoder.OrientedPixelWidth != decoder.PixelWidth;
        int picW = (int)(swap ? scaledH : scaledW), picH = (int)(swap ? scaledW : scaledH);
        byte[] data = pixels.DetachPixelData();
        var picture = new SKBitmap(new SKImageInfo(picW, picH, 
            SKColorType.Bgra8888, SKAlphaType.Premul));
        // Copies no more than the smaller of the two buffers holds.
        Marshal.Copy(data, 0, picture.GetPixels(), Math.Min(data.Length, picture.ByteCount));
        return (picture, (int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
    }

    private static readonly HashSet<string> CameraRawExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".dng", ".cr2", ".cr3", ".nef", ".arw", ".raf", ".orf", ".rw2" };

    /// <summary>
    /// Looked up once; null when no decoder whose name contains "Raw Image" lists .dng, or when
    /// enumeration throws.
    /// </summary>
    private static readonly Lazy<Guid?> RawDecoderId = new(() =>
    {
        try
        {
            foreach (var info in BitmapDecoder.GetDecoderInformationEnumerator())
                if (info.FriendlyName.Contains("Raw Image", StringComparison.OrdinalIgnoreCase)
                    && info.FileExtensions.Any(e => e.Equals(".dng", StringComparison.OrdinalIgnoreCase)))
                    return info.CodecId;
        }
        catch { }
        return null;
    });
}
