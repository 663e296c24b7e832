/*
 * Handles window-level keyboard shortcuts, saves the editing session into shared settings, and
 * shows a blinking hint when a rendered preview comes out bright. A key press goes either to a
 * Ctrl combination (files, panels, zoom) or to a single-key toggle, with the arrow keys stepping
 * through the visible presets. Before each save, the session state (photo path, preset, rotation,
 * analog mode, adjustments) is copied into _settings.Data. When shared settings reload from disk,
 * the tabs, film strip and labels are rebuilt. The bright hint is worked out on each render from
 * the frame's brightening and mean luma, and clicking it moves the Exposure slider and reports the
 * change through the toast banner.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RaldaVik.Data;
using RaldaVik.Engine;
using RaldaVik.Services;
using Windows.System;
using Windows.UI;

namespace RaldaVik;

public sealed partial class MainWindow
{
    // Ctrl+...: panels & files.
    private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (DevelopLogOverlay.Visibility == Visibility.Visible) return;      // modal busy — same gate as DevelopButton
        if (IsTyping()) return;                                              // e.g. typing in the preset search box
        // Repeats of a held key report WasKeyDown, so a held A would flip analog mode on every
        // repeat; only the arrows may repeat, so a held arrow keeps stepping presets.
        if (e.KeyStatus.WasKeyDown && e.Key is not (VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down)) return; // autorepeat only for arrow stepping

        // HasFlag(Down) ignores the Locked bit, so Ctrl counts only while it is actually held.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (ctrl && e.Key == VirtualKey.O) { OpenPhotoButton_Click(sender, new RoutedEventArgs()); e.Handled = true; return; }
        // Ctrl+S is marked handled even when Develop is disabled, so it does nothing rather than
        // falling through.
        if (ctrl && e.Key == VirtualKey.S) { if (DevelopButton.IsEnabled) DevelopButton_Click(sender, new RoutedEventArgs()); e.Handled = true; return; }
        // While developing, Ctrl+R fails this test and reaches the plain Ctrl return below, left
        // unhandled.
        if (ctrl && e.Key == VirtualKey.R && !_isDeveloping) { RollsButton_Click(sender, new RoutedEventArgs()); e.Handled = true; return; }
        if (ctrl && (e.Key == VirtualKey.Add || e.Key == KeyPlus)) { StepZoom(+1); e.Handled = true; return; }   // + / =
        if (ctrl && (e.Key == VirtualKey.Subtract || e.Key == KeyMinus)) { StepZoom(-1); e.Handled = true; return; } // -
        if (ctrl && (e.Key == VirtualKey.Number0 || e.Key == VirtualKey.NumberPad0)) { ResetZoom(); e.Handled = true; return; } // 0
        if (ctrl && e.Key == VirtualKey.B) { SetFilmPanelVisible(FilmPanel.Visibility != Visibility.Visible); e.Handled = true; return; }
        // Any other Ctrl combination stops here, so Ctrl+A or Ctrl+C never reach the single-key
        // toggles below.
        if (ctrl) return;

        switch (e.Key)
        {
            // Single keys stay enabled while developing.
            case VirtualKey.A: SetAnalogMode(!_analogMode); e.Handled = true; break;
            case VirtualKey.C: SplitCompareBtn_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.H: HistogramBtn_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.R: RotateBtn_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.F: FavoriteBtn_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            // Zoom keys work with or without Ctrl, since the same actions appear in both blocks.
            case VirtualKey.Number0 or VirtualKey.NumberPad0: ResetZoom(); e.Handled = true; break;        // 0
            case VirtualKey.Add or KeyPlus: StepZoom(+1); e.Handled = true; break;
            case VirtualKey.Subtract or KeyMinus: StepZoom(-1); e.Handled = true; break;
            case VirtualKey.Left or VirtualKey.Up: CycleVisiblePreset(-1); e.Handled = true; break;
            case VirtualKey.Right or VirtualKey.Down: CycleVisiblePreset(+1); e.Handled = true; break;
        }
    }

    private void CycleVisiblePreset(int delta)
    {
        // Full visible library.
        if (_visiblePresets.Count == 0) return;
        var i = _visiblePresets.FindIndex(p => p.Id == _selectedPreset.Id);
        // C# % keeps the sign, so Count is added before the second modulo: with 5 presets, i = 0
        // and delta = -1 gives (-1 % 5 + 5) % 5 = 4, wrapping to the last. If the selected preset
        // is not visible (i = -1), the first is chosen.
        var next = i < 0 ? 0 : ((i + delta) % _visiblePresets.Count + _visiblePresets.Count) % _visiblePresets.Count;
        SelectPreset(_visiblePresets[next], true);
    }

    // ------------------------------------------------------------------ session (persist across launches)

    private void ScheduleSessionSave() { Restart(_sessionTimer); } // restarting the session-save timer *is* the debounce

    // Pull shared settings another edition wrote.
    private void RefreshSharedSettings()
    {
        if (!_settings.RefreshShared()) return; // nothing changed on disk
        // A fresh unlock written by another edition → unlock without restarting.
        if (!_billing.IsUnlocked && !string.IsNullOrEmpty(_settings.Data.UnlockCode))
            _billing.ApplyUnlockCode(UnlockCode.GetRef(_settings), _settings.Data.UnlockCode);
        RebuildCategoryTabs();
        RebuildFilmStrip();             // reflects newly-favorited films
        UpdatePresetHeaderUi();
        UpdateDevelopButtonLabel();
    }

    private void SaveSession() { UpdateSessionData(); _settings.Save(); }

    private void UpdateSessionData()
    {
        // A null path leaves the previous LastPhotoPath in place, so a session with no open photo
        // does not erase the last one.
        if (_activePhotoPath != null) _settings.Data.LastPhotoPath = _activePhotoPath;
        _settings.Data.LastPresetId = _selectedPreset.Id;
        _settings.Data.LastRotationDeg = _rotationDeg;
        _settings.Data.AnalogMode = _analogMode;
        CopyAdjustments(_adj, _settings.Data.LastAdjustments);
    }

    /// <summary>
    /// Copies field by field into the existing dst instance, so an AdjustmentState field missing
    /// from this list is not saved with the session.
    /// </summary>
    private static void CopyAdjustments(AdjustmentState src, AdjustmentState dst)
    {
        dst.Intensity = src.Intensity; dst.Exposure = src.Exposure; dst.Contrast = src.Contrast;
        dst.Highlights = src.Highlights; dst.Shadows = src.Shadows; dst.Saturation = src.Saturation;
        dst.Fade = src.Fade; dst.Warmth = src.Warmth; dst.Tint = src.Tint; dst.Vignette = src.Vignette;
        dst.AnalogAmount = src.AnalogAmount; dst.EvenSkin = src.EvenSkin; dst.SkinGlow = src.SkinGlow;
        dst.FaceSlim = src.FaceSlim; dst.Chin = src.Chin; dst.Jawline = src.Jawline;
    }

    // ------------------------------------------------------------------ bright-result hint ("lower Exposure" lightbulb)

    // Render callback — decide from measured luma AND marker brightening.
    private void UpdateBrightHint(PreviewFrame frame)
    {
        // Returning here leaves the dot in whatever state the previous frame set.
        if (frame.Brightening is not { } lift) return; // no brightening measured
        var req = frame.Request;
        var mean = PreviewRenderer.MeanLuma(frame.Bitmap);
        // The hint needs Exposure untouched and near zero, and a frame built from the current
        // source and preset, so stale renders are ignored. Original and negative presets never
        // show it.
        var show = lift >= BrightHintLift && mean >= BrightHintLevel
                   && !_exposureTouched && MathF.Abs(_adj.Exposure) < 0.01f
                   && ReferenceEquals(req.Source, _source) && ReferenceEquals(req.Preset, _selectedPreset)
                   && !(req.Preset.IsOriginal || req.Preset.Params.IsNegative);
        if (!show) { _blinkTimer?.Stop(); BrightHintDot.Visibility = Visibility.Collapsed; return; }

        // Example: mean 180 and lift 40 give target 156. Log2(156/180) ≈ -0.206, which rounds to
        // -4 steps of 0.05, so -0.20 EV, already inside the clamp of [-1, -0.1].
        var target = mean - 0.6f * lift;
        // If either value is at or below 1, the ratio is not trusted.
        var gainEv = mean > 1f && target > 1f ? MathF.Log2(target / mean) : -0.3f;       // the value used if the signal is missing/bogus
        _brightHintEv = Math.Clamp(MathF.Round(gainEv / 0.05f) * 0.05f, -1f, -0.1f);
        ToolTipService.SetToolTip(BrightHintDot, $"This photo is a little bright with this film. Click to lower Exposure ({_brightHintEv:+0.00;-0.00} EV).");
        var freshlyShown = BrightHintDot.Visibility != Visibility.Visible;
        BrightHintDot.Visibility = Visibility.Visible;
        // The source is keyed by object identity plus preset id, so hiding and re-showing the same
        // photo and film does not blink again.
        var blinkKey = $"{RuntimeHelpers.GetHashCode(_source)}|{_selectedPreset.Id}";
        if (freshlyShown && blinkKey != _brightHintBlinkedFor)          // one blink per change of result
        {
            _brightHintBlinkedFor = blinkKey;
            BlinkBrightHint();
        }
    }

    private void BlinkBrightHint()
    {
        // Stopping any earlier timer keeps two timers from toggling opacity at once.
        _blinkTimer?.Stop();
        BrightHintEllipse.Opacity = 1;
        // Opacity was already reset to 1, so with animations off the dot shows solid.
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled) return;   // reduced motion: no blink
        var ticks = 0;
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) }; // 3 blinks in ~1s
        _blinkTimer.Tick += (_, _) =>
        {
            // Odd ticks dim the dot to 0.15 and even ticks restore it; six 200 ms ticks make three
            // blinks, ending at full opacity.
            BrightHintEllipse.Opacity = ++ticks % 2 == 1 ? 0.15 : 1.0;
            if (ticks >= 6) { _blinkTimer.Stop(); BrightHintEllipse.Opacity = 1; }
        };
        _blinkTimer.Start();
    }

    private void BrightHintDot_Click(object sender, RoutedEventArgs e)
    {
        var ev = _brightHintEv;                 // capture before the slider move flows through events
        ExposureSlider.Value = ev;
        ShowToast($"Exposure {ev:+0.00;-0.00} EV · double-click Exposure to undo");
    }

    // ------------------------------------------------------------------ hints

    private void PortraitMore_Click(object sender, RoutedEventArgs e) => ShowPortraitMore(PortraitMorePanel.Visibility != Visibility.Visible);

    private void ShowPortraitMore(bool show)
    {
        PortraitMorePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        PortraitMoreBtn.Content = show ? "Less ▾" : "More ▸";
    }

    // ------------------------------------------------------------------ toast

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        // The interval is set on every call, and Restart begins the countdown again, so a new
        // toast gets its full display time.
        _toastTimer.Interval = TimeSpan.FromMilliseconds(2800);
        ToastBanner.Visibility = Visibility.Visible;
        Restart(_toastTimer);
    }
}
