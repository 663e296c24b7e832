using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using SkiaSharp;

namespace RaldaVik.Engine;

/// <summary>
/// Finds the main face in a photo and builds crops that follow it: thumbnails
/// centered under the face and close-ups on it. Detection runs on-device with
/// the system FaceDetector.
/// </summary>
public static class FaceFocus
{
    /// <summary>Longest photo edge worth scanning: larger sources are resized
    /// down to it first, smaller ones are scanned as they are.</summary>
    private const int DetectEdge = 960;

    /// <summary>Faces narrower than this share of the scanned frame's shorter
    /// side are treated as noise.</summary>
    private const float MinFaceShare = 0.035f;

    /// <summary>Finds the photo's main (largest) face, in photo coordinates.
    /// Null when there is none or detection fails.</summary>
    public static async Task<SKRect?> FindMainFaceAsync(SKBitmap photo)
    {
        try
        {
            if (!FaceDetector.IsSupported)
                return null;

            // Scale never exceeds 1, so small photos are never upscaled. For example, 4000×3000
            // gives 0.24 and a 960×720 scan.
            var scale = Math.Min(1f, (float)DetectEdge / Math.Max(photo.Width, photo.Height));
            // The floor of 1 keeps a very thin photo from producing a zero-width or zero-height
            // buffer.
            int w = Math.Max(1, (int)(photo.Width * scale)), h = Math.Max(1, (int)(photo.Height * scale));
            // Gray8 is one byte per pixel, so the buffer is tightly packed at w*h with no row
            // padding.
            var buf = new byte[w * h];
            using (var small = photo.Resize(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
            {
                if (small == null) return null;
                // The conversion runs inside the using block, so the resized pixels are read
                // before the bitmap is disposed.
                ToGray(small, buf);
            }

            using var src = SoftwareBitmap.CreateCopyFromBuffer(buf.AsBuffer(), BitmapPixelFormat.Gray8, w, h);
            var detector = await FaceDetector.CreateAsync();
            IList<DetectedFace> faces = await detector.DetectFacesAsync(src);

            // This is measured in scanned pixels, not photo pixels: a 960×720 scan drops faces
            // narrower than 25.2 px.
            float minSide = Math.Min(w, h) * MinFaceShare;
            var boxes = faces
                .Select(f => f.FaceBox)
                .Where(b => b.Width >= minSide)
                .OrderByDescending(b => (long)b.Width * b.Height)
                .ToList();
            if (boxes.Count == 0) return null;

            var b0 = boxes[0];
            // Dividing by scale maps the box back to photo coordinates. With scale 1 the box comes
            // back unchanged.
            return new SKRect(b0.X / scale, b0.Y / scale, (b0.X + b0.Width) / scale, (b0.Y + b0.Height) / scale);
        }
        catch
        {
            // Any failure, including an unsupported platform or detector errors, is reported the
            // same way as finding no face.
            return null;
        }
    }

    private static unsafe void ToGray(SKBitmap bgra, byte[] gray)
    {
        byte* p0 = (byte*)bgra.GetPixels();
        int w = bgra.Width;
        for (int y = 0; y < bgra.Height; y++)
        {
            // Rows are stepped by RowBytes rather than width*4, so padded rows are still read
            // correctly.
            byte* row = p0 + (long)y * bgra.RowBytes;
            // Bgra8888 keeps red at offset 2. The weights sum to 256, so >> 8 maps pure white back
            // to 255.
            for (int x = 0; x < w; x++, row += 4)
                gray[y * w + x] = (byte)((row[2] * 77 + row[1] * 150 + row[0] * 29) >> 8);
        }
    }

    /// <summary>Crop of source aspect <paramref name="thumbW"/>/<paramref name="thumbH"/>
    /// centered under the face — face near the top of the thumb, which reads as
    /// keeping the bust together.</summary>
    public static SKRect ThumbCrop(int srcW, int srcH, int thumbW, int thumbH, SKRect face)
    {
        float aspect = (float)thumbW / thumbH;
        float maxH = Math.Min(srcH, srcW / aspect);
        // The crop is about 3.2 face heights, held between 45% and 100% of the tallest crop that
        // fits. A 100 px face in a frame allowing 1000 px is raised to 450.
        float cropH = Math.Clamp(face.Height * 3.2f, maxH * 0.45f, maxH);
        // The center sits 12% of the crop height below the face's middle, which puts the face
        // above the crop's center.
        return Around(srcW, srcH, aspect, cropH, face.MidX, face.Top + face.Height * 0.5f + cropH * 0.12f);
    }

    /// <summary>A crop of <paramref name="aspect"/> of height <paramref name="cropH"/>
    /// more or less, kept inside the frame (shrunk if it would not fit).</summary>
    public static SKRect Around(int srcW, int srcH, float aspect, float cropH, float cx, float cy)
    {
        float cropW = cropH * aspect;
        // Each shrink keeps the aspect. After both, the crop fits, so the clamp bounds below are
        // never inverted.
        if (cropW > srcW) { cropW = srcW; cropH = cropW / aspect; }
        if (cropH > srcH) { cropH = srcH; cropW = cropH * aspect; }
        float left = Math.Clamp(cx - cropW / 2f, 0, srcW - cropW);
        float top = Math.Clamp(cy - cropH / 2f, 0, srcH - cropH);
        return new SKRect(left, top, left + cropW, top + cropH);
    }

    /// <summary>Square-ish close-up. FindMainFaceAsync gave us the face box, which
    /// for a glasses-and-bangs portrait is often in the hair/forehead, so centering
    /// on it just shows skin + hair. Score candidate crops by skin fraction instead
    /// (Cb/Cr skin test: 77&lt;Cb&lt;127, 135&lt;Cr&lt;175, luma&gt;35 —
    /// with a proper RGB→YCbCr, since Bgra8888 is BGR not RGB) around the face
    /// center, preferring ones that contain the eyes/nose/mouth region.</summary>
    public static SKRectI CloseUpOnFace(SKBitmap src, SKRect face, int width, int height)
    {
        float cx = face.MidX, cy = face.Top + face.Height * 0.45f; // center ≈ eyes/nose
        width = Math.Min(width, src.Width); height = Math.Min(height, src.Height);
        unsafe
        {
            byte* p0 = (byte*)src.GetPixels();
            // Scores never fall below about -0.32, so the first candidate always replaces the -1
            // start.
            float bestScore = -1f, bestCx = cx, bestCy = cy;
            for (int gy = 0; gy < 7; gy++)
                for (int gx = 0; gx < 7; gx++)
                {
                    // This is a 7×7 grid over the middle 70% of the face box, in steps of about
                    // 11.7%.
                    float ccx = face.Left + face.Width * (0.15f + 0.7f * gx / 6f);
                    float ccy = face.Top + face.Height * (0.15f + 0.7f * gy / 6f);
                    var r = CloseUp(src.Width, src.Height, width, height, ccx, ccy);
                    int skin = 0, n = 0;
                    // Sampling every 4th row and column reads about 1/16 of the pixels.
                    for (int y = r.Top; y < r.Bottom; y += 4)
                    {
                        byte* row = p0 + (long)y * src.RowBytes;
                        for (int x = r.Left; x < r.Right; x += 4, n++)
                        {
                            // This assumes 4 bytes per pixel in BGRA order.
                            byte* px = row + x * 4;
                            int blue = px[0], green = px[1], red = px[2];
                            int cb = 128 + ((-43 * red - 85 * green + 128 * blue) >> 8);
                            int cr = 128 + ((128 * red - 107 * green - 21 * blue) >> 8);
                            int luma = (77 * red + 150 * green + 29 * blue) >> 8;
                            if (cb >= 77 && cb <= 127 && cr >= 135 && cr <= 175 && luma > 35) skin++;
                        }
                    }
                    // An empty crop scores as having no skin rather than dividing by zero.
                    float skinFrac = n == 0 ? 0 : (float)skin / n;
                    float dist = MathF.Sqrt(MathF.Pow((ccx - cx) / face.Width, 2) + MathF.Pow((ccy - cy) / face.Height, 2));
                    // Distance is in face widths and heights. A candidate half a face away pays
                    // 0.3, so it needs 30 points more skin to win.
                    float score = skinFrac - 0.6f * dist;
                    if (score > bestScore) { bestScore = score; bestCx = ccx; bestCy = ccy; }
                }
            return CloseUp(src.Width, src.Height, width, height, bestCx, bestCy);
        }
    }

    /// <summary>Square-ish close-up around (cx, cy), clamped inside the frame.</summary>
    public static SKRectI CloseUp(int srcW, int srcH, int width, int height, float cx, float cy)
    {
        width = Math.Min(width, srcW); height = Math.Min(height, srcH);
        // Width is capped first, so srcW - width is never negative and the clamp stays valid.
        int left = Math.Clamp((int)MathF.Round(cx - width / 2f), 0, srcW - width);
        int top = Math.Clamp((int)MathF.Round(cy - height / 2f), 0, srcH - height);
        return new SKRectI(left, top, left + width, top + height);
    }
}
