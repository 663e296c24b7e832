using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using RaldaVik.Engine;
using RaldaVik.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace RaldaVik;

public sealed partial class MainWindow : Window
{
    // Maximum long edge rendered for the live preview.
    private const int PreviewLongEdge = 1600;
    // Most photos taken from one drop.
    private const int MaxBatchPhotos = 50;

    // The loupe is a fixed 200×150 magnifier frame.
    private const int CompareWidth = 200;
    /// <summary>
    /// 200×150 gives the loupe a 4:3 frame.
    /// </summary>
    private const int CompareHeight = 150;

    // Demo mode renders the bundled sample photo at a smaller long edge than
    // the live preview cap.
    private const int DemoLongEdge = 500;

    // Long edge used by the develop pipeline's print pass.
    private const int DevelopPrintEdge = 900;

    // Film strip thumbnails are small decodes at 192x128 (3:2).
    private const int ThumbWidth = 192;
    private const int ThumbHeight = 128;

    // Label of the Free tab in the category tab strip.
    private const string FreeTabLabel = "Free";

    // --- File-backed stores ---
    private RollStore _rollStore = null!;

    // --- Native integration ---
    private nint _hwnd;

    // --- Photos open in this session (the Roll strip) ---
    private int _batchIndex = 0;
    private string? _activePhotoPath;

    // The decoded source for the current photo.
    private PhotoSource? _source;

    // The bundled demo sample, decoded once and cached.
    private PhotoSource? _demoSource;

    // The compare-loupe region (image pixel space).
    private SKRectI _compareRegion;

    // Normalized source crop (0..1) applied to thumbnail decodes. Null means
    // the image is shown whole.
    private SKRect? _thumbCrop;

    // True when the current photo's focus data came from the file itself.
    private bool _focusFound;

    // True when the focus guide was drawn by the user.
    private bool _focusByUser;

    // The frames shown in the Compare card's two panes.
    private SKBitmap? _compareCleanFrame;
    private SKBitmap? _compareAnalogFrame;

    // Click-and-drag state in the image compare card.
    private Point? _comparePress;
    private bool _compareDragging;
    private bool _suppressCompareClick;
    /// <summary>
    /// Snapshot of the compare region when the press starts.
    /// </summary>
    private SKRectI _compareDragStart;

    // Base thumbnail + a same-size scratch bitmap for re-rendering the strip
    // tile in place.
    private SKBitmap? _thumbBase;
    private SKBitmap? _thumbScratch;

    // Version token for the async photo pipelines: a completing render of an
    // already-switched photo compares versions and is discarded.
    private int _loadVersion;

    // The bitmap shown as the live preview. WriteableBitmap is UI-thread only.
    private Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap? _previewWriteable;

    // --- Full-resolution geometry for the current photo ---
    private int _fullWidth = 1;
    /// <summary>
    /// Full-resolution size starts at 1 rather than 0, so any ratio divided by it stays finite
    /// before a photo has loaded.
    /// </summary>
    private int _fullHeight = 1;

    // In-app display rotation applied to the current photo.
    private int _rotationDeg;

    // Export cache: reuse the last output when the template/photo match.
    private string? _developedSignature;
    /// <summary>
    /// A cached export is reused only when this is true as well as the signature matching.
    /// </summary>
    private bool _developedOk;

    // Portrait module instance; null until built.
    private IPortraitPass? _portrait;

    // Analog sidebar is open.
    private bool _analogMode;

    // True while code sets slider Values programmatically.
    private bool _suppressSliderEvents;

    // True once the UI is initialized.
    private bool _isUiReady;

    // Suppresses overlay auto-dismiss while a ContentDialog is open.
    private bool _isDialogOpen;

    // True while the strip is syncing its visual selection from code —
    // SelectionChanged then must not trigger a reload.
    private bool _syncingSelection;

    // True once Pro is unlocked. Pro features gate on this.
    private bool _stripUnlocked;

    // True while the user holds the "See original" button.
    private bool _isHoldingOriginal;

    // Compare state.
    private bool _isSplitMode;
    private bool _isDraggingSplit;

    private bool _showHistogram;

    // Pan + zoom: _isPanning/_panStart/_panOrigin* cover the host's own
    // drag pan gesture.
    private bool _isPanning;
    private Point _panStart;
    private double _panOriginX;
    private double _panOriginY;
    /// <summary>
    /// One renderer serves the window for its whole lifetime.
    /// </summary>
    private readonly PreviewRenderer _renderer;
    /// <summary>
    /// The timers are readonly, so they are created once in the constructor. DispatcherQueueTimer
    /// ticks on the queue it was made from, which lets tick handlers touch UI objects.
    /// </summary>
    private readonly DispatcherQueueTimer _toastTimer;
    private readonly DispatcherQueueTimer _sessionTimer;
    private readonly DispatcherQueueTimer _searchTimer;

    // Develop stop state. _isDeveloping gates the whole pipeline.
    private bool _isDeveloping;
    private bool _stopDevelop;
    private string? _lastDevelopedPath;

    // Edge-hover auto-hide of the edit tools, with a 2.5s idle delay.
    private const double ToolsIdleSeconds = 2.5;
    /// <summary>
    /// Stays null until the idle timer is first created.
    /// </summary>
    private DispatcherTimer? _idleTimer;
    private bool _toolsHovered;
    private bool _toolsFaded;

    // Canvas hand cursor: open hand over a zoomed photo, closed hand while a
    // pan is live.
    private const uint HandOpenCursorId = 4601;
    private const uint HandGrabCursorId = 4602;
    private InputCursor? _handOpenCursor;
    private InputCursor? _handGrabCursor;

    // True once the current photo's preview has loaded; pan and zoom gate on it.
    private bool _photoZoomable;
    private const double MaxZoom = 6.0;
    /// <summary>
    /// These top-row keys are cast from raw virtual-key codes because VirtualKey has no named
    /// members for them.
    /// </summary>
    private const VirtualKey KeyPlus = (VirtualKey)0xBB;   // = / + key (top row)
    private const VirtualKey KeyMinus = (VirtualKey)0xBD;  // - key (top row)

    // Brightness hint: a dot on the exposure slider blinks once for a photo.
    private const float BrightHintLift = 12f;
    private const float BrightHintLevel = 120f;
    private bool _exposureTouched;           // user interacted with the EV slider
    /// <summary>
    /// Kept separately from the slider so the hint can still be placed after the user moves the
    /// slider.
    /// </summary>
    private float _brightHintEv;             // the preset's raw auto-lift for this photo
    /// <summary>
    /// Stores the path rather than a flag, so the hint blinks at most once per photo path, even if
    /// that photo is reopened.
    /// </summary>
    private string? _brightHintBlinkedFor;   // photo path already blinked
    private DispatcherTimer? _blinkTimer;

    /// <summary>
    /// GetDpiForWindow reports the window's DPI against the 96 baseline, so 144 means 1.5× scaling.
    /// It needs a valid _hwnd.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
