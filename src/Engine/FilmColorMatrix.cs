/*
 * Builds 4x5 color matrices for film looks. BuildRawMatrix chains a stock's steps with PostConcat,
 * starting from Identity, so each step acts on the previous step's output. BuildCombinedMatrix
 * takes that stock matrix and, for positive stocks, blends it toward identity by intensity, then
 * edits scale and offset entries for the user sliders. Negative stocks instead get their sliders
 * built on a fresh identity and composed after the stock. Offsets stay in 0..255 until
 * ToSkiaMatrix rescales them for Skia.
 */
using RaldaVik.Data;

namespace RaldaVik.Engine;

/// <summary>
/// Film color science. The matrix uses the 20-float ColorMatrix convention:
/// output = M * input where M = [R;G;B;A rows]. Offsets are in 0..255 range.
/// </summary>
public static class FilmColorMatrix
{
    /// <summary>
    /// Rows are the R, G, B and A outputs and the fifth entry of each row is its offset, so indices
    /// 4, 9, 14 and 19 are offsets and 0, 6, 12 and 18 are the diagonal scales that other methods
    /// edit directly.
    /// </summary>
    public static float[] Identity() => new[]
    {
        1f, 0, 0, 0, 0,
        0,  1, 0, 0, 0,
        0,  0, 1, 0, 0,
        0,  0, 0, 1, 0
    };

    /// <summary>Post-concatenate: result(p) = post(self(p)).</summary>
    public static float[] PostConcat(float[] self, float[] post)
    {
        var r = new float[20];
        for (int i = 0; i < 4; i++)
        {
            // b is the start of output row i; each of the first four entries is row i of post
            // dotted with column j of self.
            int b = i * 5;
            for (int j = 0; j < 4; j++)
                r[b + j] = post[b] * self[j] + post[b + 1] * self[5 + j] + post[b + 2] * self[10 + j] + post[b + 3] * self[15 + j];
            // Self's offsets act as a fifth input held at 1, and post's own offset is added after,
            // so if post doubles red and adds 10, a self offset of 5 becomes 20.
            r[b + 4] = post[b] * self[4] + post[b + 1] * self[9] + post[b + 2] * self[14] + post[b + 3] * self[19] + post[b + 4];
        }
        return r;
    }

    public static float[] CreateScale(float r, float g, float b, float a = 1f) => new[]
    {
        r, 0, 0, 0, 0,
        0, g, 0, 0, 0,
        0, 0, b, 0, 0,
        0, 0, 0, a, 0
    };

    public static float[] CreateSaturation(float sat)
    {
        // Each row's weights sum to 1, so neutral grays stay unchanged. A sat of 1 gives identity,
        // 0 maps every channel to the weighted luma, and values above 1 push channels away from
        // it.
        float invSat = 1f - sat;
        float r = 0.213f * invSat, g = 0.715f * invSat, b = 0.072f * invSat;
        return new[]
        {
            r + sat, g,       b,       0f, 0f,
            r,       g + sat, b,       0f, 0f,
            r,       g,       b + sat, 0f, 0f,
            0f,      0f,      0f,      1f, 0f
        };
    }

    /// <summary>Builds the raw film-stock concat matrix (0..255 floats).</summary>
    public static float[] BuildRawMatrix(FilmParams p)
    {
        float exposure = (float)p.Exposure;
        float contrast = p.Contrast;
        float saturation = p.Saturation;
        float wbRed = p.WbRed;
        float wbBlue = p.WbBlue;
        float fade = p.Fade;
        float highlights = p.Highlights;
        float shadows = p.Shadows;
        float sbRed = p.ShadowBiasRed;
        float sbGreen = p.ShadowBiasGreen;
        float sbBlue = p.ShadowBiasBlue;

        var m = Identity();

        // Negative inversion
        if (p.IsNegative)
        {
            // Inverts each channel with slight cross-talk, so red 0 becomes 255 and green 0
            // becomes 250; the next matrix stretches and darkens the result, then saturation is
            // boosted by 1.55.
            m = PostConcat(m, new[]
            {
                -1.05f,  0.02f,  0.02f, 0f, 255f,
                 0.02f, -1.00f,  0.02f, 0f, 250f,
                 0.02f,  0.02f, -0.92f, 0f, 248f,
                 0f,     0f,     0f,    1f, 0f
            });
            m = PostConcat(m, new[]
            {
                1.40f,  0f,    0f,    0f, -42f,
                0f,     1.35f, 0f,    0f, -36f,
                0f,     0f,    1.25f, 0f, -22f,
                0f,     0f,    0f,    1f, 0f
            });
            m = PostConcat(m, CreateSaturation(1.55f));
        }

        // 1. Exposure
        float expScale = 1f + exposure / 2.50f;
        // An exposure of 0.5 gives a scale of 1.2, and negative exposure darkens linearly.
        m = PostConcat(m, CreateScale(expScale, expScale, expScale, 1f));

        // 2. Contrast around 128: per-channel shadow bias retints the bottom end.
        float contrastSlope = contrast / 100f * 1.4f;
        // A contrast of 100 gives slope 1.4 and offset -51.2, which keeps 128 at 128 until
        // shadows, highlights and the per-channel biases shift it.
        float contrastOffset = (1f - contrastSlope) * 128f + shadows * 0.5f - highlights * 0.2f;
        float offR = contrastOffset + sbRed;
        float offG = contrastOffset + sbGreen;
        float offB = contrastOffset + sbBlue;
        m = PostConcat(m, new[]
        {
            contrastSlope, 0,             0,             0, offR,
            0,             contrastSlope, 0,             0, offG,
            0,             0,             contrastSlope, 0, offB,
            0,             0,             0,             1, 0
        });

        // 3. Saturation
        m = PostConcat(m, CreateSaturation(saturation / 100f));

        // 4. White balance
        float wbRedScale = wbRed / 50f;
        float wbBlueScale = wbBlue / 50f;
        // A wbRed of 10 scales red by 1.2 and green by 1.03, and takes 0.06 off blue's scale on
        // top of the wbBlue/50 it adds.
        m = PostConcat(m, new[]
        {
            1f + wbRedScale, 0,                            0,                              0, 0f,
            0,               1f + wbRedScale * 0.15f,      0,                              0, 0f,
            0,               0,                            1f + wbBlueScale - wbRedScale * 0.30f, 0, 0f,
            0,               0,                            0,                              1, 0f
        });

        // 5. Fade: lifts blacks evenly on all channels
        if (fade > 0)
        {
            // A fade of 30 lifts all three channels by 25.
            float lift = fade / 30 * 25f;
            m = PostConcat(m, new[]
            {
                1, 0, 0, 0, lift,
                0, 1, 0, 0, lift,
                0, 0, 1, 0, lift,
                0, 0, 0, 1, 0
            });
        }

        // 6. High dynamic range: gentle highlight compression
        if (string.Equals(p.DynamicRange, "High", StringComparison.Ordinal))
        {
            // Runs only when DynamicRange is exactly "High", case-sensitive; maps 0 to 4 and 255
            // to about 213.
            m = PostConcat(m, new[]
            {
                0.82f, 0, 0, 0,   4f,
                0,     0.82f, 0, 0,   4f,
                0,     0, 0.82f, 0,   4f,
                0,     0,     0, 1, 0
            });
        }

        return m;
    }

    /// <summary>
    /// Builds the full color matrix from stock + user sliders.
    /// </summary>
    public static float[] BuildCombinedMatrix(FilmPreset preset, AdjustmentState adj)
    {
        // Original presets skip the stock math and start from identity.
        var raw = preset.IsOriginal ? Identity() : BuildRawMatrix(preset.Params);

        float[] m;
        if (preset.Params.IsNegative)
        {
            // Negative stocks always apply in full; intensity is not blended in. Their diagonal is
            // inverted, so the sliders below start from the identity and act on the stock's output.
            m = Identity();
        }
        else
        {
            var identity = Identity();
            // Blends element-wise between identity and the stock: 0.5 lands halfway, and values up
            // to 1.2 extrapolate 20% past the stock.
            float t = Math.Clamp(adj.Intensity, 0f, 1.2f);
            m = new float[20];
            for (int i = 0; i < 20; i++)
                m[i] = identity[i] * (1f - t) + raw[i] * t;
        }

        // User sliders
        if (Math.Abs(adj.Exposure) > 0.0001f)
        {
            float s = MathF.Pow(2f, adj.Exposure);
            // Each unit doubles the diagonal scales, so +1 gives 2 and -1 gives 0.5; cross-channel
            // terms and offsets are left as they are.
            m[0] *= s; m[6] *= s; m[12] *= s;
        }
        if (Math.Abs(adj.Contrast) > 0.0001f)
        {
            float slope = 1f + adj.Contrast * 0.45f;
            // A contrast of 1 gives slope 1.45 and offset about -57.4, so 127.5 maps to itself.
            float offset = -0.5f * (slope - 1f) * 255f;
            m[0] *= slope; m[6] *= slope; m[12] *= slope;
            m[4] += offset; m[9] += offset; m[14] += offset;
        }
        if (Math.Abs(adj.Highlights) > 0.0001f)
        {
            float h = adj.Highlights * 38f;
            m[4] += h; m[9] += h; m[14] += h;
        }
        if (Math.Abs(adj.Shadows) > 0.0001f)
        {
            // A shadows value of 1 multiplies the diagonal by 1.18 and adds 20 to each offset.
            float sh = 1f + adj.Shadows * 0.18f;
            float shOffset = adj.Shadows * 20f;
            m[0] *= sh; m[6] *= sh; m[12] *= sh;
            m[4] += shOffset; m[9] += shOffset; m[14] += shOffset;
        }
        if (Math.Abs(adj.Saturation) > 0.01f)
        {
            // Unlike the other sliders, this composes a whole matrix after the current one, so it
            // also mixes channels.
            m = PostConcat(m, CreateSaturation(1f + adj.Saturation * 0.8f));
        }
        if (adj.Fade > 0.0001f)
        {
            float lift = adj.Fade * 60f;
            m[4] += lift; m[9] += lift; m[14] += lift;
        }
        if (Math.Abs(adj.Warmth) > 0.0001f)
        {
            // A warmth of 1 adds 22 to red's offset and takes 22 from blue's; tint below adds only
            // to green.
            float w = adj.Warmth * 22f;
            m[4] += w; m[14] -= w;
        }
        if (Math.Abs(adj.Tint) > 0.0001f)
        {
            float t = adj.Tint * 16f;
            m[9] += t;
        }
        // For negatives m was built from identity, so PostConcat(raw, m) runs the slider matrix
        // after the full stock inversion.
        return preset.Params.IsNegative ? PostConcat(raw, m) : m;
    }

    /// <summary>Converts a 255-space matrix to the 0-1 per-channel offset space used by SKColorFilter.FromColorMatrix.</summary>
    public static float[] ToSkiaMatrix(float[] m255)
    {
        // Clones so the caller's 255-space matrix is left unchanged; an offset of 255 becomes 1.
        var r = (float[])m255.Clone();
        r[4] /= 255f; r[9] /= 255f; r[14] /= 255f; r[19] /= 255f;
        return r;
    }
}
