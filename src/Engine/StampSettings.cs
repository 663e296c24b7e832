namespace RaldaVik.Engine;

/// <summary>
/// What gets stamped across a photo, and in which color.
/// StampColorArgb defaults to 4294937600 = 0xFFFF8C00.
/// </summary>
public sealed record StampSettings(
    bool DateEnabled = false,
    bool TimeEnabled = false,
    bool PresetEnabled = false,
    bool RaldaVikEnabled = false,
    bool CustomTextEnabled = false,
    string CustomText = "",
    bool LogoEnabled = false,
    string? LogoPath = null,
    uint StampColorArgb = 0xFFFF8C00);

/// <summary>Per-channel 256-bin counts for the editor's RGB + luma histogram.</summary>
public sealed record HistogramData(int[] R, int[] G, int[] B, int[] Luma);
