using SkiaSharp;

namespace RaldaVik.Portrait
{
    /// <summary>One face's skin work on a detection-resolution photo: the face-shaped evening mask,
    /// eye masks, chin/nose sheen masks, and cheek masks (all float[w*h] in 0..1).</summary>
    public sealed class SkinRegion
    {
        /// <summary>
        /// Rect and the masks are in detection-resolution pixels; Apply rescales them to the
        /// target.
        /// </summary>
        public SKRectI Rect;
        public float[] Mask = Array.Empty<float>();
        public float[] UnderEye = Array.Empty<float>();
        public float[] Sheen = Array.Empty<float>();
        public float[] Cheeks = Array.Empty<float>();
        public float Eye;
        public float Strength;
        public Face? Face;
    }
}
