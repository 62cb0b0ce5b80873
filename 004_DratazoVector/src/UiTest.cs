/*
 * Supplies the editor's tool icons and a scripted UI test that drives a VectorCanvas through
 * simulated pointer and key calls. ToolIcons builds each icon as a 16x16 path whose stroke, and
 * for the select arrow also its fill, follow the Foreground of the nearest enclosing Control.
 * UiTest keeps its log, pass/fail counters and canvas in static fields, which Run resets before
 * calling Steps. Steps is one ordered script in which later stages depend on the objects, order
 * and selection left by earlier ones. Undo is used to return to known states between stages. Drag
 * and Click force SimMods only for the duration of one gesture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Vector {
    // ---- icons: one 16x16 path per tool, currentColor so the button decides the colour ----
    public static class ToolIcons {
        /// <summary>
        /// Select and Direct share the same arrow outline: Select is drawn filled at stroke 1.0,
        /// and Direct is outline only at 1.2, so the two differ only by fill and weight.
        /// </summary>
        public static FrameworkElement For(VTool t) {
            switch (t) {
                case VTool.Select:    return Make("M4,1.5 L4,13.8 L7.1,10.8 L9.4,15.2 L11.3,14.3 L9.1,9.9 L13.4,9.9 Z", true, 1.0);
                case VTool.Direct:    return Make("M4,1.5 L4,13.8 L7.1,10.8 L9.4,15.2 L11.3,14.3 L9.1,9.9 L13.4,9.9 Z", false, 1.2);
                case VTool.Pen:       return Make("M8,1.6 L12.6,8.6 L10.2,14.4 L5.8,14.4 L3.4,8.6 Z M8,1.6 L8,7.4 M8,9.6 A1.1,1.1 0 1 1 8,7.4 A1.1,1.1 0 1 1 8,9.6", false, 1.2);
                case VTool.Pencil:    return Make("M2.3,13.7 L3.2,10.2 L10.9,2.5 L13.5,5.1 L5.8,12.8 Z M9.4,4 L12,6.6 M3.2,10.2 L5.8,12.8", false, 1.2);
                case VTool.Rect:      return Make("M2.5,3.5 L13.5,3.5 L13.5,12.5 L2.5,12.5 Z", false, 1.3);
                case VTool.Ellipse:   return Make("M2.4,8 A5.6,5.1 0 1 1 13.6,8 A5.6,5.1 0 1 1 2.4,8 Z", false, 1.3);
                case VTool.Polygon:   return Make("M8,2 L13.2,5 L13.2,11 L8,14 L2.8,11 L2.8,5 Z", false, 1.3);
                case VTool.Star:      return Make("M8,1.8 L9.8,5.9 L14.2,6.3 L10.9,9.2 L11.9,13.6 L8,11.3 L4.1,13.6 L5.1,9.2 L1.8,6.3 L6.2,5.9 Z", false, 1.2);
                case VTool.Line:      return Make("M2.5,13.5 L13.5,2.5", false, 1.4);
                case VTool.Text:      return Make("M3,3.2 L13,3.2 M8,3.2 L8,14 M6,14 L10,14", false, 1.6);
                case VTool.Eyedropper:return Make("M10.6,2.3 A2,2 0 0 1 13.7,5.4 L12.2,6.9 L9.1,3.8 Z M10,4.7 L3.6,11.1 L2.6,13.4 L4.9,12.4 L11.3,6", false, 1.2);
                case VTool.Zoom:      return Make("M2.5,6.8 A4.3,4.3 0 1 1 11.1,6.8 A4.3,4.3 0 1 1 2.5,6.8 Z M9.9,9.9 L14,14", false, 1.4);
            }
            // Any tool not matched above falls back to a font glyph from Theme at size 15 instead
            // of a path.
            return Theme.Icon("\uE7C9", 15);
        }

        /// <summary>
        /// Stretch.None keeps the path data at its own coordinates inside the 16x16 box, so the
        /// numbers in For are pixel positions. Round joins and caps soften the ends of open strokes
        /// such as the line and text icons.
        /// </summary>
        static FrameworkElement Make(string data, bool fill, double stroke) {
            var p = new System.Windows.Shapes.Path {
                Data = Geometry.Parse(data), Width = 16, Height = 16, Stretch = Stretch.None,
                StrokeThickness = stroke, StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            // Bind to the ancestor control's Foreground so icon buttons take the control's colour.
            p.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding("Foreground")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
            // Only icons built with fill set (the Select arrow) get a solid interior, bound to the
            // same Foreground as the stroke.
            if (fill) p.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("Foreground")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
            return p;
        }
    }

    /// <summary>
    /// Drives the editor the way a person does -- with the mouse and the keyboard -- so a
    /// run of the window checks the interaction that users touch, not only the model.
    /// </summary>
    public static class UiTest {
        /// <summary>
        /// Shared by every helper below; Run must assign Cv and _log before any Check, S, Drag or
        /// Click call.
        /// </summary>
        static StringBuilder _log;
        static int _pass, _fail;
        static VectorCanvas Cv;

        /// <summary>
        /// Each call adds exactly one line and one count. The detail is appended in brackets only
        /// when it is non-empty, so passing checks usually log just their name.
        /// </summary>
        static void Check(string name, bool ok, string detail) {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (string.IsNullOrEmpty(detail) ? "" : "   [" + detail + "]"));
        }

        /// <summary>
        /// The tolerance is inclusive: Near(100.5, 100, 0.5) is true.
        /// </summary>
        static bool Near(double a, double b, double tol) { return Math.Abs(a - b) <= tol; }
        /// <summary>
        /// Invariant culture with at most two decimals, so 150 prints as "150" and 1.5 as "1.5"
        /// whatever the machine locale.
        /// </summary>
        static string N(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Formats as "X,Y WxH", for example "100,100 200x100" for the rectangle drawn in step 2.
        /// </summary>
        static string R(Rect r) { return N(r.X) + "," + N(r.Y) + " " + N(r.Width) + "x" + N(r.Height); }
        /// <summary>
        /// Converts document units to screen points through the canvas, so steps can name document
        /// positions at any zoom.
        /// </summary>
        static Point S(double x, double y) { return Cv.ToScreen(new Point(x, y)); }

        // A real drag: down, a few moves, up. The modifier is forced for the whole of it.
        static void Drag(Point a, Point b, ModifierKeys mods) {
            // The modifier is set before the press so that every move and the release see it too.
            Cv.SimMods = mods;
            Cv.PointerDown(MouseButton.Left, a, 1);
            // Eight evenly spaced moves with the second argument true, the last landing exactly on
            // b. From (0,0) to (80,40) they go (10,5), (20,10) … (80,40).
            for (int i = 1; i <= 8; i++) Cv.PointerMove(new Point(a.X + (b.X - a.X) * i / 8, a.Y + (b.Y - a.Y) * i / 8), true);
            Cv.PointerUp(b);
            // Reset so that later direct PointerDown calls do not inherit the modifier.
            Cv.SimMods = ModifierKeys.None;
        }

        /// <summary>
        /// A press and release at one point with no move between them.
        /// </summary>
        static void Click(Point a, ModifierKeys mods) {
            Cv.SimMods = mods;
            Cv.PointerDown(MouseButton.Left, a, 1);
            Cv.PointerUp(a);
            Cv.SimMods = ModifierKeys.None;
        }

        public static int Run(VectorWindow w, string outDir) {
            // Creates the output folder if needed; the log and the temporary save files go there.
            Directory.CreateDirectory(outDir);
            // Counters and log are cleared so a second run in the same process starts from zero.
            _log = new StringBuilder(); _pass = _fail = 0;
            Cv = w.Cv;
            Cv.SimMods = ModifierKeys.None;
            Cv.SmartGuides = true;
            // Step coordinates are given in document units through S, so the fixed starting zoom
            // keeps the screen distances of each drag predictable.
            Cv.ZoomTo(0.5, false);
            _log.AppendLine("Dratazo Vector UI test (simulated pointer)");
            _log.AppendLine();
            // Any exception ends the remaining steps and is recorded as one failed check with its
            // full text, so the log and return code are still produced.
            try { Steps(w, outDir); }
            catch (Exception ex) { Check("no exception", false, ex.ToString()); }
            _log.AppendLine();
            _log.AppendLine(_pass + " passed, " + _fail + " failed");
            // The whole log, including the totals line, is written as uitest.txt in outDir.
            File.WriteAllText(Path.Combine(outDir, "uitest.txt"), _log.ToString());
            Cv.SimMods = null;
            // Returns 0 only when no check failed, which suits use as a process exit code.
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Expectations are tied to earlier stages: the rectangle is named "Box" in step 2 and then
        /// tracked by that name through reordering, grouping and arranging. The closed pen path
        /// must be the last item when step 9 begins.
        /// </summary>
        static void Steps(VectorWindow w, string outDir) {
            // ---- 1. starts with an empty artboard ----
            Check("starts with an empty artboard", Cv.Doc.Items.Count == 0 && Cv.Doc.Boards.Count == 1, "");

            // ---- 2. rectangle by dragging ----
            Cv.Tool = VTool.Rect;
            // Dragging from (100,100) to (300,200) should give a box at X 100, 200 wide and 100
            // high, each within one unit.
            Drag(S(100, 100), S(300, 200), ModifierKeys.None);
            // Null when the document does not hold exactly one item or that item is not a VRect.
            var r = Cv.Doc.Items.Count == 1 ? Cv.Doc.Items[0] as VRect : null;
            var rb = r != null ? Geo.Bounds(r) : Rect.Empty;
            Check("rectangle tool draws the dragged box",
                r != null && Near(rb.X, 100, 1) && Near(rb.Width, 200, 1) && Near(rb.Height, 100, 1), R(rb));
            // The name lets later checks find this rectangle after its index changes.
            r.Name = "Box";

            // ---- 3. Shift makes a circle ----
            Cv.Tool = VTool.Ellipse;
            // The drag spans 120 by 70. The check expects both sides to equal 120, the horizontal
            // extent, not 70.
            Drag(S(400, 100), S(520, 170), ModifierKeys.Shift);
            var el = Cv.Doc.Items.Count == 2 ? Cv.Doc.Items[1] as VEllipse : null;
            Check("Shift makes the ellipse a circle",
                el != null && Near(el.W, el.H, 1e-6) && Near(el.W, 120, 1), el != null ? N(el.W) + " x " + N(el.H) : "none");

            // ---- 4. select, move, smart guides, Shift constrain ----
            Cv.Tool = VTool.Select;
            // (200,150) is the centre of the 200x100 rectangle drawn above.
            Click(S(200, 150), ModifierKeys.None);
            Check("click selects the rectangle", Cv.Sel.Count == 1 && ReferenceEquals(Cv.Sel[0], r), Cv.Sel.Count + " selected");

            Drag(S(200, 150), S(250, 170), ModifierKeys.None);          // grab anywhere over the fill
            // The rectangle is read back from the selection before its bounds are measured.
            r = (VRect)Cv.Sel[0];
            rb = Geo.Bounds(r);
            // A drag of (50,20) from a box at (100,100) should put it at (150,120).
            Check("dragging moves it", Near(rb.X, 150, 1) && Near(rb.Y, 120, 1), R(rb));

            // smart guides: drag so the rectangle's left edge lands near the circle's left edge
            Drag(S(rb.X + 100, rb.Y + 50), S(rb.X + 160, rb.Y + 50), ModifierKeys.None);
            // Without snapping, the right edge would be 150 + 200 + 60 = 410. The ellipse was
            // dragged from x 400, so the check expects the snap to pull the right edge to exactly
            // 400.
            var g = Geo.Bounds(Cv.Sel[0]);
            Check("smart guides snap the moving edge to another object's edge", Near(g.Right, 400, 1e-6), R(g));

            // Undo returns the box to (150,120), which rb still holds. Guides are switched off so
            // that no snap interferes with the Shift test.
            w.Undo();
            Cv.SmartGuides = false;
            // With Shift, the box should move 60 along X to 210 while Y stays at 120 within 0.01.
            Drag(S(rb.X + 100, rb.Y + 50), S(rb.X + 160, rb.Y + 50), ModifierKeys.Shift);
            var g2 = Geo.Bounds(Cv.Sel[0]);
            Check("Shift constrains the move to an axis", Near(g2.Y, rb.Y, 1e-2) && Near(g2.X, rb.X + 60, 1), R(g2));
            // Undo again, so step 5 starts from the 200x100 box at (150,120).
            w.Undo();

            // ---- 5. corner resize, then Shift keeps the proportions ----
            rb = Geo.Bounds(Cv.Sel[0]);
            // Dragging the bottom-right corner by (100,50) should make the box 300x150 and leave
            // its left edge at 150.
            Drag(S(rb.Right, rb.Bottom), S(rb.Right + 100, rb.Bottom + 50), ModifierKeys.None);
            r = (VRect)Cv.Sel[0];
            Check("corner handle resizes", Near(r.W, 300, 1) && Near(r.H, 150, 1) && Near(Geo.Bounds(r).X, rb.X, 1e-2), N(r.W) + " x " + N(r.H));
            // The press starts on the right side handle, at the centre height. With Shift, the
            // check expects the 300/150 = 2 ratio to hold even though the drag also moves 80 down.
            Drag(S(r.Cx + r.W / 2, r.Cy), S(r.Cx + r.W / 2 + 150, r.Cy + 80), ModifierKeys.Shift);
            r = (VRect)Cv.Sel[0];
            Check("Shift on a side handle keeps proportions", Near(r.W / r.H, 2, 0.01), N(r.W) + " x " + N(r.H));
            // Undo leaves the box at 300x150 for the rotation step.
            w.Undo();

            // ---- 6. smooth rotation handle ----
            r = (VRect)Cv.Sel[0];
            // The rotation grip is taken as 24 screen pixels above handle 1 of the current box.
            var box = Cv.CurrentBox();
            var corner = Cv.ToScreen(box.Handle(1));
            var rotHandle = new Point(corner.X, corner.Y - 24);
            var bc = Cv.ToScreen(box.Center);
            var v = rotHandle - bc;
            double a = Geo.Rad(40);
            // Rotates the grip's offset from the box centre by 40° with the standard 2D rotation
            // matrix, giving a target on the same circle around the centre.
            var target = new Point(bc.X + v.X * Math.Cos(a) - v.Y * Math.Sin(a), bc.Y + v.X * Math.Sin(a) + v.Y * Math.Cos(a));
            // With Shift, the resulting angle must be a nonzero multiple of 15°; the exact
            // multiple is not checked.
            Drag(rotHandle, target, ModifierKeys.Shift);
            r = (VRect)Cv.Sel[0];
            Check("rotation handle with Shift snaps to 15°", Math.Abs(r.Rot) > 1 && Math.Abs(r.Rot / 15 - Math.Round(r.Rot / 15)) < 1e-6, N(r.Rot) + "°");
            // The size must stay 300x150, so rotation is held in Rot rather than baked into the
            // geometry.
            Check("rotated rectangle stays a live rectangle", Near(r.W, 300, 1) && Near(r.H, 150, 1), "");
            double rot = r.Rot;
            // Undo, redo and undo again: the box ends unrotated, and the checks compare against
            // Items[0], where the box still sits.
            w.Undo();
            Check("undo restores the rotation", Near(((VRect)Cv.Doc.Items[0]).Rot, 0, 1e-9), N(((VRect)Cv.Doc.Items[0]).Rot));
            w.Redo();
            Check("redo applies it again", Near(((VRect)Cv.Doc.Items[0]).Rot, rot, 1e-9), "");
            w.Undo();

            // ---- 7. marquee over both shapes selects both ----
            Cv.SmartGuides = true;
            // Clears the selection first, so only the marquee decides what is selected. The drag
            // from (50,50) to (700,400) encloses both shapes.
            Cv.Deselect();
            Drag(S(50, 50), S(700, 400), ModifierKeys.None);
            Check("marquee selects both shapes", Cv.Sel.Count == 2, Cv.Sel.Count + " selected");

            // ---- 8. pen: click corners, drag a smooth point, click the start to close ----
            Cv.Tool = VTool.Pen;
            // Corners at (600,400) and (800,400), then a drag at (800,600) for a smooth point. The
            // final click on the start closes the path rather than adding a fourth point.
            Click(S(600, 400), ModifierKeys.None);
            Click(S(800, 400), ModifierKeys.None);
            Drag(S(800, 600), S(850, 650), ModifierKeys.None);          // smooth
            Click(S(600, 400), ModifierKeys.None);                      // snaps to the start
            // The new path is expected to be the last item in the document.
            var path = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPath;
            bool penOk = path != null && path.Subs[0].Pts.Count == 3 && !path.Subs[0].Pts[2].IsCorner && path.Subs[0].Pts[0].IsCorner;
            Check("pen: clicks make corners, a drag makes a smooth point, clicking the start closes",
                path != null && path.Subs[0].Closed && penOk, path != null ? path.Subs[0].Pts.Count + " points, closed " + path.Subs[0].Closed : "none");
            Check("closed pen path picks up the default fill", path != null && !path.Fill.IsNone, "");
            Check("pen is finished after closing", !Cv.IsDrawingPath, "");

            // Esc ends an open path
            Cv.Tool = VTool.Pen;
            // Two clicks make an open two-point path, and Escape goes through the window's key
            // handling, not the canvas.
            Click(S(100, 700), ModifierKeys.None);
            Click(S(300, 760), ModifierKeys.None);
            w.SimKey(Key.Escape);
            var p2 = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPath;
            Check("Esc ends an open pen path", p2 != null && !p2.Subs[0].Closed && p2.Subs[0].Pts.Count == 2 && !Cv.IsDrawingPath, "");
            // Undo removes the open path, so the closed path from above is the last item again for
            // step 9.
            w.Undo();

            // ---- 9. direct selection edits a node without re-creating the curve ----
            Cv.Tool = VTool.Direct;
            // (700,400) is the midpoint of the closed path's first segment, so the click hits the
            // path and not an anchor.
            Click(S(700, 400), ModifierKeys.None);
            Check("direct selection picks the path", Cv.Sel.Count == 1 && Cv.Sel[0] is VPath, Cv.Sel.Count.ToString());
            Drag(S(600, 400), S(580, 380), ModifierKeys.None);          // grab the first anchor and move it
            var pp = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPath;
            // The first anchor should follow the drag to about (580,380) while the second stays at
            // (800,400).
            Check("dragging an anchor moves only that point", pp != null &&
                Geo.Near(pp.Subs[0].Pts[0].P, new Point(580, 380), 1.5) &&
                Geo.Near(pp.Subs[0].Pts[1].P, new Point(800, 400), 1e-2),
                pp != null ? pp.Subs[0].Pts[0].P.ToString() : "");

            // dragging a handle of a smooth point keeps it smooth (angle preserved)
            var node = pp.Subs[0].Pts[2];
            // Selects the smooth node so that its handles can be grabbed.
            Click(S(node.P.X, node.P.Y), ModifierKeys.None);            // select it
            var o0 = node.Out;
            // Moves the outgoing handle by (40,-10) in document units.
            Drag(Cv.ToScreen(o0), Cv.ToScreen(new Point(o0.X + 40, o0.Y - 10)), ModifierKeys.None);
            pp = (VPath)Cv.Doc.Items[Cv.Doc.Items.Count - 1];
            node = pp.Subs[0].Pts[2];
            // An angle near zero means the In, P, Out points are collinear and point the same way,
            // so the node stayed smooth. The check allows 0.5°.
            double ang = System.Windows.Vector.AngleBetween(node.Out - node.P, node.P - node.In);
            Check("dragging a handle keeps the smooth point smooth", Math.Abs(ang) < 0.5 && Geo.Near(node.Out, new Point(o0.X + 40, o0.Y - 10), 1.5), "angle " + N(ang));

            // ---- 10. corner handle on a plain rectangle turns it into a path ----
            Click(S(Geo.Bounds(Cv.Doc.Items[0]).X + 100, Geo.Bounds(Cv.Doc.Items[0]).Y), ModifierKeys.None);
            // With the Direct tool still active, the click above hit the top edge of item 0.
            // Dragging its top-left corner by (-30,-30) should replace the live rectangle with a
            // four-anchor path.
            var as0 = Geo.Bounds(Cv.Doc.Items[0]);
            Drag(S(as0.X, as0.Y), S(as0.X - 30, as0.Y - 30), ModifierKeys.None);
            Check("dragging a rectangle corner turns it into a path", Cv.Doc.Items[0] is VPath pg && pg.AnchorCount == 4, Cv.Doc.Items[0].Kind);
            // Undo must bring back the VRect itself, not just its shape.
            w.Undo();
            Check("undo brings the live rectangle back", Cv.Doc.Items[0] is VRect, Cv.Doc.Items[0].Kind);

            // ---- 11. group / ungroup ----
            Cv.Tool = VTool.Select;
            Cv.SelectAll();
            // The item count before grouping is the reference for the next few checks.
            int count = Cv.Doc.Items.Count;
            Cv.Group();
            // Grouping should leave one VGroup holding every former item.
            Check("group (Ctrl+G) makes one object", Cv.Doc.Items.Count == 1 && Cv.Doc.Items[0] is VGroup gr && gr.Children.Count == count, Cv.Doc.Items.Count.ToString());
            Cv.Ungroup();
            // After ungrouping, "Box" must be back at index 0, so the original stacking order
            // survived.
            Check("ungroup restores the objects in order", Cv.Doc.Items.Count == count && Cv.Doc.Items[0].Name == "Box", "");

            // ---- 12. boolean union ----
            Cv.Select(new VObject[] { Cv.Doc.Items[0], Cv.Doc.Items[1] });
            // Unites the first two items, the box and the circle, which should leave count - 1
            // items and the single result selected.
            Cv.Boolean(BoolOp.Union);
            Check("union of rectangle and circle gives one path", Cv.Doc.Items.Count == count - 1 && Cv.Sel.Count == 1 && Cv.Sel[0] is VPath, Cv.Doc.Items.Count.ToString());
            w.Undo();
            Check("undo the union", Cv.Doc.Items.Count == count, "");

            // ---- 13. arrange, duplicate, nudge, align, flip ----
            Cv.SelectOne(Cv.Doc.Items[0]);
            // Front moves "Box" to the last index and Back returns it to index 0.
            Cv.Arrange(ArrangeMode.Front);
            Check("bring to front", Cv.Doc.Items[Cv.Doc.Items.Count - 1].Name == "Box", "");
            Cv.Arrange(ArrangeMode.Back);
            Check("send to back", Cv.Doc.Items[0].Name == "Box", "");

            Cv.Duplicate();
            // The selection must be the copy, not the original, placed 10 units right of item 0
            // and with a different Id.
            Check("duplicate (Ctrl+D) adds a copy offset by 10", Cv.Doc.Items.Count == count + 1 && Near(Geo.Bounds(Cv.Sel[0]).X, Geo.Bounds(Cv.Doc.Items[0]).X + 10, 1e-6) && Cv.Sel[0].Id != Cv.Doc.Items[0].Id, "");
            // Copy and paste add one more item. DeleteSelection then removes the pasted one,
            // leaving count + 1.
            Cv.Copy(); Cv.Paste();
            Check("copy + paste adds another", Cv.Doc.Items.Count == count + 2, "");
            Cv.DeleteSelection();
            Check("delete removes it", Cv.Doc.Items.Count == count + 1, "");

            Cv.SelectOne(Cv.Doc.Items[1]);
            // The check expects item 1 to sit 10 right of item 0 already. After a further 10 it
            // should sit 20 right; the -1 vertical nudge does not affect X.
            Cv.Nudge(10, 0); Cv.Nudge(0, -1);
            var nb = Geo.Bounds(Cv.Sel[0]);
            Check("arrow keys nudge", Near(nb.X, Geo.Bounds(Cv.Doc.Items[0]).X + 20, 1e-6), "");
            // Removes the nudged object, so the count is back to the original.
            Cv.DeleteSelection();

            Cv.Select(new VObject[] { Cv.Doc.Items[0], Cv.Doc.Items[1] });
            // Aligning the top of two objects should give both the same Top.
            Cv.Align(AlignMode.Top);
            Check("align top", Near(Geo.Bounds(Cv.Doc.Items[0]).Top, Geo.Bounds(Cv.Doc.Items[1]).Top, 1e-6), "");

            Cv.SelectOne(Cv.Doc.Items[1]);
            // With one object selected, Center should put its horizontal midpoint on the
            // artboard's midpoint, Board.X + Board.W / 2.
            Cv.Align(AlignMode.Center);
            var ab = Geo.Bounds(Cv.Doc.Items[1]);
            Check("one object aligns to the artboard", Near(ab.X + ab.Width / 2, Cv.Board.X + Cv.Board.W / 2, 1e-6), "");

            Cv.Flip(true);
            // Flip(true) is checked through the Flip flag on the shape rather than through changed
            // bounds.
            Check("flip horizontal", ((VShape)Cv.Doc.Items[1]).Flip, "");

            // ---- 14. properties panel: X / Y in artboard maths, locked proportions ----
            Cv.SelectOne(Cv.Doc.Items[0]);
            // Arguments are X, Y, width, height, rotation and the proportions lock; null leaves a
            // field unchanged. The X and Y given are offsets from the artboard's corner.
            Cv.SetGeometry(10, 20, null, null, null, false);
            var pb = Geo.Bounds(Cv.Doc.Items[0]);
            Check("properties X / Y are relative to the artboard", Near(pb.X - Cv.Board.X, 10, 1e-6) && Near(pb.Y - Cv.Board.Y, 20, 1e-6), R(pb));
            Cv.SetGeometry(null, null, 120, null, null, true);
            pb = Geo.Bounds(Cv.Doc.Items[0]);
            // The box is 300x150 here, so a locked width of 120 should give a height of 60.
            Check("width with proportions locked", Near(pb.Width, 120, 1e-6) && Near(pb.Height, 60, 1e-6), R(pb));
            Cv.SetGeometry(null, null, null, null, 30, false);
            Check("rotation field", Near(Cv.Doc.Items[0].Rot, 30, 1e-6), N(Cv.Doc.Items[0].Rot));
            w.Props.Sync();                                             // should build rows without throwing
            // More than five child elements counts as the panel having rows for a selection.
            Check("properties panel shows the selection", w.Props.Children.Count > 5, w.Props.Children.Count + " rows");

            // ---- 15. editable type: a text box opens, and what is typed becomes the object ----
            Cv.Tool = VTool.Text;
            Click(S(100, 800), ModifierKeys.None);
            TextBox ed = null;
            // If the editor layer holds several TextBoxes, the last one found is used.
            foreach (UIElement child in Cv.EditorLayer.Children) if (child is TextBox t) ed = t;
            Check("text tool opens an inline editor", ed != null && Cv.IsEditingText, "");
            // Typing is simulated by setting Text directly, then committing. The newline makes two
            // lines, so the check expects a height above twice the font size.
            if (ed != null) ed.Text = "Hello\nworld";
            Cv.CommitText();
            var txt = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VText;
            Check("typed text becomes a text object", txt != null && txt.Text == "Hello\nworld" && txt.H > txt.Size * 2, txt != null ? N(txt.W) + " x " + N(txt.H) : "none");
            // an empty text box adds nothing
            Click(S(400, 950), ModifierKeys.None);
            // Committing an editor left empty must not add an item, so the last item is still the
            // text from above.
            Cv.CommitText();
            Check("an empty text box is discarded", Cv.Doc.Items[Cv.Doc.Items.Count - 1] == txt, "");

            // ---- 16. freehand Pencil: many samples in, a cleaned open path out ----
            Cv.Tool = VTool.Pencil;
            var from = S(900, 700);
            Cv.SimMods = ModifierKeys.None;
            Cv.PointerDown(MouseButton.Left, from, 1);
            // 120 samples, 2 screen pixels apart, on a sine of 25 px amplitude across 240 px.
            // These are screen units, not document units.
            for (int i = 1; i <= 120; i++) Cv.PointerMove(new Point(from.X + i * 2, from.Y + 25 * Math.Sin(i / 10.0)), true);
            Cv.PointerUp(new Point(from.X + 240, from.Y + 25 * Math.Sin(12)));
            var pen = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPath;
            // The simplified path must keep more than 3 and fewer than 40 anchors out of the 120
            // samples and stay open.
            Check("pencil draws a smoothed open path", pen != null && pen.Name == "Freehand" && pen.AnchorCount > 3 && pen.AnchorCount < 40 && !pen.Subs[0].Closed,
                pen != null ? pen.AnchorCount + " points" : "none");

            // ---- 17. Line and Polygon tools ----
            Cv.Tool = VTool.Line;
            // The drag rises 30 over 300 across. With Shift, both endpoints should end up with the
            // same Y.
            Drag(S(100, 900), S(400, 930), ModifierKeys.Shift);
            var line = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPath;
            Check("line tool with Shift snaps to horizontal", line != null && line.Kind == "Line" && Near(line.Subs[0].Pts[0].P.Y, line.Subs[0].Pts[1].P.Y, 1e-6), "");
            Cv.Tool = VTool.Star;
            Click(S(1200, 300), ModifierKeys.None);                      // a click makes a 100 px star
            var star = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPolygon;
            Check("a click with the star tool makes a 100 px star", star != null && star.Star && Near(star.H, 100, 1e-6), "");
            // A distinct solid fill gives the eyedropper test a colour to pick.
            star.Fill = Paint.Solid(Colors.Crimson);
            Cv.Tool = VTool.Polygon;
            Drag(S(1400, 300), S(1550, 420), ModifierKeys.None);
            var poly = Cv.Doc.Items[Cv.Doc.Items.Count - 1] as VPolygon;
            // The polygon's side count should come from the canvas setting PolySides.
            Check("polygon tool", poly != null && !poly.Star && poly.Sides == Cv.PolySides, "");

            // ---- 18. the eyedropper copies a style onto the selection ----
            Cv.Tool = VTool.Select;
            // The polygon is selected under the Select tool before switching, so the eyedropper
            // has a target.
            Cv.SelectOne(poly);
            Cv.Tool = VTool.Eyedropper;
            // (1200,300) is the centre of the star made above.
            Click(S(1200, 300), ModifierKeys.None);                      // pick the star's fill
            Check("eyedropper applies the picked style to the selection", poly.Fill.Kind == star.Fill.Kind && poly.Fill.Color == star.Fill.Color, "");

            // ---- 19. zoom keeps the point under the cursor; fit artboard ----
            Cv.Tool = VTool.Select;
            double z0 = Cv.Zoom;
            Cv.ZoomAt(2, new Point(300, 300), /*recenter*/false);
            Check("zoom around the cursor keeps the point under it", Geo.Near(Cv.ToScreen(Cv.ToDoc(new Point(300, 300))), new Point(300, 300), 1e-6) && Near(Cv.Zoom, z0 * 2, 1e-9), N(Cv.Zoom));
            Cv.FitBoard(false);
            var fb = Cv.ToScreen(new Point(Cv.Board.X, Cv.Board.Y));
            var fb2 = Cv.ToScreen(new Point(Cv.Board.X + Cv.Board.W, Cv.Board.Y + Cv.Board.H));
            // Both artboard corners must fall strictly inside the canvas's actual size after
            // fitting.
            Check("fit artboard puts the board inside the view", fb.X > 0 && fb.Y > 0 && fb2.X < Cv.ActualWidth && fb2.Y < Cv.ActualHeight, N(Cv.Zoom));

            // ---- 20. the layers list and its drag target ----
            w.Layers.Rebuild();
            // The row count is compared with CountObjects rather than Items.Count.
            Check("layers list shows every object", w.Layers.RowCount == Cv.Doc.CountObjects(), w.Layers.RowCount + " rows / " + Cv.Doc.CountObjects());
            int before = Cv.Doc.Items.Count;
            // Moving item 0, which is "Box", onto the top row should put it last without changing
            // the count.
            Cv.MoveInStack(Cv.Doc.Items[0].Id, Cv.Doc.Items[Cv.Doc.Items.Count - 1], 0);   // drop onto the top row
            Check("layers drag to the top moves the object to the front",
                Cv.Doc.Items[Cv.Doc.Items.Count - 1].Name == "Box" && Cv.Doc.Items.Count == before, "");

            // visibility is a property of the object
            Cv.SetHidden(Cv.Doc.Items[0], true);
            Check("eye toggle hides", Cv.Doc.Items[0].Hidden, "");
            // ShowAll is called straight after the check, before the save steps.
            Cv.ShowAll();

            // ---- 21. every change is an undo step ----
            Check("undo history is recorded", w.UndoDepth > 20, w.UndoDepth + " steps");

            // ---- 22. save, reopen, export, export-open ----
            string cwv = Path.Combine(outDir, "uitest.cwvec");
            // Counted before saving, so both reopen checks compare against the same number.
            int count2 = Cv.Doc.CountObjects();
            // SaveTo's result and the file's presence are both required.
            Check("save", w.SaveTo(cwv) && File.Exists(cwv), "");
            w.OpenPath(cwv);
            Check("reopen keeps every object", Cv.Doc.CountObjects() == count2, Cv.Doc.CountObjects() + " / " + count2);

            string svg = Path.Combine(outDir, "uitest.svg");
            // The SVG is written from the current document and artboard, then opened in place of
            // the document.
            SvgExport.Save(Cv.Doc, Cv.Board, svg);
            w.OpenPath(svg);
            Check("export SVG and open it again", Cv.Doc.CountObjects() == count2, Cv.Doc.CountObjects() + " / " + count2);

            // Errors while deleting the temporary files are ignored.
            try { File.Delete(cwv); File.Delete(svg); } catch { }
            // keep the test documents out of the start view
            try {
                // Lines of recent.txt that begin with outDir (case-insensitive) are dropped and
                // the file is rewritten. Any error here is swallowed, so the cleanup cannot fail
                // the run.
                string recent = Path.Combine(Theme.DataDir("Vector"), "recent.txt");
                if (File.Exists(recent)) {
                    var keep = new List<string>();
                    foreach (var line2 in File.ReadAllLines(recent)) if (!line2.StartsWith(outDir, StringComparison.OrdinalIgnoreCase)) keep.Add(line2);
                    File.WriteAllLines(recent, keep.ToArray());
                }
            } catch { }
        }
    }
}
