/*
 * Finds faces in a photo, fits a 478-point landmark mesh to each, and draws the results. Find
 * scales the photo into a 640-square letterboxed tensor for the detector. It decodes the
 * per-stride grid outputs into boxes with five keypoints and keeps the survivors of greedy overlap
 * suppression. Each survivor seeds a rotated square crop for the mesh model, which is rerun twice
 * on crops rebuilt from the previous mesh; the last two meshes give the drift value. FaceOverlay
 * reads the resulting Face objects, whose Trust blends both scores with drift.
 */
using System.Numerics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace RaldaVik.Portrait;

public sealed class FaceEngine : IDisposable
{
    private sealed record Detection(SKRect Box, float Score, SKPoint[] Keypoints);

    /// <summary>
    /// The detector input is a DetSize square, and each stride's grid has DetSize/stride cells per
    /// side: 80, 40 and 20 for strides 8, 16 and 32.
    /// </summary>
    private const int DetSize = 640;
    private const int MeshSize = 256;
    private static readonly int[] Strides = [8, 16, 32];
    private static readonly SKSamplingOptions Sampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>
    /// MinScore filters detector cells. MinMeshScore drops faces whose final mesh presence value,
    /// after a sigmoid, falls below it.
    /// </summary>
    public float MinScore { get; set; } = 0.6f;
    public float MinMeshScore { get; set; } = 0.5f;

    private readonly InferenceSession _detector, _mesh;
    private readonly string _meshInput;

    public FaceEngine(string modelDir)
    {
        using var opt = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _detector = new InferenceSession(Path.Combine(modelDir, "face_detection_yunet_2023mar.onnx"), opt);
        // If the second model fails to load, the first session is disposed before rethrowing, so a
        // half-built engine holds nothing open.
        try { _mesh = new InferenceSession(Path.Combine(modelDir, "face_mesh_v2_256.onnx"), opt); }
        catch { _detector.Dispose(); throw; }
        // The mesh model's input name is read from its metadata by taking the first declared
        // input.
        _meshInput = _mesh.InputMetadata.Keys.First();
    }

    public void Dispose()
    {
        _detector.Dispose();
        _mesh.Dispose();
    }

    public List<Face> Find(SKBitmap photo)
    {
        using var image = SKImage.FromBitmap(photo);
        var faces = new List<Face>();
        foreach (var d in Detect(image))
        {
            var f = FitMesh(image, d);
            if (f != null) faces.Add(f);
        }
        // Faces with the largest eye distance come first, so the biggest face in pixels leads the
        // list.
        return faces.OrderByDescending(f => f.EyeDistance).ToList();
    }

    private List<Detection> Detect(SKImage image)
    {
        // One scale for both axes keeps the aspect ratio. The image sits at the top-left, and the
        // rest of the square stays black from Draw. A 1280x960 photo gets scale 0.5 and fills
        // 640x480.
        var scale = (float)DetSize / Math.Max(image.Width, image.Height);
        var input = new DenseTensor<float>(new[] { 1, 3, DetSize, DetSize });
        // The detector takes raw 0..255 values in BGR plane order, so scale is 1 here.
        using (var canvas = Draw(DetSize, DetSize, c =>
        {
            c.Scale(scale);
            c.DrawImage(image, 0, 0, Sampling);
        }))
            Fill(canvas, input, bgr: true, scale: 1);

        using var raw = _detector.Run(new[] { NamedOnnxValue.CreateFromTensor("input", input) });
        // Outputs are looked up by name, so cls, obj, bbox and kps must exist for every stride.
        var o = raw.ToDictionary(r => r.Name, r => r.AsTensor<float>());

        var raws = new List<Detection>();
        foreach (var stride in Strides)
        {
            var cols = DetSize / stride;
            var cls = o[$"cls_{stride}"];
            var obj = o[$"obj_{stride}"];
            var bbox = o[$"bbox_{stride}"];
            var kps = o[$"kps_{stride}"];

            for (int y = 0; y < DetSize / stride; y++)
                for (int x = 0; x < cols; x++)
                {
                    // Class and objectness are clamped to 0..1 and combined by geometric mean;
                    // 0.81 and 0.64 give 0.72.
                    var score = MathF.Sqrt(Math.Clamp(cls[0, y * cols + x, 0], 0, 1) * Math.Clamp(obj[0, y * cols + x, 0], 0, 1));
                    if (score < MinScore)
                        continue;

                    // The box center is the cell index plus a predicted offset, times the stride.
                    // Width and height are exponentials of the predicted values, times the stride.
                    // Cell x=10 at stride 8 with offset 0.5 gives cx 84 in detector space, or 168
                    // in a photo at scale 0.5.
                    float cx = (x + bbox[0, y * cols + x, 0]) * stride;
                    float cy = (y + bbox[0, y * cols + x, 1]) * stride;
                    float w = MathF.Exp(bbox[0, y * cols + x, 2]) * stride;
                    float h = MathF.Exp(bbox[0, y * cols + x, 3]) * stride;

                    var pts = new SKPoint[5];
                    for (int p = 0; p < 5; p++)
                        pts[p] = new SKPoint((kps[0, y * cols + x, 2 * p] + x) * stride / scale,
                                             (kps[0, y * cols + x, 2 * p + 1] + y) * stride / scale);

                    // Dividing by scale maps the box and keypoints back to photo pixels.
                    raws.Add(new Detection(new SKRect((cx - w / 2) / scale, (cy - h / 2) / scale,
                                                      (cx + w / 2) / scale, (cy + h / 2) / scale), score, pts));
                }
        }

        var kept = new List<Detection>();
        // Greedy suppression takes candidates from the highest score down. A candidate is kept
        // only if its IoU with every kept box is under 0.3.
        foreach (var d in raws.OrderByDescending(d => d.Score))
            if (kept.All(k => IoU(k.Box, d.Box) < 0.3f))
                kept.Add(d);
        return kept;
    }

    private Face? FitMesh(SKImage image, Detection det)
    {
        // The first two keypoints set the initial roll angle from the line between them.
        var le = det.Keypoints[0];
        var re = det.Keypoints[1];
        float angle = MathF.Atan2(re.Y - le.Y, re.X - le.X);
        var center = new SKPoint(det.Box.MidX, det.Box.MidY);
        // The crop side is 1.5 times the box's larger side, so the whole face fits with a margin.
        float size = Math.Max(det.Box.Width, det.Box.Height) * 1.5f;

        (Vector3[] mesh, float score) = RunMesh(image, center, size, angle);
        var previous = mesh;
        // Two refinement passes rebuild the crop from the latest mesh, so the mesh model runs
        // three times. At the end, previous holds the mesh of the second-to-last run.
        for (int i = 0; i < 2; i++)
        {
            previous = mesh;
            (center, size, angle) = RectFromMesh(mesh);
            (mesh, score) = RunMesh(image, center, size, angle);
        }
        // Only the final run's score is tested.
        if (score < MinMeshScore)
            return null;

        var (yaw, pitch, roll) = Pose(mesh);
        // Landmarks 468 and 473 set the eye distance, using only their image-plane x and y.
        var leftIris = Mid(mesh[468]);
        var rightIris = Mid(mesh[473]);

        return new Face
        {
            Box = det.Box,
            Score = det.Score,
            Keypoints = det.Keypoints,
            Mesh = mesh,
            MeshScore = score,
            Yaw = yaw,
            Pitch = pitch,
            Roll = roll,
            EyeDistance = SKPoint.Distance(leftIris, rightIris),
            Drift = Drift(previous, mesh, SKPoint.Distance(leftIris, rightIris))
        };

        static SKPoint Mid(Vector3 q) => new(q.X, q.Y);
    }

    /// <summary>
    /// Renders a rotated square crop of side size around center, aligned so that angle becomes
    /// horizontal. It then maps the model's landmarks back into photo coordinates.
    /// </summary>
    private (Vector3[] mesh, float score) RunMesh(SKImage image, SKPoint center, float size, float angle)
    {
        var input = new DenseTensor<float>(new[] { 1, 3, MeshSize, MeshSize });
        using (var canvas = Draw(MeshSize, MeshSize, c =>
        {
            // Canvas transforms apply to the drawn image last to first: move center to the origin,
            // undo the rotation, scale size down to MeshSize, then shift to the crop center.
            c.Translate(MeshSize / 2f, MeshSize / 2f);
            c.Scale(MeshSize / size);
            c.RotateRadians(-angle);
            c.Translate(-center.X, -center.Y);
            c.DrawImage(image, 0, 0, Sampling);
        }))
            Fill(canvas, input, bgr: false, scale: 1 / 255f);

        using var raw = _mesh.Run(new[] { NamedOnnxValue.CreateFromTensor(_meshInput, input) });
        var flat = raw.ToList();
        // Outputs are picked by shape, not by name. The output with 478*3 values holds the
        // landmarks, and the four-dimensional single value is the presence logit.
        var lm = flat.First(r => r.AsTensor<float>().Length == 478 * 3).AsTensor<float>().ToArray();
        var flag = flat.First(r => r.AsTensor<float>().Dimensions.Length == 4 && r.AsTensor<float>().Length == 1).AsTensor<float>().ToArray()[0];

        float s = size / MeshSize;
        float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
        var mesh = new Vector3[478];
        for (int i = 0; i < 478; i++)
        {
            // This inverts the crop transform: take the offset from the crop center, scale by
            // size/MeshSize, rotate by angle and add center. Depth is only scaled.
            float x = (lm[i * 3] - MeshSize / 2f) * s, y = (lm[i * 3 + 1] - MeshSize / 2f) * s;
            mesh[i] = new Vector3(center.X + x * cos - y * sin, center.Y + x * sin + y * cos, lm[i * 3 + 2] * s);
        }
        // A sigmoid turns the logit into 0..1, so a logit of 0 gives 0.5.
        return (mesh, 1f / (1f + MathF.Exp(-flag)));
    }

    /// <summary>
    /// Averages how far the first 468 landmarks move in the image plane between two meshes,
    /// measured in eye distances. Eye distances below 1 px count as 1. A mean shift of 2 px with
    /// eyes 60 px apart gives 0.033.
    /// </summary>
    private static float Drift(Vector3[] a, Vector3[] b, float eyes)
    {
        double sum = 0;
        for (int i = 0; i < 468; i++)
        {
            float dx = a[i].X - b[i].X, dy = a[i].Y - b[i].Y;
            sum += Math.Sqrt(dx * dx + dy * dy);
        }
        return (float)(sum / 468 / Math.Max(1, eyes));
    }

    private static (SKPoint center, float size, float angle) RectFromMesh(Vector3[] mesh)
    {
        // The angle runs from landmark 33 to 263. Points are rotated by its negative into an
        // upright frame, so the bounds follow the face's own axes.
        float angle = MathF.Atan2(mesh[263].Y - mesh[33].Y, mesh[263].X - mesh[33].X);
        float cos = MathF.Cos(-angle), sin = MathF.Sin(-angle);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

        for (int i = 0; i < 468; i++)
        {
            float rx = mesh[i].X * cos - mesh[i].Y * sin;
            float ry = mesh[i].X * sin + mesh[i].Y * cos;
            minX = Math.Min(minX, rx); maxX = Math.Max(maxX, rx);
            minY = Math.Min(minY, ry); maxY = Math.Max(maxY, ry);
        }

        float cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        float uprightCos = MathF.Cos(angle), uprightSin = MathF.Sin(angle);
        // The upright box center is rotated back by angle into photo coordinates. The side is 1.5
        // times the larger extent, as in the first crop.
        var center = new SKPoint(cx * uprightCos - cy * uprightSin, cx * uprightSin + cy * uprightCos);
        return (center, Math.Max(maxX - minX, maxY - minY) * 1.5f, angle);
    }

    private static (float yaw, float pitch, float roll) Pose(Vector3[] m)
    {
        // Roll is the in-plane angle of the 234-to-454 vector, and yaw is that vector's tilt out
        // of the image plane. Pitch is the negated depth tilt of the 10-to-152 vector. All three
        // are returned in degrees.
        var right = m[454] - m[234];
        var down = m[152] - m[10];
        float roll = MathF.Atan2(right.Y, right.X);
        float yaw = MathF.Atan2(right.Z, MathF.Sqrt(right.X * right.X + right.Y * right.Y));
        float pitch = -MathF.Atan2(down.Z, MathF.Sqrt(down.X * down.X + down.Y * down.Y));
        const float rad = 180 / MathF.PI;
        // Pitch carries a fixed 8 degree offset.
        return (yaw * rad, pitch * rad + 8f, roll * rad);
    }

    private static SKBitmap Draw(int w, int h, Action<SKCanvas> draw)
    {
        // The caller owns the returned bitmap. Clearing to black makes any area the drawing leaves
        // uncovered read as zero.
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.Black);
        draw(c);
        return bmp;
    }

    /// <summary>
    /// Copies 8-bit BGRA pixels into a planar 1x3xHxW tensor, multiplying each channel by scale and
    /// dropping alpha; bgr picks the channel order. The tensor must match the bitmap's size.
    /// </summary>
    private static void Fill(SKBitmap bmp, DenseTensor<float> t, bool bgr, float scale)
    {
        int w = bmp.Width, h = bmp.Height, plane = w * h;
        var buf = t.Buffer.Span;
        unsafe
        {
            byte* px = (byte*)bmp.GetPixels();
            for (int y = 0; y < h; y++)
            {
                // RowBytes can exceed w*4, so each row starts from its own byte offset.
                byte* row = px + (long)y * bmp.RowBytes;
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    float b = row[x * 4] * scale, g = row[x * 4 + 1] * scale, r = row[x * 4 + 2] * scale;
                    buf[i] = bgr ? b : r;
                    buf[plane + i] = g;
                    buf[2 * plane + i] = bgr ? r : b;
                }
            }
        }
    }

    /// <summary>
    /// Returns intersection area over union area, or 0 for disjoint boxes. Two 10x10 boxes offset
    /// by 5 px share 50 of 150, giving 0.33, enough to suppress the lower-scored one.
    /// </summary>
    private static float IoU(SKRect a, SKRect b)
    {
        var i = SKRect.Intersect(a, b);
        if (i.IsEmpty)
            return 0;
        float area = i.Width * i.Height;
        return area / (a.Width * a.Height + b.Width * b.Height - area);
    }
}

public static class FaceOverlay
{
    /// <summary>
    /// Each list holds mesh indices traced in order as an outline; Draw closes Oval, both eyes and
    /// LipsOuter and leaves the brows and nose bridge open.
    /// </summary>
    public static readonly int[] Oval =
    {
        10, 338, 297, 332, 284, 251, 389, 356, 454, 323, 361, 288, 397, 365, 379, 378, 400, 377, 152, 148, 176,
        149, 150, 136, 172, 58, 132, 93, 234, 127, 162, 21, 54, 103, 67, 109
    };
    public static readonly int[] RightEye = { 33, 7, 163, 144, 145, 153, 154, 155, 133, 173, 157, 158, 159, 160, 161, 246 };
    public static readonly int[] LeftEye  = { 263, 249, 390, 373, 374, 380, 381, 382, 362, 398, 384, 385, 386, 387, 388, 466 };
    public static readonly int[] LipsOuter = { 61, 146, 91, 181, 84, 17, 314, 405, 321, 375, 291, 409, 270, 269, 267, 0, 37, 39, 40, 185 };
    public static readonly int[] RightBrow = { 70, 63, 105, 66, 107 };
    public static readonly int[] LeftBrow  = { 300, 293, 334, 296, 336 };
    public static readonly int[] NoseBridge = { 168, 6, 197, 195, 5, 4, 1 };

    public static void Draw(SKCanvas canvas, IReadOnlyList<Face> faces, float uiScale)
    {
        using var dot = new SKPaint { Color = new SKColor(255, 255, 255, 150), IsAntialias = true };
        using var line = new SKPaint { Color = new SKColor(80, 220, 255), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * uiScale };
        using var lineWarn = new SKPaint { Color = new SKColor(255, 196, 0), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * uiScale };
        using var pt = new SKPaint { Color = new SKColor(255, 70, 90), IsAntialias = true };
        using var backing = new SKPaint { Color = new SKColor(0, 0, 0, 170) };
        using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };

        using var font = new SKFont(SKTypeface.Default, 13 * uiScale);

        for (int i = 0; i < faces.Count; i++)
        {
            var f = faces[i];
            // The line colour blends from red at Trust 0 to cyan at Trust 1, while the box uses
            // the fixed amber paint.
            line.Color = Lerp(new SKColor(255, 80, 80), new SKColor(80, 220, 255), f.Trust);
            canvas.DrawRect(f.Box, lineWarn);

            // The dot radius follows face size: eyes 135 px apart give 1.5, drawn at 1.2.
            float dotR = Math.Clamp(f.EyeDistance / 90f, 0.6f, 2.5f);
            foreach (var p in f.Mesh)
                canvas.DrawCircle(p.X, p.Y, dotR * 0.8f, dot);

            foreach (var poly in new[] { Oval, RightEye, LeftEye, LipsOuter })
                Poly(canvas, f, poly, true, line);
            foreach (var poly in new[] { RightBrow, LeftBrow, NoseBridge })
                Poly(canvas, f, poly, false, line);
            foreach (var kp in f.Keypoints)
                canvas.DrawCircle(kp, 2.5f * uiScale, pt);

            float labelY = f.Box.Top - 6 * uiScale;
            string label = $"#{i + 1}  yaw {f.Yaw:+0;-0}°  pitch {f.Pitch:+0;-0}°  roll {f.Roll:+0;-0}°  det {f.Score:0.00}  mesh {f.MeshScore:0.00}  drift {f.Drift:0.00}  trust {f.Trust:0.00}  eyes {f.EyeDistance:0}px";
            float lw = font.MeasureText(label);
            float lh = font.Size;
            float x = Math.Max(2, f.Box.Left);
            float y = labelY;
            // If the label would run above the canvas top, it moves below the box.
            if (y - lh < 2)
                y = f.Box.Bottom + lh + 6 * uiScale;
            canvas.DrawRect(x - 3 * uiScale, y - lh, lw + 6 * uiScale, lh + 5 * uiScale, backing);
            canvas.DrawText(label, x, y, font, text);
        }
    }

    /// <summary>
    /// Each channel moves from a toward b in proportion to t, and alpha takes its default.
    /// </summary>
    private static SKColor Lerp(SKColor a, SKColor b, float t) =>
        new((byte)(a.Red + (b.Red - a.Red) * t), (byte)(a.Green + (b.Green - a.Green) * t), (byte)(a.Blue + (b.Blue - a.Blue) * t));

    /// <summary>
    /// Traces the mesh points named by idx as one path and closes it back to the first point when
    /// closed is set. idx must not be empty.
    /// </summary>
    private static void Poly(SKCanvas canvas, Face f, int[] idx, bool closed, SKPaint paint)
    {
        using var path = new SKPath();
        path.MoveTo(f.Mesh[idx[0]].X, f.Mesh[idx[0]].Y);
        for (int i = 1; i < idx.Length; i++)
            path.LineTo(f.Mesh[idx[i]].X, f.Mesh[idx[i]].Y);
        if (closed)
            path.Close();
        canvas.DrawPath(path, paint);
    }
}

/// <summary>One detected face: the detector's box, score and five keypoints, the fitted 478-point
/// mesh with its score, the head pose in degrees, the iris distance in pixels and the mesh drift
/// of the last refinement pass, in eye distances.</summary>
public sealed class Face
{
    public SKRect Box { get; init; }
    public float Score { get; init; }
    public SKPoint[] Keypoints { get; init; } = [];
    public Vector3[] Mesh { get; init; } = new Vector3[478];
    public float MeshScore { get; init; }
    public float Yaw { get; init; }
    public float Pitch { get; init; }
    public float Roll { get; init; }
    public float EyeDistance { get; init; }
    public float Drift { get; init; }

    /// <summary>0..1: detector score times mesh score, fading out as the mesh drifts from
    /// 0.03 to 0.1 eye distances between passes.</summary>
    public float Trust => Math.Clamp(Score * MeshScore, 0, 1) * (1 - SkinRetouch.SmoothStep(0.03f, 0.1f, Drift));

    /// <summary>0..1: none below 24 px between the eyes, full from 48 px, where the warp grid
    /// is fine enough to bend the outline without stepping.</summary>
    public float SizeTrust => SkinRetouch.SmoothStep(24, 48, EyeDistance);
}
