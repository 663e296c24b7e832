using System.Numerics;
using SkiaSharp;

namespace RaldaVik.Portrait;

/// <summary>The CIELAB lightness plane of one rectangle, row by row, in 0..1 (L* / 100): the plane
/// FaceSlim reads.</summary>
public sealed record LabPlanes(float[] L);

/// <summary>Skin work for the portrait pass: masks built from the face mesh at detection
/// resolution, then painted onto the develop bitmap. Even skin pulls the skin's low-frequency
/// tone toward the face's mean skin colour (under-eye shadows fully), keeping fine texture; skin
/// glow screens a soft sheen over the nose, chin and cheeks.</summary>
public static class SkinRetouch
{
    /// <summary>0 below edge0, 1 above edge1, a smooth cubic ramp in between.</summary>
    public static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    private static readonly float[] Linear = Enumerable.Range(0, 256).Select(i =>
    {
        float c = i / 255f;
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }).ToArray();

    /// <summary>sRGB (D65) to CIELAB lightness for every pixel of <paramref name="rect"/>.</summary>
    public static unsafe LabPlanes ToLab(SKBitmap bmp, SKRectI rect)
    {
        int w = rect.Width, h = rect.Height;
        var lab = new LabPlanes(new float[w * h]);
        byte* p0 = (byte*)bmp.GetPixels();
        int rowBytes = bmp.RowBytes;
        Parallel.For(0, h, y =>
        {
            byte* px = p0 + (long)(y + rect.Top) * rowBytes + rect.Left * 4;
            for (int x = 0; x < w; x++, px += 4)
            {
                float fy = F(0.2126f * Linear[px[2]] + 0.7152f * Linear[px[1]] + 0.0722f * Linear[px[0]]);
                lab.L[y * w + x] = (116 * fy - 16) / 100f;
            }
        });
        return lab;

        static float F(float t) => t > 0.008856f ? MathF.Cbrt(t) : 7.787f * t + 16f / 116f;
    }

    /// <summary>One region per face, in the coordinates of <paramref name="work"/>.</summary>
    public static List<SkinRegion> BuildRegions(SKBitmap work, IReadOnlyList<Face> faces)
    {
        var list = new List<SkinRegion>();
        foreach (var f in faces)
        {
            var m = f.Mesh;
            float eye = MathF.Max(4, f.EyeDistance);
            var oval = FaceOverlay.Oval.Select(i => FaceSlim.Flatten(m[i])).ToArray();
            float pad = 0.3f * eye;
            var rect = SKRectI.Intersect(
                new SKRectI((int)(oval.Min(p => p.X) - pad), (int)(oval.Min(p => p.Y) - pad),
                            (int)(oval.Max(p => p.X) + pad) + 1, (int)(oval.Max(p => p.Y) + pad) + 1),
                new SKRectI(0, 0, work.Width, work.Height));
            if (rect.Width < 8 || rect.Height < 8) continue;

            float feather = 0.06f * eye;
            var down = Vector2.Normalize(FaceSlim.Flatten(m[152]) - FaceSlim.Flatten(m[10]));
            // Evening: the oval without eyes, brows and lips.
            var mask = Paint(rect, feather, c =>
            {
                Fill(c, oval, Solid);
                foreach (var poly in new[] { FaceOverlay.RightEye, FaceOverlay.LeftEye, FaceOverlay.LipsOuter })
                    Fill(c, poly.Select(i => FaceSlim.Flatten(m[i])).ToArray(), Erase);
                foreach (var brow in new[] { FaceOverlay.RightBrow, FaceOverlay.LeftBrow })
                    Line(c, brow.Select(i => FaceSlim.Flatten(m[i])).ToArray(), 0.18f * eye, Erase);
            });
            // Under-eye: a flat ellipse below each eye, the eye itself left out.
            var underEye = Paint(rect, feather, c =>
            {
                foreach (var poly in new[] { FaceOverlay.RightEye, FaceOverlay.LeftEye })
                {
                    var pts = poly.Select(i => FaceSlim.Flatten(m[i])).ToArray();
                    float width = pts.Max(p => p.X) - pts.Min(p => p.X);
                    var centre = Centre(pts) + down * (0.28f * eye);
                    c.DrawOval(centre.X, centre.Y, 0.55f * width, 0.16f * eye, Solid);
                    Fill(c, pts, Erase);
                }
            });
            // Sheen: the nose bridge and the chin above its tip.
            var sheen = Paint(rect, 1.5f * feather, c =>
            {
                Line(c, FaceOverlay.NoseBridge.Select(i => FaceSlim.Flatten(m[i])).ToArray(), 0.14f * eye, Solid);
                var chin = Vector2.Lerp(FaceSlim.Flatten(m[152]), FaceSlim.Flatten(m[17]), 0.4f);
                c.DrawCircle(chin.X, chin.Y, 0.2f * eye, Solid);
            });
            // Cheeks: a disc on each cheekbone.
            var cheeks = Paint(rect, 2f * feather, c =>
            {
                foreach (int i in new[] { 205, 425 })
                    c.DrawCircle(m[i].X, m[i].Y, 0.32f * eye, Solid);
            });
            list.Add(new SkinRegion
            {
                Rect = rect, Mask = mask, UnderEye = underEye, Sheen = sheen, Cheeks = cheeks,
                Eye = eye, Strength = f.Trust, Face = f,
            });
        }
        return list;
    }

    /// <summary>Paints <paramref name="region"/> onto <paramref name="target"/>, which is
    /// <paramref name="scale"/> times the detection resolution; amounts in 0..1.</summary>
    public static unsafe void Retouch(SKBitmap target, SkinRegion region, float scale, float even, float glow)
    {
        even *= region.Strength;
        glow *= region.Strength;
        if (even <= 0.002f && glow <= 0.002f) return;
        var r = region.Rect;
        var tr = SKRectI.Intersect(
            new SKRectI((int)MathF.Floor(r.Left * scale), (int)MathF.Floor(r.Top * scale),
                        (int)MathF.Ceiling(r.Right * scale), (int)MathF.Ceiling(r.Bottom * scale)),
            new SKRectI(0, 0, target.Width, target.Height));
        if (tr.Width < 2 || tr.Height < 2) return;

        int tw = tr.Width, th = tr.Height, rowBytes = target.RowBytes;
        byte* p0 = (byte*)target.GetPixels();
        var evenW = new float[tw * th];
        var glowW = new float[tw * th];
        var toMean = new float[tw * th];
        for (int y = 0; y < th; y++)
            for (int x = 0; x < tw; x++)
            {
                float mx = (x + tr.Left + 0.5f) / scale - r.Left - 0.5f, my = (y + tr.Top + 0.5f) / scale - r.Top - 0.5f;
                float mask = Sample(region.Mask, r, mx, my), under = Sample(region.UnderEye, r, mx, my);
                int i = y * tw + x;
                evenW[i] = Math.Min(1, mask + under);
                toMean[i] = evenW[i] > 0 ? (0.6f * mask + under) / evenW[i] : 0;
                glowW[i] = Math.Min(1, Sample(region.Sheen, r, mx, my) + 0.6f * Sample(region.Cheeks, r, mx, my)) * mask;
            }

        // The skin's mean colour (from its core) and its low-frequency tone, blurred over the
        // masked pixels only so that background, eyes and lips don't bleed into it.
        var low = new float[4][];
        for (int c = 0; c < 4; c++) low[c] = new float[tw * th];
        double[] sum = new double[3];
        double weight = 0;
        for (int y = 0; y < th; y++)
        {
            byte* row = p0 + (long)(y + tr.Top) * rowBytes + tr.Left * 4;
            for (int x = 0; x < tw; x++)
            {
                int i = y * tw + x;
                bool core = evenW[i] >= 0.95f;
                for (int c = 0; c < 3; c++)
                {
                    low[c][i] = row[x * 4 + c] * evenW[i];
                    if (core) sum[c] += row[x * 4 + c];
                }
                low[3][i] = evenW[i];
                if (core) weight++;
            }
        }
        if (weight < 1) return;
        float sigma = 0.07f * region.Eye * scale;
        for (int c = 0; c < 4; c++) FaceSlim.Blur(low[c], tw, th, sigma);
        for (int i = 0; i < tw * th; i++)
            for (int c = 0; c < 3; c++) low[c][i] /= Math.Max(low[3][i], 1e-4f);

        for (int y = 0; y < th; y++)
        {
            byte* row = p0 + (long)(y + tr.Top) * rowBytes + tr.Left * 4;
            for (int x = 0; x < tw; x++)
            {
                int i = y * tw + x;
                float we = even * evenW[i] * toMean[i], wg = glow * glowW[i] * 0.25f;
                if (we <= 0 && wg <= 0) continue;
                for (int c = 0; c < 3; c++)
                {
                    float v = row[x * 4 + c] + we * ((float)(sum[c] / weight) - low[c][i]);
                    v += (255 - v) * wg;
                    row[x * 4 + c] = (byte)Math.Clamp(v + 0.5f, 0, 255);
                }
            }
        }
    }

    private static readonly SKPaint Solid = new() { Color = SKColors.White, IsAntialias = true };
    private static readonly SKPaint Erase = new() { Color = SKColors.White, IsAntialias = true, BlendMode = SKBlendMode.Clear };

    /// <summary>Draws with <paramref name="draw"/> in bitmap coordinates onto an alpha plane of
    /// <paramref name="rect"/>, feathers it and returns it as 0..1 floats.</summary>
    private static float[] Paint(SKRectI rect, float feather, Action<SKCanvas> draw)
    {
        using var hard = new SKBitmap(new SKImageInfo(rect.Width, rect.Height, SKColorType.Alpha8, SKAlphaType.Premul));
        using (var c = new SKCanvas(hard))
        {
            c.Clear(SKColors.Transparent);
            c.Translate(-rect.Left, -rect.Top);
            draw(c);
        }
        using var soft = new SKBitmap(hard.Info);
        using (var c = new SKCanvas(soft))
        using (var blur = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(feather, feather) })
        {
            c.Clear(SKColors.Transparent);
            c.DrawBitmap(hard, 0, 0, blur);
        }
        var plane = new float[rect.Width * rect.Height];
        for (int y = 0; y < rect.Height; y++)
        {
            var row = soft.GetPixelSpan().Slice(y * soft.RowBytes, rect.Width);
            for (int x = 0; x < rect.Width; x++) plane[y * rect.Width + x] = row[x] / 255f;
        }
        return plane;
    }

    private static void Fill(SKCanvas c, Vector2[] pts, SKPaint paint)
    {
        using var path = new SKPath();
        path.AddPoly(pts.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: true);
        c.DrawPath(path, paint);
    }

    private static void Line(SKCanvas c, Vector2[] pts, float width, SKPaint paint)
    {
        using var path = new SKPath();
        path.AddPoly(pts.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: false);
        using var stroke = paint.Clone();
        stroke.Style = SKPaintStyle.Stroke;
        stroke.StrokeWidth = width;
        stroke.StrokeCap = SKStrokeCap.Round;
        c.DrawPath(path, stroke);
    }

    private static Vector2 Centre(Vector2[] pts) => new(pts.Average(p => p.X), pts.Average(p => p.Y));

    /// <summary>Bilinear read of a plane of <paramref name="r"/>; zero outside it.</summary>
    private static float Sample(float[] plane, SKRectI r, float x, float y)
    {
        if (plane.Length == 0 || x < 0 || y < 0 || x > r.Width - 1 || y > r.Height - 1) return 0;
        int x0 = Math.Min((int)x, r.Width - 2), y0 = Math.Min((int)y, r.Height - 2);
        float fx = x - x0, fy = y - y0;
        int i = y0 * r.Width + x0;
        float a = plane[i] + (plane[i + 1] - plane[i]) * fx;
        float b = plane[i + r.Width] + (plane[i + r.Width + 1] - plane[i + r.Width]) * fx;
        return a + (b - a) * fy;
    }
}
