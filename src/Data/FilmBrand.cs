namespace RaldaVik.Data;

/// <summary>The look family a preset belongs to. Original is the unprocessed photo.</summary>
public enum FilmBrand
{
    Original,
    WarmClassic,
    CoolVivid,
    SaturatedRed,
    CineScope,
    MonoSilver,
    RetroWarm,
    ArtLomo,
    FineGrainBw,
    RawGrain,
    EastCinematic,
    SensorSim,
    SepiaArchive,
    GoldenEra,
}
