using RaldaVik.Data;
using SkiaSharp;

namespace RaldaVik.Engine;

/// <summary>
/// A retouch pass that paints onto a developed bitmap. Returns true when it changed the bitmap;
/// report receives its log line when given.
/// </summary>
public interface IPortraitPass
{
    bool Apply(SKBitmap target, AdjustmentState adj, Action<DevelopStep>? report);
}
