/*
 * Defines immutable film presets, each pairing an id, display name, brand and free flag with a
 * FilmParams bundle of look settings.
 */
namespace RaldaVik.Data
{
    /// <summary>
    /// The trailing seven parameters have defaults, so callers need pass only the first sixteen;
    /// being a record, two instances compare equal by value.
    /// </summary>
    public sealed record FilmParams(
        int Grain, double GrainSize, int GrainRoughness, double Sharpness, double Exposure,
        int Highlights, int Shadows, int Contrast, int Saturation,
        int Temperature, int Fade, int Halation, int Bloom,
        int WbRed, int WbBlue, string DynamicRange,
        double FilmContrast = 15, double RollOff = 12, bool SkinToneEnhance = true,
        int ShadowBiasRed = 0, int ShadowBiasGreen = 0, int ShadowBiasBlue = 6,
        bool IsNegative = false);

    /// <summary>
    /// Params must be supplied even for the Original brand preset.
    /// </summary>
    public sealed record FilmPreset(
        string     Id,            // 语义键，如 "kodak.portra400"
        string     DisplayName,   // 中文显示名
        FilmBrand  Brand,         // Original = 原片
        bool       IsFree,
        FilmParams Params)
    {
        /// <summary>原片预设：不经过任何风格管线，直显相机原始渲染。</summary>
        public bool IsOriginal => Brand == FilmBrand.Original;
    }
}
