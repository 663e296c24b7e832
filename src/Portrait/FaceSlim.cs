/*
 * Builds per-face slimming warps and later applies them to bitmaps. Build scores each face's pose
 * with SlimTrust, and for faces that pass, BuildOne fits thin-plate splines (Tps) through moved
 * and pinned mesh points. This gives two cheek fields, a chin field and a jaw field, each sampled
 * on a coarse grid over a clipped rectangle around the face. LineRisk and EdgeClutter inspect the
 * L channel from SkinRetouch.ToLab inside the bands that each field moves or strains, and they
 * scale a field down where straight edges or busy texture would visibly bend. The resulting
 * SlimRegion keeps the grids in source-image pixels. Apply blends them with the caller's amounts,
 * rescales them by k and resamples target pixels bilinearly from a copy of the affected area.
 */
using System.Numerics;
using SkiaSharp;

namespace RaldaVik.Portrait;

/// <summary>Face slimming by local warping: narrows the cheek outline toward the
/// midline, narrows and lifts the chin, and lifts the jaw line. Each displacement
/// field is a thin-plate spline fitted on the face mesh and sampled on a grid.</summary>
public static class FaceSlim
{
    /// <summary>Inward pull of the cheek outline, as a fraction of its lateral
    /// offset from the face centre.</summary>
    public const float MaxNarrow = 0.07f;
    /// <summary>Inward pull of the chin points toward the midline.</summary>
    public const float ChinNarrow = 0.25f;
    /// <summary>Chin-tip lift, as a fraction of the eye-to-chin length.</summary>
    public const float ChinUp = 0.05f;
    /// <summary>Depth, in eye distances, of the inner jaw-lift ring outside the oval.</summary>
    public const float JawDepth = 0.35f;
    /// <summary>Jaw-line lift, in eye distances.</summary>
    public const float JawLift = 0.15f;

    /// <summary>How much slimming the pose allows: full near frontal yaw and level
    /// pitch, fading with drift, and never above the face's size trust.</summary>
    public static float SlimTrust(Face f)
    {
        // Each of the three pose factors is 1 below its first SmoothStep edge and falls toward 0
        // past the second one; the result is the smallest of them and SizeTrust, so any single bad
        // factor vetoes the slimming.
        float ty = 1 - SkinRetouch.SmoothStep(35, 50, MathF.Abs(f.Yaw));
        float tp = 1 - SkinRetouch.SmoothStep(20, 35, MathF.Abs(f.Pitch));
        float td = 1 - SkinRetouch.SmoothStep(0.03f, 0.05f, f.Drift);
        return MathF.Min(MathF.Min(ty, tp), MathF.Min(td, f.SizeTrust));
    }

    /// <summary>One region per face that is trusted enough to slim; other faces
    /// inside a region stay pinned.</summary>
    public static List<SlimRegion> Build(SKBitmap bmp, IReadOnlyList<Face> faces)
    {
        var list = new List<SlimRegion>();
        foreach (var f in faces)
        {
            // This trust value becomes the region's Strength, which Apply multiplies into every
            // amount.
            float s = SlimTrust(f);
            // Near-zero trust skips the face and saves the spline fits, which are costly.
            if (s <= 0.01f) continue;
            // BuildOne can still return null for a degenerate mesh, a rectangle too small, or a
            // spline system that cannot be solved, so a trusted face may yield no region.
            var reg = BuildOne(bmp, f, faces);
            if (reg != null) { reg.Strength = s; list.Add(reg); }
        }
        return list;
    }

    /// <summary>
    /// Works in source-bitmap pixels; all is passed so that other faces overlapping the rectangle
    /// can be pinned in every spline.
    /// </summary>
    private static SlimRegion? BuildOne(SKBitmap bmp, Face f, IReadOnlyList<Face> all)
    {
        var m = f.Mesh;
        // The floor of 4 keeps the rings, the grid step and the blur sigmas from collapsing when
        // EyeDistance is tiny or zero.
        float eye = MathF.Max(4, f.EyeDistance);
        // The direction of this axis defines "lateral"; a span under 8 px gives no reliable
        // direction, so the face is dropped.
        var axis = m[454] - m[234];
        if (axis.Length() < 8) return null;
        var rightN = Vector3.Normalize(axis);
        // This average of four mesh points is the reference from which the signed lateral offset d
        // is measured in both the cheek and chin fields.
        Vector3 chinC = (m[168] + m[6] + m[152] + m[10]) * 0.25f;
        var eyeMid = (m[33] + m[263]) * 0.5f;
        var downV = m[152] - eyeMid;
        float downLen = downV.Length();
        // downLen divides in Lat, so a near-zero eye-to-chin length would blow up every lateral
        // weight.
        if (downLen < 4) return null;
        var downN = downV / downLen;
        var (gainA, jawA) = Shape(f);
        var oval = FaceOverlay.Oval.Select(i => Flatten(m[i])).ToArray();
        // This is the plain mean of the oval points; every ring pushes its points radially away
        // from it.
        var centre2 = new Vector2(oval.Average(p => p.X), oval.Average(p => p.Y));
        // Each oval point is offset outward by a fixed distance, so a ring is a copy of the
        // outline grown by that many pixels; for example, with eye = 100 marg lies 55 px outside.
        Vector2[] ring(Vector2 scale) => oval.Select(p => p + Vector2.Normalize(p - centre2) * scale).ToArray();
        // The two margin rings are pinned at zero in the cheek and chin fields, which confines
        // their motion to a band roughly 0.55 eye wide around the oval.
        var marg = ring(new(0.55f * eye));
        var marg2 = ring(new(0.75f * eye));
        // The fit ring, at 1.6 eye, sets the rectangle extent and is pinned in the jaw field.
        var fit = ring(new(1.6f * eye));
        float bx0 = fit.Min(p => p.X), bx1 = fit.Max(p => p.X);
        float by0 = fit.Min(p => p.Y), by1 = fit.Max(p => p.Y);
        // The rectangle is grown by the jaw lift as well, so lifted rings near the box edge still
        // have room before the border fade.
        float ext = JawLift * eye;
        var rect = SKRectI.Intersect(
            new SKRectI((int)(bx0 - ext), (int)(by0 - ext), (int)(bx1 + ext) + 1, (int)(by1 + ext) + 1),
            new SKRectI(0, 0, bmp.Width, bmp.Height));
        // Regions under 16 px on a side are too small for a useful grid or line test.
        if (rect.Width < 16 || rect.Height < 16) return null;
        // Grid step is about 4% of the eye distance, never below 2 px; eye = 100 gives step 4.
        int step = Math.Max(2, (int)(eye * 0.04f));
        // The +2 keeps nodes past the far edges. For example, width 300 at step 4 gives 77 columns
        // reaching x = Left + 304, so bilinear lookups inside the rectangle always have a right
        // neighbour.
        int gw = rect.Width / step + 2, gh = rect.Height / step + 2;
        // Cheek fields, one per side, so each side is damped by its own line risk.
        var fields = new (float[] dx, float[] dy)[2];
        for (int side = 0; side < 2; side++)
        {
            var pts = new List<(Vector2 p, Vector2 v)>();
            foreach (int i in FaceOverlay.Oval)
            {
                var p3 = m[i];
                // Side 0 moves only points left of the centre and side 1 only the rest; the other
                // half stays at zero in that fit.
                bool onLeft = p3.X < centre2.X;
                float lat = Lat(p3);
                // The cheek pull ramps in from just above the eyes to about a third of the way
                // down, then halves near the chin, which the chin field handles.
                float down = SkinRetouch.SmoothStep(-0.05f, 0.35f, lat)
                           * (1 - 0.5f * SkinRetouch.SmoothStep(0.85f, 1f, lat));
                // Shape gain scales the whole pull, and the jaw bias adds extra weight in the
                // lower cheek band between lat 0.45 and 0.9. The product is capped at 1.4; for
                // example, gain 1.3 with bias 0.3 gives 1.69, which is clamped.
                float sideGain = MathF.Min(1.4f, gainA * (1 + jawA * SkinRetouch.SmoothStep(0.45f, 0.8f, lat)
                                                                * (1 - SkinRetouch.SmoothStep(0.9f, 1f, lat))));
                float d = Vector3.Dot(p3 - chinC, rightN);
                // The move is proportional to the signed lateral offset and points back across it.
                // For example, an offset of 50 px with sideGain = 1 and down = 1 moves the point 3.5
                // px inward.
                var mv = -rightN * d * MaxNarrow * sideGain * down;
                // Only the image-plane part of the 3D move is kept, since the warp is 2D.
                pts.Add((Flatten(p3), onLeft == (side == 0)
                    ? new Vector2(mv.X, mv.Y) : Vector2.Zero));
            }
            foreach (var p in marg) pts.Add((p, Vector2.Zero));
            foreach (var p in marg2) pts.Add((p, Vector2.Zero));
            // A failed solve on either side discards the whole region, because the combined field
            // needs both halves.
            var fl = SolveField(pts);
            if (fl == null) return null;
            fields[side] = fl.Value;
        }
        // chin narrow + chin-up field
        var cpts = new List<(Vector2 p, Vector2 v)>();
        foreach (int i in FaceOverlay.Oval)
        {
            var p3 = m[i];
            var mv = Vector3.Zero;
            if (ChinPts.Contains(i))
            {
                float lat = Lat(p3);
                float d = Vector3.Dot(p3 - chinC, rightN);
                // Chin points are pulled toward the reference across the lateral axis, ramping in
                // from lat 0.72, and lifted against downN by 5% of the eye-to-chin length near the
                // tip; downLen = 200 gives a 10 px lift.
                mv = -rightN * d * ChinNarrow * SkinRetouch.SmoothStep(0.72f, 0.95f, lat)
                   - downN * (downLen * ChinUp) * SkinRetouch.SmoothStep(0.8f, 1f, lat);
            }
            cpts.Add((Flatten(p3), new Vector2(mv.X, mv.Y)));
        }
        foreach (var p in marg) cpts.Add((p, Vector2.Zero));
        foreach (var p in marg2) cpts.Add((p, Vector2.Zero));
        // The chin field may fail alone; the region is still built and simply carries no chin
        // grid.
        var chinF = SolveField(cpts);
        // jaw field: the oval and the outer fit ring hold still, two rings just
        // outside the lower oval are lifted.
        var jpts = new List<(Vector2 p, Vector2 v)>();
        // Up is the image-plane opposite of the eye-to-chin direction, so the lift follows head
        // roll rather than the image axis.
        var up = -Vector2.Normalize(new Vector2(downN.X, downN.Y));
        foreach (int i in FaceOverlay.Oval)
        {
            jpts.Add((Flatten(m[i]), Vector2.Zero));
            float lat = Lat(m[i]);
            // Only points in the lower part of the face, from lat 0.6 onward, are lifted, fully
            // from 0.95; eye = 100 gives a 15 px lift there.
            float g = SkinRetouch.SmoothStep(0.6f, 0.95f, lat);
            var dir = Vector2.Normalize(Flatten(m[i]) - centre2);
            // Both rings get the same move, so the band between them shifts as a block while the
            // pinned oval and fit ring absorb the stretch.
            var mv = up * (JawLift * eye * g);
            jpts.Add((Flatten(m[i]) + dir * (JawDepth * eye), mv));
            jpts.Add((Flatten(m[i]) + dir * (0.7f * eye), mv));
        }
        foreach (var p in fit) jpts.Add((p, Vector2.Zero));
        var jawF = SolveField(jpts);

        // The lightness grid covers the same rectangle, indexed as y * rect.Width + x, which all
        // the risk functions assume.
        var L = SkinRetouch.ToLab(bmp, rect);
        float rl = LineRisk(L.L, rect, oval, fields[0], step, gw, eye);
        float rr = LineRisk(L.L, rect, oval, fields[1], step, gw, eye);
        // Full line risk keeps 15% of a side's field; for example, risk 0.4 keeps 0.66.
        float gl = 1 - 0.85f * rl, gr = 1 - 0.85f * rr;
        var dx = new float[gw * gh];
        var dy = new float[gw * gh];
        for (int i = 0; i < dx.Length; i++)
        {
            // The two cheek fields are summed after damping; each side's field is zero on the
            // other side's control points, so a bend risk on one side does not weaken the other
            // side.
            dx[i] = fields[0].dx[i] * gl + fields[1].dx[i] * gr;
            dy[i] = fields[0].dy[i] * gl + fields[1].dy[i] * gr;
        }
        var reg = new SlimRegion
        {
            Rect = rect, Step = step, GridW = gw, GridH = gh,
            Dx = dx, Dy = dy, Face = f,
            LineRiskLeft = rl, LineRiskRight = rr, ShapeGain = gainA, JawBias = jawA,
        };
        // The chin risk is the larger of the straight-edge score on its strained band and the
        // texture clutter score, and the stored chin grid is already damped by it. Apply treats an
        // empty ChinDx as having no chin field.
        if (chinF != null) { reg.LineRiskChin = Math.Max(LineRisk(L.L, rect, oval, chinF.Value, step, gw, eye, true), EdgeClutter(L.L, rect, oval, chinF.Value, step, gw, eye)); (reg.ChinDx, reg.ChinDy) = ScaleField(chinF.Value, 1 - 0.85f * reg.LineRiskChin); }
        // The same damping is applied to the jaw grid; the clutter score computed here is also
        // stored on the region as Clutter.
        if (jawF != null) { reg.LineRiskJaw = Math.Max(LineRisk(L.L, rect, oval, jawF.Value, step, gw, eye, true), reg.Clutter = EdgeClutter(L.L, rect, oval, jawF.Value, step, gw, eye)); (reg.JawDx, reg.JawDy) = ScaleField(jawF.Value, 1 - 0.85f * reg.LineRiskJaw); }
        return reg;

        // Position along the eye-to-chin axis: 0 at the eyes, 1 at the chin.
        float Lat(Vector3 p) => Vector3.Dot(p - eyeMid, downN) / downLen;

        // Fits a spline through the moves plus the pinned points and samples the
        // inverse displacement on the grid, fading to zero at the region border.
        (float[] dx, float[] dy)? SolveField(List<(Vector2 p, Vector2 v)> moves)
        {
            // The control points and their x and y displacements are kept in three parallel lists,
            // and Hold appends to all three so their indices stay aligned for Tps.Fit.
            var ctrl = new List<Vector2>();
            var cvx = new List<float>();
            var cvy = new List<float>();
            void Hold(Vector2 p, Vector2 v) { ctrl.Add(p); cvx.Add(v.X); cvy.Add(v.Y); }
            foreach (var (p, v) in moves) Hold(p, v);
            // Features are pinned at zero, so the spline cannot drag eyes, brows, nose or lips
            // along with the outline.
            foreach (int i in Locked) Hold(Flatten(m[i]), Vector2.Zero);
            foreach (var other in all)
            {
                if (ReferenceEquals(other, f)) continue;
                foreach (int i in FaceOverlay.Oval.Concat(Locked))
                {
                    var o = Flatten(other.Mesh[i]);
                    // Other faces' points are pinned only when they lie strictly inside the
                    // rectangle, so a neighbouring face in the region is not warped.
                    if (o.X > rect.Left && o.X < rect.Right && o.Y > rect.Top && o.Y < rect.Bottom) Hold(o, Vector2.Zero);
                }
            }
            // The corners and edge midpoints are pinned so that the spline, which has an affine
            // part, stays near zero toward the border.
            foreach (var (u, v) in new[] { (0f, 0f), (0.5f, 0f), (1f, 0f), (0f, 0.5f), (1f, 0.5f), (0f, 1f), (0.5f, 1f), (1f, 1f) })
                Hold(new Vector2(rect.Left + u * rect.Width, rect.Top + v * rect.Height), Vector2.Zero);
            // The smoothing term scales with eye squared (eye = 100 gives 10), so the spline
            // relaxes the same way at any face size.
            var tps = Tps.Fit(ctrl, cvx, cvy, eye * eye * 0.001f);
            if (tps == null) return null;
            var fdx = new float[gw * gh];
            var fdy = new float[gw * gh];
            // The fade band is 12% of the eye distance, at least 4 px; nodes at or beyond the
            // border get zero.
            float edge = Math.Max(4f, 0.12f * eye);
            // Each grid row writes only its own cells, so the rows can be filled in parallel.
            System.Threading.Tasks.Parallel.For(0, gh, gy =>
            {
                for (int gx = 0; gx < gw; gx++)
                {
                    float x = rect.Left + gx * step, y = rect.Top + gy * step;
                    var (ex, ey) = tps.Eval(x, y);
                    float dist = Math.Min(Math.Min(x - rect.Left, rect.Right - x), Math.Min(y - rect.Top, rect.Bottom - y));
                    float fade = SkinRetouch.SmoothStep(0, edge, dist);
                    // The sign flip turns the spline's forward move into the inverse map that
                    // Apply samples with: the destination reads from the point the field names.
                    fdx[gy * gw + gx] = -ex * fade;
                    fdy[gy * gw + gx] = -ey * fade;
                }
            });
            return (fdx, fdy);
        }
    }

    // Points every field holds still: eyes, irises, brows, nose and outer lips.
    private static readonly int[] Locked = FaceOverlay.RightEye.Concat(FaceOverlay.LeftEye)
        .Concat(Enumerable.Range(468, 10)).Concat(new[] { 70, 63, 105, 66, 107, 300, 293, 334, 296, 336,  // brows
            168, 6, 197, 195, 5, 4, 1, 2, 98, 327, 48, 278, 64, 294 })   // nose, mouth
        .Concat(FaceOverlay.LipsOuter).Distinct().ToArray();
    /// <summary>
    /// The chin field moves only the oval points listed here; every other oval point is pinned in
    /// that field.
    /// </summary>
    private static readonly int[] ChinPts = { 136, 150, 149, 176, 148, 152, 377, 400, 378, 379, 365 };

    /// <summary>Risk that the field bends a straight edge: thin gradient ridges inside
    /// the moving (or, with strainOnly, the strained) band vote in a Hough space, and
    /// the strongest line is measured against the eye distance.</summary>
    private static float LineRisk(float[] L, SKRectI rect, Vector2[] oval, (float[] dx, float[] dy) field,
        int step, int gw, float eye, bool strainOnly = false)
    {
        // The L array, the band mask and the image coordinates here are all relative to the
        // rectangle, with row width w.
        int w = rect.Width, h = rect.Height;
        float mag(float[] a, int x, int y)
        {
            int i = y * w + x;
            // Positions on the border, or whose lower neighbour row falls outside the array, count
            // as zero magnitude.
            if (x < 1 || y < 1 || x >= w - 1 || i + w >= a.Length) return 0;
            float gx = (a[i + 1] - a[i - 1]) * 0.5f, gy = (a[i + w] - a[i - w]) * 0.5f;
            return MathF.Sqrt(gx * gx + gy * gy);
        }
        using var band = strainOnly ? StrainBand(rect, oval, field, step, gw)
                                    : MovingBand(rect, oval, field, step, gw);
        if (band == null) return 0;
        // The blur works on a copy, so the caller's L grid is shared unchanged by later calls.
        var solid = (float[])L.Clone();
        Blur(solid, w, h, Math.Max(1f, eye * 0.02f));
        float diag = MathF.Sqrt(w * w + h * h);
        // Rho is stored at half-pixel resolution, shifted by diag, so 0..diag maps into 2 px bins;
        // H leaves a spare bin.
        int H = (int)(diag / 2) * 2 + 2;
        // There are 60 angle bins, each 3 degrees wide, spanning half a turn.
        var hough = new int[60 * H];
        var cs = new float[60]; var ss = new float[60];
        for (int i = 0; i < 60; i++) { cs[i] = MathF.Cos(MathF.PI * i / 60); ss[i] = MathF.Sin(MathF.PI * i / 60); }
        unsafe
        {
            var p = (byte*)band.GetPixels();
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    // Only mask pixels at or above 128 vote, so only moving or strained band
                    // pixels outside the oval count.
                    if (p[y * band.RowBytes + x] < 128) continue;
                    int i = y * w + x;
                    float gx = (solid[i + 1] - solid[i - 1]) * 0.5f, gy = (solid[i + w] - solid[i - w]) * 0.5f;
                    float gm = MathF.Sqrt(gx * gx + gy * gy);
                    // Flat pixels are skipped, so smooth skin produces no votes.
                    if (gm < 0.02f) continue;
                    // one-pixel step along the gradient, quantised to eight directions
                    bool h1 = MathF.Abs(gx) > 2 * MathF.Abs(gy), h2 = MathF.Abs(gy) > 2 * MathF.Abs(gx);
                    // Mostly horizontal gradients step along x and mostly vertical ones step along
                    // y; otherwise the step is diagonal, with the sign of gx * gy choosing which
                    // diagonal.
                    int dx = h2 ? 0 : 1, dy = h2 ? 1 : h1 ? 0 : gx * gy > 0 ? 1 : -1;
                    // true local maximum along gradient: a single-pixel ridge wins, a
                    // two-pixel-wide side-slope loses
                    if (mag(solid, x + dx, y + dy) > gm || mag(solid, x - dx, y - dy) >= gm) continue;
                    float ang = MathF.Atan2(gy, gx);
                    // Opposite gradients fold onto one angle, so dark-to-light and light-to-dark
                    // edges along the same line share bins.
                    if (ang < 0) ang += MathF.PI;
                    // An angle close to pi rounds to bin 60, which the modulo below wraps to 0.
                    int bin = (int)MathF.Round(ang / MathF.PI * 60);
                    // Each ridge pixel votes in five neighbouring angle bins, plus or minus 6
                    // degrees, so a slightly curved or noisy edge still piles up in one cell.
                    for (int t = -2; t <= 2; t++)
                    {
                        int b2 = ((bin + t) % 60 + 60) % 60;
                        int rho = (int)((x * cs[b2] + y * ss[b2] + diag) / 2);
                        if (rho >= 0 && rho < H) hough[b2 * H + rho]++;
                    }
                }
        }
        // the busiest bin counts the pixels of the strongest straight edge
        int max = hough.Max();
        // The vote count is compared with the eye distance; for example, with eye = 60, 30 votes
        // gives 0 risk and 72 or more gives full risk.
        return SkinRetouch.SmoothStep(0.5f * eye, 1.2f * eye, max);
    }

    /// <summary>Mask of the region where the field moves at least the threshold,
    /// with the face oval itself cleared.</summary>
    private static SKBitmap? MovingBand(SKRectI rect, Vector2[] oval, (float[] dx, float[] dy) field,
        int step, int gw, float threshold = -1f)
    {
        // The returned mask is owned by the caller, which disposes it with using.
        int w = rect.Width, h = rect.Height;
        // default threshold: a fraction of the field's peak displacement
        float thr = threshold;
        if (thr < 0)
        {
            float fm = 0;
            for (int i = 0; i < field.dx.Length; i++)
                fm = Math.Max(fm, field.dx[i] * field.dx[i] + field.dy[i] * field.dy[i]);
            fm = MathF.Sqrt(fm);
            // A field whose peak move is under half a pixel has no band, and callers then report
            // zero risk.
            if (fm < 0.5f) return null;
            // The threshold is 12% of the peak, at least 0.3 px; a 10 px peak gives 1.2 px.
            thr = Math.Max(0.3f, 0.12f * fm);
        }
        else thr *= MathF.Sqrt(2);   // an explicit threshold comes with the same value in both components
        var band = new SKBitmap(new SKImageInfo(w, h, SKColorType.Alpha8, SKAlphaType.Premul));
        using (var c = new SKCanvas(band))
        {
            // The mask starts fully set; the oval interior is cleared next, and slow pixels are
            // zeroed after that.
            c.Clear(SKColors.White);
            c.Translate(-rect.Left, -rect.Top);
            // The Clear blend mode erases the filled polygon, drawn through the oval points in
            // array order, in rectangle coordinates via the translate.
            using var p = new SKPaint { Color = SKColors.White, BlendMode = SKBlendMode.Clear, IsAntialias = false };
            using var path = new SKPath();
            path.MoveTo(oval[0].X, oval[0].Y);
            for (int i = 1; i < oval.Length; i++) path.LineTo(oval[i].X, oval[i].Y);
            path.Close();
            c.DrawPath(path, p);
        }
        unsafe
        {
            var bp = (byte*)band.GetPixels();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Each pixel uses the grid node at or above-left of it, with no interpolation,
                    // which is enough for a mask.
                    int bi = y / step * gw + x / step;
                    float mx = field.dx[bi], my = field.dy[bi];
                    if (mx * mx + my * my < thr * thr) bp[y * band.RowBytes + x] = 0;
                }
        }
        return band;
    }

    /// <summary>Band where the field's local strain exceeds 40% of its peak.</summary>
    private static SKBitmap? StrainBand(SKRectI rect, Vector2[] oval, (float[] dx, float[] dy) field,
        int step, int gw)
    {
        // The grid height comes from the array length, so it matches the gh used in BuildOne.
        int gh = field.dx.Length / gw;
        var str = new float[field.dx.Length];
        float peak = 0;
        for (int y = 1; y < gh - 1; y++)
            for (int x = 1; x < gw - 1; x++)
            {
                int i = y * gw + x;
                float ax = Math.Abs(field.dx[i + 1] - field.dx[i - 1]), ay = Math.Abs(field.dx[i + gw] - field.dx[i - gw]);
                float bx = Math.Abs(field.dy[i + 1] - field.dy[i - 1]), by = Math.Abs(field.dy[i + gw] - field.dy[i - gw]);
                // Strain is the largest absolute central difference of either component over two
                // steps; for example, dx changing by 0.8 across nodes 4 px apart gives 0.1. Edge
                // nodes keep zero.
                str[i] = Math.Max(Math.Max(ax, ay), Math.Max(bx, by)) / (2f * step);
                peak = Math.Max(peak, str[i]);
            }
        // Nearly rigid fields, whose strain peak is under 0.02, return no band, so both chin and
        // jaw checks read zero.
        if (peak < 0.02f) return null;
        // Passing the same strain array as both components turns MovingBand's magnitude test into
        // strain >= 40% of the peak.
        return MovingBand(rect, oval, (str, str), step, gw, 0.4f * peak);
    }

    /// <summary>Share of strained-band pixels that keep a clear edge after blurring.</summary>
    private static float EdgeClutter(float[] L, SKRectI rect, Vector2[] oval, (float[] dx, float[] dy) field, int step, int gw, float eye)
    {
        int w = rect.Width, h = rect.Height;
        using var band = StrainBand(rect, oval, field, step, gw);
        if (band == null) return 0;
        var blur = (float[])L.Clone();
        // This uses a lighter blur than LineRisk, so fine texture survives and counts as clutter.
        Blur(blur, w, h, Math.Max(1f, eye * 0.015f));
        int total = 0, seams = 0;
        unsafe
        {
            var p = (byte*)band.GetPixels();
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    if (p[y * band.RowBytes + x] < 128) continue;
                    int i = y * w + x;
                    float gx = (blur[i + 1] - blur[i - 1]) * 0.5f, gy = (blur[i + w] - blur[i - w]) * 0.5f;
                    total++;
                    // Any blurred gradient above 0.025, in any direction, counts as a seam,
                    // whether or not it forms a line.
                    if (gx * gx + gy * gy > 0.025f * 0.025f) seams++;
                }
        }
        // Fewer than 50 band pixels give too small a sample, and the score is zero.
        if (total < 50) return 0;
        // The seam share maps from 15% (no clutter) to 45% (full clutter); 30% lands midway.
        return SkinRetouch.SmoothStep(0.15f, 0.45f, (float)seams / total);
    }

    /// <summary>Warps the region into target at scale k, with slim, chin and jaw
    /// amounts in 0..1 weighted by the region's strength.</summary>
    public static unsafe void Apply(SKBitmap target, SlimRegion r, float k, float slim, float chin = 0, float jaw = 0)
    {
        // Here k is target pixels per region pixel, for example 0.5 when the target is half the
        // size of the bitmap the region was built on.
        float g = r.Strength;
        slim = Math.Clamp(slim, 0, 1) * g;
        chin = Math.Clamp(chin, 0, 1) * g;
        jaw = Math.Clamp(jaw, 0, 1) * g;
        // An empty chin or jaw grid means that field was not built, so its amount is dropped
        // before the early-out test.
        if (r.ChinDx.Length == 0) chin = 0;
        if (r.JawDx.Length == 0) jaw = 0;
        if (slim <= 0.002f && chin <= 0.002f && jaw <= 0.002f) return;
        // The region rectangle is scaled outward (floor and ceiling) and clipped to the target, so
        // every touched pixel lies inside tr.
        var tr = SKRectI.Intersect(
            new SKRectI((int)MathF.Floor(r.Rect.Left * k), (int)MathF.Floor(r.Rect.Top * k),
                        (int)MathF.Ceiling(r.Rect.Right * k), (int)MathF.Ceiling(r.Rect.Bottom * k)),
            new SKRectI(0, 0, target.Width, target.Height));
        if (tr.Width < 4 || tr.Height < 4) return;
        var gx0 = new float[r.Dx.Length];
        var gy0 = new float[r.Dx.Length];
        for (int i = 0; i < gx0.Length; i++)
        {
            float dx = r.Dx[i] * slim, dy = r.Dy[i] * slim;
            if (chin > 0) { dx += r.ChinDx[i] * chin; dy += r.ChinDy[i] * chin; }
            if (jaw > 0) { dx += r.JawDx[i] * jaw; dy += r.JawDy[i] * jaw; }
            // The summed moves are in region pixels, and multiplying by k converts them to target
            // pixels.
            gx0[i] = dx * k; gy0[i] = dy * k;
        }
        int tw = tr.Width, th = tr.Height, rowBytes = target.RowBytes;
        byte* p0 = (byte*)target.GetPixels();
        // The source copy assumes 4 bytes per pixel; reading from the copy keeps already-warped
        // pixels from feeding later ones.
        var src = new byte[tw * th * 4];
        fixed (byte* sp = src)
        {
            byte* s0 = sp;
            for (int y = 0; y < th; y++)
                Buffer.MemoryCopy(p0 + (tr.Top + y) * rowBytes + tr.Left * 4, s0 + y * tw * 4, tw * 4, tw * 4);
        }
        // Each row writes its own pixels and reads only the copy, so rows run in parallel.
        System.Threading.Tasks.Parallel.For(0, th, y =>
        {
            fixed (byte* sp = src)
            {
                byte* s0 = sp;
                byte* row = p0 + (y + tr.Top) * rowBytes;
                // This maps the pixel centre back to region pixels and then to fractional grid
                // units; for example, k = 2, Rect.Top = 100, Step = 4 and target row 200 give
                // (200.5 / 2 - 100) / 4 = 0.0625.
                float gy = ((y + tr.Top + .5f) / k - r.Rect.Top) / r.Step;
                for (int x = 0; x < tw; x++)
                {
                    float gx = ((x + tr.Left + .5f) / k - r.Rect.Left) / r.Step;
                    float mx = Grid(gx0, r, gx, gy), my = Grid(gy0, r, gx, gy);
                    // Negligible moves leave the destination pixel untouched, which spares most of
                    // the rectangle from resampling.
                    if (Math.Abs(mx) + Math.Abs(my) < .01f) continue;
                    // inverse: the source for destination x is W(x+m)
                    float sx = x + mx, sy = y + my;
                    byte* dst = row + (x + tr.Left) * 4;
                    Sample(s0, tw, th, sx, sy, dst);
                }
            }
        });
    }

    /// <summary>
    /// Bilinear lookup in grid units; positions beyond the last node read as zero, so the warp
    /// fades to identity there.
    /// </summary>
    private static float Grid(float[] g, SlimRegion r, float gx, float gy)
    {
        if (gx < 0 || gy < 0 || gx > r.GridW - 1 || gy > r.GridH - 1) return 0; // outside: identity
        // Clamping the cell index to GridW - 2 lets a position exactly on the last node use
        // fraction 1 of the last cell instead of reading past it.
        int x0 = Math.Min((int)gx, r.GridW - 2), y0 = Math.Min((int)gy, r.GridH - 2);
        float fx = gx - x0, fy = gy - y0;
        int i = y0 * r.GridW + x0;
        float a = g[i] + (g[i + 1] - g[i]) * fx, b = g[i + r.GridW] + (g[i + r.GridW + 1] - g[i + r.GridW]) * fx;
        return a + (b - a) * fy;
    }

    /// <summary>
    /// Bilinear sample of four interleaved bytes per pixel from a tightly packed w by h buffer.
    /// </summary>
    private static unsafe void Sample(byte* s, int w, int h, float x, float y, byte* dst)
    {
        // Clamping to just under the last column and row keeps x0 + 1 and y0 + 1 inside the
        // buffer.
        x = Math.Clamp(x, 0, w - 1.001f); y = Math.Clamp(y, 0, h - 1.001f);
        int x0 = (int)x, y0 = (int)y;
        float fx = x - x0, fy = y - y0;
        byte* r0 = s + ((long)y0 * w + x0) * 4, r1 = r0 + (long)w * 4;
        for (int c = 0; c < 4; c++)
        {
            float a = r0[c] + (r0[c + 4] - r0[c]) * fx, b = r1[c] + (r1[c + 4] - r1[c]) * fx;
            // Adding 0.5 rounds to the nearest value instead of truncating.
            dst[c] = (byte)Math.Clamp(a + (b - a) * fy + .5f, 0, 255);
        }
    }

    /// <summary>
    /// Separable Gaussian blur in place, with the radius at 2.5 sigma (sigma 1 gives a 7-tap
    /// kernel), normalised to sum 1 and repeating edge samples at the borders.
    /// </summary>
    internal static void Blur(float[] d, int w, int h, float sigma)
    {
        int r = Math.Max(1, (int)MathF.Ceiling(sigma * 2.5f));
        var kn = new float[2 * r + 1];
        float s = 0;
        for (int i = -r; i <= r; i++) s += kn[i + r] = MathF.Exp(-i * i / (2 * sigma * sigma));
        for (int i = 0; i < kn.Length; i++) kn[i] /= s;
        var tmp = new float[d.Length];
        System.Threading.Tasks.Parallel.For(0, h, y =>
        { for (int x = 0; x < w; x++) { float v = 0; for (int k = -r; k <= r; k++) v += kn[k + r] * d[y * w + Math.Clamp(x + k, 0, w - 1)]; tmp[y * w + x] = v; } });
        System.Threading.Tasks.Parallel.For(0, h, y =>
        { for (int x = 0; x < w; x++) { float v = 0; for (int k = -r; k <= r; k++) v += kn[k + r] * tmp[Math.Clamp(y + k, 0, h - 1) * w + x]; d[y * w + x] = v; } });
    }

    /// <summary>Thin-plate spline through control points with given displacements;
    /// Eval returns the interpolated displacement at any point.</summary>
    private sealed class Tps
    {
        /// <summary>
        /// These are the control points, normalised as described in Fit.
        /// </summary>
        private Vector2[] _p = null!;
        /// <summary>
        /// Weights for the n kernel terms followed by the constant, x and y terms of the affine
        /// part.
        /// </summary>
        private double[] _wx = null!, _wy = null!;
        /// <summary>
        /// The offset and scale map pixel coordinates into the normalised space used by Fit and
        /// Eval.
        /// </summary>
        private float _ox, _oy, _s;

        /// <summary>
        /// Points are centred on their mean and divided by their largest axis distance (at least
        /// 1), so they lie in about -1..1 and the matrix stays well conditioned.
        /// </summary>
        public static Tps? Fit(List<Vector2> pts, List<float> vx, List<float> vy, float smooth)
        {
            int n = pts.Count;
            var t = new Tps { _ox = pts.Average(p => p.X), _oy = pts.Average(p => p.Y) };
            t._s = Math.Max(1, pts.Max(p => Math.Max(Math.Abs(p.X - t._ox), Math.Abs(p.Y - t._oy))));
            t._p = pts.Select(p => new Vector2((p.X - t._ox) / t._s, (p.Y - t._oy) / t._s)).ToArray();
            // The smoothing is given in pixel units squared and is rescaled into the normalised
            // space before it goes on the diagonal.
            double reg = smooth / (t._s * t._s);
            var K = new double[n + 3, n + 3];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) K[i, j] = i == j ? reg : U(t._p[i], t._p[j]);
                K[i, n] = 1; K[i, n + 1] = t._p[i].X; K[i, n + 2] = t._p[i].Y;
                // The last three rows force the kernel weights to sum to zero and to have zero
                // first moments, which is the standard side condition that makes the thin-plate
                // spline unique.
                K[n, i] = 1; K[n + 1, i] = t._p[i].X; K[n + 2, i] = t._p[i].Y;
            }
            var bx = new double[n + 3]; var by = new double[n + 3];
            for (int i = 0; i < n; i++) { bx[i] = vx[i]; by[i] = vy[i]; }
            // Solve works in place: on success the right-hand sides hold the weights; a
            // near-singular system yields null and the caller skips that field.
            if (!Solve(K, bx, by)) return null;
            t._wx = bx; t._wy = by;
            return t;
        }

        public (float dx, float dy) Eval(float x, float y)
        {
            var p = new Vector2((x - _ox) / _s, (y - _oy) / _s);
            int n = _p.Length;
            double ex = _wx[n] + _wx[n + 1] * p.X + _wx[n + 2] * p.Y;
            double ey = _wy[n] + _wy[n + 1] * p.X + _wy[n + 2] * p.Y;
            // The result is the affine part plus the weighted radial kernel to every control
            // point, so one evaluation costs O(n).
            for (int i = 0; i < n; i++) { double u = U(p, _p[i]); ex += _wx[i] * u; ey += _wy[i] * u; }
            return ((float)ex, (float)ey);
        }

        private static double U(Vector2 a, Vector2 b)
        {
            double r2 = Vector2.DistanceSquared(a, b);
            // Half of r² times ln r² is r² ln r, the thin-plate kernel; it is defined as 0 at
            // coincident points, where ln would diverge.
            return r2 < 1e-12 ? 0 : r2 * Math.Log(r2) * 0.5;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting that solves for both right-hand sides at
        /// once, overwriting a, b1 and b2.
        /// </summary>
        private static bool Solve(double[,] a, double[] b1, double[] b2)
        {
            int n = b1.Length;
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int k = c + 1; k < n; k++) if (Math.Abs(a[k, c]) > Math.Abs(a[piv, c])) piv = k;
                // A largest pivot under 1e-12 means the matrix is singular for practical purposes,
                // and the fit is reported as failed.
                if (Math.Abs(a[piv, c]) < 1e-12) return false;
                if (piv != c)
                {
                    for (int t = 0; t < n; t++) (a[c, t], a[piv, t]) = (a[piv, t], a[c, t]);
                    (b1[c], b1[piv]) = (b1[piv], b1[c]); (b2[c], b2[piv]) = (b2[piv], b2[c]);
                }
                for (int k = c + 1; k < n; k++)
                {
                    // Rows that already hold a zero in the pivot column are skipped.
                    double f = a[k, c] / a[c, c]; if (f == 0) continue;
                    for (int t = c; t < n; t++) a[k, t] -= f * a[c, t];
                    b1[k] -= f * b1[c]; b2[k] -= f * b2[c];
                }
            }
            // Back substitution over the upper-triangular result leaves the solution in b1 and b2.
            for (int k = n - 1; k >= 0; k--)
            {
                double s1 = b1[k], s2 = b2[k];
                for (int t = k + 1; t < n; t++) { s1 -= a[k, t] * b1[t]; s2 -= a[k, t] * b2[t]; }
                b1[k] = s1 / a[k, k]; b2[k] = s2 / a[k, k];
            }
            return true;
        }
    }

    /// <summary>Shape gain from face length over cheek width (longer faces get less,
    /// wider faces more, within 0.75..1.3) and a jaw bias from jaw width over cheek
    /// width, within ±0.3.</summary>
    public static (float gain, float jawBias) Shape(Face f)
    {
        var m = f.Mesh;
        float zyg = (m[454] - m[234]).Length();
        // A degenerate cheek width gives neutral values: gain 1 and no jaw bias.
        if (zyg < 1f) return (1f, 0f);
        float ratio = (m[152] - m[10]).Length() / zyg;
        float jawRatio = (m[397] - m[172]).Length() / zyg;
        // The gain moves 3 units per unit of length ratio around 1.22; ratio 1.12 reaches the 1.3
        // cap, and ratio 1.32 would give 0.7 and is raised to 0.75.
        float gain = Math.Clamp(1f + (1.22f - ratio) * 3f, 0.75f, 1.30f);
        // The jaw ratio is centred on 0.79 with slope 4; for example, 0.85 gives a bias of 0.24,
        // and the result is clamped to plus or minus 0.3.
        float jaw = Math.Clamp((jawRatio - 0.79f) * 4f, -0.3f, 0.3f);
        return (gain, jaw);
    }

    /// <summary>Field with both components scaled by a factor.</summary>
    internal static (float[] dx, float[] dy) ScaleField((float[] dx, float[] dy) f, float s)
        => (f.dx.Select(v => v * s).ToArray(), f.dy.Select(v => v * s).ToArray());

    /// <summary>Drops the depth of a mesh point.</summary>
    internal static Vector2 Flatten(Vector3 v) => new(v.X, v.Y);

}
