/*
 * Turns each FilmBrand value into a short English phrase describing its look, through one
 * switch-expression extension method. Any value without its own arm falls back to the generic
 * analog-film phrase, including a number cast to the enum that has no name.
 */
namespace RaldaVik.Data;

public static class FilmBrandExtensions
{
    /// <summary>
    /// The discard arm makes the switch total, so an unlisted value yields a phrase instead of
    /// throwing SwitchExpressionException.
    /// </summary>
    public static string ToSeoPhrase(this FilmBrand brand) => brand switch
    {
        FilmBrand.WarmClassic    => "warm, classic film tones",
        FilmBrand.CoolVivid      => "cool, vivid film color",
        FilmBrand.SaturatedRed   => "bold, saturated red-punch color",
        FilmBrand.CineScope      => "cinematic widescreen color grading",
        FilmBrand.MonoSilver     => "silver monochrome contrast",
        FilmBrand.RetroWarm      => "retro, nostalgic warm tones",
        FilmBrand.ArtLomo        => "vibrant, oversaturated toy-camera art tones",
        FilmBrand.FineGrainBw    => "fine-grain black & white",
        FilmBrand.RawGrain       => "raw, heavy grain texture",
        FilmBrand.EastCinematic  => "East Asian cinematic color",
        FilmBrand.SensorSim      => "clean digital sensor rendering",
        FilmBrand.SepiaArchive   => "sepia archival tones",
        FilmBrand.GoldenEra      => "golden-era classic warmth",
        FilmBrand.Original       => "natural, unfiltered color",
        _                        => "analog 35mm film tones",
    };
}
