/*
 * Counts per-channel and luma values of a BGRA32 buffer in one pass and records how often any
 * channel sits at 0 or 255. Percentile then walks the luma counts.
 */
using System;

namespace Dratazo.Lens
{
    // Single-pass scene statistics.
    public class Histogram
    {
        public int[] R = new int[256], G = new int[256], B = new int[256], L = new int[256];
        public int Total;
        public double ClipLow, ClipHigh; // fraction of samples at the clip points

        public static Histogram Of(PixelBuffer b)
        {
            var h = new Histogram();
            var px = b.Px;
            // Subsample big frames.
            int step = 1;
            int area = b.W * b.H;
            // Above 800,000 pixels, only every other pixel of the flat array is sampled, so Total
            // is about half the pixel count.
            if (area > 800000) step = 2;

            int lo = 0, hi = 0;
            for (int i = 0; i < px.Length; i += 4 * step)
            {
                int b8 = px[i], g8 = px[i + 1], r8 = px[i + 2];
                h.B[b8]++; h.G[g8]++; h.R[r8]++;
                // The weights sum to 256, so the shift keeps luma within 0..255. For example,
                // white gives 255*256>>8 = 255.
                h.L[(r8 * 54 + g8 * 183 + b8 * 19) >> 8]++;
                if (r8 == 0 || g8 == 0 || b8 == 0) lo++;
                if (r8 == 255 || g8 == 255 || b8 == 255) hi++;
                h.Total++;
            }
            h.ClipLow = h.Total == 0 ? 0 : (double)lo / h.Total;
            h.ClipHigh = h.Total == 0 ? 0 : (double)hi / h.Total;
            return h;
        }

        public double Percentile(double frac)
        {
            // Returns the first luma bin whose running count reaches Total*frac, scaled to 0..1. A
            // frac of 0 or an empty histogram yields 0.
            long need = (long)(Total * frac), sum = 0;
            for (int i = 0; i < 256; i++)
            {
                sum += L[i];
                if (sum >= need) return i / 255.0;
            }
            return 1.0;
        }
    }
}
