/*
 * Turns a scene kind, a seed and a pixel size into JPEG bytes by drawing vector shapes into a
 * DrawingVisual and rasterising it. Make seeds one Random and passes it to a single scene method,
 * which draws random values in a fixed order, so the same arguments replay the same draw calls.
 * The scene methods share small helpers: C and B build colours and brushes from hex strings, Sky
 * fills a vertical gradient, and Hill and Poly build frozen filled shapes. Most sizes are
 * fractions of w and h, so every scene scales with the requested image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Layout
{
    // Procedural illustrations: every scene type draws itself with WPF
    // DrawingContext — no image library, no network, stable per (kind, seed).
    public static class Art
    {
        /// <summary>
        /// Parses the string through WPF's ColorConverter; a string it cannot parse throws instead
        /// of yielding a default colour.
        /// </summary>
        static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        /// <summary>
        /// Each call creates a new brush, so no brush is shared between draws.
        /// </summary>
        static Brush B(string hex) { return new SolidColorBrush(C(hex)); }
        static Brush B(Color c) { return new SolidColorBrush(c); }

        /// <summary>
        /// Builds a closed, filled ridge that starts at the bottom-left corner (0,h), rises to a
        /// jittered height, crosses the width in bumps quadratic curves and drops to the
        /// bottom-right corner, so everything under the ridge line is filled down to the bottom
        /// edge. It consumes 1 + 2*bumps random values.
        /// </summary>
        static Geometry Hill(Random r, double w, double h, double baseY, double amp, int bumps)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(0, h), true, true);
                // The left-edge height lies within baseY ± amp/2.
                double y0 = baseY + (r.NextDouble() - 0.5) * amp;
                ctx.LineTo(new Point(0, y0), true, false);
                // Example: w = 800 and bumps = 4 give step 200; the first curve has its control
                // point at x 100 and ends at x 200, and the last curve ends exactly at x 800.
                double step = w / bumps;
                for (int i = 0; i < bumps; i++)
                {
                    double mx = (i + 0.5) * step, ex = (i + 1) * step;
                    // The control point sits 0.3 to 1.0 amp above baseY (smaller y is higher on
                    // screen), which pulls each bump upward; the endpoint stays within baseY ±
                    // amp/2, like y0.
                    double my = baseY - amp * (0.3 + r.NextDouble() * 0.7);
                    double ey = baseY + (r.NextDouble() - 0.5) * amp;
                    ctx.QuadraticBezierTo(new Point(mx, my), new Point(ex, ey), true, true);
                }
                // The segment back to (0,h) is added implicitly because the figure was begun as
                // closed.
                ctx.LineTo(new Point(w, h), true, false);
            }
            // Freezing makes the geometry read-only, so WPF need not track changes to it.
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Builds a closed, filled polygon through the points in order; pts[0] is read
        /// unconditionally, so at least one point is required.
        /// </summary>
        static Geometry Poly(params Point[] pts)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) c.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Unknown kinds fall back to the hills scene. The same w and h size the bitmap and serve
        /// as drawing coordinates.
        /// </summary>
        public static byte[] Make(string kind, int seed, int w, int h)
        {
            // Every random value in a scene comes from this one generator in call order, so adding
            // or removing a draw in a scene shifts every later shape for existing seeds.
            var r = new Random(seed);
            var dv = new DrawingVisual();
            // The using covers the whole switch; the drawing is complete only once the context is
            // disposed, which happens before Render below.
            using (var dc = dv.RenderOpen())
                switch (kind)
                {
                    case "coast":    Coast(dc, r, w, h); break;
                    case "hills":    Hills(dc, r, w, h); break;
                    case "market":   Market(dc, r, w, h); break;
                    case "food":     Food(dc, r, w, h); break;
                    case "workshop": Workshop(dc, r, w, h); break;
                    case "map":      Map(dc, r, w, h); break;
                    case "night":    Night(dc, r, w, h); break;
                    default:         Hills(dc, r, w, h); break;
                }
            // At 96 DPI one drawing unit is one pixel, so the scene methods work in pixel
            // coordinates.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new JpegBitmapEncoder { QualityLevel = 88 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // The frame is encoded into memory and returned as a byte array.
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// Angle 90 makes the gradient run downward, with top at y 0 and bottom at y h.
        /// </summary>
        static void Sky(DrawingContext dc, double w, double h, string top, string bottom)
        {
            dc.DrawRectangle(new LinearGradientBrush(C(top), C(bottom), 90),
                null, new Rect(0, 0, w, h));
        }

        static void Coast(DrawingContext dc, Random r, double w, double h)
        {
            Sky(dc, w, h, "#9CC4D9", "#F3DDB8");
            // The sun lies between 0.62 and 0.82 of the width at 0.36 of the height, and the
            // ridges drawn next can cover its lower part.
            dc.DrawEllipse(B("#F6C564"), null,
                new Point(w * (0.62 + r.NextDouble() * 0.2), h * 0.36), h * 0.11, h * 0.11);
            // The farther ridge sits higher (base 0.52h) with taller bumps, the nearer one lower
            // (0.56h) and flatter; the sea from 0.58h then hides their lower parts.
            dc.DrawGeometry(B("#B9A88A"), null, Hill(r, w, h, h * 0.52, h * 0.1, 3));
            dc.DrawGeometry(B("#8E9F86"), null, Hill(r, w, h, h * 0.56, h * 0.06, 5));

            // Sea.
            dc.DrawRectangle(new LinearGradientBrush(C("#4F86A6"), C("#2C5872"), 90), null,
                new Rect(0, h * 0.58, w, h * 0.42));
            // Twenty-six translucent white streaks (alpha 70 of 255) are scattered between 0.6h
            // and 0.98h; their height is at least one pixel so they still show on small images.
            for (int i = 0; i < 26; i++)
            {
                double y = h * 0.6 + r.NextDouble() * h * 0.38;
                double x = r.NextDouble() * w, ww = w * (0.03 + r.NextDouble() * 0.08);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                    null, new Rect(x, y, ww, Math.Max(1, h * 0.004)));
            }
            // Sand.
            dc.DrawRectangle(B("#D8C9AA"), null, new Rect(0, h * 0.8, w * 0.45, h * 0.2));
            // A darker strip runs along the top edge of the sand.
            dc.DrawRectangle(B("#BFAE8C"), null, new Rect(0, h * 0.8, w * 0.45, h * 0.015));

            // Boats on the sand.
            var hull = new[] { "#C25E3A", "#F5F4EF", "#3E6E8E", "#D9A441", "#7E9C7A" };
            for (int i = 0; i < 5; i++)
            {
                // Boat i starts at 0.38 + 0.12·i of the width plus up to 0.04 jitter and
                // alternates between rows at 0.70h and 0.79h by parity; for i = 4 that is 0.86 to
                // 0.90, so the 0.09-wide hull ends by 0.99.
                double x = w * (0.38 + i * 0.12 + r.NextDouble() * 0.04), y = h * (0.7 + (i % 2) * 0.09);
                double bw = w * 0.09, bh = h * 0.045;
                // The hull is a trapezoid, full width at the deck line y and narrowing to
                // 0.12–0.85 of bw at the keel.
                dc.DrawGeometry(B(hull[i % hull.Length]), null, Poly(
                    new Point(x, y), new Point(x + bw, y), new Point(x + bw * 0.85, y + bh), new Point(x + bw * 0.12, y + bh)));
                dc.DrawRectangle(B("#F5F4EF"), null, new Rect(x + bw * 0.3, y - bh * 0.9, bw * 0.32, bh * 0.9));
                // The mast runs from 2.4·bh above the deck down to 0.9·bh above it, where it meets
                // the top of the sail.
                dc.DrawRectangle(B("#17150F"), null,
                    new Rect(x + bw * 0.5, y - bh * 2.4, Math.Max(1, w * 0.003), bh * 1.5));
            }

            // Gulls.
            var pen = new Pen(B("#17150F"), Math.Max(1, h * 0.004));
            // Each gull is two quadratic curves meeting at (x,y) and spanning 2·s, which is 0.03
            // of the width.
            for (int i = 0; i < 4; i++)
            {
                double x = w * (0.15 + r.NextDouble() * 0.5), y = h * (0.12 + r.NextDouble() * 0.2);
                double s = w * 0.015;
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    // With both flags false the figure is neither filled nor closed, so only the
                    // pen draws it.
                    c.BeginFigure(new Point(x - s, y), false, false);
                    c.QuadraticBezierTo(new Point(x - s / 2, y - s / 2), new Point(x, y), true, true);
                    c.QuadraticBezierTo(new Point(x + s / 2, y - s / 2), new Point(x + s, y), true, true);
                }
                dc.DrawGeometry(null, pen, g);
            }
        }

        static void Hills(DrawingContext dc, Random r, double w, double h)
        {
            Sky(dc, w, h, "#F3DDB8", "#F7EFE2");
            dc.DrawEllipse(B("#E9A15A"), null,
                new Point(w * (0.2 + r.NextDouble() * 0.6), h * 0.3), h * 0.13, h * 0.13);
            var greens = new[] { "#C9B48F", "#A8B48C", "#7E9C7A", "#58775A", "#3E5843" };
            // Ridge i has its base at 0.42h + 0.12h·i (0.42, 0.54, 0.66, 0.78, 0.90) and 2 + i
            // bumps, so each lower ridge overlaps the one before and they get busier toward the
            // front.
            for (int i = 0; i < greens.Length; i++)
                dc.DrawGeometry(B(greens[i]), null, Hill(r, w, h, h * (0.42 + i * 0.12), h * 0.12, 2 + i));
            for (int i = 0; i < 40; i++)   // trees on the foreground hill
            {
                // Trees land anywhere across the width between 0.7h and 0.98h.
                double x = r.NextDouble() * w, y = h * (0.7 + r.NextDouble() * 0.28);
                dc.DrawEllipse(B("#2F4434"), null, new Point(x, y), h * 0.014, h * 0.011);
            }
        }

        static void Market(DrawingContext dc, Random r, double w, double h)
        {
            dc.DrawRectangle(B("#F2E6D0"), null, new Rect(0, 0, w, h));
            var cols = new[] { "#C25E3A", "#D9A441", "#6FA8C9", "#7E9C7A", "#F5F4EF" };
            int stripes = 7;
            // Seven stalls, each w/7 wide; with w = 700 each is 100 pixels.
            double sw = w / stripes;
            for (int i = 0; i < stripes; i++)
            {
                // Each stall draws one random colour; if it draws the off-white entry, its
                // alternating stripes merge into one pale block.
                string col = cols[r.Next(cols.Length)];
                // The awning is six vertical stripes that alternate between the stall colour and
                // off-white, down to 0.28h.
                for (int k = 0; k < 6; k++)
                    dc.DrawRectangle(B(k % 2 == 0 ? col : "#F5F4EF"), null,
                        new Rect(i * sw + k * sw / 6, 0, sw / 6, h * 0.28));
                // Awning scallop.
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    c.BeginFigure(new Point(i * sw, h * 0.28), true, true);
                    // Four arcs each span sw/4, and the x radius sw/8 is half that span, so each
                    // arc is half an ellipse (for sw = 100: 25 wide, radii 12.5 by 10). The
                    // closed, filled figure gives the awning a scalloped edge in the stall colour.
                    for (int k = 0; k < 4; k++)
                        c.ArcTo(new Point(i * sw + (k + 1) * sw / 4, h * 0.28),
                            new Size(sw / 8, sw / 10), 0, false, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(B(col), null, g);
            }
            // Stall count + crates.
            dc.DrawRectangle(B("#8C6A4A"), null, new Rect(0, h * 0.62, w, h * 0.06));
            // Seventy produce dots lie between 0.5h and 0.62h; r.Next(4) picks only the first four
            // colours, leaving out off-white.
            for (int i = 0; i < 70; i++)
            {
                double x = r.NextDouble() * w, y = h * (0.5 + r.NextDouble() * 0.12);
                dc.DrawEllipse(B(cols[r.Next(4)]), null, new Point(x, y), h * 0.025, h * 0.025);
            }
            dc.DrawRectangle(B("#5B4632"), null, new Rect(0, h * 0.68, w, h * 0.32));
            // Nine translucent dark ovals are spaced 0.115 of the width apart, from 0.05 to 0.97.
            for (int i = 0; i < 9; i++)
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(200, 0x17, 0x15, 0x0F)), null,
                    new Point(w * (0.05 + i * 0.115), h * 0.86), w * 0.035, h * 0.13);
            // String of lights.
            for (int i = 0; i < 6; i++)
            {
                // The lights sit at 0.08w + 0.17w·i (0.08 to 0.93). Each wire drops from the
                // awning edge at 0.28h to 0.36h, where the bulb's top (centre 0.4h, vertical
                // radius 0.04h) meets it.
                double x = w * (0.08 + i * 0.17);
                dc.DrawLine(new Pen(B("#17150F"), Math.Max(1, w * 0.002)),
                    new Point(x, h * 0.28), new Point(x, h * 0.36));
                dc.DrawEllipse(B("#F6C564"), null, new Point(x, h * 0.4), w * 0.02, h * 0.04);
            }
        }

        static void Food(DrawingContext dc, Random r, double w, double h)
        {
            dc.DrawRectangle(B("#E7D8BE"), null, new Rect(0, 0, w, h));
            // Woven texture.
            for (int i = 0; i < 12; i++)
                dc.DrawRectangle(B(i % 2 == 0 ? "#E2D1B3" : "#E7D8BE"), null,
                    new Rect(0, i * h / 12, w, h / 24));
            var plate = new Point(w * 0.48, h * 0.52);
            // The plate radius is 0.36 of the smaller side, so the plate fits in either
            // orientation; 800×600 gives 216.
            double pr = Math.Min(w, h) * 0.36;
            // The shadow is the same circle shifted right and down by 5% and 7% of the radius, at
            // alpha 50.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), null,
                new Point(plate.X + pr * 0.05, plate.Y + pr * 0.07), pr, pr);
            dc.DrawEllipse(B("#F5F4EF"), null, plate, pr, pr);
            // Between the two off-white discs this leaves a blue ring 0.04·pr wide (0.82 down to
            // 0.78).
            dc.DrawEllipse(B("#3E6E8E"), null, plate, pr * 0.82, pr * 0.82);
            dc.DrawEllipse(B("#F5F4EF"), null, plate, pr * 0.78, pr * 0.78);
            for (int i = 0; i < 5; i++)
            {
                // a runs from −0.5 to 0.5 in steps of 0.25, giving tilts of −10, −5, 0, 5 and 10
                // degrees about each fish's centre; rows start 0.45·pr above the plate centre and
                // step 0.22·pr down.
                double a = -0.5 + i * 0.25;
                double sx = plate.X - pr * 0.5, sy = plate.Y - pr * 0.45 + i * pr * 0.22;
                // Each PushTransform is paired with the Pop below; a push left unpopped would
                // rotate every later shape.
                dc.PushTransform(new RotateTransform(a * 20, sx + pr * 0.5, sy));
                dc.DrawEllipse(B("#8FA3AE"), null, new Point(sx + pr * 0.5, sy), pr * 0.5, pr * 0.08);
                // The tail triangle sits just past the body's right end, 0.95 to 1.1 of pr from
                // sx.
                dc.DrawGeometry(B("#8FA3AE"), null, Poly(
                    new Point(sx + pr * 0.95, sy), new Point(sx + pr * 1.1, sy - pr * 0.07),
                    new Point(sx + pr * 1.1, sy + pr * 0.07)));
                dc.DrawRectangle(B("#5E7380"), null,
                    new Rect(sx + pr * 0.1, sy - pr * 0.02, pr * 0.75, pr * 0.02));
                dc.Pop();
            }
            // Seven garnish leaves fall within ±pr/2 of the plate centre; the fish take no random
            // values, so these are the scene's only random draws.
            for (int i = 0; i < 7; i++)
                dc.DrawEllipse(B("#7E9C7A"), null,
                    new Point(plate.X + (r.NextDouble() - 0.5) * pr, plate.Y + (r.NextDouble() - 0.5) * pr),
                    pr * 0.05, pr * 0.03);
            // A lemon slice at the plate's lower right, drawn as a darker disc with a lighter one
            // inset.
            dc.DrawEllipse(B("#D9A441"), null, new Point(plate.X + pr * 0.45, plate.Y + pr * 0.45), pr * 0.14, pr * 0.14);
            dc.DrawEllipse(B("#F1D27A"), null, new Point(plate.X + pr * 0.45, plate.Y + pr * 0.45), pr * 0.1, pr * 0.1);
            dc.DrawEllipse(B("#C98F55"), null, new Point(w * 0.12, h * 0.2), pr * 0.32, pr * 0.3);
            // The glass has a translucent blue fill and a 3-unit off-white outline.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(120, 0x6F, 0xA8, 0xC9)),
                new Pen(B("#F5F4EF"), 3), new Point(w * 0.86, h * 0.22), pr * 0.2, pr * 0.2);
        }

        static void Workshop(DrawingContext dc, Random r, double w, double h)
        {
            dc.DrawRectangle(B("#2B3A44"), null, new Rect(0, 0, w, h));
            // Workshop light.
            for (int i = 0; i < 20; i++)
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 1),
                    new Point(i * w / 20, 0), new Point(i * w / 20, h));
            // Together with the vertical lines above, this gives a faint grid at alpha 30 with
            // lines one unit wide at any size.
            for (int i = 0; i < 14; i++)
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 1),
                    new Point(0, i * h / 14), new Point(w, i * h / 14));
            // Cutting mat.
            var mat = new Rect(w * 0.12, h * 0.2, w * 0.5, h * 0.55);
            // The corner radius 8 is in absolute units and does not scale with the image.
            dc.DrawRoundedRectangle(B("#3D7A55"), null, mat, 8, 8);
            var cutPen = new Pen(B("#D9A441"), Math.Max(1.5, w * 0.004));
            // Nine cut lines sit at 10% to 90% of the mat height; each starts at 8% of the mat
            // width and ends at a random 30% to 90%.
            for (int i = 0; i < 9; i++)
            {
                double y = mat.Top + mat.Height * (0.1 + i * 0.1);
                dc.DrawLine(cutPen, new Point(mat.Left + mat.Width * 0.08, y),
                    new Point(mat.Left + mat.Width * (0.3 + r.NextDouble() * 0.6), y));
            }
            dc.DrawRectangle(B("#17150F"), null,
                new Rect(mat.Left + mat.Width * 0.35, mat.Top + mat.Height * 0.3,
                         mat.Width * 0.3, mat.Height * 0.3));
            // Six red markers run along the mat's bottom, 0.13 of its width apart.
            for (int i = 0; i < 6; i++)
                dc.DrawEllipse(B("#C25E3A"), null,
                    new Point(mat.Left + mat.Width * (0.15 + i * 0.13), mat.Bottom - mat.Height * 0.12),
                    w * 0.012, w * 0.012);
            // Dial.
            var dial = new Point(w * 0.78, h * 0.38);
            double dr = h * 0.18;
            // Ten teeth at 36° steps make a full turn. Each tooth spans 1.18·dr to 0.88·dr above
            // the centre, so the disc drawn next covers its inner part and only 0.18·dr sticks
            // out.
            for (int i = 0; i < 10; i++)
            {
                dc.PushTransform(new RotateTransform(i * 36, dial.X, dial.Y));
                dc.DrawRectangle(B("#D9A441"), null,
                    new Rect(dial.X - dr * 0.14, dial.Y - dr * 1.18, dr * 0.28, dr * 0.3));
                dc.Pop();
            }
            dc.DrawEllipse(B("#D9A441"), null, dial, dr, dr);
            // The centre hole is painted in the background colour.
            dc.DrawEllipse(B("#2B3A44"), null, dial, dr * 0.4, dr * 0.4);
            // Blade tool.
            dc.PushTransform(new RotateTransform(-24, w * 0.75, h * 0.8));
            dc.DrawRoundedRectangle(B("#C25E3A"), null,
                new Rect(w * 0.6, h * 0.77, w * 0.12, h * 0.06), 6, 6);
            dc.DrawRectangle(B("#BFC5C9"), null,
                new Rect(w * 0.72, h * 0.79, w * 0.16, h * 0.02));
            dc.Pop();
            // Tool rack.
            dc.DrawRectangle(B("#F1D27A"), null, new Rect(w * 0.08, h * 0.86, w * 0.55, h * 0.05));
            // Twenty-two ticks spaced 0.024 of the width from 0.09w, the last at about 0.594w,
            // inside the rack; even ticks are longer (0.025h against 0.015h).
            for (int i = 0; i < 22; i++)
                dc.DrawLine(new Pen(B("#17150F"), 1),
                    new Point(w * 0.09 + i * w * 0.024, h * 0.86),
                    new Point(w * 0.09 + i * w * 0.024, h * (i % 2 == 0 ? 0.885 : 0.875)));
        }

        static void Map(DrawingContext dc, Random r, double w, double h)
        {
            dc.DrawRectangle(B("#EFE9DA"), null, new Rect(0, 0, w, h));
            // Water.
            dc.DrawGeometry(B("#BFD8E3"), null, Poly(
                new Point(w * 0.7, 0), new Point(w, 0), new Point(w, h), new Point(w * 0.82, h),
                new Point(w * 0.76, h * 0.6), new Point(w * 0.8, h * 0.3)));
            // Grid of district tints.
            dc.DrawRectangle(B("#CFDDC5"), null,
                new Rect(w * 0.1, h * 0.55, w * 0.22, h * 0.25));
            // Streets.
            var a = new Pen(B("#FFFFFF"), Math.Max(3, w * 0.02));
            var b = new Pen(B("#D8CDB4"), Math.Max(5, w * 0.026));
            // Each street is drawn twice: first with the wider tan pen, then with the narrower
            // white pen on top, which leaves a tan edge on both sides. The minimum widths 5 and 3
            // keep that edge on small images.
            for (int pass = 0; pass < 2; pass++)
            {
                var p = pass == 0 ? b : a;
                dc.DrawLine(p, new Point(0, h * 0.4), new Point(w * 0.75, h * 0.45));
                dc.DrawLine(p, new Point(w * 0.35, 0), new Point(w * 0.42, h));
                dc.DrawLine(p, new Point(0, h * 0.85), new Point(w * 0.7, h * 0.7));
                dc.DrawLine(p, new Point(w * 0.6, 0), new Point(w * 0.62, h * 0.45));
            }
            // The blocks are drawn after the streets, so they can cover them; x is limited to 0.68
            // of the width, which keeps them on the land side, away from the water on the right.
            for (int i = 0; i < 30; i++)
            {
                double x = r.NextDouble() * w * 0.68, y = r.NextDouble() * h;
                dc.DrawRectangle(B("#E2D8C3"), null, new Rect(x, y, w * 0.05, h * 0.04));
            }
            // Here-you-are pin.
            var pin = new Point(w * 0.44, h * 0.42);
            // The pin sizes come from w only; the halo has radius 0.07w at alpha 60.
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(60, 0xC2, 0x5E, 0x3A)), null,
                pin, w * 0.07, w * 0.07);
            // A downward triangle whose tip is the pin point; the head circle 0.06w above it
            // covers the triangle's top corners.
            dc.DrawGeometry(B("#C25E3A"), null, Poly(
                new Point(pin.X - w * 0.03, pin.Y - w * 0.05),
                new Point(pin.X + w * 0.03, pin.Y - w * 0.05), new Point(pin.X, pin.Y)));
            dc.DrawEllipse(B("#C25E3A"), null, new Point(pin.X, pin.Y - w * 0.06), w * 0.032, w * 0.032);
            dc.DrawEllipse(B("#F5F4EF"), null, new Point(pin.X, pin.Y - w * 0.06), w * 0.012, w * 0.012);
        }

        static void Night(DrawingContext dc, Random r, double w, double h)
        {
            Sky(dc, w, h, "#17213A", "#5A3C4E");
            // Eighty stars lie in the upper half; alpha is 80 + r.Next(170), so 80 to 249, and
            // radii are 1 to 2.5 units, fixed rather than scaled.
            for (int i = 0; i < 80; i++)
            {
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(80 + r.Next(170)), 255, 250, 235)), null,
                    new Point(r.NextDouble() * w, r.NextDouble() * h * 0.5), 1 + r.NextDouble() * 1.5, 1 + r.NextDouble() * 1.5);
            }
            dc.DrawEllipse(B("#F3E3B5"), null, new Point(w * 0.78, h * 0.18), h * 0.06, h * 0.06);
            // City skyline.
            dc.DrawRectangle(new LinearGradientBrush(C("#1E3550"), C("#0F1A2A"), 90), null,
                new Rect(0, h * 0.62, w, h * 0.38));
            for (int i = 0; i < 18; i++)
            {
                // Eighteen buildings, each w/18 wide, are drawn at 90% of that width, which leaves
                // gaps; heights of 0.08h to 0.26h rise from the ground line at 0.62h.
                double x = w * (i / 18.0), bw = w / 18.0 * 0.9, bh = h * (0.08 + r.NextDouble() * 0.18);
                dc.DrawRectangle(B("#241B2B"), null, new Rect(x, h * 0.62 - bh, bw, bh));
                // Each building has three window slots, each lit when its draw exceeds 0.4, about
                // 60% of the time; every slot takes a draw whether lit or not, so the lit count
                // does not shift later shapes.
                for (int y = 0; y < 3; y++)
                    if (r.NextDouble() > 0.4)
                        dc.DrawRectangle(B("#F6C564"), null,
                            new Rect(x + bw * 0.25, h * 0.62 - bh + y * bh / 3 + bh * 0.08, bw * 0.2, bh * 0.1));
            }
            // Lantern line across the street.
            for (int i = 0; i < 24; i++)
            {
                // Twenty-four lanterns start at 0.02w and step 0.041w (the last at 0.963w),
                // swaying on a sine of amplitude 0.02h around 0.58h; colour cycles by i mod 3.
                double x = w * (0.02 + i * 0.041), y = h * 0.58 + Math.Sin(i * 0.6) * h * 0.02;
                dc.DrawEllipse(B(i % 3 == 0 ? "#C25E3A" : (i % 3 == 1 ? "#F6C564" : "#6FA8C9")), null,
                    new Point(x, y), h * 0.008, h * 0.008);
                // Each lantern gets a faint 3-unit-wide reflection at a random height between
                // 0.64h and 0.84h.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(60, 246, 197, 100)), null,
                    new Rect(x - 1, h * 0.64 + r.NextDouble() * h * 0.2, 3, h * 0.05));
            }
        }
    }
}
