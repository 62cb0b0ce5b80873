/*
 * Runs registered pixel effects on a fixed 96×64 image of packed ARGB ints and checks properties
 * of what they write. Picture builds the same image on every call from a seeded Random, Run looks
 * an effect up by name and fills a fresh buffer, and LocalVariance scores how much neighbouring
 * pixels differ. The tests check that adjustment defaults leave pixels nearly unchanged, exact
 * Invert results, the output values of Threshold and Posterize, that blurs lower contrast along
 * each axis, and that every effect changes enough pixels.
 */
using System;
using System.Collections.Generic;
using Dratazo.Pixel;
using Xunit;

namespace Dratazo.Tests.Pixel
{
    public class EffectsTests
    {
        const int W = 96, H = 64;

        /// <summary>
        /// Alpha goes into the top byte, so any alpha of 128 or more gives a negative int; for
        /// example, Pack(255, 10, 20, 30) is 0xFF0A141E.
        /// </summary>
        static int Pack(int a, int r, int g, int b) { return a << 24 | r << 16 | g << 8 | b; }
        /// <summary>
        /// The cast to uint makes the shift fill with zeros; a signed shift of an alpha-255 pixel
        /// would return -1 instead of 255.
        /// </summary>
        static int A(int p) { return (int)((uint)p >> 24); }
        static int R(int p) { return (p >> 16) & 255; }
        static int G(int p) { return (p >> 8) & 255; }
        static int B(int p) { return p & 255; }

        /// <summary>Opaque ramps with a checkerboard and fixed noise, so there are edges to blur.</summary>
        static int[] Picture()
        {
            // Seed 7 makes every call yield identical pixels, so comparing two runs or source
            // against output is repeatable.
            var rnd = new Random(7);
            int[] px = new int[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int n = rnd.Next(40);
                    // Blue is 128 ± 50 plus n/2 (0 to 19), so it stays within 78 to 197 without
                    // clamping; red can reach 197 + 39 = 236, which Min still caps at 255.
                    int check = (x / 8 + y / 8) % 2 == 0 ? 50 : -50;
                    px[y * W + x] = Pack(255, Math.Min(255, x * 200 / W + n), y * 255 / H, 128 + check + n / 2);
                }
            return px;
        }

        static int[] Run(string name, int[] src, params double[] v)
        {
            int[] dst = new int[src.Length];
            Effects.Find(name).Fn(src, dst, W, H, v);
            return dst;
        }

        /// <summary>Mean squared difference between neighbours one step apart along (dx, dy): what a blur must lower.</summary>
        static double LocalVariance(int[] px, int dx, int dy)
        {
            double s = 0;
            for (int y = dy; y < H; y++)
                for (int x = dx; x < W; x++)
                {
                    int a = px[y * W + x], b = px[(y - dy) * W + x - dx];
                    // Only green and blue are summed; for black against white the difference is
                    // 255 + 255 = 510, squared 260100.
                    double d = G(a) - G(b) + B(a) - B(b);
                    s += d * d;
                }
            // The divisor is the number of pairs compared; for dx = 1, dy = 0 that is 95 × 64.
            return s / ((W - dx) * (H - dy));
        }

        [Theory]
        [InlineData("Brightness / Contrast")]
        [InlineData("Hue / Saturation")]
        [InlineData("Levels")]
        [InlineData("Curves")]
        [InlineData("Exposure")]
        public void AdjustmentDefaultsLeaveTheImageAsItIs(string name)
        {
            int[] src = Picture();
            // The summed R, G and B difference may be up to 3 per pixel, leaving room for rounding
            // in each channel.
            int[] dst = Run(name, src, Effects.Find(name).Defaults());
            for (int i = 0; i < src.Length; i++)
                Assert.True(Math.Abs(R(src[i]) - R(dst[i])) + Math.Abs(G(src[i]) - G(dst[i])) + Math.Abs(B(src[i]) - B(dst[i])) <= 3, name + " moved pixel " + i);
        }

        [Fact]
        public void InvertFlipsEveryChannelButAlpha()
        {
            Assert.Equal(Pack(255, 245, 235, 225), Run("Invert", new[] { Pack(255, 10, 20, 30) })[0]);
            // Alpha 90 is kept, while each colour becomes 255 minus itself: 100 gives 155, 255
            // gives 0, 0 gives 255.
            Assert.Equal(Pack(90, 155, 0, 255), Run("Invert", new[] { Pack(90, 100, 255, 0) })[0]);
        }

        [Fact]
        public void ThresholdGivesOnlyBlackAndWhite()
        {
            var seen = new HashSet<int>();
            foreach (int p in Run("Threshold", Picture(), 128)) seen.Add(p);
            // Set equality needs both black and white to appear and nothing else to.
            Assert.Equal(new HashSet<int> { Pack(255, 0, 0, 0), Pack(255, 255, 255, 255) }, seen);
        }

        [Fact]
        public void PosterizeKeepsAtMostThatManyLevelsPerChannel()
        {
            var levels = new HashSet<int>();
            foreach (int p in Run("Posterize", Picture(), 4)) { levels.Add(R(p)); levels.Add(G(p)); levels.Add(B(p)); }
            // Four levels are 255 × k / 3 for k = 0 to 3.
            Assert.True(levels.IsSubsetOf(new[] { 0, 85, 170, 255 }), string.Join(",", levels));
        }

        [Fact]
        public void BlursLowerLocalContrastAcrossRowsAndDownColumns()
        {
            // Stripes one pixel wide, standing and lying, so each pass is seen on its own.
            int[] standing = new int[W * H], lying = new int[W * H];
            for (int i = 0; i < W * H; i++)
            {
                // Even columns are white and odd ones black, so every horizontal neighbour pair
                // scores 260100 and every vertical pair 0.
                standing[i] = i % W % 2 == 0 ? Pack(255, 255, 255, 255) : Pack(255, 0, 0, 0);
                lying[i] = i / W % 2 == 0 ? Pack(255, 255, 255, 255) : Pack(255, 0, 0, 0);
            }
            foreach (string name in new[] { "Gaussian blur", "Box blur" })
            {
                // With a value of 5, each blur must cut the score along the striped axis by at
                // least a fifth.
                Assert.True(LocalVariance(Run(name, standing, 5), 1, 0) < LocalVariance(standing, 1, 0) * 0.8, name + " across rows");
                Assert.True(LocalVariance(Run(name, lying, 5), 0, 1) < LocalVariance(lying, 0, 1) * 0.8, name + " down columns");
            }
        }

        [Fact]
        public void EveryEffectChangesTheImageAndAllButBlursAndPixelateKeepAlpha()
        {
            int[] src = Picture();
            // One half-transparent pixel makes the alpha check cover a value other than 255.
            src[5 * W + 5] = Pack(100, 10, 200, 30);
            foreach (Effect fx in Effects.All)
            {
                double[] v = fx.Defaults();
                // The adjustments do nothing at their defaults, so each is moved off them.
                for (int i = 0; i < v.Length; i++) if (fx.Group == "adjust" && fx.Name != "Threshold" && fx.Name != "Posterize") v[i] = v[i] + (fx.Max[i] - v[i]) / 3;
                int[] dst = new int[src.Length];
                fx.Fn(src, dst, W, H, v);
                int changed = 0;
                for (int i = 0; i < src.Length; i++) if (dst[i] != src[i]) changed++;
                // 6144 / 20 is 307 in integer division, so at least 308 pixels must differ.
                Assert.True(changed > src.Length / 20, fx.Name + " changed " + changed + " pixels");
                // These three skip the alpha check.
                if (fx.Name == "Gaussian blur" || fx.Name == "Box blur" || fx.Name == "Pixelate") continue;
                for (int i = 0; i < src.Length; i++) Assert.True(A(dst[i]) == A(src[i]), fx.Name + " changed the alpha of pixel " + i);
            }
        }

        [Fact]
        public void NoiseRepeatsFromItsFixedSeed()
        {
            int[] src = Picture();
            // The two outputs must match element by element for the same source and amount.
            Assert.Equal(Run("Add noise", src, 20), Run("Add noise", src, 20));
        }
    }
}
