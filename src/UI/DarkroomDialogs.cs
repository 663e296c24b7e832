/*
 * Builds and shows the app's dark-themed modal ContentDialogs: the Pro upsell with either a Store
 * purchase or an unlock-code entry, the settings editor, the saved-looks manager, the guide
 * browser, a two-choice message box and the About panel. Each public method builds its control
 * tree in code and wires event handlers whose closures capture local variables. It then awaits
 * ShowAsync and reads those locals afterwards to produce its return value or to write back into
 * the settings. Settings and billing services are passed in by the caller, and the dialogs change
 * settings.Data directly and then call Save. The two unlock-code entry points share CreateRefRow
 * for the REF display and TryApplyCode for validating and persisting a code. All brushes are
 * static instances created once and shared by every dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RaldaVik.Data;
using RaldaVik.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace RaldaVik.UI;

/// <summary>
/// WinUI ContentDialog builders for the Looks, Guides, Settings, Upsell, and Info panels,
/// sharing one set of darkroom color brushes.
/// </summary>
public static class DarkroomDialogs
{
    /// <summary>
    /// Brushes are created once when the class is first used and are shared by every control in
    /// every dialog, so changing one value here restyles all dialogs that use it.
    /// </summary>
    private static readonly SolidColorBrush AccentBrush = Brush(232, 131, 58);
    private static readonly SolidColorBrush AccentDimBrush = Brush(43, 30, 20);
    private static readonly SolidColorBrush InkBrush = Brush(10, 10, 11);
    private static readonly SolidColorBrush Surface2Brush = Brush(25, 25, 27);
    /// <summary>
    /// These white brushes use partial alpha (34, 184 and 140 out of 255), so they blend with the
    /// dark surface behind them instead of painting solid white.
    /// </summary>
    private static readonly SolidColorBrush HairlineBrush = Brush(255, 255, 255, 34);
    private static readonly SolidColorBrush TextHighBrush = Brush(255, 255, 255);
    private static readonly SolidColorBrush TextMidBrush = Brush(255, 255, 255, 184);
    private static readonly SolidColorBrush TextLowBrush = Brush(255, 255, 255, 140);

    /// <summary>
    /// The parameters are ordered r, g, b, a but Color.FromArgb takes alpha first, so this helper
    /// reorders them; leaving alpha out gives 255, which is fully opaque.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b, byte a = 255) =>
        new(Windows.UI.Color.FromArgb(a, r, g, b));

    // ============================================================
    // PRO UNLOCK / UPSELL DIALOG
    // ============================================================

    public static async Task<PurchaseOutcome?> ShowUpsellDialogAsync(
        XamlRoot xamlRoot,
        StoreBillingService billing,
        AppSettingsService settings,
        string? lockedPresetName = null)
    {
        // The heading, copy, perks card and price line are built before the distribution branch,
        // so both the Store flow and the code-entry flow show the same top section. The method
        // returns null when the user dismisses the dialog without acting.
        var panel = new StackPanel { Spacing = 14, Width = 380 };

        // The preset tag only appears when the caller names a locked preset; null, empty or
        // whitespace-only names all count as absent.
        if (!string.IsNullOrWhiteSpace(lockedPresetName))
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"LOCKED PRESET · {lockedPresetName.ToUpperInvariant()}",
                FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = AccentBrush
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Unlock RaldaVik Pro",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextHighBrush
        });

        // Only the trailing Store mention differs between direct-download and Store builds; the
        // preset counts are fixed text.
        panel.Children.Add(new TextBlock
        {
            Text = billing.IsDirectDownload
                ? "Unlock all 225 analog film presets across 19 darkroom collections with a single lifetime purchase."
                : "Unlock all 225 analog film presets across 19 darkroom collections with a single lifetime purchase through the Microsoft Store.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = TextMidBrush,
            LineHeight = 20
        });

        // Perks card
        var perksCard = new Border
        {
            Background = Surface2Brush,
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12)
        };
        var perksList = new StackPanel { Spacing = 6 };
        // The third perk line changes with IsDirectDownload, so the auto-restore claim appears
        // only in the Store build.
        foreach (var line in new[]
        {
            "✓  All 225 Film Presets (90 Free + 135 Pro unlocked forever)",
            "✓  Full-resolution Clean & Analog Develop + Batch Export",
            billing.IsDirectDownload ? "✓  One-time payment · No subscription" : "✓  One-time payment · No subscription · Auto-restores on all PCs"
        })
        {
            perksList.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12,
                Foreground = TextHighBrush,
                TextWrapping = TextWrapping.Wrap
            });
        }
        perksCard.Child = perksList;
        panel.Children.Add(perksCard);

        // Pricing disclosure
        if (!string.IsNullOrWhiteSpace(billing.FormattedPrice))
        {
            // The price line needs a non-blank formatted price from the billing service; without
            // one, the sandbox hint below is used, and if neither applies no price line is shown
            // at all.
            panel.Children.Add(new TextBlock
            {
                Text = $"Microsoft Store price: {billing.FormattedPrice} (one-time)",
                FontSize = 12,
                FontFamily = new FontFamily("Consolas"),
                Foreground = AccentBrush
            });
        }
        else if (billing.IsDevSandboxMode)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Local Dev Mode: Price is configured in Microsoft Partner Center when publishing. You can also test Pro mode via Settings → Dev Pro Preview.",
                FontSize = 11, Foreground = TextLowBrush, TextWrapping = TextWrapping.Wrap
            });
        }

        // If direct download, we use an inline activation code entry flow entirely inside this Upsell Dialog
        if (billing.IsDirectDownload)
        {
            // Direct-download builds return here and never create the Store buttons below. The
            // same panel is handed on and extended with code-entry controls, so it must not
            // already be attached as content of another dialog.
            return await ShowUnlockByCodeAsync(xamlRoot, panel, billing, settings);
        }

        // Microsoft Store standard dialog
        string primaryLabel = !string.IsNullOrWhiteSpace(billing.FormattedPrice)
            ? $"Unlock Pro · {billing.FormattedPrice}"
            : "Unlock via Microsoft Store";

        // The buttons map to purchase (primary), restore (secondary) and no action (close), and
        // that mapping is decoded after ShowAsync returns.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Content = panel,
            PrimaryButtonText = primaryLabel,
            SecondaryButtonText = "Restore Purchase",
            CloseButtonText = "Maybe Later",
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.Primary)
        {
            // The purchase outcome is passed through unchanged from the billing service.
            return await billing.PurchaseUnlockAllAsync();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // The license is refreshed first so IsUnlocked reflects the Store's current answer,
            // and this method builds the restore outcome message itself.
            await billing.RefreshLicenseAsync();
            return billing.IsUnlocked
                ? new PurchaseOutcome(true, true, "Purchase restored — all 225 presets unlocked.")
                : new PurchaseOutcome(false, false, "No previous Microsoft Store license found for this account.");
        }
        // The close button, Escape or any other dismissal all give null, meaning no purchase or
        // restore was attempted.
        return null;
    }

    /// <summary>
    /// Adds the REF row, a code box and a hidden error line to the given panel, then shows it as a
    /// dialog. The result is decided by re-reading billing.IsUnlocked after the dialog closes
    /// rather than by which button closed it, so an unlock made with the Enter key counts the same
    /// as one made with the Unlock button.
    /// </summary>
    private static async Task<PurchaseOutcome?> ShowUnlockByCodeAsync(
        XamlRoot xamlRoot, StackPanel panel, StoreBillingService billing, AppSettingsService settings)
    {
        // The REF is read once, so the value shown in the row and the value passed to code
        // validation are always the same string.
        string reference = UnlockCode.GetRef(settings);

        panel.Children.Add(new TextBlock
        {
            Text = "Send this REF code to weldeVik when you buy, then type the unlock code you receive.",
            FontSize = 12, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(CreateRefRow(reference));

        // MaxLength limits the raw typed text; the value is only normalized later, in
        // TryApplyCode.
        var codeBox = new TextBox { PlaceholderText = "Unlock code (4 digits)", MaxLength = 9 };
        panel.Children.Add(codeBox);

        // The dialog stays open on a bad code (the primary click is cancelled
        // unless the code applies), so the error can show and be retried.
        var message = new TextBlock { FontSize = 12, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        panel.Children.Add(message);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Content = panel,
            PrimaryButtonText = "Unlock",
            CloseButtonText = "Maybe Later",
            DefaultButton = ContentDialogButton.Primary
        };
        // On a successful apply the click is not cancelled, so the dialog closes normally with a
        // Primary result.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            if (!TryApplyCode(codeBox, message, reference, billing, settings))
                e.Cancel = true;
        };
        // Enter is applied here directly and marked handled, so the key press does not travel
        // further up the tree after the code has already been tried.
        codeBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            // Hiding the dialog on success completes ShowAsync, and the IsUnlocked check below
            // then sees the new state.
            if (TryApplyCode(codeBox, message, reference, billing, settings))
                dialog.Hide();
        };
        // Focus is requested once the dialog has opened, because before that the box is not yet in
        // the live visual tree.
        dialog.Opened += (_, _) => codeBox.Focus(FocusState.Programmatic);

        await dialog.ShowAsync();
        // A session where the user tried codes but none matched still returns null, the same as
        // just closing.
        return billing.IsUnlocked
            ? new PurchaseOutcome(true, true, "RaldaVik Pro unlocked: all 225 films.")
            : null;
    }

    /// <summary>
    /// Applies the entered code for the given REF. On failure it shows an inline message
    /// and returns false; on success it stores the code and returns true.
    /// </summary>
    private static bool TryApplyCode(TextBox codeBox, TextBlock message, string reference,
                                     StoreBillingService billing, AppSettingsService settings)
    {
        // The input is normalized before any check. If nothing is left, no message is shown; the
        // box is only refocused, so an empty press simply keeps the user on the field.
        string code = UnlockCode.Normalize(codeBox.Text);
        if (code.Length == 0)
        {
            codeBox.Focus(FocusState.Programmatic);
            return false;
        }
        // The billing service decides whether the code belongs to this REF. On a mismatch the
        // message is revealed and the text selected, so the next keystrokes replace the wrong
        // code.
        if (!billing.ApplyUnlockCode(reference, code))
        {
            message.Text = "That code doesn't match this REF. Check the digits and try again.";
            message.Visibility = Visibility.Visible;
            codeBox.SelectAll();
            return false;
        }
        // The normalized code is persisted only after the billing service accepted it, so a stored
        // code has always passed validation at least once.
        settings.Data.UnlockCode = code;
        settings.Save();
        return true;
    }

    /// <summary>
    /// Lays out a label, the reference in large selectable monospace text, and a Copy button, so
    /// the user can either select the text or copy it in one click.
    /// </summary>
    private static StackPanel CreateRefRow(string reference)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new TextBlock
        {
            Text = "REF", FontSize = 12, Foreground = TextLowBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock
        {
            Text = reference, FontSize = 22, FontFamily = new FontFamily("Consolas"),
            CharacterSpacing = 200, Foreground = TextHighBrush,
            IsTextSelectionEnabled = true, VerticalAlignment = VerticalAlignment.Center
        });
        var copyButton = new Button
        {
            Content = "Copy", FontSize = 12,
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Copy puts the reference on the clipboard as plain text through a DataPackage. The button
        // then reads "Copied" and keeps that label for as long as this row exists.
        copyButton.Click += (_, _) =>
        {
            var pkg = new DataPackage();
            pkg.SetText(reference);
            Clipboard.SetContent(pkg);
            copyButton.Content = "Copied";
        };
        row.Children.Add(copyButton);
        return row;
    }

    // ============================================================
    // SETTINGS DIALOG
    // ============================================================

    public static async Task ShowSettingsDialogAsync(XamlRoot xamlRoot, IntPtr windowHandle, AppSettingsService settings, StoreBillingService billing)
    {
        // current is settings.Data itself, not a copy. Controls are seeded from it, but every
        // write to it happens only after Save is clicked, so Cancel leaves the stored settings
        // unchanged.
        var current = settings.Data;
        var root = new StackPanel { Spacing = 14, Width = 460 };

        // Headers are appended to root in call order, so the position of each call decides where
        // its section appears in the dialog.
        void AddSectionHeader(string title)
        {
            root.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 80,
                Foreground = AccentBrush,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        AddSectionHeader("RIGHT STAMP COLUMN — DATE / FILM");
        var dateToggle = new ToggleSwitch { Header = "Date Stamp (YYYY MM DD)", IsOn = current.DateStampEnabled };
        // The time toggle starts disabled when the date stamp is off. A disabled toggle still
        // keeps its IsOn value, and that value is still saved.
        var timeToggle = new ToggleSwitch { Header = "Include Time (HH:MM)", IsOn = current.TimeStampEnabled, IsEnabled = current.DateStampEnabled };
        var filmToggle = new ToggleSwitch { Header = "Film Preset Name Stamp", IsOn = current.FilmStampEnabled };
        var watermarkToggle = new ToggleSwitch { Header = "RaldaVik Watermark", IsOn = current.RaldaVikStampEnabled };

        // The four stamp toggles sit in a two-by-two grid; each toggle's row and column are set
        // before it is added.
        var rightGrid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rightGrid.RowDefinitions.Add(new RowDefinition());
        rightGrid.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(dateToggle, 0); Grid.SetColumn(dateToggle, 0);
        Grid.SetRow(timeToggle, 0); Grid.SetColumn(timeToggle, 1);
        Grid.SetRow(filmToggle, 1); Grid.SetColumn(filmToggle, 0);
        Grid.SetRow(watermarkToggle, 1); Grid.SetColumn(watermarkToggle, 1);
        rightGrid.Children.Add(dateToggle);
        rightGrid.Children.Add(timeToggle);
        rightGrid.Children.Add(filmToggle);
        rightGrid.Children.Add(watermarkToggle);
        root.Children.Add(rightGrid);

        // Keeps the time toggle usable only while the date stamp is on, matching the state it
        // started with.
        dateToggle.Toggled += (s, e) => timeToggle.IsEnabled = dateToggle.IsOn;

        AddSectionHeader("LEFT STAMP COLUMN — CUSTOM / LOGO");
        var customTextToggle = new ToggleSwitch { Header = "Custom Text Stamp", IsOn = current.CustomTextEnabled };
        // Input is capped at 20 characters here and trimmed on save, so the stored text can be
        // shorter than what is shown while editing.
        var customTextBox = new TextBox { PlaceholderText = "Up to 20 characters (e.g. TOKYO 2026)", MaxLength = 20, Text = current.CustomText, IsEnabled = current.CustomTextEnabled };
        customTextToggle.Toggled += (s, e) => customTextBox.IsEnabled = customTextToggle.IsOn;
        root.Children.Add(customTextToggle);
        root.Children.Add(customTextBox);

        var logoToggle = new ToggleSwitch { Header = "Custom Logo Image", IsOn = current.LogoEnabled };
        var pickLogoBtn = new Button { Content = "Choose Logo PNG…", IsEnabled = current.LogoEnabled };
        // The chosen logo path lives in this local and is captured by the picker handler. It
        // reaches settings only on Save, and it is kept even while the logo toggle is off.
        string? selectedLogoPath = current.LogoPath;
        var logoLabel = new TextBlock
        {
            Text = !string.IsNullOrEmpty(selectedLogoPath) ? Path.GetFileName(selectedLogoPath) : "No logo selected",
            FontSize = 12, Foreground = TextMidBrush, VerticalAlignment = VerticalAlignment.Center
        };
        logoToggle.Toggled += (s, e) => pickLogoBtn.IsEnabled = logoToggle.IsOn;
        pickLogoBtn.Click += async (s, e) =>
        {
            var picker = new FileOpenPicker();
            // In a desktop WinUI app a picker must be tied to the owning window handle before it
            // can show.
            InitializeWithWindow.Initialize(picker, windowHandle);
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            // A cancelled pick returns null, which leaves both the previous path and its label
            // unchanged.
            var file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                selectedLogoPath = file.Path;
                logoLabel.Text = Path.GetFileName(file.Path);
            }
        };
        var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        logoRow.Children.Add(pickLogoBtn);
        logoRow.Children.Add(logoLabel);
        root.Children.Add(logoToggle);
        root.Children.Add(logoRow);

        AddSectionHeader("STAMP COLOR");
        // The selected stamp color is held locally as packed ARGB and written to settings only on
        // Save.
        uint selectedStampColor = current.StampColorArgb;
        var swatchPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var swatchButtons = new List<(Button Swatch, uint Argb)>();

        // Highlights only the swatch whose ARGB exactly equals the selection, with a thicker
        // accent border. If the stored color matches no palette option, no swatch is highlighted.
        void UpdateSwatchSelection()
        {
            foreach (var (btn, argb) in swatchButtons)
            {
                btn.BorderBrush = (argb == selectedStampColor) ? AccentBrush : HairlineBrush;
                btn.BorderThickness = (argb == selectedStampColor) ? new Thickness(2.5) : new Thickness(1);
            }
        }

        foreach (var opt in StampColorPalette.Options)
        {
            // Unpacks the red, green and blue bytes from 0xAARRGGBB by shifting and masking; for
            // example 0xFF112233 gives r=0x11, g=0x22, b=0x33. The swatch is always painted
            // opaque, whatever alpha the option has.
            byte r = (byte)((opt.Argb >> 16) & 0xFF);
            byte g = (byte)((opt.Argb >> 8) & 0xFF);
            byte b = (byte)(opt.Argb & 0xFF);
            var btn = new Button
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = Brush(r, g, b, 255),
                Padding = new Thickness(0)
            };
            ToolTipService.SetToolTip(btn, opt.Name);
            // Each iteration gets its own opt variable, so every button's handler sets its own
            // color rather than the last color in the palette.
            btn.Click += (s, e) => { selectedStampColor = opt.Argb; UpdateSwatchSelection(); };
            swatchButtons.Add((btn, opt.Argb));
            swatchPanel.Children.Add(btn);
        }
        // Runs once after all swatches exist, so the stored color is highlighted when the dialog
        // opens.
        UpdateSwatchSelection();
        root.Children.Add(swatchPanel);

        AddSectionHeader("METADATA & EXPORT");
        var photographerBox = new TextBox
        {
            Header = "Photographer Name (EXIF Artist & Copyright)",
            PlaceholderText = "Optional credit name (ASCII)",
            Text = current.PhotographerName
        };
        var keepCameraToggle = new ToggleSwitch { Header = "Keep Original Camera & Lens EXIF (GPS is always stripped)", IsOn = current.KeepCameraInfo };
        // Any stored format other than exactly "PNG" is shown as JPEG.
        var formatCombo = new ComboBox
        {
            Header = "Export Format",
            ItemsSource = new[] { "JPEG", "PNG" },
            SelectedItem = current.ExportFormat == "PNG" ? "PNG" : "JPEG",
            Width = 140
        };
        // The slider allows 75 to 100, and it starts disabled when the stored format is PNG.
        var qualitySlider = new Slider
        {
            Header = $"JPEG Quality ({current.JpegQuality}%)",
            Minimum = 75, Maximum = 100, Value = current.JpegQuality,
            Width = 220,
            IsEnabled = current.ExportFormat != "PNG"
        };
        // The header value is truncated to an int, matching the cast used when the quality is
        // saved.
        qualitySlider.ValueChanged += (s, e) => qualitySlider.Header = $"JPEG Quality ({(int)e.NewValue}%)";
        // Quality only matters for JPEG, so choosing PNG disables the slider; its value is still
        // saved either way.
        formatCombo.SelectionChanged += (s, e) => qualitySlider.IsEnabled = (string?)formatCombo.SelectedItem != "PNG";

        var exportRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        exportRow.Children.Add(formatCombo);
        exportRow.Children.Add(qualitySlider);

        string? selectedExportFolder = settings.DefaultExportFolder;
        var folderBtn = new Button { Content = "Output Folder…" };
        var folderText = new TextBlock { Text = selectedExportFolder, FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = TextMidBrush, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 320, TextTrimming = TextTrimming.CharacterEllipsis };
        folderBtn.Click += async (s, e) =>
        {
            var picker = new FolderPicker();
            InitializeWithWindow.Initialize(picker, windowHandle);
            // The folder picker requires at least one file type filter, and "*" matches every file
            // type.
            picker.FileTypeFilter.Add("*");
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                selectedExportFolder = folder.Path;
                folderText.Text = folder.Path;
            }
        };
        var folderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        folderRow.Children.Add(folderBtn);
        folderRow.Children.Add(folderText);

        root.Children.Add(photographerBox);
        root.Children.Add(keepCameraToggle);
        root.Children.Add(exportRow);
        root.Children.Add(folderRow);

        // Developer / Sandbox Section (only visible if running in Dev Mode)
        ToggleSwitch? devProToggle = null;
        // The developer section, and the devProToggle it creates, exist only in sandbox mode;
        // otherwise the toggle stays null and the dev write on Save is skipped.
        if (billing.IsDevSandboxMode)
        {
            AddSectionHeader("DEVELOPER SANDBOX (PRE-STORE)");
            devProToggle = new ToggleSwitch { Header = "Simulate Pro Unlocked (local testing before Partner Center publish)", IsOn = current.DevProPreview };
            root.Children.Add(devProToggle);
        }

        // The whole settings column scrolls within a 520-pixel height, and right padding keeps the
        // controls clear of the vertical scrollbar.
        var scroll = new ScrollViewer
        {
            Content = root,
            MaxHeight = 520,
            Padding = new Thickness(0, 0, 12, 0)
        };

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = "Darkroom Settings",
            Content = scroll,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        // Every control value is copied into current in one block and then written with a single
        // Save; any other result discards the edits.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            current.DateStampEnabled = dateToggle.IsOn;
            current.TimeStampEnabled = timeToggle.IsOn;
            current.FilmStampEnabled = filmToggle.IsOn;
            current.RaldaVikStampEnabled = watermarkToggle.IsOn;
            current.CustomTextEnabled = customTextToggle.IsOn;
            current.CustomText = customTextBox.Text.Trim();
            current.LogoEnabled = logoToggle.IsOn;
            current.LogoPath = selectedLogoPath;
            current.StampColorArgb = selectedStampColor;
            current.PhotographerName = photographerBox.Text.Trim();
            current.KeepCameraInfo = keepCameraToggle.IsOn;
            // Falls back to JPEG if no format item is selected.
            current.ExportFormat = (string?)formatCombo.SelectedItem ?? "JPEG";
            current.JpegQuality = (int)qualitySlider.Value;
            current.LastExportFolder = selectedExportFolder;

            if (devProToggle is not null)
            {
                current.DevProPreview = devProToggle.IsOn;
                // The dev override is both persisted and pushed to the billing service right away,
                // so the change takes effect without a restart.
                billing.SetDevProOverride(devProToggle.IsOn);
            }

            settings.Save();
        }
    }

    // ============================================================
    // LOOKS DIALOG (Save & Manage Saved Looks)
    // ============================================================

    public static async Task<SavedLook?> ShowLooksDialogAsync(
        XamlRoot xamlRoot,
        AppSettingsService settings,
        FilmPreset currentPreset,
        AdjustmentState currentAdj)
    {
        // Returns the look whose Apply was clicked, or null. Saving and deleting looks write to
        // settings immediately, so those changes persist even when the dialog is closed with Done.
        var root = new StackPanel { Spacing = 14, Width = 420 };

        // Save new look container
        var saveGrid = new Grid { ColumnSpacing = 8 };
        saveGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        saveGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Names are capped at 32 characters; the placeholder shows which preset a save will
        // record.
        var nameBox = new TextBox { PlaceholderText = $"Save current ({currentPreset.DisplayName})…", MaxLength = 32 };
        var saveBtn = new Button { Content = "Save Look", Background = AccentBrush, Foreground = InkBrush, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(nameBox, 0);
        Grid.SetColumn(saveBtn, 1);
        saveGrid.Children.Add(nameBox);
        saveGrid.Children.Add(saveBtn);
        root.Children.Add(saveGrid);

        var listPanel = new StackPanel { Spacing = 8 };
        var scroll = new ScrollViewer { Content = listPanel, MaxHeight = 320 };
        root.Children.Add(scroll);

        SavedLook? appliedLook = null;
        // The variable is declared before the dialog exists because the Apply handlers built in
        // RefreshList capture it; they only read it when clicked, after it has been assigned.
        ContentDialog? dialog = null;

        void RefreshList()
        {
            // The list is rebuilt from scratch on every refresh, so each card always mirrors the
            // current SavedLooks contents and order.
            listPanel.Children.Clear();
            if (settings.Data.SavedLooks.Count == 0)
            {
                listPanel.Children.Add(new TextBlock
                {
                    Text = "No saved looks yet. Save your favorite film + slider recipe above.",
                    FontSize = 12, Foreground = TextLowBrush, Margin = new Thickness(0, 12, 0, 12)
                });
                return;
            }

            // Cards are built from a snapshot of the list, and the delete handlers change the live
            // list.
            foreach (var look in settings.Data.SavedLooks.ToList())
            {
                // A look whose PresetId is not in the preset table still shows, with the raw id in
                // place of a display name.
                FilmPreset? p = FilmPresets.ById.TryGetValue(look.PresetId, out var found) ? found : null;
                string presetName = p?.DisplayName ?? look.PresetId;

                var card = new Border
                {
                    Background = Surface2Brush,
                    BorderBrush = HairlineBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 9, 8, 9)
                };

                var cardGrid = new Grid { ColumnSpacing = 8 };
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var meta = new StackPanel { Spacing = 2 };
                meta.Children.Add(new TextBlock { Text = look.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = TextHighBrush });
                // Intensity is scaled to a percentage, for example 0.85 shows as "85%". Exposure
                // always carries a sign, for example 0.5 shows "+0.5" and -1.2 shows "-1.2", while
                // exactly zero uses the third section and shows "0.0".
                meta.Children.Add(new TextBlock
                {
                    Text = $"{presetName} · {(look.Intensity * 100):0}% · EV {look.Exposure:+0.0;-0.0;0.0}",
                    FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = TextMidBrush
                });

                var applyBtn = new Button { Content = "Apply", Padding = new Thickness(10, 4, 10, 4) };
                applyBtn.Click += (s, e) =>
                {
                    // Apply only records the choice and closes the dialog; the caller receives the
                    // look once ShowAsync returns.
                    appliedLook = look;
                    dialog?.Hide();
                };

                var deleteBtn = new Button { Content = "✕", Padding = new Thickness(8, 4, 8, 4), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
                deleteBtn.Click += (s, e) =>
                {
                    // The look is removed by reference from the live list and saved, and the cards
                    // are then rebuilt so the removed card disappears.
                    settings.Data.SavedLooks.Remove(look);
                    settings.Save();
                    RefreshList();
                };

                Grid.SetColumn(meta, 0);
                Grid.SetColumn(applyBtn, 1);
                Grid.SetColumn(deleteBtn, 2);
                cardGrid.Children.Add(meta);
                cardGrid.Children.Add(applyBtn);
                cardGrid.Children.Add(deleteBtn);
                card.Child = cardGrid;
                listPanel.Children.Add(card);
            }
        }

        // Saves the current preset id and every adjustment value read at click time. A blank name
        // becomes the preset's display name plus " Look". The entry is inserted at index 0, so the
        // newest look is listed first.
        saveBtn.Click += (s, e) =>
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name)) name = $"{currentPreset.DisplayName} Look";

            settings.Data.SavedLooks.Insert(0, new SavedLook
            {
                Name = name,
                PresetId = currentPreset.Id,
                Intensity = currentAdj.Intensity,
                Exposure = currentAdj.Exposure,
                Contrast = currentAdj.Contrast,
                Highlights = currentAdj.Highlights,
                Shadows = currentAdj.Shadows,
                Saturation = currentAdj.Saturation,
                Fade = currentAdj.Fade,
                Warmth = currentAdj.Warmth,
                Tint = currentAdj.Tint,
                Vignette = currentAdj.Vignette,
                AnalogAmount = currentAdj.AnalogAmount,
                EvenSkin = currentAdj.EvenSkin,
                SkinGlow = currentAdj.SkinGlow,
                FaceSlim = currentAdj.FaceSlim,
                Chin = currentAdj.Chin,
                Jawline = currentAdj.Jawline
            });
            settings.Save();
            nameBox.Text = "";
            RefreshList();
        };

        // Fills the list once before the dialog is shown; later refreshes come from save and
        // delete.
        RefreshList();

        dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = "Saved Looks",
            Content = root,
            CloseButtonText = "Done"
        };

        await dialog.ShowAsync();
        return appliedLook;
    }

    // ============================================================
    // GUIDES & DARKROOM MASTERY DIALOG
    // ============================================================

    public static async Task ShowGuidesDialogAsync(XamlRoot xamlRoot, string? initialGuideKey = null)
    {
        // When Find gives no guide for the key, the first guide is used, so FilmGuides.All must
        // hold at least one entry.
        var selected = FilmGuides.Find(initialGuideKey) ?? FilmGuides.All[0];
        var root = new StackPanel { Spacing = 14 };
        root.Width = 520;

        var tabsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var bodyPanel = new StackPanel { Spacing = 12 };
        var tabButtons = new List<(Button Button, FilmGuide Guide)>();

        // Restyles every tab by comparing guide Keys and then rebuilds the body panel with the
        // guide's title, subtitle and one card per section.
        void Select(FilmGuide guide)
        {
            selected = guide;
            foreach (var (btn, g) in tabButtons)
            {
                bool active = g.Key == guide.Key;
                btn.Background = active ? AccentDimBrush : Surface2Brush;
                btn.BorderBrush = active ? AccentBrush : HairlineBrush;
                btn.Foreground = active ? AccentBrush : TextMidBrush;
            }

            bodyPanel.Children.Clear();
            bodyPanel.Children.Add(new TextBlock
            {
                Text = guide.Title, FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = TextHighBrush
            });
            // The negative top margin pulls the subtitle up under the title, against the panel's
            // 12-pixel spacing.
            bodyPanel.Children.Add(new TextBlock
            {
                Text = guide.Subtitle, FontSize = 12, Foreground = AccentBrush, Margin = new Thickness(0, -6, 0, 4)
            });

            foreach (var sec in guide.Sections)
            {
                var secCard = new Border
                {
                    Background = Surface2Brush,
                    BorderBrush = HairlineBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 11, 14, 11)
                };
                var secStack = new StackPanel { Spacing = 5 };
                secStack.Children.Add(new TextBlock
                {
                    Text = sec.Heading, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = TextHighBrush
                });
                secStack.Children.Add(new TextBlock
                {
                    Text = sec.Body, FontSize = 12, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 19
                });
                secCard.Child = secStack;
                bodyPanel.Children.Add(secCard);
            }
        }

        // One tab button is created per guide, in FilmGuides.All order; each click re-runs Select
        // for its own guide.
        foreach (var guide in FilmGuides.All)
        {
            var btn = new Button
            {
                Content = guide.CategoryName,
                FontSize = 11,
                Padding = new Thickness(10, 5, 10, 5),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            btn.Click += (s, e) => Select(guide);
            tabButtons.Add((btn, guide));
            tabsPanel.Children.Add(btn);
        }

        // Tabs scroll sideways when there are too many to fit, and the body scrolls vertically
        // within 380 pixels.
        root.Children.Add(new ScrollViewer { Content = tabsPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        root.Children.Add(new ScrollViewer { Content = bodyPanel, MaxHeight = 380 });

        // This call must come after the loop above fills tabButtons, or the initial tab would not
        // get its active styling.
        Select(selected);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = "RaldaVik Darkroom Guides",
            Content = root,
            CloseButtonText = "Close"
        };

        await dialog.ShowAsync();
    }

    // ============================================================
    // INFO / ABOUT / SHORTCUTS DIALOG
    // ============================================================

    /// <summary>A dark message with two choices; true when the primary one was chosen.</summary>
    public static async Task<bool> ShowMessageAsync(XamlRoot xamlRoot, string title, string message, string primary, string secondary)
    {
        // There is no close button, so any result other than Primary (the secondary button or a
        // dismissal) returns false.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = title,
            Content = new TextBlock { Text = message, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            SecondaryButtonText = secondary
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public static async Task ShowInfoDialogAsync(XamlRoot xamlRoot, StoreBillingService billing, AppSettingsService settings)
    {
        // The status line reports the unlock state as it was when the dialog opened.
        var root = new StackPanel { Spacing = 14, Width = 440 };

        root.Children.Add(new TextBlock
        {
            Text = "RaldaVik · Windows Darkroom Studio",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = AccentBrush
        });

        var statusText = new TextBlock
        {
            Text = $"Version {AppInfo.Version} · 225 Analog Film Presets (90 Free / 135 Pro)\nStatus: {(billing.IsUnlocked ? "Pro Unlocked (All 225 Presets)" : "Free Edition (90 Free Presets · Preview All 225)")}",
            FontSize = 12,
            Foreground = TextMidBrush,
            LineHeight = 19
        };
        root.Children.Add(statusText);

        // The code-entry row is added only while the app is still locked when the About dialog
        // opens.
        if (!billing.IsUnlocked)
        {
            // The lambda repeats the status text so it can be re-evaluated after an unlock and
            // show the new IsUnlocked state.
            root.Children.Add(CreateUnlockCodeRow(
                statusText, () => $"Version {AppInfo.Version} · 225 Analog Film Presets (90 Free / 135 Pro)\nStatus: {(billing.IsUnlocked ? "Pro Unlocked (All 225 Presets)" : "Free Edition (90 Free Presets · Preview All 225)")}",
                billing, settings));
        }

        // Shortcuts section
        var shortcutsCard = new Border
        {
            Background = Surface2Brush,
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12)
        };
        var shortcutsStack = new StackPanel { Spacing = 6 };
        shortcutsStack.Children.Add(new TextBlock
        {
            Text = "KEYBOARD SHORTCUTS",
            FontSize = 11, FontWeight = FontWeights.SemiBold, CharacterSpacing = 80, Foreground = AccentBrush
        });

        // This table is display text only; these entries do not bind any keys.
        var shortcuts = new[]
        {
            ("Ctrl + O", "Open photo or multiple photos (Batch)"),
            ("Ctrl + S", "Develop & Export photo(s)"),
            ("Ctrl + R", "Rolls: everything you have developed"),
            ("Space (Hold)", "Compare with Original"),
            ("A", "Switch Clean / Analog"),
            ("C", "Toggle Split Before/After"),
            ("H", "Toggle Live RGB Histogram"),
            ("R", "Rotate 90° clockwise"),
            ("F", "Favorite current film preset"),
            ("← → / ↑ ↓", "Previous / Next film preset"),
            ("Ctrl + B", "Show / hide the film panel"),
            ("Ctrl + / Ctrl −", "Zoom in / out (or scroll the mouse wheel)"),
            ("Ctrl + 0", "Fit the whole photo in the window"),
            ("Double-click", "Zoom to 200% / back to fit")
        };

        foreach (var (key, desc) in shortcuts)
        {
            var grid = new Grid();
            // The key column has a fixed 110-pixel width, so the descriptions line up in one
            // column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var keyText = new TextBlock { Text = key, FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = TextHighBrush };
            var descText = new TextBlock { Text = desc, FontSize = 11, Foreground = TextMidBrush };
            Grid.SetColumn(keyText, 0);
            Grid.SetColumn(descText, 1);
            grid.Children.Add(keyText);
            grid.Children.Add(descText);
            shortcutsStack.Children.Add(grid);
        }
        shortcutsCard.Child = shortcutsStack;
        root.Children.Add(shortcutsCard);

        root.Children.Add(new TextBlock
        {
            Text = "Privacy: All photo processing runs 100% locally on your PC. GPS location tags are always stripped on export.",
            FontSize = 11,
            Foreground = TextLowBrush,
            TextWrapping = TextWrapping.Wrap
        });

        var licensesBtn = new HyperlinkButton { Content = "Open-source licenses", FontSize = 12, Padding = new Thickness(0) };
        licensesBtn.Click += (_, _) =>
        {
            // Looks for the licenses file under the app's base directory and opens it through the
            // shell. A missing file does nothing, and any failure to launch is swallowed.
            string path = Path.Combine(AppContext.BaseDirectory, "Licenses", "README.txt");
            try { if (File.Exists(path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { /* ignored */ }
        };
        root.Children.Add(licensesBtn);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = "About RaldaVik",
            Content = root,
            CloseButtonText = "Close"
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Inline unlock-code entry for the About dialog. The link reveals the REF row and the
    /// code entry; after a successful unlock the entry is hidden and the status line refreshed.
    /// The apply flow is shared with the upsell dialog.
    /// </summary>
    private static StackPanel CreateUnlockCodeRow(TextBlock statusLine, Func<string> statusText,
                                                  StoreBillingService billing, AppSettingsService settings)
    {
        // The REF is read once and used both for display and for validation.
        string reference = UnlockCode.GetRef(settings);

        var panel = new StackPanel { Spacing = 8 };

        var toggle = new HyperlinkButton
        {
            Content = "Have an unlock code?",
            FontSize = 12,
            Padding = new Thickness(0),
            Foreground = TextLowBrush
        };

        // The entry body starts collapsed and is only revealed by the link.
        var body = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        body.Children.Add(new TextBlock
        {
            Text = "Tell us your REF code, then type the unlock code you receive.",
            FontSize = 12, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(CreateRefRow(reference));

        var codeBox = new TextBox { PlaceholderText = "Unlock code (4 digits)", MaxLength = 9 };
        var applyBtn = new Button { Content = "Unlock", Margin = new Thickness(8, 0, 0, 0) };

        var actionGrid = new Grid();
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The code box stays in the default first column and stretches, while the Unlock button
        // takes its natural width on the right.
        Grid.SetColumn(applyBtn, 1);
        actionGrid.Children.Add(codeBox);
        actionGrid.Children.Add(applyBtn);
        body.Children.Add(actionGrid);

        // Inline error shown when a code doesn't match — fields stay editable.
        var message = new TextBlock { FontSize = 12, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        body.Children.Add(message);

        toggle.Click += (_, _) =>
        {
            body.Visibility = Visibility.Visible;
            toggle.Visibility = Visibility.Collapsed;
            // Focus is queued on the dispatcher so the newly visible box can be laid out before it
            // receives focus.
            body.DispatcherQueue.TryEnqueue(() => codeBox.Focus(FocusState.Programmatic));
        };

        void ActivateCode()
        {
            if (!TryApplyCode(codeBox, message, reference, billing, settings))
                return;

            // After a successful unlock the body is hidden, and the link stays collapsed, so the
            // entry cannot be reopened in this dialog.
            body.Visibility = Visibility.Collapsed;
            statusLine.Text = statusText();
        }

        applyBtn.Click += (_, _) => ActivateCode();
        // Enter is handled here so it applies the code instead of travelling further up the tree.
        codeBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            ActivateCode();
        };

        panel.Children.Add(toggle);
        panel.Children.Add(body);
        return panel;
    }
}
