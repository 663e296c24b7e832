/*
 * Shares one decoded bitmap among holders through an atomic reference count that starts at one for
 * the creator; the final Release disposes the bitmap.
 */
using SkiaSharp;

namespace RaldaVik.Engine;

public sealed class PhotoSource
{
    private int _refs = 1;

    public PhotoSource(SKBitmap bitmap, float previewScale)
    {
        Bitmap = bitmap;
        PreviewScale = previewScale;
    }

    public SKBitmap Bitmap { get; }
    public float PreviewScale { get; }
    public void AddRef() => Interlocked.Increment(ref _refs);
    public void Release()
    {
        if (Interlocked.Decrement(ref _refs) == 0) Bitmap.Dispose();
    }
}
