/*
 * Drives the feedback around a develop run and the window's dialogs. BeginDevelop resets the
 * develop log and the result card and shows progress, and EndDevelop fills both with the outcome
 * and records which look was developed. The card's buttons open the saved photo, its folder or the
 * log, and they share _lastDevelopedPath, _isDeveloping and _stopDevelop with the develop run.
 * Every dialog shown here goes through RunDialogAsync, so only one can be open at a time. Rolls
 * can be developed again from their stored look, a disk-space check can ask before a develop, and
 * key handlers map Esc to close or stop and a held Space to showing the original.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Windows.ApplicationModel.DataTransfer;
using Media = Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Color = Windows.UI.Color;
using VirtualKey = Windows.System.VirtualKey;
using RaldaVik.Data;
using RaldaVik.Engine;
using RaldaVik.Services;

namespace RaldaVik;

public sealed partial class MainWindow : Window
{
    /// <summary>Prepares the develop log and the result card for a develop run and shows
    /// its progress.</summary>
    private void BeginDevelop(FilmPreset preset, AdjustmentState adj,
        IReadOnlyList<string> paths, string outFolder)
    {
        // paths must hold at least one entry, because paths[0] is read below for the single-photo
        // file name.
        int count = paths.Count;

        // The global toast is the wrong container for this — the progress lives in the preview.
        ToastBanner.Visibility = Visibility.Collapsed;

        // The log is hidden and emptied so that Details shows only this run's lines, and both the
        // log and the card thumbnail start from the original image.
        DevelopLogOverlay.Visibility = Visibility.Collapsed;
        DevelopLogLines.Children.Clear();
        DevelopLogImage.Source = ResultThumb.Source = OriginalImage.Source;

        DevelopLogTitle.Text = "Developing…";
        // Analog and its percentage appear only when analog mode is on and the preset has analog
        // effects. For example, an AnalogAmount of 0.35 reads "Analog 35%". EndDevelop later
        // appends the run time to this text.
        DevelopLogSubtitle.Text = _analogMode && PhotoProcessor.HasAnalogEffects(preset)
            ? $"{preset.DisplayName} · Analog {adj.AnalogAmount * 100:0}%"
            : $"{preset.DisplayName} · Clean";

        // Cleared so that no earlier run's result counts for this one until EndDevelop sets both
        // values again.
        _developedSignature = null;
        _developedOk = false;

        ResultIcon.Visibility = Visibility.Collapsed;
        ResultTitle.Text = count > 1 ? $"Developing 1 of {count}…" : "Developing…";
        ResultFolderText.Text = "Saving to " + FriendlyFolder(outFolder);
        ResultFileText.Text = count > 1 ? $"{count} photos" : Path.GetFileName(paths[0]);
        // A single photo gets an indeterminate bar, while a batch gets a determinate bar that
        // starts at 0.
        ResultProgress.IsIndeterminate = count == 1;
        ResultProgress.Value = 0;
        ResultProgress.Visibility = Visibility.Visible;
        // The finishing buttons stay hidden during the run, and EndDevelop shows the ones that
        // apply.
        ResultOpenBtn.Visibility = ResultFolderBtn.Visibility = ResultDetailsBtn.Visibility = ResultCloseBtn.Visibility
            = Visibility.Collapsed;
        ResultStopBtn.Content = "Stop after this photo";
        ResultStopBtn.IsEnabled = true;
        // Stop is offered only for batches, because it takes effect between photos.
        ResultStopBtn.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ShowResultCard();
        UpdateDevelopButtonLabel();
        // Set after UpdateDevelopButtonLabel so that the button mirrors the card title during the
        // run.
        DevelopBtnText.Text = ResultTitle.Text;
        DevelopButton.Background = AccentBrush;
        DevelopButton.Foreground = InkBrush;
    }

    /// <summary>Shows the outcome on the log and the result card. <paramref name="startSignature"/> is the look at the
    /// moment Develop was pressed — if a different look was developed the button is free again.</summary>
    private void EndDevelop(int succeeded, int failed, int total, double seconds, string outFolder,
        string? firstError, string startSignature)
    {
        // For example, total 10 with 6 succeeded and 1 failed gives 7 < 10, so the run counts as
        // stopped and the title reads "Stopped · 6 of 10 developed · 1 failed".
        bool stopped = succeeded + failed < total;            // the card button said stop
        bool allOk = succeeded == total;

        DevelopLogTitle.Text = total == 1
            ? (succeeded == 1 ? "Photo developed" : "Photo not developed")
            : (stopped ? "Stopped · " : "") + succeeded + " of " + total + " developed";
        // The failure count is added only for batches, because a single photo's title already says
        // "not developed".
        if (failed > 0 && total > 1) DevelopLogTitle.Text += " · " + failed + " failed";
        DevelopLogSubtitle.Text += " · " + seconds.ToString("0.0") + " s";

        // The folder line and the log's folder button appear only when at least one photo was
        // saved.
        if (succeeded > 0)
            AddLogLine(new("Folder", outFolder, DevelopStepState.Done));

        DevelopLogFolderBtn.IsEnabled = succeeded > 0;
        ResultProgress.Visibility = ResultStopBtn.Visibility = Visibility.Collapsed;
        ResultCloseBtn.Visibility = ResultDetailsBtn.Visibility = ResultIcon.Visibility = Visibility.Visible;

        // Trouble means any failure or nothing saved, including a stop before the first save. It
        // picks the accent colour instead of the green one.
        bool trouble = failed > 0 || succeeded == 0;
        ResultIcon.Glyph = trouble ? "\uE7BA" : "\uE73E";
        ResultIcon.Foreground = trouble ? AccentBrush : SavedGreenBrush;

        if (succeeded == 0)
        {
            ResultTitle.Text = stopped ? "Stopped · nothing saved"
                : total == 1 ? "Couldn't save this photo" : "No photos were saved";
            // When there is no error text, the folder line is left empty.
            ResultFolderText.Text = firstError ?? "";
            ResultFileText.Text = "See Details";
            ResultOpenBtn.Visibility = ResultFolderBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            // For example, total 1 reads "Saved", 5 of 5 reads "5 photos saved", and 4 of 5 reads
            // "4 of 5 saved".
            ResultTitle.Text = total == 1 ? "Saved"
                : allOk ? succeeded + " photos saved" : $"{succeeded} of {total} saved";
            ResultFolderText.Text = FriendlyFolder(outFolder);
            // Failures take precedence over a stop, and otherwise the last developed file's name
            // is shown. A null path gives an empty line.
            ResultFileText.Text = failed > 0 ? $"{failed} couldn't be saved · see Details"
                : stopped ? "Stopped before the rest"
                : Path.GetFileName(_lastDevelopedPath) ?? "";
            ToolTipService.SetToolTip(ResultFolderText, outFolder);
            // Nothing new is shown for a batch — the folder button is the way in.
            ResultOpenBtn.Visibility = total == 1 ? Visibility.Visible : Visibility.Collapsed;
            // For a batch the open button is hidden, so the folder button spans both columns. A
            // single photo puts it in column 1 beside the open button.
            Grid.SetColumn(ResultFolderBtn, total == 1 ? 1 : 0);
            Grid.SetColumnSpan(ResultFolderBtn, total == 1 ? 1 : 2);
            ResultFolderBtn.Visibility = Visibility.Visible;
        }

        // A finished batch frees the button again — the saved proofs carry this look now,
        // so "Develop again" is relabelled and darkens the same way it does for a single photo.
        string sig = LookSignature();
        // _developedOk holds only if every photo saved and the look is still the one in place when
        // Develop was pressed.
        _developedSignature = sig;
        _developedOk = allOk && sig == startSignature;
        UpdateDevelopButtonLabel();
    }

    // ---------------- Results / feedback ----------------

    /// <summary>A folder for display: known folders by the name Explorer shows for them,
    /// anything else shortened to its last two levels.</summary>
    internal static string FriendlyFolder(string folder)
    {
        try
        {
            // Trailing backslashes are trimmed so that a folder and the same folder written with a
            // trailing slash compare equal.
            string full = Path.GetFullPath(folder).TrimEnd('\\');

            // The folders are checked in this order and the first match wins. For example,
            // "<Pictures>\Film\Roll" becomes "Pictures › Film › Roll".
            foreach (var (special, label) in new[]
            {
                (Environment.SpecialFolder.MyPictures, "Pictures"),
                (Environment.SpecialFolder.DesktopDirectory, "Desktop"),
                (Environment.SpecialFolder.MyDocuments, "Documents")
            })
            {
                string root = Environment.GetFolderPath(special).TrimEnd('\\');
                // An unavailable special folder gives an empty path. It is skipped so that root +
                // "\\" cannot match every rooted path.
                if (root.Length == 0) continue;
                if (full.Equals(root, StringComparison.OrdinalIgnoreCase)) return label;
                // The separator suffix keeps a sibling such as "Pictures2" from matching
                // "Pictures".
                if (full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    return label + " › " + full[(root.Length + 1)..].Replace("\\", " › ");
            }

            // Anything else: the last two levels.
            string[] parts = full.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // For example, D:\Exports\Film\Roll splits into [D:, Exports, Film, Roll] and gives
            // "Film › Roll", while D:\Exports has two parts and is returned whole. Any exception
            // returns the input unchanged.
            return parts.Length <= 2 ? full : string.Join(" › ", parts[^2..]);
        }
        catch { return folder; }
    }

    // ---- result card ----

    private void ShowResultCard()
    {
        // When the card is already visible, the entrance animation is not replayed.
        if (ResultCard.Visibility == Visibility.Visible) return;
        ResultCard.Visibility = Visibility.Visible;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation { From = 0, To = 1,
            Duration = TimeSpan.FromMilliseconds(180), EasingFunction = ease };
        // The card rises 10 px through ResultCardShift over 220 ms while it fades in over 180 ms.
        var rise = new DoubleAnimation { From = 10, To = 0,
            Duration = TimeSpan.FromMilliseconds(220), EasingFunction = ease };
        Storyboard.SetTarget(fade, ResultCard); Storyboard.SetTargetProperty(fade, "Opacity");
        Storyboard.SetTarget(rise, ResultCardShift); Storyboard.SetTargetProperty(rise, "Y");

        var sb = new Storyboard();
        sb.Children.Add(fade); sb.Children.Add(rise);
        sb.Begin();
    }

    private void HideResultCard()
    {
        // The card cannot be dismissed while a develop is running.
        if (_isDeveloping) return;                           // the button stays while we work
        ResultCard.Visibility = Visibility.Collapsed;
    }

    private void ResultClose_Click(object sender, RoutedEventArgs e)
    {
        HideResultCard();
        DevelopButton.Focus(FocusState.Programmatic);   // pressing Enter again = develop again
    }

    private void ResultStop_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled and relabelled so that the stop request is made only once and is
        // visible as pending.
        _stopDevelop = true;                             // finish the photo in hand, then hand back
        ResultStopBtn.IsEnabled = false;
        ResultStopBtn.Content = "Stopping after this photo…";
    }

    private void ResultOpen_Click(object sender, RoutedEventArgs e)
    {
        // The file is checked first because it may have been moved since it was saved, and shell
        // execution opens it in its associated app.
        if (_lastDevelopedPath != null && File.Exists(_lastDevelopedPath))
            Process.Start(new ProcessStartInfo(_lastDevelopedPath) { UseShellExecute = true });
        else ShowToast("The saved photo was moved or deleted.");
    }

    private void ResultDetails_Click(object sender, RoutedEventArgs e)
    {
        DevelopLogOverlay.Visibility = Visibility.Visible;
        // Focus is queued so that it runs after this handler, once the overlay that was just made
        // visible can take focus.
        DispatcherQueue.TryEnqueue(() => DevelopLogCloseBtn.Focus(FocusState.Programmatic));
    }

    // ------------ Develop log ------------
    /// <summary>Adds a line to the log and scrolls it into view.</summary>
    private void AddLogLine(DevelopStep step)
    {
        (string mark, Media.SolidColorBrush markBrush, Media.SolidColorBrush valueBrush) = step.State switch
        {
            DevelopStepState.Failed => ("!", AccentBrush, AccentBrush),
            DevelopStepState.Off => ("–", TextLowBrush, TextLowBrush),
            _ => ("✓", TextMidBrush, TextHighBrush)
        };

        // The columns are a 14 px mark, a 112 px label and the value filling the rest,
        // right-aligned. Failed lines get "!" in the accent colour, Off lines get a dash in low
        // text, and any other state gets a check mark.
        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock Cell(int col, string text, Media.SolidColorBrush brush, bool right = false)
        {
            var tb = new TextBlock { Text = text, FontSize = 12, Foreground = brush,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            if (right) tb.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(tb, col);
            line.Children.Add(tb);
            return tb;
        }

        Cell(0, mark, markBrush);
        Cell(1, step.Label, step.State == DevelopStepState.Off ? TextLowBrush : TextMidBrush);
        Cell(2, step.Value, valueBrush, right: true);
        // Labels longer than 15 characters may be trimmed with an ellipsis in the 112 px column,
        // so only those get a tooltip with the full text.
        ToolTipService.SetToolTip(line, step.Label.Length > 15 ? step.Label : null);

        DevelopLogLines.Children.Add(line);
        DevelopLogScroll.UpdateLayout();                 // so the new line is scrolled *all the way*
        // The log scrolls to the bottom with animation disabled, so it lands at once on the new
        // line.
        DevelopLogScroll.ChangeView(null, DevelopLogScroll.ScrollableHeight, null, true);
    }
    private void CloseDevelopLog()
    {
        DevelopLogOverlay.Visibility = Visibility.Collapsed;
        DevelopButton.Focus(FocusState.Programmatic);    // Enter develops again
    }
    private void DevelopLogCloseBtn_Click(object sender, RoutedEventArgs e) => CloseDevelopLog();

    private void ShowDevelopedInFolder_Click(object sender, RoutedEventArgs e)
    {
        // explorer /select opens the folder with the file highlighted. If the file is gone, the
        // default export folder opens instead, which may not be the folder the run saved to.
        if (_lastDevelopedPath != null && File.Exists(_lastDevelopedPath))
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _lastDevelopedPath + "\"")
            {
                UseShellExecute = true
            });
        else OpenOutputFolder_Click(sender, e);
    }
    /// <summary>
    /// When another dialog is open, this returns without calling show, so callers keep their
    /// default result. Hold-original is released first, errors become a toast, and the flag is
    /// always cleared.
    /// </summary>
    private async Task RunDialogAsync(Func<Task> show)
    {
        if (_isDialogOpen) return;
        _isDialogOpen = true;
        SetHoldOriginal(false);
        try { await show(); }
        catch (Exception ex) { ShowToast(ex.Message); }
        finally { _isDialogOpen = false; }
    }

    private Task ShowUpsellAsync(string? lockedPresetName = null) =>
        RunDialogAsync(async () =>
        {
            var outcome = await RaldaVik.UI.DarkroomDialogs.ShowUpsellDialogAsync(
                RootGrid.XamlRoot, _billing, _settings, lockedPresetName);
            // A null outcome shows no toast.
            if (outcome != null) ShowToast(outcome.Message);
        });

    private async void ProStatusButton_Click(object sender, RoutedEventArgs e)
    {
        if (_billing.IsUnlocked)
        {
            ShowToast("RaldaVik Pro is active — all 225 film presets unlocked.");
            return;
        }
        await ShowUpsellAsync();
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunDialogAsync(() =>
            RaldaVik.UI.DarkroomDialogs.ShowSettingsDialogAsync(RootGrid.XamlRoot, _hwnd, _settings, _billing));
        // The Pro status is refreshed after the dialog closes, whatever happened in it.
        UpdateProStatusUi();
    }

    private async void LooksButton_Click(object sender, RoutedEventArgs e)
    {
        SavedLook? applied = null;
        await RunDialogAsync(async () =>
            applied = await RaldaVik.UI.DarkroomDialogs.ShowLooksDialogAsync(
                RootGrid.XamlRoot, _settings, _selectedPreset, _adj));

        // applied stays null when the dialog is dismissed or was not shown because another dialog
        // was open.
        if (applied != null)
        {
            _selectedPreset = FilmPresets.GetOrDefault(applied.PresetId);
            _adj.Intensity = applied.Intensity; _adj.Exposure = applied.Exposure;
            _adj.Contrast = applied.Contrast; _adj.Highlights = applied.Highlights;
            _adj.Shadows = applied.Shadows; _adj.Saturation = applied.Saturation;
            _adj.Fade = applied.Fade; _adj.Warmth = applied.Warmth; _adj.Tint = applied.Tint;
            _adj.Vignette = applied.Vignette; _adj.AnalogAmount = applied.AnalogAmount;
            _adj.EvenSkin = applied.EvenSkin; _adj.SkinGlow = applied.SkinGlow;
            _adj.FaceSlim = applied.FaceSlim; _adj.Chin = applied.Chin; _adj.Jawline = applied.Jawline;

            // Once the state is copied, the sliders, header, strip and button are synced to it,
            // and then the session is saved and a preview render is requested.
            SyncSlidersFromState();
            UpdatePresetHeaderUi();
            SyncStripSelection();
            UpdateDevelopButtonLabel();
            ScheduleSessionSave();
            RequestPreviewRender();
            ShowToast("Applied look \"" + applied.Name + "\"");
        }
    }

    /// <summary>"Save this look" in the empty head of the list — same dialog, one click shorter.</summary>
    private void SaveLookQuick_Click(object sender, RoutedEventArgs e) => LooksButton_Click(sender, e);

    // ---------------- Rolls ----------------

    private async void RollsButton_Click(object sender, RoutedEventArgs e)
    {
        RollRecord? again = null;
        await RunDialogAsync(async () =>
        {
            again = await RaldaVik.UI.RollsDialog.ShowAsync(
                RootGrid.XamlRoot, Rolls, _settings.DefaultExportFolder, FriendlyFolder);
        });
        // The roll is developed after RunDialogAsync returns, so _isDialogOpen is already clear.
        if (again != null) await DevelopRollAgainAsync(again);
    }

    /// <summary>Loads a roll's originals — only those that still exist — with the roll's own
    /// film, look and mode restored. Nothing is read for the look: that's the whole point of
    /// storing it with the roll.</summary>
    private async Task DevelopRollAgainAsync(RollRecord roll)
    {
        if (_isDeveloping) return;
        // Only originals that still exist are kept, with duplicates removed case-insensitively as
        // Windows paths compare.
        var sources = roll.Frames.Select(f => f.Source).Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (sources.Count == 0)
        {
            ShowToast("The original photos of this roll were moved or deleted");
            return;
        }

        // The look is restored before the preset is selected, and SelectPreset is asked not to
        // reset the sliders, so the restored values survive.
        _adj.CopyFrom(roll.Look);
        SyncSlidersFromState();
        SelectPreset(FilmPresets.GetOrDefault(roll.PresetId), resetSliders: false);
        SetAnalogMode(roll.Analog);
        await LoadPhotosAsync(sources, restoreSessionRotation: false);

        // For example, 12 frames with 10 originals found gives "2 originals were moved or
        // deleted".
        int missing = roll.Frames.Count - sources.Count;
        ShowToast($"{roll.FilmName} roll · {sources.Count} photo{(sources.Count == 1 ? "" : "s")}"
                  + (missing > 0 ? $" · {missing} original{(missing == 1 ? " was" : "s were")} moved or deleted"
                               : " · change film or Develop"));
    }

    // ------------ Disk space ------------
    /// <returns>True to proceed; false if the person chose not to.</returns>
    private async Task<bool> ConfirmSpaceAsync(string folder, int count)
    {
        try
        {
            // The free space is read for the drive at the folder's root.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
            long free = drive.AvailableFreeSpace;

            // Fast path: more than 8 GiB free and more than 60 MiB per photo. With about 8 GiB
            // free, up to 136 photos pass here without reading any rolls.
            if (free > 8L << 30 && free > count * (60L << 20)) return true;

            // ~12 MB per photo, or the average of recently saved photos when there are any.
            var recent = (await Task.Run(Rolls.Load))
                .SelectMany(r => r.Frames).Select(f => f.Bytes).Where(b => b > 0).Take(200).ToList();
            // Uses the mean size of up to 200 frames with a known size, or 12 MiB when
            // there are none.
            long typical = recent.Count > 0 ? (long)recent.Average() : 12L << 20;
            // For example, 50 photos at 12 MiB each need 600 MiB.
            long need = typical * count;

            // The develop proceeds without asking if more than 512 MiB would remain afterwards.
            if (free - need > 512L << 20) return true;

            bool go = false;
            await RunDialogAsync(async () =>
            {
                go = await RaldaVik.UI.DarkroomDialogs.ShowMessageAsync(
                    RootGrid.XamlRoot, "Running low on space",
                    $"Developing {count} photo{(count == 1 ? "" : "s")} needs about {need / 1048576:n0} MB, and {drive.Name} has " +
                    $"{free / 1048576:n0} MB free. RaldaVik won't overfill a drive.\n\n" +
                    $"{FriendlyFolder(folder)}: choose Folder… to save to another drive.",
                    primary: "Develop anyway", secondary: "Cancel");
            });
            // go stays false when the person cancels or when the dialog could not open because
            // another was showing.
            return go;
        }
        catch { return true; }   // never block on a failed check
    }

    private async void GuidesButton_Click(object sender, RoutedEventArgs e)
    {
        // No matching category gives a null guide key.
        var currentCat = FilmCategories.All.FirstOrDefault(c => c.Name == _activeCategoryKey);
        await RunDialogAsync(() =>
            RaldaVik.UI.DarkroomDialogs.ShowGuidesDialogAsync(RootGrid.XamlRoot, currentCat?.GuideKey));
    }

    private async void CategoryGuideBtn_Click(object sender, RoutedEventArgs e)
    {
        // A Tag that is not a string gives a null key.
        string? key = CategoryGuideBtn.Tag as string;
        await RunDialogAsync(() => RaldaVik.UI.DarkroomDialogs.ShowGuidesDialogAsync(RootGrid.XamlRoot, key));
    }

    private async void InfoButton_Click(object sender, RoutedEventArgs e)
    {
        await RunDialogAsync(() =>
            RaldaVik.UI.DarkroomDialogs.ShowInfoDialogAsync(RootGrid.XamlRoot, _billing, _settings));
    }

    private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        string folder = _settings.DefaultExportFolder;
        // The folder is created first so that Explorer is never pointed at a missing folder. This
        // does nothing if it already exists.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
    }

    /// <summary>Esc closes the log (or closes/stops the result card); Space holds the original.</summary>
    private void RootGrid_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        WakeTools();   // any key brings the tools back

        // While the log is open, only Esc is handled. Every other key, Space included, passes
        // through without holding the original.
        if (DevelopLogOverlay.Visibility == Visibility.Visible)
        {
            if (e.Key == VirtualKey.Escape) { CloseDevelopLog(); e.Handled = true; }
            return;
        }
        // Escape closes the finished result card, or stops a batch.
        if (e.Key == VirtualKey.Escape && ResultCard.Visibility == Visibility.Visible
            && !IsTyping())
        {
            // While developing, Esc stops only a batch, where Stop is visible. For a single photo
            // it does nothing but is still marked handled.
            if (_isDeveloping) { if (ResultStopBtn.Visibility == Visibility.Visible) ResultStop_Click(sender, new RoutedEventArgs()); }
            else ResultClose_Click(sender, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Space holds the original only when a photo is loaded.
        if (e.Key != VirtualKey.Space || _source == null) return;
        if (IsTyping()) return;                       // a space typed into a text box

        // The original stays shown until the matching key-up releases it.
        SetHoldOriginal(true);
        e.Handled = true;
    }
    private void RootGrid_PreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // A key-up is acted on only if a Space hold is active, so other releases are left alone.
        if (e.Key != VirtualKey.Space || !_isHoldingOriginal) return;
        SetHoldOriginal(false);
        e.Handled = true;
    }
    /// <summary>
    /// This is true when keyboard focus is in a text or password box, so Esc and Space typed there
    /// are not taken as commands.
    /// </summary>
    private bool IsTyping() =>
        FocusManager.GetFocusedElement(RootGrid.XamlRoot) is TextBox or PasswordBox;
}
