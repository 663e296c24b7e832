/*
 * Runs the main window's photo workflow, from start-up and window setup through opening photos to
 * showing rendered previews. The constructor wires controls, debounce timers and the preview
 * renderer, restores saved settings, and once the root grid loads either reopens the last photo or
 * shows a welcome sample. Photos from the picker or a drop go through LoadPhotosAsync into the
 * batch list; LoadActiveBatchPhotoAsync decodes the active one off the UI thread, and SetSource
 * installs it as _source and starts background face and portrait work. Background tasks hold a
 * PhotoSource with AddRef/Release and drop their results if _source has since changed. Renders go
 * to PreviewRenderer, which hands frames back through PresentFrameAsync.
 */
using System.Collections.Generic;
using RaldaVik.Data;
using RaldaVik.Engine;
using RaldaVik.Services;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RaldaVik;

public sealed partial class MainWindow
{
    /// <summary>Why a photo could not be opened, naming the missing extension when there is one.</summary>
    private static string OpenFailedMessage(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        var extension = System.IO.Path.GetExtension(path);
        // The comparison ignores case, so "IMG_1.HEIC" gets the HEIF hint. A path with no
        // extension yields an empty extension, which matches neither.
        if (extension.Equals(".heic", System.StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heif", System.StringComparison.OrdinalIgnoreCase))
        {
            return $"Could not open {name} · install \"HEIF Image Extensions\" from Microsoft Store";
        }
        // Runs only when the HEIF test failed, so a HEIC file always gets the HEIF hint rather
        // than the raw one.
        if (WicDecoder.IsCameraRaw(path))
        {
            return $"Could not open {name} · install \"Raw Image Extension\" from Microsoft Store";
        }

        return $"Could not open {name}";
    }

    /// <summary>
    /// ToTitleCase leaves all-uppercase words unchanged, so the name is lowercased first;
    /// "SIGNATURE" becomes "Signature".
    /// </summary>
    private static string TitleCase(string name) =>
        System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());

    /// <summary>
    /// The cast assumes the resource stored under key is a SolidColorBrush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Res(string key) =>
        (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// Built on first access and then cached in _rollStore, using the data folder from _settings.
    /// </summary>
    private RollStore Rolls => _rollStore ?? (_rollStore = new RollStore(_settings.DataDir));

    private readonly AppSettingsService _settings = new();
    private readonly StoreBillingService _billing = new();
    private readonly List<string> _batchPaths = new();
    /// <summary>
    /// Keys ignore case, so two spellings of the same path share one rotation entry.
    /// </summary>
    private readonly Dictionary<string, int> _rotations = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the first preset only until the constructor restores the last used preset from
    /// settings.
    /// </summary>
    private FilmPreset _selectedPreset = FilmPresets.All[0];
    private readonly AdjustmentState _adj = new();
    private string _activeCategoryKey = "SIGNATURE";
    private string _searchQuery = "";
    private List<FilmPreset> _visiblePresets = new();
    /// <summary>
    /// SetThumbnailBase empties this cache, because each cached thumbnail was made from the
    /// previous base image.
    /// </summary>
    private readonly Dictionary<string, WriteableBitmap> _thumbCache = new();
    private readonly List<(string Key, string Label, Microsoft.UI.Xaml.Controls.Button Button)> _categoryTabs = new();

    private double _splitFraction = 0.5;
    private double _zoom = 1.0;
    private readonly Microsoft.UI.Xaml.Media.RectangleGeometry _splitClip = new();
    /// <summary>
    /// Assigned to ViewportContainer.Clip in the constructor.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Media.RectangleGeometry _viewportClip = new();

    public MainWindow()
    {
        // Must come first, because every later step reads named controls.
        InitializeComponent();
        _isUiReady = true;
        InitCompareDrag();
        InitIdleFade();
        PortraitPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        FilmStripList.ItemTemplate = CreateFilmStripItemTemplate();

        // The renderer calls PresentFrameAsync for each finished frame.
        _renderer = new PreviewRenderer(PresentFrameAsync);

        // All three timers are one-shot: 2.8 s hides the toast, 350 ms debounces session saves,
        // and 140 ms debounces search.
        _toastTimer = CreateTimer(2800, () => ToastBanner.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed);
        _sessionTimer = CreateTimer(350, SaveSession);
        _searchTimer = CreateTimer(140, ApplySearch);

        ViewportContainer.Clip = _viewportClip;
        // Registering with handledEventsToo set to true lets these handlers fire even though the
        // Button marks its own pointer events as handled. Release and capture loss both end the
        // hold.
        HoldCompareBtn.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SetHoldOriginal(true)), true);
        HoldCompareBtn.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SetHoldOriginal(false)), true);
        HoldCompareBtn.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SetHoldOriginal(false)), true);
        Activated += (_, e) =>
        {
            // Losing focus ends hold-to-compare, so the original view does not stay on when the
            // button is released outside the window.
            if (e.WindowActivationState == Microsoft.UI.Xaml.WindowActivationState.Deactivated)
            {
                SetHoldOriginal(false);
            }
            else
            {
                RefreshSharedSettings();
            }
        };
        Closed += (_, _) =>
        {
            // The pending debounced save is cancelled and done directly instead. The session is
            // written and settings saved before the renderer stops.
            _sessionTimer.Stop();
            UpdateSessionData();
            _settings.SaveNow();
            _renderer.Stop();
        };

        // The handle is needed by ConfigureWindowChrome and by billing start-up in the Loaded
        // handler.
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        ConfigureWindowChrome();

        // The callback is marshalled to the UI thread. The film strip is rebuilt only when the
        // unlock state differs from the one it was built with.
        _billing.UnlockStateChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            UpdateProStatusUi();
            if (_stripUnlocked != _billing.IsUnlocked)
            {
                RebuildFilmStrip();
            }
        });

        // The developer override is applied before any stored unlock code.
        if (_settings.Data.DevProPreview)
        {
            _billing.SetDevProOverride(true);
        }
        if (!string.IsNullOrEmpty(_settings.Data.UnlockCode))
        {
            _billing.ApplyUnlockCode(UnlockCode.GetRef(_settings), _settings.Data.UnlockCode);
        }

        SetFilmPanelVisible(_settings.Data.ShowFilmPanel);
        _selectedPreset = FilmPresets.GetOrDefault(_settings.Data.LastPresetId);
        _rotationDeg = _settings.Data.LastRotationDeg;
        _analogMode = _settings.Data.AnalogMode;
        // Saved adjustments are copied into the live _adj before the sliders are synced from it.
        CopyAdjustments(_settings.Data.LastAdjustments, _adj);
        SyncSlidersFromState();
        UpdatePresetHeaderUi();
        UpdateDevelopModeUi();
        UpdateModeCompareUi();
        RebuildCategoryTabs();
        RebuildFilmStrip();

        // Computed once and captured by the Loaded handler below.
        var restorePhoto = !string.IsNullOrWhiteSpace(_settings.Data.LastPhotoPath)
            && System.IO.File.Exists(_settings.Data.LastPhotoPath);
        if (restorePhoto)
        {
            // Hide the welcome page while the last photo is being restored.
            EmptyStatePanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        RootGrid.Loaded += async (_, _) =>
        {
            // Billing start-up is awaited before any photo is restored.
            await _billing.InitializeAsync(_hwnd);
            UpdateProStatusUi();

            if (restorePhoto)
            {
                // Passing true reapplies the saved _rotationDeg to this path.
                await LoadPhotosAsync(new[] { _settings.Data.LastPhotoPath }, restoreSessionRotation: true);
            }
            // This also covers a restore that failed to decode, so the user gets the welcome page
            // instead of a blank canvas.
            if (_source is null)
            {
                await ShowWelcomeAsync();
            }
        };
    }

    /// <summary>A one-shot dispatcher timer; reused because state changes restart it.</summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer CreateTimer(int milliseconds, System.Action action)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = System.TimeSpan.FromMilliseconds(milliseconds);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => action();
        return timer;
    }

    private static void Restart(Microsoft.UI.Dispatching.DispatcherQueueTimer timer)
    {
        // Stop then Start resets the countdown, so a burst of calls fires the action once, one
        // interval after the last call.
        timer.Stop();
        timer.Start();
    }

    // ------------------------------------------------------------- window

    private void ConfigureWindowChrome()
    {
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

        // Open at 1380×880, scaled for DPI and capped to 96% of the work area, centred.
        var scale = GetDpiForWindow(_hwnd) / 96.0;
        var work = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(windowId, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).WorkArea;
        // Example: at 150% scaling on a 1920-wide work area, min(2070, 1843) gives 1843, and the
        // left edge is work.X + 77/2 = work.X + 38.
        var width = System.Math.Min((int)(1380 * scale), (int)(work.Width * 0.96));
        var height = System.Math.Min((int)(880 * scale), (int)(work.Height * 0.96));
        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y + (work.Height - height) / 2,
            width,
            height));

        var iconPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        // A missing icon file is skipped, and the default icon stays.
        if (System.IO.File.Exists(iconPath))
        {
            appWindow.SetIcon(iconPath);
        }

        // Without customization support the system title bar is left as it is.
        if (!Microsoft.UI.Windowing.AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        // The app content extends under the title bar, and TitleBarDragRegion acts as the
        // draggable area.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarDragRegion);

        var titleBar = appWindow.TitleBar;
        // Transparent backgrounds let the app surface show behind the caption buttons.
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 220, 220, 224);
        titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 36, 36, 40);
        titleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
        titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 48, 48, 52);
        titleBar.ButtonPressedForegroundColor = Microsoft.UI.Colors.White;
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 110, 110, 118);
    }

    // ------------------------------------------------------------- open

    private async void OpenPhotoButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Loading is skipped when the picker returns no paths.
        await RunDialogAsync(async () =>
        {
            var paths = await PickPhotosAsync();
            if (paths.Count > 0)
            {
                await LoadPhotosAsync(paths, restoreSessionRotation: false);
            }
        });
    }

    private async System.Threading.Tasks.Task ShowWelcomeAsync()
    {
        // The welcome page previews the presets on a bundled sample photo.
        EmptyStatePanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        var samplePath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Assets", "welcome_sample.jpg");
        SkiaSharp.SKBitmap? sample = null;
        // A failed decode is treated the same as a null result: the welcome page shows without a
        // sample.
        try
        {
            sample = await System.Threading.Tasks.Task.Run(() =>
                PhotoProcessor.LoadPreviewBitmap(samplePath, DemoLongEdge, out _, out _));
        }
        catch (System.Exception)
        {
        }
        // A photo opened while the sample was decoding takes priority, so the sample is disposed
        // and left unused.
        if (sample is null || _source is not null)
        {
            sample?.Dispose();
            return;
        }
        _demoSource = new PhotoSource(sample, 0.3f);
        WelcomeOriginalImage.Source = BitmapInterop.ToWriteableBitmap(sample);
        // Film-strip thumbnails preview the presets on the sample until a real photo replaces the
        // base.
        SetThumbnailBase(sample);
        // With _source still null, RequestPreviewRender renders _demoSource.
        RequestPreviewRender();
    }

    // ------------------------------------------------------------- drag & drop

    private void RootGrid_DragOver(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        // Drags without storage items get no accepted operation, and the overlay stays hidden.
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Open in RaldaVik";
            DropOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    private void RootGrid_DragLeave(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        DropOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private async void RootGrid_Drop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        DropOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            var paths = new List<string>();
            foreach (var item in items)
            {
                // Only files whose extension is in SupportedExtensions are kept.
                if (SupportedExtensions.Contains(System.IO.Path.GetExtension(item.Path)))
                {
                    paths.Add(item.Path);
                }
                // The cap is checked after each item, so at most MaxBatchPhotos paths are kept.
                if (paths.Count >= MaxBatchPhotos)
                {
                    break;
                }
            }
            // Any failure reading the dropped items is ignored, and nothing is loaded.
            if (paths.Count > 0)
            {
                await LoadPhotosAsync(paths, restoreSessionRotation: false);
            }
        }
        catch (System.Exception)
        {
        }
    }

    // ------------------------------------------------------------- load & batch

    private async System.Threading.Tasks.Task LoadPhotosAsync(
        System.Collections.Generic.IReadOnlyList<string> paths,
        bool restoreSessionRotation)
    {
        // An empty list returns early, so the current batch is left as it was.
        if (paths.Count == 0)
        {
            return;
        }
        // Never clobber a develop already in flight.
        if (!_isDeveloping)
        {
            DevelopLogOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        // A new load replaces the whole batch, starts at its first photo and forgets every
        // per-photo rotation.
        _batchPaths.Clear();
        _batchPaths.AddRange(paths);
        _batchIndex = 0;
        _rotations.Clear();

        // A restored session's rotation is tied only to the first path.
        if (restoreSessionRotation && _rotationDeg != 0)
        {
            _rotations[paths[0]] = _rotationDeg;
        }

        await LoadActiveBatchPhotoAsync();
    }

    private async System.Threading.Tasks.Task LoadActiveBatchPhotoAsync()
    {
        if (_batchPaths.Count == 0)
        {
            return;
        }

        var path = _batchPaths[_batchIndex];
        // Each call takes a new version number. If another load starts during the await, the
        // numbers differ afterwards, and this result is dropped.
        var version = ++_loadVersion;
        // The rotation is copied into rot so the background decode uses a fixed value.
        _rotationDeg = RotationOf(path);
        var rot = _rotationDeg;
        UpdateBatchUi();

        (SkiaSharp.SKBitmap? Bitmap, int Width, int Height) loaded;
        try
        {
            loaded = await System.Threading.Tasks.Task.Run(() =>
            {
                // Decodes at PreviewLongEdge and also reports the file's full pixel size.
                var bitmap = PhotoProcessor.LoadPreviewBitmap(path, PreviewLongEdge, out var sourceWidth, out var sourceHeight);
                if (bitmap is not null && rot != 0)
                {
                    var rotated = PhotoProcessor.RotateBitmap(bitmap, rot);
                    bitmap.Dispose();
                    bitmap = rotated;
                }
                // Full dimensions follow the rotation: a 6000×4000 file turned 90° is reported as
                // 4000×6000.
                var rotated90 = rot == 90 || rot == 270;
                return (bitmap, rotated90 ? sourceHeight : sourceWidth, rotated90 ? sourceWidth : sourceHeight);
            });
        }
        catch (System.Exception)
        {
            // A thrown decode becomes a null bitmap and ends in the failure toast.
            loaded = (null, 0, 0);
        }

        if (version != _loadVersion)
        {
            // A superseded result is disposed here, since nothing else owns it.
            loaded.Bitmap?.Dispose();
            return;
        }
        if (loaded.Bitmap is null)
        {
            // On failure _source stays unchanged, so the previous photo remains on screen.
            ShowToast(OpenFailedMessage(path));
            return;
        }

        _activePhotoPath = path;
        // Apply any rotation the user added while the photo was loading.
        var extra = ((_rotationDeg - rot) % 360 + 360) % 360;
        if (extra != 0)
        {
            var rotated = PhotoProcessor.RotateBitmap(loaded.Bitmap, extra);
            loaded.Bitmap.Dispose();
            loaded.Bitmap = rotated;
            // A quarter turn swaps the reported full size to match the bitmap.
            if (extra == 90 || extra == 270)
            {
                (loaded.Width, loaded.Height) = (loaded.Height, loaded.Width);
            }
        }

        EmptyStatePanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        PhotoCanvasHost.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CanvasToolRail.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        DevelopButton.IsEnabled = true;
        UpdateStatusPill();
        // Panels are revealed before SetSource installs the bitmap and requests a render.
        SetSource(loaded.Bitmap, loaded.Width, loaded.Height);
        UpdateDevelopButtonLabel();
        ScheduleSessionSave();
    }

    private void SetSource(SkiaSharp.SKBitmap preview, int fullWidth, int fullHeight)
    {
        var previous = _source;
        // The second argument is the preview-to-full scale; a 2048-pixel preview of a 6000×4000
        // photo gives 2048/6000 ≈ 0.34.
        _source = new PhotoSource(preview, (float)System.Math.Max(preview.Width, preview.Height) / System.Math.Max(fullWidth, fullHeight));
        _fullWidth = fullWidth;
        _fullHeight = fullHeight;
        // A detail-based compare crop is used until a face result moves it.
        _compareRegion = PhotoProcessor.FindDetailRegion(preview, CompareWidth, CompareHeight);
        _thumbCrop = null;
        // Both flags are cleared so ApplyFaceFocus can act once for the new photo.
        _focusFound = _focusByUser = false;
        // Cached compare frames belong to the previous photo.
        _compareCleanFrame?.Dispose();
        _compareAnalogFrame?.Dispose();
        _compareCleanFrame = _compareAnalogFrame = null;
        // Started after _source is assigned, so each task's reference check matches this photo.
        StartFaceFocus(_source);
        // A real photo ends the welcome preview, and its sample and images are released.
        _demoSource?.Release();
        _demoSource = null;
        WelcomeOriginalImage.Source = WelcomeCleanImage.Source = WelcomeAnalogImage.Source = null;
        OriginalImage.Source = BitmapInterop.ToWriteableBitmap(preview);
        StartPortraitAnalysis(_source);
        _exposureTouched = false;
        ResetZoom();
        UpdatePhotoMetaUi();
        RequestPreviewRender();
        // The previous source is released only after the new one is installed and rendering.
        // Background tasks hold their own references.
        previous?.Release();
        UpdateModeCompareUi();
        // _thumbCrop was cleared above, so this thumbnail is uncropped until face focus sets a
        // crop.
        SetThumbnailBase(preview);
    }

    /// <summary>Runs on a thread pool thread; results are taken back on the UI thread.</summary>
    private void StartPortraitAnalysis(PhotoSource source)
    {
        // Cleared first, so renders requested before analysis finishes carry no portrait passes.
        _portrait = null;
        PortraitStatusText.Text = "finding faces…";

        // The reference keeps source.Bitmap alive while the task reads it; finally releases it
        // even if analysis throws.
        source.AddRef();
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            RaldaVik.Portrait.PortraitAnalysis? analysis = null;
            try
            {
                analysis = RaldaVik.Portrait.PortraitAnalysis.Analyze(source.Bitmap, PreviewLongEdge);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                source.Release();
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                // Results for a photo that is no longer current are dropped.
                if (!ReferenceEquals(source, _source))
                {
                    return;
                }
                _portrait = analysis;
                // The pattern needs at least one face and a positive width, so the scale below
                // never divides by zero.
                if (analysis is { Faces.Count: > 0, Width: > 0 })
                {
                    // Focus on the largest face; the analysis ran at preview size.
                    var scale = (float)source.Bitmap.Width / analysis.Width;
                    // The largest face is the one with the greatest box area.
                    var face = analysis.Faces.Select(f => f.Box).OrderByDescending(b => b.Width * b.Height).First();
                    ApplyFaceFocus(new SkiaSharp.SKRect(face.Left * scale, face.Top * scale, face.Right * scale, face.Bottom * scale));
                }
                PortraitStatusText.Text = analysis is null
                    ? "unavailable"
                    : analysis.FaceCount == 0 ? "no faces found" : analysis.FaceCount == 1 ? "1 face" : $"{analysis.FaceCount} faces";
                // Portrait results affect the image only when portrait adjustments are active, so
                // only then is a render requested.
                if (_adj.HasPortrait)
                {
                    RequestPreviewRender();
                }
            });
        });
    }

    /// <summary>
    /// Finds the main face and moves the compare crop and library thumbnail onto it.
    /// Runs on a thread pool thread.
    /// </summary>
    private void StartFaceFocus(PhotoSource source)
    {
        // The reference pins the bitmap for the asynchronous search and is released in finally.
        source.AddRef();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            SkiaSharp.SKRect? face = null;
            try
            {
                face = await FaceFocus.FindMainFaceAsync(source.Bitmap);
            }
            finally
            {
                source.Release();
            }

            // When no face is found, nothing is queued, and the detail-based crop remains.
            if (face is { } found)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (ReferenceEquals(source, _source))
                    {
                        ApplyFaceFocus(found);
                    }
                });
            }
        });
    }

    private void ApplyFaceFocus(SkiaSharp.SKRect face)
    {
        // Only the first face result per photo applies, whether it comes from face focus or
        // portrait analysis. A crop set by the user is never overridden.
        if (_source is null || _focusFound || _focusByUser)
        {
            return;
        }
        _focusFound = true;
        var bitmap = _source.Bitmap;
        _compareRegion = FaceFocus.CloseUpOnFace(bitmap, face, CompareWidth, CompareHeight);
        _thumbCrop = FaceFocus.ThumbCrop(bitmap.Width, bitmap.Height, ThumbWidth, ThumbHeight, face);
        // The photo is _source.Bitmap, so SetThumbnailBase now uses the new face crop.
        SetThumbnailBase(bitmap);
        // Cached compare frames are redrawn at the new region without a fresh render.
        RefreshCompareCrops();
    }

    private void SetThumbnailBase(SkiaSharp.SKBitmap photo)
    {
        _thumbBase?.Dispose();
        // The face crop is used only when photo is the current source bitmap; the welcome sample
        // gets no crop.
        _thumbBase = PhotoProcessor.CreateThumbnail(photo, ThumbWidth, ThumbHeight,
            ReferenceEquals(photo, _source?.Bitmap) ? _thumbCrop : null);
        _thumbCache.Clear();
        RefreshVisibleThumbnails();
    }

    // ------------------------------------------------------------- metadata

    private void UpdatePhotoMetaUi()
    {
        if (string.IsNullOrEmpty(_activePhotoPath))
        {
            PhotoMetaBadge.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        PhotoMetaBadge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        var fileName = System.IO.Path.GetFileName(_activePhotoPath);
        // Shows the post-rotation full size, for example "IMG.jpg  ·  4000×6000".
        PhotoMetaText.Text = $"{fileName}  ·  {_fullWidth}×{_fullHeight}";
    }

    // ------------------------------------------------------------- batch UI

    private void UpdateBatchUi()
    {
        // A single photo hides the navigation bar.
        if (_batchPaths.Count > 1)
        {
            BatchNavBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

            // Below 660px the Keep button and its divider are hidden.
            var viewportWidth = ViewportContainer.ActualWidth;
            // A width of 0 means the viewport is not laid out yet and counts as not compact.
            var compact = viewportWidth > 0 && viewportWidth < 660;
            BatchKeepBtn.Visibility = BatchKeepDivider.Visibility =
                compact ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

            // Example: at 700 px the Keep button shows with "Photo 2 of 5"; at 600 px Keep hides
            // but the long label stays; at 400 px the label becomes "2 / 5".
            var wide = !compact || viewportWidth >= 470;
            BatchStatusText.Text = wide
                ? $"Photo {_batchIndex + 1} of {_batchPaths.Count}"
                : $"{_batchIndex + 1} / {_batchPaths.Count}";

            // Fall back to 240px when the rail has not been laid out yet.
            var railWidth = CanvasToolRail.ActualWidth > 0 ? CanvasToolRail.ActualWidth : 240;
            // The sum is the bar's padding, label width, gap, rail width and padding. At 400 px
            // compact narrow: 18+130+12+240+18 = 418 > 400, so the bar drops to top margin 68.
            var minimumRow = 18 + (!compact ? 330 : wide ? 190 : 130) + 12 + railWidth + 18;
            var stacked = viewportWidth > 0 && minimumRow > viewportWidth;
            BatchNavBar.Margin = new Microsoft.UI.Xaml.Thickness(18, stacked ? 68 : 16, 0, 0);
        }
        else
        {
            BatchNavBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    private async void BatchPrev_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_batchPaths.Count <= 1)
        {
            return;
        }
        // Wraps backwards: index 0 of 5 becomes (0 - 1 + 5) % 5 = 4.
        _batchIndex = (_batchIndex - 1 + _batchPaths.Count) % _batchPaths.Count;
        await LoadActiveBatchPhotoAsync();
    }

    private async void BatchNext_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_batchPaths.Count <= 1)
        {
            return;
        }
        // Wraps forwards: index 4 of 5 becomes 0.
        _batchIndex = (_batchIndex + 1) % _batchPaths.Count;
        await LoadActiveBatchPhotoAsync();
    }

    private void ClearBatch_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_batchPaths.Count <= 1)
        {
            return;
        }
        // Keeps only the current photo, without reloading it; stored rotations are left in place.
        var current = _batchPaths[_batchIndex];
        _batchPaths.Clear();
        _batchPaths.Add(current);
        _batchIndex = 0;
        UpdateBatchUi();
        UpdateDevelopButtonLabel();
    }

    // ------------------------------------------------------------- preview render

    /// <summary>Hands off to the renderer, which coalesces bursts and renders on its own thread.</summary>
    private void RequestPreviewRender()
    {
        // The button label updates even when there is nothing to render.
        UpdateDevelopButtonLabel();
        // The real photo takes priority; the demo sample is used only when none is open.
        var source = _source ?? _demoSource;
        if (source is null)
        {
            return;
        }
        // The welcome page always gets the mode comparison; a real photo gets it only when the
        // setting is on.
        var wantCompare = ReferenceEquals(source, _demoSource) || _settings.Data.ShowModeCompare;
        // The portrait pass only goes with the photo it was computed for.
        var passes = ReferenceEquals(source, _source) && _adj.HasPortrait ? _portrait : null;
        // _adj is cloned so later slider changes cannot alter a request already queued.
        _renderer.Submit(new PreviewRequest(source, _selectedPreset, _adj.Clone(), _analogMode, _showHistogram, wantCompare, passes));
    }

    /// <summary>
    /// Shows one rendered frame on the UI thread; the task completes once it has been handed
    /// to the controls, or at once if the dispatcher is gone.
    /// </summary>
    private System.Threading.Tasks.Task PresentFrameAsync(PreviewFrame frame)
    {
        // Continuations run asynchronously, so SetResult on the UI thread does not run the
        // renderer's continuation inline.
        var done = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        // TryEnqueue returns false when the dispatcher can no longer take work; the task is
        // completed at once so it still finishes.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                // Frames for a source that is neither current nor the demo are dropped, but the
                // task still completes.
                if (ReferenceEquals(frame.Request.Source, _source))
                {
                    ShowPhotoFrame(frame);
                }
                else if (ReferenceEquals(frame.Request.Source, _demoSource))
                {
                    ShowWelcomeFrame(frame);
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // finally completes the task even when showing the frame throws.
                done.SetResult();
            }
        }))
        {
            done.SetResult();
        }

        return done.Task;
    }

    private void ShowCompareCrop(Microsoft.UI.Xaml.Controls.Image target, SkiaSharp.SKBitmap from)
    {
        // A frame rendered for an earlier, smaller photo must not be cropped at this
        // photo's coordinates.
        if (_compareRegion.Right > from.Width || _compareRegion.Bottom > from.Height)
        {
            return;
        }

        // The target is reused across frames, so keep one bitmap per control and just
        // overwrite its pixels.
        if (target.Source is not WriteableBitmap bitmap
            || bitmap.PixelWidth != _compareRegion.Width
            || bitmap.PixelHeight != _compareRegion.Height)
        {
            // A new bitmap is created only when the region size changes.
            bitmap = new WriteableBitmap(_compareRegion.Width, _compareRegion.Height);
            target.Source = bitmap;
        }
        BitmapInterop.CopyRegion(from, _compareRegion, bitmap);
    }

    /// <summary>
    /// Redraws both cached compare frames at the current _compareRegion, for example after face
    /// focus moves it.
    /// </summary>
    private void RefreshCompareCrops()
    {
        if (_compareCleanFrame is not null)
        {
            ShowCompareCrop(CompareCleanImage, _compareCleanFrame);
        }
        if (_compareAnalogFrame is not null)
        {
            ShowCompareCrop(CompareAnalogImage, _compareAnalogFrame);
        }
    }
}
