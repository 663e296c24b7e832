using System.Diagnostics;
using RaldaVik.Data;
using RaldaVik.Engine;
using SkiaSharp;

namespace RaldaVik.Portrait
{
    /// <summary>
    /// The whole on-device portrait toolkit, exposed as ONE engine pass.
    ///   Analyze(photo)  — find every face + build the skin masks and slim regions once per photo
    ///   Apply(target, …) — stamp those masks on the (possibly display-scaled) develop bitmap
    /// Skintone evening / Skin glow key off the skin mask; Face slim / Chin / Jawline drive the
    /// warp.
    /// </summary>
    public sealed class PortraitAnalysis : IPortraitPass
    {
        /// <summary>
        /// ModelDir and MinScore are read only when the shared detector is first created, so
        /// changing them later has no effect on it.
        /// </summary>
        public static string ModelDir { get; set; } =
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Models");
        public static float MinScore { get; set; } = 0.60f;

        static FaceEngine? _engine;
        static readonly object EngineGate = new();

        public IReadOnlyList<Face> Faces { get; }
        public IReadOnlyList<SkinRegion> Regions { get; }
        public IReadOnlyList<SlimRegion> Slims { get; }
        public int Width { get; }
        public int Height { get; }
        public double Milliseconds { get; }
        /// <summary>
        /// Regions and Slims are built separately, so the larger list gives the face count.
        /// </summary>
        public int FaceCount => Math.Max(Regions.Count, Slims.Count);

        PortraitAnalysis(IReadOnlyList<Face> faces, IReadOnlyList<SkinRegion> regions,
                         IReadOnlyList<SlimRegion> slims, int width, int height, double ms)
            => (Faces, Regions, Slims, Width, Height, Milliseconds) = (faces, regions, slims, width, height, ms);

        /// <summary>Detect every face and build the masks + slim regions once per loaded photo.</summary>
        public static PortraitAnalysis Analyze(SKBitmap photo, int maxEdge = 1600)
        {
            var sw = Stopwatch.StartNew();
            // Detection runs on a copy whose long edge is capped at maxEdge; the masks stay at
            // that resolution and Apply rescales them to the target's own geometry.
            float s = Math.Min(1f, (float)maxEdge / Math.Max(photo.Width, photo.Height));
            // For a 4000×3000 photo and the default 1600, s is 0.4 and work is 1600×1200; Max(1,
            // …) keeps tiny images from rounding to zero.
            SKBitmap work = s < 1f
                ? photo.Resize(new SKImageInfo(Math.Max(1, (int)MathF.Round(photo.Width * s)),
                                               Math.Max(1, (int)MathF.Round(photo.Height * s)),
                                               SKColorType.Bgra8888, SKAlphaType.Premul),
                               new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                : photo;
            try
            {
                List<Face> faces;
                // The detector is shared across calls, so detection runs under the same lock that
                // guards its creation.
                lock (EngineGate)
                {
                    // One detector for the app's lifetime.
                    if (_engine == null)
                        _engine = new FaceEngine(ModelDir) { MinScore = MinScore };
                    faces = _engine.Find(work);
                }
                var regions = SkinRetouch.BuildRegions(work, faces);
                var slims = FaceSlim.Build(work, faces);
                // Width and Height record the detection resolution, not the photo's, because Apply
                // scales from them.
                return new PortraitAnalysis(faces, regions, slims, work.Width, work.Height, sw.Elapsed.TotalMilliseconds);
            }
            finally
            {
                // Only the resized copy is owned here; the caller's photo stays alive.
                if (!ReferenceEquals(work, photo)) work.Dispose();
            }
        }

        /// <summary>Render the enabled skin + slim work onto <paramref name="target"/> (the downscaled develop bitmap).</summary>
        public bool Apply(SKBitmap target, AdjustmentState adj, Action<DevelopStep>? report)
        {
            float even = Math.Clamp(adj.EvenSkin, 0f, 1f);
            float glow = Math.Clamp(adj.SkinGlow, 0f, 1f);
            float slim = Math.Clamp(adj.FaceSlim, 0f, 1f);
            float chin = Math.Clamp(adj.Chin, 0f, 1f);
            float jaw = Math.Clamp(adj.Jawline, 0f, 1f);
            bool slimWork = slim >= 0.005f || chin >= 0.005f || jaw >= 0.005f;
            // With nothing enabled, return without reporting, unlike the no-face case below.
            if (even < 0.005f && glow < 0.005f && !slimWork) return false;

            if (FaceCount == 0)
            {
                report?.Invoke(DevelopStep.Off("Portrait", "no faces"));
                return false;
            }

            // Only the width sets the factor, so target must keep the photo's aspect ratio; 800 px
            // against 1600 gives 0.5.
            float scale = target.Width / (float)Width;
            // Skin work runs before the warp so its masks, built on unwarped geometry, still line
            // up.
            if (even >= 0.005f || glow >= 0.005f)
                foreach (var region in Regions)
                    SkinRetouch.Retouch(target, region, scale, even, glow);
            if (slimWork)
                foreach (var slm in Slims)
                    FaceSlim.Apply(target, slm, scale, slim, chin, jaw);

            // The report reads like "2 faces · even 40 · slim 25".
            var parts = new List<string> { $"{FaceCount} face{(FaceCount == 1 ? "" : "s")}" };
            if (even >= 0.005f) parts.Add($"even {even * 100:0}");
            if (glow >= 0.005f) parts.Add($"glow {glow * 100:0}");
            if (slim >= 0.005f) parts.Add($"slim {slim * 100:0}");
            if (chin >= 0.005f) parts.Add($"chin {chin * 100:0}");
            if (jaw >= 0.005f) parts.Add($"jaw {jaw * 100:0}");
            report?.Invoke(new DevelopStep("Portrait", string.Join(" · ", parts), DevelopStepState.Done));
            return true;
        }
    }
}
