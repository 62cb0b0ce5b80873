/*
 * Defines the document model of a vector editor, where paths, groups, parametric shapes, text and
 * images share identity, visibility, opacity, fill, stroke and rotation through an abstract base.
 * Copies are made by NewSame creating an empty instance and a CopyInto chain that each subclass
 * extends. Parametric shapes keep a center, size, flip and rotation, build geometry in a local
 * frame that Frame() maps to world space, and can be baked into explicit anchor paths. VDoc holds
 * artboards and a tree of items with flattening, parent lookup, replace and remove. Geo applies
 * affine matrices to objects, turning sheared shapes into paths, and computes world geometry and
 * bounds in rotated frames.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

// ════════════════════════════════════════════════════════════════════
namespace Dratazo.Vector
{
    // ── hierarchy ───────────────────────────────────────────────────
    public abstract class VObject
    {
        public int Id;                      // stable across undo steps
        public string Name;
        public bool Locked, Hidden;
        public double Opacity = 1;
        public Paint Fill = Paint.None();
        public StrokeStyle Stroke = StrokeStyle.Off();
        public double Rot;                  // rotation, degrees
        /// <summary>
        /// Shared counter for every VObject subclass; the constructor and RenewIds both take the
        /// next value from it.
        /// </summary>
        static int _next = 1;
        /// <summary>
        /// Every construction consumes an id, including the instance made by NewSame inside Clone,
        /// whose id CopyInto then overwrites.
        /// </summary>
        protected VObject() { Id = _next++; }
        /// <summary>
        /// Moves the counter past an id that came from elsewhere so later objects never reuse it.
        /// With the counter at 5, ReserveId(9) sets it to 10, while ReserveId(3) leaves it at 5.
        /// </summary>
        public static void ReserveId(int id) { if (id >= _next) _next = id + 1; }

        public abstract string Kind { get; }
        protected abstract VObject NewSame();
        /// <summary>
        /// Subclasses override this, call base first, then cast t to their own type, which holds
        /// because t always comes from the same class's NewSame. Fill and Stroke are given their
        /// own instances through Clone.
        /// </summary>
        protected virtual void CopyInto(VObject t)
        {
            t.Id = Id; t.Name = Name; t.Locked = Locked; t.Hidden = Hidden;
            t.Opacity = Opacity; t.Fill = Fill.Clone(); t.Stroke = Stroke.Clone(); t.Rot = Rot;
        }
        /// <summary>
        /// With newIds false the copy keeps the source Id, which VDoc.Clone relies on. With true,
        /// RenewIds gives the copy fresh ids, recursively for groups.
        /// </summary>
        public VObject Clone(bool newIds)
        {
            var t = NewSame(); CopyInto(t);
            if (newIds) t.RenewIds();
            return t;
        }
        public virtual void RenewIds() { Id = _next++; }
        /// <summary>
        /// Falls back to Kind when Name is null or empty.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? Kind : Name;
    }

    // ── vector path ─────────────────────────────────────────────────
    public class VPath : VObject
    {
        public List<SubPath> Subs = new List<SubPath>();
        public FillRule Rule = FillRule.Nonzero;
        public override string Kind
        {
            get
            {
                // A single open subpath with exactly two anchors reads as a line, and several
                // subpaths as a compound path. Everything else, including a path with no subpaths,
                // is a plain path.
                if (Subs.Count == 1 && Subs[0].Pts.Count == 2 && !Subs[0].Closed) return "Line";
                if (Subs.Count > 1) return "Compound path";
                return "Path";
            }
        }
        protected override VObject NewSame() => new VPath();
        /// <summary>
        /// Subpaths are cloned one by one, so the copy has its own list and SubPath instances.
        /// </summary>
        protected override void CopyInto(VObject t)
        {
            base.CopyInto(t);
            var p = (VPath)t; p.Rule = Rule;
            p.Subs = new List<SubPath>();
            foreach (var s in Subs) p.Subs.Add(s.Clone());
        }
        /// <summary>
        /// Total anchors over all subpaths. It is 0 for an empty path, a case BoundsIn treats
        /// specially.
        /// </summary>
        public int AnchorCount { get { int n = 0; foreach (var s in Subs) n += s.Pts.Count; return n; } }
    }

    // ── group ───────────────────────────────────────────────────────
    public class VGroup : VObject
    {
        public List<VObject> Children = new List<VObject>();
        public override string Kind => "Group";
        protected override VObject NewSame() => new VGroup();
        protected override void CopyInto(VObject t)
        {
            base.CopyInto(t);
            var g = (VGroup)t; g.Children = new List<VObject>();
            // Children keep their ids here; Clone(true) then reaches them through the RenewIds
            // override below, so the whole subtree gets fresh ids.
            foreach (var c in Children) g.Children.Add(c.Clone(false));
        }
        public override void RenewIds()
        {
            base.RenewIds();
            foreach (var c in Children) c.RenewIds();
        }
    }

    // ── parametric shapes ───────────────────────────────────────────
    public abstract class VShape : VObject
    {
        public double Cx, Cy;       // center in parent/world coords
        public double W = 100, H = 100;
        public bool Flip;           // mirror the x axis first

        /// Geometry in a local frame centered on origin (cx=0, cy=0, rot=0).
        public abstract Geometry LocalGeometry();
        /// Anchors in the same local frame.
        public abstract List<SubPath> LocalPath();

        /// <summary>
        /// WPF Matrix calls append, so a local point is mirrored, then rotated by Rot degrees about
        /// the origin, then moved to (Cx, Cy). With Rot 90 and center (10,0), local (1,0) rotates
        /// to (0,1) and lands at (10,1). Size is not part of the frame, because W and H are already
        /// baked into the local geometry.
        /// </summary>
        public Matrix Frame()
        {
            var m = Matrix.Identity;
            if (Flip) m.Scale(-1, 1);
            m.Rotate(Rot);
            m.Translate(Cx, Cy);
            return m;
        }
        /// <summary>
        /// Box of size W by H centered on the local origin.
        /// </summary>
        public Rect LocalBox => new Rect(-W / 2, -H / 2, W, H);

        protected override void CopyInto(VObject t)
        {
            base.CopyInto(t);
            var s = (VShape)t;
            s.Cx = Cx; s.Cy = Cy; s.W = W; s.H = H; s.Flip = Flip;
        }

        /// <summary>
        /// Base scaling only changes W and H, since every local geometry of these shapes is derived
        /// from them; VText overrides this.
        /// </summary>
        public virtual void ScaleLocal(double sx, double sy) { W *= sx; H *= sy; }
        /// <summary>
        /// Takes center and size from the rect and leaves Rot and Flip untouched.
        /// </summary>
        public void SetBox(Rect r) { Cx = r.X + r.Width / 2; Cy = r.Y + r.Height / 2; W = r.Width; H = r.Height; }

        public VPath ToPath()
        {
            // The base fields, Id included, are carried over, so the path can stand in for the
            // shape in the document under the same identity. Rule stays at its default.
            var p = new VPath { Id = Id, Name = Name, Locked = Locked, Hidden = Hidden,
                                Opacity = Opacity, Fill = Fill.Clone(), Stroke = Stroke.Clone(), Rot = Rot };
            var fr = Frame();
            foreach (var sub in LocalPath())
            {
                // Anchors from LocalPath are moved into world coordinates in place, and those same
                // SubPath objects are adopted by the new path.
                foreach (var pt in sub.Pts) pt.Transform(fr);
                p.Subs.Add(sub);
            }
            return p;
        }
    }

    public class VRect : VShape
    {
        public double Radius;       // corner radius (local units)
        public override string Kind => "Rectangle";
        protected override VObject NewSame() => new VRect();
        protected override void CopyInto(VObject t) { base.CopyInto(t); ((VRect)t).Radius = Radius; }

        /// <summary>
        /// Clamps Radius to the range from 0 to half the smaller absolute side. For W 100, H 40 and
        /// Radius 30, R is min(30, 20) = 20.
        /// </summary>
        public double R => Math.Max(0, Math.Min(Radius, Math.Min(Math.Abs(W), Math.Abs(H)) / 2));

        public override Geometry LocalGeometry()
        {
            var g = new RectangleGeometry(LocalBox, R, R);
            g.Freeze(); return g;
        }
        /// <summary>
        /// Square corners give four anchors. Rounded corners give eight, two per corner, going
        /// around from the left end of the top edge.
        /// </summary>
        public override List<SubPath> LocalPath()
        {
            var sub = new SubPath { Closed = true };
            double x0 = -W / 2, y0 = -H / 2, x1 = W / 2, y1 = H / 2;
            double r = R, k = r * Geo.Kappa;
            if (r <= 0)
            {
                sub.Pts.Add(new Anchor(new Point(x0, y0)));
                sub.Pts.Add(new Anchor(new Point(x1, y0)));
                sub.Pts.Add(new Anchor(new Point(x1, y1)));
                sub.Pts.Add(new Anchor(new Point(x0, y1)));
            }
            else
            {
                // Each anchor has one handle pushed k toward its adjacent corner and one handle
                // sitting on the anchor itself. Straight edges stay straight and each corner
                // becomes a cubic quarter circle. For W = H = 100 and R = 10, k ≈ 5.52, so this
                // anchor is at (-40,-50) with a handle at (-45.52,-50).
                sub.Pts.Add(new Anchor(new Point(x0 + r, y0), new Point(x0 + r - k, y0), new Point(x0 + r, y0)));
                sub.Pts.Add(new Anchor(new Point(x1 - r, y0), new Point(x1 - r, y0), new Point(x1 - r + k, y0)));
                sub.Pts.Add(new Anchor(new Point(x1, y0 + r), new Point(x1, y0 + r - k), new Point(x1, y0 + r)));
                sub.Pts.Add(new Anchor(new Point(x1, y1 - r), new Point(x1, y1 - r), new Point(x1, y1 - r + k)));
                sub.Pts.Add(new Anchor(new Point(x1 - r, y1), new Point(x1 - r + k, y1), new Point(x1 - r, y1)));
                sub.Pts.Add(new Anchor(new Point(x0 + r, y1), new Point(x0 + r, y1), new Point(x0 + r - k, y1)));
                sub.Pts.Add(new Anchor(new Point(x0, y1 - r), new Point(x0, y1 - r + k), new Point(x0, y1 - r)));
                sub.Pts.Add(new Anchor(new Point(x0, y0 + r), new Point(x0, y0 + r), new Point(x0, y0 + r - k)));
            }
            return new List<SubPath> { sub };
        }
    }

    public class VEllipse : VShape
    {
        public override string Kind => "Ellipse";
        protected override VObject NewSame() => new VEllipse();
        public override Geometry LocalGeometry()
        {
            var g = new EllipseGeometry(new Point(0, 0), W / 2, H / 2);
            g.Freeze(); return g;
        }
        public override List<SubPath> LocalPath()
        {
            // Four anchors at top, right, bottom and left, with handles a·Kappa horizontally at
            // top and bottom and b·Kappa vertically at the sides. For W 200 and H 100, the top
            // anchor is (0,-50) with handles at (±55.23,-50).
            double a = W / 2, b = H / 2, k = Geo.Kappa;
            double kx = a * k, ky = b * k;
            var sub = new SubPath { Closed = true };
            sub.Pts.Add(new Anchor(new Point(0, -b), new Point(-kx, -b), new Point(kx, -b)));
            sub.Pts.Add(new Anchor(new Point(a, 0), new Point(a, -ky), new Point(a, ky)));
            sub.Pts.Add(new Anchor(new Point(0, b), new Point(kx, b), new Point(-kx, b)));
            sub.Pts.Add(new Anchor(new Point(-a, 0), new Point(-a, ky), new Point(-a, -ky)));
            return new List<SubPath> { sub };
        }
    }

    public class VPolygon : VShape
    {
        public int Sides = 6;
        public bool Star;
        public double Inner = 0.5;      // inner radius ratio for stars
        public override string Kind => Star ? "Star" : "Polygon";
        protected override VObject NewSame() => new VPolygon();
        protected override void CopyInto(VObject t)
        {
            base.CopyInto(t);
            var v = (VPolygon)t; v.Sides = Sides; v.Star = Star; v.Inner = Inner;
        }

        public List<Point> Corners()
        {
            // Sides is clamped to 3..100. A star doubles the vertex count and puts every odd
            // vertex on the inner radius, clamped to 0.01..1.
            int n = Math.Max(3, Math.Min(100, Sides));
            var pts = new List<Point>();
            int total = Star ? n * 2 : n;
            for (int i = 0; i < total; i++)
            {
                // The first vertex points straight up, since y grows downward and the angle starts
                // at -π/2.
                double a = -Math.PI / 2 + 2 * Math.PI * i / total;
                double s = Star && i % 2 == 1 ? Math.Max(0.01, Math.Min(1, Inner)) : 1.0;
                pts.Add(new Point(s * Math.Cos(a), s * Math.Sin(a)));
            }
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            foreach (var p in pts) { mnx = Math.Min(mnx, p.X); mny = Math.Min(mny, p.Y); mxx = Math.Max(mxx, p.X); mxy = Math.Max(mxy, p.Y); }
            var res = new List<Point>();
            foreach (var p in pts)
                res.Add(new Point(-W / 2 + (p.X - mnx) / (mxx - mnx) * W, -H / 2 + (p.Y - mny) / (mxy - mny) * H));
            return res;
        }
        public override Geometry LocalGeometry()
        {
            var cs = Corners();
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // Builds one closed, filled polyline through the corners.
                c.BeginFigure(cs[0], true, true);
                for (int i = 1; i < cs.Count; i++) c.LineTo(cs[i], true, true);
            }
            g.Freeze(); return g;
        }
        public override List<SubPath> LocalPath()
        {
            var sub = new SubPath { Closed = true };
            // Corners become anchors with no curve handles.
            foreach (var p in Corners()) sub.Pts.Add(new Anchor(p));
            return new List<SubPath> { sub };
        }
    }

    public class VText : VShape
    {
        public string Text = "";
        public string Font = "Segoe UI";
        public double Size = 48;
        public bool Bold, Italic;
        public TextAlignment Align = TextAlignment.Left;
        public double Stretch = 1;          // horizontal stretch factor

        public const double LineSpacing = 1.2; // relative to font size

        /// Horizontal extent of the text layout (max line width). W is this ×Stretch.
        public double LayoutWidth;
        /// Distance from the top of the layout to the baseline of the first line.
        public double Baseline;

        public override string Kind => "Text";
        protected override VObject NewSame() => new VText();
        protected override void CopyInto(VObject t)
        {
            base.CopyInto(t);
            var q = (VText)t;
            q.Text = Text; q.Font = Font; q.Size = Size; q.Bold = Bold; q.Italic = Italic;
            q.Align = Align; q.Stretch = Stretch; q.LayoutWidth = LayoutWidth; q.Baseline = Baseline;
        }
        public Typeface Typeface => new Typeface(new FontFamily(Font),
            Italic ? FontStyles.Italic : FontStyles.Normal,
            Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

        /// Lines exactly as typed (includes empty ones).
        public string[] Lines => (Text ?? "").Replace("\r\n", "\n").Split('\n');

        public FormattedText Format()
        {
            // Empty text is laid out as a single space, so the layout still has a line height and
            // a baseline.
            string t = string.IsNullOrEmpty(Text) ? " " : Text.Replace("\r\n", "\n");
            var f = new FormattedText(t, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface, Math.Max(0.5, Size), Brushes.Black);
            // Line height is fixed at Size × LineSpacing, with Size floored at 0.5 both here and
            // for the em size.
            f.LineHeight = Math.Max(0.5, Size) * LineSpacing;
            double natural = f.WidthIncludingTrailingWhitespace;
            // The wrap width is just over the widest line, so nothing wraps and alignment acts
            // within the widest line. A natural width of 123.4 gives 125.
            f.MaxTextWidth = Math.Ceiling(natural) + 1;
            f.TextAlignment = Align;
            return f;
        }

        /// Recalculate W/H/LayoutWidth/Baseline from Text and Size. keepCorner keeps the
        /// top-left corner fixed (used while editing).
        public void Relayout(bool keepCorner)
        {
            // World position of the top-left corner before the size changes. Measuring it through
            // Frame keeps it correct under rotation and flip.
            Point before = default;
            if (keepCorner)
                before = Frame().Transform(new Point(-W / 2, -H / 2));

            var f = Format();
            LayoutWidth = f.MaxTextWidth;
            Baseline = f.Baseline;
            // Only W includes Stretch. LayoutWidth stays the unstretched width that the geometry
            // is built from.
            W = LayoutWidth * Stretch;
            H = f.Height;

            if (keepCorner)
            {
                var m = Frame();
                var after = m.Transform(new Point(-W / 2, -H / 2));
                // Shifting the center by the corner's displacement puts the top-left corner back
                // where it was.
                Cx += before.X - after.X;
                Cy += before.Y - after.Y;
            }
        }

        public override void ScaleLocal(double sx, double sy)
        {
            // font size scales with height, stretch carries horizontal scaling
            Size = Math.Max(0.5, Size * Math.Abs(sy));
            // Stretch takes the ratio sx/sy, so after relayout the width follows sx. Size 48,
            // Stretch 1 with sx 2, sy 1 gives Size 48, Stretch 2. With sx = sy = 2 it gives Size
            // 96, Stretch 1. Signs are dropped; mirroring is carried by Flip. A near-zero sy
            // leaves Stretch alone.
            if (Math.Abs(sy) > 1e-9) Stretch = Math.Max(0.05, Stretch * Math.Abs(sx) / Math.Abs(sy));
            // W and H are recomputed from the new size rather than multiplied, and the center
            // stays where it is.
            Relayout(false);
        }

        public override Geometry LocalGeometry()
        {
            var f = Format();
            // The origin offset centers the unstretched layout on (0,0). The ScaleTransform then
            // widens it about the origin to width W, so it stays centered. WorldGeometry composes
            // this transform with Frame rather than replacing it.
            var g = f.BuildGeometry(new Point(-LayoutWidth / 2, -H / 2));
            if (Math.Abs(Stretch - 1) > 1e-9) g.Transform = new ScaleTransform(Stretch, 1);
            g.Freeze();
            return g;
        }
        public override List<SubPath> LocalPath()
        {
            // live text keeps glyphs as editable paths too
            var g = TextGeometry();
            // Glyph outlines are turned into subpaths through PathOps, so ToPath yields outlined
            // text.
            var tmp = PathOps.FromGeometry(g);
            return tmp.Subs;
        }

        public Geometry TextGeometry()
        {
            var f = Format();
            // Builds the same geometry as LocalGeometry.
            var g = f.BuildGeometry(new Point(-LayoutWidth / 2, -H / 2));
            if (Math.Abs(Stretch - 1) > 1e-9) g.Transform = new ScaleTransform(Stretch, 1);
            g.Freeze();
            return g;
        }
    }

    public class VImage : VShape
    {
        public byte[] Data;             // PNG/JPEG bytes
        /// <summary>
        /// Decoded image, cached after the first successful read of Data.
        /// </summary>
        BitmapSource _bmp;
        public override string Kind => "Image";
        protected override VObject NewSame() => new VImage();
        /// <summary>
        /// The copy shares the same byte array and decoded bitmap as the source rather than
        /// duplicating them.
        /// </summary>
        protected override void CopyInto(VObject t) { base.CopyInto(t); var q = (VImage)t; q.Data = Data; q._bmp = _bmp; }
        public BitmapSource Bitmap
        {
            get
            {
                // Decoding is lazy. OnLoad reads the stream fully during EndInit, and Freeze makes
                // the bitmap usable across threads.
                if (_bmp == null && Data != null)
                {
                    try
                    {
                        var b = new BitmapImage();
                        b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad;
                        b.StreamSource = new System.IO.MemoryStream(Data);
                        b.EndInit(); b.Freeze();
                        _bmp = b;
                    }
                    catch { }
                }
                // If decoding throws, the error is swallowed and null is returned. _bmp stays
                // null, so the next access tries again.
                return _bmp;
            }
        }
        /// <summary>
        /// Only the JPEG start marker FF D8 is recognised, and anything else is reported as PNG.
        /// </summary>
        public string Mime => (Data != null && Data.Length > 3 && Data[0] == 0xFF && Data[1] == 0xD8) ? "image/jpeg" : "image/png";

        public override Geometry LocalGeometry()
        {
            var g = new RectangleGeometry(LocalBox);
            g.Freeze(); return g;
        }
        public override List<SubPath> LocalPath()
        {
            var sub = new SubPath { Closed = true };
            var b = LocalBox;
            // Box corners, clockwise from the top-left.
            sub.Pts.Add(new Anchor(b.TopLeft));
            sub.Pts.Add(new Anchor(b.TopRight));
            sub.Pts.Add(new Anchor(b.BottomRight));
            sub.Pts.Add(new Anchor(b.BottomLeft));
            return new List<SubPath> { sub };
        }
    }

    // ── artboard & document ─────────────────────────────────────────
    public class Artboard
    {
        public string Name = "Artboard 1";
        public double X, Y, W = 1920, H = 1080;
        public System.Windows.Media.Color Background = System.Windows.Media.Colors.White;
        public Rect Bounds => new Rect(X, Y, W, H);
        /// <summary>
        /// Copies every field; Color is a struct, so Background is copied by value.
        /// </summary>
        public Artboard Clone() => new Artboard { Name = Name, X = X, Y = Y, W = W, H = H, Background = Background };
    }

    public class VDoc
    {
        public List<Artboard> Boards = new List<Artboard>();
        public List<VObject> Items = new List<VObject>();

        public VDoc Clone()
        {
            // Items are cloned with their ids kept, so FindById on a snapshot finds the
            // counterpart of a live object.
            var d = new VDoc();
            foreach (var b in Boards) d.Boards.Add(b.Clone());
            foreach (var o in Items) d.Items.Add(o.Clone(false));
            return d;
        }
        /// <summary>
        /// One artboard at (0,0) with the given name and size, and no items.
        /// </summary>
        public static VDoc New(string name, double w, double h)
        {
            var d = new VDoc();
            d.Boards.Add(new Artboard { Name = name, W = w, H = h });
            return d;
        }

        /// Flattened list, bottom→top (for layers panel & hit-testing).
        public List<VObject> All()
        {
            // Pre-order walk: each group comes before its children, and hidden objects are
            // included.
            var list = new List<VObject>();
            Collect(Items, list);
            return list;
        }
        static void Collect(List<VObject> src, List<VObject> dst)
        {
            foreach (var o in src)
            {
                dst.Add(o);
                if (o is VGroup g) Collect(g.Children, dst);
            }
        }

        /// <summary>
        /// Returns the actual list holding o, either Items or some group's Children, so callers can
        /// edit it in place. Returns null if o is not in the tree.
        /// </summary>
        public List<VObject> ParentList(VObject o) => FindParent(Items, o);
        static List<VObject> FindParent(List<VObject> list, VObject o)
        {
            // Contains uses Equals, which VObject does not override, so the match is by reference.
            if (list.Contains(o)) return list;
            foreach (var c in list)
                if (c is VGroup g)
                {
                    var r = FindParent(g.Children, o);
                    if (r != null) return r;
                }
            return null;
        }
        public VGroup ParentGroup(VObject o)
        {
            // Scans the whole flattened tree on every call. It returns null for top-level items
            // and for objects not in the document.
            foreach (var c in All())
                if (c is VGroup g && g.Children.Contains(o)) return g;
            return null;
        }
        public VObject TopLevelOf(VObject o)
        {
            var g = ParentGroup(o);
            // Climbs one ParentGroup scan per level, ending at the outermost ancestor, or at o
            // itself when it has no parent group.
            while (g != null) { o = g; g = ParentGroup(o); }
            return o;
        }
        public VObject FindById(int id)
        {
            // Returns the first match in pre-order. If clones with kept ids share the document,
            // later ones are never found.
            foreach (var o in All()) if (o.Id == id) return o;
            return null;
        }
        public bool Replace(VObject oldObj, VObject newObj)
        {
            var pl = ParentList(oldObj);
            if (pl == null) return false;
            // Swapping at the same index keeps the replacement's stacking position. The method
            // returns false when oldObj is not in the tree.
            pl[pl.IndexOf(oldObj)] = newObj;
            return true;
        }
        public bool Remove(VObject o)
        {
            var pl = ParentList(o);
            return pl != null && pl.Remove(o);
        }
        /// <summary>
        /// Position in the flattened pre-order list, or -1 when absent.
        /// </summary>
        public int ZIndex(VObject o) => All().IndexOf(o);
        /// <summary>
        /// Groups and all their descendants are each counted once.
        /// </summary>
        public int CountObjects() => All().Count;
    }

    // ── geometry helpers ────────────────────────────────────────────
    public static class Geo
    {
        /// <summary>
        /// The standard cubic Bézier constant for approximating a quarter circle, 4(√2−1)/3.
        /// </summary>
        public const double Kappa = 0.5522847498307936;

        /// <summary>
        /// Tests each axis separately and inclusively, so the tolerance region is a square rather
        /// than a circle.
        /// </summary>
        public static bool Near(Point a, Point b, double eps) => Math.Abs(a.X - b.X) <= eps && Math.Abs(a.Y - b.Y) <= eps;

        /// <summary>
        /// Maps any angle into (-180, 180]. C# % keeps the sign of the dividend, so -190 becomes
        /// 170, 540 becomes 180, 270 becomes -90, and -180 becomes 180.
        /// </summary>
        public static double NormAngle(double a)
        {
            a %= 360;
            if (a <= -180) a += 360;
            if (a > 180) a -= 360;
            if (Math.Abs(a) < 1e-9) a = 0;  // snap tiny values (and -0) to 0
            return a;
        }
        public static double Deg(double rad) => rad * 180 / Math.PI;
        public static double Rad(double deg) => deg * Math.PI / 180;
        public static Matrix Rotation(double deg)
        {
            var m = Matrix.Identity; m.Rotate(deg); return m;
        }

        /// Rotation angle of an object after applying m, derived from its local y axis.
        public static double AngleAfter(double rot, Matrix m)
        {
            // The local y axis of an object rotated by rot is (-sin a, cos a). atan2(-x, y)
            // reverses that, so rot 0 maps to 0. Applying a 30° rotation turns (0,1) into
            // (-0.5,0.866), which reads back as 30.
            double a = Rad(rot);
            var v = m.Transform(new System.Windows.Vector(-Math.Sin(a), Math.Cos(a)));
            // A transform that collapses the axis leaves the rotation unchanged.
            if (v.Length < 1e-12) return rot;
            return NormAngle(Deg(Math.Atan2(-v.X, v.Y)));
        }

        public static VObject Apply(VObject o, Matrix m)
        {
            if (o is VPath path)
            {
                // Path anchors are already in world coordinates, so they are transformed in place.
                foreach (var sub in path.Subs) foreach (var p in sub.Pts) p.Transform(m);
                path.Rot = AngleAfter(path.Rot, m);
                // stroke width is left as-is
                return path;
            }
            if (o is VGroup g)
            {
                // Each result is stored back because a child shape may come back as a new VPath.
                for (int i = 0; i < g.Children.Count; i++) g.Children[i] = Apply(g.Children[i], m);
                g.Rot = AngleAfter(g.Rot, m);
                return g;
            }
            var shape = (VShape)o;
            // Frame has unit scale, so the lengths of nm's x and y axes are exactly how much m
            // scales the shape along its own axes. Scaling a Rot 0 shape by (2,3) gives lx 2 and
            // ly 3, doubling W and tripling H.
            var nm = shape.Frame() * m;
            double lx = Math.Sqrt(nm.M11 * nm.M11 + nm.M12 * nm.M12);
            double ly = Math.Sqrt(nm.M21 * nm.M21 + nm.M22 * nm.M22);
            double dot = nm.M11 * nm.M21 + nm.M12 * nm.M22;
            // Rigid means both axes are nonzero and perpendicular, with cosine below 1e-6. Any
            // other case, such as shear, cannot be kept parametric, so the shape is replaced by a
            // transformed path. Text and images stay parametric anyway, and callers must keep the
            // returned object.
            bool rigid = lx > 1e-12 && ly > 1e-12 && Math.Abs(dot) / (lx * ly) < 1e-6;
            if (!rigid && !(shape is VText) && !(shape is VImage)) return Apply(shape.ToPath(), m);

            double det = nm.M11 * nm.M22 - nm.M12 * nm.M21;
            if (ly > 1e-12)
            {
                double nx = nm.M21 / ly, ny = nm.M22 / ly;
                // Rotation is read from the y axis because Flip mirrors only x, so that axis is
                // unaffected by flipping.
                shape.Rot = NormAngle(Deg(Math.Atan2(-nx, ny)));
            }
            // Flip is set from the sign of the determinant, not toggled, because nm already
            // includes the previous flip.
            shape.Flip = det < 0;
            // The local origin maps to the matrix offset, which becomes the new center.
            shape.Cx = nm.OffsetX; shape.Cy = nm.OffsetY;
            shape.ScaleLocal(Math.Max(lx, 1e-9), Math.Max(ly, 1e-9));
            return shape;
        }

        public static Rect Union(Rect a, Rect b)
        {
            // An empty rect acts as the identity, so unions can start from Rect.Empty.
            if (a.IsEmpty) return b;
            if (b.IsEmpty) return a;
            a.Union(b);
            return a;
        }
        public static Rect BoundsOf(IEnumerable<Point> pts)
        {
            // Returns Rect.Empty for no points.
            var r = Rect.Empty;
            foreach (var p in pts) r.Union(p);
            return r;
        }
        public static Rect TransformRect(Rect r, Matrix m)
        {
            // Bounds of the four transformed corners. Under rotation this is larger than the
            // rotated rect itself.
            var pts = new[] { m.Transform(r.TopLeft), m.Transform(r.TopRight), m.Transform(r.BottomRight), m.Transform(r.BottomLeft) };
            return BoundsOf(pts);
        }

        /// World geometry of an object (for hit-testing & bounds).
        public static Geometry WorldGeometry(VObject o)
        {
            // Subpaths are already in world coordinates, so the path needs no extra transform.
            if (o is VPath p) return PathOps.Build(p.Subs, p.Rule);
            if (o is VGroup g)
            {
                var gg = new GeometryGroup();
                // Hidden children add no geometry; an all-hidden group yields an empty
                // GeometryGroup.
                foreach (var c in g.Children) if (!c.Hidden) gg.Children.Add(WorldGeometry(c));
                gg.Freeze(); return gg;
            }
            var shape = (VShape)o;
            // LocalGeometry returns frozen geometry, so it is cloned to allow setting Transform.
            var geom = shape.LocalGeometry().Clone();
            // inner transforms (text stretch) must be composed, not replaced
            var m = shape.Frame();
            // WPF Matrix A*B applies A first, so the stretch acts before the frame. With Stretch 2
            // and a frame translating by (100,0), local x 10 becomes 20, then 120.
            if (geom.Transform != null && !geom.Transform.Value.IsIdentity) m = geom.Transform.Value * m;
            geom.Transform = new MatrixTransform(m);
            geom.Freeze();
            return geom;
        }

        /// World geometry used for hit-testing.
        public static Geometry ShapeGeometry(VObject o) => WorldGeometry(o);

        /// Axis-aligned bounds in a frame rotated by `angle` degrees (0 = canvas aligned).
        /// Rotated frames keep handles glued to the object when it's been rotated itself.
        public static Rect BoundsIn(VObject o, double angle)
        {
            // Rotating by -angle measures bounds in a frame turned by angle.
            var back = Rotation(-angle);
            if (o is VGroup g)
            {
                var r = Rect.Empty;
                // Hidden children are skipped, so a group with only hidden children has empty
                // bounds.
                foreach (var c in g.Children) if (!c.Hidden) r = Union(r, BoundsIn(c, angle));
                return r;
            }
            if (o is VShape s)
            {
                // for these the local box gives the bounds directly, no geometry needed
                if (s is VText || s is VImage || (s is VRect rr && rr.R <= 0) ||
                    Math.Abs(NormAngle(s.Rot - angle)) < 1e-6 ||
                    Math.Abs(Math.Abs(NormAngle(s.Rot - angle)) - 180) < 1e-6)
                    return TransformRect(s.LocalBox, s.Frame() * back);
            }
            // An anchor-less path has no extent.
            if (o is VPath path && path.AnchorCount == 0) return Rect.Empty;
            // a lone point gets zero-size bounds at its position
            if (o is VPath sp && sp.AnchorCount == 1)
            {
                // A single anchor has no geometry width, so its bounds are built directly from the
                // point.
                var p = back.Transform(sp.Subs[0].Pts[0].P);
                return new Rect(p, p);
            }

            // Fallback: the world geometry with its own transform composed before the back
            // rotation.
            var geom = WorldGeometry(o).Clone();
            var m = geom.Transform != null ? geom.Transform.Value : Matrix.Identity;
            geom.Transform = new MatrixTransform(m * back);
            return geom.Bounds;
        }
        public static Rect Bounds(VObject o) => BoundsIn(o, 0);
        public static Rect Bounds(IEnumerable<VObject> objs)
        {
            var r = Rect.Empty;
            // Starts from Rect.Empty, so an empty sequence gives Rect.Empty.
            foreach (var o in objs) r = Union(r, Bounds(o));
            return r;
        }

        // number formatting for SVG and labels
        public static string F(double v) => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        public static double P(string s, double def)
        {
            double v;
            // Trims and parses with invariant culture and float styles, returning def on null or
            // failure. "1e3" gives 1000, and "1,5" gives def.
            return s != null && double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }

    public static class ColorUtil
    {
        /// <summary>
        /// Scales RGB toward black and keeps alpha: t 0 leaves the color, t 1 gives black. The
        /// casts truncate, so R 200 with t 0.25 gives 150.
        /// </summary>
        public static System.Windows.Media.Color Darken(System.Windows.Media.Color c, double t) =>
            System.Windows.Media.Color.FromArgb(c.A, (byte)(c.R * (1 - t)), (byte)(c.G * (1 - t)), (byte)(c.B * (1 - t)));
        /// <summary>
        /// Drops alpha and writes uppercase hex, such as "#FF8000".
        /// </summary>
        public static string Hex6(System.Windows.Media.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
