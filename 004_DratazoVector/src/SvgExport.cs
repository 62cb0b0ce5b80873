/*
 * Turns a VDoc into SVG markup clipped to an artboard. ToSvg walks the top-level items through
 * WriteObj, which recurses into groups and writes one element per object into a body builder.
 * PaintAttr adds any gradient definitions to a separate defs builder and numbers them through a
 * shared counter. Once the walk is done, the header, the defs block and the body are put together
 * in that order. Save writes the result to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Vector
{
    /// <summary>
    /// Экспорт векторного документа в SVG (UTF-8, без BOM). Матрицы преобразований
    /// записываются в transform, градиенты — в defs.
    /// </summary>
    public static class SvgExport
    {
        public static void Save(VDoc doc, Artboard ab, string path)
        {
            File.WriteAllText(path, ToSvg(doc, ab), new UTF8Encoding(false));
        }

        public static string ToSvg(VDoc doc, Artboard ab)
        {
            var defs = new StringBuilder();
            var body = new StringBuilder();
            // The counter is a one-element array so that every recursive WriteObj and PaintAttr
            // call increments the same value; gradient ids therefore run cwg1, cwg2, … across the
            // whole document.
            var gid = new[] { 0 };
            // The objects are written before the header because defs is only filled as a side
            // effect of writing them.
            foreach (var o in doc.Items) WriteObj(o, body, defs, gid, "  ");
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" version=\"1.1\"");
            // The viewBox starts at the artboard origin and has the same size as width/height, so
            // one unit is one pixel; an 800×600 artboard at (100,50) gives viewBox "100 50 800
            // 600", and an object at x=100 lands on the left edge.
            sb.AppendFormat(" width=\"{0}\" height=\"{1}\" viewBox=\"{2} {3} {0} {1}\">\n",
                F(ab.W), F(ab.H), F(ab.X), F(ab.Y));
            sb.Append("  <!-- Made with Dratazo Vector -->\n");
            // The defs element is emitted only when at least one gradient was written.
            if (defs.Length > 0) sb.Append("  <defs>\n").Append(defs).Append("  </defs>\n");
            sb.Append(body);
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Every number is rounded to four decimals before Geo.F formats it, so 1.23456 becomes
        /// 1.2346.
        /// </summary>
        static string F(double v) { return Geo.F(Math.Round(v, 4)); }
        /// <summary>
        /// The ampersand is replaced first so the entities added by the later replacements are not
        /// escaped again; null becomes an empty string.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
        /// <summary>
        /// Writes the WPF matrix in SVG's a b c d e f order, which matches WPF's row-vector layout.
        /// </summary>
        static string Mat(Matrix m) { return "matrix(" + F(m.M11) + " " + F(m.M12) + " " + F(m.M21) + " " + F(m.M22) + " " + F(m.OffsetX) + " " + F(m.OffsetY) + ")"; }
        static string Col(Color c) { return ColorUtil.Hex6(c); }

        /// <summary>
        /// For gradient paints this appends a definition to defs and consumes an id, so each call
        /// adds a new gradient even for identical paints.
        /// </summary>
        static string PaintAttr(string name, Paint p, StringBuilder defs, int[] gid)
        {
            if (p == null || p.IsNone) return " " + name + "=\"none\"";
            if (p.Kind == PaintKind.Solid)
            {
                var a = " " + name + "=\"" + Col(p.Color) + "\"";
                // Opacity is only written for translucent colours; alpha 128 gives 128/255 ≈
                // 0.502.
                if (p.Color.A < 255) a += " " + name + "-opacity=\"" + F(p.Color.A / 255.0) + "\"";
                return a;
            }
            var id = "cwg" + (++gid[0]);
            if (p.Kind == PaintKind.Linear)
            {
                // No gradientUnits attribute is written, so SVG's default objectBoundingBox
                // applies and these endpoints are read relative to the shape's bounds.
                Point s, e; Render.LinearPoints(p.Angle, out s, out e);
                defs.AppendFormat("    <linearGradient id=\"{0}\" x1=\"{1}\" y1=\"{2}\" x2=\"{3}\" y2=\"{4}\">\n", id,
                    F(s.X), F(s.Y), F(e.X), F(e.Y));
            }
            else
            {
                defs.AppendFormat("    <radialGradient id=\"{0}\" cx=\"{1}\" cy=\"{2}\" r=\"{3}\">\n", id,
                    F(p.Cx), F(p.Cy), F(p.R));
            }
            foreach (var st in p.Stops)
            {
                defs.AppendFormat("      <stop offset=\"{0}\" stop-color=\"{1}\"", F(st.Offset), Col(st.Color));
                if (st.Color.A < 255) defs.AppendFormat(" stop-opacity=\"{0}\"", F(st.Color.A / 255.0));
                defs.Append("/>\n");
            }
            // The closing tag uses the same Linear test as the opening one; every non-solid,
            // non-linear kind is written as radial.
            defs.Append(p.Kind == PaintKind.Linear ? "    </linearGradient>\n" : "    </radialGradient>\n");
            return " " + name + "=\"url(#" + id + ")\"";
        }

        static string StrokeAttrs(StrokeStyle s)
        {
            // A null or hidden stroke yields no attributes, leaving SVG's default of no stroke.
            if (s == null || !s.Visible) return "";
            var sb = new StringBuilder();
            sb.Append(" stroke=\"").Append(Col(s.Color)).Append("\" stroke-width=\"").Append(F(s.Width)).Append("\"");
            if (s.Color.A < 255) sb.Append(" stroke-opacity=\"").Append(F(s.Color.A / 255.0)).Append("\"");
            // Caps and joins other than those listed emit nothing, so SVG's butt cap and miter
            // join apply.
            if (s.Cap == PenLineCap.Round) sb.Append(" stroke-linecap=\"round\"");
            else if (s.Cap == PenLineCap.Square) sb.Append(" stroke-linecap=\"square\"");
            if (s.Join == PenLineJoin.Round) sb.Append(" stroke-linejoin=\"round\"");
            else if (s.Join == PenLineJoin.Bevel) sb.Append(" stroke-linejoin=\"bevel\"");
            if (s.Dash != null && s.Dash.Length > 0)
                sb.Append(" stroke-dasharray=\"").Append(string.Join(" ", Array.ConvertAll(s.Dash, d => F(d)))).Append("\"");
            return sb.ToString();
        }

        static string Common(VObject o)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(o.Name)) sb.Append(" data-name=\"").Append(Esc(o.Name)).Append("\"");
            // Opacity at or above 0.999 is treated as fully opaque and omitted.
            if (o.Opacity < 0.999) sb.Append(" opacity=\"").Append(F(o.Opacity)).Append("\"");
            if (o.Hidden) sb.Append(" display=\"none\"");
            if (o.Locked) sb.Append(" data-locked=\"1\"");
            return sb.ToString();
        }

        /// <summary>
        /// A shape with no rotation and no flip can be written with absolute centre coordinates and
        /// no transform attribute.
        /// </summary>
        static bool Plain(VShape s) { return Math.Abs(s.Rot) < 1e-9 && !s.Flip; }

        static void WriteObj(VObject o, StringBuilder sb, StringBuilder defs, int[] gid, string ind)
        {
            var g = o as VGroup;
            if (g != null)
            {
                sb.Append(ind).Append("<g").Append(Common(o)).Append(">\n");
                foreach (var c in g.Children) WriteObj(c, sb, defs, gid, ind + "  ");
                sb.Append(ind).Append("</g>\n");
                return;
            }
            // The fill, stroke and common attributes are built once here for every non-group
            // object.
            var paint = PaintAttr("fill", o.Fill, defs, gid) + StrokeAttrs(o.Stroke) + Common(o);
            var path = o as VPath;
            if (path != null)
            {
                sb.Append(ind).Append("<path d=\"").Append(PathOps.ToSvgData(path.Subs)).Append("\"");
                if (path.Rule == FillRule.EvenOdd) sb.Append(" fill-rule=\"evenodd\"");
                sb.Append(paint).Append("/>\n");
                return;
            }
            var sh = (VShape)o;
            // Non-plain shapes are drawn around the origin and placed by their Frame matrix; a
            // rotated 40×20 rectangle gets x=-20, y=-10 plus a transform.
            string tr = Plain(sh) ? "" : " transform=\"" + Mat(sh.Frame()) + "\"";
            double cx = Plain(sh) ? sh.Cx : 0, cy = Plain(sh) ? sh.Cy : 0;
            var r = sh as VRect;
            if (r != null)
            {
                sb.Append(ind).AppendFormat("<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\"", F(cx - sh.W / 2), F(cy - sh.H / 2), F(sh.W), F(sh.H));
                // A single corner radius is used for both rx and ry.
                if (r.R > 0) sb.AppendFormat(" rx=\"{0}\" ry=\"{0}\"", F(r.R));
                sb.Append(tr).Append(paint).Append("/>\n");
                return;
            }
            if (sh is VEllipse)
            {
                // Equal width and height are written as a circle with r = W/2.
                if (Math.Abs(sh.W - sh.H) < 1e-9)
                    sb.Append(ind).AppendFormat("<circle cx=\"{0}\" cy=\"{1}\" r=\"{2}\"", F(cx), F(cy), F(sh.W / 2));
                else
                    sb.Append(ind).AppendFormat("<ellipse cx=\"{0}\" cy=\"{1}\" rx=\"{2}\" ry=\"{3}\"", F(cx), F(cy), F(sh.W / 2), F(sh.H / 2));
                sb.Append(tr).Append(paint).Append("/>\n");
                return;
            }
            var p = sh as VPolygon;
            if (p != null)
            {
                var pts = new List<string>();
                var m = sh.Frame();
                // Polygon corners are mapped to world coordinates through Frame here, so polygons
                // never get a transform attribute, whatever Plain returns.
                foreach (var c in p.Corners()) { var w = m.Transform(c); pts.Add(F(w.X) + "," + F(w.Y)); }
                sb.Append(ind).Append("<polygon points=\"").Append(string.Join(" ", pts)).Append("\"").Append(paint);
                sb.Append(" data-kind=\"").Append(p.Star ? "star" : "polygon").Append("\"/>\n");
                return;
            }
            var t = sh as VText;
            if (t != null)
            {
                var anchor = t.Align == TextAlignment.Center ? "middle" : (t.Align == TextAlignment.Right ? "end" : "start");
                // Each tspan's x is measured from the text centre: left alignment gives
                // -LayoutWidth/2 (−50 for width 100), right gives +LayoutWidth/2, and centre gives
                // 0.
                double tx = t.Align == TextAlignment.Center ? 0 : (t.Align == TextAlignment.Right ? t.LayoutWidth / 2 : -t.LayoutWidth / 2);
                var m = Matrix.Identity;
                // The stretch is multiplied in before Frame, so it widens the glyphs in local
                // space before rotation and placement.
                m.Scale(t.Stretch, 1); m = m * t.Frame();
                sb.Append(ind).Append("<text transform=\"").Append(Mat(m)).Append("\"");
                sb.Append(" font-family=\"").Append(Esc(t.Font)).Append(", sans-serif\" font-size=\"").Append(F(t.Size)).Append("\"");
                if (t.Bold) sb.Append(" font-weight=\"bold\"");
                if (t.Italic) sb.Append(" font-style=\"italic\"");
                if (anchor != "start") sb.Append(" text-anchor=\"").Append(anchor).Append("\"");
                // xml:space="preserve" keeps runs of spaces in the lines from collapsing.
                sb.Append(" xml:space=\"preserve\"").Append(paint).Append(">");
                for (int i = 0; i < t.Lines.Length; i++)
                {
                    double ty = -t.H / 2 + t.Baseline + i * t.Size * 1.2;
                    sb.AppendFormat("<tspan x=\"{0}\" y=\"{1}\">{2}</tspan>", F(tx), F(ty), Esc(t.Lines[i]));
                }
                sb.Append("</text>\n");
                return;
            }
            var img = sh as VImage;
            if (img != null)
            {
                // The image bytes are embedded as a base64 data URI; null Data gives an empty
                // payload after the comma.
                string href = "data:" + img.Mime + ";base64," + (img.Data != null ? Convert.ToBase64String(img.Data) : "");
                sb.Append(ind).AppendFormat("<image x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" preserveAspectRatio=\"none\"", F(cx - sh.W / 2), F(cy - sh.H / 2), F(sh.W), F(sh.H));
                // The URI goes into both href and xlink:href so that readers of either SVG 1.1 or
                // SVG 2 find it; the image gets only the common attributes, not paint.
                sb.Append(" href=\"").Append(href).Append("\" xlink:href=\"").Append(href).Append("\"").Append(tr).Append(Common(o)).Append("/>\n");
                return;
            }
        }
    }
}
