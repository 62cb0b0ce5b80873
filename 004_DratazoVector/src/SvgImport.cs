/*
 * Reads SVG markup into the editor's vector objects. Parse loads the XML, records every id and the
 * view box, then walks the tree depth first through Children and Element, giving each element a
 * style dictionary cascaded by StyleOf and a transform matrix built from ParseTransform. Element
 * builds one VObject per drawable element, sets its paint through ApplyStyle, PaintFrom and
 * Gradient, and hands leaf shapes and their matrix to Geo.Apply, so groups hold children that are
 * already positioned. Gradients in user space are recorded while paint is parsed and refitted to
 * their object's bounds before the transform is applied. LoadDoc wraps the result in a document
 * with one artboard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace Dratazo.Vector
{
    public class SvgImport
    {
        /// <summary>
        /// Attributes in the SVG namespace are treated like unprefixed ones when styles are read;
        /// other namespaces are ignored.
        /// </summary>
        static readonly XNamespace SvgNs = "http://www.w3.org/2000/svg";
        /// <summary>
        /// Properties a child copies from its parent's resolved style; anything not listed, such as
        /// opacity or display, applies only to the element that sets it.
        /// </summary>
        static readonly string[] Inherited = {
            "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin",
            "stroke-dasharray", "fill-opacity", "stroke-opacity", "fill-rule", "font-family",
            "font-size", "font-weight", "font-style", "text-anchor", "visibility"
        };

        /// <summary>
        /// Maps id to the first element carrying it, so later duplicates never replace an entry;
        /// filled once in Parse before any element is converted.
        /// </summary>
        readonly Dictionary<string, XElement> _ids = new Dictionary<string, XElement>();
        /// <summary>
        /// use elements currently being expanded; a use met again while still in this set returns
        /// null, which stops endless recursion through reference loops.
        /// </summary>
        readonly HashSet<XElement> _expanding = new HashSet<XElement>();
        /// <summary>
        /// Stays empty when neither a usable viewBox nor a positive width and height is found.
        /// </summary>
        public Rect ViewBox = Rect.Empty;
        public readonly List<VObject> Items = new List<VObject>();

        /// <summary>
        /// The artboard comes from the view box, then from the bounds of all imported items, and
        /// finally from a 1080 by 1080 square at the origin when both are empty or zero width.
        /// </summary>
        public static VDoc LoadDoc(string path)
        {
            var svg = Parse(File.ReadAllText(path));
            var d = new VDoc();
            var vb = svg.ViewBox.IsEmpty ? Geo.Bounds(svg.Items) : svg.ViewBox;
            if (vb.IsEmpty || vb.Width <= 0) vb = new Rect(0, 0, 1080, 1080);
            d.Boards.Add(new Artboard { Name = Path.GetFileNameWithoutExtension(path), X = vb.X, Y = vb.Y, W = vb.Width, H = vb.Height });
            d.Items.AddRange(svg.Items);
            return d;
        }

        /// <summary>
        /// DTDs are ignored and no resolver is set, so external entities and documents are not
        /// fetched while loading. Throws InvalidDataException when the root element is not named
        /// svg, whatever its namespace.
        /// </summary>
        public static SvgImport Parse(string text)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            XDocument doc;
            using (var r = XmlReader.Create(new StringReader(text), settings)) doc = XDocument.Load(r);
            var svg = new SvgImport();
            var root = doc.Root;
            if (root == null || root.Name.LocalName != "svg") throw new InvalidDataException("This file is not an SVG image.");
            // Every id is indexed before conversion starts, so a use or url() can point to an
            // element that appears later in the file, including ones inside defs.
            foreach (var el in root.DescendantsAndSelf())
            {
                var id = (string)el.Attribute("id");
                if (!string.IsNullOrEmpty(id) && !svg._ids.ContainsKey(id)) svg._ids[id] = el;
            }
            var vbAttr = (string)root.Attribute("viewBox");
            double w = Len((string)root.Attribute("width"), 0), h = Len((string)root.Attribute("height"), 0);
            Matrix m0 = Matrix.Identity;
            if (!string.IsNullOrEmpty(vbAttr))
            {
                // viewBox holds four numbers: min-x, min-y, width and height; a box with zero or
                // negative size is ignored, and width and height are not used as a fallback in
                // that case.
                var tk = new PathOps.Tok(vbAttr);
                double x = tk.Num(), y = tk.Num(), vw = tk.Num(), vh = tk.Num();
                if (vw > 0 && vh > 0) svg.ViewBox = new Rect(x, y, vw, vh);
            }
            else if (w > 0 && h > 0) svg.ViewBox = new Rect(0, 0, w, h);
            // The root style starts with a black fill, matching the SVG default, so shapes that
            // never set fill are still painted.
            var style0 = new Dictionary<string, string>();
            style0["fill"] = "black";
            svg.Children(root, m0, style0, svg.Items);
            return svg;
        }

        /// <summary>
        /// Converts a length to user units at 96 per inch. Example: "10mm" gives 10 * 96 / 25.4,
        /// about 37.8. Percentages return the default because there is no reference size, and any
        /// other suffix such as px or em leaves the number unchanged.
        /// </summary>
        static double Len(string s, double def)
        {
            if (string.IsNullOrEmpty(s)) return def;
            s = s.Trim();
            if (s.EndsWith("%")) return def;
            // Takes only the leading number; the rest of the string is read as the unit. Strings
            // that do not start with a number return the default.
            var m = Regex.Match(s, @"^[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?");
            if (!m.Success) return def;
            double v = double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            string u = s.Substring(m.Length).Trim();
            switch (u)
            {
                case "pt": return v * 96.0 / 72.0;
                case "pc": return v * 16.0;
                case "mm": return v * 96.0 / 25.4;
                case "cm": return v * 96.0 / 2.54;
                case "in": return v * 96.0;
                default: return v;
            }
        }

        void Children(XElement parent, Matrix ctm, Dictionary<string, string> style, List<VObject> into)
        {
            // Elements for which Element returns null (skipped, empty or invalid) are dropped, so
            // output order follows document order without gaps.
            foreach (var el in parent.Elements())
            {
                var o = Element(el, ctm, style);
                if (o != null) into.Add(o);
            }
        }

        /// <summary>
        /// Later sources win: inherited parent values first, then presentation attributes, then
        /// declarations in the style attribute. Example: fill="red" style="fill:blue" resolves to
        /// blue.
        /// </summary>
        Dictionary<string, string> StyleOf(XElement e, Dictionary<string, string> parent)
        {
            var st = new Dictionary<string, string>();
            foreach (var k in Inherited) if (parent.ContainsKey(k)) st[k] = parent[k];
            foreach (var a in e.Attributes())
            {
                var n = a.Name.LocalName;
                // Every attribute is copied, not only style properties, so keys like x, id or d
                // also land in the dictionary; only names from Inherited reach children.
                if (a.Name.Namespace == XNamespace.None || a.Name.Namespace == SvgNs) st[n] = a.Value.Trim();
            }
            var css = (string)e.Attribute("style");
            if (!string.IsNullOrEmpty(css))
                foreach (var d in css.Split(';'))
                {
                    int i = d.IndexOf(':');
                    // A declaration without a colon, or with the colon at position 0, is skipped.
                    if (i > 0) st[d.Substring(0, i).Trim()] = d.Substring(i + 1).Trim();
                }
            return st;
        }

        /// <summary>
        /// Treats "inherit" as absent and returns the default instead of looking up the parent
        /// value.
        /// </summary>
        static string Get(Dictionary<string, string> s, string k, string def)
        {
            string v;
            return s.TryGetValue(k, out v) && v != "inherit" ? v : def;
        }

        /// <summary>
        /// Returns null for anything that should not appear in the output. The transform is
        /// combined as local * parent, which in WPF's row-vector order applies the element's own
        /// transform first and then its ancestors'.
        /// </summary>
        VObject Element(XElement e, Matrix parentCtm, Dictionary<string, string> parentStyle)
        {
            string name = e.Name.LocalName;
            // Definition and metadata elements draw nothing directly; their content is still
            // reachable through _ids for use and url() references.
            if (name == "defs" || name == "title" || name == "desc" || name == "metadata" || name == "linearGradient" ||
                name == "radialGradient" || name == "style" || name == "clipPath" || name == "mask" || name == "symbol" ||
                name == "pattern" || name == "filter" || name == "marker") return null;
            var st = StyleOf(e, parentStyle);
            var ctm = ParseTransform((string)e.Attribute("transform")) * parentCtm;

            VObject o = null;
            switch (name)
            {
                // Groups keep identity transforms: the matrix is pushed into the children, which
                // are converted fully before the group is returned. An empty group is discarded.
                case "g": case "a": case "switch":
                {
                    var g = new VGroup();
                    Children(e, ctm, st, g.Children);
                    if (g.Children.Count == 0) return null;
                    o = g; break;
                }
                case "svg":
                {
                    // A nested svg only shifts its content by x and y; its own viewBox and width
                    // and height are not applied.
                    var m = Matrix.Identity;
                    m.Translate(Len((string)e.Attribute("x"), 0), Len((string)e.Attribute("y"), 0));
                    var g = new VGroup();
                    Children(e, m * ctm, st, g.Children);
                    if (g.Children.Count == 0) return null;
                    o = g;
                    break;
                }
                case "use":
                {
                    var href = Href(e);
                    XElement target;
                    // Rejects missing, unknown or self references and a use that is already being
                    // expanded higher up the call chain.
                    if (href == null || !_ids.TryGetValue(href, out target) || target == e || !_expanding.Add(e)) return null;
                    // The finally block takes the use out of _expanding even when conversion
                    // throws, so a sibling use of the same element can still expand.
                    try
                    {
                        var m = Matrix.Identity;
                        m.Translate(Len((string)e.Attribute("x"), 0), Len((string)e.Attribute("y"), 0));
                        // A symbol is skipped when met directly, so here its children are
                        // converted into a new group, using the use's style as their parent style.
                        if (target.Name.LocalName == "symbol")
                        {
                            var g = new VGroup();
                            Children(target, m * ctm, st, g.Children);
                            o = g.Children.Count > 0 ? (VObject)g : null;
                        }
                        else o = Element(target, m * ctm, st);
                    }
                    finally { _expanding.Remove(e); }
                    if (o == null) return null;
                    break;
                }
                case "path":
                {
                    // A path whose data yields no subpaths is dropped.
                    var v = new VPath { Subs = PathOps.ParseSvgData((string)e.Attribute("d")) };
                    if (v.Subs.Count == 0) return null;
                    o = v; break;
                }
                case "rect":
                {
                    double x = Len((string)e.Attribute("x"), 0), y = Len((string)e.Attribute("y"), 0);
                    double rw = Len((string)e.Attribute("width"), 0), rh = Len((string)e.Attribute("height"), 0);
                    if (rw <= 0 || rh <= 0) return null;
                    // Negative means unset: rx falls back to ry, then to 0. Only this single
                    // radius is kept, so a different ry is lost.
                    double rx = Len((string)e.Attribute("rx"), -1), ry = Len((string)e.Attribute("ry"), -1);
                    if (rx < 0) rx = ry;
                    if (rx < 0) rx = 0;
                    var r = new VRect { Radius = rx };
                    r.SetBox(new Rect(x, y, rw, rh));
                    o = r; break;
                }
                case "circle":
                {
                    double r = Len((string)e.Attribute("r"), 0);
                    if (r <= 0) return null;
                    var c = new VEllipse();
                    // Stored as a bounding box: cx=50 cy=40 r=10 becomes the rectangle (40, 30,
                    // 20, 20).
                    c.SetBox(new Rect(Len((string)e.Attribute("cx"), 0) - r, Len((string)e.Attribute("cy"), 0) - r, 2 * r, 2 * r));
                    o = c; break;
                }
                case "ellipse":
                {
                    double rx = Len((string)e.Attribute("rx"), 0), ry = Len((string)e.Attribute("ry"), 0);
                    if (rx <= 0 || ry <= 0) return null;
                    var el = new VEllipse();
                    el.SetBox(new Rect(Len((string)e.Attribute("cx"), 0) - rx, Len((string)e.Attribute("cy"), 0) - ry, 2 * rx, 2 * ry));
                    o = el; break;
                }
                case "line":
                {
                    var ln = new VPath();
                    var sp = new SubPath();
                    // A line becomes an open two-point path, with each missing coordinate read as
                    // 0.
                    sp.Pts.Add(new Anchor(new Point(Len((string)e.Attribute("x1"), 0), Len((string)e.Attribute("y1"), 0))));
                    sp.Pts.Add(new Anchor(new Point(Len((string)e.Attribute("x2"), 0), Len((string)e.Attribute("y2"), 0))));
                    ln.Subs.Add(sp);
                    o = ln; break;
                }
                case "polyline": case "polygon":
                {
                    // Reads coordinate pairs until the input runs out or the tokenizer reports a
                    // failure, so a trailing odd number ends the list.
                    var tk = new PathOps.Tok((string)e.Attribute("points"));
                    var sp = new SubPath { Closed = (name == "polygon") };
                    while (tk.HasNumber())
                    {
                        var p = tk.PointArg();
                        if (tk.Failed) break;
                        sp.Pts.Add(new Anchor(p));
                    }
                    // Fewer than two points would draw nothing, so the element is dropped.
                    if (sp.Pts.Count < 2) return null;
                    var v = new VPath();
                    v.Subs.Add(sp);
                    var kind = (string)e.Attribute("data-kind");
                    // data-kind labels the path Star or Polygon; the shape is still imported as a
                    // plain path.
                    v.Name = kind == "star" ? "Star" : (kind == "polygon" ? "Polygon" : null);
                    o = v; break;
                }
                case "text":
                    o = Text(e, st);
                    if (o == null) return null;
                    break;
                case "image":
                {
                    // Accepts plain href first, then xlink:href.
                    var href = (string)e.Attribute("href");
                    if (href == null)
                    {
                        var hx = e.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink"));
                        if (hx != null) href = hx.Value;
                    }
                    // Only embedded data URIs are imported. Everything after the first comma is
                    // decoded as base64, and a decoding failure drops the image.
                    if (href == null || !href.StartsWith("data:")) return null;
                    int comma = href.IndexOf(',');
                    if (comma < 0) return null;
                    var im = new VImage();
                    try { im.Data = Convert.FromBase64String(href.Substring(comma + 1).Trim()); }
                    catch { return null; }
                    double iw = Len((string)e.Attribute("width"), 0), ih = Len((string)e.Attribute("height"), 0);
                    // Without a positive width and height, the decoded bitmap's pixel size is
                    // used, when VImage exposes a bitmap.
                    if (iw <= 0 || ih <= 0) { if (im.Bitmap != null) { iw = im.Bitmap.PixelWidth; ih = im.Bitmap.PixelHeight; } }
                    if (iw <= 0 || ih <= 0) return null;
                    im.SetBox(new Rect(Len((string)e.Attribute("x"), 0), Len((string)e.Attribute("y"), 0), iw, ih));
                    o = im; break;
                }
                default: return null;
            }

            // A use keeps the style and transform that its target already applied once, and
            // applying them here would double them. Its own name, opacity and display still apply.
            if (name != "use" && !(o is VGroup)) ApplyStyle(o, st);
            // Name priority: data-name, then any attribute whose local name is label, in any
            // namespace, then id. A use never takes its own id, so it keeps the name it got from
            // its target.
            var dn = (string)e.Attribute("data-name");
            if (string.IsNullOrEmpty(dn))
            {
                XAttribute lab = null;
                foreach (var a in e.Attributes()) if (a.Name.LocalName == "label") lab = a;
                if (lab != null) dn = lab.Value;
            }
            if (string.IsNullOrEmpty(dn) && name != "use") dn = (string)e.Attribute("id");
            if (!string.IsNullOrEmpty(dn)) o.Name = dn;
            // Clamped to 0..1. A use multiplies its target's opacity by its own; every other
            // object has its opacity replaced, since opacity is not inherited.
            o.Opacity = (name == "use" ? o.Opacity : 1) * Math.Max(0, Math.Min(1, Geo.P(Get(st, "opacity", "1"), 1)));
            // display:none is read only from the element itself, while visibility can be
            // inherited. Either marks the object hidden instead of dropping it.
            if (Get(st, "display", "") == "none" || Get(st, "visibility", "") == "hidden") o.Hidden = true;
            if ((string)e.Attribute("data-locked") == "1") o.Locked = true;
            // Leaf objects only: groups were positioned through their children, and a use result
            // has already been transformed once.
            if (name != "use" && !(o is VGroup))
            {
                // Must run before Geo.Apply, while the bounds are still in the same user space as
                // the gradient's coordinates.
                FixUserSpaceGradients(o);
                if (!ctm.IsIdentity)
                {
                    // Stroke width scales by the square root of the area factor, so uniform
                    // scale(3) gives 3 and scale(2,8) gives sqrt(16) = 4.
                    ScaleStrokes(o, Math.Sqrt(Math.Abs(ctm.Determinant)));
                    o = Geo.Apply(o, ctm);
                }
            }
            return o;
        }

        /// <summary>
        /// Scales the stroke width and every dash length by the same factor; groups are skipped and
        /// a factor within 1e-9 of 1 changes nothing.
        /// </summary>
        static void ScaleStrokes(VObject o, double s)
        {
            if (o is VGroup || Math.Abs(s - 1) < 1e-9) return;
            o.Stroke.Width *= s;
            if (o.Stroke.Dash != null)
                for (int i = 0; i < o.Stroke.Dash.Length; i++) o.Stroke.Dash[i] *= s;
        }

        /// <summary>
        /// Returns the id part of a local fragment reference such as "#a", and null for anything
        /// else, including external links.
        /// </summary>
        string Href(XElement e)
        {
            var v = (string)e.Attribute("href");
            if (v == null)
            {
                var hx = e.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink"));
                if (hx != null) v = hx.Value;
            }
            return v != null && v.StartsWith("#") ? v.Substring(1) : null;
        }

        // Simple text with no wrapping: multi-line content becomes explicit lines.
        VObject Text(XElement e, Dictionary<string, string> st)
        {
            // x and y start from the text element; the first tspan can replace them only if it
            // comes before any visible text.
            var lines = new List<string>();
            double x = Len((string)e.Attribute("x"), 0), y = Len((string)e.Attribute("y"), 0);
            bool preserve = false;
            // xml:space="preserve" is detected by local name, so its namespace is not checked.
            foreach (var a in e.Attributes()) if (a.Name.LocalName == "space" && a.Value == "preserve") preserve = true;
            bool pending = false;
            var cur = new StringBuilder();
            foreach (var node in e.Nodes())
            {
                var t = node as XText;
                if (t != null)
                {
                    // Whitespace-only nodes before the first visible text are ignored; later ones
                    // become one space, or stay as written when space is preserved.
                    if (t.Value.Trim().Length > 0) { cur.Append(t.Value); pending = true; }
                    else if (pending) cur.Append(preserve ? t.Value : " ");
                    continue;
                }
                var sp = node as XElement;
                if (sp == null || sp.Name.LocalName != "tspan") continue;
                double dy = Len(FirstNum((string)sp.Attribute("dy")), 0);
                // A tspan with its own y, or with a nonzero first dy, begins a new line; its x is
                // ignored once text has started.
                bool newLine = sp.Attribute("y") != null || dy != 0;
                if (!pending)
                {
                    if (sp.Attribute("x") != null) x = Len(FirstNum((string)sp.Attribute("x")), x);
                    if (sp.Attribute("y") != null) y = Len(FirstNum((string)sp.Attribute("y")), y);
                    else y += dy;
                }
                else if (newLine) { lines.Add(cur.ToString()); cur.Length = 0; }
                // Appends the tspan's full text, including nested elements, with no spacing added
                // between tspans.
                cur.Append(sp.Value);
                pending = true;
            }
            lines.Add(cur.ToString());
            // Without preserve, runs of whitespace, newlines included, collapse to one space and
            // are trimmed. With preserve, newlines are removed and other whitespace is kept.
            for (int i = 0; i < lines.Count; i++) lines[i] = preserve ? lines[i].Replace("\n", "") : Regex.Replace(lines[i], @"\s+", " ").Trim();
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
            // Text that is empty after cleanup produces no object.
            if (lines.Count == 0) return null;

            var t2 = new VText();
            t2.Text = string.Join("\n", lines.ToArray());
            var fam = Get(st, "font-family", "Segoe UI");
            // Uses the first family in the list, without quotes; the generic names sans-serif,
            // serif and monospace map to installed fonts.
            t2.Font = fam.Split(',')[0].Trim().Trim('\'', '"');
            if (t2.Font.Length == 0 || t2.Font == "sans-serif") t2.Font = "Segoe UI";
            else if (t2.Font == "serif") t2.Font = "Georgia";
            else if (t2.Font == "monospace") t2.Font = "Consolas";
            t2.Size = Len(Get(st, "font-size", "16"), 16);
            var fw = Get(st, "font-weight", "normal");
            // Numeric weights of 600 and above count as bold, so 700 is bold and 500 is not;
            // lighter and bolder are only matched by keyword.
            t2.Bold = fw == "bold" || fw == "bolder" || Geo.P(fw, 400) >= 600;
            t2.Italic = Get(st, "font-style", "normal") == "italic" || Get(st, "font-style", "normal") == "oblique";
            var anchor = Get(st, "text-anchor", "start");
            t2.Align = anchor == "middle" ? TextAlignment.Center : (anchor == "end" ? TextAlignment.Right : TextAlignment.Left);
            // Layout runs first because the placement below reads LayoutWidth, W, H and Baseline.
            t2.Relayout(false);
            // The anchor x marks the start, centre or end of the line box. Example: middle anchor,
            // x=100 and LayoutWidth 40 give a left edge of 80.
            double bx = t2.Align == TextAlignment.Center ? x - t2.LayoutWidth / 2 : (t2.Align == TextAlignment.Right ? x - t2.LayoutWidth : x);
            t2.Cx = bx + t2.W / 2;
            // SVG y is the baseline, so the centre is moved from the baseline to the middle of the
            // box.
            t2.Cy = y - t2.Baseline + t2.H / 2;
            return t2;
        }

        /// <summary>
        /// Returns the first entry of a space or comma separated list, such as the first value of a
        /// multi-value dy, or null when there is none.
        /// </summary>
        static string FirstNum(string s)
        {
            if (s == null) return null;
            var parts = s.Trim().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[0] : null;
        }

        void ApplyStyle(VObject o, Dictionary<string, string> st)
        {
            // Defaults follow SVG: black fill, no stroke, width 1, butt caps, miter joins. Fill
            // and stroke opacity are folded into their colors.
            double fo = Geo.P(Get(st, "fill-opacity", "1"), 1);
            double so = Geo.P(Get(st, "stroke-opacity", "1"), 1);
            o.Fill = PaintFrom(Get(st, "fill", "black"), fo);
            // An image's pixels are its content, so any fill resolved for it is discarded.
            if (o is VImage) o.Fill = Paint.None();
            var stroke = PaintFrom(Get(st, "stroke", "none"), so);
            // A fresh StrokeStyle replaces any earlier stroke, and width is set only when the
            // stroke is on.
            o.Stroke = new StrokeStyle();
            if (!stroke.IsNone) { o.Stroke.On = true; o.Stroke.Color = stroke.MainColor; o.Stroke.Width = Len(Get(st, "stroke-width", "1"), 1); }
            var cap = Get(st, "stroke-linecap", "butt");
            o.Stroke.Cap = cap == "round" ? PenLineCap.Round : (cap == "square" ? PenLineCap.Square : PenLineCap.Flat);
            var join = Get(st, "stroke-linejoin", "miter");
            o.Stroke.Join = join == "round" ? PenLineJoin.Round : (join == "bevel" ? PenLineJoin.Bevel : PenLineJoin.Miter);
            var da = Get(st, "stroke-dasharray", "none");
            // Dash lengths are user units; they are scaled later with the stroke width when the
            // object has a transform.
            if (da != "none" && da.Length > 0)
            {
                var tk = new PathOps.Tok(da);
                var ds = new List<double>();
                while (tk.HasNumber())
                {
                    double n = tk.Num();
                    if (tk.Failed) break;
                    ds.Add(n);
                }
                if (ds.Count > 0) o.Stroke.Dash = ds.ToArray();
            }
            var vp = o as VPath;
            // Only paths use a fill rule, and evenodd is the only value that changes it.
            if (vp != null && Get(st, "fill-rule", "nonzero") == "evenodd") vp.Rule = FillRule.EvenOdd;
        }

        // userSpaceOnUse gradients (coords in image space) vs object-space ones map directly.
        readonly Dictionary<Paint, XElement> _userSpace = new Dictionary<Paint, XElement>();

        /// <summary>
        /// Turns user-space gradient coordinates into fractions of the object's bounds. Example:
        /// bounds from x=10 with width 100 and x1=10, x2=110 give 0 and 1. The linear angle is
        /// measured on those fractions, and gradientTransform is not applied here.
        /// </summary>
        void FixUserSpaceGradients(VObject o)
        {
            XElement ge;
            if (!_userSpace.TryGetValue(o.Fill, out ge)) return;
            var b = Geo.Bounds(o);
            // Skipped for shapes with no area, because the fractions would divide by zero.
            if (b.IsEmpty || b.Width <= 0 || b.Height <= 0) return;
            if (ge.Name.LocalName == "linearGradient")
            {
                double x1 = (Len(Attr(ge, "x1"), b.X) - b.X) / b.Width, y1 = (Len(Attr(ge, "y1"), b.Y) - b.Y) / b.Height;
                double x2 = (Len(Attr(ge, "x2"), b.Right) - b.X) / b.Width, y2 = (Len(Attr(ge, "y2"), b.Y) - b.Y) / b.Height;
                o.Fill.Angle = Geo.Deg(Math.Atan2(y2 - y1, x2 - x1));
            }
            else
            {
                o.Fill.Cx = (Len(Attr(ge, "cx"), b.X + b.Width / 2) - b.X) / b.Width;
                o.Fill.Cy = (Len(Attr(ge, "cy"), b.Y + b.Height / 2) - b.Y) / b.Height;
                // The radius is measured against the larger side of the bounds, so 50 on a 100 by
                // 40 box gives 0.5.
                o.Fill.R = Len(Attr(ge, "r"), Math.Max(b.Width, b.Height) / 2) / Math.Max(b.Width, b.Height);
            }
        }

        /// <summary>
        /// Follows the href chain of gradient templates, up to ten hops, and returns the first
        /// value found, so a gradient inherits x1, gradientUnits and similar attributes from the
        /// gradient it references.
        /// </summary>
        string Attr(XElement g, string n)
        {
            for (int depth = 0; g != null && depth < 10; depth++)
            {
                var v = (string)g.Attribute(n);
                if (v != null) return v;
                var href = Href(g);
                XElement t;
                g = href != null && _ids.TryGetValue(href, out t) ? t : null;
            }
            return null;
        }

        /// <summary>
        /// Reads a number or a percentage as a fraction: "25%" gives 0.25, "0.25" stays 0.25, and
        /// empty input gives the default.
        /// </summary>
        static double Frac(string s, double def)
        {
            if (string.IsNullOrEmpty(s)) return def;
            s = s.Trim();
            if (s.EndsWith("%")) return Geo.P(s.TrimEnd('%'), def * 100) / 100.0;
            return Geo.P(s, def);
        }

        Paint PaintFrom(string v, double opacity)
        {
            // none, transparent, empty and null all mean no paint.
            v = (v ?? "none").Trim();
            if (v == "none" || v == "transparent" || v.Length == 0) return Paint.None();

            if (v.StartsWith("url("))
            {
                // For url(#id), the id is cut out of the parentheses and stripped of quotes and #.
                // An unknown id falls back to the color written after the closing parenthesis, if
                // any.
                int close = v.IndexOf(')');
                var id = v.Substring(4, (close < 0 ? v.Length : close) - 4).Trim().Trim('\'', '"').TrimStart('#');
                XElement ge;
                if (_ids.TryGetValue(id, out ge)) return Gradient(ge, opacity);
                string fb = close >= 0 ? v.Substring(close + 1).Trim() : "";
                return fb.Length > 0 ? PaintFrom(fb, opacity) : Paint.None();
            }
            var c = ParseColor(v);
            if (c == null) return Paint.None();
            var col = c.Value;
            // Opacity scales the color's own alpha, so an 80-alpha color at opacity 0.5 ends up at
            // alpha 40.
            col.A = (byte)Math.Round(col.A * Math.Max(0, Math.Min(1, opacity)));
            return Paint.Solid(col);
        }

        /// <summary>
        /// Returns no paint for references to anything but a linear or radial gradient.
        /// </summary>
        Paint Gradient(XElement ge, double opacity)
        {
            string ln = ge.Name.LocalName;
            if (ln != "linearGradient" && ln != "radialGradient") return Paint.None();
            var p = new Paint { Kind = ln == "linearGradient" ? PaintKind.Linear : PaintKind.Radial };
            XElement g = ge;
            // Stops come from the first gradient along the href chain, up to ten hops, that has
            // any stop child of its own.
            for (int depth = 0; depth < 10 && g != null; depth++)
            {
                bool hasStop = false;
                foreach (var n in g.Elements()) if (n.Name.LocalName == "stop") { hasStop = true; break; }
                if (hasStop) break;
                var href = Href(g);
                XElement t;
                g = href != null && _ids.TryGetValue(href, out t) ? t : null;
            }
            if (g != null)
            {
                foreach (var s in g.Elements())
                {
                    if (s.Name.LocalName != "stop") continue;
                    // Each stop reads its own attributes and style with an empty parent, so
                    // stop-color and stop-opacity are never inherited.
                    var st = StyleOf(s, new Dictionary<string, string>());
                    var c = ParseColor(Get(st, "stop-color", "black")) ?? Colors.Black;
                    double so = Geo.P(Get(st, "stop-opacity", "1"), 1) * opacity;
                    c.A = (byte)Math.Round(c.A * Math.Max(0, Math.Min(1, so)));
                    // Offsets are clamped to 0..1 and kept in document order without sorting.
                    p.Stops.Add(new GradStop(Math.Max(0, Math.Min(1, Frac(Get(st, "offset", "0"), 0))), c));
                }
            }
            // Runs before Stops[0] is read so a gradient without stops still has a first color.
            p.EnsureStops();
            p.Color = p.Stops[0].Color;
            bool userSpace = Attr(ge, "gradientUnits") == "userSpaceOnUse";
            if (p.Kind == PaintKind.Linear)
            {
                // Defaults follow SVG: a left-to-right line from (0,0) to (1,0). Only the
                // direction survives: the transformed end points become an angle, so (0,0) to
                // (0,1) gives 90 degrees.
                double x1 = Frac(Attr(ge, "x1"), 0), y1 = Frac(Attr(ge, "y1"), 0), x2 = Frac(Attr(ge, "x2"), 1), y2 = Frac(Attr(ge, "y2"), 0);
                var m = ParseTransform(Attr(ge, "gradientTransform"));
                Point p1 = m.Transform(new Point(x1, y1)), p2 = m.Transform(new Point(x2, y2));
                p.Angle = Geo.Deg(Math.Atan2(p2.Y - p1.Y, p2.X - p1.X));
            }
            else
            {
                // The radial centre and radius default to the middle and half the box; fx, fy and
                // gradientTransform are not read.
                p.Cx = Frac(Attr(ge, "cx"), 0.5); p.Cy = Frac(Attr(ge, "cy"), 0.5); p.R = Frac(Attr(ge, "r"), 0.5);
            }
            // Refitted later in FixUserSpaceGradients, when the painted object's bounds are known.
            if (userSpace) _userSpace[p] = ge;
            return p;
        }

        /// <summary>
        /// Returns null for unparsable input. currentColor is read as black, because the color
        /// property is not tracked.
        /// </summary>
        public static Color? ParseColor(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            v = v.Trim();
            if (v == "currentColor") return Colors.Black;
            try
            {
                if (v.StartsWith("#"))
                {
                    var h = v.Substring(1);
                    // Short forms double each digit: "#f80" becomes "ff8800", and four digits add
                    // alpha the same way.
                    if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
                    if (h.Length == 4) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2] + h[3] + h[3];
                    if (h.Length == 6) return Color.FromRgb(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
                    // Eight digits are RRGGBBAA, so alpha is read from the last pair.
                    if (h.Length == 8) return Color.FromArgb(Convert.ToByte(h.Substring(6, 2), 16), Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
                    return null;
                }
                if (v.StartsWith("rgb"))
                {
                    int i = v.IndexOf('('), e = v.IndexOf(')');
                    // Splits on commas, spaces and slashes, so both rgb(1,2,3) and rgb(1 2 3 /
                    // 50%) give a fourth alpha part.
                    var parts = v.Substring(i + 1, (e < 0 ? v.Length : e) - i - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    Func<string, byte> ch = s => {
                        s = s.Trim();
                        // Channel percentages scale by 2.55, so 50% becomes 127.5 and rounds to
                        // 128; values are clamped to 0..255.
                        double n = s.EndsWith("%") ? Geo.P(s.TrimEnd('%'), 0) * 2.55 : Geo.P(s, 0);
                        return (byte)Math.Max(0, Math.Min(255, Math.Round(n)));
                    };
                    byte al = 255;
                    if (parts.Length > 3)
                    {
                        var a = parts[3].Trim();
                        double d = a.EndsWith("%") ? Geo.P(a.TrimEnd('%'), 100) / 100.0 : Geo.P(a, 1);
                        al = (byte)Math.Round(Math.Max(0, Math.Min(1, d)) * 255);
                    }
                    return Color.FromArgb(al, ch(parts[0]), ch(parts[1]), ch(parts[2]));
                }
                // Named colors and any other syntax go through the WPF ColorConverter; anything it
                // rejects throws and is caught below as null.
                return (Color)ColorConverter.ConvertFromString(v);
            }
            catch { return null; }
        }

        /// <summary>
        /// Functions are combined left to right as one * m, so in WPF's row-vector order the
        /// rightmost function acts on points first, as SVG requires. Functions with too few numbers
        /// are skipped, and an unknown name is never matched.
        /// </summary>
        public static Matrix ParseTransform(string s)
        {
            var m = Matrix.Identity;
            if (string.IsNullOrEmpty(s)) return m;
            foreach (Match mt in Regex.Matches(s, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
            {
                var tk = new PathOps.Tok(mt.Groups[2].Value);
                var a = new List<double>();
                while (tk.HasNumber())
                {
                    double n = tk.Num();
                    if (tk.Failed) break;
                    a.Add(n);
                }
                var one = Matrix.Identity;
                switch (mt.Groups[1].Value)
                {
                    // matrix(a,b,c,d,e,f) maps directly onto WPF's M11, M12, M21, M22, OffsetX,
                    // OffsetY.
                    case "matrix": if (a.Count >= 6) one = new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]); else continue; break;
                    case "translate": if (a.Count < 1) continue; one.Translate(a[0], a.Count > 1 ? a[1] : 0); break;
                    case "scale": if (a.Count < 1) continue; one.Scale(a[0], a.Count > 1 ? a[1] : a[0]); break;
                    // Angles are degrees; with three numbers the rotation turns about the given
                    // point.
                    case "rotate": if (a.Count >= 3) one.RotateAt(a[0], a[1], a[2]); else if (a.Count >= 1) one.Rotate(a[0]); else continue; break;
                    case "skewX": if (a.Count < 1) continue; one.Skew(a[0], 0); break;
                    case "skewY": if (a.Count < 1) continue; one.Skew(0, a[0]); break;
                }
                // Example: "translate(10,0) scale(2)" scales a point first, then shifts it, so
                // (1,0) maps to (12,0).
                m = one * m;
            }
            return m;
        }
    }
}
