/*
 * Builds sample photographs entirely in code: each scene is painted with vector brushes and
 * geometry, rasterised to pixels, lightly grained, and then encoded to disk with camera metadata.
 * Library produces one Spec per frame, and Write turns a Spec into a file. Write calls Render,
 * which calls Paint; Paint dispatches on the scene name to code built from small helpers that make
 * brushes, ridgelines, polygons and clouds. Every random choice comes from a Random seeded by the
 * Spec, so the same Spec always yields the same picture. Adding, removing or reordering random
 * draws in any scene changes every image that follows it for that seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Dratazo.Lens
{
    /// <summary>
    /// A small library of photographic scenes, painted procedurally so the
    /// sample folder never depends on files someone might not have. Each
    /// scene is built from gradient skies, layered relief and soft light;
    /// per-pixel noise gives it the grain of a real capture.
    /// </summary>
    public static class Samples
    {
        /// <summary>
        /// Paint's switch handles exactly these twelve names. Library picks scenes by index modulo
        /// this length and takes titles from a parallel array in the same order, so reordering the
        /// list also changes the file names.
        /// </summary>
        public static readonly string[] Scenes =
        {
            "sunset", "lake", "dunes", "city", "forest", "aurora",
            "meadow", "coast", "abstract", "autumn", "tropic", "lighthouse"
        };

        /// <summary>
        /// Describes one output file. Scene and Seed pick and drive the painting, W and H are the
        /// pixel size, and Ext picks the encoder. The camera and exposure fields become metadata,
        /// and Taken is used both as the metadata timestamp and as the file's last write time.
        /// Fields left at zero or empty are simply not written.
        /// </summary>
        public class Spec
        {
            public string Name;
            public string Scene;
            public string Camera, Make, LensModel;
            public int Seed;
            public int W;
            public int H;
            public int Iso;
            public double FNum, Shutter, Focal;
            public DateTime Taken;
            public int Orientation = 1;
            public string Ext = ".jpg";
        }

        /// <summary>
        /// Parses any hex form the WPF converter accepts, including #AARRGGBB with alpha, as in the
        /// translucent overlays further down.
        /// </summary>
        static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        static SolidColorBrush S(string hex) { var b = new SolidColorBrush(C(hex)); b.Freeze(); return b; }
        /// <summary>
        /// The alpha byte is a times 255, truncated, so a should lie in 0..1. For example, a = 0.35
        /// gives alpha 89.
        /// </summary>
        static SolidColorBrush S(Color c, double a) { var b = new SolidColorBrush(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B)); b.Freeze(); return b; }

        /// <summary>
        /// Makes a top-to-bottom gradient with stops spaced evenly. Three colours land at offsets
        /// 0, 0.5 and 1, and a single colour sits at 0. The default relative mapping stretches the
        /// gradient over whatever shape it fills.
        /// </summary>
        static LinearGradientBrush V(params string[] stops)
        {
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            for (int i = 0; i < stops.Length; i++)
                b.GradientStops.Add(new GradientStop(C(stops[i]), stops.Length == 1 ? 0 : (double)i / (stops.Length - 1)));
            b.Freeze(); return b;
        }

        /// <summary>
        /// Makes a radial falloff with alpha a*255 at the centre, a*110 at 35% of the radius and
        /// zero at the edge. For a = 0.95 that gives 242, then 104, then 0.
        /// </summary>
        static RadialGradientBrush Glow(Color c, double a)
        {
            var b = new RadialGradientBrush();
            b.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(a * 110), c.R, c.G, c.B), 0.35));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            b.Freeze(); return b;
        }

        /// <summary>
        /// Builds a mountain-like skyline by midpoint displacement over 129 samples, which is 2^7 +
        /// 1. The two ends get random heights around baseY. Each pass halves the step and fills
        /// each midpoint with the average of its neighbours plus noise, and the noise amplitude
        /// shrinks by the rough factor after every pass. Step sizes run 128, 64, ..., 2, so the
        /// last pass fills every odd index. A rough value near 1 keeps fine detail jagged; a
        /// smaller value smooths it.
        /// </summary>
        static Geometry Ridge(Random rnd, double w, double h, double baseY, double amp, double rough)
        {
            int n = 129; var pts = new double[n];
            pts[0] = baseY + (rnd.NextDouble() - 0.5) * amp;
            pts[n - 1] = baseY + (rnd.NextDouble() - 0.5) * amp;
            double a = amp;
            for (int step = n - 1; step > 1; step /= 2, a *= rough)
                for (int i = step / 2; i < n; i += step)
                    pts[i] = (pts[i - step / 2] + pts[Math.Min(n - 1, i + step / 2)]) / 2 + (rnd.NextDouble() - 0.5) * a;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The closed figure runs from the bottom-left corner along the ridge to the
                // bottom-right corner. Filling it therefore covers everything below the ridge line
                // down to h.
                ctx.BeginFigure(new Point(0, h), true, true);
                for (int i = 0; i < n; i++) ctx.LineTo(new Point(w * i / (n - 1), pts[i]), true, true);
                ctx.LineTo(new Point(w, h), true, true);
            }
            g.Freeze(); return g;
        }

        /// <summary>
        /// Makes a closed, filled polygon through the given points. It needs at least one point,
        /// because it starts at pts[0].
        /// </summary>
        static Geometry Poly(params Point[] pts)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i], true, true);
            }
            g.Freeze(); return g;
        }

        /// <summary>
        /// Makes a puff of seven overlapping radial glows, each 1.6 times wider than it is tall.
        /// They scatter by up to ±1.1·s horizontally and ±0.25·s vertically, with radii between
        /// 0.5·s and 1.1·s. Each call uses 21 random draws.
        /// </summary>
        static void Cloud(DrawingContext dc, Random rnd, double x, double y, double s, Color c, double a)
        {
            for (int i = 0; i < 7; i++)
            {
                double cx = x + (rnd.NextDouble() - 0.5) * s * 2.2, cy = y + (rnd.NextDouble() - 0.5) * s * 0.5;
                double r = s * (0.5 + rnd.NextDouble() * 0.6);
                dc.DrawEllipse(Glow(c, a), null, new Point(cx, cy), r * 1.6, r);
            }
        }

        /// <summary>
        /// Draws the named scene into dc in device units of w by h. Shapes are painted back to
        /// front, so later layers cover earlier ones. A name with no matching case draws nothing
        /// and leaves the bitmap transparent.
        /// </summary>
        static void Paint(DrawingContext dc, string scene, int seed, double w, double h)
        {
            var rnd = new Random(seed);
            var full = new Rect(0, 0, w, h);
            switch (scene)
            {
                case "sunset":
                    dc.DrawRectangle(V("#2B1B4A", "#7A2E6B", "#E2614A", "#F6B05A", "#FCD9A0"), null, full);
                    // The glow's centre is random between 35% and 65% of the width. The solid disc
                    // below it is always at the centre.
                    dc.DrawEllipse(Glow(C("#FFE6A8"), 0.95), null, new Point(w * (0.35 + rnd.NextDouble() * 0.3), h * 0.58), w * 0.32, w * 0.32);
                    dc.DrawEllipse(S("#FFF1C9"), null, new Point(w * 0.5, h * 0.6), w * 0.045, w * 0.045);
                    for (int i = 0; i < 4; i++) Cloud(dc, rnd, w * rnd.NextDouble(), h * (0.15 + rnd.NextDouble() * 0.25), w * 0.06, C("#FFB38A"), 0.35);
                    string[] shades = { "#8E4D7A", "#6A3463", "#47234D", "#2A1531" };
                    // Ridges start lower and get flatter as i grows. The baseline goes from 0.58h
                    // in steps of 0.09h, and the amplitude goes from 0.22h in steps of 0.03h. Each
                    // later, darker band covers the lower part of the one before.
                    for (int i = 0; i < 4; i++)
                        dc.DrawGeometry(S(shades[i]), null, Ridge(rnd, w, h, h * (0.58 + i * 0.09), h * (0.22 - i * 0.03), 0.55));
                    for (int i = 0; i < 6; i++)   // birds
                    {
                        double x = w * (0.3 + rnd.NextDouble() * 0.4), y = h * (0.25 + rnd.NextDouble() * 0.15), k = w * 0.012;
                        // Two upward-bowed quadratic curves meet at (x, y) to form one bird. They
                        // are only stroked, with a line at least 1.5 units wide.
                        var g = new StreamGeometry(); using (var c = g.Open())
                        { c.BeginFigure(new Point(x - k, y), false, false); c.QuadraticBezierTo(new Point(x - k / 2, y - k * 0.6), new Point(x, y), true, true); c.QuadraticBezierTo(new Point(x + k / 2, y - k * 0.6), new Point(x + k, y), true, true); }
                        dc.DrawGeometry(null, new Pen(S("#2A1531"), Math.Max(1.5, w * 0.002)), g);
                    }
                    break;

                case "lake":
                    dc.DrawRectangle(V("#5C9BD6", "#9CC7EA", "#DDEBF2"), null, new Rect(0, 0, w, h * 0.55));
                    for (int i = 0; i < 5; i++) Cloud(dc, rnd, w * rnd.NextDouble(), h * (0.08 + rnd.NextDouble() * 0.2), w * 0.07, Colors.White, 0.8);
                    // The hills are recorded once into a DrawingGroup so the same shapes can be
                    // drawn again as the reflection. The transparent rectangle spans the whole sky
                    // band inside the group.
                    var hills = new DrawingGroup();
                    using (var c = hills.Open())
                    {
                        c.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h * 0.55));
                        c.DrawGeometry(S("#7D93A8"), null, Ridge(rnd, w, h * 0.55, h * 0.30, h * 0.25, 0.55));
                        c.DrawGeometry(S("#4F7A5A"), null, Ridge(rnd, w, h * 0.55, h * 0.43, h * 0.10, 0.6));
                        c.DrawGeometry(S("#2F5A3C"), null, Ridge(rnd, w, h * 0.55, h * 0.50, h * 0.05, 0.7));
                    }
                    hills.Freeze(); dc.DrawDrawing(hills);
                    dc.DrawRectangle(V("#3E6E8E", "#6B9DBB", "#2C516A"), null, new Rect(0, h * 0.55, w, h * 0.45));
                    // The matrix maps y to 1.1h − y, which mirrors the hills about y = 0.55h, the
                    // horizon. For example, a hill top at 0.3h lands at 0.8h. The transform and
                    // the opacity are pushed in that order, so the two Pops undo them in reverse.
                    dc.PushTransform(new MatrixTransform(1, 0, 0, -1, 0, h * 1.10));
                    dc.PushOpacity(0.45); dc.DrawDrawing(hills); dc.Pop(); dc.Pop();
                    for (int i = 0; i < 70; i++)   // ripples
                    {
                        // Here x is the ripple's width, from 0.02w to 0.12w. Its horizontal
                        // position is drawn separately inside the Rect call.
                        double y = h * (0.57 + rnd.NextDouble() * 0.42), x = w * (0.02 + rnd.NextDouble() * 0.1);
                        dc.DrawRectangle(S(Colors.White, 0.12 + rnd.NextDouble() * 0.15), null, new Rect(w * rnd.NextDouble(), y, x, Math.Max(1, h * 0.0025)));
                    }
                    break;

                case "dunes":
                    dc.DrawRectangle(V("#7FB4E0", "#CFE3EE", "#F3DDB8"), null, full);
                    dc.DrawEllipse(Glow(Colors.White, 0.9), null, new Point(w * 0.8, h * 0.18), w * 0.12, w * 0.12);
                    var layers = new[] { new[] { "#E9B77A", "#DE9A5A", "#C9773D", "#B3602D" }, new[] { "#B98457", "#A86A3E", "#8C5129", "#6E3C1D" } };
                    // Each dune is a sunlit polygon peaking at a random x. A shadow polygon then
                    // runs from that peak down the right side. Bands with larger k sit lower and
                    // are drawn over the ones above.
                    for (int k = 0; k < 4; k++)
                    {
                        double baseY = h * (0.48 + k * 0.13);
                        double peak = w * (0.15 + rnd.NextDouble() * 0.7);
                        var pts = new[] { new Point(0, h), new Point(0, baseY + h * 0.05), new Point(peak, baseY - h * 0.06), new Point(w, baseY + h * 0.08), new Point(w, h) };
                        dc.DrawGeometry(S(layers[0][k]), null, Poly(pts));
                        dc.DrawGeometry(S(layers[1][k]), null, Poly(new Point(peak, baseY - h * 0.06), new Point(w, baseY + h * 0.08), new Point(w, h), new Point(peak + w * 0.1, h)));
                    }
                    break;

                case "city":
                    dc.DrawRectangle(V("#070B1E", "#141D45", "#3B2A62", "#C4577A"), null, full);
                    for (int i = 0; i < 260; i++)   // stars
                        dc.DrawEllipse(S(Colors.White, 0.3 + rnd.NextDouble() * 0.6), null, new Point(w * rnd.NextDouble(), h * rnd.NextDouble() * 0.55), 0.8 + rnd.NextDouble() * 1.4, 0.8 + rnd.NextDouble() * 1.4);
                    dc.DrawEllipse(Glow(C("#F7F1D8"), 0.7), null, new Point(w * 0.78, h * 0.2), w * 0.09, w * 0.09);
                    dc.DrawEllipse(S("#F7F1D8"), null, new Point(w * 0.78, h * 0.2), w * 0.03, w * 0.03);
                    // Buildings are placed left to right with a 0.004w gap until bx reaches w, so
                    // the last one may run past the right edge. The colour channels stay dark: red
                    // 18–35, green 20–37, blue 40–69.
                    for (double bx = 0; bx < w;)   // skyline
                    {
                        double bw = w * (0.04 + rnd.NextDouble() * 0.07), bh = h * (0.2 + rnd.NextDouble() * 0.45);
                        var col = Color.FromRgb((byte)(18 + rnd.Next(18)), (byte)(20 + rnd.Next(18)), (byte)(40 + rnd.Next(30)));
                        var r = new Rect(bx, h - bh, bw, bh);
                        dc.DrawRectangle(new SolidColorBrush(col), null, r);
                        // Window cells are at least 4 units. Rows step by 1.8 cells and columns by
                        // 1.5 cells, and about 42% of slots are lit. Of the lit ones, about 80%
                        // are warm and the rest cool.
                        double cell = Math.Max(4, w * 0.008);
                        for (double y = r.Top + cell; y < h - cell; y += cell * 1.8)
                            for (double x = r.Left + cell * 0.6; x < r.Right - cell; x += cell * 1.5)
                                if (rnd.NextDouble() < 0.42)
                                    dc.DrawRectangle(S(rnd.NextDouble() < 0.8 ? C("#FFD27A") : C("#8FD3FF"), 0.55 + rnd.NextDouble() * 0.45), null, new Rect(x, y, cell * 0.7, cell));
                        bx += bw + w * 0.004;
                    }
                    // A translucent dark gradient over the bottom quarter deepens the bases of the
                    // buildings.
                    dc.DrawRectangle(V("#00000000", "#AA0A0F25"), null, new Rect(0, h * 0.75, w, h * 0.25));
                    break;

                case "forest":
                    dc.DrawRectangle(V("#C9DCD2", "#E7EFE6", "#A7C2B0"), null, full);
                    string[] greens = { "#9DB7A6", "#7A9C86", "#567D66", "#355C47", "#1E3D2E" };
                    for (int i = 0; i < greens.Length; i++)
                    {
                        double baseY = h * (0.45 + i * 0.12);
                        // Each row of triangular crowns runs from 5% beyond the left edge to 5%
                        // beyond the right, so the frame edges are covered. The step is 45–85% of
                        // a tree's width, which makes neighbours overlap. Trees in later rows are
                        // up to twice as tall, since the height factor is 1 + 0.25i.
                        for (double x = -w * 0.05; x < w * 1.05;)   // a row of tree crowns
                        {
                            double th = h * (0.18 + rnd.NextDouble() * 0.2) * (1 + i * 0.25), tw = th * 0.32;
                            dc.DrawGeometry(S(greens[i]), null, Poly(new Point(x, baseY), new Point(x + tw / 2, baseY - th), new Point(x + tw, baseY)));
                            x += tw * (0.45 + rnd.NextDouble() * 0.4);
                        }
                        // The solid fill starts one unit above the baseline, so it overlaps the
                        // bases of the triangles.
                        dc.DrawRectangle(S(greens[i]), null, new Rect(0, baseY - 1, w, h - baseY + 1));
                        // A band that fades from transparent to pale and back sits across each
                        // row's baseline and reads as mist.
                        dc.DrawRectangle(V("#00FFFFFF", "#55F2F5EF", "#00FFFFFF"), null, new Rect(0, baseY - h * 0.08, w, h * 0.12));
                    }
                    break;

                case "aurora":
                    dc.DrawRectangle(V("#030712", "#0B1D3A", "#123A4F"), null, full);
                    for (int i = 0; i < 320; i++)
                        dc.DrawEllipse(S(Colors.White, 0.25 + rnd.NextDouble() * 0.7), null, new Point(w * rnd.NextDouble(), h * rnd.NextDouble() * 0.7), 0.7 + rnd.NextDouble(), 0.7 + rnd.NextDouble());
                    for (int b = 0; b < 3; b++)
                    {
                        var col = b == 1 ? C("#B266FF") : C("#3DFFB0");
                        double baseY = h * (0.2 + b * 0.1);
                        for (int i = 0; i < 40; i++)   // wavering aurora curtains
                        {
                            // The curtain's sway comes from a sine of the column index, the seed
                            // and the band, not from rnd. Its amplitude is ±0.06h. Each strip is
                            // w/40 + 2 wide, so neighbouring strips overlap by two units.
                            double x = w * i / 40, offset = Math.Sin(i * 0.35 + seed + b) * h * 0.06;
                            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, col.R, col.G, col.B), 0));
                            brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(50 + rnd.Next(50)), col.R, col.G, col.B), 0.7));
                            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, col.R, col.G, col.B), 1));
                            dc.DrawRectangle(brush, null, new Rect(x, baseY + offset - h * 0.18, w / 40 + 2, h * 0.28));
                        }
                    }
                    dc.DrawGeometry(S("#D9E4EE"), null, Ridge(rnd, w, h, h * 0.7, h * 0.2, 0.55));
                    dc.DrawGeometry(S("#0D1B2A"), null, Ridge(rnd, w, h, h * 0.85, h * 0.08, 0.6));
                    break;

                case "meadow":
                    dc.DrawRectangle(V("#4FA3E3", "#A9D8F5", "#EAF6FB"), null, new Rect(0, 0, w, h * 0.6));
                    for (int i = 0; i < 4; i++) Cloud(dc, rnd, w * rnd.NextDouble(), h * (0.1 + rnd.NextDouble() * 0.25), w * 0.06, Colors.White, 0.85);
                    dc.DrawGeometry(S("#7FB069"), null, Ridge(rnd, w, h, h * 0.58, h * 0.06, 0.6));
                    dc.DrawRectangle(V("#7FB069", "#4E8B3A", "#2F6326"), null, new Rect(0, h * 0.62, w, h * 0.38));
                    string[] bloom = { "#F25C78", "#FFD166", "#F7F7F7", "#B06AE0", "#FF8C42" };
                    for (int i = 0; i < 1400; i++)   // flowers growing larger towards the viewer
                    {
                        // Raising a uniform value to the power 0.7 pushes it towards 1, so more
                        // flowers fall near the bottom of the frame. For example, 0.5 becomes
                        // about 0.62.
                        double y = h * (0.6 + Math.Pow(rnd.NextDouble(), 0.7) * 0.4);
                        // The size grows linearly from 1 at the horizon (0.6h) to 1 + 0.006w at
                        // the bottom edge. With w = 1800, the front flowers reach a radius of
                        // 11.8.
                        double s = 1 + (y - h * 0.6) / (h * 0.4) * w * 0.006;
                        dc.DrawEllipse(S(bloom[rnd.Next(bloom.Length)]), null, new Point(w * rnd.NextDouble(), y), s, s * 0.8);
                    }
                    double tx = w * (0.2 + rnd.NextDouble() * 0.6), ty = h * 0.6;   // a tree
                    dc.DrawRectangle(S("#4A3222"), null, new Rect(tx - w * 0.008, ty - h * 0.18, w * 0.016, h * 0.2));
                    for (int i = 0; i < 9; i++) dc.DrawEllipse(S(i % 2 == 0 ? "#2F6B33" : "#3E8441"), null, new Point(tx + (rnd.NextDouble() - 0.5) * w * 0.12, ty - h * 0.22 + (rnd.NextDouble() - 0.5) * h * 0.10), w * 0.05, h * 0.07);
                    break;

                case "coast":
                    dc.DrawRectangle(V("#87C5EB", "#D7EEF7"), null, new Rect(0, 0, w, h * 0.5));
                    dc.DrawRectangle(V("#1F7FA6", "#2FA7C4", "#7FD3D9"), null, new Rect(0, h * 0.5, w, h * 0.3));
                    // The sand is a low ridge at 0.8h. It covers the bottom of the sea band, which
                    // ends at the same line.
                    dc.DrawGeometry(V("#F2DFB4", "#E3C58E"), null, Ridge(rnd, w, h, h * 0.8, h * 0.05, 0.5));
                    for (int i = 0; i < 6; i++)   // foam lines at the shore
                    {
                        double y = h * (0.6 + i * 0.035);
                        var g = new StreamGeometry(); using (var c = g.Open())
                        { c.BeginFigure(new Point(0, y), false, false); for (double x = 0; x <= w; x += w / 24) c.QuadraticBezierTo(new Point(x + w / 48, y - h * 0.01), new Point(x + w / 24, y), true, true); }
                        dc.DrawGeometry(null, new Pen(S(Colors.White, 0.35), Math.Max(1, h * 0.003)), g);
                    }
                    // The cliff is a fixed polygon on the right. The lighter cap after it shares
                    // three of its top vertices.
                    dc.DrawGeometry(S("#5B5F4D"), null, Poly(new Point(w * 0.65, h * 0.5), new Point(w * 0.72, h * 0.32), new Point(w * 0.85, h * 0.28), new Point(w, h * 0.3), new Point(w, h * 0.62), new Point(w * 0.7, h * 0.6)));
                    dc.DrawGeometry(S("#7F8A5E"), null, Poly(new Point(w * 0.72, h * 0.32), new Point(w * 0.85, h * 0.28), new Point(w, h * 0.3), new Point(w, h * 0.34), new Point(w * 0.8, h * 0.33)));
                    break;

                case "abstract":
                    dc.DrawRectangle(V("#1C1A2E", "#2C2148"), null, full);
                    string[] tones = { "#FF6B6B", "#FFD93D", "#6BCB77", "#4D96FF", "#C77DFF", "#FF9F45" };
                    for (int i = 0; i < 26; i++)   // soft blobs with hard neighbours
                    {
                        double r = w * (0.04 + rnd.NextDouble() * 0.16);
                        dc.DrawEllipse(S(C(tones[rnd.Next(tones.Length)]), 0.35 + rnd.NextDouble() * 0.4), null, new Point(w * rnd.NextDouble(), h * rnd.NextDouble()), r, r);
                    }
                    for (int i = 0; i < 8; i++)   // crisp rectangles
                        dc.DrawRectangle(null, new Pen(S(Colors.White, 0.5), Math.Max(1, w * 0.002)), new Rect(w * rnd.NextDouble(), h * rnd.NextDouble(), w * 0.15, w * 0.15));
                    break;

                case "autumn":
                    dc.DrawRectangle(V("#9CC9E8", "#F3E6D0"), null, new Rect(0, 0, w, h * 0.55));
                    dc.DrawRectangle(V("#6F7A3A", "#4E4A22"), null, new Rect(0, h * 0.5, w, h * 0.5));
                    // The road narrows from 0.05w–0.95w at the bottom edge to 0.47w–0.53w at the
                    // horizon. The thin centre line follows the same taper.
                    dc.DrawGeometry(V("#5C5A5A", "#3A3838"), null, Poly(new Point(w * 0.47, h * 0.5), new Point(w * 0.53, h * 0.5), new Point(w * 0.95, h), new Point(w * 0.05, h)));   // road in perspective
                    dc.DrawGeometry(S("#E8E3C8"), null, Poly(new Point(w * 0.497, h * 0.5), new Point(w * 0.503, h * 0.5), new Point(w * 0.51, h), new Point(w * 0.49, h)));
                    for (int side = 0; side < 2; side++)
                    {
                        for (int i = 0; i < 14; i++)
                        {
                            // t runs from 0 to 13/14, moving each tree outward from the road, down
                            // the frame and up in size. The scale goes from 0.3 to about 1.79, so
                            // nearer trees are roughly six times larger.
                            double t = i / 14.0;
                            double x = side == 0 ? w * (0.45 - t * 0.5) : w * (0.55 + t * 0.5);
                            double scale = 0.3 + t * 1.6;
                            double y = h * (0.5 + t * 0.45);
                            dc.DrawRectangle(S("#3B2A1E"), null, new Rect(x - w * 0.004 * scale, y - h * 0.15 * scale, w * 0.008 * scale, h * 0.15 * scale));
                            for (int c = 0; c < 7; c++)
                                dc.DrawEllipse(S(C(new[] { "#E2711D", "#CC5803", "#FFB627", "#9E2A2B", "#E09F3E" }[rnd.Next(5)]), 0.9), null, new Point(x + (rnd.NextDouble() - 0.5) * w * 0.05 * scale, y - h * 0.18 * scale + (rnd.NextDouble() - 0.5) * h * 0.06 * scale), w * 0.025 * scale, h * 0.04 * scale);
                        }
                    }
                    break;

                case "tropic":
                    dc.DrawRectangle(V("#4CC9F0", "#B8F2FF"), null, new Rect(0, 0, w, h * 0.5));
                    dc.DrawRectangle(V("#00B4C6", "#48E0D2", "#A8F0E0"), null, new Rect(0, h * 0.5, w, h * 0.25));
                    dc.DrawGeometry(V("#FFF1C1", "#F4D58D"), null, Ridge(rnd, w, h, h * 0.75, h * 0.04, 0.5));
                    double tree = w * (0.25 + rnd.NextDouble() * 0.2);   // a palm: bent trunk + swept fronds
                    var trunk = new StreamGeometry(); using (var c = trunk.Open())
                    { c.BeginFigure(new Point(tree, h * 0.85), false, false); c.QuadraticBezierTo(new Point(tree + w * 0.02, h * 0.55), new Point(tree + w * 0.09, h * 0.30), true, true); }
                    dc.DrawGeometry(null, new Pen(S("#7A5230"), w * 0.014), trunk);
                    var head = new Point(tree + w * 0.09, h * 0.30);
                    for (int i = 0; i < 7; i++)
                    {
                        // The angles span −0.05π to about −0.86π, so the cosine spreads the tips
                        // left and right. The y formula adds |sin|·0.5·len + 0.25·len, which
                        // places every tip below the crown, so the fronds droop.
                        double ang = -Math.PI * (0.05 + i / 7.0 * 0.95), len = w * 0.13;
                        var tip = new Point(head.X + Math.Cos(ang) * len, head.Y - Math.Sin(ang) * len * 0.5 + len * 0.25);
                        var g = new StreamGeometry(); using (var c = g.Open())
                        { c.BeginFigure(head, true, true); c.QuadraticBezierTo(new Point((head.X + tip.X) / 2, Math.Min(head.Y, tip.Y) - len * 0.15), tip, true, true); c.QuadraticBezierTo(new Point((head.X + tip.X) / 2, Math.Min(head.Y, tip.Y) + len * 0.02), head, true, true); }
                        dc.DrawGeometry(S(i % 2 == 0 ? "#2D8A4E" : "#38A55E"), null, g);
                    }
                    dc.DrawEllipse(Glow(Colors.White, 0.8), null, new Point(w * 0.82, h * 0.15), w * 0.08, w * 0.08);
                    break;

                case "lighthouse":
                    dc.DrawRectangle(V("#F5A962", "#F7C59F", "#A5C9E1"), null, new Rect(0, 0, w, h * 0.6));
                    dc.DrawRectangle(V("#3D6E8F", "#244A63"), null, new Rect(0, h * 0.6, w, h * 0.4));
                    dc.DrawGeometry(S("#3F3A33"), null, Poly(new Point(0, h * 0.62), new Point(w * 0.35, h * 0.58), new Point(w * 0.7, h * 0.66), new Point(w * 0.8, h), new Point(0, h)));
                    double lx = w * 0.3, lw = w * 0.12, top = h * 0.28, foot = h * 0.6;
                    // The tower narrows from its full width lw at the foot to 0.64·lw at the top.
                    var tower = Poly(new Point(lx - lw / 2, foot), new Point(lx - lw * 0.32, top), new Point(lx + lw * 0.32, top), new Point(lx + lw / 2, foot));
                    dc.DrawGeometry(S("#F4F1EA"), null, tower);
                    // The full-width red bands are clipped to the tower outline. They start at
                    // 12%, 37%, 62% and 87% of the tower height, and each is 11% of it tall. The
                    // clip must be popped before the gallery and roof, which extend past the
                    // tower's edges.
                    dc.PushClip(tower);
                    for (int i = 0; i < 4; i++)
                        dc.DrawRectangle(S("#C8423C"), null, new Rect(0, top + (foot - top) * (0.12 + i * 0.25), w, (foot - top) * 0.11));
                    dc.Pop();
                    dc.DrawRectangle(S("#2E2B27"), null, new Rect(lx - lw * 0.4, top - h * 0.05, lw * 0.8, h * 0.05));
                    dc.DrawEllipse(Glow(C("#FFF3B0"), 0.9), null, new Point(lx, top - h * 0.025), w * 0.12, w * 0.12);
                    dc.DrawGeometry(S("#2E2B27"), null, Poly(new Point(lx - lw * 0.42, top - h * 0.05), new Point(lx, top - h * 0.085), new Point(lx + lw * 0.42, top - h * 0.05)));
                    for (int i = 0; i < 40; i++)
                        dc.DrawRectangle(S(Colors.White, 0.2), null, new Rect(w * rnd.NextDouble(), h * (0.62 + rnd.NextDouble() * 0.38), w * (0.02 + rnd.NextDouble() * 0.06), Math.Max(1, h * 0.002)));
                    break;
            }
        }

        /// <summary>
        /// Rasterises the scene at 96 DPI, so one drawing unit is one pixel, and then adds optional
        /// grain. The grain uses its own Random seeded from seed*31+7, so it does not disturb the
        /// painting's sequence.
        /// </summary>
        public static PixelBuffer Render(string scene, int seed, int w, int h, double noise)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen()) Paint(dc, scene, seed, w, h);
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var pb = PixelBuffer.From(bmp);
            if (noise > 0)   // grain
            {
                var rnd = new Random(seed * 31 + 7);
                var px = pb.Px;
                for (int i = 0; i < px.Length; i += 4)
                {
                    // Adding two uniforms and subtracting 1 gives a triangular spread over (−1,
                    // 1), which is then scaled by noise and truncated toward zero. With noise 5,
                    // the offsets fall between −4 and 4.
                    int n = (int)((rnd.NextDouble() + rnd.NextDouble() - 1) * noise);
                    // The same offset goes to the first three bytes of each four-byte pixel,
                    // clamped to 0..255. The fourth byte is left unchanged.
                    for (int c = 0; c < 3; c++) { int v = px[i + c] + n; px[i + c] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v); }
                }
            }
            return pb;
        }

        /// <summary>
        /// Packs a rational into 64 bits: the numerator in the low 32 bits and the denominator in
        /// the high 32. For example, FNum 2.8 with den 10 gives 28 | (10 &lt;&lt; 32), and a 1/250
        /// shutter with den 100000 gives 400 over 100000.
        /// </summary>
        static ulong Rat(double v, uint den)
        {
            uint num = (uint)Math.Round(v * den);
            return num | ((ulong)den << 32);
        }

        /// <summary>
        /// Renders the Spec and writes it to folder/Name+Ext, replacing any existing file. It
        /// returns the full path. Metadata is attached only for JPEG and TIFF.
        /// </summary>
        public static string Write(Spec s, string folder)
        {
            Directory.CreateDirectory(folder);
            // GIF output gets no grain; every other format uses a grain strength of 5.
            var pb = Render(s.Scene, s.Seed, s.W, s.H, s.Ext == ".gif" ? 0 : 5);
            // When Orientation is 6, the pixels pass through Processor.Orient before encoding.
            // Orientation 6 is also the value written into the metadata below.
            if (s.Orientation == 6) pb = Processor.Orient(pb, 8, 0, false, false);
            var path = Path.Combine(folder, s.Name + s.Ext);
            BitmapSource frame = pb.ToBitmap();
            BitmapEncoder enc;
            BitmapMetadata meta = null;
            switch (s.Ext)
            {
                case ".png": enc = new PngBitmapEncoder(); break;
                case ".bmp": enc = new BmpBitmapEncoder(); break;
                case ".gif": enc = new GifBitmapEncoder(); break;
                case ".tif":
                    enc = new TiffBitmapEncoder(); meta = new BitmapMetadata("tiff");
                    break;
                // Any extension other than .png, .bmp, .gif or .tif falls through to JPEG at
                // quality 92.
                default:
                    enc = new JpegBitmapEncoder { QualityLevel = 92 }; meta = new BitmapMetadata("jpg");
                    break;
            }
            if (s.Ext != ".png" && s.Ext != ".gif")
            {
                // BMP, TIFF and JPEG frames are converted to 24-bit BGR with no alpha. PNG and GIF
                // keep the buffer's own format.
                var conv = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
                conv.Freeze(); frame = conv;
            }
            if (meta != null)
            {
                // JPEG keeps its EXIF block under the APP1 segment, while TIFF has its IFD at the
                // root. Every query below is built on this prefix.
                string root = s.Ext == ".tif" ? "/ifd" : "/app1/ifd";
                try
                {
                    // The capture time is formatted with the invariant culture in the
                    // colon-separated EXIF style, so the result does not depend on the machine's
                    // locale.
                    meta.SetQuery(root + "/exif/{ushort=36867}", s.Taken.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                }
                catch { }
                // Each tag is set in its own try, so a tag the encoder rejects is skipped without
                // stopping the others or the write.
                try { meta.CameraModel = s.Camera; } catch { }
                try { meta.CameraManufacturer = s.Make; } catch { }
                // The ISO, aperture, shutter, focal length and lens tags are written only when
                // their Spec value is positive or non-empty.
                try { if (s.Iso > 0) meta.SetQuery(root + "/exif/{ushort=34855}", (ushort)s.Iso); } catch { }
                try { if (s.FNum > 0) meta.SetQuery(root + "/exif/{ushort=33437}", Rat(s.FNum, 10)); } catch { }
                try { if (s.Shutter > 0) meta.SetQuery(root + "/exif/{ushort=33434}", Rat(s.Shutter, 100000)); } catch { }
                try { if (s.Focal > 0) meta.SetQuery(root + "/exif/{ushort=37386}", Rat(s.Focal, 10)); } catch { }
                try { if (!string.IsNullOrEmpty(s.LensModel)) meta.SetQuery(root + "/exif/{ushort=42036}", s.LensModel); } catch { }
                // Orientation goes in the top IFD rather than the EXIF sub-block, and only when it
                // differs from the default of 1.
                try { if (s.Orientation != 1) meta.SetQuery(root + "/{ushort=274}", (ushort)s.Orientation); } catch { }   // ifd0 so the orientation is reachable
            }
            enc.Frames.Add(BitmapFrame.Create(frame, null, meta, null));
            using (var fs = new FileStream(path, FileMode.Create)) enc.Save(fs);
            // The file's modification time is set to the capture time, after the stream has been
            // closed.
            File.SetLastWriteTime(path, s.Taken);
            return path;
        }

        /// <summary>
        /// Builds the specs for a sample library: scenes cycle through the
        /// list, camera, make and lens rotate through a few bodies, exposure
        /// values are drawn from a fixed seed and capture dates start in April
        /// 2026, a little over two days apart. Lighthouse frames and every
        /// seventh frame from the sixth on are portrait. The eighth frame is
        /// written as PNG and the tenth as TIFF.
        /// </summary>
        public static List<Spec> Library(int count, int longEdge)
        {
            // The camera, make and lens arrays are indexed together by i modulo 5, so each entry
            // at the same index describes one body.
            string[] cams = { "Kestrel 24", "Orbit M2", "Fieldnote S", "Kestrel 24", "Pocket One" };
            string[] makes = { "Northlight", "Halden", "Marlow & Fry", "Northlight", "Tinybox" };
            string[] lens = { "35mm f/1.8", "18-55mm", "50mm f/1.4", "24-70mm f/2.8", "28mm" };
            string[] titles = { "Sunset ridge", "Still lake", "Dune walk", "City lights", "Pine mist", "Northern sky", "Spring meadow", "Cliff coast", "Colour study", "Autumn road", "Palm bay", "Harbour light" };
            // A fixed seed of 42 makes the exposure values and time offsets the same on every run
            // for a given count.
            var list = new List<Spec>(); var date = new DateTime(2026, 4, 3, 7, 12, 0); var rnd = new Random(42);
            for (int i = 0; i < count; i++)
            {
                var s = new Spec();
                int scene = i % Scenes.Length;
                s.Scene = Scenes[scene]; s.Seed = 100 + i * 17;
                // Portrait frames are every lighthouse (i % 12 == 11) plus i = 5, 12, 19 and so
                // on. For a long edge of 1800, a portrait frame is 1200 wide by 1800 tall, and the
                // other frames are 1800 by 1200. The short side is truncated.
                bool tall = s.Scene == "lighthouse" || (i % 7 == 5);
                s.W = tall ? (int)(longEdge * 2 / 3.0) : longEdge;
                s.H = tall ? longEdge : (int)(longEdge * 2 / 3.0);
                int c = i % cams.Length;
                s.Camera = cams[c]; s.Make = makes[c]; s.LensModel = lens[c];
                // Each spec makes five draws in a fixed order: ISO, aperture, shutter, focal
                // length, then minutes. Reordering them changes every later spec.
                s.Iso = (new[] { 100, 200, 400, 800, 1600 })[rnd.Next(5)];
                s.FNum = (new[] { 1.8, 2.8, 4.0, 5.6, 8.0, 11.0 })[rnd.Next(6)];
                s.Shutter = (new[] { 1.0 / 1000, 1.0 / 250, 1.0 / 125, 1.0 / 60, 1.0 / 30 })[rnd.Next(5)];
                s.Focal = (new[] { 24.0, 35, 50, 85 })[rnd.Next(4)];
                // Frames are spaced 2.3 days apart, and each gets up to 599 extra minutes.
                s.Taken = date.AddDays(i * 2.3).AddMinutes(rnd.Next(600));
                // The name is the title in lower case, with hyphens, plus a two-digit pass number.
                // For example, i = 0 gives "sunset-ridge-01" and i = 12 gives "sunset-ridge-02".
                s.Name = titles[scene].Replace(" ", "-").ToLowerInvariant() + "-" + (i / Scenes.Length + 1).ToString("00");
                // The PNG and TIFF overrides apply only when count is large enough to reach those
                // indices. Orientation is never set here, so every spec from Library keeps the
                // default of 1.
                if (i == 7) s.Ext = ".png";
                if (i == 9) s.Ext = ".tif";
                list.Add(s);
            }
            return list;
        }
    }
}
