/*
 * Runs a built-in self-test of the paint program and writes one PASS or FAIL line per check, with
 * optional detail, to selftest.txt in a chosen folder. Run walks a fixed list of sections
 * (blending, painting, effects, selection, layers, image operations, history, file formats and
 * timing). Each section drives a fresh Editor or the static Compositor, Effects, Sel, Raster and
 * PixelFile helpers directly, then compares results with known pixels, hashes or an independent
 * blend formula. All sections share one static log and the pass and fail counters, so Check is
 * only usable after Run has created the log. An exception in a section becomes a single FAIL for
 * that section, and the next section still runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Pixel
{
    // Checks every feature and writes a PASS/FAIL line for each to selftest.txt in the given folder.
    internal static class SelfTest
    {
        /// <summary>
        /// Packed pixel values used as canvas backgrounds and paint colours; unchecked is needed
        /// because 0xFFFFFFFF and 0xFF000000 exceed int.MaxValue as literals.
        /// </summary>
        const int White = unchecked((int)0xFFFFFFFF), Black = unchecked((int)0xFF000000);
        /// <summary>
        /// Created fresh by Run; Check and Note append to it, so calling them before Run would hit
        /// a null builder.
        /// </summary>
        static StringBuilder _log;
        /// <summary>
        /// Tallies bumped by Check; Run prints them in the RESULT line and returns the failure
        /// count.
        /// </summary>
        static int _fail, _pass;

        /// <summary>
        /// Records one outcome. The detail text goes in square brackets only when non-empty, so
        /// passing checks stay on a single short line.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "   [" + detail + "]"));
        }
        /// <summary>
        /// Indented free-form line under the current check, used for diagnostics and timings that
        /// are not themselves pass or fail.
        /// </summary>
        static void Note(string s) { _log.AppendLine("      " + s); }
        /// <summary>
        /// Formats a pixel for the log as '#', then Px.A as two upper-case hex digits, then the
        /// text from Px.Hex.
        /// </summary>
        static string P(int p) { return "#" + Px.A(p).ToString("X2") + Px.Hex(p); }
        /// <summary>
        /// True when each of the four values taken by Px.A, Px.R, Px.G and Px.B differs by at most
        /// tol. For example, with tol 2, values 200 and 202 pass and 200 and 203 fail.
        /// </summary>
        static bool Near(int a, int b, int tol)
        {
            return Math.Abs(Px.A(a) - Px.A(b)) <= tol && Math.Abs(Px.R(a) - Px.R(b)) <= tol &&
                   Math.Abs(Px.G(a) - Px.G(b)) <= tol && Math.Abs(Px.B(a) - Px.B(b)) <= tol;
        }
        /// <summary>
        /// Xor-then-multiply hash in the 64-bit FNV-1a pattern over each pixel after Px.Canon. Two
        /// arrays that match after Px.Canon, element by element and in order, always hash equal,
        /// which lets the layer tests compare whole images in one comparison.
        /// </summary>
        static long Hash(int[] px)
        {
            // The multiply is meant to wrap, so the loop sits in an unchecked block and cannot
            // throw an OverflowException even in a checked build.
            long h = 1469598103934665603L; unchecked
            {
                foreach (int c in px) { h ^= (uint)Px.Canon(c); h *= 0x100000001b3L; }
            }
            return h;
        }
        /// <summary>
        /// Fingerprint of a whole document state: the flattened composite, the size, the layer
        /// count and every selection byte. Selection-only history steps therefore change the hash
        /// even when the pixels stay the same.
        /// </summary>
        static long DocHash(Document d)
        {
            // Width is weighted by 31 so that 64x48 and 48x64 give different size terms. The layer
            // count is mixed in because merge or delete steps might leave the composite unchanged.
            long h = Hash(Compositor.Flatten(d)) ^ ((long)d.Width * 31 + d.Height) ^ ((long)d.Layers.Count * 7919);
            // A null selection adds nothing here, so 'no selection' and 'an empty selection array'
            // hash differently only through the bytes of the array.
            if (d.Selection != null) foreach (byte v in d.Selection) unchecked { h = h * 31 + v; }
            return h;
        }
        // An independent per-pixel reference of the blend formula, kept separate from Compositor
        // so the two can disagree.
        static int Reference(int dst, int src, double op, BlendMode m)
        {
            // Works on 0..1 values. sa is the source coverage scaled by layer opacity, and oa is
            // the usual 'over' alpha. For example, src alpha 128 at opacity 1 on an opaque dst
            // gives sa of about 0.502, da 1 and oa 1.
            double sa = Px.A(src) / 255.0 * op, da = Px.A(dst) / 255.0, oa = sa + da * (1 - sa);
            // Both inputs fully transparent: return 0 at once rather than divide by a zero output
            // alpha below.
            if (oa <= 0) return 0;
            // Per-channel blend function of backdrop b and source s, both in 0..1. Any mode not
            // listed falls to the default, which returns the source unchanged as Normal does.
            Func<double, double, double> mix = (b, s) =>
            {
                switch (m)
                {
                    case BlendMode.Multiply: return b * s;
                    case BlendMode.Screen: return b + s - b * s;
                    case BlendMode.Overlay: return b < 0.5 ? 2 * b * s : 1 - 2 * (1 - b) * (1 - s);
                    case BlendMode.Darken: return Math.Min(b, s);
                    case BlendMode.Lighten: return Math.Max(b, s);
                    case BlendMode.Difference: return Math.Abs(b - s);
                    case BlendMode.Add: return Math.Min(1, b + s);
                    default: return s;
                }
            };
            int[] src3 = { Px.R(src), Px.G(src), Px.B(src) }, dst3 = { Px.R(dst), Px.G(dst), Px.B(dst) };
            int[] o = new int[3];
            for (int i = 0; i < 3; i++)
            {
                double sb = src3[i] / 255.0, db = dst3[i] / 255.0;
                // Where the backdrop is partly transparent, the blended colour is mixed back
                // towards the plain source by (1 - da). On an opaque backdrop b is just mix(db,
                // sb).
                double b = ((1 - da) * sb + da * mix(db, sb));
                // Premultiplied result, divided by oa on the next line to get straight colour.
                // Example: Multiply with dst 200 and src 60 at sa 0.5 on an opaque backdrop gives
                // mix ≈ 0.1845 and c ≈ 0.5·0.1845 + 0.5·0.784 ≈ 0.484, about 123 out of 255.
                double c = sa * b + da * db * (1 - sa);
                o[i] = Px.Clamp(c / oa * 255);
            }
            return Px.Pack(Px.Clamp(oa * 255), o[0], o[1], o[2]);
        }
        /// <summary>
        /// Deterministic test picture so that every run sees the same pixels. It combines a
        /// horizontal ramp with noise in the second Pack value, a vertical ramp in the third, and a
        /// 16-pixel checkerboard of 128±60 plus noise in the fourth.
        /// </summary>
        static int[] TestImage(int w, int h)
        {
            int[] px = new int[w * h]; uint seed = 12345;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Linear congruential step on a uint that wraps by design. Shifting right by
                    // 26 keeps the top 6 bits, so n is always between 0 and 63.
                    seed = seed * 1664525 + 1013904223; int n = (int)(seed >> 26);
                    px[y * w + x] = Px.Pack(255, Px.Clamp(x * 255 / w + n), Px.Clamp(y * 255 / h), Px.Clamp(128 + ((x / 16 + y / 16) % 2 == 0 ? 60 : -60) + n));
                }
            return px;
        }

        /// <summary>
        /// Entry point. Returns the number of failed checks, with a crashed section counting as one
        /// failure. The log file is written only after every section has run.
        /// </summary>
        public static int Run(string dir)
        {
            // Created first because the Files section writes its sample files into the same folder
            // as the log.
            Directory.CreateDirectory(dir);
            _log = new StringBuilder();
            _log.AppendLine("Dratazo Pixel self-test  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); _log.AppendLine();
            string[] secs = { "Blend", "Paint", "Effects", "Selection", "Layers", "Image", "History", "Files", "Performance" };
            foreach (string s in secs)
            {
                _log.AppendLine("== " + s + " ==");
                // Each section gets its own try block, so a throw in one area is logged with its
                // stack trace without hiding the results of the sections after it.
                try
                {
                    switch (s)
                    {
                        case "Blend": Blend(); break;
                        case "Paint": Paint(); break;
                        case "Effects": EffectsTest(); break;
                        case "Selection": Selection(); break;
                        case "Layers": Layers(); break;
                        case "Image": Image(); break;
                        case "History": HistoryTest(); break;
                        case "Files": Files(dir); break;
                        case "Performance": Perf(); break;
                    }
                }
                catch (Exception e) { Check(s + " section", false, e.ToString()); }
                _log.AppendLine();
            }
            _log.AppendLine("RESULT: " + _pass + " passed, " + _fail + " failed");
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), _log.ToString());
            return _fail;
        }

        /// <summary>
        /// Compares Compositor.Over with Reference for every BlendMode value. Each mode covers 4
        /// backdrops × 4 sources × 2 opacities, 32 cases, and only the worst single-channel error
        /// and where it occurred are reported.
        /// </summary>
        static void Blend()
        {
            // The backdrops include a half-transparent one (alpha 128) and the sources include
            // translucent ones, so the coverage terms of the formula are exercised and not just
            // opaque mixing.
            int[] dsts = { Px.Pack(255, 200, 100, 50), Px.Pack(255, 30, 160, 240), Px.Pack(128, 200, 100, 50), Px.Pack(255, 128, 128, 128) };
            int[] srcs = { Px.Pack(255, 60, 180, 220), Px.Pack(128, 250, 40, 90), Px.Pack(200, 128, 128, 128), Px.Pack(255, 255, 255, 255) };
            foreach (BlendMode m in (BlendMode[])Enum.GetValues(typeof(BlendMode)))
            {
                int worst = 0; string worstAt = "";
                foreach (int d in dsts)
                    foreach (int s in srcs)
                        foreach (double o in new[] { 1.0, 0.5 })
                        {
                            // The opacity reaches Over through Compositor.OpacityByte but reaches
                            // Reference as a double; the tolerance of 2 in the check below absorbs
                            // rounding differences between the two paths.
                            int got = Compositor.Over(d, s, Compositor.OpacityByte(o), m), want = Reference(d, s, o, m);
                            int e = Math.Max(Math.Max(Math.Abs(Px.A(got) - Px.A(want)), Math.Abs(Px.R(got) - Px.R(want))),
                                             Math.Max(Math.Abs(Px.G(got) - Px.G(want)), Math.Abs(Px.B(got) - Px.B(want))));
                            if (e > worst) { worst = e; worstAt = P(d) + " + " + P(s) + " @" + o + " got " + P(got) + " want " + P(want); }
                        }
                Check("Blend " + m + " matches reference formula", worst <= 2, "max error " + worst + (worst > 0 ? "; " + worstAt : ""));
            }
            // The same thing through a whole document.
            {
                // Repeats one case through Document, Layer and Flatten to confirm that a layer's
                // Blend and Opacity properties feed the same maths.
                Document d = Document.Blank(4, 1, Px.Pack(255, 200, 100, 50));
                // The fourth layer pixel is 0, so comp[3] must come out exactly equal to the
                // background with no rounding allowance.
                var layer = new Layer("Top", new[] { Px.Pack(255, 60, 180, 220), Px.Pack(255, 60, 180, 220), Px.Pack(255, 60, 180, 220), 0 });
                layer.Blend = BlendMode.Multiply; layer.Opacity = 0.5; d.Layers.Add(layer);
                int[] comp = Compositor.Flatten(d);
                int want = Reference(Px.Pack(255, 200, 100, 50), Px.Pack(255, 60, 180, 220), 0.5, BlendMode.Multiply);
                Check("Document composite: Multiply 50% on known pixel", Near(comp[0], want, 2), P(comp[0]));
                Check("Document composite: transparent pixel leaves background", comp[3] == Px.Pack(255, 200, 100, 50), P(comp[3]));
                // Hiding the layer must restore the untouched background exactly, not merely
                // approximately.
                layer.Visible = false;
                comp = Compositor.Flatten(d);
                Check("Hidden layer is ignored", comp[0] == Px.Pack(255, 200, 100, 50), P(comp[0]));
                // Normal over transparency keeps the source.
                Check("Normal over transparent keeps colour", Compositor.Over(0, Px.Pack(100, 10, 20, 30), 255, BlendMode.Normal) == Px.Pack(100, 10, 20, 30), "");
            }
        }

        /// <summary>
        /// Each block builds its own small Editor on a plain white or transparent canvas and paints
        /// with fixed settings on e.T. It then probes single pixels, indexed as y * width + x,
        /// whose outcome is certain from the geometry.
        /// </summary>
        static void Paint()
        {
            {   // brush
                var e = new Editor(Document.Blank(200, 200, White)); e.SetFg(Black);
                e.T.BrushSize = 20; e.T.Hardness = 1; e.T.Opacity = 1; e.T.Flow = 1;
                e.Stroke(Tool.Brush, new[] { new Point(20, 100), new Point(180, 100) });
                var px = e.Doc.Layers[0].Px;
                // A 20-pixel brush along row 100 from x 20 to 180 must cover (100,100) fully,
                // while row 60 is 40 pixels away and must stay white.
                Check("Brush paints the stroke centre", px[100 * 200 + 100] == Black, P(px[100 * 200 + 100]));
                Check("Brush leaves far pixels alone", px[60 * 200 + 100] == White, P(px[60 * 200 + 100]));
                // Row 90 is exactly on the 10-pixel radius, so that pixel may be partly or fully
                // covered but must not stay pure white.
                Check("Brush edge is anti-aliased or inside", Px.R(px[90 * 200 + 100]) < 255, P(px[90 * 200 + 100]));
                // opacity of a full-opacity brush is capped within one stroke (no dots where lines cross)
                e = new Editor(Document.Blank(200, 200, White)); e.SetFg(Black);
                e.T.BrushSize = 30; e.T.Hardness = 1; e.T.Opacity = 0.5; e.T.Flow = 1;
                // The stroke goes out and back over the same pixels. With 50% opacity on white the
                // centre must sit near 255·0.5 ≈ 128 (accepted range 120..136) instead of
                // darkening further on the second pass.
                e.Stroke(Tool.Brush, new[] { new Point(50, 100), new Point(150, 100), new Point(50, 100) });
                int centre = Px.R(e.Doc.Layers[0].Px[100 * 200 + 100]);
                Check("Brush opacity 50% caps within one stroke", centre >= 120 && centre <= 136, "value " + centre);
                // soft hardness falls off
                e = new Editor(Document.Blank(200, 200, White)); e.SetFg(Black);
                e.T.BrushSize = 60; e.T.Hardness = 0; e.T.Opacity = 1; e.T.Flow = 1;
                e.Stroke(Tool.Brush, new[] { new Point(100, 100) });
                // Samples at 0, 20 and 29 pixels from the centre of a 60-pixel brush with hardness
                // 0; the red value must rise strictly outward as coverage drops.
                int core = Px.R(e.Doc.Layers[0].Px[100 * 200 + 100]), mid = Px.R(e.Doc.Layers[0].Px[100 * 200 + 120]), edge = Px.R(e.Doc.Layers[0].Px[100 * 200 + 129]);
                Check("Soft brush falls off from the centre", core < mid && mid < edge && edge <= 255, core + " < " + mid + " < " + edge);
            }
            {   // pencil: hard, no gaps on a fast drag
                var e = new Editor(Document.Blank(20, 20, White)); e.SetFg(Black);
                e.T.PencilSize = 1; e.T.Opacity = 1;
                // A sub-pixel point at (10.7, 10.2) must mark pixel (10,10) and none of its four
                // neighbours, which pins down how the pencil maps fractional coordinates.
                e.Stroke(Tool.Pencil, new[] { new Point(10.7, 10.2) });
                var px = e.Doc.Layers[0].Px;
                Check("Pencil sets exactly one pixel", px[10 * 20 + 10] == Black && px[10 * 20 + 11] == White && px[11 * 20 + 10] == White && px[9 * 20 + 10] == White, "");
                // Only two points six pixels apart are given, so the pencil itself must fill in x
                // 3..7 on row 2.
                e.Stroke(Tool.Pencil, new[] { new Point(2.5, 2.5), new Point(8.5, 2.5) });
                bool gap = false; for (int x = 2; x <= 8; x++) if (px[2 * 20 + x] != Black) gap = true;
                Check("Pencil line has no gaps", !gap, "");
            }
            {   // eraser -> transparent
                var e = new Editor(Document.Blank(50, 50, White)); e.T.EraserSize = 10; e.T.Hardness = 1; e.T.Opacity = 1;
                e.Stroke(Tool.Eraser, new[] { new Point(25, 25) });
                Check("Eraser makes pixels transparent", Px.A(e.Doc.Layers[0].Px[25 * 50 + 25]) == 0, P(e.Doc.Layers[0].Px[25 * 50 + 25]));
            }
            {   // fill stops at a line; tolerance
                var e = new Editor(Document.Blank(60, 60, White)); e.SetFg(Black); e.T.PencilSize = 1;
                // A one-pixel black wall at x = 30 divides the canvas into a left and a right
                // white region.
                e.Stroke(Tool.Pencil, new[] { new Point(30.5, 0.5), new Point(30.5, 59.5) });   // vertical wall at x=30
                int red = Px.Pack(255, 220, 30, 30); e.SetFg(red); e.T.Tolerance = 10; e.T.Contiguous = true; e.T.FillOpacity = 1;
                e.Fill(5, 5);
                var px = e.Doc.Layers[0].Px;
                // (29,50) is on the far side of the left region from the click, so it shows the
                // flood reached the wall everywhere and not just near the click.
                Check("Fill colours the clicked region", px[5 * 60 + 5] == red && px[50 * 60 + 29] == red, P(px[5 * 60 + 5]));
                Check("Fill stops at the line", px[5 * 60 + 30] == Black && px[5 * 60 + 40] == White, P(px[5 * 60 + 40]));
                e.T.Contiguous = false; e.SetFg(Black);
                // Non-contiguous fill from the right side must recolour the white left of the wall
                // too. Red pixels are not similar to white within tolerance 10, so (5,5) must stay
                // red.
                e.Fill(40, 40);   // clicking the white side with non-contiguous fill reaches every like-coloured pixel
                Check("Non-contiguous fill reaches every similar pixel", px[5 * 60 + 5] == red && px[5 * 60 + 45] == Black, "");
            }
            {   // gradient linear and radial
                var e = new Editor(Document.Blank(101, 3, White));
                e.SetFg(Black); e.SetBg(White); e.T.Radial = false; e.T.GradientOpacity = 1;
                // Span from x 0 to 101 on a 101-pixel row; pixel 50 sits at about half the
                // distance, so it must land within 4 of 128.
                e.Gradient(new Point(0, 1), new Point(101, 1));
                var px = e.Doc.Layers[0].Px;
                Check("Gradient starts at foreground", Px.R(px[1 * 101 + 0]) <= 4, P(px[1 * 101 + 0]));
                Check("Gradient ends at background", Px.R(px[1 * 101 + 100]) >= 251, P(px[1 * 101 + 100]));
                Check("Gradient middle is halfway", Math.Abs(Px.R(px[1 * 101 + 50]) - 128) <= 4, P(px[1 * 101 + 50]));
                e.T.Radial = true;
                // Radial from x 50 with a radius of 50 pixels: the centre pixel gets the
                // foreground colour and pixel 100, at the radius, gets the background colour.
                e.Gradient(new Point(50, 1), new Point(100, 1));
                Check("Radial gradient: centre foreground, edge background", Px.R(px[1 * 101 + 50]) <= 6 && Px.R(px[1 * 101 + 100]) >= 248, P(px[1 * 101 + 50]) + " " + P(px[1 * 101 + 100]));
            }
            {   // clone stamp
                var e = new Editor(Document.Blank(100, 100, White));
                int red = Px.Pack(255, 220, 30, 30); e.SetFg(red); e.T.PencilSize = 5; e.Stroke(Tool.Pencil, new[] { new Point(20, 20) });
                // Source (20.5,20.5) is the centre of the 5-pixel red dot. The stamp at
                // (70.5,70.5) has the same offset, so pixel (70,70) must copy red exactly.
                e.CloneSource = new Point(20.5, 20.5); e.T.CloneSize = 6; e.T.Hardness = 1; e.T.Opacity = 1; e.T.Flow = 1;
                e.Stroke(Tool.Clone, new[] { new Point(70.5, 70.5) });
                Check("Clone stamp copies pixels from the source", e.Doc.Layers[0].Px[70 * 100 + 70] == red, P(e.Doc.Layers[0].Px[70 * 100 + 70]));
            }
            {   // text layer
                var e = new Editor(Document.Blank(300, 120, White));
                Layer l = e.AddText("Hello", new Point(10, 10), "Segoe UI", 48, true, false, Black);
                // Counts pixels with Px.A above 128. A null layer leaves the count at 0, and the
                // check then fails instead of throwing.
                int ink = 0; if (l != null) foreach (int c in l.Px) if (Px.A(c) > 128) ink++;
                Check("Text becomes a new layer with ink", l != null && e.Doc.Layers.Count == 2 && ink > 300, "opaque px " + ink);
                // shapes
                int red = Px.Pack(255, 220, 30, 30);
                e.DrawShape(ShapeKind.Rectangle, new Point(200, 20), new Point(260, 80), true, 0, red, true);
                // The shape calls work on the text editor's document, and the test reads
                // e.Doc.Active after each call. Pixel (230,50) is inside the 200..260 square;
                // (190,50) is left of it.
                var rect = e.Doc.Active; Check("Filled rectangle shape", rect.Px[50 * 300 + 230] == red && Px.A(rect.Px[50 * 300 + 190]) == 0, P(rect.Px[50 * 300 + 230]));
                e.DrawShape(ShapeKind.Ellipse, new Point(20, 20), new Point(100, 100), false, 4, red, true);
                var l2 = e.Doc.Active;
                // Pixel (60,60) is the centre of the 20..100 ellipse and must stay empty; (20,60)
                // is on its left edge under the 4-pixel outline.
                Check("Stroked ellipse leaves the middle empty", Px.A(l2.Px[60 * 300 + 60]) == 0 && Px.A(l2.Px[60 * 300 + 20]) > 100, "");
            }
            {   // move layer
                var e = new Editor(Document.Blank(50, 50, 0));
                int red = Px.Pack(255, 220, 30, 30);
                e.Doc.Layers[0].Px[10 * 50 + 10] = red;
                // Without a selection the whole layer shifts by (5,3), so the red pixel moves from
                // (10,10) to (15,13).
                e.Nudge(5, 3);
                Check("Move shifts the layer", e.Doc.Layers[0].Px[13 * 50 + 15] == red && e.Doc.Layers[0].Px[10 * 50 + 10] == 0, "");
                e.Undo();
                Check("Undo move restores", e.Doc.Layers[0].Px[10 * 50 + 10] == red, "");
            }
        }

        /// <summary>
        /// Gives each listed effect non-default parameters that visibly change the test image.
        /// Effects not in the switch run with their defaults, which must then change pixels on
        /// their own.
        /// </summary>
        static double[] Values(Effect fx)
        {
            var d = fx.Defaults();
            switch (fx.Name)
            {
                case "Brightness / Contrast": d[0] = 30; d[1] = 20; break;
                case "Hue / Saturation": d[0] = 90; d[1] = +30; break;
                case "Levels": d[0] = 20; d[1] = 220; d[2] = 1.3; break;
                case "Curves": d[0] = -20; d[2] = +20; break;
                case "Exposure": d[0] = +1; break;
                case "Gaussian blur": d[0] = 6; break;
                case "Box blur": d[0] = 4; break;
            }
            return d;
        }
        /// <summary>
        /// Every registered effect must change more than a twentieth of the pixels (960 of 19,200
        /// for 160×120). Effects other than the blurs and Pixelate must also leave every Px.A value
        /// as it was, including the one translucent pixel.
        /// </summary>
        static void EffectsTest()
        {
            const int w = 160, h = 120;
            foreach (Effect fx in Effects.All)
            {
                int[] src = TestImage(w, h); src[0] = Px.Pack(100, 10, 20, 30);   // one translucent pixel
                int[] dst = new int[src.Length];
                fx.Fn(src, dst, w, h, Values(fx));
                int changed = 0; bool alphaOk = true;
                for (int i = 0; i < src.Length; i++)
                {
                    if (dst[i] != src[i]) changed++;
                    // Blur and pixelate legitimately mix the edge pixel with transparency around the image
                    if (fx.Name != "Gaussian blur" && fx.Name != "Box blur" && fx.Name != "Pixelate" && Px.A(dst[i]) != Px.A(src[i])) alphaOk = false;
                }
                Check("Effect " + fx.Name + " runs and changes pixels", changed > src.Length / 20, changed + " px changed");
                // Logged only on failure, so a passing alpha check adds nothing to the pass count.
                if (!alphaOk) Check("Effect " + fx.Name + " keeps alpha", false, "");
            }
            {   // a few exact ones
                int[] src = { Px.Pack(255, 10, 20, 30) }, dst = new int[1];
                Effects.Find("Invert").Fn(src, dst, 1, 1, new double[0]);
                // Each channel becomes 255 minus its value: 10, 20 and 30 give 245, 235 and 225.
                Check("Invert exact", dst[0] == Px.Pack(255, 245, 235, 225), P(dst[0]));
                Effects.Find("Grayscale").Fn(src, dst, 1, 1, new double[0]);
                Check("Grayscale gives equal channels", Px.R(dst[0]) == Px.G(dst[0]) && Px.G(dst[0]) == Px.B(dst[0]), P(dst[0]));
                int[] img = TestImage(w, h);
                int[] o = new int[img.Length];
                Effects.Find("Threshold").Fn(img, o, w, h, new double[] { 128 });
                bool bw = true; foreach (int p in o) if (Px.R(p) != 0 && Px.R(p) != 255) bw = false;
                Check("Threshold output is pure black/white", bw, "");
                Effects.Find("Posterize").Fn(img, o, w, h, new double[] { 4 });
                var lv = new HashSet<int>(); foreach (int p in o) lv.Add(Px.R(p));
                // Counts the distinct values of Px.R over the whole output; more than four means
                // the level count was not respected.
                Check("Posterize 4 gives at most 4 levels per channel", lv.Count <= 4, lv.Count + " levels");
                Effects.Find("Gaussian blur").Fn(img, o, w, h, new double[] { 5 });
                // Variance acts as a local contrast measure, so blur with radius 5 must cut it to
                // below 80% of the original.
                string msg = "Blur reduces local contrast"; bool ok = Variance(o, w, h) < Variance(img, w, h) * 0.8;
                Check(msg, ok, Variance(img, w, h).ToString("0") + " -> " + Variance(o, w, h).ToString("0"));
            }
            // defaults do nothing for the adjustments
            {
                // At default parameters the five adjustments must be near-identity. The largest
                // summed three-channel difference over all pixels may be at most 3, which leaves
                // room for rounding.
                int[] img = TestImage(w, h), o = new int[img.Length];
                foreach (string name in new[] { "Brightness / Contrast", "Hue / Saturation", "Levels", "Curves", "Exposure" })
                {
                    var fx = Effects.Find(name); fx.Fn(img, o, w, h, fx.Defaults());
                    int diff = 0; for (int i = 0; i < img.Length; i++) diff = Math.Max(diff, Math.Abs(Px.R(img[i]) - Px.R(o[i])) + Math.Abs(Px.G(img[i]) - Px.G(o[i])) + Math.Abs(Px.B(img[i]) - Px.B(o[i])));
                    Check(name + " defaults leave the image unchanged", diff <= 3, "max diff " + diff);
                }
            }
        }
        /// <summary>
        /// Mean of the squared sum of a horizontal difference in Px.G and a vertical difference in
        /// Px.B. Starting x and y at 1 keeps the left and upper neighbours in bounds, so n is
        /// (w-1)(h-1), for example 159·119 = 18,921.
        /// </summary>
        static double Variance(int[] px, int w, int h)
        {
            double s = 0; int n = 0;
            for (int y = 1; y < h; y++) for (int x = 1; x < w; x++)
            {
                double dx = Px.G(px[y * w + x]) - Px.G(px[y * w + x - 1]) + Px.B(px[y * w + x]) - Px.B(px[(y - 1) * w + x]);
                s += dx * dx; n++;
            }
            return s / n;
        }

        /// <summary>
        /// One editor is carried through the first three blocks, so the later checks depend on the
        /// selection and pixels the earlier ones leave behind.
        /// </summary>
        static void Selection()
        {
            var e = new Editor(Document.Blank(100, 100, White));
            {   // adjustment clipped to the selection (Invert: avoid midpoints, where rounding can hold 1/255)
                // The rectangle covers x and y 20..49. Pixel (30,30) is inside; (10,10) and
                // (60,60) are outside and must stay white.
                e.SetSelection(Sel.Rect(100, 100, new Int32Rect(20, 20, 30, 30)), "Rect");
                e.ApplyEffect(Effects.Find("Invert"), new double[0]);
                var px = e.Doc.Layers[0].Px;
                Check("Adjustment is clipped to the selection", px[30 * 100 + 30] == Black && px[10 * 100 + 10] == White && px[60 * 100 + 60] == White, "");
            }
            {   // paint inside only
                e.SetFg(Px.Pack(255, 255, 0, 0)); e.T.BrushSize = 30; e.T.Hardness = 1;
                // This stroke at 80..90 lies wholly outside the selection still active from the
                // block above; the next stroke at (25,25) lies inside it.
                e.Stroke(Tool.Brush, new[] { new Point(80, 80), new Point(90, 90) });
                e.Stroke(Tool.Brush, new[] { new Point(25, 25) });
                var px = e.Doc.Layers[0].Px;
                Check("Painting outside the selection does nothing", px[85 * 100 + 85] == White, P(px[85 * 100 + 85]));
                Check("Painting inside the selection works", px[25 * 100 + 25] == Px.Pack(255, 255, 0, 0), P(px[25 * 100 + 25]));
                // Clears only inside the rectangle: (30,30) must become transparent and (10,10)
                // stays white.
                e.ClearSelected();
                Check("Delete clears selected pixels only", Px.A(px[30 * 100 + 30]) == 0 && px[10 * 100 + 10] == White, "");
            }
            {   // invert / deselect / combine
                e.InvertSelection();
                Check("Invert selection", e.Doc.Selection[10 * 100 + 10] == 255 && e.Doc.Selection[30 * 100 + 30] == 0, "");
                e.Deselect(); Check("Deselect", e.Doc.Selection == null, "");
                // a covers columns 0..49 and b covers 25..74. Only row-0 indices are sampled: 70
                // is in b only, 30 is in both, 10 is in a only.
                var a = Sel.Rect(100, 100, new Int32Rect(0, 0, 50, 100)); var b = Sel.Rect(100, 100, new Int32Rect(25, 0, 50, 100));
                var ua = Sel.Combine(a, b, SelMode.Add); var sub = Sel.Combine(a, b, SelMode.Subtract); var isec = Sel.Combine(a, b, SelMode.Intersect);
                Check("Selection add / subtract / intersect", ua[70] == 255 && sub[30] == 0 && sub[10] == 255 && isec[30] == 255 && isec[10] == 0, "");
                var ell = Sel.Ellipse(100, 100, 0, 0, 100, 100);
                Check("Ellipse selection", ell[50 * 100 + 50] == 255 && ell[2 * 100 + 2] == 0, "");
                var poly = Sel.Polygon(100, 100, new[] { new Point(10, 10), new Point(90, 10), new Point(10, 90) });
                Check("Lasso polygon selection", poly[20 * 100 + 20] == 255 && poly[80 * 100 + 80] == 0, "");
                // An 8-pixel feather on the left edge (x 25) must leave a partial value between 40
                // and 215 there, while the centre (50,50) stays fully selected.
                var fe = Sel.Feather(Sel.Rect(100, 100, new Int32Rect(25, 25, 50, 50)), 100, 100, 8);
                Check("Feather softens the edge", fe[50 * 100 + 25] > 40 && fe[50 * 100 + 25] < 215 && fe[50 * 100 + 50] == 255, "edge " + fe[50 * 100 + 25]);
            }
            {   // magic wand by colour, and move selected
                e = new Editor(Document.Blank(60, 60, White));
                e.Doc.Layers[0].Px[30 * 60 + 30] = Black;
                // Tolerance 0 from the single black pixel must select that pixel and not the white
                // pixel at index 0.
                e.T.Tolerance = 0; e.T.Contiguous = true;
                e.WandSelect(30, 30, SelMode.Replace);
                Check("Magic wand selects the similar region", e.Doc.Selection != null && e.Doc.Selection[30 * 60 + 30] == 255 && e.Doc.Selection[0] == 0, "");
                e.SetSelection(Sel.Rect(60, 60, new Int32Rect(30, 30, 1, 1)), "px");
                // With a one-pixel selection, Nudge must move both the pixel and the selection
                // mask by 10 to the right.
                e.Nudge(10, 0);
                Check("Move tool moves selected pixels and the selection", e.Doc.Layers[0].Px[30 * 60 + 40] == Black && e.Doc.Layers[0].Px[30 * 60 + 30] != Black && e.Doc.Selection[30 * 60 + 40] == 255, "");
            }
        }

        static void Layers()
        {
            {   // create: above active, set as active, default name, blend and opacity kept
                // One long scenario: later checks rely on the layer order, the active index and
                // the undo state the earlier calls leave behind.
                var e = new Editor(Document.Blank(40, 40, Px.Pack(255, 200, 100, 50)));
                Layer l = e.AddLayer(null, null);
                for (int i = 0; i < l.Px.Length; i++) l.Px[i] = Px.Pack(255, 60, 180, 220);
                // Blend and opacity are set through ChangeLayer, and the composite is saved
                // afterwards as the expected result for merge and flatten.
                e.ChangeLayer(l, "Blend", l2 => { l2.Blend = BlendMode.Screen; l2.Opacity = 0.7; });
                int[] composite = Compositor.Flatten(e.Doc);
                Check("New layer added above and active", e.Doc.Layers.Count == 2 && e.Doc.ActiveIndex == 1 && l.Name == "Layer 1", l.Name);
                e.DuplicateLayer();
                Check("Duplicate layer", e.Doc.Layers.Count == 3 && e.Doc.Active.Name == "Layer 1 copy" && e.Doc.Active.Blend == BlendMode.Screen, "");
                e.DeleteLayer();
                Check("Delete layer", e.Doc.Layers.Count == 2, "");
                e.MergeDown();
                // Merging must give exactly the saved composite, compared by hash; the first
                // pixels of each are logged to help diagnose a mismatch.
                Check("Merge down equals the composite", e.Doc.Layers.Count == 1 && Hash(e.Doc.Layers[0].Px) == Hash(composite), P(e.Doc.Layers[0].Px[0]) + " vs " + P(composite[0]));
                e.Undo();
                Check("Undo merge restores both layers", e.Doc.Layers.Count == 2 && e.Doc.Layers[1].Blend == BlendMode.Screen, "");
                e.Flatten();
                Check("Flatten equals the composite", e.Doc.Layers.Count == 1 && Hash(e.Doc.Layers[0].Px) == Hash(composite), "");
                e.Undo();
                // After undoing the flatten, l is the top layer again. Moving it down must make it
                // both index 0 and the active layer.
                e.MoveLayer(-1); Check("Move layer down", e.Doc.Layers[0] == l && e.Doc.ActiveIndex == 0, "");
                e.MoveLayer(+1); Check("Move layer up", e.Doc.Layers[1] == l, "");
                // Selects a 10×10 corner of the background. Pixel (5,5) must then be opaque in the
                // new layer, and (20,20), outside the corner, transparent.
                e.SetActive(0); e.SetSelection(Sel.Rect(40, 40, new Int32Rect(0, 0, 10, 10)), "r");
                e.LayerFromSelection(false);
                Layer cut = e.Doc.Active;
                Check("New layer from selection holds only the selection", e.Doc.Layers.Count == 3 && Px.A(cut.Px[5 * 40 + 5]) == 255 && Px.A(cut.Px[20 * 40 + 20]) == 0, "");
                {   // renamed, opacity-dragged, locked
                    Layer a = e.Doc.Active;
                    e.ChangeLayer(a, "Lock", l2 => l2.Locked = true);
                    int before = a.Px[5 * 40 + 5];
                    e.Stroke(Tool.Brush, new[] { new Point(5, 5) });
                    Check("Locked layer can't be painted", a.Px[5 * 40 + 5] == before, "");
                    e.ChangeLayer(a, "Rename", l2 => l2.Name = "Renamed");
                    e.Undo(); Check("Undo rename", a.Name != "Renamed", a.Name);
                    e.Redo();
                    // a slider drag is one step
                    int steps = e.History.Index;
                    // The final true argument is passed on all ten opacity edits, and the check
                    // expects them to collapse into a single history step. Opacity goes from 1 to
                    // about 0.5, and one Undo must bring back 1.
                    for (int i = 0; i < 10; i++) e.ChangeLayer(a, "Layer opacity", l2 => l2.Opacity -= 0.05, true);
                    // Steps.Count must also equal Index, meaning the merged edits left no redo
                    // entries behind.
                    Check("Opacity slider drag is one undo step", e.History.Index == steps + 1 && e.History.Steps.Count == e.History.Index, (e.History.Index - steps) + " steps");
                    e.Undo(); Check("Undo restores the opacity before the drag", Math.Abs(a.Opacity - 1) < 1e-9, a.Opacity.ToString());
                }
            }
        }

        /// <summary>
        /// The original state is kept as h0, and every transform is checked by returning to h0 or
        /// by probing pixels, mostly with each transform undone before the next.
        /// </summary>
        static void Image()
        {
            {   // rotation round trips
                var e = new Editor(new Document(64, 48));
                e.Doc.Layers.Add(new Layer("A", TestImage(64, 48)));
                long h0 = DocHash(e.Doc);
                for (int i = 0; i < 4; i++) e.Rotate(90);
                Check("Four 90° rotations return the original", DocHash(e.Doc) == h0, "");
                // After four quarter turns the image is back to 64×48, so one more turn must give
                // 48×64.
                e.Rotate(90); Check("Rotate swaps width and height", e.W == 48 && e.H == 64, e.W + "x" + e.H);
                // 90 + 270 brings it back to the original, then two half turns add another
                // identity.
                e.Rotate(270); e.Rotate(180); e.Rotate(180);
                Check("Rotate 180 twice is identity", DocHash(e.Doc) == h0, "");
                e.Flip(true); e.Flip(true); e.Flip(false); e.Flip(false);
                Check("Flip twice is identity", DocHash(e.Doc) == h0, "");
                int first = e.Doc.Layers[0].Px[0];
                e.Flip(true);
                // After a horizontal flip the first pixel of row 0 must appear at the last column,
                // index 63.
                Check("Flip horizontal mirrors", e.Doc.Layers[0].Px[64 - 1] == first, "");
                e.Undo();
                // resize: round trip is identity and restores pixels exactly
                e.Resize(32, 24);
                Check("Resize changes dimensions", e.W == 32 && e.H == 24 && e.Doc.Layers[0].Px.Length == 32 * 24, "");
                e.Undo();
                Check("Undo resize restores", DocHash(e.Doc) == h0, "");
                e.Resize(200, 150);
                Check("Upscale", e.W == 200 && e.H == 150, "");
                e.Undo();
                // canvas size with anchor
                e.CanvasSize(100, 60, 1, 1);
                Check("Canvas size centres the image", e.W == 100 && Px.A(e.Doc.Layers[0].Px[0]) == 0 && e.Doc.Layers[0].Px[6 * 100 + 18] == first, "");
                // Trim cuts the transparent border back off and must give back exactly the
                // original state, not just its size.
                e.Trim();
                Check("Trim removes transparent edges", e.W == 64 && e.H == 48 && DocHash(e.Doc) == h0, e.W + "x" + e.H);
                e.Crop(new Int32Rect(10, 5, 20, 15), "Crop");
                Check("Crop", e.W == 20 && e.H == 15, "");
                e.Undo();
                e.SetSelection(Sel.Rect(64, 48, new Int32Rect(4, 4, 8, 6)), "r");
                e.CropToSelection();
                Check("Crop to selection", e.W == 8 && e.H == 6, e.W + "x" + e.H);
            }
            {   // downscale and flat colour
                int[] o = TestImage(400, 300);
                // Only the size of the 4:1 downscale is checked; the flat-colour case goes to
                // 137×91, a non-integer ratio, and must stay within 1 per channel.
                int[] small = Raster.Resample(o, 400, 300, 100, 75);
                int[] flat = new int[400 * 300];
                for (int i = 0; i < flat.Length; i++) flat[i] = Px.Pack(255, 90, 120, 200);
                int[] s2 = Raster.Resample(flat, 400, 300, 137, 91);
                bool ok = true; foreach (int c in s2) if (!Near(c, flat[0], 1)) ok = false;
                Check("Resample keeps flat colours exact", ok && small.Length == 100 * 75, "");
            }
        }

        /// <summary>
        /// Records DocHash before and after each of 11 varied operations, then walks undo and redo
        /// across all of them. hashes[i] is the state after i steps.
        /// </summary>
        static void HistoryTest()
        {
            var e = new Editor(Document.Blank(120, 90, White));
            var hashes = new List<long>(); hashes.Add(DocHash(e.Doc));
            e.SetFg(Px.Pack(255, 200, 30, 60)); e.T.BrushSize = 12;
            e.Stroke(Tool.Brush, new[] { new Point(10, 10), new Point(100, 70) }); hashes.Add(DocHash(e.Doc));
            e.AddLayer(null, null); hashes.Add(DocHash(e.Doc));
            e.Gradient(new Point(0, 0), new Point(120, 0)); hashes.Add(DocHash(e.Doc));
            e.ChangeLayer(e.Doc.Active, "Blend", l => l.Blend = BlendMode.Difference); hashes.Add(DocHash(e.Doc));
            e.SetSelection(Sel.Ellipse(120, 90, 20, 20, 80, 70), "sel"); hashes.Add(DocHash(e.Doc));
            e.ApplyEffect(Effects.Find("Gaussian blur"), new double[] { 3 }); hashes.Add(DocHash(e.Doc));
            e.Deselect(); hashes.Add(DocHash(e.Doc));
            e.Rotate(90); hashes.Add(DocHash(e.Doc));
            e.MergeDown(); hashes.Add(DocHash(e.Doc));
            e.Crop(new Int32Rect(5, 5, 50, 50), "Crop"); hashes.Add(DocHash(e.Doc));
            Check("History recorded every step", e.History.Steps.Count == hashes.Count - 1, e.History.Steps.Count + " steps");
            // undo to each state, in order
            bool all = true;
            // Starts at index 10, the state before the last step, and undoes down to 0, the blank
            // canvas.
            for (int i = hashes.Count - 2; i >= 0; i--)
            {
                e.Undo();
                if (DocHash(e.Doc) != hashes[i]) { all = false; Note("undo mismatch at " + i + " (" + e.History.Steps[i].Name + ")"); }
            }
            Check("Undo walks back through every state exactly", all, "");
            all = true;
            for (int i = 1; i < hashes.Count; i++)
            {
                e.Redo();
                if (DocHash(e.Doc) != hashes[i]) { all = false; Note("redo mismatch at " + i); }
            }
            Check("Redo walks forward through every state exactly", all, "");
            // JumpTo(n) must give the state after n steps, so JumpTo(3) matches hashes[3] and
            // JumpTo(Steps.Count) matches the newest state.
            e.JumpTo(3); Check("Jump to a history step", DocHash(e.Doc) == hashes[3], "");
            e.JumpTo(e.History.Steps.Count); Check("Jump back to the latest step", DocHash(e.Doc) == hashes[hashes.Count - 1], "");
            // redo is discarded by a new step
            e.JumpTo(2);
            e.AddLayer(null, null);
            // Two steps remain after JumpTo(2), and the new layer makes three; the nine later
            // steps must be gone.
            Check("A new step after undo discards the redo branch", e.History.Steps.Count == 3 && !e.History.CanRedo, "");
            // memory cap: paint many strokes and check only the changed bits are kept
            for (int i = 0; i < 70; i++)
                e.Stroke(Tool.Brush, new[] { new Point(i, 5), new Point(i + 3, 8) });
            // Seventy strokes on top of three steps would make 73, so the history must drop the
            // oldest entries to keep 50.
            Check("History is capped at " + 50 + " steps", e.History.Steps.Count == 50, e.History.Steps.Count.ToString());
            long bytes = 0; foreach (Step st in e.History.Steps) bytes += st.Bytes;
            // The limit is 50 × 120 × 90 = 540,000 bytes for all 50 steps, so the small strokes
            // must store much less than a full 120×90 area each.
            Check("Brush steps store only the changed rectangle", bytes < 50 * 120 * 90, (bytes / 1024) + " KB for 50 strokes");
        }

        /// <summary>
        /// Saves Sample.Make() in several formats inside the output folder and reloads each file.
        /// The sample .cwpx, .png, .jpg and .bmp are left there; alpha.png is deleted after its
        /// check.
        /// </summary>
        static void Files(string dir)
        {
            Document d = Sample.Make();
            {   // .cwpx round trip
                string f = Path.Combine(dir, "sample.cwpx");
                PixelFile.SaveCwpx(d, f);
                Document r = PixelFile.LoadCwpx(f);
                bool same = r.Width == d.Width && r.Height == d.Height && r.Layers.Count == d.Layers.Count;
                string why = "";
                // Stops at the first difference and keeps only its description for the log.
                for (int i = 0; same && i < d.Layers.Count; i++)
                {
                    Layer a = d.Layers[i], b = r.Layers[i];
                    if (a.Name != b.Name || a.Visible != b.Visible || a.Blend != b.Blend || a.Locked != b.Locked || Math.Abs(a.Opacity - b.Opacity) > 1e-6) { same = false; why = "props of " + a.Name; }
                    for (int p = 0; same && p < a.Px.Length; p++)
                        if (Px.Canon(a.Px[p]) != Px.Canon(b.Px[p])) { same = false; why = "pixel " + p + " of " + a.Name + ": " + P(a.Px[p]) + " vs " + P(b.Px[p]); }
                }
                Check(".cwpx save + reload is pixel-identical (" + d.Layers.Count + " layers)", same, why);
                var names = new List<string>(); foreach (Layer l in r.Layers) if (l.Blend != BlendMode.Normal) names.Add(l.Name + "=" + l.Blend);
                Note("layers: " + string.Join(", ", r.Layers.ConvertAll(delegate(Layer l) { return l.Name; }).ToArray()));
                Note("blend modes kept: " + string.Join(", ", names.ToArray()));
                // Expects at least two layers with a non-Normal blend in the reloaded document;
                // this relies on how Sample.Make builds its layers.
                Check("Blend modes and opacity survive the file", names.Count >= 2, "");
            }
            {   // PNG: exact round trip gives the composite
                int[] composite = Compositor.Flatten(d);
                string png = Path.Combine(dir, "sample.png");
                PixelFile.Export(d, png, 90);
                int w, h; int[] back = PixelFile.LoadImage(png, out w, out h);
                bool same = w == d.Width && h == d.Height;
                // PNG is lossless, so every pixel after Px.Canon must match the composite exactly.
                for (int i = 0; same && i < composite.Length; i++) if (Px.Canon(composite[i]) != Px.Canon(back[i])) same = false;
                Check("PNG export equals the composite", same, "");
                string jpg = Path.Combine(dir, "sample.jpg");
                PixelFile.Export(d, jpg, 92);
                int[] backJ = PixelFile.LoadImage(jpg, out w, out h);
                // The JPG result is compared with the composite placed over white, and the mean
                // absolute error over three channels of every pixel must be below 4.
                int[] over = Compositor.OnBackground(composite, unchecked((int)0xffffffff));
                double err = 0; for (int i = 0; i < backJ.Length; i++) err += Math.Abs(Px.R(backJ[i]) - Px.R(over[i])) + Math.Abs(Px.G(backJ[i]) - Px.G(over[i])) + Math.Abs(Px.B(backJ[i]) - Px.B(over[i]));
                err /= backJ.Length * 3;
                Check("JPG export decodes with the right size and small error", w == d.Width && h == d.Height && err < 4, "mean error " + err.ToString("0.00") + ", " + new FileInfo(jpg).Length / 1024 + " KB");
                string bmp = Path.Combine(dir, "sample.bmp"); PixelFile.Export(d, bmp, 0);
                PixelFile.LoadImage(bmp, out w, out h);
                Check("BMP export", w == d.Width && h == d.Height, "");
                Document back2 = PixelFile.Open(png);
                Check("Open PNG as one layer", back2.Layers.Count == 1 && back2.Width == d.Width, "");
                // A 30×20 transparent document with one pixel whose first Pack value is 77. That
                // exact value must survive the PNG round trip, and its neighbour must stay 0.
                Document t = Document.Blank(30, 20, 0); t.Layers[0].Px[5] = Px.Pack(77, 10, 200, 30);
                string tp = Path.Combine(dir, "alpha.png"); PixelFile.Export(t, tp, 0);
                int[] tb = PixelFile.LoadImage(tp, out w, out h);
                Check("PNG keeps partial transparency", tb[5] == Px.Pack(77, 10, 200, 30) && tb[6] == 0, P(tb[5]));
                File.Delete(tp);
            }
        }

        /// <summary>
        /// Timing checks on a 2000×1500 canvas. The full composite, dirty rectangle and stroke
        /// checks have millisecond limits; the effect timings are only logged.
        /// </summary>
        static void Perf()
        {
            const int W = 2000, H = 1500;
            var e = new Editor(Document.Blank(W, H, White));
            // Adds four TestImage layers over the white background, for five in all, using the
            // blend enum values 1 to 4 at 60% opacity.
            for (int i = 0; i < 4; i++) { var l = e.AddLayer(null, TestImage(W, H)); l.Blend = (BlendMode)(i + 1); l.Opacity = 0.6; }
            var sw = Stopwatch.StartNew();
            int[] comp = Compositor.Flatten(e.Doc);
            long full = sw.ElapsedMilliseconds;
            Check("Full composite of 2000×1500 with 5 layers", full < 1500, full + " ms");
            sw.Restart();
            // Re-composites only a 120×120 patch into the existing comp buffer; it must stay under
            // 15 ms.
            Compositor.Composite(e.Doc, new Int32Rect(900, 700, 120, 120), comp);
            double crop = sw.Elapsed.TotalMilliseconds;
            Check("Dirty-rectangle composite (120×120)", crop < 15, crop.ToString("0.00") + " ms");
            e.T.BrushSize = 60; e.T.Hardness = 0.5; e.T.Flow = 0.8;
            sw.Restart();
            var pts = new List<Point>();
            // 201 points along a sine wave from x 100 to 1700, swinging y by ±300 around 750.
            for (int i = 0; i <= 200; i++) pts.Add(new Point(100 + i * 8, 750 + Math.Sin(i / 10.0) * 300));
            e.Stroke(Tool.Brush, pts.ToArray());
            long stroke = sw.ElapsedMilliseconds;
            Check("Brush stroke across 2000×1500 (60 px, 200 segments)", stroke < 2000, stroke + " ms");
            // a few effects on the full image
            string[] names = { "Gaussian blur", "Sharpen", "Hue / Saturation", "Add noise", "Vignette" };
            for (int i = 0; i < names.Length; i++)
            {
                Effect fx = Effects.Find(names[i]);
                sw.Restart();
                // Uses the same parameters as the effect checks, so each effect does real work;
                // with no selection it presumably covers the whole active layer.
                e.ApplyEffect(fx, Values(fx));
                Note(names[i] + " on 2000×1500: " + sw.ElapsedMilliseconds + " ms");
            }
        }
    }
}
