/*
 * Shows a modal dialog listing every stored roll of developed photos, grouped by develop day, film
 * or month, with a line on storage and free drive space above the list. ShowAsync loads the rolls
 * and checks which prints exist, both off the UI thread, and keeps the answers in a dictionary
 * that all later checks read. Fill rebuilds the card list from the shared rolls list and the
 * current grouping whenever a group button is pressed or a roll is removed. Group, RollCard,
 * Details and Frame turn records into headers, cards and thumbnail cells, while StorageLine,
 * DriveLine and Size produce the text. The result is the roll whose "Develop again" was pressed,
 * set by a card callback just before it hides the dialog.
 */
using System.Diagnostics;
using System.Globalization;
using RaldaVik.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RaldaVik.UI;

/// Every developed film as a roll, looked back at: grouped by develop day, film or month, with where the
/// photos are saved and how much room the drive has left.
public static class RollsDialog
{
    /// How many frames a roll's sheet shows.
    const int SheetMax = 24;
    /// <summary>
    /// Height of each contact-sheet cell and of the "+N more" tile; a frame without a thumbnail
    /// gets a placeholder one and a half times this wide.
    /// </summary>
    const double ThumbHeight = 74;
    /// What is not the card list: the header, the controls, the dialog's own buttons and the room around it.
    const double ListChrome = 350;
    /// <summary>
    /// Created once and shared by every card; the white brushes differ only in alpha, giving the
    /// text levels and the hairline border.
    /// </summary>
    static readonly SolidColorBrush AccentBrush = Brush(232, 131, 58);
    static readonly SolidColorBrush InkBrush = Brush(10, 10, 11);
    static readonly SolidColorBrush Surface2Brush = Brush(25, 25, 27);
    static readonly SolidColorBrush Surface3Brush = Brush(38, 38, 41);
    static readonly SolidColorBrush HairlineBrush = Brush(255, 255, 255, 34);
    static readonly SolidColorBrush TextHighBrush = Brush(255, 255, 255);
    static readonly SolidColorBrush TextMidBrush = Brush(255, 255, 255, 184);
    static readonly SolidColorBrush TextLowBrush = Brush(255, 255, 255, 140);

    /// What to put together — when each roll was developed, the film it is, or the month it was shot.
    public enum Grouping { Develop, Film, Month }

    /// <summary>
    /// Alpha defaults to opaque; Color.FromArgb takes alpha first, so the arguments are reordered
    /// here.
    /// </summary>
    static SolidColorBrush Brush(byte r, byte g, byte b, byte a = 255) => new(Windows.UI.Color.FromArgb(a, r, g, b));

    /// Resolves to the roll whose "Develop again" was pressed, or null.
    public static async Task<RollRecord?> ShowAsync(
        XamlRoot xamlRoot, RollStore store, string exportFolder, Func<string, string> friendlyFolder)
    {
        // Loading and the per-frame File.Exists checks run on the thread pool, so a large history
        // does not block the UI thread.
        var rolls = await Task.Run(() => store.Load());
        // Case-insensitive keys, so paths differing only in case share one entry. Filled once per
        // opening and never refreshed, so a print deleted while the dialog is open still shows as
        // present until it is reopened.
        var exists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        await Task.Run(() =>
        {
            foreach (var f in rolls.SelectMany(r => r.Frames))
            {
                // A path shared by several frames is checked again and simply overwrites its
                // entry.
                exists[f.Output] = File.Exists(f.Output);
            }
        });

        // A path that was never checked counts as missing.
        bool Exists(string path) => exists.TryGetValue(path, out var here) && here;

        var root = new StackPanel { Spacing = 12, Width = 760 };
        // Stays null unless a card's "Develop again" sets it; this is what ShowAsync returns.
        RollRecord? again = null;
        // Declared before the dialog exists so card callbacks can capture it; the null check
        // covers a click before assignment.
        ContentDialog? dialog = null;

        // Where they go, and whether there is room for more of them — said where the rolls are kept.
        var paths = new Grid { ColumnSpacing = 10 };
        paths.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        paths.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var locations = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        TextBlock storageLine = new() { FontSize = 12, Foreground = TextMidBrush, TextWrapping = TextWrapping.Wrap };
        locations.Children.Add(storageLine);
        // Measured once when the dialog opens; the drive line is not updated while it stays open.
        var (driveLine, lowSpace) = DriveLine(exportFolder, friendlyFolder);
        locations.Children.Add(new TextBlock { Text = driveLine, FontSize = 12, Foreground = lowSpace ? AccentBrush : TextLowBrush, TextWrapping = TextWrapping.Wrap });
        Button openFolder = new()
        {
            Content = "Open folder", FontSize = 12, Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center,
        };
        // OpenFolder creates the export folder first, so this also works before anything has been
        // saved.
        openFolder.Click += (_, _) => OpenFolder(exportFolder);
        Grid.SetColumn(openFolder, 1);
        paths.Children.Add(locations);
        paths.Children.Add(openFolder);
        root.Children.Add(new Border
        {
            Background = Surface2Brush, BorderBrush = HairlineBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 10, 9), Child = paths,
        });

        // How the rolls are put together — when each roll was developed, the film it is, or the month it
        // was shot.
        var groupBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        groupBar.Children.Add(new TextBlock { Text = "Group by", FontSize = 12, Foreground = TextLowBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        var list = new StackPanel { Spacing = 10 };
        // Pairs each button with its mode so RefreshGroupButtons can colour the selected one.
        var groupButtons = new List<(Button Button, Grouping Mode)>();
        var grouping = Grouping.Develop;

        // Called at the start of every Fill, so the highlight follows the grouping, including the
        // initial Develop.
        void RefreshGroupButtons()
        {
            foreach (var (button, mode) in groupButtons)
            {
                var on = mode == grouping;
                button.Background = on ? AccentBrush : Surface3Brush;
                button.Foreground = on ? InkBrush : TextMidBrush;
            }
        }

        foreach (var (title, mode) in new[] { ("Each develop", Grouping.Develop), ("Film", Grouping.Film), ("Month taken", Grouping.Month) })
        {
            Button button = new()
            {
                Content = title, FontSize = 12, Padding = new Thickness(11, 4, 11, 4),
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(0),
            };
            // Each iteration captures its own mode; the click changes the shared grouping and
            // rebuilds the list.
            button.Click += (_, _) => { grouping = mode; Fill(); };
            groupButtons.Add((button, mode));
            groupBar.Children.Add(button);
        }

        root.Children.Add(groupBar);

        void Fill()
        {
            RefreshGroupButtons();
            // Recomputed on every Fill, so the counts drop as soon as a roll is removed.
            storageLine.Text = StorageLine(rolls, Exists);
            // Every card is thrown away and rebuilt; only the panel itself is reused.
            list.Children.Clear();
            if (rolls.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "No rolls yet. Every time you develop, the photos become a roll here — with the film, the look and a contact sheet.",
                    FontSize = 12, Foreground = TextLowBrush, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 16, 0, 16),
                });
                return;
            }

            // Film groups are ordered by their latest develop, Month groups by the first day of
            // the month of TakenOrDeveloped, and the default by develop date labelled Today,
            // Yesterday or a full date.
            foreach (var (title, detail, group) in Group(rolls, grouping))
            {
                // Only the first header has no top gap, detected by the list still being empty.
                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(2, list.Children.Count == 0 ? 0 : 8, 0, 0) };
                header.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = TextHighBrush });
                header.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = TextLowBrush, VerticalAlignment = VerticalAlignment.Bottom });
                list.Children.Add(header);
                foreach (var roll in group)
                {
                    // Develop again records the roll and hides the dialog, which makes ShowAsync
                    // return it. Forget removes it from the store and from the local list, then
                    // refills so headers and counts update.
                    list.Children.Add(RollCard(roll, grouping, store, Exists, friendlyFolder,
                        developAgain: () => { again = roll; dialog?.Hide(); },
                        forget: () => { store.Remove(roll.Id); rolls.Remove(roll); Fill(); }));
                }
            }

        }

        // Written into the existing list, not replaced, so the scroll position survives a group change.
        Fill();

        ScrollViewer scroller = new()
        {
            Content = list,
            Padding = new Thickness(0, 0, 14, 0),
        };
        // List height is the window height minus ListChrome, never under 180: a 900-pixel window
        // gives 550, while a 400-pixel one would give 50 and is raised to 180.
        void FitListToWindow() =>
            scroller.MaxHeight = Math.Max(180, xamlRoot.Size.Height - ListChrome);
        FitListToWindow();
        root.Children.Add(scroller);

        // So a window that changes size changes the list with it.
        void RootChanged(XamlRoot r, XamlRootChangedEventArgs e) => FitListToWindow();
        // Detached in the finally below, so the window stops calling into this closure once the
        // dialog closes, even if showing it throws.
        xamlRoot.Changed += RootChanged;

        dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = "Rolls",
            Content = root,
            CloseButtonText = "Done",
        };
        // Overrides the dialog's size limits: the width fits the 760-wide content plus padding,
        // and the large height leaves the scroller's MaxHeight as the real limit.
        dialog.Resources["ContentDialogMaxWidth"] = 860.0;
        dialog.Resources["ContentDialogMaxHeight"] = 4000.0;
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            xamlRoot.Changed -= RootChanged;
        }
        return again;
    }

    /// The rolls, put together as asked, newest group first.
    static IEnumerable<(string Title, string Detail, List<RollRecord> Rolls)> Group(List<RollRecord> rolls, Grouping g) =>
        g switch
        {
            Grouping.Film => from r in rolls
                             group r by r.FilmName into gr
                             orderby gr.Max(r => r.Developed) descending
                             select (gr.Key, $"{RollCount(gr.Count())} · {PhotoCount(gr)}", gr.ToList()),
            Grouping.Month => from r in rolls
                              group r by new DateTime(r.TakenOrDeveloped.Year, r.TakenOrDeveloped.Month, 1) into gr
                              orderby gr.Key descending
                              select (gr.Key.ToString("MMMM yyyy", CultureInfo.CurrentCulture), PhotoCount(gr),
                                      gr.OrderByDescending(r => r.TakenOrDeveloped).ToList()),
            _ => from r in rolls
                 group r by r.Developed.Date into gr
                 orderby gr.Key descending
                 select (gr.Key == DateTime.Today ? "Today" : gr.Key == DateTime.Today.AddDays(-1) ? "Yesterday" : gr.Key.ToString("d MMMM yyyy", CultureInfo.CurrentCulture),
                         $"{RollCount(gr.Count())} · {PhotoCount(gr)}", gr.ToList()),
        };

    /// How many photos the rolls hold, in words.
    internal static string PhotoCount(IEnumerable<RollRecord> rs)
    {
        // Sums frames across all the given rolls; only exactly one gets the singular, so zero
        // reads "0 photos".
        var photos = rs.Sum(r => r.Frames.Count);
        return photos == 1 ? "1 photo" : $"{photos} photos";
    }

    /// <summary>
    /// Same wording rule as PhotoCount, for a count of rolls.
    /// </summary>
    internal static string RollCount(int n) => n == 1 ? "1 roll" : $"{n} rolls";

    static Border RollCard(
        RollRecord roll, Grouping g, RollStore store, Func<string, bool> exists,
        Func<string, string> friendlyFolder, Action developAgain, Action forget)
    {
        var culture = CultureInfo.CurrentCulture;

        var card = new StackPanel { Spacing = 8 };

        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel { Spacing = 2 };
        // Counts this card's frames only; it does not reuse PhotoCount.
        string count = roll.Frames.Count == 1 ? "1 photo" : $"{roll.Frames.Count} photos";
        // Grouped by film the header already names the film, so the card leads with when it was developed.
        string primary = g == Grouping.Film
            ? roll.Developed.ToString("d MMM yyyy · HH:mm", culture)
            : roll.FilmName;
        titles.Children.Add(new TextBlock
        {
            Text = primary + " · " + count,
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = TextHighBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        titles.Children.Add(new TextBlock
        {
            Text = Details(roll, g, friendlyFolder),
            FontSize = 11, Foreground = TextLowBrush, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        head.Children.Add(titles);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
        Button again = new()
        {
            Content = "Develop again", FontSize = 12, Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(8),
        };
        ToolTipService.SetToolTip(again, "Open these photos with this roll's film and look, to develop them again or try another film");
        // Enabled only while at least one source photo still exists, checked directly on disk for
        // each card rather than through the cache.
        again.IsEnabled = roll.Frames.Any(f => File.Exists(f.Source));
        if (!again.IsEnabled)
        {
            // Replaces the general tooltip so a disabled button says why.
            ToolTipService.SetToolTip(again, "The original photos were moved or deleted");
        }

        again.Click += (_, _) => developAgain();
        // Selects the first print still on disk, or else opens the roll's folder.
        Button show = new()
        {
            Content = "Show in folder", FontSize = 12, Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(8),
        };
        // Uses the cached existence answers; null when no print of this roll is still there.
        var firstOut = roll.Frames.Select(f => f.Output).FirstOrDefault(exists);
        // With no print left, the button still works while the roll's folder exists.
        show.IsEnabled = firstOut != null || Directory.Exists(roll.Folder);
        show.Click += (_, _) =>
        {
            if (firstOut != null)
            {
                // The /select switch with the quoted path makes Explorer open the folder with that
                // print highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + firstOut + "\"") { UseShellExecute = true });
            }
            else
            {
                OpenFolder(roll.Folder);
            }
        };
        Button menu = new()
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 12 }, Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        ToolTipService.SetToolTip(menu, "More");
        MenuFlyout flyout = new();
        MenuFlyoutItem forgetItem = new() { Text = "Remove from Rolls (photos stay)" };
        // Only removes the record through the callback; the photo files are left alone.
        forgetItem.Click += (_, _) => forget();
        flyout.Items.Add(forgetItem);
        menu.Flyout = flyout;
        actions.Children.Add(again);
        actions.Children.Add(show);
        actions.Children.Add(menu);
        Grid.SetColumn(actions, 1);
        head.Children.Add(actions);
        card.Children.Add(head);

        // The contact sheet: the first frames, and how many more there are.
        WrapPanel thumbs = new() { HorizontalSpacing = 4, VerticalSpacing = 4 };
        // At most SheetMax cells, in the roll's frame order.
        foreach (var f in roll.Frames.Take(SheetMax))
        {
            thumbs.Children.Add(Frame(f, store, exists(f.Output)));
        }

        // A roll of 30 frames shows 24 cells and a "+6 more" tile.
        if (roll.Frames.Count > SheetMax)
        {
            thumbs.Children.Add(new Border
            {
                Height = ThumbHeight,
                Padding = new Thickness(12, 0, 12, 0),
                Background = Surface3Brush,
                CornerRadius = new CornerRadius(4),
                Child = new TextBlock { Text = $"+{roll.Frames.Count - SheetMax} more", FontSize = 12, Foreground = TextMidBrush, VerticalAlignment = VerticalAlignment.Center },
            });
        }

        card.Children.Add(thumbs);
        return new Border
        {
            Background = Surface2Brush, BorderBrush = HairlineBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 10, 10), Child = card,
        };
    }

    /// The roll in one line: when it was developed (unless the card already leads with it), the look,
    /// the days it was taken and where it went.
    static string Details(RollRecord roll, Grouping g, Func<string, string> friendlyFolder)
    {
        var culture = CultureInfo.CurrentCulture;
        var parts = new List<string>();
        // Month grouping gets day and time, since its header names only the month; Develop
        // grouping gets only the time, since its header is the date; Film grouping gets neither,
        // because the card title already carries the develop date.
        if (g != Grouping.Film && g != Grouping.Develop)
        {
            parts.Add(roll.Developed.ToString("d MMM · HH:mm", culture));
        }
        else if (g == Grouping.Develop)
        {
            parts.Add(roll.Developed.ToString("HH:mm", culture));
        }

        // AnalogAmount is scaled by 100 and rounded, so 0.35 reads "Analog 35%".
        parts.Add(roll.Analog ? $"Analog {roll.Look.AnalogAmount * 100f:0}%" : "Clean");

        // Only frames with a taken date count; if none have one, the "taken" part is left out.
        var taken = roll.Frames.Where(f => f.Taken.HasValue).Select(f => f.Taken!.Value.Date).ToList();
        if (taken.Count > 0)
        {
            var from = taken.Min();
            var to = taken.Max();
            // One day gives a single date; a range within one year writes the year only on the end
            // date; a range across years writes it on both.
            string takenRange = from == to
                ? from.ToString("d MMM yyyy", culture)
                : from.Year == to.Year
                    ? from.ToString("d MMM", culture) + " – " + to.ToString("d MMM yyyy", culture)
                    : from.ToString("d MMM yyyy", culture) + " – " + to.ToString("d MMM yyyy", culture);
            parts.Add("taken " + takenRange);
        }

        parts.Add(friendlyFolder(roll.Folder));
        return string.Join(" · ", parts);
    }

    static FrameworkElement Frame(RollFrame f, RollStore store, bool outputThere)
    {
        Image image = new() { Height = ThumbHeight, Stretch = Stretch.Uniform };
        // A thumbnail is shown only when the frame names one and the file exists; otherwise the
        // image stays empty but wide enough to act as a grey placeholder.
        var thumb = store.ThumbPath(f);
        if (f.Thumb.Length > 0 && File.Exists(thumb))
        {
            // Decoded at 148 pixels high, twice ThumbHeight, instead of at full size.
            image.Source = new BitmapImage(new Uri(thumb)) { DecodePixelHeight = 148 };
        }
        else
        {
            image.Width = ThumbHeight * 1.5;
        }

        // The cell is as wide as its picture; a print no longer on disk is dimmed and disabled.
        Button cell = new()
        {
            Content = image, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4), Background = Surface3Brush, Opacity = outputThere ? 1 : 0.35,
            MinWidth = 0,
            MinHeight = 0,
        };
        ToolTipService.SetToolTip(cell, outputThere ? Path.GetFileName(f.Output) : "This print was moved or deleted");
        // Disabled and dimmed when the cached check says the print is gone.
        cell.IsEnabled = outputThere;
        cell.Click += (_, _) =>
        {
            // Checked again on click, since the file may have gone since the dialog opened.
            if (File.Exists(f.Output))
            {
                Process.Start(new ProcessStartInfo(f.Output) { UseShellExecute = true });
            }
        };
        return cell;
    }

    /// How many rolls there are, how many of their photos are still on disk, what those take, and how many
    /// were moved or deleted.
    static string StorageLine(List<RollRecord> rolls, Func<string, bool> exists)
    {
        var all = rolls.SelectMany(r => r.Frames).ToList();
        // Presence comes from the cache, and size from each frame's recorded Bytes rather than the
        // file on disk.
        int here = all.Count(f => exists(f.Output));
        long bytes = all.Where(f => exists(f.Output)).Sum(f => f.Bytes);
        string line = $"{(rolls.Count == 1 ? "1 roll" : $"{rolls.Count} rolls")} · {here} developed photos · {Size(bytes)}";
        // Frames whose print is missing; the suffix appears only when there is at least one.
        int moved = all.Count - here;
        return moved > 0 ? line + $" · {moved} moved or deleted" : line;
    }

    /// Where the photos are saved and how much room the drive has; low is under 2 GB or under a twentieth
    /// of the drive.
    internal static (string Line, bool Low) DriveLine(string folder, Func<string, string> friendlyFolder)
    {
        try
        {
            // The drive is found from the root of the full path, so a relative folder resolves
            // against the current directory.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
            long free = drive.AvailableFreeSpace;
            long total = drive.TotalSize;
            // Low when under 2 GiB free or under a twentieth of the drive: a 1000 GB drive with 40
            // GB free is low, since 40 is under 50.
            bool low = free < 2L * 1024 * 1024 * 1024 || free < total / 20;
            // Drops the trailing backslash from the drive name before showing it.
            string name = drive.Name.TrimEnd('\\');
            return ($"Saving to {friendlyFolder(folder)} · drive {name} has {Size(free)} free of {Size(total)}{(low ? " — space is low" : "")}", low);
        }
        catch
        {
            // Any failure, such as a bad path or an unavailable drive, gives the line without
            // drive figures and never reports space as low.
            return ("Saving to " + friendlyFolder(folder), false);
        }
    }

    /// <summary>
    /// Binary units: under 1 GiB is whole megabytes, so 524288000 bytes is "500 MB"; from there it
    /// is gigabytes with one decimal, so 1610612736 bytes is "1.5 GB".
    /// </summary>
    internal static string Size(long bytes) =>
        bytes < 1024L * 1024 * 1024
            ? (bytes / 1048576.0).ToString("0") + " MB"
            : (bytes / 1073741824.0).ToString("0.0") + " GB";

    static void OpenFolder(string folder)
    {
        try
        {
            // Creating the folder first means Explorer opens it even before anything has been
            // saved there.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch
        {
            // A folder that cannot be opened is not worth a crash.
        }
    }
}
