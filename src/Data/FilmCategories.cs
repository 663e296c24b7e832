/*
 * Holds two hand-written static tables: nineteen film categories, each grouping preset id strings
 * under a display name and two-letter code, and six long-form guides of headed text sections. The
 * tables are linked only by matching strings, never by references. A category's optional GuideKey
 * equals a guide's Key, and that guide's CategoryName repeats the category's Name. In the shown
 * data, the six categories with a GuideKey are exactly the six categories the guides name. A
 * caller holding a category can pass its GuideKey to FilmGuides.Find to get the guide text.
 */
using System.Collections.Generic;

namespace RaldaVik.Data;

/// <summary>
/// Name is the display label and Code a two-letter short form. Across All, each of the 19 codes
/// differs. PresetIds is kept in declaration order. A null GuideKey means the category has no
/// guide. Record equality compares PresetIds by reference, not by contents, so two categories built
/// from separate but identical arrays are not equal.
/// </summary>
public sealed record FilmCategory(string Name, string Code, IReadOnlyList<string> PresetIds, string? GuideKey = null);

public static class FilmCategories
{
    /// <summary>
    /// Built once when the class is first touched, and read through IReadOnlyList. Group sizes are
    /// not fixed: INSTANT and LOST ERA hold 10 ids, SIGNATURE and NEGATIVE LAB hold 13, and the
    /// rest hold 12. Code that pages or lays out presets must not assume one count. Ids are plain
    /// strings matched elsewhere by value, so renaming one here separates it from whatever it
    /// refers to.
    /// </summary>
    public static readonly IReadOnlyList<FilmCategory> All = new List<FilmCategory>
    {
        new("SIGNATURE", "SG",
            new[] { "original", "usa_wc200", "jpn_cv400", "usa_wc400", "uk_ms400", "usa_wc400w",
                    "jpn_cv400p", "jpn_cv_classic_doc", "ita_rm70", "mex_cdmx85",
                    "grc_ath78", "mar_cas63", "vnm_sai72" }),
        new("PORTRAIT", "PT",
            new[] { "jpn_cv800", "jpn_cv100", "usa_kt100", "jpn_ks200", "usa_fw400", "eur_rc100",
                    "jpn_pt400", "fra_pt200", "usa_pt100", "ita_pt160", "ind_pt800", "ger_pt400" }),
        new("RANGEFINDER", "RF",
            new[] { "eur_rf09_street", "eur_rf24_urban", "eur_rf10_modern", "jpn_rf40_chrome",
                    "eur_rfm1_silver", "jpn_rf33_classic", "eur_rf55_chrome", "eur_rf72_poetic",
                    "jpn_rf18_silver", "jpn_rf01_ccd", "eur_rf88_noir", "jpn_rf95_rain" }),
        new("ICONIC SENSORS", "IC",
            new[] { "jpn_ss_cp", "ger_ss_mc", "usa_ss_y2k", "ger_ss_mc_modern", "jpn_ss_xr",
                    "jpn_ss_np", "ger_ss_tc", "jpn_ss_gs", "swe_ss_mf", "uk_ss_cl", "swe_ss_ms", "jpn_ss_pr" }),
        new("CLASSIC", "CL",
            new[] { "usa_wc500", "usa_wc160", "jpn_rw400", "ger_sr200", "aut_al400",
                    "fra_par80", "bra_rio90", "ind_bom75", "tha_bkk88", "tur_ist95",
                    "prt_lis67", "arg_bue82" }),
        new("VIVID", "VV",
            new[] { "jpn_cv50_vivid", "usa_wc100_vivid", "cine_t500_vivid", "jpn_soft400_vivid",
                    "bra_vv200", "jpn_vv100", "mex_vv400", "ind_vv50", "tha_vv400", "cub_vv100",
                    "eur_vv200", "jpn_vv800" }),
        new("CINEMATIC", "CN",
            new[] { "usa_cs50", "fra_am20", "usa_cs_golden_clean", "usa_cs_golden_burn",
                    "usa_cs_teal_subtle", "usa_cs_teal_bold", "ger_ec500", "usa_cs800",
                    "usa_cs_cold_drama", "usa_cs_void", "usa_ci_ember", "eur_ci_nordic" },
            GuideKey: "cinematic"),
        new("MONO", "MN",
            new[] { "usa_wc400s", "uk_ms400d", "ger_fg80", "cze_rg100",
                    "usa_mn400", "ger_mn125", "uk_mn3200", "jpn_mn50",
                    "fra_mn400", "rus_mn400", "usa_mn100", "cze_mn200" }),
        new("INSTANT", "IN",
            new[] { "ivr_velour_peel", "ivr_opaline_80", "ivr_flashbulb_sat", "ivr_boudoir_plastique",
                    "ivr_demi_reverie", "ivr_solstice_120", "ivr_scope_meridian", "ivr_obscura_nox",
                    "ivr_spectral_ghost", "ivr_reversal_rite" },
            GuideKey: "instant"),
        new("SEPIA", "SP",
            new[] { "uk_se100", "jpn_se200", "ger_se400", "usa_se500",
                    "esp_se300", "swe_se50", "fra_se120", "ita_se250",
                    "tur_sep200", "ind_sep400", "bra_sep150", "chn_sep100" },
            GuideKey: "sepia"),
        new("LOST ERA", "LE",
            new[] { "arc_heat_01", "arc_heat_02", "arc_cold_01", "arc_silver_bleed",
                    "arc_moisture", "arc_light_ghost", "arc_cellulose", "arc_burn_center",
                    "arc_rediscovered", "arc_mono_void" },
            GuideKey: "lost_era"),
        new("EXPIRED FILM", "EX",
            new[] { "usa_wc200_expired", "jpn_cv400_expired", "eur_ms400_expired", "usa_wc400_expired",
                    "cze_rg100_expired", "jpn_cv400p_expired", "uk_ms400_expired",
                    "jpn_cv_classic_doc_expired",
                    "jpn_ex200_mold", "eur_ex400_heat", "usa_ex800_cyan", "ger_ex100_mag" },
            GuideKey: "expired"),
        new("GOLDEN HOUR", "GH",
            new[] { "gh_lisbon_eve", "gh_naples_dusk", "gh_marrakech_set", "gh_porto_amber",
                    "gh_bali_golden", "gh_cairo_eve", "gh_tuscany_gold", "gh_oaxaca_warm",
                    "gh_santorini_set", "gh_jaipur_eve", "gh_capetown_gold", "gh_kyoto_eve" }),
        new("DOCUMENTARY", "DC",
            new[] { "doc_cairo_65", "doc_saigon_68", "doc_belfast_72", "doc_detroit_67",
                    "doc_soweto_76", "doc_beirut_82", "doc_warsaw_56", "doc_havana_60",
                    "doc_algiers_62", "doc_calcutta_71", "doc_nairobi_63", "doc_budapest_56" }),
        new("SLIDE FILM", "SL",
            new[] { "sld_geneva_72", "sld_zurich_78", "sld_vienna_80", "sld_milan_75",
                    "sld_munich_68", "sld_oslo_82", "sld_stockholm_76", "sld_helsinki_79",
                    "sld_amsterdam_71", "sld_brussels_74", "sld_copenhagen_83", "sld_reykjavik_85" }),
        new("CROSS PROCESS", "XP",
            new[] { "xp_bangkok_90", "xp_manila_88", "xp_jakarta_92", "xp_seoul_95",
                    "xp_taipei_91", "xp_hongkong_87", "xp_singapore_93", "xp_kualalumpur_89",
                    "xp_colombo_94", "xp_dhaka_96", "xp_kathmandu_91", "xp_yangon_88" }),
        new("PUSH PROCESS", "PP",
            new[] { "psh_berlin_77", "psh_hamburg_82", "psh_warsaw_81", "psh_prague_88",
                    "psh_belgrade_79", "psh_zagreb_83", "psh_bucharest_85", "psh_sofia_80",
                    "psh_athens_76", "psh_ankara_84", "psh_istanbul_78", "psh_nicosia_87" }),
        new("INFRARED", "IR",
            new[] { "ir_highland_01", "ir_desert_01", "ir_forest_01", "ir_coast_01",
                    "ir_urban_01", "ir_valley_01", "ir_savanna_01", "ir_tundra_01",
                    "ir_canyon_01", "ir_rice_01", "ir_alpine_01", "ir_delta_01" }),
        new("NEGATIVE LAB", "NL",
            new[] { "neg_true_color",      "neg_lab_vintage",   "neg_lab_tokyo",    "neg_lab_soft",
                    "neg_lab_doc",          "neg_lab_warm",      "neg_lab_pastel",    "neg_lab_classic",
                    "neg_lab_window",       "neg_lab_haze",      "neg_lab_pop",       "neg_lab_dusk",
                    "neg_lab_glow" },
            GuideKey: "negative_lab"),
    };
}

/// <summary>
/// One headed block of guide text. Heading is the short title and Body the paragraph shown under
/// it.
/// </summary>
public sealed record FilmGuideSection(string Heading, string Body);

/// <summary>
/// Key is the lookup string used by Find and matched by FilmCategory.GuideKey. CategoryName is the
/// matching FilmCategory.Name held as text, so a category rename must be mirrored here by hand.
/// Sections keeps its array order.
/// </summary>
public sealed record FilmGuide(
    string Key,
    string Title,
    string Subtitle,
    string CategoryName,
    IReadOnlyList<FilmGuideSection> Sections);

/// <summary>
/// Holds the guide table and a lookup by key. Because All is a static field initializer, it is
/// filled before Find or any other member of the class is first used. That holds even though Find
/// is declared above All.
/// </summary>
public static class FilmGuides
{
    /// <summary>
    /// Does a linear scan over the six guides and returns the first one whose Key matches, or null.
    /// For example, Find("sepia") returns the third guide. Find("Sepia") and Find("unknown") both
    /// return null, because the comparison is case-sensitive.
    /// </summary>
    public static FilmGuide? Find(string key)
    {
        // Null, empty or all-whitespace keys return null before the scan runs. This covers
        // categories whose GuideKey was left null, so callers can pass it straight through.
        if (string.IsNullOrWhiteSpace(key)) return null;
        // String == compares ordinally and is case-sensitive, with no trimming. If two guides ever
        // share a Key, only the earlier one in All can be found.
        foreach (var g in All)
            if (g.Key == key) return g;
        // Reached for any key that no guide carries. Callers must handle a null guide.
        return null;
    }

    /// <summary>
    /// Each guide has exactly three sections. Their Key values match the GuideKey strings in
    /// FilmCategories.All: cinematic, instant, sepia, lost_era, expired and negative_lab. The
    /// figures inside the bodies, such as +0.3 EV, Fade +0.10 to +0.25 and Intensity 60%–100%, are
    /// only text shown to the reader. No code here reads or applies them.
    /// </summary>
    public static readonly IReadOnlyList<FilmGuide> All = new List<FilmGuide>
    {
        new(
            Key: "cinematic",
            Title: "Cinematic Film Stocks",
            Subtitle: "Motion-picture tungsten & daylight color science",
            CategoryName: "CINEMATIC",
            Sections: new[]
            {
                new FilmGuideSection("Motion-Picture Origin",
                    "Cinematic presets are inspired by 35mm cinema emulsions designed for high dynamic range, smooth highlight roll-off, and rich shadow depth."),
                new FilmGuideSection("Halation & Bloom",
                    "Use Analog Develop mode to reveal warm red-orange halation around bright night lights, neon signs, and backlit edges — the signature glow of remjet-removed cinema stocks."),
                new FilmGuideSection("Best Subjects",
                    "Night street scenes, moody indoor portraits, tungsten café lighting, and golden-hour widescreen frames. Try +0.3 to +0.5 EV with slight negative Shadows for crisp theater contrast."),
            }),

        new(
            Key: "instant",
            Title: "Instant & Peel-Apart Film",
            Subtitle: "Dreamy contrast, creamy highlights & nostalgic shifts",
            CategoryName: "INSTANT",
            Sections: new[]
            {
                new FilmGuideSection("Organic Imperfection",
                    "Instant stocks trade razor sharpness for airy softness, lifted shadows, and delicate magenta/cyan color drifts that feel tangible and personal."),
                new FilmGuideSection("Shooting & Editing Tips",
                    "Pair Instant presets with subtle Fade (+0.10 to +0.25) and Vignette (+0.20) to emulate vintage bellows lenses and integral instant frames."),
                new FilmGuideSection("Best Subjects",
                    "Everyday candid portraits, sunlit interiors, travel still-lifes, and soft overcast afternoons."),
            }),

        new(
            Key: "sepia",
            Title: "Sepia Archive",
            Subtitle: "Timeless warm monochrome & museum toning",
            CategoryName: "SEPIA",
            Sections: new[]
            {
                new FilmGuideSection("Silver-to-Sepia Chemistry",
                    "Traditional sepia toning converts metallic silver into silver sulfide, creating archival brown-gold prints that resist fading for generations."),
                new FilmGuideSection("Tonal Control",
                    "Adjust Exposure and Contrast to sculpt sculptural highlights while keeping shadows warm and velvety rather than muddy."),
                new FilmGuideSection("Best Subjects",
                    "Historic architecture, timeless portraiture, misty landscapes, and heritage documentary storytelling."),
            }),

        new(
            Key: "lost_era",
            Title: "Lost Era Archive",
            Subtitle: "Discontinued emulsions & rediscovered negatives",
            CategoryName: "LOST ERA",
            Sections: new[]
            {
                new FilmGuideSection("Recovered Aesthetics",
                    "Inspired by historic film stocks no longer manufactured — from deep, richly saturated archival slides to heat-aged negatives found decades later."),
                new FilmGuideSection("Embrace Analog Mode",
                    "Lost Era presets come alive in Analog mode where grain roughness, soft micro-contrast, and subtle color shifts recreate authentic archive prints."),
                new FilmGuideSection("Best Subjects",
                    "Travel photography, heritage streets, vintage cars, and nostalgic family memories."),
            }),

        new(
            Key: "expired",
            Title: "Expired Film",
            Subtitle: "Base fog, color crossover & unpredictable charm",
            CategoryName: "EXPIRED FILM",
            Sections: new[]
            {
                new FilmGuideSection("How Film Ages",
                    "Years past expiration, heat and cosmic radiation raise base fog, desaturate shadows, and shift color channels toward warm amber, magenta, or cyan."),
                new FilmGuideSection("Creative Balance",
                    "Use the Intensity slider (60%–100%) to dial in anything from a gentle retro patina to dramatic decade-old expired roll character."),
                new FilmGuideSection("Best Subjects",
                    "Sun-drenched summer beaches, candid road trips, concerts, and experimental street frames."),
            }),

        new(
            Key: "negative_lab",
            Title: "Negative Lab (C-41 Inversion)",
            Subtitle: "Convert scanned 35mm film negatives into positive prints",
            CategoryName: "NEGATIVE LAB",
            Sections: new[]
            {
                new FilmGuideSection("Orange Mask Removal",
                    "Color negative (C-41) film carries an orange base mask that compresses the blue channel. Negative Lab presets invert RGB channels and neutralize the orange mask automatically."),
                new FilmGuideSection("Fine-Tuning Your Scan",
                    "Start with 'True Color' for a clean baseline, then adjust Warmth, Tint, Exposure, and Contrast to match your backlight source (CRI 95+ LED pad or daylight window)."),
                new FilmGuideSection("Tip for Best Results",
                    "Crop out bright film sprockets or light-table borders before inverting so highlights and shadows balance naturally."),
            }),
    };
}
