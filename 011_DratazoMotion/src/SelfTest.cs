/*
 * Runs a fixed list of self-checks against the motion engine and writes the results as a
 * plain-text report. The checks cover keyframe interpolation, parenting, shape geometry, text
 * layout, pixel blending, presets, rendering, nesting, save and reload, undo, templates and ffmpeg
 * export. Each check records a PASS or FAIL line through Ok or Near, which also update the shared
 * counters. Run resets that shared state, calls each test inside its own try/catch, then writes
 * the summary and the log to the output folder. Tests that write files read the folder from _dir,
 * so Run must set it before the loop starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Motion
{
    // Runs the built-in checks and writes report.txt into the output folder.
    public static class SelfTest
    {
        /// <summary>
        /// Report text built up during one Run call, shared by every check helper.
        /// </summary>
        static StringBuilder _log;
        /// <summary>
        /// Running counts of passed and failed checks; Run turns them into the summary line and the
        /// exit code.
        /// </summary>
        static int _pass;
        static int _fail;
        /// <summary>
        /// Output folder for the current run, read by tests that write frames, PNGs or project
        /// files.
        /// </summary>
        static string _dir;

        /// <summary>
        /// Invariant culture, so numbers in the report and the parsed ffprobe duration always use a
        /// dot as the decimal separator, whatever the machine locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Counts the result and appends one report line; a null detail leaves off the "=&gt;"
        /// suffix.
        /// </summary>
        static void Ok(string what, bool ok, string detail)
        {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS " : "FAIL ") + what + (detail != null ? "  => " + detail : ""));
        }

        /// <summary>
        /// Passes when got lies within tol of expected, inclusive. The detail shows both values to
        /// four decimals, so a FAIL line carries the actual number.
        /// </summary>
        static void Near(string what, double got, double expected, double tol)
        {
            Ok(what, Math.Abs(got - expected) <= tol,
               got.ToString("0.####", C) + " (expected " + expected.ToString("0.####", C) + " ±" + tol.ToString(C) + ")");
        }

        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise. Static state is reset first, so a
        /// second call starts from zero counts and an empty log.
        /// </summary>
        public static int Run(string[] args)
        {
            _log = new StringBuilder();
            _pass = _fail = 0;
            // The second argument, when present, is the output folder. Otherwise a motion-test
            // folder under the user's temp path is used and created if needed.
            string dir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "tester", "motion-test"));
            Directory.CreateDirectory(dir);

            // tests and names are parallel arrays: entry i of names is the heading printed for
            // tests[i], so both must keep the same order and the same length. The ffmpeg test
            // captures dir directly; the others read _dir.
            Action[] tests =
            {
                Interpolation, Parenting, Geometry, TextAnimator, Blending, PresetsTest,
                RenderFrames, Precomp, RoundTrip, UndoRedo, Templates_, () => FfmpegExport(dir),
            };
            string[] names =
            {
                "Interpolation", "Parenting", "Trim paths", "Text animator", "Blend modes", "Presets",
                "Render to PNG frames", "Pre-compose", "Save / reload", "Undo / redo", "Templates", "ffmpeg export",
            };
            // Set before any test runs, because RenderFrames, RoundTrip and Templates_ write files
            // through _dir.
            _dir = dir;

            for (int i = 0; i < tests.Length; i++)
            {
                _log.AppendLine();
                _log.AppendLine("== " + names[i]);
                // A thrown exception ends only the current test. Checks it already logged stay in
                // the report, one extra failure is counted, and the remaining tests still run.
                try { tests[i](); }
                catch (Exception ex)
                {
                    _fail++;
                    _log.AppendLine("FAIL exception: " + ex);
                }
            }

            // The summary goes in at the top only now, because the counts are final only after
            // every test has run.
            _log.Insert(0, "Dratazo Motion self-test: " + _pass + " passed, " + _fail + " failed\r\n");
            File.WriteAllText(Path.Combine(dir, "report.txt"), _log.ToString());
            return _fail != 0 ? 1 : 0;
        }

        /// <summary>
        /// A one-dimensional number property animated linearly from v0 at 0 s to v1 at 1 s, so a
        /// time t in [0,1] maps to a fraction of the way between the two values.
        /// </summary>
        static Prop Ramp(double v0, double v1)
        {
            return new Prop("x", "X", "T", PropKind.Number, new double[1])
            {
                Animated = true,
                Keys =
                {
                    new Keyframe { Time = 0, V = new[] { v0 } },
                    new Keyframe { Time = 1, V = new[] { v1 } },
                },
            };
        }

        /// <summary>
        /// Covers linear and eased interpolation, clamping outside the key range, raw Bezier
        /// evaluation, custom handles, 2D points and the stopwatch on/off behaviour.
        /// </summary>
        static void Interpolation()
        {
            Prop p = Ramp(0, 100);
            Near("linear at 0.5 s", p.At1(0.5), 50, 1e-06);
            Near("linear at 0.25 s", p.At1(0.25), 25, 1e-06);
            Near("before first key clamps", p.At1(-1), 0, 1e-09);
            Near("after last key clamps", p.At1(3), 100, 1e-09);

            p = Ramp(0, 100);
            // Easing both keys turns the segment into the Bezier with handles (0.4,0,0.6,1); the
            // exact check below ties the "easeinout" name to those handles.
            Ease.Apply(p.Keys[0], "easeinout");
            Ease.Apply(p.Keys[1], "easeinout");
            Near("ease in-out at 0.5 s is symmetric", p.At1(0.5), 50, 0.0001);
            double quarter = p.At1(0.25);
            Ok("ease in-out starts slowly (0.25 s < 25)", quarter < 25 && quarter > 0, quarter.ToString("0.###", C));
            Near("ease in-out value at 0.25 s", quarter, 100 * Ease.Bezier(0.4, 0, 0.6, 1, 0.25), 1e-06);

            p = Ramp(0, 100);
            Ease.Apply(p.Keys[0], "easeout");
            Ok("ease out (slow departure) at 0.1 s < 10", p.At1(0.1) < 10, p.At1(0.1).ToString("0.###", C));
            Ok("ease out lags linear at 0.5 s", p.At1(0.5) < 50, p.At1(0.5).ToString("0.###", C));

            p = Ramp(0, 100);
            Ease.Apply(p.Keys[1], "easein");
            Ok("ease in (slow arrival) at 0.9 s > 90", p.At1(0.9) > 90, p.At1(0.9).ToString("0.###", C));
            Ok("ease in is linear-ish early (0.1 s > 10)", p.At1(0.1) > 10, p.At1(0.1).ToString("0.###", C));

            p = Ramp(0, 100);
            Ease.Apply(p.Keys[0], "hold");
            Near("hold keeps value at 0.99 s", p.At1(0.99), 0, 1e-09);
            Near("hold jumps at the next key", p.At1(1), 100, 1e-09);

            Near("bezier (0.25,0.1,0.25,1) at 0.5", Ease.Bezier(0.25, 0.1, 0.25, 1, 0.5), 0.8024, 0.001);
            // Handles placed on the straight line at thirds make the curve the identity, so any
            // input x should come back unchanged; 0.37 is just a sample.
            Near("bezier linear handles = identity", Ease.Bezier(1.0 / 3, 1.0 / 3, 2.0 / 3, 2.0 / 3, 0.37), 0.37, 1e-06);
            Ok("bezier overshoot handle goes past 1", Ease.Bezier(0.3, 1.6, 0.6, 1, 0.5) > 1, Ease.Bezier(0.3, 1.6, 0.6, 1, 0.5).ToString("0.###", C));

            // Samples the in-out curve at 101 evenly spaced inputs and fails if any value drops
            // more than 1e-9 below the one before. prev starts at -1, so the first sample always
            // passes.
            bool monotonic = true;
            double prev = -1;
            for (int i = 0; i <= 100; i++)
            {
                double y = Ease.Bezier(0.4, 0, 0.6, 1, i / 100.0);
                if (y < prev - 1e-09) monotonic = false;
                prev = y;
            }
            Ok("ease in-out curve is monotonic", monotonic, null);

            p = Ramp(0, 100);
            // An outgoing handle at (0.1,0.9) reaches most of the value change early, so the value
            // at 0.2 s lies above the linear 20.
            p.Keys[0].OX = 0.1;
            p.Keys[0].OY = 0.9;
            p.Keys[0].OutType = EaseType.Custom;
            Ok("custom handle (fast start) at 0.2 s > linear", p.At1(0.2) > 20, p.At1(0.2).ToString("0.###", C));

            // Keys at 0 s (0,100) and 2 s (200,0). At 0.5 s the fraction is 0.25, so the expected
            // point is (50,75).
            var pos = new Prop("pos", "Position", "T", PropKind.Point, new double[2]) { Animated = true };
            pos.Keys.Add(new Keyframe { Time = 0, V = new double[] { 0, 100 } });
            pos.Keys.Add(new Keyframe { Time = 2, V = new double[] { 200, 0 } });
            Point pt = pos.AtPoint(0.5);
            Ok("2D linear at 1/4", Math.Abs(pt.X - 50) < 1e-06 && Math.Abs(pt.Y - 75) < 1e-06, pt.ToString(C));

            // The stopwatch sequence runs as follows. Switching it on at 0.5 s stores the static
            // 40 as a key. Set at 1.5 s adds a second key of 90, so halfway at 1 s the value is
            // (40+90)/2 = 65. Switching it off at 1 s freezes that 65 as the static value.
            var opacity = new Prop("o", "Opacity", "T", PropKind.Percent, new double[] { 40 });
            opacity.ToggleStopwatch(0.5);
            Ok("stopwatch on creates a keyframe with the current value",
               opacity.Animated && opacity.Keys.Count == 1 && opacity.Keys[0].V[0] == 40, null);
            opacity.Set(1.5, new double[] { 90 });
            Near("Set while animated adds a keyframe", opacity.At1(1), 65, 1e-06);
            opacity.ToggleStopwatch(1);
            Ok("stopwatch off keeps the value at the playhead",
               !opacity.Animated && Math.Abs(opacity.Value[0] - 65) < 1e-06, opacity.Value[0].ToString(C));
        }

        /// <summary>
        /// Worked example for the first check. The child's position (50,0) is scaled 200% to
        /// (100,0), rotated 90° to (0,100) in y-down screen space, then moved by the parent's
        /// (100,100), giving (100,200). A child point at (10,0) becomes (60,0) in the parent, then
        /// (120,0), then (0,120), and ends at (100,220).
        /// </summary>
        static void Parenting()
        {
            Composition comp = Composition.Create("T", 1920, 1080, 30, 5);
            Layer parent = Layer.Create(LayerKind.Null, comp, "Parent");
            parent.P("position").Value = new double[] { 100, 100 };
            parent.P("rotation").Value = new double[] { 90 };
            parent.P("scale").Value = new double[] { 200, 200 };

            Layer child = Layer.Create(LayerKind.Null, comp, "Child");
            child.P("position").Value = new double[] { 50, 0 };
            child.ParentId = parent.Id;
            // The child is added before its parent, so the world matrix has to find the parent by
            // Id, not by list order.
            comp.Layers.Add(child);
            comp.Layers.Add(parent);

            Point origin = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(0, 0));
            Ok("child origin = parent rotate 90 + scale 200 + move",
               Math.Abs(origin.X - 100) < 1e-06 && Math.Abs(origin.Y - 200) < 1e-06, origin.ToString(C));
            Point axis = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(10, 0));
            Ok("child x axis points down after parent rotation",
               Math.Abs(axis.X - 100) < 1e-06 && Math.Abs(axis.Y - 220) < 1e-06, axis.ToString(C));

            Layer grand = Layer.Create(LayerKind.Null, comp, "Grand");
            grand.P("position").Value = new double[] { 1000, 0 };
            comp.Layers.Add(grand);
            // The grandparent only translates by (1000,0), so every world point of the child
            // shifts right by exactly 1000.
            parent.ParentId = grand.Id;
            Point shifted = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(0, 0));
            Ok("grandparent offset propagates",
               Math.Abs(shifted.X - 1100) < 1e-06 && Math.Abs(shifted.Y - 200) < 1e-06, shifted.ToString(C));

            // The anchor (50,0) is subtracted before rotating and the position is added after.
            // Local (50,0) therefore lands on (500,500), and local (0,0) becomes (-50,0), rotated
            // 180° to (50,0), giving (550,500).
            Layer anchored = Layer.Create(LayerKind.Shape, comp, "Anchor");
            anchored.P("anchor").Value = new double[] { 50, 0 };
            anchored.P("position").Value = new double[] { 500, 500 };
            anchored.P("rotation").Value = new double[] { 180 };
            Point atAnchor = Renderer.WorldMatrix(comp, anchored, 0).Transform(new Point(50, 0));
            Point atOrigin = Renderer.WorldMatrix(comp, anchored, 0).Transform(new Point(0, 0));
            Ok("anchor point sits at the position",
               Math.Abs(atAnchor.X - 500) < 1e-06 && Math.Abs(atAnchor.Y - 500) < 1e-06, atAnchor.ToString(C));
            Ok("rotation pivots around the anchor",
               Math.Abs(atOrigin.X - 550) < 1e-06 && Math.Abs(atOrigin.Y - 500) < 1e-06, atOrigin.ToString(C));

            // child reaches grand through parent, so pairing grand with child as its parent would
            // close a loop; anchored has no parent link to child.
            Ok("parent loop is detected", Renderer.ParentLoops(comp, grand, child), null);
            Ok("valid parent is not a loop", !Renderer.ParentLoops(comp, anchored, child), null);

            var editor = new Editor(new Project { Comps = { comp }, ActiveCompId = comp.Id });
            Point before = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(0, 0));
            // SetParent is expected to rewrite the child's transform so its world position,
            // rotation and scale stay put. Before this call the chain includes the grandparent, so
            // the unchanged axis point is (1100,220).
            editor.SetParent(child, null);
            Point after = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(0, 0));
            Point afterAxis = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(10, 0));
            Ok("unparenting keeps the layer in place", (after - before).Length < 1e-06, after.ToString(C));
            Ok("unparenting keeps rotation + scale",
               Math.Abs(afterAxis.X - 1100) < 1e-06 && Math.Abs(afterAxis.Y - 220) < 1e-06, afterAxis.ToString(C));
            // anchored is rotated 180° about its anchor, so keeping the child's origin in place
            // here needs the full inverse of a non-trivial parent matrix.
            editor.SetParent(child, anchored);
            Point reparented = Renderer.WorldMatrix(comp, child, 0).Transform(new Point(0, 0));
            Ok("re-parenting keeps the layer in place", (reparented - before).Length < 1e-06, reparented.ToString(C));
        }

        /// <summary>
        /// Checks path lengths and trimming on a 100×100 rectangle, whose perimeter is 400.
        /// </summary>
        static void Geometry()
        {
            Composition comp = Composition.Create("T", 400, 400, 30, 2);
            Layer box = Layer.Create(LayerKind.Shape, comp, "Box");
            box.P("size").Value = new double[] { 100, 100 };
            System.Windows.Media.Geometry geo = Renderer.ShapeGeometry(box, 0);
            Near("rectangle perimeter", Renderer.GeometryLength(geo), 400, 0.5);
            // Trim start and end are fractions of the total length: 0..0.5 keeps 200 and 0.25..0.5
            // keeps 100.
            Near("trim 0..50% is half the length", Renderer.GeometryLength(Renderer.Trim(geo, 0, 0.5, 0)), 200, 1);
            Near("trim 25..50% is a quarter", Renderer.GeometryLength(Renderer.Trim(geo, 0.25, 0.5, 0)), 100, 1);
            // The 0.8..1 window covers 20% of 400 = 80. The 0.5 offset shifts that window past the
            // end of the path, so the kept piece must wrap to the start and still measure 80.
            Near("trim with offset wraps around", Renderer.GeometryLength(Renderer.Trim(geo, 0.8, 1, 0.5)), 80, 1);
            // Equal start and end give a zero-length result, checked through empty bounds rather
            // than length.
            Ok("trim 0..0 is empty", Renderer.Trim(geo, 0.3, 0.3, 0).Bounds.IsEmpty, null);

            box.Shape = ShapeKind.Ellipse;
            // The same 100×100 size as an ellipse is a circle of diameter 100, circumference π·100
            // ≈ 314.16.
            Near("ellipse circumference", Renderer.GeometryLength(Renderer.ShapeGeometry(box, 0)), Math.PI * 100, 1);

            box.Shape = ShapeKind.Star;
            box.Points = 5;
            Rect bounds = Renderer.ShapeGeometry(box, 0).Bounds;
            Ok("star fits its size", bounds.Width <= 100.01 && bounds.Height <= 100.01 && bounds.Width > 80, bounds.ToString(C));

            // Adds two vertices to the layer's path; with the path left open, no closing segment
            // back to the start is counted.
            box.Shape = ShapeKind.Path;
            box.Path.Add(new PathVertex(new Point(0, 0)));
            box.Path.Add(new PathVertex(new Point(300, 0)));
            box.PathClosed = false;
            Near("open pen path length", Renderer.GeometryLength(Renderer.ShapeGeometry(box, 0)), 300, 0.01);
        }

        /// <summary>
        /// With the range start at 50% over 10 characters, the first character lies outside the
        /// animator's range and the last inside it.
        /// </summary>
        static void TextAnimator()
        {
            Composition comp = Composition.Create("T", 400, 400, 30, 2);
            Layer text = Layer.Create(LayerKind.Text, comp, "T");
            text.Text = "ABCDEFGHIJ";
            text.AnimatorOn = true;
            text.P("an.start").Value = new double[] { 50 };
            Near("char 0 outside the range", Renderer.AnimatorAmount(text, 0, 0, 10), 0, 1e-09);
            Near("char 9 inside the range", Renderer.AnimatorAmount(text, 0, 9, 10), 1, 1e-09);

            TextLayout layout = Renderer.LayoutText(text, 0);
            Ok("layout has 10 glyphs", layout.Glyphs.Count == 10, layout.Glyphs.Count.ToString());
            double narrow = layout.Bounds.Width;
            text.P("tracking").Value = new double[] { 200 };
            double wide = Renderer.LayoutText(text, 0).Bounds.Width;
            // Ten glyphs have nine gaps between them, so extra tracking adds its spacing nine
            // times. The same layout also has to stay centred on x = 0 before tracking.
            Near("tracking widens text by 9 gaps", wide - narrow, 172.8, 0.5);
            Ok("centred text is centred on the origin",
               Math.Abs(layout.Bounds.X + layout.Bounds.Width / 2) < 0.5, layout.Bounds.ToString(C));
        }

        /// <summary>
        /// Pixels are BGRA byte quads and BlendPixels writes into dst. Worked values: multiply
        /// gives 255·128/255 = 128, add gives 100+100 = 200 exactly, and screen gives 255 −
        /// 155·155/255 ≈ 160.8, which rounds to 161.
        /// </summary>
        static void Blending()
        {
            byte[] dst = { 255, 255, 255, 255 };
            byte[] src = { 128, 128, 128, 255 };
            Renderer.BlendPixels(dst, src, BlendMode.Multiply);
            Near("multiply white x grey", dst[0], 128, 1);

            dst = new byte[] { 100, 100, 100, 255 };
            src = new byte[] { 100, 100, 100, 255 };
            Renderer.BlendPixels(dst, src, BlendMode.Add);
            Near("add 100 + 100", dst[0], 200, 0);

            dst = new byte[] { 100, 100, 100, 255 };
            src = new byte[] { 100, 100, 100, 255 };
            Renderer.BlendPixels(dst, src, BlendMode.Screen);
            Near("screen 100, 100", dst[0], 161, 1);

            byte[] px = { 64, 0, 0, 128 };
            // Blue 64 at alpha 128 unpremultiplies to 64·255/128 ≈ 127.5; the one-unit tolerance
            // accepts either rounding.
            Renderer.Unpremultiply(px);
            Near("unpremultiply", px[0], 127, 1);
        }

        /// <summary>
        /// Applies every listed preset to a fresh layer and requires no error text plus at least
        /// one keyframe. Typewriter gets a text layer because it rejects shapes, and Fade out is
        /// placed at 2 s instead of 1 s.
        /// </summary>
        static void PresetsTest()
        {
            Project proj = Project.Blank();
            Composition comp = proj.Active;
            foreach (Presets.Info info in Presets.All)
            {
                Layer layer = Layer.Create(info.Name == "Typewriter" ? LayerKind.Text : LayerKind.Shape, comp, "L");
                if (layer.Kind == LayerKind.Text) layer.Text = "Hello world";
                comp.Layers.Add(layer);
                string err = Presets.Apply(proj, comp, layer, info.Name, info.Name == "Fade out" ? 2 : 1);
                Ok("preset " + info.Name + " applies", err == null && layer.HasKeyframes, err);
            }

            Layer fade = Layer.Create(LayerKind.Shape, comp, "F");
            // Fade up is applied at 1 s and runs to 1.6 s. In y-down coordinates the "80 px lower"
            // start means a y of 540 + 80 = 620.
            Presets.Apply(proj, comp, fade, "Fade up", 1);
            Near("fade up: opacity 0 at start", fade.P("opacity").At1(1), 0, 1e-09);
            Near("fade up: opacity 100 at the end", fade.P("opacity").At1(1.6), 100, 1e-09);
            Near("fade up: lands on the original position", fade.P("position").AtPoint(1.6).Y, 540, 1e-09);
            Near("fade up: starts 80 px lower", fade.P("position").AtPoint(1).Y, 620, 1e-09);

            Layer notText = Layer.Create(LayerKind.Shape, comp, "T");
            Ok("typewriter refuses shapes", Presets.Apply(proj, comp, notText, "Typewriter", 0) != null, null);

            Layer line = Layer.Create(LayerKind.Shape, comp, "S");
            Presets.Apply(proj, comp, line, "Line draw", 0);
            Near("line draw: trim end 0 at start", line.P("trimend").At1(0), 0, 1e-09);
            Near("line draw: trim end 100 at 1.2 s", line.P("trimend").At1(1.2), 100, 1e-09);
            Ok("line draw turns the stroke on", line.StrokeOn, null);

            Layer bounce = Layer.Create(LayerKind.Shape, comp, "B");
            Presets.Apply(proj, comp, bounce, "Bounce scale", 0);
            // Halfway through the bounce the scale should exceed 110%, showing the curve goes past
            // its 100% target.
            Ok("bounce overshoots past 100%", bounce.P("scale").At1(0.25) > 110, bounce.P("scale").At1(0.25).ToString("0.#", C));
        }

        // A red 20 px square moving left to right across a black 320x180 comp over 2 s.
        static Project MovingDot(out Layer dot)
        {
            // The project is built by hand, so its one comp must also be made the active comp for
            // proj.Active to find it.
            var proj = new Project();
            Composition comp = Composition.Create("Dot", 320, 180, 30, 2);
            comp.Background = Colors.Black;
            proj.Comps.Add(comp);
            proj.ActiveCompId = comp.Id;

            dot = Layer.Create(LayerKind.Solid, comp, "Dot");
            dot.P("size").Value = new double[] { 20, 20 };
            dot.P("anchor").Value = new double[] { 10, 10 };
            dot.P("fill").Value = new double[] { 1, 0, 0, 1 };
            Prop position = dot.P("position");
            position.Animated = true;
            position.Keys.Add(new Keyframe { Time = 0, V = new double[] { 40, 90 } });
            // The last key sits at frame 59 of a 30 fps comp. Frames 0..59 of the 2 s export
            // therefore run exactly from x 40 to x 280, and frame f is at 40 + 240·f/59.
            position.Keys.Add(new Keyframe { Time = 59 / 30.0, V = new double[] { 280, 90 } });
            comp.Layers.Add(dot);
            return proj;
        }

        /// <summary>
        /// Converts any source format to Bgra32 and returns the mean centre of strongly red pixels.
        /// It returns (-1,-1) when none are found, which fails every position check that uses it.
        /// </summary>
        static Point RedCentroid(BitmapSource src)
        {
            var bmp = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;
            var px = new byte[w * h * 4];
            bmp.CopyPixels(px, w * 4, 0);

            double sx = 0, sy = 0;
            int count = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    // In Bgra32 byte i is blue, i+1 green and i+2 red, so this accepts red above
                    // 200 with green and blue both below 60.
                    if (px[i + 2] > 200 && px[i + 1] < 60 && px[i] < 60)
                    {
                        // Adding 0.5 uses pixel centres. A 20 px square spanning x 30..50 then
                        // averages exactly to 40.
                        sx += x + 0.5;
                        sy += y + 0.5;
                        count++;
                    }
                }
            }
            return count != 0 ? new Point(sx / count, sy / count) : new Point(-1, -1);
        }

        /// <summary>
        /// Renders the moving dot to a PNG sequence, checks the count and the dot position in
        /// sampled frames, then renders a single frame with a blend mode and effects and inspects
        /// pixels directly.
        /// </summary>
        static void RenderFrames()
        {
            Layer dot;
            Project proj = MovingDot(out dot);
            Composition comp = proj.Active;
            string folder = Path.Combine(_dir, "frames");
            // Old PNGs are deleted first, so the count of 60 reflects this run only.
            if (Directory.Exists(folder))
                foreach (string old in Directory.GetFiles(folder, "*.png"))
                    File.Delete(old);

            var job = new ExportJob { Project = proj, Comp = comp, Format = ExportFormat.PngSequence, OutPath = folder, From = 0, To = comp.Duration };
            string err = job.RunSync();
            Ok("PNG sequence export", err == null, err);

            string[] files = Directory.GetFiles(folder, "*.png");
            // Sorted by name; the checks take index i as frame i, which holds only while file
            // names sort in frame order.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            Ok("60 frames written for 2 s at 30 fps", files.Length == 60, files.Length.ToString());
            if (files.Length < 60) return;

            foreach (int frame in new[] { 0, 15, 30, 45, 59 })
            {
                var decoder = new PngBitmapDecoder(new Uri(files[frame]), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                Point c = RedCentroid(decoder.Frames[0]);
                // For frame 30 the expected x is 40 + 240·30/59 ≈ 162.03, with y fixed at 90; both
                // axes allow under 1 px of error.
                double expectX = 40 + 240 * frame / 59.0;
                Ok("frame " + frame + " dot at x≈" + expectX.ToString("0.0", C),
                   Math.Abs(c.X - expectX) < 1 && Math.Abs(c.Y - 90) < 1,
                   c.X.ToString("0.00", C) + ", " + c.Y.ToString("0.00", C));
            }

            // Every sixth frame must have a centroid strictly right of the previous one. lastX
            // starts at -1, so the first sample passes unless no red is found.
            double lastX = -1;
            bool steady = true;
            for (int i = 0; i < files.Length; i += 6)
            {
                var decoder = new PngBitmapDecoder(new Uri(files[i]), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                double x = RedCentroid(decoder.Frames[0]).X;
                if (x <= lastX) steady = false;
                lastX = x;
            }
            Ok("dot moves steadily to the right", steady, null);

            Composition fxComp = Composition.Create("Fx", 200, 200, 30, 1);
            fxComp.Background = Color.FromRgb(255, 255, 255);
            Layer shape = Layer.Create(LayerKind.Shape, fxComp, "S");
            shape.P("size").Value = new double[] { 80, 80 };
            shape.P("position").Value = new double[] { 100, 100 };
            shape.P("fill").Value = new double[] { 0.5, 0.5, 0.5, 1 };
            shape.Blend = BlendMode.Multiply;
            shape.Effects.Add(Effect.Create(EffectKind.DropShadow));
            fxComp.Layers.Add(shape);
            var fxProj = new Project();
            fxProj.Comps.Add(fxComp);
            fxProj.ActiveCompId = fxComp.Id;

            var px = new byte[200 * 200 * 4];
            Renderer.RenderFrame(fxProj, fxComp, 0, 200, 200).CopyPixels(px, 200 * 4, 0);
            // Byte offset of pixel (100,100). The first byte of each pixel is blue, so mid-grey
            // multiplied over white should read about 128.
            int centre = (100 * 200 + 100) * 4;
            Near("multiply grey over white = grey", px[centre], 128, 3);
            // The 80 px square centred at 100 spans 60..140, so pixel (146,146) lies outside it;
            // anything below 230 there comes from the shadow.
            int belowRight = (146 * 200 + 146) * 4;
            Ok("drop shadow darkens below-right", px[belowRight] < 230, px[belowRight].ToString());

            shape.Effects.Clear();
            // Blue overlay at full opacity, with the blend reset to normal, so the centre should
            // read high in byte 0 (blue) and low in byte 2 (red).
            Effect overlay = Effect.Create(EffectKind.ColorOverlay);
            overlay.Get("color").Value = new double[] { 0, 0, 1, 1 };
            shape.Effects.Add(overlay);
            shape.Blend = BlendMode.Normal;
            Renderer.RenderFrame(fxProj, fxComp, 0, 200, 200).CopyPixels(px, 200 * 4, 0);
            Ok("colour overlay paints the shape blue", px[centre] > 200 && px[centre + 2] < 40,
               px[centre] + "," + px[centre + 1] + "," + px[centre + 2]);
        }

        /// <summary>
        /// Renders comp c at time t at its full size into a tightly packed buffer of 4 bytes per
        /// pixel.
        /// </summary>
        static byte[] Pixels(Project p, Composition c, double t)
        {
            var px = new byte[c.Width * c.Height * 4];
            Renderer.RenderFrame(p, c, t, c.Width, c.Height).CopyPixels(px, c.Width * 4, 0);
            return px;
        }

        /// <summary>
        /// Largest absolute difference over all bytes. The loop length comes from a, so b must be
        /// at least as long.
        /// </summary>
        static int MaxDiff(byte[] a, byte[] b)
        {
            int max = 0;
            for (int i = 0; i < a.Length; i++)
                max = Math.Max(max, Math.Abs(a[i] - b[i]));
            return max;
        }

        /// <summary>
        /// The Kinetic type template needs at least four layers, since layers 2 and 3 are selected
        /// and pre-composed. The frame at 1.5 s is captured before the change for comparison.
        /// </summary>
        static void Precomp()
        {
            Project proj = Templates.Create("Kinetic type");
            Composition comp = proj.Active;
            var editor = new Editor(proj);
            editor.SetTime(1.5);
            byte[] before = Pixels(proj, comp, 1.5);

            editor.Selected.Clear();
            editor.Selected.Add(comp.Layers[2].Id);
            editor.Selected.Add(comp.Layers[3].Id);
            int count = comp.Layers.Count;
            // Two selected layers become one nested layer, so the outer comp shrinks by one and
            // the project gains a second comp.
            Composition nested = editor.Precompose("Words");
            Ok("pre-compose makes a nested comp",
               nested != null && proj.Comps.Count == 2 && comp.Layers.Count == count - 1, comp.Layers.Count.ToString());

            byte[] after = Pixels(proj, comp, 1.5);
            int diff = MaxDiff(before, after);
            Ok("nested result renders the same picture", diff <= 2, "max channel difference " + diff);
            // Nesting comp inside its own child, or inside itself, must both count as a cycle.
            Ok("a comp can't nest itself", proj.WouldCycle(nested, comp) && proj.WouldCycle(comp, comp), null);

            Layer pre = comp.Layers.Find(l => l.Kind == LayerKind.Precomp);
            // A layer starting and entering at 0.5 s maps outer time 1.5 s to inner time 1 s.
            pre.StartTime = 0.5;
            pre.InPoint = 0.5;
            Ok("nested layer time offset shifts the inner time", Math.Abs(pre.LocalTime(1.5) - 1) < 1e-09, null);
        }

        /// <summary>
        /// Builds a project with an embedded image, an effected star and tricky text, saves and
        /// reloads it, and compares the XML, assets, keyframes, evaluated values and rendered
        /// pixels.
        /// </summary>
        static void RoundTrip()
        {
            Project proj = Templates.Create("Explainer steps");
            Composition comp = proj.Active;

            // An 8×8 opaque PNG encoded in memory, so the asset bytes exist only inside the
            // project file.
            var bmp = new WriteableBitmap(8, 8, 96, 96, PixelFormats.Bgra32, null);
            var px = new byte[8 * 8 * 4];
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = 40;
                px[i + 1] = 180;
                px[i + 2] = 230;
                px[i + 3] = 255;
            }
            bmp.WritePixels(new Int32Rect(0, 0, 8, 8), px, 8 * 4, 0);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            var ms = new MemoryStream();
            encoder.Save(ms);

            var asset = new Asset { Id = "asTest", Name = "dot.png", Data = ms.ToArray(), Embedded = true, PixelWidth = 8, PixelHeight = 8 };
            proj.Assets[asset.Id] = asset;
            Layer image = Layer.Create(LayerKind.Image, comp, "Img");
            image.AssetId = asset.Id;
            comp.Layers.Insert(0, image);

            Layer star = Layer.Create(LayerKind.Shape, comp, "Star");
            star.Shape = ShapeKind.Star;
            star.Points = 7;
            star.StrokeOn = true;
            star.Effects.Add(Effect.Create(EffectKind.Glow));
            star.Effects.Add(Effect.Create(EffectKind.GradientFill));
            // Later lines use position keys 1 and 2, so this preset must create at least three
            // position keys on the star.
            Presets.Apply(proj, comp, star, "Wiggle", 0.5);
            star.Blend = BlendMode.Screen;
            comp.Layers.Insert(0, star);

            Layer text = Layer.Create(LayerKind.Text, comp, "Multi");
            // The newline, curly quotes, ampersand and angle brackets exercise escaping in the
            // saved text and in the XML comparison.
            text.Text = "Line one\nLine “two” & <three>";
            text.Bold = true;
            text.Align = 2;
            Presets.Apply(proj, comp, text, "Typewriter", 0);
            comp.Layers.Insert(0, text);

            // Key 1 gets a hold and key 2 custom handles; the handle value must survive to within
            // 1e-12 after reload.
            Ease.Apply(star.P("position").Keys[1], "hold");
            star.P("position").Keys[2].OX = 0.123;
            star.P("position").Keys[2].OY = 1.4;

            string file = Path.Combine(_dir, "roundtrip.cwmo");
            MotionFile.Save(proj, file);
            Project loaded = MotionFile.Load(file);

            // Both projects are turned back into XML the same way, so any field lost or changed in
            // the save/load cycle shows up as a difference.
            string xmlBefore = MotionFile.ToXml(proj, true).ToString();
            string xmlAfter = MotionFile.ToXml(loaded, true).ToString();
            Ok("saved and reloaded XML is identical", xmlBefore == xmlAfter, xmlBefore.Length + " vs " + xmlAfter.Length + " chars");
            Ok("embedded image bytes survive",
               loaded.Assets.ContainsKey("asTest") && loaded.Assets["asTest"].Data.SequenceEqual(asset.Data), null);

            Composition loadedComp = loaded.Active;
            Layer loadedStar = loadedComp.Find(star.Id);
            Ok("custom bezier handle survives",
               loadedStar != null && Math.Abs(loadedStar.P("position").Keys[2].OX - 0.123) < 1e-12 && loadedStar.P("position").Keys[1].Hold, null);
            Ok("multi-line text survives", loadedComp.Find(text.Id).Text == text.Text, loadedComp.Find(text.Id).Text);
            Near("evaluated value matches after reload", loadedStar.P("position").At(0.9)[0], star.P("position").At(0.9)[0], 1e-09);

            // Rendering the original and the reloaded project at 1.6 s must give byte-identical
            // pixels.
            int diff = MaxDiff(Pixels(proj, comp, 1.6), Pixels(loaded, loadedComp, 1.6));
            Ok("reloaded project renders identically", diff == 0, "max difference " + diff);
            Ok("nested comps survive", loaded.Comps.Count == proj.Comps.Count, loaded.Comps.Count.ToString());
        }

        /// <summary>
        /// Two commits create two undo steps, adding the layer and moving it. The checks look the
        /// layer up again by id after each undo or redo instead of reusing the earlier reference.
        /// </summary>
        static void UndoRedo()
        {
            Project proj = Project.Blank();
            var editor = new Editor(proj);
            Layer layer = editor.NewLayer(LayerKind.Text, "Hello");
            editor.Commit("add");
            editor.Comp.Find(layer.Id).P("position").Value = new double[] { 10, 20 };
            editor.Commit("move");

            // The first undo goes back to the "add" state, where x was the default 960.
            editor.Undo();
            Ok("undo restores the previous value",
               editor.Comp.Find(layer.Id) != null && editor.Comp.Find(layer.Id).P("position").Value[0] == 960, null);
            editor.Undo();
            Ok("undo removes the layer", editor.Comp.Layers.Count == 0, null);
            editor.Redo();
            editor.Redo();
            Ok("redo brings both changes back",
               editor.Comp.Layers.Count == 1 && editor.Comp.Layers[0].P("position").Value[0] == 10, null);

            Layer restored = editor.Comp.Layers[0];
            Prop opacity = restored.P("opacity");
            opacity.Animated = true;
            // The new opacity keys are marked selected without a commit; CopyKeys copies from
            // selected layers and selected keys.
            opacity.Keys.Add(new Keyframe { Time = 0, V = new double[1], Selected = true });
            opacity.Keys.Add(new Keyframe { Time = 1, V = new double[] { 100 }, Selected = true });
            editor.Selected.Clear();
            editor.Selected.Add(restored.Id);
            // KeyClipboard is static, so copied keys are shared across editors and outlive this
            // editor.
            Ok("copy keyframes", editor.CopyKeys() && Editor.KeyClipboard.Count == 2, null);

            editor.SetTime(3);
            // Pasting at 3 s keeps the one-second spacing, so the copied keys at 0 and 1 land at 3
            // and 4 and the property ends up with four keys.
            editor.PasteKeys();
            Layer pasted = editor.Comp.Layers[0];
            Ok("paste keyframes at the playhead",
               pasted.P("opacity").Keys.Count == 4 && pasted.P("opacity").KeyAt(3) != null && pasted.P("opacity").KeyAt(4) != null,
               pasted.P("opacity").Keys.Count.ToString());
        }

        /// <summary>
        /// Each template is rendered at 60% of its duration at quarter size, and must show more
        /// than 20 distinct colours. A half-size PNG is then saved per template.
        /// </summary>
        static void Templates_()
        {
            foreach (string name in Templates.Names)
            {
                Project proj = Templates.Create(name);
                Composition comp = proj.Active;
                // Integer division, so odd sizes round down; buffer and stride both use the
                // rounded w and h.
                int w = comp.Width / 4;
                int h = comp.Height / 4;
                var px = new byte[w * h * 4];
                Renderer.RenderFrame(proj, comp, comp.Duration * 0.6, w, h).CopyPixels(px, w * 4, 0);

                var colours = new HashSet<int>();
                // A step of 28 bytes samples every seventh pixel. Each sample packs blue, green
                // and red into one int and ignores alpha.
                for (int i = 0; i < px.Length; i += 28)
                    colours.Add(px[i] | px[i + 1] << 8 | px[i + 2] << 16);
                Ok("template " + name + " renders a picture", colours.Count > 20, colours.Count + " colours");

                RenderTargetBitmap frame = Renderer.RenderFrame(proj, comp, comp.Duration * 0.6, comp.Width / 2, comp.Height / 2);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));
                // Spaces in the template name become underscores in the file name.
                using (FileStream fs = File.Create(Path.Combine(_dir, "template_" + name.Replace(' ', '_') + ".png")))
                    encoder.Save(fs);
            }
        }

        /// <summary>
        /// Returns ffprobe's key=value fields for the first video stream, plus the format duration.
        /// </summary>
        static Dictionary<string, string> Probe(string ffprobe, string file)
        {
            // With noprint_wrappers the output is one key=value pair per line. count_frames makes
            // ffprobe decode the stream, so nb_read_frames holds the real frame count.
            string output = FFmpeg.Run(ffprobe,
                "-v error -count_frames -select_streams v:0 -show_entries stream=codec_name,width,height,r_frame_rate,nb_read_frames,pix_fmt:stream_tags=alpha_mode:format=duration -of default=noprint_wrappers=1 \"" + file + "\"",
                60000);
            var result = new Dictionary<string, string>();
            foreach (string line in output.Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped. "TAG:" is stripped, so the
                // alpha_mode stream tag is found as plain alpha_mode, and a repeated key keeps the
                // last value.
                if (eq > 0)
                    result[line.Substring(0, eq).Trim().Replace("TAG:", "")] = line.Substring(eq + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// A missing key yields "?", so equality checks simply fail and the report shows "?"
        /// instead of throwing.
        /// </summary>
        static string G(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : "?";
        }

        /// <summary>
        /// The ffmpeg check logs one failure and returns when ffmpeg is not found. The later
        /// exports need it, and ffprobe checks run only when ffprobe is also found.
        /// </summary>
        static void FfmpegExport(string dir)
        {
            const string installHelp =
                "Dratazo Motion uses the free ffmpeg encoder to write MP4, WebM and GIF files.\n\n" +
                "To install it, open a terminal (Windows key, type \"cmd\") and run:\n\n" +
                "    winget install Gyan.FFmpeg\n\n" +
                "then restart Dratazo Motion. You can also point Motion at an ffmpeg.exe you already have.\n" +
                "PNG sequence export works without ffmpeg.";

            string ffmpeg = FFmpeg.Find();
            // Split index 4 is the indented command line of the help text, so the failure detail
            // names the install command.
            Ok("ffmpeg located", ffmpeg != null, ffmpeg ?? "not found (" + installHelp.Split('\n')[4].Trim() + ")");
            if (ffmpeg == null) return;

            string ffprobe = FFmpeg.Probe(ffmpeg);
            Ok("ffprobe located", ffprobe != null, ffprobe);

            Layer dot;
            Project proj = MovingDot(out dot);
            Composition comp = proj.Active;

            string mp4 = Path.Combine(dir, "dot.mp4");
            string err = new ExportJob { Project = proj, Comp = comp, Format = ExportFormat.Mp4, OutPath = mp4, From = 0, To = comp.Duration, FFmpegPath = ffmpeg }.RunSync();
            Ok("MP4 export", err == null && File.Exists(mp4), err ?? new FileInfo(mp4).Length + " bytes");
            if (ffprobe != null && File.Exists(mp4))
            {
                var info = Probe(ffprobe, mp4);
                double duration;
                // If parsing fails, duration stays 0 and the 2 s check below fails.
                double.TryParse(G(info, "duration"), NumberStyles.Float, C, out duration);
                Near("MP4 duration (ffprobe)", duration, 2, 0.05);
                Ok("MP4 size 320x180", G(info, "width") == "320" && G(info, "height") == "180", G(info, "width") + "x" + G(info, "height"));
                Ok("MP4 30 fps", G(info, "r_frame_rate") == "30/1", G(info, "r_frame_rate"));
                Ok("MP4 has 60 frames", G(info, "nb_read_frames") == "60", G(info, "nb_read_frames"));
                Ok("MP4 is H.264 yuv420p", G(info, "codec_name") == "h264" && G(info, "pix_fmt") == "yuv420p",
                   G(info, "codec_name") + " " + G(info, "pix_fmt"));
            }

            string gif = Path.Combine(dir, "dot.gif");
            err = new ExportJob { Project = proj, Comp = comp, Format = ExportFormat.Gif, OutPath = gif, From = 0, To = comp.Duration, FFmpegPath = ffmpeg }.RunSync();
            // Besides existing, the GIF must be larger than 1000 bytes, and it is decoded again
            // with WPF to count frames and find the dot.
            Ok("GIF export", err == null && File.Exists(gif) && new FileInfo(gif).Length > 1000, err ?? new FileInfo(gif).Length + " bytes");
            if (ffprobe != null && File.Exists(gif))
            {
                var info = Probe(ffprobe, gif);
                Ok("GIF is a 320x180 gif", G(info, "codec_name") == "gif" && G(info, "width") == "320",
                   G(info, "codec_name") + " " + G(info, "width") + "x" + G(info, "height"));
                var decoder = new GifBitmapDecoder(new Uri(gif), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                Ok("GIF has 60 frames (WPF decoder)", decoder.Frames.Count == 60, decoder.Frames.Count.ToString());
                Point first = RedCentroid(decoder.Frames[0]);
                Ok("GIF first frame shows the dot at the start", Math.Abs(first.X - 40) < 2, first.X.ToString("0.0", C));
            }

            // Transparency is switched on only for the one-second WebM export and switched off
            // again before the half-size MP4.
            comp.Transparent = true;
            string webm = Path.Combine(dir, "dot_alpha.webm");
            err = new ExportJob { Project = proj, Comp = comp, Format = ExportFormat.WebM, OutPath = webm, From = 0, To = 1, FFmpegPath = ffmpeg }.RunSync();
            Ok("WebM (VP9 + alpha) export", err == null && File.Exists(webm), err ?? new FileInfo(webm).Length + " bytes");
            if (ffprobe != null && File.Exists(webm))
            {
                var info = Probe(ffprobe, webm);
                Ok("WebM is VP9 with alpha", G(info, "codec_name") == "vp9" && G(info, "alpha_mode") == "1",
                   G(info, "codec_name") + " alpha_mode=" + G(info, "alpha_mode"));
            }

            string half = Path.Combine(dir, "dot_half.mp4");
            comp.Transparent = false;
            // Scale 0.5 halves the 320×180 comp, so ffprobe must report 160×90.
            err = new ExportJob { Project = proj, Comp = comp, Format = ExportFormat.Mp4, OutPath = half, From = 0, To = 0.5, FFmpegPath = ffmpeg, Scale = 0.5 }.RunSync();
            if (ffprobe != null && err == null)
            {
                var info = Probe(ffprobe, half);
                Ok("half-size MP4 is 160x90", G(info, "width") == "160" && G(info, "height") == "90", G(info, "width") + "x" + G(info, "height"));
                // On success the method returns here; otherwise the line below logs a single
                // failure carrying the export error text, which is null when only ffprobe was
                // missing.
                return;
            }
            Ok("half-size MP4 export", false, err);
        }
    }
}
