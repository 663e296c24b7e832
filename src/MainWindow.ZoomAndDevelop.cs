/*
 * Drives the photo viewport's zoom and pan and the whole develop-and-save flow. Zoom state is kept
 * in `_zoom` and `PhotoTransform`: the buttons, double-tap and the keyboard step all route through
 * `ZoomAt` or `ResetZoom`, and every change to the offset ends in `ClampPan`. Pointer press, move,
 * release and capture-lost share `_isPanning` and the pan origin fields, so a drag has to begin
 * with a press. The develop button gates on unlock and free space, then `RunDevelopAsync`
 * snapshots the look and processes each file on a pool thread through `DevelopFileAsync`. Results
 * come back to the UI thread for the result card, the log and the roll record.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Storage;
using System.Runtime.InteropServices.WindowsRuntime;
using RaldaVik.Data;
using RaldaVik.Engine;
using RaldaVik.Services;

namespace RaldaVik;

public sealed partial class MainWindow : Window
{
    // ── viewport zoom & pan — + zooms toward the viewport center, double-click toggles
    // Fit↔2×, drag pans the zoomed photo ──────────────────────────────────────────────

    private static void SetCursor(UIElement element, InputCursor cursor)
    {
        try
        {
            // A null `CursorProperty` makes this do nothing, and any exception from setting the
            // cursor is swallowed, so a cursor failure never breaks input handling.
            CursorProperty?.SetValue(element, cursor);
        }
        catch { }
    }

    private void UpdatePhotoCursor()
    {
        // The 1.01 tolerance treats a zoom that is a hair above 1.0 as Fit, which matches the
        // threshold used by `ZoomAt` and `Viewport_PointerPressed`.
        bool zoomable = _source != null && !_isSplitMode && _zoom > 1.01;
        // Returning early when nothing changed avoids resetting the cursor on every call.
        if (zoomable == _photoZoomable) return;
        _photoZoomable = zoomable;
        // The hand cursor is created once, lazily, and reused after that.
        _handOpenCursor ??= HandCursor(HandOpenCursorId);
        SetCursor(PhotoCanvasHost, zoomable ? _handOpenCursor : null);
    }

    private void SetGrabbing(bool grabbing)
    {
        // The grab cursor is cached lazily, like the open-hand cursor in `UpdatePhotoCursor`.
        _handGrabCursor ??= HandCursor(HandGrabCursorId);
        SetCursor(ViewportContainer, grabbing ? _handGrabCursor : null);
        // keep the photo hand while grabbing over it, as Lightroom does
        SetCursor(PhotoCanvasHost, grabbing ? _handGrabCursor : (_photoZoomable ? _handOpenCursor : null));
    }

    private void StepZoom(int direction)
    {
        if (_source == null || _isSplitMode) return;
        // The 0.01 margin stops the current step from being picked again. If no step lies above,
        // the target is `MaxZoom`. If none lies below, it is 1.0, which `ZoomAt` turns into
        // `ResetZoom`.
        var target = direction > 0
            ? ZoomSteps.FirstOrDefault(z => z > _zoom + 0.01, MaxZoom)
            : ZoomSteps.LastOrDefault(z => z < _zoom - 0.01, 1.0);
        // Anchoring at the viewport centre gives cx = cy = 0 in `ZoomAt`, so the existing offset
        // simply scales by the zoom ratio.
        ZoomAt(target, new Point(ViewportContainer.ActualWidth / 2, ViewportContainer.ActualHeight / 2));
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(+1);

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(-1);

    private void ZoomLevel_Click(object sender, RoutedEventArgs e)
    {
        // toggle between Fit and 2× (Lightroom's Fit ↔ 100% move)
        if (_source == null || _isSplitMode) return;
        // Any zoom past 1.05 counts as zoomed in, so this goes back to Fit; otherwise it jumps to
        // 2× around the centre.
        if (_zoom > 1.05) { ResetZoom(); return; }
        ZoomAt(2.0, new Point(ViewportContainer.ActualWidth / 2, ViewportContainer.ActualHeight / 2));
    }

    private void ZoomAt(double zoom, Point anchor)
    {
        // The clamp keeps the target within 1.0 to `MaxZoom`. A target at or below 1.01 is treated
        // as Fit, so that offsets reset to exactly zero.
        zoom = Math.Clamp(zoom, 1.0, MaxZoom);
        if (zoom <= 1.01) { ResetZoom(); return; }
        double cx = anchor.X - ViewportContainer.ActualWidth / 2;   // zoom around this viewport point
        double cy = anchor.Y - ViewportContainer.ActualHeight / 2;
        // The ratio is taken against the old `_zoom`, so it must be computed before `_zoom` is
        // overwritten.
        double ratio = zoom / _zoom;
        _zoom = zoom;
        PhotoTransform.ScaleX = zoom;
        PhotoTransform.ScaleY = zoom;
        // This scales the offset about the anchor. For example, with an 800-wide viewport and
        // anchor X 600, cx is 200. Going from zoom 1 at offset 0 to zoom 2 gives 200 − (200 − 0) ×
        // 2 = −200, which `ClampPan` (limit ±400) leaves alone.
        PhotoTransform.TranslateX = cx - (cx - PhotoTransform.TranslateX) * ratio;
        PhotoTransform.TranslateY = cy - (cy - PhotoTransform.TranslateY) * ratio;
        ClampPan();
        UpdateStatusPill();
    }

    private void Viewport_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Focus is taken on every press, even when no pan starts.
        ViewportContainer.Focus(FocusState.Programmatic);
        // A pan starts only when a photo is loaded, it is zoomed in, and split view is off.
        if (_source == null || _zoom <= 1.01 || _isSplitMode) return;
        _isPanning = true;
        SetGrabbing(true);   // grabbing hand while dragging — Lightroom's cursor
        // The press position and the offset at that moment are stored, so each move sets an
        // absolute offset instead of adding up deltas.
        _panStart = e.GetCurrentPoint(ViewportContainer).Position;
        _panOriginX = PhotoTransform.TranslateX;
        _panOriginY = PhotoTransform.TranslateY;
        // Capturing the pointer keeps move and release events coming here even after the cursor
        // leaves the viewport.
        ViewportContainer.CapturePointer(e.Pointer);
    }

    private void Viewport_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPanning) return;
        var pos = e.GetCurrentPoint(ViewportContainer).Position;
        // The offset equals the start offset plus the total drag distance since the press, then it
        // is clamped to the zoomed bounds.
        PhotoTransform.TranslateX = _panOriginX + (pos.X - _panStart.X);
        PhotoTransform.TranslateY = _panOriginY + (pos.Y - _panStart.Y);
        ClampPan();
    }

    private void Viewport_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // This ends a pan whose capture was lost without a release, and restores the cursors. No
        // release call is needed because capture is already gone.
        if (!_isPanning) return;
        _isPanning = false;
        SetGrabbing(false);
    }

    /// <summary>
    /// Marking these routed events handled keeps presses, wheel turns and double-taps on the canvas
    /// tools from reaching ancestor handlers that ignore handled events.
    /// </summary>
    private void CanvasTools_PointerPressed(object sender, PointerRoutedEventArgs e) => e.Handled = true;

    private void CanvasTools_PointerWheelChanged(object sender, PointerRoutedEventArgs e) => e.Handled = true;

    private void CanvasTools_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => e.Handled = true;

    private void Viewport_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPanning) return;
        _isPanning = false;
        SetGrabbing(false);
        // The capture taken in `Viewport_PointerPressed` is released here; the capture-lost
        // handler then finds `_isPanning` already false.
        ViewportContainer.ReleasePointerCapture(e.Pointer);
    }

    private void Viewport_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (_source == null || _isSplitMode) return;
        // This uses the same 1.05 threshold as `ZoomLevel_Click`, but anchors the 2× zoom at the
        // tap position instead of the centre.
        if (_zoom > 1.05) { ResetZoom(); return; }
        ZoomAt(2.0, e.GetPosition(ViewportContainer));   // zoom into the photo under the cursor
    }

    private void ClampPan()
    {
        // The allowed offset is half the extra size the scale adds. For example, an 800×600
        // viewport at 2× allows ±400 horizontally and ±300 vertically; at zoom 1 both limits are
        // 0.
        double maxX = ViewportContainer.ActualWidth * (_zoom - 1) / 2;
        double maxY = ViewportContainer.ActualHeight * (_zoom - 1) / 2;
        PhotoTransform.TranslateX = Math.Clamp(PhotoTransform.TranslateX, -maxX, maxX);
        PhotoTransform.TranslateY = Math.Clamp(PhotoTransform.TranslateY, -maxY, maxY);
    }

    private void ResetZoom()
    {
        // Fit is both scale 1 and zero offset; the status pill is refreshed to show the new zoom.
        _zoom = 1.0;
        PhotoTransform.ScaleX = 1.0;
        PhotoTransform.ScaleY = 1.0;
        PhotoTransform.TranslateX = 0;
        PhotoTransform.TranslateY = 0;
        UpdateStatusPill();
    }

    // ── develop mode toggle (Develop panel, owns the state) ──────────────────────────

    private void ModeAnalogBtn_Click(object sender, RoutedEventArgs e) => SetAnalogMode(true);

    private void ModeCleanBtn_Click(object sender, RoutedEventArgs e) => SetAnalogMode(false);

    private void SetAnalogMode(bool analog)
    {
        // Selecting the mode that is already active does nothing, which avoids a needless session
        // save and preview render.
        if (_analogMode == analog) return;
        _analogMode = analog;
        UpdateDevelopModeUi();
        ScheduleSessionSave();
        RequestPreviewRender();
    }

    private void ModeCompareBtn_Click(object sender, RoutedEventArgs e)
    {
        // The compare toggle lives in the settings data, so it is persisted through the session
        // save below.
        _settings.Data.ShowModeCompare = !_settings.Data.ShowModeCompare;
        UpdateModeCompareUi();
        ScheduleSessionSave();
        RequestPreviewRender();
    }

    private void UpdateModeCompareUi()
    {
        bool on = _settings.Data.ShowModeCompare;
        SetToolActive(ModeCompareBtn, ModeCompareIcon, on);
        // only meaningful while the photo is developed AND has analog effects (grain/bloom);
        // on a film that the mode toggle changes nothing, so the frame would be identical
        ModeCompareCard.Visibility = on && _source != null && PhotoProcessor.HasAnalogEffects(_selectedPreset)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateDevelopModeUi()
    {
        // Segmented picker — the active side is an accent-tinted pill
        ModeAnalogBtn.Background = _analogMode ? SegmentOnBrush : TransparentBrush;
        // The two segments are always opposite: exactly one uses `SegmentOnBrush` and
        // high-contrast text.
        ModeAnalogBtn.Foreground = _analogMode ? TextHighBrush : TextLowBrush;
        ModeCleanBtn.Background = _analogMode ? TransparentBrush : SegmentOnBrush;
        ModeCleanBtn.Foreground = _analogMode ? TextLowBrush : TextHighBrush;
        // the Clean | Analog A/B comparison frames track the mode while it's open
        CompareCleanFrame.BorderBrush = _analogMode ? TransparentBrush : AccentBrush;
        CompareAnalogFrame.BorderBrush = _analogMode ? AccentBrush : TransparentBrush;
        // …and so do the two choices on the pre-develop Welcome screen, which previews either mode
        WelcomeCleanBtn.BorderBrush = _analogMode ? TransparentBrush : AccentBrush;
        WelcomeAnalogBtn.BorderBrush = _analogMode ? AccentBrush : TransparentBrush;
        WelcomeCleanBtn.Foreground = _analogMode ? TextMidBrush : TextHighBrush;
        WelcomeAnalogBtn.Foreground = _analogMode ? TextHighBrush : TextMidBrush;
        // Slider readouts are refreshed last, after all the mode-dependent styling is applied.
        UpdateSliderReadouts();
    }

    /// <summary>
    /// A path with no recorded rotation is treated as 0°.
    /// </summary>
    private int RotationOf(string path) =>
        _rotations.TryGetValue(path, out int degrees) ? degrees : 0;

    /// <summary>
    /// Every input that shapes the saved files goes into one '|'-joined string: preset, mode,
    /// adjustments, stamps, export format and folder, plus each batch path with its rotation (for
    /// example "a.jpg@90;b.jpg@0"). Any change, including reordering the batch, produces a
    /// different signature.
    /// </summary>
    private string LookSignature() =>
        string.Join("|", _selectedPreset.Id, _analogMode, _adj.Intensity, _adj.Exposure, _adj.Contrast,
                    _adj.Highlights, _adj.Shadows, _adj.Saturation, _adj.Fade, _adj.Warmth, _adj.Tint,
                    _adj.Vignette, _adj.AnalogAmount, _adj.EvenSkin, _adj.SkinGlow, _adj.FaceSlim, _adj.Chin, _adj.Jawline,
                    _settings.Data.DateStampEnabled, _settings.Data.TimeStampEnabled,
                    _settings.Data.FilmStampEnabled, _settings.Data.RaldaVikStampEnabled,
                    _settings.Data.CustomTextEnabled, _settings.Data.CustomText,
                    _settings.Data.LogoEnabled, _settings.Data.LogoPath, _settings.Data.StampColorArgb,
                    _settings.Data.ExportFormat, _settings.Data.JpegQuality,
                    _settings.Data.PhotographerName, _settings.Data.KeepCameraInfo,
                    _settings.Data.LastExportFolder,
                    string.Join(";", _batchPaths.Select(p => p + "@" + RotationOf(p))));

    private void UpdateDevelopButtonLabel()
    {
        // While developing, the progress ring replaces the icon and the rest of the label logic is
        // skipped.
        DevelopBtnRing.IsActive = _isDeveloping;
        DevelopBtnRing.Visibility = _isDeveloping ? Visibility.Visible : Visibility.Collapsed;
        DevelopBtnIcon.Visibility = _isDeveloping ? Visibility.Collapsed : Visibility.Visible;
        if (_isDeveloping) return;

        // the look changed since the last save → stop claiming "Saved" and drop the stale
        // address, so a second click actually saves the new look again
        if (_developedSignature != null && _developedSignature != LookSignature())
        {
            // Clearing the signature makes `saved` false below, so the button asks to develop
            // again.
            _developedSignature = null;
            HideResultCard();
        }
        // The button counts as saved only if the last run succeeded and the look still matches its
        // signature.
        bool saved = _developedOk && _developedSignature != null;
        DevelopButton.Background = saved ? Surface3Brush : AccentBrush;
        DevelopButton.Foreground = saved ? TextHighBrush : InkBrush;
        DevelopBtnIcon.Foreground = saved ? SavedGreenBrush : InkBrush;
        ToolTipService.SetToolTip(DevelopButton, saved ? "Already saved. Click to save another copy (Ctrl+S)" : "Develop & save photo(s) (Ctrl+S)");
        // film locked → "Unlock to Develop"; look changed after saving → "Develop & Save"
        // again; different frames → "Develop X Photos"; all done → "X Photos Saved"
        bool filmLocked = !_selectedPreset.IsFree && !_billing.IsUnlocked;
        DevelopBtnIcon.Glyph = filmLocked ? "\uE72E" : (saved ? "\uE73E" : "\uE74E");
        // The count comes from `_batchPaths`. For example, three saved photos read "3 Photos
        // Saved", and a single unsaved one reads "Develop Photo".
        DevelopBtnText.Text = filmLocked ? "Unlock to Develop"
            : saved ? (_batchPaths.Count > 1 ? $"{_batchPaths.Count} Photos Saved" : "Saved")
            : (_batchPaths.Count > 1 ? $"Develop {_batchPaths.Count} Photos" : "Develop Photo");
    }

    private void UpdateProStatusUi()
    {
        if (_billing.IsUnlocked)
        {
            ProStatusText.Text = _billing.IsDevSandboxMode ? "Pro · Dev" : "Pro";
            ToolTipService.SetToolTip(ProStatusButton, "RaldaVik Pro: all films unlocked");
        }
        else
        {
            ProStatusText.Text = "Unlock Pro";
            // When no formatted price is available, the tooltip drops the price suffix entirely.
            string price = !string.IsNullOrWhiteSpace(_billing.FormattedPrice) ? $" · {_billing.FormattedPrice}, once" : "";
            ToolTipService.SetToolTip(ProStatusButton, "Unlock all films" + price);
        }
        UpdatePresetHeaderUi();   // PRO badge on the selected preset reflects the new unlock state
        // The develop label is refreshed because the unlock state decides whether it reads "Unlock
        // to Develop".
        UpdateDevelopButtonLabel();
    }

    private async void DevelopButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry during a run is ignored, and so is a click with no photos queued.
        if (_isDeveloping || _batchPaths.Count == 0) return;
        if (!_selectedPreset.IsFree && !_billing.IsUnlocked)
        {
            await ShowUpsellAsync(_selectedPreset.DisplayName);
            // The unlock state is checked again after the upsell, so closing it without buying
            // stops here.
            if (!_billing.IsUnlocked) return;
        }
        // Free space is checked for the whole batch in the default export folder before any work
        // starts.
        if (!await ConfirmSpaceAsync(_settings.DefaultExportFolder, _batchPaths.Count)) return;
        await RunDevelopAsync();
    }

    /// <summary>One full-resolution develop pass, entirely off the UI thread: decode → rotate →
    /// process → encode with metadata → fit an in-memory copy for the result card and roll.
    /// Returns null if the source could not be decoded.</summary>
    private static async System.Threading.Tasks.Task<DevelopResult?> DevelopFileAsync(
        string srcPath, string outFile, int rotation, FilmPreset preset, AdjustmentState adj,
        StampSettings stamps, ExportOptions options, Action<DevelopStep> report)
    {
        // Nothing has been allocated yet when decoding fails, so returning null here leaks
        // nothing.
        var photo = PhotoProcessor.LoadOrientedBitmap(srcPath);
        if (photo == null) return null;
        report?.Invoke(new DevelopStep("Read", $"{Path.GetFileName(srcPath)} · {photo.Width}×{photo.Height}", DevelopStepState.Done));

        SkiaSharp.SKBitmap developed;
        try
        {
            if (rotation != 0)
            {
                // The rotated copy replaces `photo`, and the original is disposed at once. The
                // `finally` block then disposes whichever bitmap `photo` points to.
                var rotated = PhotoProcessor.RotateBitmap(photo, rotation);
                photo.Dispose();
                photo = rotated;
                report?.Invoke(new DevelopStep("Rotate", $"{rotation}°", DevelopStepState.Done));
            }
            // The portrait analysis runs on the already rotated bitmap, so its results line up
            // with the frame that gets processed.
            developed = PhotoProcessor.ProcessPhoto(photo, preset, adj, options.AnalogMode, stamps, report,
                AnalyzeForDevelop(photo, adj));   // the portrait planes follow the frame through every crop/rotate
        }
        finally
        {
            photo.Dispose();
        }

        // The `using` block disposes the full-size developed bitmap once it is saved and the
        // fitted copy for the card exists.
        using (developed)
        {
            // metadata is preserved under the same rules as ever (see ExifExportService)
            bool withExif = await ExifExportService.SaveWithExifAsync(developed, outFile, preset, adj, options, srcPath);
            report?.Invoke(withExif
                ? new DevelopStep("Metadata", "film recipe · credit · no GPS", DevelopStepState.Done)
                : DevelopStep.Off("Metadata", "none"));

            bool png = outFile.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
            var fileInfo = new FileInfo(outFile);
            // The size is bytes divided by 1,048,576, so 3,145,728 bytes reads "3.0 MB". A PNG
            // summary omits the JPEG quality.
            string summary = $"{(png ? "PNG" : "JPEG " + options.JpegQuality)} · {developed.Width}×{developed.Height} · {fileInfo.Length / 1048576.0:0.0} MB";
            report?.Invoke(new DevelopStep("Saved", summary, DevelopStepState.Done));

            // Only the fitted copy leaves this method; the caller owns it and must dispose it.
            return new DevelopResult(PhotoProcessor.CreateFitted(developed, DevelopPrintEdge), summary);
        }
    }

    private async System.Threading.Tasks.Task AddRollFrameAsync(RollRecord roll, string srcPath, string outFile, SkiaSharp.SKBitmap print)
    {
        var frame = new RollFrame { Source = srcPath, Output = outFile };
        try
        {
            var store = Rolls;
            // The index is read before this frame is added, so the thumbnail gets the position the
            // frame will take in `Frames`.
            int index = roll.Frames.Count;
            frame.Thumb = await System.Threading.Tasks.Task.Run(() => store.SaveThumb(roll.Id, index, print));
            frame.Bytes = new FileInfo(outFile).Length;
            frame.Taken = await System.Threading.Tasks.Task.Run(() => ExifExportService.ReadDateTakenAsync(srcPath));
        }
        catch { }   // record, thumbnail and date are best-effort — never costs the photo
        // The frame is added even when the thumbnail or date lookup failed, leaving those fields
        // unset.
        roll.Frames.Add(frame);
    }

    /// <summary>Portrait pass for one photo; null when no portrait control is engaged.</summary>
    private static RaldaVik.Engine.IPortraitPass? AnalyzeForDevelop(SkiaSharp.SKBitmap photo, AdjustmentState adj) =>
        adj.HasPortrait ? RaldaVik.Portrait.PortraitAnalysis.Analyze(photo, PreviewLongEdge) : null;

    private async System.Threading.Tasks.Task RunDevelopAsync()
    {
        // snapshot everything up front; the step report is marshalled back to the dispatcher
        string startSignature = LookSignature();
        _isDeveloping = true;
        _stopDevelop = false;
        _lastDevelopedPath = null;
        AppSettingsData settingsSnap = _settings.Data;
        // Stamp and export settings are read once here, so every file in the batch uses the same
        // values.
        var stamps = new StampSettings(
            settingsSnap.DateStampEnabled, settingsSnap.TimeStampEnabled,
            settingsSnap.FilmStampEnabled, settingsSnap.RaldaVikStampEnabled,
            settingsSnap.CustomTextEnabled, settingsSnap.CustomText,
            settingsSnap.LogoEnabled, settingsSnap.LogoPath,
            settingsSnap.StampColorArgb);

        var exportOpts = new ExportOptions(
            settingsSnap.ExportFormat, settingsSnap.JpegQuality,
            _analogMode, settingsSnap.PhotographerName, settingsSnap.KeepCameraInfo);
        string outFolder = _settings.DefaultExportFolder;
        FilmPreset preset = _selectedPreset;
        // The adjustments are cloned so that edits made during the run do not reach the files
        // still in the queue.
        AdjustmentState adjSnapshot = _adj.Clone();
        var paths = _batchPaths.ToList();
        var rotations = paths.Select(RotationOf).ToList();
        string ext = string.Equals(exportOpts.Format, "PNG", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
        bool batch = paths.Count > 1;

        // this run's journal record, finalised at the end however the batch ends
        var roll = new RollRecord
        {
            Id = RollStore.NewId(),
            Developed = DateTime.Now,
            PresetId = preset.Id,
            FilmName = preset.DisplayName,
            Analog = _analogMode,
            Folder = outFolder,
            Look = adjSnapshot.Clone()
        };

        BeginDevelop(preset, adjSnapshot, paths, outFolder);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        int succeeded = 0, failed = 0;
        string? firstError = null;

        try
        {
            Directory.CreateDirectory(outFolder);
            // `_stopDevelop` is only checked between files, so a stop request lets the current
            // file finish.
            for (int i = 0; i < paths.Count && !_stopDevelop; i++)
            {
                string srcPath = paths[i];
                string fileName = Path.GetFileName(srcPath);
                string stem = Path.GetFileNameWithoutExtension(srcPath);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Names follow FILMLAB_<stem>_<yyyyMMdd_HHmmss>_<position><ext>. If that file
                // exists, -2, -3 and so on are appended until the name is free.
                string outFile = Path.Combine(outFolder, $"FILMLAB_{stem}_{stamp}_{i + 1}{ext}");
                for (int n = 2; File.Exists(outFile); n++)   // same-second re-export never overwrites the first
                    outFile = Path.Combine(outFolder, $"FILMLAB_{stem}_{stamp}_{i + 1}-{n}{ext}");

                if (batch)
                {
                    ResultTitle.Text = DevelopLogTitle.Text = DevelopBtnText.Text = $"Developing {i + 1} of {paths.Count}…";
                    // Progress counts finished files. For example, while file 3 of 4 runs, the bar
                    // shows 0.5.
                    ResultProgress.Value = (double)i / paths.Count;
                }
                // Single-file runs stream each step to the log. `DevelopFileAsync` runs on a pool
                // thread, so each step is queued back onto the dispatcher. Batches log one line
                // per file instead.
                Action<DevelopStep>? report = batch ? null : (step =>
                    DispatcherQueue.TryEnqueue(() => AddLogLine(step)));

                try
                {
                    // `Task.Run` with an async lambda unwraps the inner task, so this awaits the
                    // finished result.
                    var result = await System.Threading.Tasks.Task.Run(() =>
                        DevelopFileAsync(srcPath, outFile, rotations[i], preset, adjSnapshot, stamps, exportOpts, report));
                    string? error = result == null ? "could not read this file" : null;
                    if (result != null)
                    {
                        succeeded++;
                        _lastDevelopedPath = outFile;
                        if (batch)
                            AddLogLine(new DevelopStep(fileName, result.Summary, DevelopStepState.Done));
                        using (result.Print)
                        {
                            // result card and log tile share one bitmap
                            ImageSource image = BitmapInterop.ToWriteableBitmap(result.Print);
                            ResultThumb.Source = image;
                            DevelopLogImage.Source = image;
                            await AddRollFrameAsync(roll, srcPath, outFile, result.Print);
                        }
                    }
                    // A null result is counted as a failure without an exception; only the first
                    // error message is kept for `EndDevelop`.
                    if (error != null) { failed++; firstError ??= error; AddLogLine(new DevelopStep(batch ? fileName : "Failed", error, DevelopStepState.Failed)); }
                }
                catch (Exception ex)
                {
                    failed++;
                    firstError ??= ex.Message;
                    AddLogLine(new DevelopStep(batch ? fileName : "Failed", ex.Message, DevelopStepState.Failed));
                }
            }

            if (succeeded > 0)
            {
                var store = Rolls;
                // The roll is saved on a pool thread without awaiting it, and only when at least
                // one file succeeded.
                System.Threading.Tasks.Task.Run(() => store.Add(roll));
                // used films climb the Film Bin to the top, exactly as Lightroom keeps
                // recently used presets first
                _settings.RecordRecent(preset.Id);
                RebuildCategoryTabs();
                // The film strip is rebuilt only when the recent category is showing, since only
                // then does the new order appear.
                if (_activeCategoryKey == "RECENT")
                    RebuildFilmStrip();
            }
        }
        catch (Exception ex)
        {
            // This catches failures outside the per-file handling, such as creating the output
            // folder.
            failed++;
            firstError ??= ex.Message;
            AddLogLine(new DevelopStep("Failed", ex.Message, DevelopStepState.Failed));
        }
        finally
        {
            // The `finally` block always runs, so the button, the developing flag and `EndDevelop`
            // are restored however the run ended, including a stop or an error.
            DevelopButton.IsEnabled = _source != null;
            _isDeveloping = false;
            EndDevelop(succeeded, failed, paths.Count, clock.Elapsed.TotalSeconds, outFolder, firstError, startSignature);
        }
    }
}
