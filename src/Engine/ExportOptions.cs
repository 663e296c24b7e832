namespace RaldaVik.Engine;

/// <summary>
/// User-selected export settings passed to ExifExportService.
/// </summary>
/// <param name="Format">
/// "JPEG"    — JPEG, quality controlled by JpegQuality
/// "TIFF"    — uncompressed TIFF, ProPhoto RGB, embedded colour profile
/// "TIFF_CMYK" — CMYK TIFF via ICC soft-proof (FOGRA39 or US Web Coated)
/// </param>
/// <param name="JpegQuality">JPEG quality 1–100. Only used when Format = "JPEG".</param>
/// <param name="AnalogMode">
/// When true, clips the per-channel RGB sum to 0.95 before encoding
/// so no pixel reaches pure white. Applies to all export formats.
/// </param>
/// <param name="PhotographerName">
/// Written to EXIF Artist (0x013B) and IPTC By-line. Empty = omit.
/// </param>
/// <param name="KeepCameraInfo">
/// When true, original camera EXIF and IPTC data is preserved alongside
/// any RaldaVik metadata.
/// </param>
public sealed record ExportOptions(
    string Format              = "JPEG",
    int    JpegQuality         = 95,
    bool   AnalogMode          = true,
    string PhotographerName    = "",
    bool   KeepCameraInfo      = false);
