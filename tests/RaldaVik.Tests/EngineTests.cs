/*
 * Runs the develop pipeline on synthetic gradients and checks what PhotoProcessor.ProcessPhoto
 * logs in analog and clean modes. It also covers the colour preview, the colour LUT, the
 * PreviewRenderer queue, the histogram and luma helpers, rotation, face-centred crops, preview
 * decoding and PNG export. Stage reports reach the test through a DevelopStep callback that
 * appends to a list, so both labels and order are checked as they are emitted. Each test builds
 * its own bitmaps and disposes them.
 */
using RaldaVik.Data;
using RaldaVik.Engine;
using SkiaSharp;
using Xunit;

namespace RaldaVik.Tests;

public class EngineTests
{
    private static readonly FilmPreset Look = FilmPresets.GetOrDefault("usa_wc200");

    [Fact]
    public void DevelopChangesThePixelsAndLogsEveryStage()
    {
        using var photo = TestImages.Gradient(96, 64);
        var log = new List<DevelopStep>();
        // The fourth argument is true here. The clean-mode test passes false and gets a different
        // log.
        using var print = PhotoProcessor.ProcessPhoto(photo, Look, new AdjustmentState(), true,
            new StampSettings(DateEnabled: true, PresetEnabled: true), log.Add);

        Assert.Equal((photo.Width, photo.Height), (print.Width, print.Height));
        Assert.True(TestImages.Difference(photo, print) > 0);
        // The full analog log has ten stages in this fixed order, with both stamp parts enabled.
        Assert.Equal(new[] { "Film color", "Tone curve", "Skin & shadows", "Adjustments", "Sharpness",
                             "Halation", "Bloom", "Grain", "Vignette", "Stamp" },
                     log.Select(s => s.Label));
        Assert.Equal(DevelopStepState.Done, log.Single(s => s.Label == "Grain").State);
        // The Stamp entry joins the enabled parts with a middle dot.
        Assert.Equal("date · film name", log.Single(s => s.Label == "Stamp").Value);
    }

    [Fact]
    public void CleanModeReportsGrainAndGlowOff()
    {
        using var photo = TestImages.Gradient(32, 32);
        var log = new List<DevelopStep>();
        using var print = PhotoProcessor.ProcessPhoto(photo, Look, new AdjustmentState { Exposure = 0.5f }, false,
            new StampSettings(), log.Add);

        var grain = log.Single(s => s.Label == "Grain & glow");
        // With the flag false, grain and glow are logged as one Off entry. Grain, Halation and
        // Adjustments are not logged at all, while Exposure gets its own line with a sign and an
        // EV unit.
        Assert.Equal((DevelopStepState.Off, "off in Clean"), (grain.State, grain.Value));
        Assert.DoesNotContain(log, s => s.Label is "Grain" or "Halation" or "Adjustments");
        Assert.Equal("+0.5 EV", log.Single(s => s.Label == "Exposure").Value);
        // A default StampSettings turns the stamp off, and it is still logged, as Off, rather than
        // left out.
        Assert.Equal(DevelopStepState.Off, log.Single(s => s.Label == "Stamp").State);
    }

    [Fact]
    public void OriginalLookKeepsColourAsShot()
    {
        var log = new List<DevelopStep>();
        using var photo = TestImages.Gradient(16, 16);
        using var print = PhotoProcessor.ProcessPhoto(photo, FilmPresets.Original, new AdjustmentState(), true,
            new StampSettings(), log.Add);
        // With the Original look, the first entry reports Film color as off and "as shot", and no
        // Tone curve stage follows.
        Assert.Equal(DevelopStep.Off("Film color", "as shot"), log[0]);
        Assert.DoesNotContain(log, s => s.Label == "Tone curve");
    }

    [Fact]
    public void RaisingExposureBrightensANegativeLook()
    {
        var negative = FilmPresets.GetOrDefault("neg_true_color");
        using var photo = TestImages.Gradient(64, 48);
        // Renders the colour preview at one exposure and returns the frame's mean luma. Each call
        // gets a fresh frame, so the two measurements don't share pixels.
        float Mean(float exposure)
        {
            using var frame = new SKBitmap(photo.Info);
            PhotoProcessor.RenderColorPreview(photo, frame, negative, new AdjustmentState { Exposure = exposure });
            return PreviewRenderer.MeanLuma(frame);
        }
        // MeanLuma works on a 0..255 scale, so one stop more must raise the mean by more than 10
        // levels on this negative look.
        Assert.True(Mean(1f) > Mean(0f) + 10);
    }

    [Fact]
    public void DeepShadowsTakeATealLift()
    {
        using var bmp = new SKBitmap(new SKImageInfo(1, 1, SKColorType.Bgra8888, SKAlphaType.Premul));
        // A dark blue pixel (30, 30, 90) that goes through the LUT must come out with blue above
        // 90.
        bmp.SetPixel(0, 0, new SKColor(30, 30, 90));
        ColorScienceLut.ApplyInPlace(bmp);
        Assert.True(bmp.GetPixel(0, 0).Blue > 90);
    }

    [Fact]
    public async Task PreviewPresentsColourThenAnalog_AndANewerRequestReplacesOneNotStarted()
    {
        // Each presented frame is recorded as its look id, its analog flag and whether a histogram
        // came with it.
        var frames = new List<(string Id, bool Analog, bool Histogram)>();
        var firstShown = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var lastAnalog = new TaskCompletionSource();
        // The callback waits on release, so the first frame stays inside presentation while the
        // next two requests arrive.
        var renderer = new PreviewRenderer(async frame =>
        {
            lock (frames) frames.Add((frame.Request.Preset.Id, frame.IsAnalog, frame.Histogram != null));
            firstShown.TrySetResult();
            await release.Task;
            if (frame.IsAnalog && frame.Request.Preset.Id == "jpn_cv400") lastAnalog.TrySetResult();
        });
        using var bitmap = TestImages.Gradient(64, 48);
        // The source owns a copy of the bitmap and is released only after the renderer has
        // stopped.
        var source = new PhotoSource(bitmap.Copy(), 1f);
        PreviewRequest Request(string id) =>
            new(source, FilmPresets.GetOrDefault(id), new AdjustmentState(), AnalogMode: true, NeedHistogram: true);

        renderer.Submit(Request("usa_wc200"));
        // Waiting for the first frame makes sure the first request is already running before the
        // others are submitted.
        await firstShown.Task.WaitAsync(TimeSpan.FromSeconds(30));
        renderer.Submit(Request("usa_wc400"));   // queued behind the running render...
        renderer.Submit(Request("jpn_cv400"));   // ...and replaced before it starts
        // Releasing lets the waiting callbacks finish. The wait below ends once the analog frame
        // of jpn_cv400 has been presented.
        release.SetResult();
        await lastAnalog.Task.WaitAsync(TimeSpan.FromSeconds(30));
        renderer.Stop();

        // The first request presents only its colour frame, and usa_wc400 never appears. jpn_cv400
        // presents colour and then analog, each with a histogram.
        Assert.Equal(new[] { ("usa_wc200", false, true), ("jpn_cv400", false, true), ("jpn_cv400", true, true) }, frames);
        source.Release();
    }

    [Fact]
    public void MeanLumaMeasuresTheBrightnessTheHintComparesAgainst()
    {
        using var dark = new SKBitmap(new SKImageInfo(40, 30, SKColorType.Bgra8888, SKAlphaType.Premul));
        dark.Erase(new SKColor(20, 20, 20));
        using var bright = dark.Copy();
        bright.Erase(new SKColor(230, 230, 230));
        // Uniform fills must measure at their grey level to two decimal places.
        Assert.Equal(20f, PreviewRenderer.MeanLuma(dark), 2);
        Assert.Equal(230f, PreviewRenderer.MeanLuma(bright), 2);
    }

    [Fact]
    public void HistogramCountsEverySampledPixelPerChannel()
    {
        using var bmp = new SKBitmap(new SKImageInfo(20, 10, SKColorType.Bgra8888, SKAlphaType.Premul));
        bmp.Erase(new SKColor(200, 100, 50));
        var h = PhotoProcessor.ComputeHistogram(bmp);
        // A uniform 20×10 fill puts all 200 pixels into a single bin per channel.
        Assert.Equal((200, 200, 200), (h.R[200], h.G[100], h.B[50]));
        // The expected luma bin uses integer weights over 1000: (200·299 + 100·587 + 50·114) /
        // 1000 = 124200 / 1000 = 124.
        Assert.Equal(200, h.Luma[(200 * 299 + 100 * 587 + 50 * 114) / 1000]);
    }

    [Fact]
    public void RotateQuarterTurnsSwapTheSidesAndMoveTheCorner()
    {
        using var bmp = new SKBitmap(new SKImageInfo(4, 2, SKColorType.Bgra8888, SKAlphaType.Premul));
        bmp.Erase(SKColors.Black);
        bmp.SetPixel(0, 0, SKColors.Red);
        // The bitmap is 4×2 with a red top-left pixel. Turning it by 90 gives 2×4 with the red at
        // (1, 0), the top-right; turning it by -90 puts the red at (0, 3), the bottom-left.
        using var right = PhotoProcessor.RotateBitmap(bmp, 90);
        using var left = PhotoProcessor.RotateBitmap(bmp, -90);
        Assert.Equal((2, 4), (right.Width, right.Height));
        Assert.Equal(SKColors.Red, right.GetPixel(1, 0));
        Assert.Equal(SKColors.Red, left.GetPixel(0, 3));
    }

    [Fact]
    public void FaceCentredThumbnailKeepsTheFaceAboveCentreAndInsideTheFrame()
    {
        var face = new SKRect(2800, 900, 3200, 1400);
        // A 400×500 face near the top middle of a 6000×4000 frame, cropped for a 192×128
        // thumbnail, whose aspect is 1.5.
        var crop = FaceFocus.ThumbCrop(6000, 4000, 192, 128, face);
        Assert.Equal(1.5f, crop.Width / crop.Height, 3);
        // The crop must contain the face and put the face's centre above its own.
        Assert.True(crop.MidY > face.MidY && crop.Contains(face));

        // Here the crop is expected to press against the frame's right edge at 6000 and its top at
        // 0.
        var corner = FaceFocus.Around(6000, 4000, 1.5f, 3000, 5900, 100);
        Assert.Equal((6000f, 0f), (corner.Right, corner.Top));
        // In this case the whole 600×400 frame is expected back.
        var tooBig = FaceFocus.Around(600, 400, 1.5f, 900, 300, 200);
        Assert.Equal(new SKRect(0, 0, 600, 400), tooBig);
    }

    [Fact]
    public void PreviewDecodeCapsTheLongEdgeAndReportsTheFullSize()
    {
        string dir = TestImages.TempDir();
        string jpeg = Path.Combine(dir, "photo.jpg");
        using (var photo = TestImages.Gradient(400, 200))
        using (var data = photo.Encode(SKEncodedImageFormat.Jpeg, 90))
            File.WriteAllBytes(jpeg, data.ToArray());

        // A 400×200 JPEG decoded with a long-edge cap of 100 comes back at 100×50, while the out
        // parameters report the full size.
        using var preview = PhotoProcessor.LoadPreviewBitmap(jpeg, 100, out int w, out int h);
        Assert.Equal((100, 50), (preview!.Width, preview.Height));
        Assert.Equal((400, 200), (w, h));

        string broken = Path.Combine(dir, "broken.jpg");
        File.WriteAllText(broken, "not a photo");
        // A file that can't be decoded yields null and zero sizes rather than an exception.
        Assert.Null(PhotoProcessor.LoadPreviewBitmap(broken, 100, out w, out h));
        Assert.Equal((0, 0), (w, h));
    }

    [Fact]
    public async Task PngExportDecodesBackAtTheBitmapsSize()
    {
        using var print = TestImages.Gradient(48, 32);
        // The test doesn't create the out folder, so the export has to produce the path itself.
        string path = Path.Combine(TestImages.TempDir(), "out", "print.png");
        // PNG export is expected to return false, and that result is stored as metadata.
        bool metadata = await ExifExportService.SaveWithExifAsync(print, path, Look, new AdjustmentState(),
            new ExportOptions(Format: "PNG"));

        Assert.False(metadata);
        using var back = SKBitmap.Decode(path);
        Assert.Equal((48, 32), (back.Width, back.Height));
        // PNG is lossless, so an exact pixel match is expected.
        Assert.Equal(print.GetPixel(5, 5), back.GetPixel(5, 5));
    }
}
