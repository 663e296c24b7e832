/*
 * Checks that the preset catalogue is consistent, how GetOrDefault falls back, and which
 * AdjustmentState changes still let the colour pass be reused.
 */
using RaldaVik.Data;
using Xunit;

namespace RaldaVik.Tests;

public class CatalogueTests
{
    [Fact]
    public void EveryCategoryIdResolvesToALook()
    {
        var ids = FilmCategories.All.SelectMany(c => c.PresetIds).ToList();
        Assert.All(ids, id => Assert.True(FilmPresets.ById.ContainsKey(id), id));
        // The categories must name exactly one more distinct id than FilmPresets.All holds, and
        // ById must resolve every one of them.
        Assert.Equal(FilmPresets.All.Count + 1, ids.Distinct().Count());
        Assert.All(FilmCategories.All.Where(c => c.GuideKey != null), c => Assert.Equal(c.Name, FilmGuides.Find(c.GuideKey!)!.CategoryName));
    }

    [Fact]
    public void GetOrDefaultFallsBackToTheFirstLook()
    {
        Assert.Same(FilmPresets.Original, FilmPresets.GetOrDefault("original"));
        // A null id and an id that differs only in case are both expected back as All[0].
        Assert.Same(FilmPresets.All[0], FilmPresets.GetOrDefault(null!));
        Assert.Same(FilmPresets.All[0], FilmPresets.GetOrDefault("Original"));
        Assert.Null(FilmGuides.Find(" "));
    }

    [Fact]
    public void OnlyTheAnalogSliderLeavesTheColourPassReusable()
    {
        var a = new AdjustmentState { Exposure = 0.3f, Jawline = 0.2f };
        var b = a.Clone();
        b.AnalogAmount = 0.4f;
        // Changing only AnalogAmount keeps HasSameColor true, but changing Jawline as well makes
        // it false.
        Assert.True(a.HasSameColor(b));
        b.Jawline = 0;
        Assert.False(a.HasSameColor(b));
        // A FaceSlim as small as 0.004 still leaves HasPortrait false.
        Assert.False(new AdjustmentState { FaceSlim = 0.004f }.HasPortrait);
    }
}
