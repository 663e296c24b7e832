using RaldaVik.Data;

namespace RaldaVik.Engine;

/// <summary>How a develop-log line ended: applied, switched off, or failed.</summary>
public enum DevelopStepState { Done, Off, Failed }

/// <summary>
/// One line of the per-render development log: a control, its value and
/// whether it was applied.
/// </summary>
public sealed record DevelopStep(
    string Label,
    string Value,
    DevelopStepState State = DevelopStepState.Done)
{
    /// <summary>
    /// Off lines show "off" unless the caller passes other text, such as "as shot".
    /// </summary>
    public static DevelopStep Off(string label, string value = "off") =>
        new(label, value, DevelopStepState.Off);
}

/// <summary>
/// Builds the per-render development log.
/// </summary>
internal static class DevelopLog
{
    /// <summary>
    /// Reports the preset's colour and tone lines, then one line per adjustment
    /// slider moved off zero (or a single "none" line when no slider is set).
    /// </summary>
    public static void ReportColor(Action<DevelopStep> report, FilmPreset preset, AdjustmentState adj)
    {
        if (preset.IsOriginal)
        {
            report(DevelopStep.Off("Film color", "as shot"));
        }
        else
        {
            // Intensity is printed as a whole percentage, so 0.75 shows as 75%.
            report(new DevelopStep("Film color", $"{preset.DisplayName} · {(adj.Intensity * 100f):0}%"));
            report(new DevelopStep("Tone curve", $"contrast {preset.Params.FilmContrast:0.#} · roll-off {preset.Params.RollOff:0.#}"));
            report(preset.Params.SkinToneEnhance
                ? new DevelopStep("Skin & shadows", "protected skin · teal shadows")
                : DevelopStep.Off("Skin & shadows", "off"));
        }
        // The local function Slider captures and increments this count, so the "none" line appears
        // only when no slider reported.
        int moved = 0;
        // Only sliders actually set off zero produce a line.
        void Slider(string label, float v, string text)
        {
            // Magnitudes under 0.005 count as unset. Signed would round them to +0 or -0 anyway.
            if (MathF.Abs(v) < 0.005f) return;
            report(new DevelopStep(label, text));
            moved++;
        }
        // Signed, with one or two decimals: 0.5 prints "+0.5 EV" and -1.25 prints "-1.25 EV".
        Slider("Exposure", adj.Exposure, $"{adj.Exposure:+0.0#;-0.0#} EV");
        Slider("Contrast", adj.Contrast, Signed(adj.Contrast));
        Slider("Highlights", adj.Highlights, Signed(adj.Highlights));
        Slider("Shadows", adj.Shadows, Signed(adj.Shadows));
        Slider("Saturation", adj.Saturation, Signed(adj.Saturation));
        Slider("Warmth", adj.Warmth, Signed(adj.Warmth));
        Slider("Tint", adj.Tint, Signed(adj.Tint));
        // Unsigned: 0.3 prints "30".
        Slider("Fade", adj.Fade, $"{adj.Fade * 100f:0}");
        if (moved == 0)
            report(DevelopStep.Off("Adjustments", "none"));
    }
    /// <summary>
    /// Scales to a signed whole number: 0.25 gives "+25" and -0.4 gives "-40".
    /// </summary>
    private static string Signed(float v) => $"{v * 100f:+0;-0}";

    /// <summary>
    /// One effect line: "off" when the film has no strength, otherwise the film's
    /// strength, followed by the scaled strength when the amount reduces it.
    /// </summary>
    public static DevelopStep Effect(string label, double filmStrength, float amount)
    {
        // Exact comparison, so only a strength of exactly zero is reported as off.
        if (filmStrength == 0)
            return DevelopStep.Off(label, "off");
        // Amounts of 0.995 and above count as full strength. Strength 0.8 with amount 0.5 prints
        // "0.8 → 0.4".
        string value = amount < 0.995f ? $"{filmStrength:0.##} → {filmStrength * amount:0.##}" : $"{filmStrength:0.##}";
        return new DevelopStep(label, value);
    }

    /// <summary>
    /// The enabled stamps as one clause. Only enabled stamps are named; when
    /// none is enabled the result is empty.
    /// </summary>
    public static string DescribeStamps(StampSettings stamps)
    {
        var enabled = new List<string>();
        if (stamps.DateEnabled) enabled.Add(stamps.TimeEnabled ? "date & time" : "date");
        if (stamps.PresetEnabled) enabled.Add("film name");
        if (stamps.RaldaVikEnabled) enabled.Add("RaldaVik");
        if (stamps.CustomTextEnabled) enabled.Add("text");
        if (stamps.LogoEnabled) enabled.Add("logo");
        // When nothing is enabled, joining the empty list gives an empty string.
        return string.Join(" · ", enabled);
    }
}
