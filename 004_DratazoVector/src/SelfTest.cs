/*
 * Runs a fixed suite of checks over the vector editor's path operations, transforms, path data,
 * file formats and rendering, then writes sample output files. Run resets the shared static log
 * and counters, then hands each test group to Section, which turns a thrown exception into one
 * failed check so the remaining groups still run. Every group reports through Check, which counts
 * a pass or failure and appends one log line. The finished log is written to selftest.txt in the
 * output directory and to the console, and the return value is 0 only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Vector
{
    /// <summary>
    /// Test harness. It writes a sample file in every format and runs the round trips that are
    /// easy to get wrong: SVG export then import, native save then load, area preservation under
    /// all four path operations, and a transform survey.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// The log and both counters are static state shared by every helper. Check and Section
        /// only work after Run has created the builder, and Run zeroes the counters so repeated
        /// runs do not accumulate.
        /// </summary>
        static StringBuilder _log;
        static int _pass, _fail;
        static string _outDir;

        /// <summary>
        /// Records one result as a counted pass or failure and a log line such as "FAIL  subtract =
        /// 5000   [5012.3]". The bracketed detail is left out when it is empty.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "   [" + detail + "]"));
        }

        /// <summary>
        /// Absolute tolerance: a and b may differ by at most tol.
        /// </summary>
        static bool Near(double a, double b, double tol) { return Math.Abs(a - b) <= tol; }
        /// <summary>
        /// Relative tolerance scaled by the expected value b, plus a 1e-6 floor so an expected zero
        /// still has a tiny band. For b = 15000 and rel = 1e-3 the allowed error is about 15.
        /// </summary>
        static bool RelNear(double a, double b, double rel) { return Math.Abs(a - b) <= Math.Abs(b) * rel + 1e-6; }

        /// <summary>
        /// Prints at most three decimals in the invariant culture, so log details read the same
        /// under every locale.
        /// </summary>
        static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds an s-by-s rectangle with its top-left at (x, y) and a solid red fill. It is the
        /// standard operand in the boolean and group tests.
        /// </summary>
        static VRect Sq(double x, double y, double s)
        {
            var r = new VRect();
            r.SetBox(new Rect(x, y, s, s));
            r.Fill = Paint.Solid(Colors.Red);
            return r;
        }

        public static int Run(string outDir)
        {
            // Creating the directory up front lets the sample files and the final log be written
            // to a fresh path. CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(outDir);
            _log = new StringBuilder();
            _pass = _fail = 0;
            _log.AppendLine("Dratazo Vector self-test  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            _log.AppendLine();

            // Groups run in this order. An exception ends only the group that threw it.
            Section("Boolean operations", Booleans);
            Section("Transform maths", Transforms);
            Section("Path data", PathData);
            Section("Native file round trip", NativeRoundTrip);
            Section("SVG round trip", SvgRoundTrip);
            Section("SVG import", SvgImportTests);
            Section("Export", ExportTests);

            VDoc doc;
            try
            {
                // The samples are written after all groups have run. A failure here is logged as
                // its own failed check, so earlier results are still reported.
                doc = Sample.Build();
                NativeFile.Save(doc, Path.Combine(outDir, "sample.cwvec"));
                SvgExport.Save(doc, doc.Boards[0], Path.Combine(outDir, "sample.svg"));
                Render.SavePng(Render.RenderBoard(doc, doc.Boards[0], 1, true),
                               Path.Combine(outDir, "sample.png"));
                _log.AppendLine("Wrote sample.cwvec, sample.svg and sample.png to " + outDir);
            }
            catch (Exception ex) { Check("write sample files", false, ex.Message); }

            _log.AppendLine();
            // The summary line counts every Check call, including those made by Section and by the
            // sample write.
            _log.AppendLine(string.Format("{0} passed, {1} failed", _pass, _fail));
            File.WriteAllText(Path.Combine(outDir, "selftest.txt"), _log.ToString());
            Console.WriteLine(_log.ToString());
            _outDir = null;
            // The exit code is 0 when every check passed and 1 when at least one failed, so a
            // calling script can test it.
            return _fail == 0 ? 0 : 1;
        }

        static void Section(string name, Action a)
        {
            _log.AppendLine("== " + name);
            // An exception becomes a failed check carrying the exception type, message and stack
            // trace. Checks the group recorded before the throw keep their results.
            try { a(); }
            catch (Exception ex) { Check(name + " (no exception)", false, ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace); }
            _log.AppendLine();
        }

        // ------------------------------------------------------------ booleans

        static void Booleans()
        {
            // Two 100x100 squares overlap in a 50x100 strip. Each has area 10000 and the overlap
            // is 5000, so union is 20000 - 5000 = 15000, subtract and intersect are 5000 each, and
            // exclude is 15000 - 5000 = 10000.
            var s = new List<VObject> { Sq(0, 0, 100), Sq(50, 0, 100) };
            double u = PathOps.Area(PathOps.Combine(s, BoolOp.Union));
            double d = PathOps.Area(PathOps.Combine(s, BoolOp.Subtract));
            double i = PathOps.Area(PathOps.Combine(s, BoolOp.Intersect));
            double x = PathOps.Area(PathOps.Combine(s, BoolOp.Exclude));
            Check("union of overlapping squares = 15000", RelNear(u, 15000, 1e-3), N(u));
            Check("subtract = 5000", RelNear(d, 5000, 1e-3), N(d));
            Check("intersect = 5000", RelNear(i, 5000, 1e-3), N(i));
            Check("exclude = 10000", RelNear(x, 10000, 1e-3), N(x));

            // circle minus right half = half disk
            VEllipse e = new VEllipse(); e.SetBox(new Rect(-50, -50, 100, 100));
            e.Fill = Paint.Solid(Colors.Blue);
            // The rectangle covers x 0..100 and y -100..100, which contains the right half of the
            // radius-50 circle. The expected area is therefore pi*50^2/2 ≈ 3927, checked within
            // 0.5%.
            VRect h = new VRect(); h.SetBox(new Rect(0, -100, 100, 200));
            double half = PathOps.Area(PathOps.Combine(new List<VObject> { e, h }, BoolOp.Subtract));
            Check("circle minus right half = pi r^2 / 2", RelNear(half, Math.PI * 2500.0 / 2, 0.005), N(half) + " vs " + N(Math.PI * 2500.0 / 2));

            // the result must be an editable path, and its outline must be the result
            foreach (BoolOp op in new[] { BoolOp.Union, BoolOp.Subtract, BoolOp.Intersect, BoolOp.Exclude })
            {
                // For each operation, BooleanPath must match the area Combine gives. The result is
                // measured by rebuilding geometry from its own sub-paths and fill rule, and at
                // least four anchors rules out an empty or degenerate outline.
                VPath r = PathOps.BooleanPath(s, op);
                double expected = PathOps.Area(PathOps.Combine(s, op));
                double measured = PathOps.Area(PathOps.Build(r.Subs, r.Rule));
                Check(op + " result is an editable path with the same area",
                      r.AnchorCount >= 4 && RelNear(measured, expected, 2e-3),
                      r.AnchorCount + " anchors, " + N(measured) + " vs " + N(expected));
            }

            // a ring keeps its hole: circle minus circle must remain one compound path with
            // opposite-wound outlines, and its bezier curves must survive (not be flattened)
            VPath ring = PathOps.BooleanPath(new List<VObject> { Circ(0, 0, 100), Circ(0, 0, 80) }, BoolOp.Subtract);
            // Radius 100 minus radius 80 leaves pi*(10000 - 6400) ≈ 11310. Two sub-paths means an
            // outer outline plus a hole, and the area only comes out right if the rebuilt fill
            // rule leaves the hole empty.
            double ringArea = PathOps.Area(PathOps.Build(ring.Subs, ring.Rule));
            Check("ring (circle minus circle) keeps its hole",
                  ring.Subs.Count == 2 && RelNear(ringArea, Math.PI * (100 * 100 - 80 * 80), 5e-3),
                  ring.Subs.Count + " sub-paths, area " + N(ringArea));
            // Any anchor that is not a corner counts as a kept curve. Together with the limit of
            // fewer than 80 anchors, this tells curves apart from a polyline approximation of the
            // two circles.
            bool curved = false;
            foreach (SubPath sp in ring.Subs)
                foreach (Anchor a in sp.Pts)
                    if (!a.IsCorner) curved = true;
            Check("ring keeps bezier curves (not flattened to many lines)", curved && ring.AnchorCount < 80,
                  ring.AnchorCount + " anchors");

            // two separate squares: union is a compound path of both
            VPath two = PathOps.BooleanPath(new List<VObject> { Sq(0, 0, 10), Sq(100, 0, 10) }, BoolOp.Union);
            Check("union of separate shapes gives a compound path", two.Subs.Count == 2, two.Subs.Count + " sub-paths");

            // disjoint shapes intersect to nothing
            VPath none = PathOps.BooleanPath(new List<VObject> { Sq(0, 0, 10), Sq(100, 0, 10) }, BoolOp.Intersect);
            // An empty result passes either as no sub-paths at all or as sub-paths that enclose no
            // area.
            Check("intersect of separate shapes is empty", none.Subs.Count == 0 || PathOps.Area(PathOps.Build(none.Subs, none.Rule)) < 1e-6, none.Subs.Count + " sub-paths");

            // rotated square against a square: square 100 rotated 45 degrees about its centre
            VRect r45 = (VRect)Geo.Apply(Sq(0, 0, 100), RotAt(45, 50, 50));
            // A 100 square rotated 45 degrees about its centre overlaps the original in a regular
            // octagon of area 2*(sqrt2 - 1)*100^2 ≈ 8284.
            double ix = PathOps.Area(PathOps.Combine(new List<VObject> { r45, Sq(0, 0, 100) }, BoolOp.Intersect));
            Check("intersect with a rotated square = octagon", RelNear(ix, 2 * 10000 * (Math.Sqrt(2) - 1), 0.002), N(ix));

            // text is part of Combine
            VText t = new VText { Text = "O", Size = 100 };
            // The layout is rebuilt before combining. The letter O has an outer and an inner
            // outline, so intersecting it with a 2000-unit square around it should keep at least
            // two sub-paths.
            t.Relayout(false); t.Fill = Paint.Solid(Colors.Black);
            VPath mask = PathOps.BooleanPath(new List<VObject> { t, Sq(-1000, -1000, 2000) }, BoolOp.Intersect);
            Check("text takes part in path operations (glyph outline)", mask.Subs.Count >= 2, mask.Subs.Count + " sub-paths");
        }

        /// <summary>
        /// A circle of radius r centred on (cx, cy), expressed as an ellipse in a 2r-square box
        /// with a grey fill.
        /// </summary>
        static VEllipse Circ(double cx, double cy, double r)
        {
            var e = new VEllipse();
            e.SetBox(new Rect(cx - r, cy - r, 2 * r, 2 * r));
            e.Fill = Paint.Solid(Colors.Gray);
            return e;
        }

        /// <summary>
        /// Matrix is a struct and RotateAt changes it in place, so the rotation is applied to a
        /// local copy that is then returned.
        /// </summary>
        static Matrix RotAt(double deg, double cx, double cy)
        {
            Matrix m = Matrix.Identity;
            m.RotateAt(deg, cx, cy);
            return m;
        }

        // ---------------------------------------------------------- transforms

        static void Transforms()
        {
            // a rectangle rotated as a whole stays editable and keeps its size
            VRect r = new VRect();
            r.SetBox(new Rect(0, 0, 200, 100));
            // Clone(false) gives each transform its own copy, so every later case starts from the
            // same 200x100 box at the origin.
            VObject a = Geo.Apply(r.Clone(false), RotAt(90, 100, 50));
            VRect ar = a as VRect;
            Rect b = Geo.Bounds(a);
            Check("rotating a rectangle keeps it live", ar != null && Near(ar.Rot, 90, 1e-6) && Near(ar.W, 200, 1e-6) && Near(ar.H, 100, 1e-6),
                  ar != null ? "rot " + N(ar.Rot) : "became " + a.Kind);
            // Rotating 90 degrees about the centre (100, 50) keeps the centre fixed. The
            // axis-aligned bounds become 100 wide and 200 tall, with top-left (100-50, 50-100) =
            // (50, -50).
            Check("rotated bounds swap width and height", Near(b.Width, 100, 1e-6) && Near(b.Height, 200, 1e-6) && Near(b.X, 50, 1e-6) && Near(b.Y, -50, 1e-6), b.ToString());

            // BoundsIn rotates with the frame
            Rect bi = Geo.BoundsIn(a, 90);
            Check("frame bounds follow the rotation", Near(bi.Width, 200, 1e-6) && Near(bi.Height, 100, 1e-6), bi.ToString());

            // non-uniform scale resizes without squashing the rest
            Matrix s = Matrix.Identity; s.ScaleAt(2, 0.5, 0, 0);
            // Scaling by (2, 0.5) about the origin gives width 400 and height 50, and moves the
            // centre from (100, 50) to (200, 25).
            VRect sr = (VRect)Geo.Apply(r.Clone(false), s);
            Check("non-uniform scale resizes the rectangle", Near(sr.W, 400, 1e-6) && Near(sr.H, 50, 1e-6) && Near(sr.Cx, 200, 1e-6) && Near(sr.Cy, 25, 1e-6), sr.W + " x " + sr.H);

            // shearing a rotated rectangle is not representable: it becomes a path
            VRect rr = (VRect)Geo.Apply(r.Clone(false), RotAt(45, 0, 0));
            // A 45-degree rotation followed by unequal x and y scaling skews the box into a
            // parallelogram. The scale's determinant is 2 × 0.5 = 1, so the area stays 20000,
            // which is written as 400 × 50.
            VObject sh = Geo.Apply(rr, s);
            double shArea = PathOps.Area(Geo.WorldGeometry(sh));
            Check("shearing a rotated rectangle turns it into a path", sh is VPath && RelNear(shArea, 400 * 50, 1e-6), sh.Kind + " area " + N(shArea));

            // flip sets a flag and flipping twice restores
            Matrix mirror = Matrix.Identity; mirror.ScaleAt(-1, 1, 100, 0);
            // Mirroring about the line x = 100 maps the centre (100, 50) onto itself. Only the
            // flip flag changes, and a second mirror must clear it and leave rotation at 0.
            VRect fl = (VRect)Geo.Apply(r.Clone(false), mirror);
            VRect fl2 = (VRect)Geo.Apply(fl.Clone(false), mirror);
            Check("flip sets the mirror flag, flipping twice restores", fl.Flip && !fl2.Flip && Near(fl2.Cx, r.Cx, 1e-9) && Near(fl2.Rot, 0, 1e-9),
                  "flip " + fl.Flip + "/" + fl2.Flip);

            // rotating back gives the original box
            VRect rot = (VRect)Geo.Apply(r.Clone(false), RotAt(30, 13, 7));
            // RotAt(-30) about the same point is the inverse rotation. The centre must return to
            // (100, 50) with no leftover angle.
            Matrix back = RotAt(-30, 13, 7);
            VRect res = (VRect)Geo.Apply(rot, back);
            Check("rotate then inverse returns the original", Near(res.Cx, r.Cx, 1e-9) && Near(res.Cy, r.Cy, 1e-9) && Near(res.Rot, 0, 1e-9),
                  N(res.Cx) + "," + N(res.Cy) + " rot " + N(res.Rot));

            // a path rotates as frame geometry and remembers its angle
            VPath p = new VPath { };
            // Three anchors form a closed right triangle. Geo.Apply changes p in place, which is
            // why its return value is not used here.
            SubPath sp = new SubPath { Closed = true };
            sp.Pts.Add(new Anchor(new Point(0, 0)));
            sp.Pts.Add(new Anchor(new Point(10, 0)));
            sp.Pts.Add(new Anchor(new Point(10, 10)));
            p.Subs.Add(sp);
            Geo.Apply(p, RotAt(15, 0, 0));
            Check("paths remember their frame angle", Near(p.Rot, 15, 1e-9), N(p.Rot));
            // Scale(-1, 1) mirrors across the vertical axis, which turns a 15-degree frame angle
            // into -15.
            Matrix unmirror = Matrix.Identity; unmirror.Scale(-1, 1);
            Geo.Apply(p, unmirror);
            Check("mirroring a path mirrors its frame angle", Near(p.Rot, -15, 1e-9), N(p.Rot));

            // group bounds follow children
            VGroup g = new VGroup();
            // The children span (0,0) to (30,30). Scaling by 2 about the origin makes the group
            // bounds 60 by 60.
            g.Children.Add(Sq(0, 0, 10)); g.Children.Add(Sq(20, 20, 10));
            Matrix scale = Matrix.Identity; scale.Scale(2, 2);
            Geo.Apply(g, scale);
            Rect gb = Geo.Bounds(g);
            Check("scaling a group scales its children", Near(gb.Width, 60, 1e-9) && Near(gb.Height, 60, 1e-9), gb.ToString());

            // regular stars keep their star shape
            VPolygon st = new VPolygon { Star = true, Sides = 5 };
            // A five-point star in a 100x80 box must reach all four edges of the box, not merely
            // lie inside it.
            st.SetBox(new Rect(0, 0, 100, 80));
            Rect sb = Geo.Bounds(st);
            Check("stars fill their box exactly", Near(sb.Width, 100, 1e-6) && Near(sb.Height, 80, 1e-6), sb.ToString());

            // text: uniform scale changes the size, horizontal scale changes stretch
            VText tx = new VText { Text = "Hello", Size = 40 };
            tx.Relayout(false);
            // Width and height are captured before scaling. After doubling, Size must be exactly
            // 80, while width and height only need to be within 3% of double.
            double w0 = tx.W, h0 = tx.H;
            Matrix grow = Matrix.Identity; grow.Scale(2, 2);
            Geo.Apply(tx, grow);
            Check("uniform scale of text scales the font size", Near(tx.Size, 80, 1e-6) && RelNear(tx.W, w0 * 2, 0.03) && RelNear(tx.H, h0 * 2, 0.03),
                  "size " + N(tx.Size));
            Matrix stretch = Matrix.Identity; stretch.Scale(1.5, 1);
            // Scaling x alone by 1.5 must go into Stretch and leave the font size at 80.
            Geo.Apply(tx, stretch);
            Check("horizontal stretch of text", Near(tx.Stretch, 1.5, 1e-6) && Near(tx.Size, 80, 1e-6), "stretch " + N(tx.Stretch));
        }

        // -------------------------------------------------------- path data

        static void PathData()
        {
            // round trip a fancy path
            var subs = PathOps.ParseSvgData("M10 10 h80 v80 h-80 z M30,30 c 10,-10 30,-10 40,0 s 10,30 0,40 Q 50 90 30 70 T 30 30 Z");
            // The first sub-path is M plus three h/v moves closed by z, which gives four anchors.
            // The second mixes relative cubic, smooth cubic, quadratic and smooth quadratic
            // segments.
            Check("parse relative / smooth / quadratic commands", subs.Count == 2 && subs[0].Pts.Count == 4 && subs[0].Closed, subs.Count + " sub-paths, " + (subs.Count > 0 ? subs[0].Pts.Count : 0) + " points");
            string written = PathOps.ToSvgData(subs);
            // The written data is parsed again. The loop compares every anchor's point and both
            // handles within 0.001 and stops at the first mismatch.
            var again = PathOps.ParseSvgData(written);
            bool same = again.Count == subs.Count;
            for (int i = 0; same && i < subs.Count; i++)
            {
                same = subs[i].Pts.Count == again[i].Pts.Count && subs[i].Closed == again[i].Closed;
                for (int k = 0; same && k < subs[i].Pts.Count; k++)
                {
                    Anchor a = subs[i].Pts[k], b = again[i].Pts[k];
                    same = Geo.Near(a.P, b.P, .001) && Geo.Near(a.In, b.In, .001) && Geo.Near(a.Out, b.Out, .001);
                }
            }
            Check("path data writes and reads back identically", same, written.Length > 80 ? written.Substring(0, 80) + "…" : written);

            // an arc becomes beziers and stays inside the shape
            var arc = PathOps.ParseSvgData("M 0 -50 A 50 50 0 0 1 0 50 A 50 50 0 0 1 0 -50 Z");
            // Two half-circle arcs of radius 50 make a full circle of area pi*2500 ≈ 7854, checked
            // within 0.2%.
            double arcArea = PathOps.Area(PathOps.Build(arc, FillRule.Nonzero));
            Check("arcs become beziers (circle area)", RelNear(arcArea, Math.PI * 2500, .002), N(arcArea));

            // packed numbers (flags written without separators) must still parse
            var packed = PathOps.ParseSvgData("M0,0a10 10 0 1110 10l5-5.5.5.5");
            Check("packed arc flags and numbers", packed.Count == 1 && packed[0].Pts.Count >= 4, packed.Count > 0 ? packed[0].Pts.Count + " points" : "none");

            // pencil smoothing: a wavy line with noise must come back much simpler and still bend the right way
            var noisy = new List<Point>();
            // A fixed seed makes the noise, and so the point counts, the same on every run.
            var rnd = new Random(4);
            // These are 201 samples of a sine with amplitude 30 plus noise in [0, 0.6). The
            // simplify tolerance of 1.5 is larger than the noise.
            for (int i = 0; i <= 200; i++) noisy.Add(new Point(i, 30 * Math.Sin(i / 20.0) + rnd.NextDouble() * .6));
            var simple = PathOps.Simplify(noisy, 1.5);
            SubPath curve = PathOps.SmoothThrough(simple, false);
            // SmoothThrough must produce exactly one anchor per simplified point, and the
            // simplified count must lie strictly between 4 and 30.
            Check("pencil smoothing reduces points", simple.Count < 30 && simple.Count > 4 && curve.Pts.Count == simple.Count,
                  noisy.Count + " -> " + simple.Count);
        }

        // -------------------------------------------------------- native file

        static void NativeRoundTrip()
        {
            VDoc doc = Sample.Build();
            // A 4x4 embedded image rotated 12 degrees is appended last, so after loading it is
            // looked up at the end of Items.
            VImage img = new VImage { Data = TinyPng() };
            img.SetBox(new Rect(10, 10, 40, 30));
            img.Rot = 12;
            doc.Items.Add(img);

            // Comparing two serialisations as strings catches any property that is written but not
            // read back, or read back with a different value.
            string first = NativeFile.ToXml(doc);
            VDoc back = NativeFile.FromXml(first);
            string second = NativeFile.ToXml(back);
            Check("save -> load -> save gives identical XML", first == second, first.Length + " / " + second.Length + " chars");
            Check("object count survives", doc.CountObjects() == back.CountObjects(), doc.CountObjects() + " / " + back.CountObjects());
            Check("artboard survives", back.Boards.Count == 1 && Near(back.Boards[0].W, 1080, 1e-9) && back.Boards[0].Background == doc.Boards[0].Background, "");

            bool boundsSame = true;
            // Objects are paired by their position in All(), which relies on loading preserving
            // order. Only the pairs up to the shorter list's length are compared.
            List<VObject> he = doc.All(), we = back.All();
            for (int i = 0; i < he.Count && i < we.Count; i++)
            {
                Rect a = Geo.Bounds(he[i]), c = Geo.Bounds(we[i]);
                if (!Near(a.X, c.X, .001) || !Near(a.Y, c.Y, .001) || !Near(a.Width, c.Width, .001) || !Near(a.Height, c.Height, .001)) boundsSame = false;
            }
            Check("geometry survives", boundsSame, "");
            VImage im2 = back.Items[back.Items.Count - 1] as VImage;
            // A PixelWidth of 4 matches the bitmap built by TinyPng, which shows the embedded
            // bytes decode back to an image.
            Check("embedded image survives", im2 != null && im2.Bitmap != null && im2.Bitmap.PixelWidth == 4, "");

            // undo snapshots are independent
            VDoc snap = doc.Clone();
            // Renaming the first item in the clone must leave the original untouched. A copy that
            // shared item objects would show the new name in both documents.
            snap.Items[0].Name = "changed";
            Check("document clone is deep (undo snapshots)", doc.Items[0].Name != "changed", "");
        }

        // ------------------------------------------------------------ svg

        static void SvgRoundTrip()
        {
            VDoc doc = Sample.Build();
            string svg = SvgExport.ToSvg(doc, doc.Boards[0]);
            bool wellFormed = true;
            // Well-formedness is tested by a full XDocument parse, and any exception counts as
            // malformed.
            try { System.Xml.Linq.XDocument.Parse(svg); } catch { wellFormed = false; }
            Check("exported SVG is well-formed XML", wellFormed, svg.Length + " chars");
            Check("SVG contains gradients and text", svg.Contains("<linearGradient") && svg.Contains("<radialGradient") && svg.Contains("<text") && svg.Contains("ATLAS PEAKS"), "");

            SvgImport im = SvgImport.Parse(svg);
            VDoc back = new VDoc();
            // The imported items go into a fresh document so that All() flattens them the same way
            // it flattens the original.
            back.Items.AddRange(im.Items);

            List<VObject> a = doc.All(), b = back.All();
            Check("same object count after export + import", a.Count == b.Count, a.Count + " / " + b.Count);
            Check("viewBox becomes the artboard", Near(im.ViewBox.Width, 1080, 1e-9) && Near(im.ViewBox.Height, 1080, 1e-9), im.ViewBox.ToString());

            double worst = 0;
            string which = "";
            // Objects are compared by position. The largest absolute difference in X, Y, width or
            // height is kept, along with that object's display name for the log.
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                Rect ra = Geo.Bounds(a[i]), rb = Geo.Bounds(b[i]);
                double d = Math.Max(Math.Max(Math.Abs(ra.X - rb.X), Math.Abs(ra.Y - rb.Y)),
                                    Math.Max(Math.Abs(ra.Width - rb.Width), Math.Abs(ra.Height - rb.Height)));
                if (d > worst) { worst = d; which = a[i].DisplayName; }
            }
            Check("bounds match within 1 unit", worst <= 1, "worst " + N(worst) + " (" + which + ")");

            bool paintOk = true;
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                // Only the paint kind and stroke visibility are compared, not the exact colours.
                if (a[i].Fill.Kind != b[i].Fill.Kind) paintOk = false;
                if (a[i].Stroke.Visible != b[i].Stroke.Visible) paintOk = false;
            }
            Check("fills and strokes keep their kind", paintOk, "");

            // text comes back as text
            VText ta = null, tb = null;
            foreach (var o in a) if (o is VText) { ta = (VText)o; break; }
            foreach (var o in b) if (o is VText) { tb = (VText)o; break; }
            // The first text object on each side is compared. The imported one must also be bold,
            // with size and stretch matching the original.
            Check("text comes back as text",
                  ta != null && tb != null && ta.Text == tb.Text && tb.Bold && Near(tb.Size, ta.Size, 1e-6) && Near(tb.Stretch, ta.Stretch, .0001),
                  tb != null ? "\"" + tb.Text + "\" " + tb.Font + " " + N(tb.Size) : "missing");

            // and an ellipse and a polygon keep their native forms
            VObject sunA = null, sunB = null;
            // If several objects are named Sun, the last one wins. It must come back as an ellipse
            // of the same width, not as a general path.
            foreach (var o in a) if (o.Name == "Sun") sunA = o;
            foreach (var o in b) if (o.Name == "Sun") sunB = o;
            Check("names and live circles survive", sunB is VEllipse && sunA != null && Math.Abs(((VEllipse)sunB).W - ((VEllipse)sunA).W) < 1e-6, sunB != null ? sunB.Kind : "missing");

            VObject rayA = null, rayB = null;
            foreach (var o in a) if (o.Name == "Sun rays") rayA = o;
            foreach (var o in b) if (o.Name == "Sun rays") rayB = o;
            // Only the width of the axis-aligned bounds is compared, within 0.05 units.
            Check("rotated star keeps its outline", rayB != null && Near(Geo.Bounds(rayB).Width, Geo.Bounds(rayA).Width, 0.05), rayB != null ? rayB.Kind : "missing");
        }

        // ------------------------------------------------------- svg import

        static void SvgImportTests()
        {
            // The index-based checks rely on this element order: rect, rotated rect, circle,
            // ellipse, line, polyline, polygon, transformed group, text, hidden group.
            string s = @"<?xml version='1.0'?>
<!DOCTYPE svg PUBLIC '-//W3C//DTD SVG 1.1//EN' 'http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd'>
<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' width='400' height='300' viewBox='0 0 400 300'>
  <defs>
    <linearGradient id='lg' x1='0' y1='0' x2='0' y2='1'><stop offset='0' stop-color='#ff0000'/><stop offset='100%' style='stop-color:rgb(0,0,255);stop-opacity:0.5'/></linearGradient>
    <radialGradient id='rg' xlink:href='#lg' cx='50%' cy='50%' r='50%'/>
  </defs>
  <rect x='10' y='10' width='100' height='50' rx='8' fill='url(#lg)' stroke='black' stroke-width='2'/>
  <rect x='10' y='100' width='100' height='50' transform='rotate(90 60 125)' fill='#0a0'/>
  <circle cx='200' cy='50' r='40' fill='url(#rg)'/>
  <ellipse cx='300' cy='50' rx='60' ry='20' style='fill:none;stroke:#333;stroke-width:3;stroke-dasharray:5 3'/>
  <line x1='10' y1='200' x2='110' y2='260' stroke='red'/>
  <polyline points='150,200 180,260 210,200' fill='none' stroke='blue' stroke-linecap='round'/>
  <polygon points='250,200 300,260 350,200' fill='orange' fill-opacity='.5'/>
  <g transform='translate(100,0) scale(2)' fill='purple'>
    <path d='M0,130 l20,0 0,20 -20,0 z'/>
    <path d='M30,130 h20 a10 10 0 0 1 -20 0 z' fill-rule='evenodd'/>
  </g>
  <text x='20' y='290' font-family='Georgia' font-size='24' font-weight='700'>Hi <tspan>there</tspan></text>
  <g display='none'><rect width='5' height='5'/></g>
</svg>";
            SvgImport im = SvgImport.Parse(s);
            VDoc doc = new VDoc();
            doc.Items.AddRange(im.Items);
            List<VObject> all = doc.All();

            int groups = 0, shapes = 0;
            foreach (var o in all) { if (o is VGroup) groups++; else shapes++; }
            // The eleven shapes are two rects, a circle, an ellipse, a line, a polyline, a
            // polygon, the two group paths, the text and the rect inside the hidden group. The two
            // groups are the transformed one and the hidden one.
            Check("element count (11 shapes, 2 groups)", shapes == 11 && groups == 2, shapes + " shapes, " + groups + " groups");

            VRect r1 = im.Items[0] as VRect;
            // A gradient from (0,0) to (0,1) runs straight down, and the check expects the import
            // to give it an angle of 90.
            Check("rect with corner radius and linear gradient",
                  r1 != null && Near(r1.Radius, 8, 1e-9) && r1.Fill.Kind == PaintKind.Linear && Near(r1.Fill.Angle, 90, 1e-6) && r1.Fill.Stops.Count == 2 && r1.Stroke.Visible,
                  r1 != null ? r1.Fill.Kind + " " + N(r1.Fill.Angle) : "not a rect");
            // The second stop's stop-opacity of 0.5 gives alpha 0.5 × 255 = 127.5, so either 127
            // or 128 passes within 1.
            Check("stop opacity and rgb() colours", r1 != null && r1.Fill.Stops.Count == 2 && r1.Fill.Stops[1].Color.B == 255 && Math.Abs(r1.Fill.Stops[1].Color.A - 128) <= 1, "");

            Rect rot = Geo.Bounds(im.Items[1]);
            // The 100x50 rect at (10,100) has centre (60,125). Rotating it 90 degrees about that
            // centre gives a 50x100 box at (60-25, 125-50) = (35, 75).
            Check("rotate(90 cx cy) transform", Near(rot.X, 35, 1e-6) && Near(rot.Y, 75, 1e-6) && Near(rot.Width, 50, 1e-6) && Near(rot.Height, 100, 1e-6), rot.ToString());

            // The radial gradient declares no stops of its own. Two stops therefore means they
            // were taken from the linear gradient it references.
            Check("radial gradient inherits stops via href", im.Items[2].Fill.Kind == PaintKind.Radial && im.Items[2].Fill.Stops.Count == 2, im.Items[2].Fill.Kind.ToString());
            VObject ell = im.Items[3];
            // The style attribute sets no fill, a stroke of width 3 and a dash pattern of two
            // numbers.
            Check("style attribute: no fill, dashed stroke", ell.Fill.IsNone && ell.Stroke.Visible && ell.Stroke.Dash != null && ell.Stroke.Dash.Length == 2 && Near(ell.Stroke.Width, 3, 1e-9), "");

            Check("line and polyline are open paths", im.Items[4] is VPath && !((VPath)im.Items[4]).Subs[0].Closed && im.Items[5] is VPath && ((VPath)im.Items[5]).Stroke.Cap == PenLineCap.Round, "");
            // fill-opacity .5 gives alpha 127.5, checked within 1 of 128.
            Check("polygon is closed, fill-opacity applies", im.Items[6] is VPath && ((VPath)im.Items[6]).Subs[0].Closed && Math.Abs(im.Items[6].Fill.Color.A - 128) <= 1, "");

            VGroup g = im.Items[7] as VGroup;
            Rect gb = g != null ? Geo.Bounds(g.Children[0]) : Rect.Empty;
            // The first group path spans (0,130) to (20,150). Scale(2) makes it start at (0,260)
            // and 40 wide, translate(100,0) then moves it to x 100, and it inherits purple (128,
            // 0, 128) from the group.
            Check("group transform translate+scale and inherited fill",
                  g != null && Near(gb.X, 100, 1e-6) && Near(gb.Y, 260, 1e-6) && Near(gb.Width, 40, 1e-6) && g.Children[0].Fill.Color == Color.FromRgb(128, 0, 128),
                  gb.ToString());
            // The second path is a 20-unit line closed by a radius-10 half arc. That makes it 20
            // by 10 before scaling and 40 by 20 after.
            Check("arc in a path and evenodd rule", g != null && ((VPath)g.Children[1]).Rule == FillRule.EvenOdd && Near(Geo.Bounds(g.Children[1]).Height, 20, .01) && Near(Geo.Bounds(g.Children[1]).Width, 40, .01),
                  g != null ? Geo.Bounds(g.Children[1]).ToString() : "");

            VText tx = im.Items[8] as VText;
            // The tspan's text must be joined onto the parent's "Hi ", and weight 700 must map to
            // Bold.
            Check("text with tspan, weight 700, font family", tx != null && tx.Text == "Hi there" && tx.Bold && tx.Font == "Georgia" && Near(tx.Size, 24, 1e-9), tx != null ? "\"" + tx.Text + "\"" : "no text");
            // The group with display none must still be imported, at index 9, and only marked
            // hidden.
            Check("display none imports as hidden", im.Items[9].Hidden, "");
        }

        // -------------------------------------------------------- export

        static void ExportTests()
        {
            VDoc doc = Sample.Build();
            // A uniquely named temporary folder keeps these renders apart from outDir. It is
            // deleted in the finally block, and delete errors are ignored so cleanup cannot fail
            // the run.
            string dir = Path.Combine(Path.GetTempPath(), "dratazo-vector-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            try
            {
                // PNG at several scales is square at the right size
                foreach (int z in new[] { 1, 2, 4 })
                {
                    RenderTargetBitmap bmp = Render.RenderBoard(doc, doc.Boards[0], z, true);
                    string p = Path.Combine(dir, "board@" + z + "x.png");
                    Render.SavePng(bmp, p);
                    // Each PNG is written and then decoded again from disk with OnLoad caching.
                    // The size checked is therefore the one stored in the file: 1080 × z pixels
                    // per side.
                    BitmapDecoder dec = BitmapDecoder.Create(new Uri(p), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    Check("PNG export at " + z + "x is " + (1080 * z) + " px", dec.Frames[0].PixelWidth == 1080 * z && dec.Frames[0].PixelHeight == 1080 * z,
                          dec.Frames[0].PixelWidth + " x " + dec.Frames[0].PixelHeight);
                }

                // a small render shows the sun at the sample point
                RenderTargetBitmap clear = Render.RenderBoard(doc, doc.Boards[0], .25, true);
                byte[] corner = new byte[4];
                // One pixel at (135, 100) is copied into four bytes with a 4-byte stride. The
                // bytes are read in blue, green, red order, as the detail string shows.
                clear.CopyPixels(new Int32Rect(135, 100, 1, 1), corner, 4, 0);
                // The pixel passes with red above 200, green above 120 and blue below 140.
                Check("rendered sample has the sun in the middle", corner[2] > 200 && corner[1] > 120 && corner[0] < 140, "rgb " + corner[2] + "," + corner[1] + "," + corner[0]);

                DrawingVisual page = Render.PageVisual(doc, doc.Boards[0], 816, 1056, 24);
                // The page visual is built from the given size arguments, and its drawn content
                // must be wider than 700 units.
                Check("print page builds", page.ContentBounds.Width > 700, N(page.ContentBounds.Width));
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        // ----------------------------------------------------------- misc

        public static byte[] TinyPng()
        {
            // This is a 4x4 Bgra32 bitmap at 96 DPI. Each pixel is four bytes in blue, green, red,
            // alpha order, so a row is 16 bytes, the stride passed to WritePixels.
            var wb = new WriteableBitmap(4, 4, 96, 96, PixelFormats.Bgra32, null);
            byte[] px = new byte[4 * 4 * 4];
            // Blue rises by 16 per pixel from 0 to 240, while green 100, red 200 and alpha 255
            // stay fixed.
            for (int i = 0; i < 16; i++) { px[i * 4] = (byte)(i * 16); px[i * 4 + 1] = 100; px[i * 4 + 2] = 200; px[i * 4 + 3] = 255; }
            wb.WritePixels(new Int32Rect(0, 0, 4, 4), px, 16, 0);
            // The PNG-encoded bytes are what the native round trip embeds as image data.
            return Render.PngBytes(wb);
        }
    }
}
