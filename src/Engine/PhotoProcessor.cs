/*
 * Loads image files as oriented SkiaSharp bitmaps and develops them with a film look. Decode sends
 * camera raw files to WicDecoder and everything else to a Skia codec, optionally shrinking for
 * previews, and applies the EXIF orientation last. Process then writes into a new output bitmap,
 * in order: color grade, optional portrait pass, sharpening, halation and bloom, grain texture and
 * roughness, vignette and stamps. Heavy passes run in parallel, either as horizontal canvas bands
 * over one pixel buffer or as pointer loops over BGRA rows that assume 4 bytes per pixel in B, G,
 * R, A order. The two grain tiles are cached statically behind one lock and shared by every
 * render.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using RaldaVik.Data;
using SkiaSharp;

namespace RaldaVik.Engine;

/// <summary>
/// Stateless apart from the two cached grain tiles, so every public method can be called from
/// several threads at once.
/// </summary>
public static class PhotoProcessor
{
    /// <summary>
    /// Linear filtering with mipmaps, used wherever an image is drawn smaller than its source.
    /// </summary>
    private static readonly SKSamplingOptions Downscale = new(SKFilterMode.Linear, SKMipmapMode.Linear);
    /// <summary>
    /// Linear filtering without mipmaps, used when the quarter-size glow maps and the grain tile
    /// are stretched up.
    /// </summary>
    private static readonly SKSamplingOptions Upscale = new(SKFilterMode.Linear);
    /// <summary>
    /// Guards both cached grain tiles so that concurrent renders load and resize them only once.
    /// </summary>
    private static readonly object GrainLock = new();
    /// <summary>
    /// Top of the grain slider range. It anchors the upper segment of ComputeGrainSizeValue and
    /// turns grain strength into overlay alpha.
    /// </summary>
    private const float GrainMax = 80f;
    private const float GrainSizeMax = 2.2f;
    private const float GrainSizeMin = 0.5f;
    /// <summary>
    /// Decoded once and then kept for the life of the process; it is never disposed.
    /// </summary>
    private static SKBitmap? _cachedGrainTile;
    private static SKBitmap? _cachedSmallGrain;

    /// <summary>
    /// Piecewise linear map from the grain slider to a grain size. From 0 up to the preset's own
    /// grain it runs from GrainSizeMin to the preset's GrainSize, and from there up to GrainMax it
    /// runs on to GrainSizeMax. Example with preset Grain 20 and GrainSize 1.5: slider 10 gives 0.5
    /// + 0.5 * 1.0 = 1.0, and slider 50 gives 1.5 + 0.5 * 0.7 = 1.85. Values above 80 are not
    /// clamped and keep extrapolating.
    /// </summary>
    public static float ComputeGrainSizeValue(float grainSlider, FilmPreset preset)
    {
        if (grainSlider <= preset.Params.Grain)
        {
            // A preset with Grain 0 has no lower segment to scale along, so any slider value at or
            // below 0 maps to GrainSizeMin.
            float ratio = preset.Params.Grain > 0 ? grainSlider / preset.Params.Grain : 0f;
            return GrainSizeMin + ratio * ((float)preset.Params.GrainSize - GrainSizeMin);
        }

        // A preset whose grain already sits at GrainMax leaves no upper range; extra is forced to
        // 0 to avoid dividing by zero.
        float range = GrainMax - preset.Params.Grain;
        float extra = range > 0f ? (grainSlider - preset.Params.Grain) / range : 0f;
        return (float)preset.Params.GrainSize + extra * (GrainSizeMax - (float)preset.Params.GrainSize);
    }

    /// <summary>
    /// Every bitmap created here is premultiplied BGRA 8888, and the unsafe loops below index bytes
    /// on that layout.
    /// </summary>
    private static SKImageInfo Bgra(int width, int height)
        => new(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);

    /// <summary>Skia wraps the bitmap's pixels in place; no copy.</summary>
    private static SKImage Wrap(SKBitmap bitmap)
        => SKImage.FromPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes);

    /// <summary>Draws a whole bitmap at the origin through a zero-copy image wrapper.</summary>
    private static void DrawWithoutCopy(SKCanvas canvas, SKBitmap bitmap)
    {
        using var image = Wrap(bitmap);
        canvas.DrawImage(image, 0, 0, null);
    }

    /// <summary>Renders into horizontal bands in parallel, each through its own surface over the
    /// shared pixels; small bitmaps are drawn on a single canvas.</summary>
    private static void DrawParallel(SKBitmap target, Action<SKCanvas> draw)
    {
        // The drawing callback is invoked concurrently from several threads on different canvases,
        // so whatever it captures, such as a paint or an image, is shared between them.
        int w = target.Width;
        int h = target.Height;
        int stride = target.RowBytes;
        // Each band gets at least 64 rows. A 1000-row bitmap on 8 cores gives min(8, 15) = 8
        // bands, and fewer than 2 bands means drawing on one canvas.
        int bands = Math.Min(Environment.ProcessorCount, h / 64);
        if (bands < 2 || !PixelRows.ShouldParallelize(w, h))
        {
            using var canvas = new SKCanvas(target);
            draw(canvas);
            return;
        }

        nint basePtr = target.GetPixels();
        Parallel.For(0, bands, band =>
        {
            // Band limits are computed in long so that h * band cannot overflow. With h = 1000 and
            // 8 bands, band 3 covers rows 375 to 499, and consecutive bands share their edges
            // exactly.
            int y0 = (int)((long)h * band / bands);
            int y1 = (int)((long)h * (band + 1) / bands);
            // The surface borrows the band's slice of the target's pixels through the shared
            // stride, so whatever it draws lands directly in the target.
            using var surface = SKSurface.Create(Bgra(w, y1 - y0), basePtr + y0 * stride, stride);
            // Shifting up by y0 lets the callback draw in full-image coordinates while the surface
            // clips to its own rows.
            surface.Canvas.Translate(0f, -y0);
            draw(surface.Canvas);
        });
    }

    /// <summary>Full-size load with the EXIF orientation applied.</summary>
    public static SKBitmap? LoadOrientedBitmap(string filePath)
        => Decode(filePath, null, out _, out _);

    /// <summary>Decodes an oriented bitmap whose long edge is capped at <paramref name="maxLongEdge"/>:
    /// the codec decodes at the smallest 1/8 step that still covers the edge, then the result is
    /// resized down. The full oriented dimensions are returned.</summary>
    public static SKBitmap? LoadPreviewBitmap(string filePath, int maxLongEdge,
                                              out int fullWidth, out int fullHeight)
        => Decode(filePath, maxLongEdge, out fullWidth, out fullHeight);

    /// <summary>maxLongEdge caps (and targets) the decode; null decodes at full size.</summary>
    private static SKBitmap? Decode(string filePath, int? maxLongEdge,
                                    out int fullWidth, out int fullHeight)
    {
        // Camera raw files skip Skia entirely, and WicDecoder is also the fallback when Skia
        // cannot open a codec for the file.
        if (WicDecoder.IsCameraRaw(filePath))
            return WicDecoder.Decode(filePath, maxLongEdge, out fullWidth, out fullHeight);

        using var stream = File.OpenRead(filePath);
        using SKCodec? codec = SKCodec.Create(stream);
        if (codec == null)
            return WicDecoder.Decode(filePath, maxLongEdge, out fullWidth, out fullHeight);

        // The reported full dimensions are those after orientation at the original resolution,
        // even when a smaller preview is decoded.
        bool swapsAxes = SwapsAxes(codec.EncodedOrigin);
        fullWidth = swapsAxes ? codec.Info.Height : codec.Info.Width;
        fullHeight = swapsAxes ? codec.Info.Width : codec.Info.Height;

        SKSizeI target = new(codec.Info.Width, codec.Info.Height);
        if (maxLongEdge.HasValue && Math.Max(target.Width, target.Height) > maxLongEdge.Value)
        {
            // Tries scales 1/8, 2/8 and so on as the codec reports them, and keeps the first whose
            // long edge reaches the cap. Example: 6000x4000 with a cap of 1600 yields 750 at 1/8,
            // 1500 at 2/8 and 2250 at 3/8, so 2250x1500 is decoded.
            for (int n = 1; n <= 8; n++)
            {
                SKSizeI scaled = codec.GetScaledDimensions(n / 8f);
                if (Math.Max(scaled.Width, scaled.Height) >= maxLongEdge.Value)
                {
                    target = scaled;
                    break;
                }
            }
        }

        // The codec decodes straight into a BGRA bitmap of the chosen size, doing the coarse
        // scaling itself.
        SKBitmap decoded = new(Bgra(target.Width, target.Height));
        SKCodecResult result = codec.GetPixels(decoded.Info, decoded.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields whatever rows were
        // decoded. Any other failure frees the bitmap and returns null.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            decoded.Dispose();
            return null;
        }

        int longEdge = Math.Max(decoded.Width, decoded.Height);
        // Brings the coarse decode down to the exact cap. In the 2250x1500 example, scale = 1600 /
        // 2250 gives 1600x1067.
        if (maxLongEdge.HasValue && longEdge > maxLongEdge.Value)
        {
            float scale = (float)maxLongEdge.Value / longEdge;
            SKBitmap resized = decoded.Resize(
                Bgra(Math.Max(1, (int)MathF.Round(decoded.Width * scale)),
                     Math.Max(1, (int)MathF.Round(decoded.Height * scale))),
                Downscale);
            decoded.Dispose();
            decoded = resized;
        }

        // Orientation runs last so that it works on the already reduced bitmap. Unrotated images
        // are returned as decoded without a further copy.
        if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft)
            return decoded;
        SKBitmap oriented = ApplyOrigin(decoded, codec.EncodedOrigin);
        decoded.Dispose();
        return oriented;
    }

    /// <summary>
    /// These four EXIF origins include a quarter turn, so the displayed width and height are the
    /// stored height and width.
    /// </summary>
    private static bool SwapsAxes(SKEncodedOrigin origin) => origin is
        SKEncodedOrigin.LeftTop or
        SKEncodedOrigin.RightTop or
        SKEncodedOrigin.RightBottom or
        SKEncodedOrigin.LeftBottom;

    /// <summary>
    /// Always returns a new bitmap of exactly width x height.
    /// </summary>
    public static SKBitmap CreateThumbnail(SKBitmap source, int width, int height, SKRect? crop = null)
    {
        SKBitmap thumbnail = new(Bgra(width, height));
        SKRect sourceRect;
        // A crop is used as given, in source pixel coordinates, only when it is more than one
        // pixel in both directions. Anything else falls back to a centered cover crop.
        if (crop is { Width: > 1f, Height: > 1f } givenCrop)
        {
            sourceRect = givenCrop;
        }
        else
        {
            // Scales so the thumbnail is covered, then centers the matching source window.
            // Example: a 4000x3000 source into 200x200 gives fill 0.0667 and a 3000x3000 window at
            // left 500, top 0.
            float fill = Math.Max((float)width / source.Width, (float)height / source.Height);
            float cropWidth = width / fill;
            float cropHeight = height / fill;
            float left = (source.Width - cropWidth) / 2f;
            float top = (source.Height - cropHeight) / 2f;
            sourceRect = new SKRect(left, top, left + cropWidth, top + cropHeight);
        }

        using var canvas = new SKCanvas(thumbnail);
        using var image = Wrap(source);
        // Src blending replaces the fresh bitmap's pixels instead of compositing onto them.
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        canvas.DrawImage(image, sourceRect, new SKRect(0, 0, width, height), Downscale, paint);
        return thumbnail;
    }

    public static SKBitmap CreateFitted(SKBitmap source, int maxEdge)
    {
        // The scale is capped at 1, so images already within maxEdge are copied at their own size
        // and never enlarged. Example: 3000x2000 with maxEdge 1000 becomes 1000x667.
        float scale = Math.Min(1f, (float)maxEdge / Math.Max(source.Width, source.Height));
        return source.Resize(
            Bgra(Math.Max(1, (int)MathF.Round(source.Width * scale)),
                 Math.Max(1, (int)MathF.Round(source.Height * scale))),
            Downscale)!;
    }

    /// <summary>
    /// Always returns a new bitmap owned by the caller, even for a zero turn.
    /// </summary>
    public static SKBitmap RotateBitmap(SKBitmap src, int degrees)
    {
        // Normalizes any angle, including negative ones, into 0 to 359, so -90 becomes 270.
        int norm = ((degrees % 360) + 360) % 360;
        if (norm == 0)
            return src.Copy();

        // Width and height swap only for quarter turns. Any other angle keeps the source size, and
        // the rotated corners fall outside the canvas.
        bool swap = norm is 90 or 270;
        int newW = swap ? src.Height : src.Width;
        int newH = swap ? src.Width : src.Height;

        SKBitmap dst = new(new SKImageInfo(newW, newH, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        // Rotates about the centre: the centre of the destination becomes the origin, the turn is
        // applied, and the source is offset by half its own size.
        canvas.Translate(newW / 2f, newH / 2f);
        canvas.RotateDegrees(norm);
        canvas.Translate(-src.Width / 2f, -src.Height / 2f);
        DrawWithoutCopy(canvas, src);
        return dst;
    }

    /// <summary>
    /// Redraws src so that it appears upright for its EXIF origin, into a new bitmap the caller
    /// owns. The caller still owns and disposes src.
    /// </summary>
    private static SKBitmap ApplyOrigin(SKBitmap src, SKEncodedOrigin origin)
    {
        // Unrotated origins still get a copy, so the return value is always a new bitmap.
        if (origin is SKEncodedOrigin.TopLeft or SKEncodedOrigin.Default)
            return src.Copy();

        bool swap = SwapsAxes(origin);
        int w = swap ? src.Height : src.Width;
        int h = swap ? src.Width : src.Height;
        SKBitmap dst = new(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                // Mirror across the vertical centre line.
                canvas.Scale(-1f, 1f, w / 2f, h / 2f);
                break;
            case SKEncodedOrigin.BottomRight:
                // Half turn about the centre.
                canvas.RotateDegrees(180f, w / 2f, h / 2f);
                break;
            case SKEncodedOrigin.BottomLeft:
                // Mirror across the horizontal centre line.
                canvas.Scale(1f, -1f, w / 2f, h / 2f);
                break;
            // Transpose: a quarter turn about the centre combined with a vertical flip, drawn here
            // because its centring differs from the cases that fall through.
            case SKEncodedOrigin.LeftTop:
                canvas.Translate(w / 2f, h / 2f);
                canvas.RotateDegrees(90);
                canvas.Scale(1f, -1f);
                canvas.Translate(-src.Width / 2f, -src.Height / 2f);
                DrawWithoutCopy(canvas, src);
                return dst;
            case SKEncodedOrigin.RightTop:
                // Quarter turn clockwise: source point (x, y) lands at (w - y, x), so the source's
                // top-left corner ends up at the top-right.
                canvas.Translate(w, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                // Transverse: a three-quarter turn with a flip, also centred and drawn inline.
                canvas.Translate(w / 2f, h / 2f);
                canvas.RotateDegrees(270);
                canvas.Scale(1f, -1f);
                canvas.Translate(-src.Width / 2f, -src.Height / 2f);
                DrawWithoutCopy(canvas, src);
                return dst;
            case SKEncodedOrigin.LeftBottom:
                // Quarter turn counter-clockwise: (x, y) lands at (y, h - x).
                canvas.Translate(0, h);
                canvas.RotateDegrees(270);
                break;
        }

        DrawWithoutCopy(canvas, src);
        return dst;
    }

    /// <summary>
    /// target must match the source size, because the matrix pass draws the source at the origin
    /// with Src blending and so overwrites every target pixel.
    /// </summary>
    private static void ApplyColorGrade(SKBitmap source, SKBitmap target,
                                        FilmPreset preset, AdjustmentState adj)
    {
        // Preset and user adjustments are merged into one color matrix, which Skia applies in a
        // single draw across parallel bands.
        float[] combined = FilmColorMatrix.BuildCombinedMatrix(preset, adj);
        using var filter = SKColorFilter.CreateColorMatrix(FilmColorMatrix.ToSkiaMatrix(combined));
        using var paint = new SKPaint { ColorFilter = filter, BlendMode = SKBlendMode.Src };
        // The wrapping image lives only for the matrix draw, so the in-place passes below work on
        // plain pixels.
        using (var image = Wrap(source))
            DrawParallel(target, canvas => canvas.DrawImage(image, 0, 0, paint));

        // Original presets receive the matrix only; the tone curve and the skin-tone lookup are
        // skipped for them.
        if (preset.IsOriginal)
            return;

        ToneCurve.ApplyInPlace(target, (float)preset.Params.FilmContrast, (float)preset.Params.RollOff);

        if (preset.Params.SkinToneEnhance)
            ColorScienceLut.ApplyInPlace(target);
    }

    /// <summary>Renders the color grade, the optional portrait pass and the vignette onto
    /// <paramref name="target"/> (same size as the source).</summary>
    public static void RenderColorPreview(SKBitmap source, SKBitmap target,
                                          FilmPreset preset, AdjustmentState adj,
                                          IPortraitPass? portrait = null)
    {
        // Unlike Process, the portrait pass runs whenever one is supplied, without checking
        // adj.HasPortrait.
        ApplyColorGrade(source, target, preset, adj);
        if (portrait != null)
            portrait.Apply(target, adj, null);
        // Vignette strengths of 0.01 and below are treated as off.
        if (adj.Vignette > 0.01f)
            DrawVignette(target, adj.Vignette);
    }

    /// <summary>Picks, from a 9x9 grid of candidate windows of the given size, the one with the
    /// highest luma standard deviation plus a bonus for a mix of bright and darker pixels.
    /// Sampled every fifth pixel.</summary>
    public static unsafe SKRectI FindDetailRegion(SKBitmap source, int width, int height)
    {
        // The window is clamped to the source, so the grid spacing below is never negative.
        width = Math.Min(width, source.Width);
        height = Math.Min(height, source.Height);
        SKRectI best = new(0, 0, width, height);
        double highestScore = -1;
        byte* pixels = (byte*)source.GetPixels();

        for (int row = 0; row < 9; row++)
        {
            for (int col = 0; col < 9; col++)
            {
                // Window origins step through eighths of the slack. Example: 4000 wide with a
                // 1000-wide window leaves 3000 of slack, so column 4 starts at x = 1500.
                int left = (source.Width - width) * col / 8;
                int top = (source.Height - height) * row / 8;
                double sum = 0, sumSq = 0;
                int count = 0, brightCount = 0;

                for (int y = top; y < top + height; y += 5)
                {
                    byte* p = pixels + (long)y * source.RowBytes;
                    for (int x = left; x < left + width; x += 5)
                    {
                        byte* px = p + x * 4;
                        // Rec.601 luma (B, G, R order in memory).
                        int luma = (px[2] * 299 + px[1] * 587 + px[0] * 114) / 1000;
                        sum += luma;
                        sumSq += luma * luma;
                        if (luma > 190) brightCount++;
                        count++;
                    }
                }

                double mean = sum / count;
                double stddev = Math.Sqrt(Math.Max(0, sumSq / count - mean * mean));
                double brightRatio = (double)brightCount / count;
                // The bright bonus peaks at 20 when half of the samples exceed 190 and is 0 when
                // none or all do, favouring windows with highlights next to darker detail.
                double score = stddev + 80.0 * brightRatio * (1.0 - brightRatio);

                // The comparison is strict, so on a tie the earliest window in row-major order
                // wins.
                if (score > highestScore)
                {
                    highestScore = score;
                    best = SKRectI.Create(left, top, width, height);
                }
            }
        }

        return best;
    }

    public static bool HasAnalogEffects(FilmPreset preset)
        => preset.Params.Grain > 0
        || preset.Params.Halation > 0
        || preset.Params.Bloom > 0
        || Math.Abs(preset.Params.Sharpness) > 0.001;

    /// <summary>Builds the 4-channel histogram from a rendered (oriented) bitmap. Samples every
    /// Nth pixel so cost stays flat regardless of resolution. Rows are walked by
    /// SKBitmap.RowBytes.</summary>
    public static unsafe HistogramData ComputeHistogram(SKBitmap rendered)
    {
        // Aims at about 400 samples along the long edge. Example: 6000x4000 gives step 15, or
        // about 400x267 samples.
        int sampleStep = Math.Max(1, Math.Max(rendered.Width, rendered.Height) / 400);
        int[] redBins = new int[256], greenBins = new int[256], blueBins = new int[256], lumaBins = new int[256];

        byte* basePtr = (byte*)rendered.GetPixels();
        for (int y = 0; y < rendered.Height; y += sampleStep)
        {
            byte* row = basePtr + (long)y * rendered.RowBytes;
            for (int x = 0; x < rendered.Width; x += sampleStep)
            {
                byte* p = row + x * 4;
                blueBins[p[0]]++;
                greenBins[p[1]]++;
                redBins[p[2]]++;
                // The integer Rec.601 weights sum to 1000, so the bin index never exceeds 255.
                lumaBins[(p[2] * 299 + p[1] * 587 + p[0] * 114) / 1000]++;
            }
        }
        return new HistogramData(redBins, greenBins, blueBins, lumaBins);
    }

    /// <summary>
    /// With no staleness callback Process never returns null, which is why the result is marked
    /// non-null. Grain uses the shared Random and full-strength roughness.
    /// </summary>
    public static SKBitmap ProcessPhoto(SKBitmap oriented, FilmPreset preset, AdjustmentState adj,
                                        bool analogMode, StampSettings stamps,
                                        Action<DevelopStep>? report = null, IPortraitPass? portrait = null)
        => Process(oriented, preset, adj, analogMode, stamps, report, null, Random.Shared, 1f, portrait)!;

    /// <summary>Analog development on a bitmap already scaled to the preview edge, with the grain
    /// roughness scaled by <paramref name="previewScale"/> and a fixed random seed. Halation and
    /// bloom run their source at quarter size and are screened at full size. Returns null when
    /// <paramref name="isStale"/> turns true mid-render.</summary>
    public static SKBitmap? RenderAnalogPreview(SKBitmap source, FilmPreset preset, AdjustmentState adj,
                                                float previewScale, Func<bool> isStale,
                                                IPortraitPass? portrait = null)
        => Process(source, preset, adj, true, new StampSettings(false, false, false, false, false, "", false, null, 0xFFFF8C00u),
                   null, isStale, new Random(35), Math.Clamp(previewScale, 0.05f, 1f), portrait);

    /// <summary>
    /// Runs the development steps in a fixed order on a new bitmap, checks isStale after each
    /// costly step, and hands the output to the caller only on success.
    /// </summary>
    private static SKBitmap? Process(SKBitmap oriented, FilmPreset preset, AdjustmentState adj,
                                     bool analogMode, StampSettings stamps,
                                     Action<DevelopStep>? report, Func<bool>? isStale,
                                     Random random, float noiseScale, IPortraitPass? portrait)
    {
        SKBitmap output = new(Bgra(oriented.Width, oriented.Height));
        // Any early return or exception leaves ok false, so the finally block disposes the
        // half-rendered output.
        bool ok = false;
        try
        {
            ApplyColorGrade(oriented, output, preset, adj);
            if (report != null)
                DevelopLog.ReportColor(report, preset, adj);

            if (isStale?.Invoke() == true)
                return null;

            if (portrait != null && adj.HasPortrait)
            {
                portrait.Apply(output, adj, report);
                if (isStale?.Invoke() == true)
                    return null;
            }

            // Clean mode forces the analog strength to 0, which turns off sharpening, glow, grain
            // and roughness below.
            float analogStrength = analogMode ? Math.Clamp(adj.AnalogAmount, 0f, 1f) : 0f;

            if (analogStrength > 0f && Math.Abs(preset.Params.Sharpness) > 0.001)
            {
                ApplySharpness(output, (float)preset.Params.Sharpness, analogStrength);
                if (isStale?.Invoke() == true)
                    return null;
            }
            if (analogStrength > 0f && report != null)
                report(DevelopLog.Effect("Sharpness", Math.Clamp(preset.Params.Sharpness, -1.0, 1.0), analogStrength));

            // Example: Halation 25 with AnalogAmount 0.8 gives 25 / 50 * 0.8 = 0.4 screen
            // intensity.
            float halationIntensity = preset.Params.Halation / 50f * analogStrength;
            float bloomIntensity = preset.Params.Bloom / 50f * analogStrength;
            if (halationIntensity > 0f || bloomIntensity > 0f)
            {
                ApplyHalationAndBloom(output, halationIntensity, bloomIntensity);
                if (isStale?.Invoke() == true)
                    return null;
            }
            if (analogStrength > 0f)
            {
                if (report != null) report(DevelopLog.Effect("Halation", preset.Params.Halation, analogStrength));
                if (report != null) report(DevelopLog.Effect("Bloom", preset.Params.Bloom, analogStrength));
            }

            // Example: Grain 40 at strength 0.5 gives 20, which becomes an overlay alpha of 20 /
            // 80 * 255 = 63.
            float grainStrength = preset.Params.Grain * analogStrength;
            if (grainStrength > 0f)
            {
                // Passing the preset's own grain as the slider value returns exactly the preset's
                // GrainSize whenever its grain is positive.
                ApplyFilmGrainTexture(output, grainStrength,
                    ComputeGrainSizeValue(preset.Params.Grain, preset), random);
                if (isStale?.Invoke() == true)
                    return null;
                // Roughness noise is added only when grain is active, and after the texture
                // overlay.
                if (preset.Params.GrainRoughness > 0)
                    ApplyGrainRoughnessInPlace(output, preset.Params.GrainRoughness, random, noiseScale, analogStrength);
            }
            // Effect lines are reported whenever analog strength is positive, even for effects
            // whose preset value is 0.
            if (analogStrength > 0f)
            {
                if (report != null) report(DevelopLog.Effect("Grain", preset.Params.Grain, analogStrength));
            }
            else if (report != null)
                report(DevelopStep.Off("Grain & glow", analogMode ? "amount 0%" : "off in Clean"));

            if (adj.Vignette > 0.01f)
                DrawVignette(output, adj.Vignette);
            if (report != null)
                report(adj.Vignette > 0.01f
                    ? new DevelopStep("Vignette", $"{adj.Vignette * 100f:0}", DevelopStepState.Done)
                    : DevelopStep.Off("Vignette", "off"));

            // TimeEnabled is not part of this test; the time only appears inside the date stamp.
            if (stamps.DateEnabled || stamps.PresetEnabled || stamps.RaldaVikEnabled
                || stamps.CustomTextEnabled || stamps.LogoEnabled)
            {
                // Stamps are drawn last, so no grain, glow or vignette is applied over them.
                DrawStamps(output, stamps, preset.DisplayName);
                if (report != null)
                    report(new DevelopStep("Stamp", DevelopLog.DescribeStamps(stamps), DevelopStepState.Done));
            }
            else if (report != null)
                report(DevelopStep.Off("Stamp", "off"));

            ok = true;
            return output;
        }
        finally
        {
            if (!ok)
                output.Dispose();
        }
    }

    private static void DrawVignette(SKBitmap target, float strength)
    {
        int w = target.Width;
        int h = target.Height;
        float cx = w / 2f;
        float cy = h / 2f;
        // The gradient reaches its full darkness at the corners, which lie half the diagonal from
        // the centre.
        float radius = MathF.Sqrt(cx * cx + cy * cy);
        // Example: strength 0.5 gives an edge alpha of 104. Strengths from about 1.22 upward clamp
        // to 255.
        byte alpha = (byte)Math.Clamp((int)(strength * 0.82f * 255f), 0, 255);

        using var shader = SKShader.CreateRadialGradient(
            new SKPoint(cx, cy), radius,
            new[] { SKColors.Transparent, new SKColor(0, 0, 0, alpha) },
            new[] { 0f, 1f },
            SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader };
        // Default source-over blending lays the gradient over the image, darkening towards the
        // corners and leaving the centre unchanged.
        DrawParallel(target, canvas => canvas.DrawRect(0, 0, w, h, paint));
    }

    /// <summary>Two-pass box blur (running totals, O(1) per pixel at any radius), rows parallel
    /// and columns tiled 64 wide. Clamp-to-edge throughout.</summary>
    private static unsafe SKBitmap StackBlur(SKBitmap src, int radius)
    {
        // The radius is clamped to 1 to 254, which keeps each window sum well inside int, at most
        // 255 * 509 per channel.
        int r = Math.Clamp(radius, 1, 254);
        int w = src.Width, h = src.Height;
        int divisor = 2 * r + 1;
        float invDiv = 1f / divisor;
        // Blurs a copy, so src is left untouched and the caller owns the returned bitmap.
        SKBitmap dst = src.Copy();
        int rowBytes = dst.RowBytes;
        nint basePtr = dst.GetPixels();

        // Pass 1 — horizontal, one row per work item.
        Parallel.For(0, h, y =>
        {
            // Each row reads from its own pixels and writes to a private temp buffer, so rows are
            // independent and the sliding sums see unmodified input.
            byte* row = (byte*)basePtr + y * rowBytes;
            byte[] temp = new byte[w * 4];
            int rs = 0, gs = 0, bs = 0;
            // Primes the window around x = 0, repeating edge pixels. With r = 2 the indices read
            // are 0, 0, 0, 1, 2.
            for (int k = -r; k <= r; k++)
            {
                int o = Math.Clamp(k, 0, w - 1) * 4;
                bs += row[o]; gs += row[o + 1]; rs += row[o + 2];
            }
            for (int x = 0; x < w; x++)
            {
                int o = x * 4;
                temp[o] = (byte)Math.Clamp((int)(bs * invDiv + 0.5f), 0, 255);
                temp[o + 1] = (byte)Math.Clamp((int)(gs * invDiv + 0.5f), 0, 255);
                temp[o + 2] = (byte)Math.Clamp((int)(rs * invDiv + 0.5f), 0, 255);
                // Alpha is forced opaque, so the blurred result is always fully opaque.
                temp[o + 3] = 255;
                // After writing x, the window slides right by dropping pixel x - r and adding
                // pixel x + r + 1, both clamped to the row ends.
                int leave = Math.Max(x - r, 0) * 4, enter = Math.Min(x + r + 1, w - 1) * 4;
                bs += row[enter] - row[leave];
                gs += row[enter + 1] - row[leave + 1];
                rs += row[enter + 2] - row[leave + 2];
            }
            fixed (byte* t = temp)
                Buffer.MemoryCopy(t, row, rowBytes, w * 4);
        });

        // Pass 2 — vertical, 64-column tiles.
        int tiles = (w + 64 - 1) / 64;
        // Tiles cover disjoint column ranges, so tiles running in parallel never touch each
        // other's bytes.
        Parallel.For(0, tiles, tile =>
        {
            int x0 = tile * 64, tw = Math.Min(w, x0 + 64) - x0;
            int stride = tw * 4;
            byte* colPtr = (byte*)basePtr + x0 * 4;
            // Output goes to a scratch tile and is copied back after the whole pass: writing in
            // place would clobber rows the incremental update still reads.
            byte[] outBuf = ArrayPool<byte>.Shared.Rent(stride * h);
            // At most 64 pixels, or 256 ints, which keeps the stack allocation small. The sums
            // cover all four bytes, and opaque alpha averages back to 255.
            Span<int> sum = stackalloc int[stride];
            sum.Clear();
            for (int k = -r; k <= r; k++)
            {
                byte* row = (byte*)((nint)colPtr + (nint)((long)Math.Clamp(k, 0, h - 1) * rowBytes));
                for (int i = 0; i < stride; i++) sum[i] += row[i];
            }
            fixed (byte* outPixels = outBuf)
            {
                for (int y = 0; y < h; y++)
                {
                    byte* outRow = (byte*)((nint)outPixels + (nint)((long)y * stride));
                    byte* leaveRow = (byte*)((nint)colPtr + (nint)((long)Math.Max(y - r, 0) * rowBytes));
                    byte* enterRow = (byte*)((nint)colPtr + (nint)((long)Math.Min(y + r + 1, h - 1) * rowBytes));
                    for (int i = 0; i < stride; i++)
                    {
                        outRow[i] = (byte)Math.Min((int)(sum[i] * invDiv + 0.5f), 255);
                        sum[i] += enterRow[i] - leaveRow[i];
                    }
                }
                // Copy-back runs after the whole tile has been computed.
                for (int y = 0; y < h; y++)
                    Buffer.MemoryCopy(outPixels + (long)y * stride, colPtr + (long)y * rowBytes, stride, stride);
            }
            ArrayPool<byte>.Shared.Return(outBuf);
        });
        return dst;
    }

    /// <summary>Unsharp mask against a box blur whose radius scales with image size; a negative
    /// strength blends towards the blur and softens instead.</summary>
    private static unsafe void ApplySharpness(SKBitmap src, float strength, float amount)
    {
        float s = Math.Clamp(strength, -1f, 1f);
        if (MathF.Abs(s) < 0.0001f) return;
        // The blur radius grows with the long edge relative to 2000 pixels, clamped to 0.25x to
        // 4x. Example: a 4000-pixel image with s = 0.5 gives r = round(2 * 2) = 4.
        float sizeScale = Math.Clamp(Math.Max(src.Width, src.Height) / 2000f, 0.25f, 4f);
        // Softening uses a wider radius range than sharpening. With s = -0.5 on the same image, r
        // = round(2.5 * 2) = 5.
        int r = s >= 0
            ? Math.Clamp((int)MathF.Round((1f + s * 2f) * sizeScale), 1, 12)
            : Math.Clamp((int)MathF.Round((1f + (-s) * 3f) * sizeScale), 1, 16);
        using var blurred = StackBlur(src, r);
        // Analog strength scales only the blend amount, not the radius, which depends on the
        // preset strength alone.
        s *= amount;
        int w = src.Width, h = src.Height;
        int sStride = src.RowBytes, bStride = blurred.RowBytes;
        nint sPtr = src.GetPixels(), bPtr = blurred.GetPixels();
        Parallel.For(0, h, y =>
        {
            byte* sRow = (byte*)sPtr + y * sStride;
            byte* bRow = (byte*)bPtr + y * bStride;
            for (int x = 0; x < w; x++)
            {
                int o = x * 4;
                // value + s * (value - blur): a positive s widens the gap from the local average,
                // and s = -1 lands exactly on the blur. Alpha is left unchanged.
                sRow[o] = (byte)Math.Clamp((int)MathF.Round(sRow[o] + s * (sRow[o] - bRow[o])), 0, 255);
                sRow[o + 1] = (byte)Math.Clamp((int)MathF.Round(sRow[o + 1] + s * (sRow[o + 1] - bRow[o + 1])), 0, 255);
                sRow[o + 2] = (byte)Math.Clamp((int)MathF.Round(sRow[o + 2] + s * (sRow[o + 2] - bRow[o + 2])), 0, 255);
            }
        });
    }

    private static void ApplyHalationAndBloom(SKBitmap src, float halationIntensity, float bloomIntensity,
                                              int halationThreshold = 180, int halationSoftZone = 20,
                                              int bloomThreshold = 200, int bloomSoftZone = 25,
                                              int blurRadius = 22)
    {
        bool doHalation = halationIntensity > 0f;
        bool doBloom = bloomIntensity > 0f;
        if (!doHalation && !doBloom)
            return;

        int w = src.Width, h = src.Height;
        // Thresholding and blurring run at quarter size; the glow is screened back at full size.
        const int scaleDivisor = 4;
        // Example: a 6000-pixel long edge gives sizeScale 2 and r = 44, applied at quarter size,
        // so the glow spreads about four times as far in the full image.
        float sizeScale = Math.Clamp(Math.Max(w, h) / 3000f, 0.25f, 4f);
        int r = Math.Clamp((int)MathF.Round(blurRadius * sizeScale), 1, 150);
        int dw = Math.Max(1, w / scaleDivisor), dh = Math.Max(1, h / scaleDivisor);

        using var quarter = new SKBitmap(Bgra(dw, dh));
        using (var srcImage = Wrap(src))
        using (var srcPaint = new SKPaint())
        {
            srcPaint.BlendMode = SKBlendMode.Src;
            // The bands draw one shared wrapped image and paint, which DrawParallel uses from
            // several threads.
            DrawParallel(quarter, canvas =>
                canvas.DrawImage(srcImage, new SKRect(0, 0, w, h), new SKRect(0, 0, dw, dh), Downscale, srcPaint));
        }

        SKBitmap? halDst = doHalation ? new SKBitmap(new SKImageInfo(dw, dh, SKColorType.Bgra8888, SKAlphaType.Premul)) : null;
        SKBitmap? bloomDst = doBloom ? new SKBitmap(new SKImageInfo(dw, dh, SKColorType.Bgra8888, SKAlphaType.Premul)) : null;

        // Threshold maps span dw x dh.
        int hSoftStart = Math.Max(0, halationThreshold - Math.Clamp(halationSoftZone, 0, 80));
        // Math.Max keeps the divisor at least 1 when the soft zone is 0.
        float hInv = 1f / Math.Max(1, halationThreshold - hSoftStart);
        int bSoftStart = Math.Max(0, bloomThreshold - Math.Clamp(bloomSoftZone, 0, 80));
        float bInv = 1f / Math.Max(1, bloomThreshold - bSoftStart);
        float bHardInv = 1f / Math.Max(1, 255 - bloomThreshold);

        unsafe
        {
            int sStride = quarter.RowBytes;
            nint sPtr = quarter.GetPixels();
            nint hPtr = halDst != null ? halDst.GetPixels() : nint.Zero;
            nint bPtr = bloomDst != null ? bloomDst.GetPixels() : nint.Zero;
            int hStride = halDst?.RowBytes ?? 0;
            int bStride = bloomDst?.RowBytes ?? 0;

            Parallel.For(0, dh, y =>
            {
                byte* row = (byte*)(sPtr + y * sStride);
                byte* hRow = doHalation ? (byte*)(hPtr + y * hStride) : null;
                byte* bRow = doBloom ? (byte*)(bPtr + y * bStride) : null;
                for (int x = 0; x < dw; x++)
                {
                    int o = x * 4;
                    int b = row[o], g = row[o + 1], rch = row[o + 2];
                    // Integer Rec.709 weights out of 256, so luma peaks at 254 for pure white.
                    int lum = (54 * rch + 183 * g + 18 * b) >> 8;

                    if (hRow != null)
                    {
                        // Pixels below the soft start become black, which the screen blend later
                        // leaves unchanged.
                        if (lum < hSoftStart)
                        { hRow[o] = 0; hRow[o + 1] = 0; hRow[o + 2] = 0; hRow[o + 3] = 255; }
                        else if (lum < halationThreshold)
                        {
                            // Quadratic ease within the soft zone. At luma 170, tt = 0.5 and e =
                            // 0.25, so the pixel moves a quarter of the way towards the halation
                            // red (R 255, G 34, B 0).
                            float tt = (lum - hSoftStart) * hInv;
                            float e = tt * tt;
                            hRow[o] = (byte)Math.Clamp((int)MathF.Round(b + e * (0 - b)), 0, 255);
                            hRow[o + 1] = (byte)Math.Clamp((int)MathF.Round(g + e * (34 - g)), 0, 255);
                            hRow[o + 2] = (byte)Math.Clamp((int)MathF.Round(rch + e * (255 - rch)), 0, 255);
                            hRow[o + 3] = 255;
                        }
                        else
                        {
                            // At and above the threshold the map is pure halation red, independent
                            // of the pixel's own colour.
                            hRow[o] = 0;
                            hRow[o + 1] = 34;
                            hRow[o + 2] = 255;
                            hRow[o + 3] = 255;
                        }
                    }

                    if (bRow != null)
                    {
                        if (lum < bSoftStart)
                        { bRow[o] = 0; bRow[o + 1] = 0; bRow[o + 2] = 0; bRow[o + 3] = 255; }
                        else if (lum < bloomThreshold)
                        {
                            float tt = (lum - bSoftStart) * bInv;
                            float e = tt * tt;
                            // Bloom blends towards a near-white with the blue byte at 245.
                            bRow[o] = (byte)Math.Clamp((int)MathF.Round(b + e * (245 - b)), 0, 255);
                            bRow[o + 1] = (byte)Math.Clamp((int)MathF.Round(g + e * (255 - g)), 0, 255);
                            bRow[o + 2] = (byte)Math.Clamp((int)MathF.Round(rch + e * (255 - rch)), 0, 255);
                            bRow[o + 3] = 255;
                        }
                        else
                        {
                            // Above the threshold the pull rises linearly with brightness. Since
                            // luma tops out at 254, st reaches at most 54 / 55.
                            float st = (lum - bloomThreshold) * bHardInv;
                            bRow[o] = (byte)Math.Clamp((int)MathF.Round(b + st * (245 - b)), 0, 255);
                            bRow[o + 1] = (byte)Math.Clamp((int)MathF.Round(g + st * (255 - g)), 0, 255);
                            bRow[o + 2] = (byte)Math.Clamp((int)MathF.Round(rch + st * (255 - rch)), 0, 255);
                            bRow[o + 3] = 255;
                        }
                    }
                }
            });
        }

        SKRect dstRect = new(0, 0, w, h);
        if (halDst != null)
        {
            // The halation blur is capped at radius 80 and the bloom blur at 100. Each quarter map
            // is freed as soon as its blurred copy exists.
            using var glow = StackBlur(halDst, Math.Clamp(r, 1, 80));
            halDst.Dispose();
            using var glowImg = Wrap(glow);
            using var glowPaint = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)MathF.Round(Math.Clamp(halationIntensity, 0f, 1f) * 255f)),
                BlendMode = SKBlendMode.Screen
            };
            // Screen can only brighten. The quarter-size glow is stretched back over the full
            // rectangle with linear sampling.
            DrawParallel(src, canvas => canvas.DrawImage(glowImg, dstRect, Upscale, glowPaint));
        }

        // Both glow maps come from the same quarter image taken before the halation was added, so
        // bloom never picks up the halation glow.
        if (bloomDst != null)
        {
            using var glow = StackBlur(bloomDst, Math.Clamp(r, 1, 100));
            bloomDst.Dispose();
            using var glowImg = Wrap(glow);
            using var glowPaint = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)MathF.Round(Math.Clamp(bloomIntensity, 0f, 1f) * 255f)),
                BlendMode = SKBlendMode.Screen
            };
            DrawParallel(src, canvas => canvas.DrawImage(glowImg, dstRect, Upscale, glowPaint));
        }
    }

    /// <summary>
    /// Loads the grain texture next to the executable on first use and shares it afterwards. If the
    /// file is missing, nothing is cached and the check repeats on the next call.
    /// </summary>
    private static SKBitmap? GetGrainTile()
    {
        lock (GrainLock)
        {
            if (_cachedGrainTile != null)
                return _cachedGrainTile;
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "film_grain.jpg");
            if (!File.Exists(path))
                return null;
            _cachedGrainTile = SKBitmap.Decode(path);
            return _cachedGrainTile;
        }
    }

    private static void ApplyFilmGrainTexture(SKBitmap target, float grainValue, float grainSizeValue, Random random)
    {
        SKBitmap? tile = GetGrainTile();
        // Without the asset, the texture step is silently skipped.
        if (tile == null) return;

        // Grain is sized relative to a 2000-pixel long edge, clamped to 0.4x to 4x.
        float sizeScale = Math.Clamp(Math.Max(target.Width, target.Height) / 2000f, 0.4f, 4f);
        float scale = grainSizeValue * sizeScale;
        // Strong minification uses the cached half-size tile at twice the scale, so grain of the
        // same size is sampled from a pre-filtered texture. Example: grain size 1.0 on a
        // 1000-pixel image gives scale 0.5, so the half tile is drawn at 1.0.
        if (scale < 0.75f)
        {
            tile = GetSmallGrainTile(tile);
            scale *= 2f;
        }

        // A random offset of up to 999 pixels in each axis moves the repeating pattern, so the
        // tile seams do not sit at the same place on every photo.
        SKMatrix matrix = SKMatrix.CreateScaleTranslation(scale, scale, random.Next(1000), random.Next(1000));
        using var tileImage = Wrap(tile);
        using var shader = tileImage.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, Upscale, matrix);
        // Strength is measured against GrainMax: at 80 the overlay is fully opaque.
        byte alpha = (byte)Math.Clamp((int)(grainValue / GrainMax * 255f), 0, 255);
        using var paint = new SKPaint
        {
            Shader = shader,
            Color = new SKColor(255, 255, 255, alpha),
            BlendMode = SKBlendMode.Overlay
        };
        DrawParallel(target, canvas => canvas.DrawRect(0, 0, target.Width, target.Height, paint));
    }

    private static SKBitmap GetSmallGrainTile(SKBitmap tile)
    {
        // Built once from whichever tile the first caller passes; here that is always the cached
        // grain tile.
        lock (GrainLock)
            return _cachedSmallGrain ??= tile.Resize(Bgra(tile.Width / 2, tile.Height / 2), Downscale)!;
    }

    private static unsafe void ApplyGrainRoughnessInPlace(SKBitmap target, int roughness, Random random,
                                                          float noiseScale, float amount)
    {
        if (roughness <= 0)
            return;

        float norm = Math.Clamp(roughness / 100f, 0f, 1f);
        // Example: roughness 40 with noiseScale 0.5 gives 12, and amount 0.5 halves it to 6.
        // Amounts that round to 0 skip the pass.
        int amplitude = Math.Max(1, (int)MathF.Round(norm * 60f * noiseScale));
        amplitude = (int)MathF.Round(amplitude * amount);
        if (amplitude == 0)
            return;

        // The noise tile size scales with image size and is rounded down to a power of two
        // between 16 and 256.
        float sizeScale = Math.Clamp(Math.Max(target.Width, target.Height) / 2000f, 0.25f, 4f);
        // Example: a 3000-pixel long edge gives 96, which rounds down to a tile of 64.
        int tileSize = Math.Clamp((int)MathF.Round(64f * sizeScale), 16, 256);
        {
            int p = 1;
            while (p << 1 <= tileSize)
                p <<= 1;
            tileSize = p;
        }

        int[] table = new int[tileSize * tileSize];
        // The table is filled on the calling thread before the parallel loop, so a seeded Random
        // yields the same noise on every run.
        for (int i = 0; i < table.Length; i++)
            table[i] = random.Next(-amplitude, amplitude + 1);

        int tileMask = tileSize - 1;
        int w = target.Width, h = target.Height, stride = target.RowBytes;
        nint ptr = target.GetPixels();
        Parallel.For(0, h, y =>
        {
            // Because the tile size is a power of two, masking with tileSize - 1 wraps
            // coordinates, and the noise repeats every tileSize pixels in both directions.
            int tableRow = (y & tileMask) * tileSize;
            byte* row = (byte*)ptr + y * stride;
            for (int x = 0; x < w; x++)
            {
                // The same offset goes to B, G and R, so the noise shifts brightness without
                // tinting.
                int noise = table[tableRow + (x & tileMask)];
                int o = x * 4;
                row[o] = (byte)Math.Clamp(row[o] + noise, 0, 255);
                row[o + 1] = (byte)Math.Clamp(row[o + 1] + noise, 0, 255);
                row[o + 2] = (byte)Math.Clamp(row[o + 2] + noise, 0, 255);
            }
        });
    }

    private static void DrawStamps(SKBitmap bmp, StampSettings stamps, string presetName)
    {
        using var canvas = new SKCanvas(bmp);
        float w = bmp.Width, h = bmp.Height;
        // Margins and font sizes follow the image width, so stamps keep the same proportions at
        // any resolution.
        float margin = w * 0.032f;
        float primarySize = w * 0.028f;
        float secondarySize = w * 0.018f;
        float lineHeight = primarySize * 1.65f;

        // StampColorArgb is packed as alpha, red, green, blue from the high byte down.
        byte a = (byte)((stamps.StampColorArgb >> 24) & 0xFF);
        byte r = (byte)((stamps.StampColorArgb >> 16) & 0xFF);
        byte g = (byte)((stamps.StampColorArgb >> 8) & 0xFF);
        byte b = (byte)(stamps.StampColorArgb & 0xFF);
        SKColor stampFill = new(r, g, b, a);

        // Falls back from Consolas to Courier New and then to the default typeface.
        using var typeface = SKTypeface.FromFamilyName("Consolas", SKFontStyle.Bold)
                           ?? SKTypeface.FromFamilyName("Courier New", SKFontStyle.Bold)
                           ?? SKTypeface.Default;

        using var shadowPaint = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 110),
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(1f, primarySize * 0.06f))
        };
        using var textPaint = new SKPaint { Color = stampFill, IsAntialias = true };

        var textLines = new List<(string Text, float FontSize)>();
        if (stamps.DateEnabled)
        {
            // The stamp uses the clock at render time, not the photo's capture time.
            DateTime now = DateTime.Now;
            string dateStr = now.ToString("yyyy  MM  dd", CultureInfo.InvariantCulture);
            string timeStr = stamps.TimeEnabled ? "  " + now.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            textLines.Add((dateStr + timeStr, primarySize));
        }
        if (stamps.PresetEnabled && !string.IsNullOrWhiteSpace(presetName))
            textLines.Add((presetName, primarySize));
        if (stamps.RaldaVikEnabled)
            textLines.Add(("RaldaVik", secondarySize));

        // The right-hand stack is drawn upwards from the bottom margin, so the first line added
        // (the date) sits lowest.
        float y = h - margin;
        foreach ((string? text, float fontSize) in textLines)
        {
            using var font = new SKFont(typeface, fontSize);
            float tw = font.MeasureText(text);
            // The blurred shadow is drawn one pixel down and right before the text itself.
            canvas.DrawText(text, w - tw - margin + 1f, y + 1f, font, shadowPaint);
            canvas.DrawText(text, w - tw - margin, y, font, textPaint);
            y -= lineHeight;
        }

        // The left column holds the custom text at the bottom and the logo above it.
        float leftY = h - margin;
        if (stamps.CustomTextEnabled && !string.IsNullOrWhiteSpace(stamps.CustomText))
        {
            using var font = new SKFont(typeface, primarySize);
            canvas.DrawText(stamps.CustomText, margin + 1f, leftY + 1f, font, shadowPaint);
            canvas.DrawText(stamps.CustomText, margin, leftY, font, textPaint);
            leftY -= lineHeight;
        }

        if (stamps.LogoEnabled && !string.IsNullOrWhiteSpace(stamps.LogoPath) && File.Exists(stamps.LogoPath))
        {
            // A logo that cannot be decoded or drawn is skipped without failing the render.
            try
            {
                using SKBitmap? logoBmp = SKBitmap.Decode(stamps.LogoPath);
                if (logoBmp != null && logoBmp.Height > 0)
                {
                    // The logo is 7% of the image height, with its width following its aspect
                    // ratio.
                    int logoH = Math.Max(1, (int)(h * 0.07f));
                    int logoW = Math.Max(1, (int)((float)logoBmp.Width / logoBmp.Height * logoH));
                    float logoX = margin, logoY = leftY - logoH;
                    SKRect destRect = new(logoX, logoY, logoX + logoW, logoY + logoH);
                    using var logoImg = SKImage.FromBitmap(logoBmp);
                    using var logoPaint = new SKPaint { IsAntialias = true };
                    canvas.DrawImage(logoImg, destRect, Downscale, logoPaint);
                }
            }
            catch { }
        }
    }
}
