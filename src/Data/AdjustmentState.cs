/*
 * Holds the photo edit sliders as plain floats. SavedLook is a named set of the same values plus a
 * preset id, and AdjustmentState is the live set, whose Reset, CopyFrom and Clone keep defaults
 * and copies aligned. HasSameColor compares every value except AnalogAmount, and HasPortrait
 * reports whether any face or skin slider is on. A new slider must be added to Reset, CopyFrom and
 * HasSameColor, and to HasPortrait if it is a portrait control, or copies and the renderer's reuse
 * check silently miss it.
 */
namespace RaldaVik.Data;

public sealed class SavedLook
{
    public string Name { get; set; } = "";
    public string PresetId { get; set; } = "";
    public float Exposure { get; set; }
    public float Contrast { get; set; }
    public float Highlights { get; set; }
    public float Shadows { get; set; }
    public float Saturation { get; set; }
    public float Fade { get; set; }
    public float Warmth { get; set; }
    public float Tint { get; set; }
    public float Vignette { get; set; }
    /// <summary>
    /// Intensity and AnalogAmount default to 1, unlike every other value, which defaults to 0.
    /// </summary>
    public float Intensity { get; set; } = 1;
    public float AnalogAmount { get; set; } = 1;
    public float EvenSkin { get; set; }
    public float SkinGlow { get; set; }
    public float FaceSlim { get; set; }
    public float Chin { get; set; }
    public float Jawline { get; set; }
}

public sealed class AdjustmentState
{
    public float Exposure { get; set; }
    public float Contrast { get; set; }
    public float Highlights { get; set; }
    public float Shadows { get; set; }
    public float Saturation { get; set; }
    public float Fade { get; set; }
    public float Warmth { get; set; }
    public float Tint { get; set; }
    /// <summary>How much of the preset's signature finish to apply.</summary>
    public float Intensity { get; set; } = 1;
    /// <summary>Grain + halation: the analog look as one slider.</summary>
    public float AnalogAmount { get; set; } = 1;
    public float Vignette { get; set; }
    public float EvenSkin { get; set; }
    public float SkinGlow { get; set; }
    public float FaceSlim { get; set; }
    public float Chin { get; set; }
    public float Jawline { get; set; }
    /// <summary>
    /// Only values of at least 0.005 count, so zero, tiny and negative portrait values all read as
    /// off.
    /// </summary>
    public bool HasPortrait => EvenSkin >= 0.005f || SkinGlow >= 0.005f || FaceSlim >= 0.005f
                               || Chin >= 0.005f || Jawline >= 0.005f;

    /// <summary>
    /// Restores exactly the values a new instance starts with.
    /// </summary>
    public void Reset()
    {
        Intensity = 1;
        Exposure = 0; Contrast = 0; Highlights = 0; Shadows = 0; Saturation = 0;
        Fade = 0; Warmth = 0; Tint = 0; Vignette = 0; AnalogAmount = 1;
        EvenSkin = 0; SkinGlow = 0; FaceSlim = 0; Chin = 0; Jawline = 0;
    }

    /// <summary>
    /// Copies every slider value field by field; Clone relies on it, so a value left out here is
    /// also lost from clones.
    /// </summary>
    public void CopyFrom(AdjustmentState o)
    {
        Intensity = o.Intensity;
        Exposure = o.Exposure; Contrast = o.Contrast; Highlights = o.Highlights;
        Shadows = o.Shadows; Saturation = o.Saturation; Fade = o.Fade;
        Warmth = o.Warmth; Tint = o.Tint; Vignette = o.Vignette; AnalogAmount = o.AnalogAmount;
        EvenSkin = o.EvenSkin; SkinGlow = o.SkinGlow; FaceSlim = o.FaceSlim;
        Chin = o.Chin; Jawline = o.Jawline;
    }

    public AdjustmentState Clone()
    {
        var s = new AdjustmentState();
        s.CopyFrom(this);
        return s;
    }

    /// <summary>True when only the AnalogAmount differs — the color pass can be reused.</summary>
    public bool HasSameColor(AdjustmentState other)
        => Intensity == other.Intensity && Exposure == other.Exposure
           && Contrast == other.Contrast && Highlights == other.Highlights
           && Shadows == other.Shadows && Saturation == other.Saturation
           && Fade == other.Fade && Warmth == other.Warmth && Tint == other.Tint
           && Vignette == other.Vignette
           && EvenSkin == other.EvenSkin && SkinGlow == other.SkinGlow
           && FaceSlim == other.FaceSlim && Chin == other.Chin && Jawline == other.Jawline;
}
