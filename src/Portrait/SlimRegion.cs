/*
 * Mutable bag of public fields with no behavior: an integer rectangle, paired displacement arrays,
 * grid size and step, scalar factors, and an optional Face.
 */
using SkiaSharp;

namespace RaldaVik.Portrait;

public sealed class SlimRegion
{
    public SKRectI Rect;
    public float[] Dx = Array.Empty<float>(), Dy = Array.Empty<float>();
    public int Step, GridW, GridH;
    public float Strength;
    public float LineRiskLeft, LineRiskRight, LineRiskChin, LineRiskJaw, Clutter, ShapeGain, JawBias;
    public float[] ChinDx = Array.Empty<float>(), ChinDy = Array.Empty<float>(), JawDx = Array.Empty<float>(), JawDy = Array.Empty<float>();
    public Face? Face;
}
