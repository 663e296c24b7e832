/*
 * Checks the persistence services against real files. AppSettingsService must save and reload
 * favourites, recents and saved looks, and merge what another instance wrote. RollStore must
 * write, read back and remove roll records with their thumbnails, and the billing service with
 * UnlockCode must keep an unpackaged copy locked. The constructor sets a new data folder for each
 * test, so no test sees another's files.
 */
using RaldaVik.Data;
using RaldaVik.Services;
using SkiaSharp;
using Xunit;

namespace RaldaVik.Tests;

/// <summary>Every test here points the app's data folder at a fresh temporary folder; xunit runs
/// a class's tests one at a time.</summary>
public class ServicesTests
{
    public ServicesTests() => AppPaths.DataDir = TestImages.TempDir();

    [Fact]
    public void FavouritesRecentAndSavedLooksAreReadBackByANewService()
    {
        var settings = new AppSettingsService();
        settings.ToggleFavorite("jpn_cv400");
        settings.ToggleFavorite("usa_wc200");
        // Toggling jpn_cv400 a second time removes it, leaving only usa_wc200.
        settings.ToggleFavorite("jpn_cv400");
        // Twenty recents are recorded, then the 11th is repeated. The reloaded list is expected to
        // hold 16, with the repeated id moved to the front and present only once.
        for (int i = 0; i < 20; i++) settings.RecordRecent(FilmPresets.All[i].Id);
        settings.RecordRecent(FilmPresets.All[10].Id);
        settings.Data.SavedLooks.Add(new SavedLook { Name = "Mine", PresetId = "usa_wc400", Fade = 0.2f });
        settings.Data.LastPresetId = "uk_ms400";
        settings.SaveNow();

        // A new instance reads only from disk, so this shows what SaveNow wrote.
        var again = new AppSettingsService();
        Assert.Equal(new[] { "usa_wc200" }, again.Data.FavoritePresetIds);
        Assert.Equal(16, again.Data.RecentPresetIds.Count);
        Assert.Equal(FilmPresets.All[10].Id, again.Data.RecentPresetIds[0]);
        Assert.Single(again.Data.RecentPresetIds, FilmPresets.All[10].Id);
        Assert.Equal(("Mine", 0.2f), (again.Data.SavedLooks.Single().Name, again.Data.SavedLooks.Single().Fade));
        Assert.Equal("uk_ms400", again.Data.LastPresetId);
    }

    [Fact]
    public void ASecondCopyPicksUpSharedSettingsButKeepsItsOwnUnsavedEdits()
    {
        var first = new AppSettingsService();
        var second = new AppSettingsService();
        // second's unsaved edit is made before first saves.
        second.Data.PhotographerName = "Local edit";
        first.ToggleFavorite("jpn_cv400");
        first.Data.JpegQuality = 80;
        first.SaveNow();

        // RefreshShared returns true when it took something from the file. The favourite arrives,
        // the local name survives, and a second call finds nothing new.
        Assert.True(second.RefreshShared());
        Assert.Equal(new[] { "jpn_cv400" }, second.Data.FavoritePresetIds);
        Assert.Equal("Local edit", second.Data.PhotographerName);
        Assert.Equal(95, second.Data.JpegQuality);   // same group as the local edit: not taken
        Assert.False(second.RefreshShared());

        // A save that could not be written keeps its edit through the next refresh.
        Directory.CreateDirectory(Path.Combine(AppPaths.DataDir, $"settings.json.{Environment.ProcessId}.tmp"));
        // A directory sits where this process's temporary settings file would go, so this save
        // can't be written. The next refresh must still keep the local edit.
        second.SaveNow();
        Assert.False(second.RefreshShared());
        Assert.Equal("Local edit", second.Data.PhotographerName);
    }

    [Fact]
    public void ARollIsLoadedBackAndRemoved()
    {
        var store = new RollStore(AppPaths.DataDir);
        using var print = TestImages.Gradient(720, 360);
        string id = RollStore.NewId();
        // SaveThumb runs before Add, and the value it returns is stored as the frame's Thumb.
        string thumb = store.SaveThumb(id, 0, print);
        store.Add(new RollRecord
        {
            Id = id, PresetId = "usa_wc200", FilmName = "USA WC-200 Vintage", Developed = DateTime.Now,
            Look = new AdjustmentState { Warmth = 0.3f },
            Frames = [new RollFrame { Source = "a.jpg", Output = "a_out.jpg", Thumb = thumb }],
        });

        // A second RollStore on the same folder reads the record back from disk, Look included.
        var roll = Assert.Single(new RollStore(AppPaths.DataDir).Load());
        Assert.Equal((id, 0.3f), (roll.Id, roll.Look.Warmth));
        // The 720×360 print comes back at ThumbEdge by ThumbEdge / 2, keeping its 2:1 shape.
        using (var small = SKBitmap.Decode(store.ThumbPath(roll.Frames[0])))
            Assert.Equal((RollStore.ThumbEdge, RollStore.ThumbEdge / 2), (small.Width, small.Height));

        // A damaged rolls.json is left as it is, not replaced by an empty history.
        string file = Path.Combine(AppPaths.DataDir, "rolls", "rolls.json"), saved = File.ReadAllText(file);
        // Dropping the last three characters damages the JSON. Remove must then leave the file
        // text exactly as it was.
        File.WriteAllText(file, saved[..^3]);
        store.Remove(id);
        Assert.Equal(saved[..^3], File.ReadAllText(file));
        // Once the intact file is restored, Remove empties the history and deletes the frame's
        // thumbnail.
        File.WriteAllText(file, saved);

        store.Remove(id);
        Assert.Empty(store.Load());
        Assert.False(File.Exists(store.ThumbPath(roll.Frames[0])));
    }

    [Fact]
    public async Task UnpackagedCopyStaysLockedWithoutTheRightCode()
    {
        var settings = new AppSettingsService();
        var billing = new StoreBillingService();
        // With a zero handle, the purchase fails and the copy reports itself as a direct download.
        await billing.InitializeAsync(IntPtr.Zero);

        var outcome = await billing.PurchaseUnlockAllAsync();
        Assert.False(outcome.Success);
        Assert.True(billing.IsDirectDownload);

        // The reference is four ASCII digits and is the same each time for the same settings.
        string reference = UnlockCode.GetRef(settings);
        Assert.Matches("^[0-9]{4}$", reference);
        Assert.Equal(reference, UnlockCode.GetRef(settings));
        // An empty code, a wrong code and a code paired with another reference are all refused,
        // and IsUnlocked stays false.
        Assert.False(billing.ApplyUnlockCode(reference, ""));
        Assert.False(billing.ApplyUnlockCode(reference, "12345"));
        Assert.False(billing.ApplyUnlockCode("0000", "1111"));
        Assert.False(billing.IsUnlocked);

        // Normalize turns the escaped digits into 0 to 9 and drops the dash and the spaces.
        Assert.Equal("0123456789", UnlockCode.Normalize("\u0E50\u0E51\u0E52\u0E53-\u0E54\u0E55\u0E56 7 89"));
    }
}
