/*
 * Renders live previews on one background loop where the newest request wins: Submit parks a
 * request in a single slot, releasing any older one not yet rendered, and LoopAsync takes and
 * renders it. A render presents the color pass first, then, when the analog look is wanted and
 * nothing newer arrives within a short settle delay, the analog pass, which aborts once a newer
 * request waits. Each request holds a PhotoSource reference from Submit until its render ends.
 */
using System.Threading.Tasks;
using SkiaSharp;

namespace RaldaVik.Engine;

public sealed record PreviewRequest(
    PhotoSource Source, Data.FilmPreset Preset, Data.AdjustmentState Adjustments,
    bool AnalogMode, bool NeedHistogram, bool CompareModes = false,
    IPortraitPass? Portrait = null)
{
    public bool WantsAnalog => (AnalogMode || CompareModes)
                               && PhotoProcessor.HasAnalogEffects(Preset);
}

/// <summary>
/// Brightening, set only for color frames, is the frame's mean luma minus the source's, on a 0 to
/// 255 scale.
/// </summary>
public sealed record PreviewFrame(
    PreviewRequest Request, SKBitmap Bitmap, bool IsAnalog, HistogramData? Histogram,
    float? Brightening = null);

public sealed class PreviewRenderer
{
    /// <summary>
    /// Lets a quick run of slider moves show color frames only, until the moves pause.
    /// </summary>
    private const int SettleDelayMs = 45;

    private readonly Func<PreviewFrame, Task> _present;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _signal = new(0);
    private PreviewRequest? _pending;
    private PreviewRequest? _lastColor;
    private SKBitmap? _frame;
    private volatile bool _hasPending;
    private volatile bool _stopped;
    private SKBitmap? _lumaSource;
    private float _lumaSourceValue;

    public PreviewRenderer(Func<PreviewFrame, Task> present)
    {
        _present = present;
        _ = Task.Run(LoopAsync);
    }

    public void Submit(PreviewRequest request)
    {
        if (_stopped) return;
        // Given back by the loop after rendering, or below if a newer request replaces this one
        // first.
        request.Source.AddRef();
        PreviewRequest? stale;
        lock (_lock)
        {
            stale = _pending;
            _pending = request;
            _hasPending = true;
            // A filled slot already has its wake-up issued, so a second one would only send the
            // loop around once more to find the slot empty.
            if (stale is null) _signal.Release();
        }
        stale?.Source.Release();
    }

    public void Stop()
    {
        _stopped = true;
        _signal.Release();
    }

    private async Task LoopAsync()
    {
        var signaled = false;
        while (true)
        {
            // Skips waiting when RenderAsync already consumed the signal for a newer request.
            if (!signaled) await _signal.WaitAsync().ConfigureAwait(false);
            signaled = false;
            if (_stopped)
            {
                // A request still pending gives its reference back, and the reused frame is freed.
                lock (_lock) { _pending?.Source.Release(); _pending = null; }
                _frame?.Dispose();
                return;
            }

            PreviewRequest? request;
            lock (_lock)
            {
                request = _pending;
                _pending = null;
                _hasPending = false;
            }
            if (request is null) continue;
            try { signaled = await RenderAsync(request).ConfigureAwait(false); }
            catch { }
            finally { request.Source.Release(); }
        }
    }

    /// <returns>true when a newer request waits.</returns>
    private async Task<bool> RenderAsync(PreviewRequest request)
    {
        var source = request.Source.Bitmap;
        // When only AnalogAmount changed, the color frame on screen still fits, so only the analog
        // pass is redone.
        if (OnlyAnalogAmountChanged(request)) 
        {
            _lastColor = request;
            using var adjusted = PhotoProcessor.RenderAnalogPreview(
                source, request.Preset, request.Adjustments, request.Source.PreviewScale,
                () => _stopped, request.Portrait);
            if (adjusted is not null)
                await PresentAsync(request, adjusted, true).ConfigureAwait(false);
            return false;
        }
        // Reused across renders and reallocated only on a size change; the presenter must be done
        // with it when its task completes, because the next color pass overwrites it.
        if (_frame is null || _frame.Width != source.Width || _frame.Height != source.Height)
        {
            _frame?.Dispose();
            _frame = new SKBitmap(new SKImageInfo(source.Width, source.Height,
                SKColorType.Bgra8888, SKAlphaType.Premul));
        }
        PhotoProcessor.RenderColorPreview(source, _frame, request.Preset, request.Adjustments, request.Portrait);
        await PresentAsync(request, _frame, false, 
            brightening: MeanLuma(_frame) - SourceLuma(source)).ConfigureAwait(false);
        _lastColor = request;
        if (!request.WantsAnalog) return false;

        if (await _signal.WaitAsync(SettleDelayMs).ConfigureAwait(false)) return true; // newer wins

        // Aborts once a newer request is pending or on Stop; a null result is not presented, and
        // the bitmap is disposed after presenting.
        using var analog = PhotoProcessor.RenderAnalogPreview(
            source, request.Preset, request.Adjustments, request.Source.PreviewScale,
            () => _hasPending || _stopped, request.Portrait);
        if (analog is not null)
            await PresentAsync(request, analog, true).ConfigureAwait(false);
        return false;
    }

    private bool OnlyAnalogAmountChanged(PreviewRequest request)
    {
        var last = _lastColor;
        // Copying request's Adjustments into last lets record equality compare every other field,
        // with Source as the same PhotoSource object; the adjustments then must differ only in
        // AnalogAmount.
        return last is not null && request.WantsAnalog
            && request == last with { Adjustments = request.Adjustments }
            && request.Adjustments.AnalogAmount != last.Adjustments.AnalogAmount
            && request.Adjustments.HasSameColor(last.Adjustments);
    }

    private Task PresentAsync(PreviewRequest request, SKBitmap frame, bool isAnalog,
        float? brightening = null)
    {
        // Example: in compare mode with AnalogMode off, the color frame gets a histogram but the
        // analog frame does not.
        bool wantsHisto = request.NeedHistogram && (!isAnalog || request.AnalogMode);
        return _present(new PreviewFrame(request, frame, isAnalog,
            wantsHisto ? PhotoProcessor.ComputeHistogram(frame) : null, brightening));
    }

    private float SourceLuma(SKBitmap source)
    {
        if (!ReferenceEquals(source, _lumaSource))
        {
            _lumaSourceValue = MeanLuma(source);
            _lumaSource = source;
        }
        return _lumaSourceValue;
    }

    internal static unsafe float MeanLuma(SKBitmap bmp) // BGRA8 → rec. 709 mean 0…255
    {
        byte* px = (byte*)bmp.GetPixels();
        if (px == null || bmp.Width == 0 || bmp.Height == 0) return 0;
        // Samples a grid with step max(1, long edge / 300): a 1200 × 800 bitmap uses step 4, so
        // 300 × 200 = 60,000 samples.
        int stride = Math.Max(1, Math.Max(bmp.Width, bmp.Height) / 300);
        double sum = 0;
        long n = 0;
        for (int y = 0; y < bmp.Height; y += stride)
        {
            byte* row = px + (long)y * bmp.RowBytes;
            for (int x = 0; x < bmp.Width; x += stride)
            {
                byte* p = row + x * 4;
                sum += 0.0722 * p[0] + 0.7152 * p[1] + 0.2126 * p[2];
                n++;
            }
        }
        return (float)(sum / n);
    }
}
