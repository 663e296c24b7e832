using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using RaldaVik.Data;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RaldaVik.Engine;
public static class ExifExportService
{
    private const string AppName = "RaldaVik";
    private static readonly string AppVersion = AppInfo.Version;

    private static readonly string[] CameraTagPaths =
    [
        "/app1/ifd/{ushort=271}",
        "/app1/ifd/{ushort=272}",
        "/app1/ifd/exif/{ushort=42035}",
        "/app1/ifd/exif/{ushort=42036}",
        "/app1/ifd/exif/{ushort=33437}",
        "/app1/ifd/exif/{ushort=33434}",
        "/app1/ifd/exif/{ushort=34855}",
        "/app1/ifd/exif/{ushort=37386}",
        "/app1/ifd/exif/{ushort=41989}",
        "/app1/ifd/exif/{ushort=36867}",
    ];

    private static readonly string[] CameraSystemProps =
    [
        "System.Photo.CameraManufacturer",
        "System.Photo.CameraModel",
        "System.Photo.LensManufacturer",
        "System.Photo.LensModel",
        "System.Photo.FNumber",
        "System.Photo.ExposureTime",
        "System.Photo.ISOSpeed",
        "System.Photo.FocalLength",
        "System.Photo.FocalLengthInFilm",
        "System.Photo.DateTaken",
    ];

    /// <summary>
    /// Returns false for PNG output, which gets no metadata. For JPEG it returns
    /// WriteExifPropertiesAsync's result, which is true whenever the metadata step finished without
    /// an exception, whether or not camera tags were found.
    /// </summary>
    public static async Task<bool> SaveWithExifAsync(
        SkiaSharp.SKBitmap bitmap,
        string outputPath,
        FilmPreset preset,
        AdjustmentState adj,
        ExportOptions options,
        string? sourcePath = null)
    {
        // Creates the output folder so File.Create cannot fail on a missing directory; it does
        // nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        // A .png extension forces PNG even when options.Format names another format.
        if (string.Equals(options.Format, "PNG", StringComparison.OrdinalIgnoreCase) ||
            outputPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            using var png = SkiaSharp.SKImage.FromBitmap(bitmap);
            using var pngData = png.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            await using var fileStream = File.Create(outputPath);
            pngData.SaveTo(fileStream);
            return false;
        }

        // Maps the 0–100 quality to the encoder's 0–1 range with a floor of 0.5. For example, 90
        // becomes 0.9, 30 is raised to 0.5 and 120 is capped at 1.0.
        var jpegProps = new BitmapPropertySet
        {
            { "ImageQuality", new BitmapTypedValue(
                Math.Clamp(options.JpegQuality / 100.0, 0.5, 1.0),
                Windows.Foundation.PropertyType.Single) },
        };

        using var mem = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, mem, jpegProps);

        // Copies the bitmap's whole raw buffer, row padding included. The encoder reads it as
        // tightly packed premultiplied BGRA, so the bitmap must already be in that layout, with
        // RowBytes equal to Width*4.
        int byteCount = bitmap.RowBytes * bitmap.Height;
        var pixels = new byte[byteCount];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, byteCount);

        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)bitmap.Width,
            (uint)bitmap.Height,
            72.0, 72.0,
            pixels);

        // Metadata must be attached before FlushAsync, which writes the finished JPEG into mem.
        bool cameraCopied = await WriteExifPropertiesAsync(encoder, preset, adj, options, sourcePath);
        await encoder.FlushAsync();

        // Rewinds the stream after the flush; without this the copy would start at the end and
        // write an empty file.
        mem.Seek(0);

        await using var outputStream = File.Create(outputPath);
        await mem.AsStreamForRead().CopyToAsync(outputStream);
        return cameraCopied;
    }

    private static async Task<bool> WriteExifPropertiesAsync(
        BitmapEncoder encoder,
        FilmPreset preset,
        AdjustmentState adj,
        ExportOptions options,
        string? sourcePath)
    {
        // Any exception makes this return false without rethrowing. The caller still flushes and
        // saves the pixels, possibly without metadata.
        try
        {
            // Uses local time in the EXIF "yyyy:MM:dd HH:mm:ss" form. The same string fills all
            // three date tags below.
            var now = DateTime.Now;
            var dateStr = now.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);

            string copyrightSafe = ToAsciiSafe(options.PhotographerName);
            int copyrightYear = now.Year;

            // Falls back to a fixed name when the photographer name is empty or becomes empty
            // after dropping non-ASCII characters.
            if (string.IsNullOrWhiteSpace(copyrightSafe))
                copyrightSafe = "RaldaVik Photographer";

            var presetSeo = preset.Brand.ToSeoPhrase();
            string imgDescText = preset.IsOriginal
                ? "Original color - " + presetSeo + " | Developed with RaldaVik"
                : $"{preset.DisplayName} film simulation - {presetSeo} | Developed with {AppName}";
            var imgDesc = ToAsciiSafe(imgDescText);
            var userComment = BuildUserComment(preset, presetSeo, adj, options.AnalogMode);

            // Several paths here also appear in CameraTagPaths. A successful camera copy replaces
            // these app-written values with the source file's values.
            var properties = new BitmapPropertySet
            {
                ["/app1/ifd/{ushort=271}"] = new BitmapTypedValue(AppName, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=272}"] = new BitmapTypedValue(ToAsciiSafe("RaldaVik " + preset.DisplayName), Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=305}"] = new BitmapTypedValue("RaldaVik Windows v" + AppVersion, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=315}"] = new BitmapTypedValue(copyrightSafe, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=33432}"] = new BitmapTypedValue($"(c) {copyrightYear} {copyrightSafe}. All rights reserved.", Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=270}"] = new BitmapTypedValue(imgDesc, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=306}"] = new BitmapTypedValue(dateStr, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/{ushort=274}"] = new BitmapTypedValue((ushort)1, Windows.Foundation.PropertyType.UInt16),
                ["/app1/ifd/exif/{ushort=36867}"] = new BitmapTypedValue(dateStr, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/exif/{ushort=36868}"] = new BitmapTypedValue(dateStr, Windows.Foundation.PropertyType.String),
                ["/app1/ifd/exif/{ushort=40961}"] = new BitmapTypedValue((ushort)1, Windows.Foundation.PropertyType.UInt16),
                ["/app1/ifd/exif/{ushort=41985}"] = new BitmapTypedValue((ushort)(options.AnalogMode ? 1 : 0), Windows.Foundation.PropertyType.UInt16),
                ["/app1/ifd/exif/{ushort=37510}"] = new BitmapTypedValue(userComment, Windows.Foundation.PropertyType.String),
            };

            // Copying is attempted only if the user asked for it and the source file exists on
            // disk.
            bool canCopy = options.KeepCameraInfo
                && !string.IsNullOrWhiteSpace(sourcePath)
                && File.Exists(sourcePath);
            // Short-circuits, so the source file is opened only when canCopy is true.
            bool copied = canCopy && await CopyCameraTagsAsync(sourcePath!, properties);

            await encoder.BitmapProperties.SetPropertiesAsync(properties);
            // Fallback: if the path-based copy produced nothing, the System.Photo names are tried
            // one at a time. This happens after the main set is written, so a rejected camera
            // value cannot stop the app's own tags.
            if (canCopy && !copied)
            {
                await CopyCameraPropertiesAsync(sourcePath!, encoder.BitmapProperties);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each adjustment is mentioned only past a small threshold. For example, Exposure 0.3 gives
    /// "+0.3 EV exposure compensation", -0.04 is left out, and Intensity 0.8 gives "preset
    /// intensity at 80%".
    /// </summary>
    private static string BuildUserComment(FilmPreset preset, string seoPhrase, AdjustmentState adj, bool analogMode)
    {
        string processingMode = analogMode ? "Analog" : "Clear";
        var adjustments = new List<string>();
        // The grain, halation, bloom and partial-strength phrases need analog mode, a nonzero
        // amount and a preset that has analog effects.
        bool appliedAnalogEffects = analogMode && adj.AnalogAmount > 0f && PhotoProcessor.HasAnalogEffects(preset);

        if (MathF.Abs(adj.Exposure) >= 0.05f)
            adjustments.Add($"{(adj.Exposure > 0 ? "+" : "")}{adj.Exposure.ToString("0.0", CultureInfo.InvariantCulture)} EV exposure compensation");
        if (MathF.Abs(adj.Intensity - 1f) >= 0.05f)
            adjustments.Add($"preset intensity at {adj.Intensity * 100f:0}%");
        if (appliedAnalogEffects && preset.Params.Grain > 0)
            adjustments.Add("visible film grain");
        if (appliedAnalogEffects && preset.Params.Halation > 0)
            adjustments.Add("warm halation glow");
        if (appliedAnalogEffects && preset.Params.Bloom > 0)
            adjustments.Add("soft highlight bloom");
        // Amounts of 0.995 and above count as full strength and are not reported. For example, 0.5
        // reads "analog effects at 50%".
        if (appliedAnalogEffects && adj.AnalogAmount < 0.995f)
            adjustments.Add($"analog effects at {adj.AnalogAmount * 100f:0}%");
        if (adj.Vignette > 0.01f)
            adjustments.Add("added vignette");
        if (adj.Fade > 0.01f)
            adjustments.Add("faded, lifted blacks");
        if (MathF.Abs(adj.Warmth) >= 0.05f)
            adjustments.Add(adj.Warmth > 0 ? "warmer white balance" : "cooler white balance");
        if (MathF.Abs(adj.Tint) >= 0.05f)
            adjustments.Add(adj.Tint > 0 ? "magenta tint shift" : "green tint shift");
        if (MathF.Abs(adj.Contrast) >= 0.05f)
            adjustments.Add(adj.Contrast > 0 ? "boosted contrast" : "flattened contrast");
        if (MathF.Abs(adj.Saturation) >= 0.05f)
            adjustments.Add(adj.Saturation > 0 ? "boosted saturation" : "muted saturation");

        // With no adjustments, the sentence ends right after the mode, with no trailing comma.
        var adjustmentText = adjustments.Count == 0 ? "" : ", " + string.Join(", ", adjustments);
        // Hashtag form of the preset name, keeping only letters and digits. For example, "My
        // Preset 2" becomes "MyPreset2".
        var safeName = new string(ToAsciiSafe(preset.DisplayName).Where(char.IsLetterOrDigit).ToArray());
        var text = $"{preset.DisplayName} - {seoPhrase}, developed with {AppName} in {processingMode} mode{adjustmentText}.";
        var hashtags = $"#FilmPhotography #AnalogFilm #{AppName} #{(analogMode ? "AnalogMode" : "ClearMode")} #{safeName}";

        // The whole comment is filtered to printable ASCII, so non-ASCII characters in the preset
        // name are dropped here too.
        return ToAsciiSafe($"{text} {hashtags}");
    }

    /// <summary>
    /// Copies camera-related EXIF tags from a source image file to the encoder properties.
    /// </summary>
    private static async Task<bool> CopyCameraTagsAsync(string sourcePath, BitmapPropertySet targetProps)
    {
        // Returns true only if at least one non-null value was merged. An error before or during
        // the loop returns whatever was copied up to that point.
        bool copied = false;
        try
        {
            await using var fs = File.OpenRead(sourcePath);
            using var mem = fs.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(mem);
            var props = await decoder.BitmapProperties.GetPropertiesAsync(CameraTagPaths);
            foreach (var kv in props)
            {
                if (kv.Value != null)
                {
                    // The indexer replaces any entry already set for the same path, so source
                    // camera values win.
                    targetProps[kv.Key] = kv.Value;
                    copied = true;
                }
            }
        }
        catch { }
        return copied;
    }

    /// <summary>
    /// Copies camera-related system photo properties from source to target, one property at a time.
    /// </summary>
    private static async Task CopyCameraPropertiesAsync(string sourcePath, BitmapProperties target)
    {
        // If the file cannot be decoded or the properties cannot be read, nothing is copied.
        BitmapPropertySet props;
        try
        {
            await using var fs = File.OpenRead(sourcePath);
            using var mem = fs.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(mem);
            props = await decoder.BitmapProperties.GetPropertiesAsync(CameraSystemProps);
        }
        catch
        {
            return;
        }

        // Each property is written in its own set and try block, so one value the encoder refuses
        // does not block the others.
        foreach (var kv in props)
        {
            if (kv.Value == null) continue;
            try
            {
                await target.SetPropertiesAsync(new BitmapPropertySet { [kv.Key] = kv.Value });
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads the DateTaken from a photo file's EXIF data.
    /// Returns null if unavailable.
    /// </summary>
    public static async Task<DateTime?> ReadDateTakenAsync(string path)
    {
        // Tries System.Photo.DateTaken first, then the raw EXIF path. The first key that yields a
        // usable date wins. An error on one key falls through to the next, and an error opening
        // the file returns null.
        try
        {
            await using var fs = File.OpenRead(path);
            using var mem = fs.AsRandomAccessStream();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(mem);
            foreach (var key in new[] { "System.Photo.DateTaken", "/app1/ifd/exif/{ushort=36867}" })
            {
                try
                {
                    var values = await decoder.BitmapProperties.GetPropertiesAsync(new[] { key });
                    if (!values.TryGetValue(key, out var val) || val?.Value == null)
                        continue;

                    DateTime? result = null;
                    // A DateTimeOffset is converted to local time. A string is parsed in EXIF
                    // format after trimming NUL characters and spaces from both ends.
                    if (val.Value is DateTimeOffset dto)
                        result = dto.LocalDateTime;
                    else if (val.Value is DateTime dt)
                        result = dt;
                    else if (val.Value is string s &&
                             DateTime.TryParseExact(s.Trim('\0', ' '), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                        result = parsed;

                    // Years before 1900 are rejected, so a DateTime.MinValue result (year 1) moves
                    // on to the next key.
                    if (result.HasValue && result.Value.Year >= 1900)
                        return result;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Strips non-ASCII characters to prevent EXIF encoding errors.
    /// </summary>
    private static string ToAsciiSafe(string text)
    {
        // Null or empty input gives "". Only characters from space to tilde are kept, then the
        // result is trimmed. For example, "Café\n" becomes "Caf", because the accented letter and
        // the newline are dropped.
        if (string.IsNullOrEmpty(text)) return "";
        return new string(text.Where(c => c >= ' ' && c <= '~').ToArray()).Trim();
    }
}
