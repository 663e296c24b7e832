/*
 * Defines the window's shared look (brushes from app resources, fixed colours, the log font, the
 * film strip item template) and the two ways photos arrive as file paths. Both entry points use
 * one extension set. The file picker returns the chosen paths to its caller, while a drag-and-drop
 * hands its filtered paths straight to LoadPhotosAsync. FilmPresetsById turns stored preset ids
 * back into presets.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RaldaVik.Data;
using RaldaVik.Services;
using SkiaSharp;
using Windows.ApplicationModel.DataTransfer;
using RaldaVik.UI;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;

namespace RaldaVik
{
    /// <summary>
    /// The whole app in one window.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        // House palette, looked up in the app resources.

        private static readonly SolidColorBrush AccentBrush    = Res("FilmAccentBrush");
        private static readonly SolidColorBrush AccentDimBrush = Res("FilmAccentDimBrush");

        private static readonly SolidColorBrush HairlineBrush  = Res("FilmHairlineBrush");
        private static readonly SolidColorBrush TextMidBrush   = Res("FilmTextMidBrush");
        private static readonly SolidColorBrush TextHighBrush  = Res("FilmTextHighBrush");
        private static readonly SolidColorBrush TextLowBrush   = Res("FilmTextLowBrush");
        private static readonly SolidColorBrush TextFaintBrush = Res("FilmTextFaintBrush");

        private static readonly SolidColorBrush InkBrush      = Res("FilmInkBrush");
        private static readonly SolidColorBrush Surface3Brush = Res("FilmSurface3Brush");
        private static readonly SolidColorBrush Surface2Brush = Res("FilmSurface2Brush");

        // "Saved" is a muted cool green, never the accent.
        private static readonly SolidColorBrush SavedGreenBrush = new(Microsoft.UI.ColorHelper.FromArgb(255, 0x4C, 0xC3, 0x8A));

        // The film log (metadata, log panel, names, status) is set in Consolas.
        private static readonly FontFamily LogFont = new("Consolas");

        private static readonly SolidColorBrush TransparentBrush =
            new(Microsoft.UI.Colors.Transparent);

        /// <summary>
        /// Alpha 0x1A is 26 of 255, so this is white at about 10% opacity, laid over a surface as a
        /// faint lift rather than a solid fill.
        /// </summary>
        private static readonly SolidColorBrush SegmentOnBrush =
            new(Microsoft.UI.ColorHelper.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));

        /// <summary>
        /// A single default-constructed instance held in a static field, so every MainWindow shares
        /// the same object.
        /// </summary>
        private static readonly AdjustmentState NeutralAdjustments = new();

        // UIElement.ProtectedCursor is protected, so it is reached by reflection.
        private static readonly PropertyInfo CursorProperty =
            typeof(UIElement).GetProperty("ProtectedCursor",
                BindingFlags.Instance | BindingFlags.NonPublic);

        // Zoom ladder.
        private static readonly double[] ZoomSteps = [1, 1.5, 2, 3, 4, 6];

        /// <summary>
        /// Entries keep the leading dot because Path.GetExtension returns one, and the ignore-case
        /// comparer lets ".JPG" match ".jpg". The picker filter and the drop filter both read this
        /// set, so adding an extension here enables it in both.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff",
                ".heic", ".heif",
                ".dng", ".cr2", ".cr3", ".nef", ".arw", ".raf", ".orf", ".rw2",
            };

        /// <summary>
        /// Unknown ids are skipped silently, order follows the input, and a repeated id yields its
        /// preset again; for ids ["a", "x", "a"] with "x" unknown, the result is preset a twice.
        /// </summary>
        internal static IEnumerable<FilmPreset> FilmPresetsById(IEnumerable<string> ids) =>
            ids.Where(FilmPresets.ById.ContainsKey).Select(id => FilmPresets.ById[id]);

        /// <summary>A developed print together with its one-line summary.</summary>
        private sealed record DevelopResult(SKBitmap Print, string Summary);

        // Film strip item: the swatch is the background behind the look's thumbnail (ThumbImage), the
        // name is both tooltip and caption, and the border shows while the item is locked.
        private static DataTemplate CreateFilmStripItemTemplate() =>
            (DataTemplate)XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                "<Grid Background=\"{Binding Swatch}\" ToolTipService.ToolTip=\"{Binding Name}\">" +
                "<Image x:Name=\"ThumbImage\" Stretch=\"UniformToFill\" Height=\"72\"/>" +
                "<TextBlock Text=\"{Binding Name}\"/>" +
                "<Border Visibility=\"{Binding LockVisibility}\" BorderBrush=\"{ThemeResource FilmAccentBrush}\" BorderThickness=\"1\"/>" +
                "</Grid>" +
                "</DataTemplate>");

        /// <summary>
        /// Yields full paths of the picked files, or an empty list when the dialog is cancelled or
        /// nothing is chosen.
        /// </summary>
        private async Task<List<string>> PickPhotosAsync()
        {
            FileOpenPicker picker = new();
            picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            picker.ViewMode = PickerViewMode.Thumbnail;
            // A desktop WinUI picker has to be tied to its owner window handle before it is shown,
            // so this must stay before the pick call.
            InitializeWithWindow.Initialize(picker, _hwnd);
            // HashSet enumeration order is not guaranteed, so the order of types in the dialog's
            // filter is not fixed.
            foreach (string ext in SupportedExtensions) picker.FileTypeFilter.Add(ext);
            IReadOnlyList<StorageFile>? picked = await picker.PickMultipleFilesAsync();
            // The property pattern covers both a null result from a cancelled dialog and an empty
            // selection.
            return picked is { Count: > 0 } ? picked.Select(f => f.Path).ToList() : [];
        }

        /// <summary>
        /// As an async void event handler, any exception thrown after an await cannot be caught by
        /// the code that raised the event.
        /// </summary>
        private async void OnPhotosDrop(object sender, DragEventArgs e)
        {
            DataPackageView view = e.DataView;
            // Drags that carry no files, such as plain text, are ignored here.
            if (!view.Contains(StandardDataFormats.StorageItems)) return;
            IReadOnlyList<IStorageItem> items = await view.GetStorageItemsAsync();
            // OfType drops folders, and a file with no extension gets an empty extension and is
            // filtered out.
            List<string> photos = items.OfType<StorageFile>()
                                       .Where(f => SupportedExtensions.Contains(Path.GetExtension(f.Path)))
                                       .Select(f => f.Path).ToList();
            // Loading only starts when at least one dropped file passed the filter.
            if (photos.Count > 0) await LoadPhotosAsync(photos, false);
        }
    }
}
