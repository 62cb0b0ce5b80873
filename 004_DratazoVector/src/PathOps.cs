/*
 * Moves the editor's anchor-and-handle subpaths to and from WPF geometry and SVG path data, and
 * performs boolean operations, RDP simplification and smoothing on them. Boolean results are built
 * by Combine on WPF geometry and then turned back into editable anchors by FromGeometry.
 * FromGeometry and ParseSvgData both convert arcs through ArcToCubics and quadratics through
 * AddQuad, and both grow a subpath through AddCubic. AddCubic assumes the subpath already has at
 * least one anchor, which is why the parser calls Ensure before every drawing command.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Vector
{
    /// <summary>Geometry operations on the editor's Bézier primitive: flatten, boolean, simplify.
    /// Uses WPF's own Geometry.Combine, which is the same geometry engine that
    /// renders the paths.</summary>
    public static class PathOps
    {
        /// <summary>
        /// Passed as the absolute tolerance to every Geometry.Combine call below; Area uses its own
        /// 0.01.
        /// </summary>
        public const double Tolerance = 0.02;      // DPU flattening / boolean tolerance

        /// <summary>
        /// Each non-empty subpath becomes one figure, and the resulting geometry is frozen before
        /// it is returned.
        /// </summary>
        public static PathGeometry Build(List<SubPath> subs, FillRule rule)
        {
            var g = new PathGeometry { FillRule = rule };
            foreach (var sp in subs)
            {
                if (sp.Pts.Count == 0) continue;
                var f = new PathFigure { StartPoint = sp.Pts[0].P, IsClosed = sp.Closed, IsFilled = true };
                // A closed subpath wraps its last anchor back to anchor 0, so n anchors give n
                // segments; for example, 4 closed anchors yield segments 0→1, 1→2, 2→3 and 3→0,
                // while an open one stops at 2→3.
                int n = sp.Pts.Count, segs = sp.Closed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    var a = sp.Pts[i]; var b = sp.Pts[(i + 1) % n];
                    // When both handles lie on their anchors the segment is straight, so it is
                    // emitted as a LineSegment rather than a degenerate Bézier.
                    if (Geo.Near(a.Out, a.P, 1e-9) && Geo.Near(b.In, b.P, 1e-9))
                        f.Segments.Add(new LineSegment(b.P, true));
                    else
                        f.Segments.Add(new BezierSegment(a.Out, b.In, b.P, true));
                }
                // single-point closed loop: give it a degenerate closing line so it renders
                if (n == 1) f.Segments.Add(new LineSegment(sp.Pts[0].P, true));
                g.Figures.Add(f);
            }
            g.Freeze();
            return g;
        }

        /// <summary>Convert any WPF geometry back into editable
        /// Bézier subpaths. Cubic/quad curves are preserved as control points; arcs
        /// are approximated by cubics.</summary>
        public static VPath FromGeometry(Geometry g)
        {
            var vp = new VPath();
            // CreateFromGeometry turns any geometry type (rectangles, ellipses, combined shapes)
            // into figures and segments that the loop below can walk.
            var pg = PathGeometry.CreateFromGeometry(g);
            // The geometry's own transform is not baked into the segment points, so it is applied
            // to each anchor after its figure is built.
            Matrix toRoot = pg.Transform != null ? pg.Transform.Value : Matrix.Identity;
            vp.Rule = pg.FillRule;
            foreach (var fig in pg.Figures)
            {
                var sp = new SubPath { Closed = fig.IsClosed };
                Point cur = fig.StartPoint;
                sp.Pts.Add(new Anchor(cur));
                foreach (var sg in fig.Segments)
                {
                    if (sg is LineSegment ls) { cur = ls.Point; sp.Pts.Add(new Anchor(cur)); }
                    else if (sg is PolyLineSegment pl) { foreach (var p in pl.Points) { cur = p; sp.Pts.Add(new Anchor(p)); } }
                    else if (sg is BezierSegment bz) { AddCubic(sp, bz.Point1, bz.Point2, bz.Point3); cur = bz.Point3; }
                    else if (sg is PolyBezierSegment pb)
                    {
                        var pts = pb.Points;
                        // Points come in triples (c1, c2, end); an incomplete trailing group is
                        // ignored, so 7 points give 2 cubics.
                        for (int k = 0; k + 3 <= pts.Count; k += 3) { AddCubic(sp, pts[k], pts[k + 1], pts[k + 2]); cur = pts[k + 2]; }
                    }
                    else if (sg is QuadraticBezierSegment qb) { AddQuad(sp, cur, qb.Point1, qb.Point2); cur = qb.Point2; }
                    else if (sg is PolyQuadraticBezierSegment pq)
                    {
                        var pts = pq.Points;
                        for (int k = 0; k + 2 <= pts.Count; k += 2) { AddQuad(sp, cur, pts[k], pts[k + 1]); cur = pts[k + 1]; }
                    }
                    else if (sg is ArcSegment ar)
                    {
                        foreach (var c in ArcToCubics(cur, ar.Point, ar.Size.Width, ar.Size.Height,
                                     ar.RotationAngle, ar.IsLargeArc, ar.SweepDirection == SweepDirection.Clockwise))
                            AddCubic(sp, c[0], c[1], c[2]);
                        cur = ar.Point;
                    }
                }
                // Merges a closing anchor that repeats the start, so a closed figure whose last
                // segment returns to its start point does not leave a doubled anchor.
                CloseUp(sp);
                if (!toRoot.IsIdentity) foreach (var a in sp.Pts) a.Transform(toRoot);
                if (sp.Pts.Count > 0) vp.Subs.Add(sp);
            }
            return vp;
        }

        /// <summary>Append a cubic from the last anchor to `end` with control points c1,c2.
        /// Sets the last anchor's Out to c1 and creates a new anchor at `end` with In=c2.</summary>
        public static void AddCubic(SubPath sp, Point c1, Point c2, Point end)
        {
            // The previous anchor's Out becomes the first control point, so the subpath must
            // already contain an anchor.
            sp.Pts[sp.Pts.Count - 1].Out = c1;
            sp.Pts.Add(new Anchor(end, c2, end));
        }
        static void AddQuad(SubPath sp, Point from, Point q, Point end)
        {
            // Degree elevation places each cubic control point two-thirds of the way from its end
            // point toward q; from (0,0) with q (3,0) to end (3,3), this gives c1 (2,0) and c2
            // (3,1).
            Point c1 = from + (q - from) * (2.0 / 3.0);
            Point c2 = end + (q - end) * (2.0 / 3.0);
            AddCubic(sp, c1, c2, end);
        }

        /// <summary>If the subpath is closed and the first and last anchors coincide, merge
        /// them.</summary>
        public static void CloseUp(SubPath sp)
        {
            if (!sp.Closed || sp.Pts.Count < 2) return;
            var first = sp.Pts[0];
            var last = sp.Pts[sp.Pts.Count - 1];
            if (Geo.Near(first.P, last.P, 1e-6))
            {
                // The surviving first anchor takes the removed anchor's In handle, so the curve
                // arriving at the seam keeps its shape while the first anchor's Out is left as it
                // was.
                first.In = last.In;
                sp.Pts.RemoveAt(sp.Pts.Count - 1);
            }
        }

        /// <summary>Convert an SVG elliptical arc to cubic Bézier segments (SVG 1.1 F.6.5).
        /// Returns a list of {c1,c2,end} triples in pixel coordinates.</summary>
        public static List<Point[]> ArcToCubics(Point p0, Point p1, double rx, double ry, double angleDeg, bool large, bool sweep)
        {
            var segs = new List<Point[]>();
            // Coincident endpoints produce no segments, so the arc is dropped entirely.
            if (Geo.Near(p0, p1, 1e-12)) return segs;
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            // A zero radius produces one straight cubic whose controls sit at the two endpoints.
            if (rx < 1e-12 || ry < 1e-12) { segs.Add(new[] { p0, p1, p1 }); return segs; }
            double phi = Geo.Rad(angleDeg);
            double cosP = Math.Cos(phi), sinP = Math.Sin(phi);
            // The half-difference of the endpoints is rotated by -phi into the ellipse's own axes.
            double dx = (p0.X - p1.X) / 2, dy = (p0.Y - p1.Y) / 2;
            double x1p = cosP * dx + sinP * dy;
            double y1p = -sinP * dx + cosP * dy;
            // scale up if radii too small
            double lam = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // A lam above 1 means the radii cannot span both endpoints, so both radii are scaled
            // by sqrt(lam) until the ellipse just fits; num then becomes about zero and the centre
            // lands on the chord midpoint.
            if (lam > 1) { double s = Math.Sqrt(lam); rx *= s; ry *= s; }
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // Max(0, ...) absorbs a slightly negative ratio caused by rounding after the scaling
            // step.
            double coef = den == 0 ? 0 : Math.Sqrt(Math.Max(0, num / den));
            // Of the two ellipses through both points, the sign picks the centre that matches the
            // flag combination.
            if (large == sweep) coef = -coef;
            double cxp = coef * rx * y1p / ry;
            double cyp = -coef * ry * x1p / rx;
            double cx = cosP * cxp - sinP * cyp + (p0.X + p1.X) / 2;
            double cy = sinP * cxp + cosP * cyp + (p0.Y + p1.Y) / 2;
            double t1 = VecAngle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double dtheta = VecAngle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // Forces the sweep's sign to agree with the sweep flag by adding or removing a full
            // turn.
            if (!sweep && dtheta > 0) dtheta -= 2 * Math.PI;
            else if (sweep && dtheta < 0) dtheta += 2 * Math.PI;
            // Splits the arc into pieces of at most 90°; the -1e-9 keeps an exact half turn at 2
            // pieces instead of 3 when rounding pushes it just past a multiple.
            int n2 = (int)Math.Ceiling(Math.Abs(dtheta) / (Math.PI / 2) - 1e-9); if (n2 < 1) n2 = 1;
            double delta = dtheta / n2;
            double t = delta, th = t1;
            for (int i = 0; i < n2; i++)
            {
                double a2 = th, a3 = th + delta;
                // ellipse-unit endpoints and control offsets (the classic k=4/3 tan formula)
                var e1 = new Point(Math.Cos(a2), Math.Sin(a2));
                var e2 = new Point(Math.Cos(a3), Math.Sin(a3));
                // k = 4/3·tan(delta/4) sets the handle length for one unit-circle piece; for delta
                // = π/2, k ≈ 0.5523.
                double k = (4.0 / 3.0) * Math.Tan(t / 4);
                var c1 = new Point(e1.X - k * e1.Y, e1.Y + k * e1.X);
                var c2 = new Point(e2.X + k * e2.Y, e2.Y - k * e2.X);
                // Every point is mapped back to page space, but the final end is p1 itself, so
                // rounding cannot move the arc's endpoint.
                segs.Add(new[] { Map(c1, rx, ry, cosP, sinP, cx, cy), Map(c2, rx, ry, cosP, sinP, cx, cy), i == n2 - 1 ? p1 : Map(e2, rx, ry, cosP, sinP, cx, cy) });
                th = a3;
            }
            return segs;
        }

        /// <summary>
        /// Scales a unit-circle point by the radii, rotates it by phi, and moves it to the centre.
        /// </summary>
        static Point Map(Point u, double rx, double ry, double cos, double sin, double cx, double cy)
        {
            double x = u.X * rx, y = u.Y * ry;
            return new Point(cos * x - sin * y + cx, sin * x + cos * y + cy);
        }

        /// <summary>
        /// Signed angle from u to v, normalised into the range -π to π.
        /// </summary>
        static double VecAngle(double ux, double uy, double vx, double vy)
        {
            double n = Math.Atan2(uy, ux), m = Math.Atan2(vy, vx);
            double a = m - n;
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }

        /// <summary>
        /// Returns Geometry.Empty for no objects. Subtract removes the union of every later shape
        /// from the first one; the other operations fold left, so Exclude on a, b, c gives (a xor
        /// b) xor c.
        /// </summary>
        public static Geometry Combine(List<VObject> objs, BoolOp op)
        {
            if (objs.Count == 0) return Geometry.Empty;
            if (op == BoolOp.Subtract)
            {
                Geometry r = Geo.ShapeGeometry(objs[0]);
                Geometry rest = null;
                for (int i = 1; i < objs.Count; i++)
                    rest = rest == null ? Geo.ShapeGeometry(objs[i]) : Geometry.Combine(rest, Geo.ShapeGeometry(objs[i]), GeometryCombineMode.Union, null, Tolerance, ToleranceType.Absolute);
                return rest == null ? r : Geometry.Combine(r, rest, GeometryCombineMode.Exclude, null, Tolerance, ToleranceType.Absolute);
            }
            // Any operation other than Intersect or Union maps to Xor.
            var mode = op == BoolOp.Intersect ? GeometryCombineMode.Intersect : op == BoolOp.Union ? GeometryCombineMode.Union : GeometryCombineMode.Xor;
            Geometry acc = Geo.ShapeGeometry(objs[0]);
            if (objs.Count == 1)
                // union of one = the shape itself (lets Expand work on a single object)
                return Geometry.Combine(acc, Geometry.Empty, GeometryCombineMode.Union, null, Tolerance, ToleranceType.Absolute);
            for (int i = 1; i < objs.Count; i++) acc = Geometry.Combine(acc, Geo.ShapeGeometry(objs[i]), mode, null, Tolerance, ToleranceType.Absolute);
            return acc;
        }

        /// <summary>Boolean op → editable path (result keeps the styling of the
        /// topmost input for the merge ops, bottom-most for subtract).</summary>
        public static VPath BooleanPath(List<VObject> objs, BoolOp op)
        {
            var g = Combine(objs, op);
            var vp = FromGeometry(g);
            // Subtract takes its style from the first object, and the other operations take it
            // from the last.
            var styleFrom = op == BoolOp.Subtract ? objs[0] : objs[objs.Count - 1];
            var leaf = FirstLeaf(styleFrom);
            if (leaf != null) { vp.Fill = leaf.Fill.Clone(); vp.Stroke = leaf.Stroke.Clone(); }
            vp.Opacity = styleFrom.Opacity;
            // The array is indexed by BoolOp's numeric value, so its order must match that enum's
            // member order.
            vp.Name = new[] { "Union", "Subtract", "Intersect", "Exclude" }[(int)op];
            return vp;
        }
        static VObject FirstLeaf(VObject o)
        {
            // Searches a group depth-first from its last child to its first and returns the first
            // non-group found; a group holding only empty groups yields null, and then only the
            // opacity is copied.
            if (!(o is VGroup g)) return o;
            for (int i = g.Children.Count - 1; i >= 0; i--) { var f = FirstLeaf(g.Children[i]); if (f != null) return f; }
            return null;
        }

        public static double Area(Geometry g) => g.GetArea(0.01, ToleranceType.Absolute);

        /// <summary>Ramer–Douglas–Peucker on a polyline.</summary>
        public static List<Point> Simplify(List<Point> pts, double eps)
        {
            // With fewer than 3 points there is nothing to drop, so a copy of the list is
            // returned.
            if (pts.Count < 3) return new List<Point>(pts);
            var keep = new bool[pts.Count]; keep[0] = keep[pts.Count - 1] = true;
            // An explicit stack of index ranges replaces recursion, so long polylines cannot
            // overflow the call stack.
            var stack = new Stack<int[]>(); stack.Push(new[] { 0, pts.Count - 1 });
            while (stack.Count > 0)
            {
                var seg = stack.Pop();
                int a = seg[0], b = seg[1];
                double maxD = -1; int maxI = -1;
                for (int i = a + 1; i < b; i++)
                {
                    double d = SegDist(pts[i], pts[a], pts[b]);
                    if (d > maxD) { maxD = d; maxI = i; }
                }
                // When the farthest interior point is more than eps from the chord, it is kept and
                // both halves are queued; otherwise every interior point stays dropped. For (0,0),
                // (1,0.1), (2,0) with eps 0.5, the distance 0.1 is too small, so only the ends
                // remain.
                if (maxI >= 0 && maxD > eps) { keep[maxI] = true; stack.Push(new[] { a, maxI }); stack.Push(new[] { maxI, b }); }
            }
            var o = new List<Point>();
            for (int i = 0; i < pts.Count; i++) if (keep[i]) o.Add(pts[i]);
            return o;
        }
        public static double SegDist(Point p, Point a, Point b)
        {
            var ab = b - a; double l2 = ab.LengthSquared;
            if (l2 < 1e-12) return (p - a).Length;
            // Projects p onto the line through a and b (Vector.Multiply is the dot product) and
            // clamps t to 0..1, so points beyond an end measure to that endpoint.
            double t = Math.Max(0, Math.Min(1, System.Windows.Vector.Multiply(p - a, ab) / l2));
            return (p - (a + ab * t)).Length;
        }

        /// <summary>Through-points → editable smooth subpath with handles set
        /// (Catmull-Rom through the points, converted to cubic handles — yields one anchor per
        /// point with smooth handles at every one, including closed seams).</summary>
        public static SubPath SmoothThrough(List<Point> pts, bool closed)
        {
            var sp = new SubPath { Closed = closed };
            int n = pts.Count;
            for (int i = 0; i < n; i++) sp.Pts.Add(new Anchor(pts[i]));
            // With fewer than 3 points the anchors keep no handles, which makes the segments
            // straight.
            if (n < 3) return sp;
            for (int i = 0; i < n; i++)
            {
                Point prev, next;
                if (closed) { prev = pts[(i - 1 + n) % n]; next = pts[(i + 1) % n]; }
                else { if (i == 0 || i == n - 1) continue; prev = pts[i - 1]; next = pts[i + 1]; }
                // The Catmull-Rom tangent divided by 6 gives the cubic handle; at (3,1), with prev
                // (0,0) and next (6,0), In is (2,1) and Out is (4,1).
                var t = (next - prev) / 6.0;
                sp.Pts[i].In = pts[i] - t;
                sp.Pts[i].Out = pts[i] + t;
            }
            // An open path's end anchors have no neighbour on one side, so each gets a handle
            // halfway toward its neighbour's inner handle.
            if (!closed)
            {
                sp.Pts[0].Out = pts[0] + (sp.Pts[1].In - pts[0]) * 0.5;
                sp.Pts[n - 1].In = pts[n - 1] + (sp.Pts[n - 2].Out - pts[n - 1]) * 0.5;
            }
            return sp;
        }

        // ---------------------------- SVG d ----------------------------

        public static string ToSvgData(List<SubPath> subs)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var sp in subs)
            {
                if (sp.Pts.Count == 0) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append('M').Append(Pt(sp.Pts[0].P));
                int n = sp.Pts.Count, segs = sp.Closed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    var a = sp.Pts[i]; var b = sp.Pts[(i + 1) % n];
                    if (Geo.Near(a.Out, a.P, 1e-9) && Geo.Near(b.In, b.P, 1e-9))
                    {
                        // A straight closing segment is skipped because Z already draws it.
                        if (sp.Closed && i == segs - 1) { /* L back to start + Z handles it */ break; }
                        sb.Append(" L").Append(Pt(b.P));
                    }
                    else
                        sb.Append(" C").Append(Pt(a.Out)).Append(' ').Append(Pt(b.In)).Append(' ').Append(Pt(b.P));
                }
                if (sp.Closed) sb.Append(" Z");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Rounds each coordinate to three decimals before Geo.F formats it.
        /// </summary>
        static string Pt(Point p) => Geo.F(Math.Round(p.X, 3)) + "," + Geo.F(Math.Round(p.Y, 3));

        /// <summary>Parse SVG path data into editable Bézier subpaths; arcs and quadratics are
        /// converted to cubics. Implicit commands (repeated coordinate pairs) are followed per
        /// the SVG grammar.</summary>
        public static List<SubPath> ParseSvgData(string d)
        {
            var subs = new List<SubPath>();
            if (string.IsNullOrEmpty(d)) return subs;
            var t = new Tok(d);
            SubPath cur = null;
            var start = new Point(0, 0);           // subpath start
            var cp = new Point(0, 0);              // current point
            var lastCtrl = new Point(0, 0);        // for S/T reflection
            // cmd is the active command, kept for implicit repetition; lastType is the previous
            // command, used by S and T to decide whether to reflect.
            char cmd = ' ', lastType = ' ';

            while (true)
            {
                t.SkipWs();
                if (t.End) break;
                char c = t.Peek();
                // e and E are never taken as commands because they can only appear as an exponent
                // inside a number.
                if (char.IsLetter(c) && c != 'e' && c != 'E') { cmd = c; t.Next(); }
                else if (cmd == ' ') break;        // not at a command → garbage, stop
                bool rel = char.IsLower(cmd);
                char C = char.ToUpperInvariant(cmd);
                // Relative commands offset their coordinates by the current point, and H and V
                // apply that offset by hand.
                var off = rel ? (System.Windows.Vector)cp : new System.Windows.Vector(0, 0);
                switch (C)
                {
                    case 'M':
                        {
                            var p = t.PointArg() + off;
                            cur = new SubPath(); subs.Add(cur);
                            cur.Pts.Add(new Anchor(p));
                            start = cp = lastCtrl = p;
                            cmd = rel ? 'l' : 'L';          // subsequent implicit pairs are L
                            break;
                        }
                    case 'Z':
                        // After Z the current point returns to the subpath start, and because cur
                        // is null the next drawing command opens a new subpath there through
                        // Ensure.
                        if (cur != null) { cur.Closed = true; CloseUp(cur); cp = start; cur = null; lastCtrl = cp; }
                        // Resetting cmd means numbers that follow Z with no new command end the
                        // parse.
                        cmd = ' '; lastType = 'Z'; continue;
                    case 'L':
                        {
                            var p = t.PointArg() + off;
                            // A drawing command with no open subpath (none yet, or after Z) starts
                            // one at the current point.
                            Ensure(ref cur, subs, cp).Pts.Add(new Anchor(p));
                            cp = lastCtrl = p; break;
                        }
                    case 'H':
                        {
                            var p = new Point(t.Num() + (rel ? cp.X : 0), cp.Y);
                            Ensure(ref cur, subs, cp).Pts.Add(new Anchor(p));
                            cp = lastCtrl = p; break;
                        }
                    case 'V':
                        {
                            var p = new Point(cp.X, t.Num() + (rel ? cp.Y : 0));
                            Ensure(ref cur, subs, cp).Pts.Add(new Anchor(p));
                            cp = lastCtrl = p; break;
                        }
                    case 'C':
                        {
                            var c1 = t.PointArg() + off; var c2 = t.PointArg() + off; var p = t.PointArg() + off;
                            // Ensure before AddCubic: AddCubic touches cur
                            AddCubic(Ensure(ref cur, subs, cp), c1, c2, p);
                            lastCtrl = c2; cp = p; break;
                        }
                    case 'S':
                        {
                            // c1 mirrors the previous c2 about the current point only after C or
                            // S; with cp (10,10) and lastCtrl (8,6), c1 is (12,14).
                            var c1 = "CS".IndexOf(char.ToUpperInvariant(lastType)) >= 0 ? cp + (cp - lastCtrl) : cp;
                            var c2 = t.PointArg() + off; var p = t.PointArg() + off;
                            AddCubic(Ensure(ref cur, subs, cp), c1, c2, p);
                            lastCtrl = c2; cp = p; break;
                        }
                    case 'Q':
                        {
                            var q = t.PointArg() + off; var p = t.PointArg() + off;
                            AddQuad(Ensure(ref cur, subs, cp), cp, q, p);
                            // q is stored so that a following T can reflect it.
                            lastCtrl = q; cp = p; break;
                        }
                    case 'T':
                        {
                            var q = "QT".IndexOf(char.ToUpperInvariant(lastType)) >= 0 ? cp + (cp - lastCtrl) : cp;
                            var p = t.PointArg() + off;
                            AddQuad(Ensure(ref cur, subs, cp), cp, q, p);
                            lastCtrl = q; cp = p; break;
                        }
                    case 'A':
                        {
                            double rx = t.Num(), ry = t.Num(), ang = t.Num();
                            bool large = t.Flag(), sweep = t.Flag();
                            var p = t.PointArg() + off;
                            var sp = Ensure(ref cur, subs, cp);
                            var arcSegs = ArcToCubics(cp, p, rx, ry, ang, large, sweep);
                            if (arcSegs.Count == 0 && !Geo.Near(cp, p, 1e-12)) sp.Pts.Add(new Anchor(p));
                            foreach (var s in arcSegs) AddCubic(sp, s[0], s[1], s[2]);
                            cp = lastCtrl = p;
                            break;
                        }
                    default:
                        // Unknown letter: keep what parsed so far.
                        return subs;
                }
                // The uppercase form is stored so that relative and absolute commands reflect
                // alike.
                lastType = C;
                // The first number or flag error stops the parse, keeping the subpaths already
                // built.
                if (t.Failed) break;
            }
            subs.RemoveAll(s => s.Pts.Count == 0);
            return subs;
        }

        static SubPath Ensure(ref SubPath cur, List<SubPath> subs, Point pos)
        {
            if (cur == null) { cur = new SubPath(); cur.Pts.Add(new Anchor(pos)); subs.Add(cur); }
            return cur;
        }

        public class Tok
        {
            /// <summary>
            /// _i is the read cursor, and Failed stays set once any read fails.
            /// </summary>
            readonly string _s; int _i; public bool Failed;
            public Tok(string s) { _s = s ?? ""; }
            public bool End => _i >= _s.Length;
            public char Peek() => _s[_i];
            public void Next() => _i++;
            /// <summary>
            /// Commas are treated as whitespace, as in SVG's argument separators.
            /// </summary>
            public void SkipWs() { while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ',')) _i++; }
            public bool HasNumber()
            {
                SkipWs(); if (End) return false;
                char ch = _s[_i]; return char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.';
            }
            /// <summary>
            /// Reads an optional sign, then digits with at most one dot, then an optional exponent,
            /// so "0.5.5" reads as 0.5 followed by .5.
            /// </summary>
            public double Num()
            {
                SkipWs(); int st = _i;
                if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                bool dot = false, any = false;
                while (_i < _s.Length)
                {
                    char c = _s[_i];
                    if (char.IsDigit(c)) { any = true; _i++; }
                    else if (c == '.' && !dot) { dot = true; _i++; }
                    else break;
                }
                if (any && _i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
                {
                    int e0 = _i; _i++;
                    if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                    bool ed = false;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) { _i++; ed = true; }
                    // An e with no digits after it is backed out so the e is not consumed.
                    if (!ed) _i = e0;
                }
                // When nothing numeric was read, the cursor jumps to the end if it has not moved,
                // so the parser loop cannot spin on the same character.
                if (!any) { Failed = true; if (_i == st) _i = _s.Length; return 0; }
                return double.Parse(_s.Substring(st, _i - st), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Reads exactly one character, so compact arc data such as "110" splits into flags 1
            /// and 1 followed by a number starting with 0.
            /// </summary>
            public bool Flag()       // arc large/sweep: ISOLATED 0/1 characters only
            {
                SkipWs();
                if (End) { Failed = true; return false; }
                char c = _s[_i++];
                if (c == '0') return false;
                if (c == '1') return true;
                Failed = true; return false;
            }
            public Point PointArg() { var x = Num(); var y = Num(); return new Point(x, y); }
        }
    }
}
