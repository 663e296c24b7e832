/*
 * Builds synthetic faces to test the portrait work. Portrait paints a skin oval with a darker
 * blotch and two dark eyes, then lays a 478-point mesh over the same geometry, so
 * SkinRetouch.BuildRegions and FaceSlim.Build see what was drawn. Retouch must leave zero amounts
 * and background pixels untouched, change the blotch and the nose sheen, and hit the same spot on
 * a half-size bitmap. FaceSlim must pull the cheek edge inward, skip a face turned by 55 degrees,
 * and give a small face less strength.
 */
using System.Numerics;
using RaldaVik.Portrait;
using SkiaSharp;
using Xunit;

namespace RaldaVik.Tests;

public class PortraitTests
{
    /// <summary>
    /// The blotch has less red than the skin (170 against 205), so evening it toward the mean skin
    /// colour raises its red. Both stay above the 150 that CheekEdge reads as skin, while the
    /// background's 80 falls below it.
    /// </summary>
    private static readonly SKColor Background = new(80, 90, 110), Skin = new(205, 150, 120), Blotch = new(170, 115, 95);

    /// <summary>A face drawn into a photo and the mesh laid over it, as FaceEngine.FitMesh would
    /// build it: an oval of half sizes a × b centred at (cx, cy), eyes, brows, lips, nose, cheeks.
    /// Points the code doesn't name sit on the nose.</summary>
    private static (SKBitmap Photo, Face Face) Portrait(int size, float cx, float cy, float a, float b, float yaw = 0)
    {
        // All 478 points start at one spot 0.1·b below the centre. The rings and rows below then
        // overwrite the named groups.
        var mesh = Enumerable.Repeat(new Vector3(cx, cy + 0.1f * b, 0), 478).ToArray();
        // Spreads idx evenly around an ellipse of radii rx and ry about (x, y), with the first
        // point at angle start. With zero radii, every point lands on the centre.
        void Ring(int[] idx, float x, float y, float rx, float ry, float start)
        {
            for (int j = 0; j < idx.Length; j++)
            {
                float t = start + j * 2 * MathF.PI / idx.Length;
                mesh[idx[j]] = new Vector3(x + rx * MathF.Cos(t), y + ry * MathF.Sin(t), 0);
            }
        }
        // Places idx evenly along the segment from (x0, y0) to (x1, y1), including both ends. It
        // expects at least two indices.
        void Row(int[] idx, float x0, float y0, float x1, float y1)
        {
            for (int j = 0; j < idx.Length; j++)
                mesh[idx[j]] = new Vector3(x0 + (x1 - x0) * j / (idx.Length - 1), y0 + (y1 - y0) * j / (idx.Length - 1), 0);
        }
        Ring(FaceOverlay.Oval, cx, cy, a, b, -MathF.PI / 2);
        Ring(FaceOverlay.RightEye, cx - 0.38f * a, cy - 0.2f * b, 0.2f * a, 0.08f * b, MathF.PI);
        Ring(FaceOverlay.LeftEye, cx + 0.38f * a, cy - 0.2f * b, 0.2f * a, 0.08f * b, 0);
        // Points 468 to 477 collapse onto the two eye centres, five on each.
        Ring([468, 469, 470, 471, 472], cx - 0.38f * a, cy - 0.2f * b, 0, 0, 0);
        Ring([473, 474, 475, 476, 477], cx + 0.38f * a, cy - 0.2f * b, 0, 0, 0);
        Ring(FaceOverlay.LipsOuter, cx, cy + 0.5f * b, 0.3f * a, 0.1f * b, MathF.PI);
        Row(FaceOverlay.RightBrow, cx - 0.6f * a, cy - 0.35f * b, cx - 0.15f * a, cy - 0.35f * b);
        Row(FaceOverlay.LeftBrow, cx + 0.6f * a, cy - 0.35f * b, cx + 0.15f * a, cy - 0.35f * b);
        Row(FaceOverlay.NoseBridge, cx, cy - 0.2f * b, cx, cy + 0.15f * b);
        // Point 205 sits exactly on the blotch's centre and point 425 mirrors it. SkinRetouch
        // centres its cheek discs on these two points.
        mesh[205] = new Vector3(cx - 0.45f * a, cy + 0.15f * b, 0);
        mesh[425] = new Vector3(cx + 0.45f * a, cy + 0.15f * b, 0);

        // The face is drawn in the mesh's own coordinates, so this photo is itself at detection
        // resolution (scale 1).
        var photo = new SKBitmap(new SKImageInfo(size, size, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(photo))
        using (var paint = new SKPaint { IsAntialias = true })
        {
            c.Clear(Background);
            paint.Color = Skin;
            c.DrawOval(cx, cy, a, b, paint);
            paint.Color = Blotch;
            c.DrawCircle(cx - 0.45f * a, cy + 0.15f * b, 0.15f * a, paint);
            paint.Color = new SKColor(40, 30, 30);
            c.DrawOval(cx - 0.38f * a, cy - 0.2f * b, 0.2f * a, 0.08f * b, paint);
            c.DrawOval(cx + 0.38f * a, cy - 0.2f * b, 0.2f * a, 0.08f * b, paint);
        }
        // EyeDistance 0.76·a equals the gap between the two eye centres (2 × 0.38·a). SkinRetouch
        // takes max(4, EyeDistance) as its size unit, which is 76 here.
        var face = new Face
        {
            Box = new SKRect(cx - a, cy - b, cx + a, cy + b), Score = 0.95f, MeshScore = 0.95f, Mesh = mesh,
            Keypoints = [new(cx - 0.38f * a, cy - 0.2f * b), new(cx + 0.38f * a, cy - 0.2f * b)],
            Yaw = yaw, EyeDistance = 0.76f * a,
        };
        return (photo, face);
    }

    /// <summary>First column from the left whose red channel reads as skin on row y.</summary>
    private static int CheekEdge(SKBitmap bmp, int y)
    {
        for (int x = 0; x < bmp.Width; x++)
            if (bmp.GetPixel(x, y).Red > 150) return x;
        return -1;
    }

    [Fact]
    public void EvenSkinAndGlowChangeOnlyTheFaceMask()
    {
        var (photo, face) = Portrait(400, 200, 200, 100, 130);
        using var _ = photo;
        // The face lies well inside the 400 px frame, so exactly one region comes back.
        var region = Assert.Single(SkinRetouch.BuildRegions(photo, [face]));

        using var untouched = photo.Copy();
        // With both amounts at zero, Retouch returns before writing any pixel.
        SkinRetouch.Retouch(untouched, region, 1, 0, 0);
        Assert.Equal(0, TestImages.Difference(photo, untouched));

        using var evened = photo.Copy();
        SkinRetouch.Retouch(evened, region, 1, 1, 0);
        // This point is the blotch's centre: cx − 0.45·a = 155 and cy + 0.15·b = 219.5.
        var blotch = (X: 155, Y: 220);
        Assert.True(evened.GetPixel(blotch.X, blotch.Y).Red > photo.GetPixel(blotch.X, blotch.Y).Red);

        using var glowing = photo.Copy();
        SkinRetouch.Retouch(glowing, region, 1, 0, 1);
        // The nose bridge runs down x = 200 from cy − 0.2·b = 174 to cy + 0.15·b = 219.5, so (200,
        // 190) lies under the sheen stroke.
        Assert.True(glowing.GetPixel(200, 190).Red > photo.GetPixel(200, 190).Red);

        // (5, 5) is background. (75, 200) lies 25 px left of the drawn oval and (200, 355) 25 px
        // below it, both beyond the 0.3·76 = 22.8 px padding BuildRegions adds around the oval.
        foreach (var outside in new[] { (5, 5), (75, 200), (200, 355) })
        {
            Assert.Equal(photo.GetPixel(outside.Item1, outside.Item2), evened.GetPixel(outside.Item1, outside.Item2));
            Assert.Equal(photo.GetPixel(outside.Item1, outside.Item2), glowing.GetPixel(outside.Item1, outside.Item2));
        }

        // A develop bitmap at half the detection resolution is retouched at the same place.
        using var half = photo.Resize(new SKImageInfo(200, 200, SKColorType.Bgra8888, SKAlphaType.Premul), SKSamplingOptions.Default);
        using var halfBefore = half.Copy();
        // The photo resized to 200×200 is retouched at scale 0.5, so Retouch maps each of its
        // pixels back to detection coordinates through the region's rectangle.
        SkinRetouch.Retouch(half, region, 0.5f, 1, 0);
        // The blotch sits at (77, 110) in the half-size bitmap and must brighten, while the corner
        // pixel must stay as it was.
        Assert.True(half.GetPixel(blotch.X / 2, blotch.Y / 2).Red > halfBefore.GetPixel(blotch.X / 2, blotch.Y / 2).Red);
        Assert.Equal(halfBefore.GetPixel(2, 2), half.GetPixel(2, 2));
    }

    [Fact]
    public void SlimMovesTheCheekOutlineTowardTheMidline()
    {
        var (photo, face) = Portrait(400, 200, 200, 100, 130);
        using var _ = photo;
        // Apply is called with both numeric arguments at 1.
        var slim = Assert.Single(FaceSlim.Build(photo, [face]));
        // Row 240 lies 40 px below the centre and below the blotch, so its first skin column is
        // the oval's left edge.
        int row = 240, before = CheekEdge(photo, row);

        using var slimmed = photo.Copy();
        FaceSlim.Apply(slimmed, slim, 1, 1);
        Assert.True(CheekEdge(slimmed, row) > before);

        // The same drawing and mesh with a yaw of 55 must make Build return nothing.
        var (turned, sideways) = Portrait(400, 200, 200, 100, 130, yaw: 55);
        using var __ = turned;
        Assert.Empty(FaceSlim.Build(turned, [sideways]));
    }

    [Fact]
    public void ASmallFaceIsSlimmedLessThanALargeOne()
    {
        var (big, large) = Portrait(400, 200, 200, 100, 130);
        var (little, small) = Portrait(400, 200, 200, 40, 52);
        using var _ = big;
        using var __ = little;
        // The face with a = 100 gets strength 1. The face with a = 40 must land between 0.02 and
        // 0.5, so it is reduced without reaching zero.
        float largeStrength = Assert.Single(FaceSlim.Build(big, [large])).Strength;
        float smallStrength = Assert.Single(FaceSlim.Build(little, [small])).Strength;
        Assert.Equal(1f, largeStrength);
        Assert.InRange(smallStrength, 0.02f, largeStrength - 0.5f);
    }
}
