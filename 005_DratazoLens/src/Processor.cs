/*
 * Develops an image stored as four bytes per pixel in blue, green, red, alpha order, in two
 * phases: geometry remaps pixel coordinates to reorient, rotate, flip, straighten and crop, then
 * develop runs per-pixel tone and colour work plus optional whole-image float passes. Render
 * chains Geometry into Develop, and Geometry feeds Orient's result into StraightenCrop, so pixel
 * work for a frame follows that order. The lookup tables filled once by the static constructor are
 * read, never written, by the parallel loops. Develop's noise and detail passes use BoxBlur, and
 * AutoTone writes slider values into the settings object that Develop reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Dratazo.Lens
{
    /// <summary>
    /// The developing core: geometry (orient/rotate/straighten/crop), then the develop pipeline:
    /// linear-light exposure/white balance, tone, HSL, colour, noise, detail and vignette,
    /// computed on float values with lookup tables so it stays fast in pure .NET.
    /// The export re-runs the identical transform at full resolution, so what you see IS what you get.
    /// </summary>
    public static class Processor
    {
        // sRGB decode LUT: byte -> linear [0..1]
        static readonly float[] ToLinear = new float[256];
        /// <summary>
        /// Plain byte/255 values with no sRGB decode, used when no linear-light stage is needed so
        /// encoded values pass through unchanged.
        /// </summary>
        static readonly float[] ByteF = new float[256];
        // sRGB encode (linear -> sqrt index, 4096 steps + lerp), stored as float for sqrt-indexing
        static readonly float[] EncodeSqrt = new float[4097];

        /// <summary>
        /// Runs once before first use, so every parallel loop reads finished tables.
        /// </summary>
        static Processor()
        {
            for (int i = 0; i < 256; i++)
            {
                double c = i / 255.0;
                ByteF[i] = (float)c;
                // Standard sRGB decode, for example byte 128 gives about 0.216 linear.
                ToLinear[i] = (float)(c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4));
            }
            for (int s = 0; s <= 4096; s++)
            {
                double v = s / 4096.0;
                // Entries are spaced evenly in the square root of linear light, giving dark tones,
                // where the sRGB curve is steepest, more entries; squaring recovers the linear
                // value, for example s=2048 gives e=0.25 and an encoded value of about 0.537.
                double e = v * v;
                EncodeSqrt[s] = (float)(e <= 0.0031308 ? e * 12.92 : 1.055 * Math.Pow(e, 1 / 2.4) - 0.055);
            }
        }

        /// <summary>
        /// Double-precision versions of the same two formulas, used by AutoTone.
        /// </summary>
        public static double SrgbToLinear(double v) { return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        public static double LinearToSrgb(double l) { return l <= 0.0031308 ? l * 12.92 : 1.055 * Math.Pow(l, 1 / 2.4) - 0.055; }

        // linear -> encoded value; lin is in [0,1]; extreme values blown (no wrap)
        static float Encode(float lin)
        {
            // Clamping here means channels pushed past 1 by exposure or white balance saturate at
            // white rather than wrap.
            if (lin <= 0) return 0;
            if (lin >= 1) return 1;
            // Index is sqrt(lin)×4096, so lin=0.25 lands exactly on entry 2048.
            float p = (float)Math.Sqrt(lin) * 4096f;
            int i = (int)p;
            // Guards float rounding where the square root of a value just under 1 reaches 4096,
            // which would make i+1 read past the table.
            if (i >= 4096) return EncodeSqrt[4096];
            float f = p - i;
            return EncodeSqrt[i] + (EncodeSqrt[i + 1] - EncodeSqrt[i]) * f;
        }

        // ---------- GEOMETRY ----------

        /// <summary>Apply EXIF orientation + the user's 90° rotation + flips, producing a new oriented image.</summary>
        public static PixelBuffer Orient(PixelBuffer src, int exifOrientation, int rot, bool flipH, bool flipV)
        {
            // Build operation list semantically, then map coordinates back from output to source.
            List<int> ops = new List<int>();   // 0=rot90cw, 1=flipH, 2=flipV
            // Maps EXIF orientation codes to clockwise quarter turns and flips; code 1 and any
            // unlisted value add nothing.
            switch (exifOrientation)
            {
                case 2: ops.Add(1); break;
                case 3: ops.Add(0); ops.Add(0); break;
                case 4: ops.Add(2); break;
                case 5: ops.Add(0); ops.Add(1); break;
                case 6: ops.Add(0); break;
                case 7: ops.Add(0); ops.Add(2); break;
                case 8: ops.Add(0); ops.Add(0); ops.Add(0); break;
            }
            // Normalises the user rotation into 0..3 quarter turns even when negative, so rot=-1
            // adds three clockwise turns.
            for (int i = 0; i < ((rot % 4) + 4) % 4; i++) ops.Add(0);
            if (flipH) ops.Add(1);
            if (flipV) ops.Add(2);
            // With no operations the same buffer instance is returned, not a copy.
            if (ops.Count == 0) return src;

            // Precompute sizes after each op
            int[] ws = new int[ops.Count + 1], hs = new int[ops.Count + 1];
            ws[0] = src.W; hs[0] = src.H;
            for (int i = 0; i < ops.Count; i++)
            {
                // Each quarter turn swaps width and height, so 4000×3000 becomes 3000×4000 after
                // one turn.
                if (ops[i] == 0) { ws[i + 1] = hs[i]; hs[i + 1] = ws[i]; }
                else { ws[i + 1] = ws[i]; hs[i + 1] = hs[i]; }
            }
            int ow = ws[ops.Count], oh = hs[ops.Count];

            // map an output coordinate through the inverse chain
            Func<int, int, int[]> map = (x, y) =>
            {
                // Undoes the operations last-first: a rotation uses the height before it, a flip
                // uses the size after it.
                for (int i = ops.Count - 1; i >= 0; i--)
                {
                    int hBefore = hs[i];
                    if (ops[i] == 0) // rot90 cw: out(x,y) = src(y, Hb-1-x)
                    {
                        int nx = y, ny = hBefore - 1 - x;
                        x = nx; y = ny;
                    }
                    else if (ops[i] == 1) x = ws[i + 1] - 1 - x;
                    else y = hs[i + 1] - 1 - y;
                }
                return new[] { x, y };
            };
            // linearise: source coordinate is affine in output coordinate -> compute origin + steps once
            int[] o00 = map(0, 0), o10 = map(1, 0), o01 = map(0, 1);
            // Since the mapping is affine, three mapped points give per-column and per-row steps;
            // for one quarter turn on a 3000-high source, map(0,0)=(0,2999), map(1,0)=(0,2998),
            // map(0,1)=(1,2999), so ax=0, ay=-1, bx=1, by=0.
            int ax = o10[0] - o00[0], ay = o10[1] - o00[1], bx = o01[0] - o00[0], by = o01[1] - o00[1];
            var o = new PixelBuffer(ow, oh);
            byte[] s = src.Px, d = o.Px;
            int sw = src.W;
            // Rows write disjoint output ranges and only read the source, so they run in parallel.
            Parallel.For(0, oh, y =>
            {
                int sx = o00[0] + bx * y, sy = o00[1] + by * y;
                int di = y * ow * 4;
                for (int x = 0; x < ow; x++)
                {
                    int si = (sy * sw + sx) * 4;
                    // Alpha is always written as 255.
                    d[di] = s[si]; d[di + 1] = s[si + 1]; d[di + 2] = s[si + 2]; d[di + 3] = 255;
                    di += 4; sx += ax; sy += ay;
                }
            });
            return o;
        }

        /// <summary>How much the oriented image must be scaled so that straightening never shows empty corners.</summary>
        public static double StraightenScale(double w, double h, double angleDeg)
        {
            // Scale needed for the rotated frame to still cover the output, for example 4000×3000
            // at 5° gives sx≈1.062 and sy≈1.112, so 1.112 is returned.
            double a = Math.Abs(angleDeg) * Math.PI / 180.0, c = Math.Cos(a), sn = Math.Sin(a);
            double sx = (w * c + h * sn) / w;
            double sy = (w * sn + h * c) / h;
            return Math.Max(sx, sy);
        }

        /// <summary>Straighten by rotating the sample grid, then crop to the normalised rect.</summary>
        public static PixelBuffer StraightenCrop(PixelBuffer src, DevelopSettings st, bool crop)
        {
            // With crop off the whole frame is kept, but straightening still applies.
            double cl = crop ? st.CropL : 0, ct = crop ? st.CropT : 0, cr = crop ? st.CropR : 1, cb = crop ? st.CropB : 1;
            // Right and bottom are forced at least 0.001 beyond left and top, so the crop never
            // has zero size.
            cl = Clamp(cl, 0, 1); cr = Clamp(cr, cl + 0.001, 1); ct = Clamp(ct, 0, 1); cb = Clamp(cb, ct + 0.001, 1);
            int W = src.W, H = src.H;
            int x0 = (int)Math.Round(cl * W), y0 = (int)Math.Round(ct * H);
            // For example W=4000 with CropL=0.1 and CropR=0.6 gives x0=400 and ow=2000; the next
            // lines trim any rounding overrun past the edge.
            int ow = Math.Max(1, (int)Math.Round((cr - cl) * W)), oh = Math.Max(1, (int)Math.Round((cb - ct) * H));
            if (x0 + ow > W) ow = W - x0;
            if (y0 + oh > H) oh = H - y0;
            ow = Math.Max(1, ow); oh = Math.Max(1, oh);

            bool straighten = Math.Abs(st.Angle) > 0.001;
            // Returns the source instance itself when nothing changes.
            if (!straighten && x0 == 0 && y0 == 0 && ow == W && oh == H) return src;

            PixelBuffer o = new PixelBuffer(ow, oh);
            byte[] s = src.Px, d = o.Px;

            if (!straighten)
            {
                for (int y = 0; y < oh; y++)
                    Buffer.BlockCopy(s, ((y0 + y) * W + x0) * 4, d, (y * ow) * 4, ow * 4);
                return o;
            }

            double sc = StraightenScale(W, H, st.Angle);
            double a = -st.Angle * Math.PI / 180.0; // rotate sampling grid by +angle to keep horizon level
            // Dividing by the scale shortens the sampling step, zooming in about the centre so
            // rotated samples stay inside the source.
            double ca = Math.Cos(a) / sc, sa = Math.Sin(a) / sc;
            double cx = W / 2.0, cy = H / 2.0;
            Parallel.For(0, oh, y =>
            {
                int di = y * ow * 4;
                // Adding 0.5 works on pixel centres, and subtracting 0.5 afterwards converts back
                // to sample indexes, so rotation is about the true image centre.
                double ydc = (y0 + y + 0.5) - cy;
                for (int x = 0; x < ow; x++)
                {
                    double xdc = (x0 + x + 0.5) - cx;
                    double sxv = xdc * ca - ydc * sa + cx - 0.5;
                    double syv = xdc * sa + ydc * ca + cy - 0.5;
                    Bilinear(s, W, H, sxv, syv, d, di);
                    di += 4;
                }
            });
            return o;
        }

        static void Bilinear(byte[] s, int w, int h, double x, double y, byte[] d, int di)
        {
            // Coordinates are clamped to the edge, so samples outside repeat the border pixel.
            if (x < 0) x = 0; if (y < 0) y = 0;
            if (x > w - 1) x = w - 1; if (y > h - 1) y = h - 1;
            int x0 = (int)x, y0 = (int)y;
            // Fractions are quantised to 1/256 for integer weights.
            int fx = (int)((x - x0) * 256), fy = (int)((y - y0) * 256);
            int x1 = x0 < w - 1 ? x0 + 1 : x0, y1 = y0 < h - 1 ? y0 + 1 : y0;
            int p00 = (y0 * w + x0) * 4, p10 = (y0 * w + x1) * 4, p01 = (y1 * w + x0) * 4, p11 = (y1 * w + x1) * 4;
            int w00 = (256 - fx) * (256 - fy), w10 = fx * (256 - fy), w01 = (256 - fx) * fy, w11 = fx * fy;
            // The four weights always sum to 65536, so adding 32768 before shifting by 16 rounds
            // to nearest; for fx=64, fy=0 the weights are 49152 and 16384, a 3:1 mix.
            d[di] = (byte)((s[p00] * w00 + s[p10] * w10 + s[p01] * w01 + s[p11] * w11 + 32768) >> 16);
            d[di + 1] = (byte)((s[p00 + 1] * w00 + s[p10 + 1] * w10 + s[p01 + 1] * w01 + s[p11 + 1] * w11 + 32768) >> 16);
            d[di + 2] = (byte)((s[p00 + 2] * w00 + s[p10 + 2] * w10 + s[p01 + 2] * w01 + s[p11 + 2] * w11 + 32768) >> 16);
            d[di + 3] = 255;
        }

        // ---------- DEVELOP ----------

        /// <summary>Geometry (orient/rot/flip/straighten/crop) then develop. The single code path used by both render and export.</summary>
        public static PixelBuffer Render(PixelBuffer src, DevelopSettings s, bool crop)
        {
            // Geometry always runs before Develop, so develop passes such as vignette and blur
            // radii see the cropped, straightened size.
            var geo = Geometry(src, s, crop);
            return Develop(geo, s);
        }

        public static PixelBuffer Geometry(PixelBuffer oriented, DevelopSettings s, bool crop)
        {
            // Orientation code 1 adds no EXIF step, so the input must already be EXIF-oriented;
            // only the user rotation and flips are applied here.
            var r = Orient(oriented, 1, s.Rot, s.FlipH, s.FlipV);
            return StraightenCrop(r, s, crop);
        }

        /// <summary>Monotone cubic (Fritsch–Carlson) curve through the control points, sampled to n values in [0,1].</summary>
        public static double[] CurveTable(List<Point> pts, int n)
        {
            double[] table = new double[n];
            // Sorting a copy leaves the caller's point list in its order.
            var p = new List<Point>(pts);
            p.Sort((a, b) => a.X.CompareTo(b.X));
            // An empty list becomes a single point at (0,0), which the next lines extend into a
            // flat curve at 0.
            if (p.Count == 0) p.Add(new Point(0, 0));
            // Missing endpoints are added flat at the nearest point's height, so the curve is
            // constant outside the given points.
            if (p[0].X > 0) p.Insert(0, new Point(0, p[0].Y));
            if (p[p.Count - 1].X < 1) p.Add(new Point(1, p[p.Count - 1].Y));
            int cnt = p.Count;
            double[] dx = new double[cnt - 1], slope = new double[cnt - 1], tan = new double[cnt];
            for (int i = 0; i < cnt - 1; i++)
            {
                // A floor of 1e-6 keeps duplicate X values from dividing by zero.
                dx[i] = Math.Max(1e-6, p[i + 1].X - p[i].X);
                slope[i] = (p[i + 1].Y - p[i].Y) / dx[i];
            }
            tan[0] = slope[0]; tan[cnt - 1] = slope[cnt - 2];
            // A tangent is zero where the neighbouring slopes change sign or one is flat, so peaks
            // and valleys do not overshoot.
            for (int i = 1; i < cnt - 1; i++) tan[i] = slope[i - 1] * slope[i] <= 0 ? 0 : (slope[i - 1] + slope[i]) / 2;
            // limit tangents so each segment stays monotone
            for (int i = 0; i < cnt - 1; i++)
            {
                if (slope[i] == 0) { tan[i] = 0; tan[i + 1] = 0; continue; }
                double al = tan[i] / slope[i], be = tan[i + 1] / slope[i], mag = al * al + be * be;
                // Tangent pairs outside the circle of radius 3 are scaled back onto it, which
                // keeps each Hermite segment monotone.
                if (mag > 9)
                {
                    double k = 3 / Math.Sqrt(mag);
                    tan[i] = k * al * slope[i]; tan[i + 1] = k * be * slope[i];
                }
            }
            int seg = 0;
            for (int j = 0; j < n; j++)
            {
                // Dividing by n-1 puts the first sample at x=0 and the last exactly at x=1.
                double x = (double)j / (n - 1);
                while (seg < cnt - 2 && x > p[seg + 1].X) seg++;
                double hgt = dx[seg];
                double t = Clamp((x - p[seg].X) / hgt, 0, 1);
                double t2 = t * t, t3 = t2 * t;
                double h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                // Cubic Hermite blend of the segment's endpoint values and scaled tangents,
                // clamped to 0..1.
                table[j] = Clamp(h00 * p[seg].Y + h10 * hgt * tan[seg] + h01 * p[seg + 1].Y + h11 * hgt * tan[seg + 1], 0, 1);
            }
            return table;
        }

        /// <summary>Blacks/whites, shadows/highlights, contrast and the point curve as one encoded -> encoded table of 4097 entries.</summary>
        public static float[] ToneTable(DevelopSettings s)
        {
            // A linear curve skips the table so only the slider maths apply.
            double[] curve = s.CurveIsLinear ? null : CurveTable(s.Curve, 4096);
            float[] t = new float[4097];
            // Blacks=-50 gives bp=0.06 and Whites=+50 gives wp=0.925, so input 0.5 becomes
            // (0.5-0.06)/0.865≈0.509 after the levels stretch.
            double bp = -s.Blacks / 100.0 * 0.12, wp = 1 - s.Whites / 100.0 * 0.15;
            double sh = s.Shadows / 100.0, hl = s.Highlights / 100.0, con = s.Contrast / 100.0;
            double prev = -1;
            for (int i = 0; i <= 4096; i++)
            {
                double v = Clamp((i / 4096.0 - bp) / (wp - bp), 0, 1);
                // Both weights peak at exactly 1: the shadow weight at v=1/3 and the highlight
                // weight at v=2/3, so Shadows=100 adds at most 0.2 there.
                double shW = v * (1 - v) * (1 - v) * 6.75, hlW = v * v * (1 - v) * 6.75;
                double tv = v + 0.2 * sh * shW + 0.2 * hl * hlW;
                if (hl < 0 && v > 0.6) tv += 0.08 * hl * (v - 0.6) / 0.4 * (1 - v) * 4;   // extra pull on the brightest tones
                tv = Clamp(tv, 0, 1);
                double c;
                // Positive contrast blends toward a smoothstep S-curve, while negative contrast
                // flattens the slope about 0.5, to 0.45 at Contrast=-100.
                if (con >= 0)
                {
                    double sc = tv * tv * (3 - 2 * tv);
                    c = tv + con * (sc - tv);
                }
                else c = 0.5 + (tv - 0.5) * (1 + con * 0.55);
                c = Clamp(c, 0, 1);
                if (curve != null)
                {
                    // The curve has 4096 samples, so the value is scaled by 4095 and interpolated
                    // between neighbours.
                    double p = c * 4095;
                    int k = (int)p;
                    double f = p - k;
                    c = k >= 4095 ? curve[4095] : curve[k] + (curve[k + 1] - curve[k]) * f;
                }
                if (c < prev) c = prev;   // keep the table monotone
                prev = c;
                t[i] = (float)c;
            }
            return t;
        }

        static bool ToneIsIdentity(DevelopSettings s)
        {
            // True only when every tone slider is zero and the curve is linear, letting Develop
            // skip building and applying the table.
            return s.Blacks == 0 && s.Whites == 0 && s.Shadows == 0 && s.Highlights == 0 && s.Contrast == 0 && s.CurveIsLinear;
        }

        /// <summary>Apply the full develop pipeline to an already-geometry image. Tone runs in sRGB-encoded space,
        /// exactly like Lightroom's classic slider pipeline (contrast/curve/blacks are sRGB-space operations).</summary>
        public static PixelBuffer Develop(PixelBuffer g, DevelopSettings s)
        {
            int w = g.W, h = g.H, px = w * h;
            var o = new PixelBuffer(w, h);
            // Even default settings return a new buffer holding a copy, never the input instance.
            if (s.IsDefault)
            {
                Buffer.BlockCopy(g.Px, 0, o.Px, 0, g.Px.Length);
                return o;
            }

            // Stage A — exposure·white-balance multipliers applied in LINEAR light (this is what makes
            // "+2EV on a dark photo" recover the subject instead of just moving the floor, and keeps
            // highlights desaturating the way a scene-referred engine does).
            bool linearStage = s.Exposure != 0 || s.Temp != 0 || s.Tint != 0;
            // Exposure=1 gives a 2× linear gain; with Temp=100 red becomes 2.6× and blue 1.4×,
            // while positive Tint lifts red and blue by 12% and lowers green by 32%.
            float exp = (float)Math.Pow(2, s.Exposure);
            double temp = s.Temp / 100.0, tint = s.Tint / 100.0;
            float gr = (float)(exp * (1 + 0.30 * temp) * (1 + 0.12 * tint));
            float gg = (float)(exp * (1 - 0.32 * tint));
            float gb = (float)(exp * (1 - 0.30 * temp) * (1 + 0.12 * tint));

            // Stage B — sRGB-space tone (LUT), HSL, vibrance, saturation on encoded values.
            bool tone = !ToneIsIdentity(s);
            float[] lut = tone ? ToneTable(s) : null;      // index = encoded value × 4096, value = encoded
            bool hsl = !s.HslIsZero;
            float vib = (float)(s.Vibrance / 100.0), sat = (float)(1 + s.Saturation / 100.0);
            bool bw = s.BW;
            float[] hueAdj = new float[8], satAdj = new float[8], lumAdj = new float[8];
            // Hue sliders of ±100 map to ±30° of hue shift; saturation and luminance become
            // fractions.
            for (int i = 0; i < 8; i++) { hueAdj[i] = (float)(s.HueAdj[i] / 100.0 * 30.0); satAdj[i] = (float)(s.SatAdj[i] / 100.0); lumAdj[i] = (float)(s.LumAdj[i] / 100.0); }

            // The longer edge sets the blur radii below, so effects scale with output size.
            double dim = Math.Max(w, h);
            // Stage B2 — noise reduction done on floats (a simplified guided filter:
            // smooth toward a local mean only where the local mean already agrees, edges untouched).
            // The threshold scales the blend so heavy settings flatten areas instead of skipping detail.
            bool doNR = s.Noise > 0.5;
            bool doDetail = Math.Abs(s.Clarity) > 0.5 || s.Sharpen > 0.5;
            bool needFloat = doNR || doDetail;
            float[] R = null, G = null, B = null;
            // The float planes exist only when a neighbourhood pass needs the whole image after
            // the per-pixel pass.
            if (needFloat) { R = new float[px]; G = new float[px]; B = new float[px]; }

            byte[] sp = g.Px, dp = o.Px;
            float vig = (float)(s.Vignette / 100.0);
            // VignetteMid=50 gives a start radius of 0.5; 0 gives 0.85 and 100 gives 0.15.
            float vm = (float)(0.15 + 0.70 * (1 - s.VignetteMid / 100.0));
            bool doVig = Math.Abs(vig) > 0.004;
            float cxv = w / 2f, cyv = h / 2f;

            // PASS 1: exposure/WB (linear) -> tone (sRGB-space LUT) -> HSL -> colour -> vignette.
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int pi = y * w + x, si = pi * 4;
                    float r, gn, b;
                    if (linearStage)
                    {
                        // Bytes are blue, green, red, so offset 2 is red; channels are decoded to
                        // linear, scaled, then re-encoded.
                        r = Encode(ToLinear[sp[si + 2]] * gr);
                        gn = Encode(ToLinear[sp[si + 1]] * gg);
                        b = Encode(ToLinear[sp[si]] * gb);
                    }
                    else
                    { r = ByteF[sp[si + 2]]; gn = ByteF[sp[si + 1]]; b = ByteF[sp[si]]; }
                    if (tone) { r = Lut(lut, r); gn = Lut(lut, gn); b = Lut(lut, b); }
                    if (hsl) ApplyHsl(ref r, ref gn, ref b, hueAdj, satAdj, lumAdj);
                    // Rec. 709 luma weights applied to encoded values; black and white mode sets
                    // all three channels to this.
                    float lum = 0.2126f * r + 0.7152f * gn + 0.0722f * b;
                    if (bw) { r = gn = b = lum; }
                    else
                    {
                        if (vib != 0)
                        {
                            float mx = Math.Max(r, Math.Max(gn, b)), mn = Math.Min(r, Math.Min(gn, b));
                            float chr = mx - mn;
                            // Low-chroma pixels get more boost: vib=0.5 at chroma 0.2 gives
                            // 0.5×0.8×1.1=0.44, cut to 0.264 when red>green>blue.
                            float amt = vib * (1 - chr) * (vib > 0 ? 1.1f : 1f);
                            if (vib > 0 && r > gn && gn > b) amt *= 0.6f; // protect skin undertones
                            r = lum + (r - lum) * (1 + amt); gn = lum + (gn - lum) * (1 + amt); b = lum + (b - lum) * (1 + amt);
                        }
                        if (sat != 1) { r = lum + (r - lum) * sat; gn = lum + (gn - lum) * sat; b = lum + (b - lum) * sat; }
                    }
                    // When float passes follow, the vignette waits for the last pass so it is not
                    // applied twice.
                    if (needFloat)
                    {
                        R[pi] = r; G[pi] = gn; B[pi] = b;
                    }
                    else
                    {
                        if (doVig) Vignette(ref r, ref gn, ref b, x, y, cxv, cyv, vig, vm);
                        dp[si + 2] = ToByte(r); dp[si + 1] = ToByte(gn); dp[si] = ToByte(b); dp[si + 3] = 255;
                    }
                }
            });

            // Without float passes every pixel is already written.
            if (!needFloat) return o;

            // PASS 2a: noise reduction on floats (guided by the local mean).
            if (doNR)
            {
                // For a 6000-pixel long edge the radius is round(4.29)=4.
                int nrR = Math.Max(1, (int)Math.Round(dim / 1400.0));
                float amt = (float)(s.Noise / 100.0);
                float thr = 0.030f + 0.090f * amt;            // local mean must agree within this to smooth
                float[] Rb = BoxBlur(R, w, h, nrR, 1), Gb = BoxBlur(G, w, h, nrR, 1), Bb = BoxBlur(B, w, h, nrR, 1);
                // Precomputed so kk is the mean squared channel difference divided by twice the
                // threshold squared.
                float inv2s = 1f / (2 * thr * thr);
                Parallel.For(0, h, y =>
                {
                    int i0 = y * w, iEnd = i0 + w;
                    for (int i = i0; i < iEnd; i++)
                    {
                        float dr = R[i] - Rb[i], dg = G[i] - Gb[i], db = B[i] - Bb[i];
                        float dist = (dr * dr + dg * dg + db * db) / 3f;
                        float kk = dist * inv2s;                              // 0 = similar, 1 = edge
                        // With Noise=50 (thr=0.075) a difference of 0.05 in each channel gives
                        // kk≈0.22 and blend≈0.39, while an exact match gets the full 0.5.
                        float blend = amt / (1f + kk + kk * kk);              // strong smoothing when similar, lifts off edges
                        R[i] -= dr * blend; G[i] -= dg * blend; B[i] -= db * blend;
                    }
                });
            }

            // PASS 2b: clarity (mid-tone local contrast) + capture sharpening (fine-detail boost).
            if (doDetail)
            {
                // luma plane on floats
                float[] L = new float[px];
                Parallel.For(0, h, y =>
                {
                    int i0 = y * w, iEnd = i0 + w;
                    for (int i = i0; i < iEnd; i++) L[i] = 0.2126f * R[i] + 0.7152f * G[i] + 0.0722f * B[i];
                });
                float[] Lc = null, Ls = null;
                float cla = (float)(s.Clarity / 100.0), shp = (float)(s.Sharpen / 100.0);
                // For a 6000-pixel edge the clarity radius is 72, blurred twice.
                if (Math.Abs(s.Clarity) > 0.5) Lc = BoxBlur(L, w, h, Math.Max(2, (int)Math.Round(dim * 0.012)), 2);   // ≈1.2% of longest edge
                // Sharpening radius is the long edge over 2400, at least 1.
                if (s.Sharpen > 0.5) Ls = BoxBlur(L, w, h, Math.Max(1, (int)Math.Round(dim / 2400.0)), 1);           // ≈capture radius
                Parallel.For(0, h, y =>
                {
                    int i0 = y * w, iEnd = i0 + w;
                    for (int i = i0; i < iEnd; i++)
                    {
                        float l = L[i];
                        float delta = 0f;
                        if (Lc != null)
                        {
                            // Weight is 1 at l=0.5 and 0 at black or white, so the clarity factor
                            // runs from 0.35 to 1.
                            float midw = 1f - (2f * l - 1f) * (2f * l - 1f); // emphasise mid-tones
                            delta += cla * 0.9f * (l - Lc[i]) * (0.35f + 0.65f * midw);
                        }
                        if (Ls != null)
                        {
                            float hi = l - Ls[i];
                            if (Math.Abs(hi) > 0.004f) delta += shp * 1.6f * hi;                       // sharpen, ignore flat noise float
                        }
                        // apply as a neutral luminance delta so hues are preserved
                        R[i] += delta; G[i] += delta; B[i] += delta;
                    }
                });
            }

            // PASS 3: first-write the output buffer (vignette, ToByte).
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int pi = y * w + x, si = pi * 4;
                    float r = R[pi], gn = G[pi], b = B[pi];
                    // Here the vignette comes after the noise and detail passes, so their blurs
                    // see unvignetted values.
                    if (doVig) Vignette(ref r, ref gn, ref b, x, y, cxv, cyv, vig, vm);
                    dp[si + 2] = ToByte(r); dp[si + 1] = ToByte(gn); dp[si] = ToByte(b); dp[si + 3] = 255;
                }
            });
            return o;
        }

        // encoded value -> encoded value, via LUT with linear interp (table indexed by value × 4096)
        static float Lut(float[] lut, float v)
        {
            // Out-of-range inputs take the end entries; inside, entry index is value×4096 with
            // linear interpolation.
            if (v <= 0) return lut[0]; if (v >= 1) return lut[4096];
            float p = v * 4096f; int i = (int)p; float f = p - i;
            return lut[i] + (lut[i + 1] - lut[i]) * f;
        }

        static byte ToByte(float v)
        {
            if (v <= 0) return 0; if (v >= 1) return 255;
            // Rounds to nearest, so 0.5 becomes 128.
            return (byte)(v * 255f + 0.5f);
        }

        static void Vignette(ref float r, ref float g, ref float b, int x, int y, float cx, float cy, float amt, float mid)
        {
            float dx = (x + 0.5f - cx) / cx, dy = (y + 0.5f - cy) / cy;
            // Offsets are normalised to ±1 per axis, so a corner gives sqrt((1+1)×0.5)=1.
            float dist = (float)Math.Sqrt((dx * dx + dy * dy) * 0.5f); // ~0 centre .. ~1 corners
            // Effect starts at radius mid and reaches full strength at 1.05, with a smoothstep
            // ramp.
            float t = (dist - mid) / (1.05f - mid);
            if (t <= 0) return;
            if (t > 1) t = 1; t = t * t * (3 - 2 * t);
            // Negative amounts darken by up to 90% at full strength; positive amounts lift toward
            // white by up to 85%.
            if (amt < 0) { float k2 = 1f + amt * t * 0.9f; r *= k2; g *= k2; b *= k2; }
            else { float lift = amt * t * 0.85f; r = r + (1 - r) * lift; g = g + (1 - g) * lift; b = b + (1 - b) * lift; }
        }

        /// <summary>
        /// Band centres in degrees, one per entry of the eight-element adjustment arrays; spacing
        /// is uneven.
        /// </summary>
        static readonly float[] Centres = { 0, 30, 60, 120, 180, 225, 275, 320 };
        // Uses HSV hue/sat + luminance-based saturation and a lightness gain per hue band.
        static void ApplyHsl(ref float r, ref float g, ref float b, float[] hueAdj, float[] satAdj, float[] lumAdj)
        {
            float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), c = mx - mn;
            // Near-grey pixels have no meaningful hue and are left unchanged.
            if (c < 0.0001f) return;
            float h;
            if (mx == r) h = 60f * (((g - b) / c) % 6);
            else if (mx == g) h = 60f * ((b - r) / c + 2);
            else h = 60f * ((r - g) / c + 4);
            if (h < 0) h += 360;
            // band weights (linear interpolation between adjacent bands)
            int i0 = 7;
            // Picks the highest centre not above the hue; the next band wraps to 0 after index 7.
            for (int i = 0; i < 8; i++) if (h >= Centres[i]) i0 = i;
            int i1 = (i0 + 1) % 8;
            // The band after 320 is treated as 360, so hue 340 gets f=0.5 between the 320 and 0
            // bands.
            float c0 = Centres[i0], c1 = i1 == 0 ? 360f : Centres[i1];
            float span = c1 - c0;
            float h2 = h < c0 ? h + 360f : h;
            float f = (h2 - c0) / span;
            f = f * f * (3 - 2 * f); // smooth ramp so adjacent bands blend seamlessly
            float hOff = hueAdj[i0] + (hueAdj[i1] - hueAdj[i0]) * f;
            float sAdj = satAdj[i0] + (satAdj[i1] - satAdj[i0]) * f;
            float lAdj = lumAdj[i0] + (lumAdj[i1] - lumAdj[i0]) * f;
            // Chroma 0.3 gives a weight of 0.66; chroma of about 0.455 or more gets full effect.
            float chromaW = Math.Min(1f, c * 2.2f); // only shift pixels that actually contain the hue
            if (hOff != 0)
            {
                float hh = h + (float)(hOff * chromaW);
                // Rebuilding from HSV with the original saturation and value moves only the hue.
                float vOrig = mx, sOrig = c / mx;
                HsvToRgb(hh, sOrig, vOrig, out r, out g, out b);
            }
            if (sAdj != 0)
            {
                float lume = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                float s2 = 1f + (float)(sAdj * chromaW);
                // Factors below zero are clamped so colours never invert past grey.
                if (s2 < 0) s2 = 0;
                r = lume + (r - lume) * s2; g = lume + (g - lume) * s2; b = lume + (b - lume) * s2;
            }
            if (lAdj != 0)
            {
                float k2 = 1f + lAdj * 0.7f * chromaW;
                if (k2 < 0) k2 = 0;
                r *= k2; g *= k2; b *= k2;
            }
        }

        static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
        {
            // Wraps any shifted hue, including negatives, into 0..360.
            h = ((h % 360) + 360) % 360;
            float chroma = v * s, x = chroma * (1 - Math.Abs((h / 60f) % 2 - 1)), m = v - chroma;
            float r1 = 0, g1 = 0, b1 = 0;
            float H = h / 60f;
            if (H < 1) { r1 = chroma; g1 = x; } else if (H < 2) { r1 = x; g1 = chroma; }
            else if (H < 3) { g1 = chroma; b1 = x; } else if (H < 4) { g1 = x; b1 = chroma; }
            else if (H < 5) { r1 = x; b1 = chroma; } else { r1 = chroma; b1 = x; }
            r = r1 + m; g = g1 + m; b = b1 + m;
        }

        // Separable box blur — horizontal pass over rows, then vertical in column chunks
        // so each thread keeps a small accumulator that fits in cache.
        public static float[] BoxBlur(float[] src, int w, int h, int radius, int passes)
        {
            float[] a = (float[])src.Clone(), b = new float[a.Length];
            // Column chunks are at least 16 columns wide where possible, capped at twice the core
            // count.
            int chunks = Math.Max(1, Math.Min(w / 16, Environment.ProcessorCount * 2));
            for (int pass = 0; pass < passes; pass++)
            {
                // Each pass blurs rows from a into b, then columns from b back into a, so a always
                // holds the result; src itself is never written.
                float[] from = a, to = b;
                Parallel.For(0, h, y => BlurRow(from, to, y * w, w, radius));
                Parallel.For(0, chunks, c =>
                {
                    int x0 = (c * w) / chunks, x1 = ((c + 1) * w) / chunks;
                    BlurCols(to, from, w, h, radius, x0, x1);
                });
            }
            return a;
        }

        static void BlurRow(float[] s, float[] d, int start, int n, int r)
        {
            float invW = 1f / (2 * r + 1);
            float acc = 0f;
            // Window indexes are clamped, repeating edge values; with r=2 the first window is
            // s[0]×3+s[1]+s[2].
            for (int i = -r; i <= r; i++) acc += s[start + Math.Max(0, Math.Min(n - 1, i))];
            for (int x = 0; x < n; x++)
            {
                d[start + x] = acc * invW;
                int add = x + r + 1; if (add > n - 1) add = n - 1;
                int rem = x - r; if (rem < 0) rem = 0;
                // Sliding window: one sample enters and one leaves per step, so cost does not grow
                // with radius.
                acc += s[start + add] - s[start + rem];
            }
        }

        // Column accumulators live in a small working buffer (one per thread).
        static void BlurCols(float[] s, float[] d, int w, int h, int r, int x0, int x1)
        {
            int cw = x1 - x0;
            if (cw <= 0) return;
            // One running sum per column in the chunk, so whole rows are read contiguously.
            float[] acc = new float[cw];
            float invW = 1f / (2 * r + 1);
            for (int i = -r; i <= r; i++)
            {
                int row = Math.Max(0, Math.Min(h - 1, i)) * w + x0;
                for (int k = 0; k < cw; k++) acc[k] += s[row + k];
            }
            for (int y = 0; y < h; y++)
            {
                int o = y * w + x0;
                for (int k = 0; k < cw; k++) d[o + k] = acc[k] * invW;
                int add = Math.Min(h - 1, y + r + 1) * w + x0;
                int rem = Math.Max(0, y - r) * w + x0;
                for (int k = 0; k < cw; k++) acc[k] += s[add + k] - s[rem + k];
            }
        }

        /// <summary>
        /// Returns lo for anything below lo and hi for anything above hi.
        /// </summary>
        public static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

        // ---------- AUTO TONE ----------

        /// <summary>Set exposure/contrast/blacks/whites from the image's own histogram (never moves White Balance — colour is the user's artistic intent).</summary>
        public static void AutoTone(PixelBuffer oriented, DevelopSettings s)
        {
            // Statistics come from a small downscaled copy.
            PixelBuffer small = oriented.Downscale(400);
            Histogram h = Histogram.Of(small);
            // Histogram percentiles are used as encoded values on a 0..1 scale.
            double lo = h.Percentile(0.005), hi = h.Percentile(0.995);
            double midL = h.Percentile(0.5);
            double targetMid = 0.46;
            // EV that would move the median to 0.46: a median of 0.2 is about 0.033 linear against
            // 0.179, about +2.43 EV, so 0.8× gives Exposure 1.95.
            double evFor = Math.Log(SrgbToLinear(targetMid) / Math.Max(0.002, SrgbToLinear(Math.Max(0.01, midL)))) / Math.Log(2);
            s.Exposure = Math.Round(Clamp(evFor * 0.8, -2.0, 2.0), 2);
            double mult = Math.Pow(2, s.Exposure);
            double hiL = LinearToSrgb(Math.Min(1, SrgbToLinear(hi) * mult));
            double loL = LinearToSrgb(Math.Min(1, SrgbToLinear(lo) * mult));
            // Chosen so ToneTable's white point sits 80% of the way toward the exposed 99.5th
            // percentile; hiL=0.9 gives Whites 53.
            s.Whites = Math.Round(Clamp((1 - hiL) / 0.15 * 100 * 0.8, -40, 60));
            // Likewise for the black point: an exposed 0.5th percentile of 0.05 gives Blacks -33.
            s.Blacks = Math.Round(Clamp(-loL / 0.12 * 100 * 0.8, -60, 30));
            s.Highlights = hiL > 0.97 ? -25 : 0;
            s.Shadows = midL < 0.30 ? 15 : 5;
            // Narrow ranges get more contrast: a 0.6 spread gives (0.75-0.6)×40=6.
            s.Contrast = Math.Round(Clamp((0.75 - (hi - lo)) * 40, -10, 25));
            // Vibrance is raised to at least 10 but never lowered.
            s.Vibrance = Math.Max(s.Vibrance, 10);
        }
    }
}
