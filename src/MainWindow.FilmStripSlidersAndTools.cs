/*
 * Drives the preset film strip and the editing tools around the photo canvas. The strip holds the
 * visible presets, locking paid ones while billing is not unlocked, and each preset gets one
 * cached thumbnail. A pick in the strip goes through SelectPreset, which resets the sliders,
 * refreshes the header and asks for a save and a preview render. Slider values pass both ways
 * through the shared _adj state, guarded by _suppressSliderEvents, while _syncingSelection guards
 * the strip's own selection events. Edits that change the look end with ScheduleSessionSave and
 * RequestPreviewRender. The remaining handlers cover hold-to-compare, split-compare clipping and
 * dragging, quarter-turn rotation, the histogram toggle and wheel zoom.
 */
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using CornerRadiusType = Microsoft.UI.Xaml.CornerRadius;
using RectangleType = Microsoft.UI.Xaml.Shapes.Rectangle;
using RaldaVik.Data;
using RaldaVik.Engine;
using RaldaVik.UI;
using SkiaSharp;

namespace RaldaVik;

// Film strip, preset header, adjustment sliders and photo tools (zoom, split compare, rotate, histogram).
public sealed partial class MainWindow
{

    void RebuildFilmStrip()
    {
        // Kept as a list because SyncStripSelection uses FindIndex on it, and its order matches
        // the ItemsSource built below.
        _visiblePresets = GetVisiblePresets().ToList();
        _stripUnlocked = _billing.IsUnlocked;
        // Replacing ItemsSource raises SelectionChanged; with this flag set, the handler ignores
        // it, so a rebuild never switches presets or resets sliders.
        _syncingSelection = true;
        // Build the item list fresh (new FilmStripItem objects) rather than reassigning the same list
        // instance — setting ItemsSource to the identical object would be a no-op.
        FilmStripList.ItemsSource = _visiblePresets.Select(p =>
            new FilmStripItem(p, locked: !p.IsFree && !_billing.IsUnlocked)).ToList();
        _syncingSelection = false;
        // Shown when the search or category filter leaves no presets.
        FilmStripEmptyText.Visibility = _visiblePresets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Re-selects the current preset in the new list; if it was filtered out, the strip ends up
        // with no selection.
        SyncStripSelection();
    }

    void SyncStripSelection()
    {
        _syncingSelection = true;
        // FindIndex returns -1 when the preset is not in the list, which clears the selection;
        // that is why SelectedItem is null-checked next.
        FilmStripList.SelectedIndex = _visiblePresets.FindIndex(p => p.Id == _selectedPreset.Id);
        if (FilmStripList.SelectedItem != null) FilmStripList.ScrollIntoView(FilmStripList.SelectedItem);
        _syncingSelection = false;
    }

    void FilmStripList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection) return;           // programmatic sync — don't re-render / re-save
        // The Id check stops a re-pick of the current preset from calling SelectPreset, which
        // would wipe the user's slider values.
        if (FilmStripList.SelectedItem is FilmStripItem item && item.Preset.Id != _selectedPreset.Id)
            SelectPreset(item.Preset, resetSliders: true);
    }

    /// <summary>
    /// Sets each cell's &lt;Image&gt; Source as it is realized; recycled cells are cleared.
    /// Returning a shared cached bitmap skips a conversion per cell.
    /// </summary>
    void FilmStripList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Leaves the cell untouched if its template has no ThumbImage element.
        if (args.ItemContainer.ContentTemplateRoot is not FrameworkElement root ||
            root.FindName("ThumbImage") is not Image image) return;
        // Recycled containers are cleared so a reused cell never shows another preset's thumbnail;
        // GetThumbnail also returns null while no base image exists.
        image.Source = args.InRecycleQueue || args.Item is not FilmStripItem item ? null : GetThumbnail(item.Preset);
    }

    /// <summary>
    /// Pushes the current thumbnails into every item the GridView has already realized.
    /// </summary>
    void RefreshVisibleThumbnails()
    {
        // ItemsPanelRoot is null until the panel has been realized, so there is nothing to update
        // yet.
        if (FilmStripList.ItemsPanelRoot is not Panel panel) return;
        foreach (UIElement child in panel.Children)
        {
            // ItemFromContainer maps each realized container back to its FilmStripItem, so only
            // cells bound to presets get updated.
            if (child is not ListViewItem cell || cell.ContentTemplateRoot is not FrameworkElement root ||
                FilmStripList.ItemFromContainer(cell) is not FilmStripItem item) continue;
            if (root.FindName("ThumbImage") is Image image) image.Source = GetThumbnail(item.Preset);
        }
    }

    WriteableBitmap? GetThumbnail(FilmPreset preset)
    {
        // With no base thumbnail loaded, cells get no image; RefreshVisibleThumbnails can fill
        // them in once one exists.
        if (_thumbBase == null) return null;
        // The cache is keyed by preset Id, so every cell showing the same preset shares one bitmap
        // instance.
        if (_thumbCache.TryGetValue(preset.Id, out var cached)) return cached;
        // _thumbScratch is only ever touched here, on the UI thread, so it is reused across calls
        // instead of allocating a fresh SKBitmap per uncached cell.
        _thumbScratch ??= new SKBitmap(_thumbBase.Info);
        // Rendered with NeutralAdjustments so the thumbnail shows the preset alone, not the
        // current slider values; the scratch bitmap is overwritten on every call, so it is
        // converted before the next render.
        PhotoProcessor.RenderColorPreview(_thumbBase, _thumbScratch, preset, NeutralAdjustments, null);
        return _thumbCache[preset.Id] = BitmapInterop.ToWriteableBitmap(_thumbScratch);
    }

    void SelectPreset(FilmPreset preset, bool resetSliders)
    {
        _selectedPreset = preset;
        // Cleared on every preset switch, so only an exposure move made after this point counts as
        // touched.
        _exposureTouched = false;
        if (resetSliders)
        {
            // Template defaults; the analog amount and portrait settings survive switching presets.
            float analog = _adj.AnalogAmount, evenSkin = _adj.EvenSkin, skinGlow = _adj.SkinGlow, faceSlim = _adj.FaceSlim, chin = _adj.Chin, jawline = _adj.Jawline;
            // Reset brings back template defaults, then the six values saved above are written
            // back over them.
            _adj.Reset();
            _adj.AnalogAmount = analog; _adj.EvenSkin = evenSkin; _adj.SkinGlow = skinGlow; _adj.FaceSlim = faceSlim; _adj.Chin = chin; _adj.Jawline = jawline;
            // Pushes the new _adj values into the sliders without raising their change handler.
            SyncSlidersFromState();
        }

        // Updates the header first, then the strip highlight and button label, and only then
        // schedules the save and render for the new preset.
        UpdatePresetHeaderUi();
        SyncStripSelection();
        UpdateDevelopButtonLabel();
        ScheduleSessionSave();
        RequestPreviewRender();
    }

    void UpdatePresetHeaderUi()
    {
        // Takes the first category whose PresetIds contain the preset; with no match, the code
        // falls back to "35" and the upper-cased brand name.
        var category = FilmCategories.All.FirstOrDefault(c => c.PresetIds.Contains(_selectedPreset.Id));
        ActivePresetCategoryCode.Text = category?.Code ?? "35";
        ActivePresetBrandText.Text = category?.Name ?? _selectedPreset.Brand.ToString().ToUpperInvariant();
        ActivePresetNameText.Text = _selectedPreset.DisplayName;
        SplitFilmTagText.Text = _selectedPreset.DisplayName;
        // Same lock rule the strip uses: a preset that is not free stays locked until billing is
        // unlocked.
        bool locked = !_selectedPreset.IsFree && !_billing.IsUnlocked;
        ActivePresetLockBadge.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        WelcomeFilmText.Text = _selectedPreset.DisplayName;
        // The original preset applies no film color, so intensity is disabled for it.
        IntensitySlider.IsEnabled = !_selectedPreset.IsOriginal;
        AnalogSlider.IsEnabled = PhotoProcessor.HasAnalogEffects(_selectedPreset);
        UpdateModeCompareUi();

        // Picks one of three spec lines: original, negative presets, or the grain, halation and
        // bloom values of the preset's parameters.
        ActivePresetSpecsText.Text = _selectedPreset.IsOriginal ? "No film color · your photo as shot"
            : _selectedPreset.Params.IsNegative ? "C-41 Negative Inversion · Orange Mask Removal"
            : $"Grain {_selectedPreset.Params.Grain} · Halation {_selectedPreset.Params.Halation} · Bloom {_selectedPreset.Params.Bloom}";

        // The star glyph and color follow membership in the saved favorites list.
        bool fav = _settings.Data.FavoritePresetIds.Contains(_selectedPreset.Id);
        FavoriteIcon.Glyph = fav ? "\uE735" : "\uE734"; // FavoriteStar : OutlineStar
        FavoriteIcon.Foreground = fav ? AccentBrush : TextMidBrush;
    }

    void PresetSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke restarts _searchTimer instead of filtering at once; events raised before
        // the UI is ready are ignored.
        if (_isUiReady) Restart(_searchTimer);
    }

    void ApplySearch()
    {
        // Returns early when the query has not changed, so a repeat call does not rebuild the
        // strip.
        if (_searchQuery == PresetSearchBox.Text) return;
        _searchQuery = PresetSearchBox.Text;
        // Category tabs are refreshed before the strip is rebuilt for the new query.
        UpdateCategoryTabsUi();
        RebuildFilmStrip();
    }

    void FilmPanelToggle_Click(object sender, RoutedEventArgs e)
    {
        SetFilmPanelVisible(FilmPanel.Visibility != Visibility.Visible);
    }

    void SetFilmPanelVisible(bool visible)
    {
        FilmPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The column collapses to zero width when hidden and opens to a fixed 310 px when shown.
        FilmPanelColumn.Width = visible ? new Microsoft.UI.Xaml.GridLength(310) : new Microsoft.UI.Xaml.GridLength(0);
        FilmPanelToggleIcon.Glyph = visible ? "\uE89F" : "\uE8A0";
        FilmPanelToggleIcon.Foreground = visible ? TextMidBrush : AccentBrush;
        // Saves only on a real change, so applying the already stored value does not schedule a
        // save.
        if (_settings.Data.ShowFilmPanel != visible)
        {
            _settings.Data.ShowFilmPanel = visible;
            ScheduleSessionSave();
        }
        // Re-syncs on show so the current preset is selected and scrolled into view in the
        // reopened strip.
        if (visible) SyncStripSelection();
    }

    // ----- Adjustments / sliders -----

    void SyncSlidersFromState()
    {
        // Each Value assignment below would raise AdjustmentSlider_ValueChanged, which reads every
        // slider back into _adj; mid-sync, sliders not yet set still hold old values and would
        // overwrite the new state.
        _suppressSliderEvents = true;
        IntensitySlider.Value = _adj.Intensity;
        ExposureSlider.Value = _adj.Exposure;
        ContrastSlider.Value = _adj.Contrast;
        HighlightsSlider.Value = _adj.Highlights;
        ShadowsSlider.Value = _adj.Shadows;
        SaturationSlider.Value = _adj.Saturation;
        FadeSlider.Value = _adj.Fade;
        WarmthSlider.Value = _adj.Warmth;
        TintSlider.Value = _adj.Tint;
        VignetteSlider.Value = _adj.Vignette;
        AnalogSlider.Value = _adj.AnalogAmount;
        EvenSkinSlider.Value = _adj.EvenSkin;
        SkinGlowSlider.Value = _adj.SkinGlow;
        FaceSlimSlider.Value = _adj.FaceSlim;
        ChinSlider.Value = _adj.Chin;
        JawlineSlider.Value = _adj.Jawline;
        // A loaded look with Chin or Jawline at 0.005 or more opens the extra portrait controls so
        // those values can be seen.
        if (_adj.Chin >= 0.005f || _adj.Jawline >= 0.005f) ShowPortraitMore(true); // reveal a loaded look's moved controls
        _suppressSliderEvents = false;
        // Readouts are refreshed after suppression ends, from the final _adj values.
        UpdateSliderReadouts();
    }

    void AdjustmentSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Value-changed also fires while sliders are synced from state
        if (!_isUiReady || _suppressSliderEvents) return;
        // Every slider is read whatever the sender, so _adj always mirrors the whole slider panel.
        _adj.Intensity = (float)IntensitySlider.Value;
        _adj.Exposure = (float)ExposureSlider.Value;
        _adj.Contrast = (float)ContrastSlider.Value;
        _adj.Highlights = (float)HighlightsSlider.Value;
        _adj.Shadows = (float)ShadowsSlider.Value;
        _adj.Saturation = (float)SaturationSlider.Value;
        _adj.Fade = (float)FadeSlider.Value;
        _adj.Warmth = (float)WarmthSlider.Value;
        _adj.Tint = (float)TintSlider.Value;
        _adj.Vignette = (float)VignetteSlider.Value;
        _adj.AnalogAmount = (float)AnalogSlider.Value;
        _adj.EvenSkin = (float)EvenSkinSlider.Value;
        _adj.SkinGlow = (float)SkinGlowSlider.Value;
        _adj.FaceSlim = (float)FaceSlimSlider.Value;
        _adj.Chin = (float)ChinSlider.Value;
        _adj.Jawline = (float)JawlineSlider.Value;
        // Marks exposure as set by the user for this preset; SelectPreset clears the mark.
        if (sender == ExposureSlider) _exposureTouched = true;
        // Moving the analog slider while analog mode is off switches it on.
        if (sender == AnalogSlider && !_analogMode) { SetAnalogMode(true); return; }
        // Readouts, save and render run only for slider moves that did not take the early return
        // above.
        UpdateSliderReadouts();
        ScheduleSessionSave();
        RequestPreviewRender();
    }

    void UpdateSliderReadouts()
    {
        // Intensity is highlighted when it differs from 1 by more than 0.01; for example, 0.85
        // shows "85%" in the bright brush.
        SetReadout(IntensityValText, $"{_adj.Intensity * 100:0}%", MathF.Abs(_adj.Intensity - 1f) > 0.01f);
        // The format gives "+0.50 EV" for 0.5, "-0.25 EV" for -0.25 and "0.0 EV" for zero.
        SetReadout(ExposureValText, $"{_adj.Exposure:+0.00;-0.00;0.0} EV", MathF.Abs(_adj.Exposure) > 0.01f);
        // Overrides the faint brush SetReadout chose, so exposure at zero still shows in the
        // bright brush.
        if (MathF.Abs(_adj.Exposure) <= 0.01f) ExposureValText.Foreground = TextHighBrush;
        // Signed sliders are shown scaled by 100: 0.25 becomes "+25", -0.1 becomes "-10" and 0
        // becomes "0".
        SetReadout(ContrastValText, $"{_adj.Contrast * 100:+0;-0;0}", MathF.Abs(_adj.Contrast) > 0.01f);
        SetReadout(HighlightsValText, $"{_adj.Highlights * 100:+0;-0;0}", MathF.Abs(_adj.Highlights) > 0.01f);
        SetReadout(ShadowsValText, $"{_adj.Shadows * 100:+0;-0;0}", MathF.Abs(_adj.Shadows) > 0.01f);
        SetReadout(SaturationValText, $"{_adj.Saturation * 100:+0;-0;0}", MathF.Abs(_adj.Saturation) > 0.01f);
        // Fade and the later one-sided sliders show unsigned values and count as modified only
        // above 0.01.
        SetReadout(FadeValText, $"{_adj.Fade * 100:0}", _adj.Fade > 0.01f);
        SetReadout(WarmthValText, $"{_adj.Warmth * 100:+0;-0;0}", MathF.Abs(_adj.Warmth) > 0.01f);
        SetReadout(TintValText, $"{_adj.Tint * 100:+0;-0;0}", MathF.Abs(_adj.Tint) > 0.01f);
        SetReadout(VignetteValText, $"{_adj.Vignette * 100:0}", _adj.Vignette > 0.01f);
        SetReadout(EvenSkinValText, $"{_adj.EvenSkin * 100:0}", _adj.EvenSkin > 0.01f);
        SetReadout(SkinGlowValText, $"{_adj.SkinGlow * 100:0}", _adj.SkinGlow > 0.01f);
        SetReadout(FaceSlimValText, $"{_adj.FaceSlim * 100:0}", _adj.FaceSlim > 0.01f);
        SetReadout(ChinValText, $"{_adj.Chin * 100:0}", _adj.Chin > 0.01f);
        SetReadout(JawlineValText, $"{_adj.Jawline * 100:0}", _adj.Jawline > 0.01f);
        // Analog shows "Off" while analog mode is off, and is highlighted only when the mode is on
        // and the amount is below 0.99.
        SetReadout(AnalogValText, _analogMode ? $"{_adj.AnalogAmount * 100:0}%" : "Off", _analogMode && _adj.AnalogAmount < 0.99f);
    }

    static void SetReadout(TextBlock tb, string text, bool modified)
    {
        tb.Text = text;
        // Values at their default are drawn faint, changed ones bright.
        tb.Foreground = modified ? TextHighBrush : TextFaintBrush;
    }

    void SliderLabel_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // The label's Tag names the slider to reset; an unknown tag changes nothing, but the sync,
        // save and render below still run.
        if (sender is FrameworkElement fe && fe.Tag is string id)
        {
            switch (id)
            {
                // Intensity and analog default to 1; every other slider defaults to 0.
                case "intensity": _adj.Intensity = 1f; break;
                case "exposure": _adj.Exposure = 0f; break;
                case "contrast": _adj.Contrast = 0f; break;
                case "highlights": _adj.Highlights = 0f; break;
                case "shadows": _adj.Shadows = 0f; break;
                case "saturation": _adj.Saturation = 0f; break;
                case "fade": _adj.Fade = 0f; break;
                case "warmth": _adj.Warmth = 0f; break;
                case "tint": _adj.Tint = 0f; break;
                case "vignette": _adj.Vignette = 0f; break;
                case "analog": _adj.AnalogAmount = 1f; break;
                case "evenskin": _adj.EvenSkin = 0f; break;
                case "skinglow": _adj.SkinGlow = 0f; break;
                case "faceslim": _adj.FaceSlim = 0f; break;
                case "chin": _adj.Chin = 0f; break;
                case "jawline": _adj.Jawline = 0f; break;
            }
            // SyncSlidersFromState suppresses ValueChanged, so the save and render must be
            // requested here directly.
            SyncSlidersFromState();
            ScheduleSessionSave();
            RequestPreviewRender();
        }
    }

    void ResetSlidersButton_Click(object sender, RoutedEventArgs e)
    {
        // A full reset, unlike SelectPreset, also clears the analog amount and the portrait
        // values.
        _adj.Reset();
        SyncSlidersFromState();
        ScheduleSessionSave();
        RequestPreviewRender();
        ShowToast("Adjustments reset");
    }

    void FavoriteBtn_Click(object sender, RoutedEventArgs e)
    {
        // Read before toggling, because un-favoriting a preset while the favorites tab is open
        // removes it from the visible list, so the strip must be rebuilt.
        bool wasFavorites = _activeCategoryKey == "FAVORITES";
        _settings.ToggleFavorite(_selectedPreset.Id);
        UpdatePresetHeaderUi();
        RebuildCategoryTabs();
        if (wasFavorites) RebuildFilmStrip();
    }

    // ----- Hold-to-compare -----

    void SetHoldOriginal(bool holding)
    {
        // Does nothing without a photo or when the state is unchanged.
        if (_source == null || _isHoldingOriginal == holding) return;
        _isHoldingOriginal = holding;
        // Hides the filtered preview through opacity, so its layout stays in place while held.
        PreviewImage.Opacity = holding ? 0 : 1;
        UpdateStatusPill();
    }

    void UpdateStatusPill()
    {
        // The pill text is always "ORIGINAL"; only its visibility follows the hold state.
        CanvasStatusText.Text = "ORIGINAL";
        CanvasStatusPill.Visibility = _isHoldingOriginal ? Visibility.Visible : Visibility.Collapsed;
        // Zoom readout only when there's a photo to zoom and split-compare isn't active.
        ZoomPill.Visibility = _source != null && !_isSplitMode ? Visibility.Visible : Visibility.Collapsed;
        // Zoom at or below 1.01 shows "Fit"; for example, 2.5 shows "250%".
        ZoomLevelText.Text = _zoom <= 1.01 ? "Fit" : $"{_zoom * 100:0}%";
        ZoomOutBtn.IsEnabled = _zoom > 1.01;
        // The small tolerances keep float rounding from leaving a button enabled at the limit.
        ZoomInBtn.IsEnabled = _zoom < MaxZoom - 0.01;
        UpdatePhotoCursor();
    }

    // ----- Tool toggles (zoom / split / histogram) -----

    static void SetToolActive(Button button, FontIcon icon, bool active)
    {
        // Active tools get the segment highlight background and the bright icon color.
        button.Background = active ? SegmentOnBrush : TransparentBrush;
        icon.Foreground = active ? TextHighBrush : TextMidBrush;
    }

    void SplitCompareBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_source == null) return;
        _isSplitMode = !_isSplitMode;
        // Zoom is reset on entry, and wheel zoom is blocked while split mode is on.
        if (_isSplitMode) ResetZoom(); // split compare works on the unzoomed canvas
        UpdateStatusPill();
        SetToolActive(SplitCompareBtn, SplitCompareIcon, _isSplitMode);
        SplitOverlayCanvas.Visibility = _isSplitMode ? Visibility.Visible : Visibility.Collapsed;

        if (!_isSplitMode)
        {
            // Without the clip, the whole filtered image shows again.
            PreviewImage.Clip = null;          // back to showing the full filtered image
            return;
        }

        // Applies the clip at once for the current split position.
        UpdateSplitClipLayout();
    }

    void PhotoCanvasHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSplitClipLayout();

    void SplitFilmTag_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSplitClipLayout();

    void ViewportContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip tracks the container size, so zoomed content is cut off at the viewport edges.
        _viewportClip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
        UpdateBatchUi();
        UpdateBottomToolsLayout(e.NewSize.Width);
    }

    // When the zoom pill and the mode-compare card wouldn't fit side by side, lift the card and
    // the histogram overlay above it.
    void UpdateBottomToolsLayout(double width)
    {
        // Until the pill and card have been laid out, ActualWidth is 0, so estimates of 120 and
        // 320 are used.
        double zoomW = ZoomPill.ActualWidth > 0 ? ZoomPill.ActualWidth : 120;
        double compW = ModeCompareCard.ActualWidth > 0 ? ModeCompareCard.ActualWidth : 320;
        // For example, 18 + 120 + 12 + 320 + 18 = 488, so a 480-px-wide viewport stacks the card
        // above the zoom pill.
        bool stack = (18 + zoomW + 12 + compW + 18) > width; // gap between them + right margin, roughly
        ModeCompareCard.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 18, stack ? 58 : 18);
        // When stacked, the histogram sits 131 px above the lifted card's 58-px margin, at 189
        // instead of 62.
        HistogramOverlay.Margin = new Microsoft.UI.Xaml.Thickness(18, 0, 0, stack ? (131 + 58) : 62);
    }

    void UpdateSplitClipLayout()
    {
        if (!_isSplitMode || _source == null) return;
        double canvasW = PhotoCanvasHost.ActualWidth, canvasH = PhotoCanvasHost.ActualHeight;
        // Skips the layout until the canvas has a real size.
        if (canvasW <= 1 || canvasH <= 1) return;

        // Turns the split fraction into a canvas x coordinate.
        double splitX = canvasW * _splitFraction;
        double displayW = PreviewImage.ActualWidth;
        double displayH = PreviewImage.ActualHeight;
        // The preview is centered horizontally in the canvas, so its left edge sits half the spare
        // width in.
        double imageLeft = (canvasW - displayW) / 2;

        // Reveal only the right portion of the filtered image
        double clipLeft = Math.Clamp(splitX - imageLeft, 0, displayW);
        // Example: canvas 1000, image 800, imageLeft 100 and fraction 0.5 give splitX 500 and
        // clipLeft 400, so the right 400 px are shown; a split left of the image clamps to 0 and
        // shows it all.
        _splitClip.Rect = new Windows.Foundation.Rect(clipLeft, 0, Math.Max(0, displayW - clipLeft), displayH);
        PreviewImage.Clip = _splitClip;

        // Divider line + handle
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SplitDividerLine, splitX - 1);
        // The line spans the full canvas height at the split point.
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(SplitDividerLine, 0);
        SplitDividerLine.Height = canvasH;

        // Offsets of 15 place the handle's top-left corner 15 px left of and above the split point
        // at mid-height.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SplitHandle, splitX - 15);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(SplitHandle, canvasH / 2 - 15);

        // Film tag anchored to the canvas's right edge.
        SplitFilmTag.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        // A Canvas child's ActualWidth doesn't reflect its measured size immediately after a Measure
        // call — DesiredSize is the value that's already updated by the time this code runs.
        double tagWidth = Math.Max(SplitFilmTag.ActualWidth, SplitFilmTag.DesiredSize.Width);
        // Keeps a 14-px gap from the right edge; Math.Max stops a wide tag from going past the
        // left edge.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SplitFilmTag, Math.Max(0, canvasW - tagWidth - 14));
    }

    void SplitHandle_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Capturing the pointer keeps move events coming when the drag leaves the small handle.
        _isDraggingSplit = true;
        SplitHandle.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void SplitHandle_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_isDraggingSplit) return;
        // The position is taken relative to the canvas so it matches splitX in
        // UpdateSplitClipLayout.
        var position = e.GetCurrentPoint(PhotoCanvasHost).Position;
        if (PhotoCanvasHost.ActualWidth > 1)
        {
            // Clamped to 5%–95% so the handle never reaches the edge; x = 30 on a 1000-px canvas
            // gives 0.05.
            _splitFraction = Math.Clamp(position.X / PhotoCanvasHost.ActualWidth, 0.05, 0.95);
            UpdateSplitClipLayout();
        }
        e.Handled = true;
    }

    void SplitHandle_PointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Ends the drag if capture is lost without a release event.
        _isDraggingSplit = false;
    }

    void SplitHandle_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Releases only a drag this handle started.
        if (!_isDraggingSplit) return;
        _isDraggingSplit = false;
        SplitHandle.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    void RotateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_source == null) return;
        // Accumulates quarter turns, cycling 0, 90, 180 and 270.
        _rotationDeg = (_rotationDeg + 90) % 360;
        // In batch mode the rotation is stored under the current photo's path.
        if (_batchPaths.Count > 0) _rotations[_batchPaths[_batchIndex]] = _rotationDeg;
        // Full width and height are passed swapped, since a quarter turn swaps the image's
        // dimensions.
        SetSource(PhotoProcessor.RotateBitmap(_source.Bitmap, 90), _fullHeight, _fullWidth);
        ScheduleSessionSave();
    }

    void HistogramBtn_Click(object sender, RoutedEventArgs e)
    {
        _showHistogram = !_showHistogram;
        // Both the overlay and the image inside it are shown or hidden together.
        HistogramOverlay.Visibility = HistogramImage.Visibility = _showHistogram ? Visibility.Visible : Visibility.Collapsed;
        SetToolActive(HistogramBtn, HistogramIcon, _showHistogram);
        // A render is requested on show so the histogram gets filled for the current preview.
        if (_showHistogram) RequestPreviewRender();
    }

    void Viewport_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // No wheel zoom without a photo or during split compare.
        if (_source == null || _isSplitMode) return;
        var pt = e.GetCurrentPoint(ViewportContainer);
        // One 120-unit notch scales zoom by 1.15: from 1 it goes to 1.15 up, or to about 0.87
        // down.
        ZoomAt(_zoom * Math.Pow(1.15, pt.Properties.MouseWheelDelta / 120.0), pt.Position);
        e.Handled = true;
    }

    // Loads a cursor from the app's own module resources by id; falls back to the system
    // size-all cursor if it can't be loaded.
    static InputCursor? HandCursor(uint id)
    {
        // Looks the cursor up in the running executable by file name, using a fixed name if
        // ProcessPath is null; any failure gives the size-all system cursor.
        try { return InputDesktopResourceCursor.CreateFromModule(Path.GetFileName(Environment.ProcessPath) ?? "RaldaVik.exe", id); }
        catch { return InputSystemCursor.Create(InputSystemCursorShape.SizeAll); }
    }
}
