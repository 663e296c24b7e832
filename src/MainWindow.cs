using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaldaVik.Data;
using RaldaVik.Engine;

namespace RaldaVik;

/// <summary>
/// Film category tabs and the preset filter behind the filmstrip.
/// </summary>
public sealed partial class MainWindow
{
    // ----- Fade-on-idle for the canvas chrome -----------------------------------------------------
    // After ToolsIdleSeconds without pointer input the floating controls fade out; pointer input
    // anywhere brings them back. Only the tool rail, mode/compare card, batch nav, and zoom pill fade.

    /// <summary>Builds the idle timer and pointer hooks.</summary>
    private void InitIdleFade()
    {
        // Smooth state changes, plus a hover guard so the controls never fade out while the cursor is
        // sitting on one of them.
        foreach (var element in new UIElement[] { CanvasToolRail, ModeCompareCard, BatchNavBar, ZoomPill })
        {
            element.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(450) };
            element.PointerEntered += (_, _) => { _toolsHovered = true; WakeTools(); };
            // Leaving a control also wakes, so the full idle interval restarts from the moment the
            // cursor leaves.
            element.PointerExited += (_, _) => { _toolsHovered = false; WakeTools(); };
        }
        // The interval is read once here, so a later change to ToolsIdleSeconds takes effect only
        // on the next InitIdleFade.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToolsIdleSeconds) };
        _idleTimer.Tick += (_, _) =>
        {
            // The timer is one-shot: each tick stops it, and only WakeTools starts it again, so
            // the controls fade at most once per idle stretch.
            _idleTimer.Stop();
            // No fade while the cursor rests on a control or a compare gesture is pending or
            // dragging; the next pointer input restarts the countdown.
            if (_toolsHovered || _compareDragging || _comparePress != null) return;
            SetToolsFaded(true);
        };
        // Pointer input anywhere over the window wakes the controls; handledEventsToo so events that
        // other controls already handled still count.
        RootGrid.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, _) => WakeTools()), true);
        RootGrid.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => WakeTools()), true);
        _idleTimer.Start();
    }

    private void WakeTools()
    {
        // Does nothing until InitIdleFade has created the timer.
        if (_idleTimer == null) return;
        if (_toolsFaded) SetToolsFaded(false);
        // Stop then Start restarts the countdown from the full interval rather than continuing the
        // old one.
        _idleTimer.Stop(); _idleTimer.Start();
    }

    private void SetToolsFaded(bool faded)
    {
        _toolsFaded = faded;
        // Opacity 0 keeps the controls in layout and hit-testable, so hovering a faded control
        // still raises PointerEntered and brings it back.
        var opacity = faded ? 0d : 1d;
        CanvasToolRail.Opacity = opacity;
        ModeCompareCard.Opacity = opacity;
        BatchNavBar.Opacity = opacity;
        ZoomPill.Opacity = opacity;
    }

    // ----- Compare rail ---------------------------------------------------------------------------

    /// <summary>Hand-drags both thumbnails to look around a zoomed photo; a plain click still toggles mode.</summary>
    private void InitCompareDrag()
    {
        // ProtectedCursor is not public, so it is reached through reflection; if it is not found,
        // or setting it throws, the buttons keep the default cursor.
        foreach (var btn in new[] { CompareCleanBtn, CompareAnalogBtn })
        {
            // handledEventsToo is true because Button handles pointer presses itself for Click,
            // which would otherwise hide them from these handlers.
            btn.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(ComparePointerPressed), true);
            btn.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(ComparePointerMoved), true);
            btn.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(ComparePointerReleased), true);
            // Capture loss ends the gesture exactly like a release.
            btn.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(ComparePointerReleased), true);
            try { CursorProperty?.SetValue(btn, Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Hand)); } catch { }
        }
        ToolTipService.SetToolTip(CompareCleanBtn, "Click to use Clean · drag to look around the photo");
        ToolTipService.SetToolTip(CompareAnalogBtn, "Click to use Analog · drag to look around the photo");
    }

    private void ComparePointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _suppressCompareClick = false; // fresh gesture wins over any stale flag
        if (_source == null) return;
        var point = e.GetCurrentPoint(RootGrid);
        // Only a left-button press starts a gesture.
        if (!point.Properties.IsLeftButtonPressed) return;
        _comparePress = point.Position;
        _compareDragging = false;
        // Grabbing-the-image direction: content follows the finger, so dragging right reveals the content to the left of the view.
        _compareDragStart = _compareRegion;
    }

    private void ComparePointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_comparePress is not { } origin || _source == null) return;
        var current = e.GetCurrentPoint(RootGrid);
        // The button came up without a release event reaching us, so the gesture is dropped.
        if (!current.Properties.IsLeftButtonPressed) { _comparePress = null; return; }
        double dx = current.Position.X - origin.X, dy = current.Position.Y - origin.Y;
        // Compares squared distance against 25, which is 5 squared.
        if (!_compareDragging && dx * dx + dy * dy < 25) return; // 5pt dead zone so a click stays a click
        _compareDragging = true;
        // RootGrid-relative, so no rail transform to undo; one uniform factor for both axes.
        double bitmapPerPoint = CompareWidth / CompareCleanImage.ActualWidth;
        // Before layout ActualWidth is 0 and the factor is infinite. The fallback assumes a 140pt
        // thumbnail: 200/140 ≈ 1.43 bitmap pixels per point, so a 10pt drag moves the region about
        // 14 pixels.
        if (double.IsNaN(bitmapPerPoint) || double.IsInfinity(bitmapPerPoint) || bitmapPerPoint <= 0) bitmapPerPoint = CompareWidth / 140.0;
        var bitmap = _source.Bitmap;
        int w = _compareDragStart.Width, h = _compareDragStart.Height;
        // Math.Max keeps the upper bound at least 0 when the region is wider than the bitmap,
        // since Math.Clamp throws when min exceeds max.
        int left = Math.Clamp(_compareDragStart.Left - (int)Math.Round(dx * bitmapPerPoint), 0, Math.Max(0, bitmap.Width - w));
        int top = Math.Clamp(_compareDragStart.Top - (int)Math.Round(dy * bitmapPerPoint), 0, Math.Max(0, bitmap.Height - h));
        // Only the origin moves; the region keeps its width and height.
        _compareRegion = new SkiaSharp.SKRectI(left, top, left + w, top + h);
        RefreshCompareCrops();
        // Marked handled only once the dead zone is passed, so a short wobble still reaches the
        // button as a click.
        e.Handled = true;
    }

    private void ComparePointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Release and capture loss both land here; whichever comes first clears the press, and the
        // second returns.
        if (_comparePress == null) return; // handled already, or a release with no matching press
        _comparePress = null;
        if (!_compareDragging || _source == null) return; // stayed a click — the Click handler toggles mode
        _compareDragging = false;
        _suppressCompareClick = true; // a release off the button (captured for the drag) clicks too — let it pass this once
        // Low priority lets a Click already queued by this release run first and be swallowed
        // before the flag clears.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => _suppressCompareClick = false);
        // Looking around is itself a positioning decision, so the focus counts as user-chosen from now on.
        _focusByUser = true;
        // Keep the fill of the current thumbnail crop (or a default fill of the 3:2 card) and recenter it
        // on the looked-at region.
        var srcBitmap = _source.Bitmap;
        const float cardRatio = 1.5f;
        // Fill is a crop height. The default is 60% of the tallest 3:2 crop: a 6000×4000 photo
        // gives min(4000, 4000) × 0.6 = 2400.
        float fill = _thumbCrop is { } tc ? tc.Height : Math.Min(srcBitmap.Height, srcBitmap.Width / cardRatio) * 0.6f;
        _thumbCrop = FaceFocus.Around(srcBitmap.Width, srcBitmap.Height, cardRatio, fill, _compareRegion.MidX, _compareRegion.MidY);
        SetThumbnailBase(srcBitmap);
    }

    private void CompareCleanBtn_Click(object sender, RoutedEventArgs e)
    {
        // Both flags block toggling, so the end of a drag never switches mode.
        if (_compareDragging || _suppressCompareClick) return; // drag release or stale off-button click — not a deliberate toggle
        SetAnalogMode(false);
    }

    private void CompareAnalogBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_compareDragging || _suppressCompareClick) return;
        SetAnalogMode(true);
    }

    // ----- Welcome hero ---------------------------------------------------------------------------

    /// <summary>Hands a preview frame to the welcome hero's clean/analog pair.</summary>
    private void ShowWelcomeFrame(PreviewFrame frame)
    {
        // An analog frame updates only the analog pane.
        if (frame.IsAnalog)
        {
            // When a new bitmap is needed, CopyToImage already assigns it to the Image, so the
            // return value can be ignored.
            CopyToImage(frame.Bitmap, WelcomeAnalogImage, WelcomeAnalogImage.Source as Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap);
            return;
        }
        CopyToImage(frame.Bitmap, WelcomeCleanImage, WelcomeCleanImage.Source as Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap);
        if (!frame.Request.WantsAnalog)
            // With Analog off, the analog pane shows the same clean frame.
            CopyToImage(frame.Bitmap, WelcomeAnalogImage, WelcomeAnalogImage.Source as Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap);
    }

    /// <summary>Hands a preview frame of the open photo to the canvas (the analog frame only in
    /// analog mode), the compare card, the histogram and the bright-photo hint. The renderer reuses
    /// the frame's bitmap once this returns, so the compare card keeps copies.</summary>
    private void ShowPhotoFrame(PreviewFrame frame)
    {
        if (!frame.IsAnalog || _analogMode)
            _previewWriteable = CopyToImage(frame.Bitmap, PreviewImage, _previewWriteable);
        var copy = frame.Bitmap.Copy();
        if (frame.IsAnalog) { _compareAnalogFrame?.Dispose(); _compareAnalogFrame = copy; }
        else { _compareCleanFrame?.Dispose(); _compareCleanFrame = copy; }
        RefreshCompareCrops();
        if (frame.Histogram is { } histogram)
            HistogramImage.Source = RaldaVik.UI.HistogramRenderer.Render(histogram);
        UpdateBrightHint(frame);
    }

    private static Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap CopyToImage(SkiaSharp.SKBitmap frame, Microsoft.UI.Xaml.Controls.Image image, Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap? reusable)
    {
        // Same-size preview frames reuse one WriteableBitmap instead of allocating a new one per frame.
        if (reusable != null && reusable.PixelWidth == frame.Width && reusable.PixelHeight == frame.Height)
        {
            // The reused bitmap is the Image's current source, so no reassignment is needed.
            BitmapInterop.CopyIntoWriteableBitmap(frame, reusable);
            return reusable;
        }
        var wb = BitmapInterop.ToWriteableBitmap(frame);
        image.Source = wb;
        return wb;
    }

    private void RebuildCategoryTabs()
    {
        var keys = new List<(string Key, string Label)>();
        // Favorites and Recent appear only when non-empty, always ahead of Free and the film
        // categories.
        if (_settings.Data.FavoritePresetIds.Count > 0) keys.Add(("FAVORITES", "★ Favorites"));
        if (_settings.Data.RecentPresetIds.Count > 0) keys.Add(("RECENT", "Recent"));
        keys.Add(("FREE", FreeTabLabel));
        foreach (var c in FilmCategories.All) keys.Add((c.Name, TitleCase(c.Name)));
        // If the active tab vanished, for example after the last favorite was removed, selection
        // falls back to the key "SIGNATURE".
        if (!keys.Any(t => t.Key == _activeCategoryKey)) _activeCategoryKey = "SIGNATURE";
        // Recreate the buttons only when the tab list itself changed.
        if (!keys.SequenceEqual(_categoryTabs.Select(t => (t.Key, t.Label))))
        {
            CategoryTabsPanel.Children.Clear(); _categoryTabs.Clear();
            foreach (var (key, label) in keys)
            {
                var button = new Button { Content = label, Style = (Style)Application.Current.Resources["TextTabButtonStyle"] };
                // The deconstructed key is a fresh variable per iteration, so each button selects
                // its own tab.
                button.Click += (_, _) => SelectCategory(key);
                _categoryTabs.Add((key, label, button));
                CategoryTabsPanel.Children.Add(button);
            }
        }
        // Styling runs whether or not the buttons were rebuilt.
        UpdateCategoryTabsUi();
    }

    // Active tab camera-style (no fill) — an accent border + brighter text — and goes neutral while a search overrides the category.
    private void UpdateCategoryTabsUi()
    {
        bool searching = !string.IsNullOrWhiteSpace(_searchQuery);
        foreach (var (key, _, button) in _categoryTabs)
        {
            // While searching, no tab shows as active.
            bool active = !searching && key == _activeCategoryKey;
            button.BorderBrush = active ? AccentBrush : TransparentBrush;
            button.Foreground = active ? TextHighBrush : TextLowBrush;
            // A ratio of 0.3 scrolls the active tab to about a third from the left edge.
            if (active) button.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, HorizontalAlignmentRatio = 0.3 });
        }
        // The guide button shows only for a category that has a guide, and hides while searching.
        var category = FilmCategories.All.FirstOrDefault(c => c.Name == _activeCategoryKey);
        if (category?.GuideKey != null && !searching)
        {
            CategoryGuideBtn.Visibility = Visibility.Visible;
            CategoryGuideBtn.Tag = category.GuideKey;
            CategoryGuideBtnText.Text = TitleCase(category.Name) + " guide";
        }
        else CategoryGuideBtn.Visibility = Visibility.Collapsed;
    }

    private void CategoryTabsScroller_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e) { UpdateCategoryArrows(); }
    private void CategoryTabs_SizeChanged(object sender, SizeChangedEventArgs e) { UpdateCategoryArrows(); }

    // Each edge arrow shows only while there is more to scroll in its direction.
    private void UpdateCategoryArrows()
    {
        double offset = CategoryTabsScroller.HorizontalOffset, scrollable = CategoryTabsScroller.ScrollableWidth;
        // The 1px tolerance hides the arrows at fractional offsets that sit at the ends.
        CategoryLeftEdge.Visibility = offset > 1 ? Visibility.Visible : Visibility.Collapsed;
        CategoryRightEdge.Visibility = offset < scrollable - 1 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void CategoryLeft_Click(object sender, RoutedEventArgs e) => ScrollCategories(-1);
    private void CategoryRight_Click(object sender, RoutedEventArgs e) => ScrollCategories(1);
    // Smooth page scroll by 70% of the viewport, at least 80px.
    private void ScrollCategories(int direction)
    {
        // A 300px viewport steps 210px; a 100px viewport steps the 80px minimum.
        double step = Math.Max(80, CategoryTabsScroller.ViewportWidth * 0.7);
        CategoryTabsScroller.ChangeView(CategoryTabsScroller.HorizontalOffset + direction * step, null, null, false);
    }

    private int CategoryCount(string key) => key switch
    {
        "FAVORITES" => _settings.Data.FavoritePresetIds.Count,
        "RECENT" => _settings.Data.RecentPresetIds.Count,
        "FREE" => FilmPresets.All.Count(p => p.IsFree),
        _ => FilmCategories.All.FirstOrDefault(c => c.Name == key) is { } cat
            ? cat.PresetIds.Count(id => FilmPresets.ById.ContainsKey(id))
            : 0
    };

    // The All button opens a flyout listing every category tab in two columns with its preset count;
    // picking one selects it just like its tab.
    private void AllCategories_Click(object sender, RoutedEventArgs e)
    {
        double maxWidth = 480;
        var flyout = new Flyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
            FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Surface2Brush),
                    new Setter(Control.BorderBrushProperty, HairlineBrush),
                    new Setter(Control.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Control.PaddingProperty, new Thickness(10)),
                    new Setter(FrameworkElement.MaxWidthProperty, maxWidth),
                }
            }
        };
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 0 };
        // Two fixed-width columns read better than one row-per-name stack on the wide rail.
        const double columnWidth = 176;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });
        // Rounds up: 7 tabs need 4 rows.
        int rows = (_categoryTabs.Count + 1) / 2;
        for (int r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bool searching = !string.IsNullOrWhiteSpace(_searchQuery);
        for (int i = 0; i < _categoryTabs.Count; i++)
        {
            var (key, label, _) = _categoryTabs[i];
            bool active = !searching && key == _activeCategoryKey;
            var rowPanel = new Grid();
            rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // name truncates before the count ever does
            rowPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowPanel.Children.Add(new TextBlock { Text = label, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = active ? AccentBrush : TextHighBrush, FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal });
            var count = new TextBlock { Text = CategoryCount(key).ToString(), FontSize = 11.5, Foreground = TextFaintBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(count, 1);
            rowPanel.Children.Add(count);
            var row = new Button
            {
                Content = rowPanel,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = active ? SegmentOnBrush : TransparentBrush, // rounded fill on the active category
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 7, 10, 7),
            };
            row.Click += (_, _) => { flyout.Hide(); SelectCategory(key); };
            // Fills row by row: index 5 lands in row 2, column 1.
            Grid.SetRow(row, i / 2);
            Grid.SetColumn(row, i % 2);
            grid.Children.Add(row);
        }
        // ScrollViewer caps the flyout height; longer lists scroll.
        flyout.Content = new ScrollViewer { Content = grid, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        flyout.ShowAt(AllCategoriesBtn);
    }

    // The mouse wheel scrolls the tab row sideways.
    private void CategoryTabsScroller_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(CategoryTabsScroller).Properties.MouseWheelDelta;
        if (delta == 0) return;
        // A positive delta (wheel up) scrolls left; one notch usually reports 120, giving a 120px
        // shift.
        CategoryTabsScroller.ChangeView(CategoryTabsScroller.HorizontalOffset - delta, null, null, false);
        e.Handled = true;
    }

    private void SelectCategory(string key)
    {
        _activeCategoryKey = key;
        // Picking a category clears the search, because a non-empty query overrides the category
        // in GetVisiblePresets.
        _searchQuery = "";
        PresetSearchBox.Text = "";
        UpdateCategoryTabsUi();
        RebuildFilmStrip();
    }

    private IEnumerable<FilmPreset> GetVisiblePresets()
    {
        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            // Trimming stops stray spaces from blocking matches.
            var q = _searchQuery.Trim();
            // Search spans all presets plus Original regardless of the active tab, matching name
            // or id without regard to case.
            return FilmPresets.All.Prepend(FilmPresets.Original)
                .Where(p => p.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Id.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
        return _activeCategoryKey switch
        {
            "FAVORITES" => FilmPresetsById(_settings.Data.FavoritePresetIds),
            "RECENT" => FilmPresetsById(_settings.Data.RecentPresetIds),
            "FREE" => FilmPresets.All.Where(p => p.IsFree),
            _ => FilmCategories.All.FirstOrDefault(c => c.Name == _activeCategoryKey) is { } cat
                ? FilmPresetsById(cat.PresetIds)
                : FilmPresetsById(Array.Empty<string>())
        };
    }
}
