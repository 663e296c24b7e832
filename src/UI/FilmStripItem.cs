using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using RaldaVik.Data;

namespace RaldaVik.UI;

/// <summary>
/// Film strip item. Built from a FilmPreset; shows a derived color swatch to
/// hint the look (warm orange for neg, dim for mono).
/// </summary>
public sealed class FilmStripItem
{
    public FilmPreset Preset { get; }

    public string Name => Preset.DisplayName;
    public Visibility LockVisibility { get; }

    private SolidColorBrush? _swatch;
    /// <summary>
    /// Built on first read and cached, so each item creates its brush only once.
    /// </summary>
    public SolidColorBrush Swatch => _swatch ??= new SolidColorBrush(GetSwatchColor(Preset.Params));

    public FilmStripItem(FilmPreset preset, bool locked)
    {
        Preset = preset;
        LockVisibility = locked ? Visibility.Visible : Visibility.Collapsed;
    }

    public override string ToString() => Name;

    private static Color GetSwatchColor(FilmParams p)
    {
        // Checked before IsNegative, so a low-saturation negative preset still gets the mono
        // swatch.
        if (p.Saturation <= 15)
            return Color.FromArgb(255, 42, 42, 46); // mono — neutral dark
        if (p.IsNegative)
            return Color.FromArgb(255, 68, 42, 24);  // warm orange for neg films
        // Use WBRed/WBBlue + Temperature as warmth/coolness indicator.
        int r = System.Math.Clamp(50 + p.WbRed * 3 + p.Temperature * 2, 25, 110);
        int g = System.Math.Clamp(48 + p.ShadowBiasGreen * 2, 25, 95);
        int b = System.Math.Clamp(52 + p.WbBlue * 3 - p.Temperature * 2, 25, 115);
        // The clamps keep each channel within 25..115, so the byte casts never wrap. For example,
        // WbRed 10 and Temperature 5 give red 50+30+10 = 90.
        return Color.FromArgb(255, (byte)r, (byte)g, (byte)b);
    }
}
