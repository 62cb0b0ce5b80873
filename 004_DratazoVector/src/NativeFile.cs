/*
 * Converts a vector document (its artboards and its tree of drawing objects) to and from one XML
 * text, and saves or loads that text as a file. On the writing side, ToXml emits the artboards and
 * then the items. Write recurses into groups and adds only the attributes each object type uses,
 * and it calls WritePaint and WriteStroke for fill and stroke; numbers go through Geo.F and
 * colours through Hex. On the reading side, FromXml parses with DTDs prohibited, checks the root
 * name and rebuilds the artboards, making sure at least one exists. It then passes each item to
 * Read, which dispatches on the element name and recurses for groups. Read fills in attributes
 * through D, B and Col, each of which falls back to a default when a value is missing, and it
 * hands positive ids to VObject.ReserveId.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace Dratazo.Vector
{
    // The native project file: XML, every artboard and every object kept in
    // one file.
    public static class NativeFile
    {
        public static void Save(VDoc doc, string path)
        {
            // The file is written as UTF-8 without a byte-order mark, which agrees with the utf-8
            // declaration that ToXml puts in front of the text.
            File.WriteAllText(path, ToXml(doc), new UTF8Encoding(false));
        }

        public static string ToXml(VDoc doc)
        {
            // FromXml checks for the root name "cwvec"; it never reads the version attribute.
            XElement root = new XElement("cwvec",
                new XAttribute("version", "1"));

            XElement boards = new XElement("artboards");
            foreach (Artboard b in doc.Boards)
            {
                boards.Add(new XElement("artboard",
                    new XAttribute("name", b.Name),
                    A("x", b.X), A("y", b.Y), A("w", b.W), A("h", b.H),
                    new XAttribute("bg", Hex(b.Background))));
            }
            root.Add(boards);

            XElement items = new XElement("items");
            foreach (VObject o in doc.Items)
            {
                items.Add(Write(o));
            }
            root.Add(items);
            // XElement.ToString produces no XML declaration, so one is prepended here; ToString
            // also indents the elements.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root.ToString();
        }

        /// <summary>
        /// Every numeric attribute is formatted with Geo.F, and the reader D parses it back with
        /// Geo.P.
        /// </summary>
        private static XAttribute A(string n, double v)
        {
            return new XAttribute(n, Geo.F(v));
        }

        public static string Hex(Color c)
        {
            // Alpha comes first, so opaque red is written as "#FFFF0000"; Col reads this #AARRGGBB
            // form back through ColorConverter.
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        private static XElement Write(VObject o)
        {
            // The first matching type test wins, and any object that matches none of the first six
            // types is written as "image".
            string tag = o is VGroup ? "group"
                         : o is VPath ? "path"
                         : o is VRect ? "rect"
                         : o is VEllipse ? "ellipse"
                         : o is VPolygon ? "polygon"
                         : o is VText ? "text" : "image";
            XElement e = new XElement(tag,
                new XAttribute("id", o.Id));
            // These optional attributes are written only when they differ from the defaults that
            // Read assumes (no name, unlocked, visible, opacity 1, rotation 0). For example,
            // opacity 0.5 is written, while opacity 1 is left out.
            if (!string.IsNullOrEmpty(o.Name))
            {
                e.Add(new XAttribute("name", o.Name));
            }
            if (o.Locked)
            {
                e.Add(new XAttribute("locked", "1"));
            }
            if (o.Hidden)
            {
                e.Add(new XAttribute("hidden", "1"));
            }
            if (o.Opacity < 1)
            {
                e.Add(A("opacity", o.Opacity));
            }
            if (o.Rot != 0)
            {
                e.Add(A("rot", o.Rot));
            }

            // Centre, size and flip are written only for VShape objects; Read restores them with
            // the defaults cx 0, cy 0, w 100 and h 100.
            VShape s = o as VShape;
            if (s != null)
            {
                e.Add(A("cx", s.Cx), A("cy", s.Cy), A("w", s.W), A("h", s.H));
                if (s.Flip)
                {
                    e.Add(new XAttribute("flip", "1"));
                }
            }
            // Groups get no fill or stroke element, while every other object gets both. On
            // reading, an object's Fill or Stroke is replaced only when the element is present.
            if (!(o is VGroup))
            {
                e.Add(WritePaint("fill", o.Fill));
                e.Add(WriteStroke(o.Stroke));
            }

            VRect rr = o as VRect;
            // A radius of 0 is left out, which matches Read's default of 0.
            if (rr != null && rr.Radius > 0)
            {
                e.Add(A("r", rr.Radius));
            }
            VPolygon pg = o as VPolygon;
            if (pg != null)
            {
                // Star is written as "1" or "0", and the reader's B helper accepts "1" or "true"
                // as true.
                e.Add(new XAttribute("sides", pg.Sides),
                      new XAttribute("star", pg.Star ? "1" : "0"),
                      A("inner", pg.Inner));
            }
            VText t = o as VText;
            if (t != null)
            {
                e.Add(new XAttribute("font", t.Font),
                      A("size", t.Size),
                      new XAttribute("align", t.Align.ToString()),
                      A("stretch", t.Stretch));
                if (t.Bold) { e.Add(new XAttribute("bold", "1")); }
                if (t.Italic) { e.Add(new XAttribute("italic", "1")); }
                // Null text is written as an empty content element, so Read finds a content
                // element for every text object written here.
                e.Add(new XElement("content", t.Text ?? ""));
            }
            VImage im = o as VImage;
            // An image without data gets no data element, and Read then leaves Data as a new
            // VImage has it.
            if (im != null && im.Data != null)
            {
                e.Add(new XElement("data", Convert.ToBase64String(im.Data)));
            }
            VPath pp = o as VPath;
            if (pp != null)
            {
                if (pp.Rule == FillRule.EvenOdd)
                {
                    e.Add(new XAttribute("rule", "evenodd"));
                }
                // Each subpath becomes one sub element whose text lists its anchors separated by
                // ';'. A corner anchor is written as "P.X,P.Y". A smooth anchor adds its handles
                // after single spaces: "P.X,P.Y In.X,In.Y Out.X,Out.Y".
                foreach (SubPath sp in pp.Subs)
                {
                    var seg = new System.Text.StringBuilder();
                    foreach (Anchor a in sp.Pts)
                    {
                        if (seg.Length > 0)
                        {
                            seg.Append(';');
                        }
                        seg.Append(Geo.F(a.P.X)).Append(',').Append(Geo.F(a.P.Y));
                        if (!a.IsCorner)
                        {
                            seg.Append(' ').Append(Geo.F(a.In.X)).Append(',').Append(Geo.F(a.In.Y))
                               .Append(' ').Append(Geo.F(a.Out.X)).Append(',').Append(Geo.F(a.Out.Y));
                        }
                    }
                    e.Add(new XElement("sub",
                        new XAttribute("closed", sp.Closed ? "1" : "0"),
                        seg.ToString()));
                }
            }
            VGroup grp = o as VGroup;
            if (grp != null)
            {
                // Children are written in order as nested elements of the group element, so Read's
                // group case rebuilds the same tree.
                foreach (VObject c in grp.Children)
                {
                    e.Add(Write(c));
                }
            }
            return e;
        }

        private static XElement WritePaint(string tag, Paint p)
        {
            XElement e = new XElement(tag,
                new XAttribute("kind", p.Kind.ToString().ToLowerInvariant()));
            if (p.Kind == PaintKind.Solid)
            {
                e.Add(new XAttribute("color", Hex(p.Color)));
            }
            if (p.Kind == PaintKind.Linear)
            {
                e.Add(A("angle", p.Angle));
            }
            if (p.Kind == PaintKind.Radial)
            {
                e.Add(A("cx", p.Cx), A("cy", p.Cy), A("r", p.R));
            }
            // Stops store their offset in "o" and their colour in "c". Gradients write no color
            // attribute, so ReadPaint sets Color from the first stop.
            if (p.IsGradient)
            {
                foreach (GradStop st in p.Stops)
                {
                    e.Add(new XElement("stop",
                        A("o", st.Offset),
                        new XAttribute("c", Hex(st.Color))));
                }
            }
            return e;
        }

        private static XElement WriteStroke(StrokeStyle s)
        {
            // Colour, width, cap and join are written even when On is false, so a disabled stroke
            // keeps its settings. Cap and join are written as enum names, which Read parses back
            // with Enum.TryParse.
            XElement e = new XElement("stroke",
                new XAttribute("on", s.On ? "1" : "0"),
                new XAttribute("color", Hex(s.Color)),
                A("width", s.Width),
                new XAttribute("cap", s.Cap.ToString()),
                new XAttribute("join", s.Join.ToString()));
            // A null or empty dash array writes no attribute. The reader splits this space-joined
            // list on spaces or commas.
            if (s.Dash != null && s.Dash.Length > 0)
            {
                var parts = new System.Collections.Generic.List<string>();
                foreach (double d in s.Dash)
                {
                    parts.Add(Geo.F(d));
                }
                e.Add(new XAttribute("dash", string.Join(" ", parts.ToArray())));
            }
            return e;
        }

        public static VDoc Load(string path)
        {
            return FromXml(File.ReadAllText(path));
        }

        public static VDoc FromXml(string xml)
        {
            // With DTD processing prohibited and no resolver, input that declares a DTD fails to
            // load and no external entities are fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XElement root;
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
            {
                root = XElement.Load(reader);
            }
            // Only the local name of the root is checked, and a mismatch throws
            // InvalidDataException. Malformed XML throws from XElement.Load before this check.
            if (root.Name.LocalName != "cwvec")
            {
                throw new InvalidDataException("This is not a Dratazo Vector file.");
            }
            VDoc doc = new VDoc();

            XElement boards = root.Element("artboards");
            if (boards != null)
            {
                foreach (XElement b in boards.Elements("artboard"))
                {
                    // Missing attributes take these defaults: the name "Artboard", origin 0,0,
                    // size 1920 by 1080 and a white background.
                    doc.Boards.Add(new Artboard
                    {
                        Name = (string)b.Attribute("name") ?? "Artboard",
                        X = D(b, "x", 0),
                        Y = D(b, "y", 0),
                        W = D(b, "w", 1920),
                        H = D(b, "h", 1080),
                        Background = Col((string)b.Attribute("bg"), Colors.White)
                    });
                }
            }
            // This guarantees at least one artboard, including when the artboards element is
            // missing or empty.
            if (doc.Boards.Count == 0)
            {
                doc.Boards.Add(new Artboard());
            }

            XElement items = root.Element("items");
            if (items != null)
            {
                // Read returns null for unknown element names, and those elements are skipped.
                foreach (XElement e in items.Elements())
                {
                    VObject o = Read(e);
                    if (o != null)
                    {
                        doc.Items.Add(o);
                    }
                }
            }
            return doc;
        }

        /// <summary>
        /// A missing attribute returns def directly; a present value is parsed by Geo.P, with def
        /// passed as its fallback.
        /// </summary>
        private static double D(XElement e, string n, double def)
        {
            XAttribute a = e.Attribute(n);
            return a != null ? Geo.P(a.Value, def) : def;
        }

        private static bool B(XElement e, string n)
        {
            XAttribute a = e.Attribute(n);
            // Only the exact strings "1" and "true" count as true, so "True" or "yes" read as
            // false.
            return a != null && (a.Value == "1" || a.Value == "true");
        }

        /// <summary>
        /// A null or empty string gives def. ColorConverter also accepts named colours, and any
        /// string it rejects with an exception gives def as well.
        /// </summary>
        public static Color Col(string s, Color def)
        {
            if (string.IsNullOrEmpty(s))
            {
                return def;
            }
            try
            {
                return (Color)ColorConverter.ConvertFromString(s);
            }
            catch
            {
                return def;
            }
        }

        private static VObject Read(XElement e)
        {
            string tag = e.Name.LocalName;
            VObject o;
            switch (tag)
            {
                // A group reads its child elements recursively, and children whose tag Read does
                // not know are dropped.
                case "group":
                    var g = new VGroup();
                    foreach (XElement c in e.Elements())
                    {
                        VObject m = Read(c);
                        if (m != null)
                        {
                            g.Children.Add(m);
                        }
                    }
                    o = g;
                    break;
                case "path":
                    var path = new VPath();
                    // Only the exact value "evenodd" changes the rule; any other value leaves the
                    // VPath default in place.
                    if ((string)e.Attribute("rule") == "evenodd")
                    {
                        path.Rule = FillRule.EvenOdd;
                    }
                    foreach (XElement se in e.Elements("sub"))
                    {
                        var sp = new SubPath { Closed = B(se, "closed") };
                        // For example, "10,20 5,20 15,20" splits into three parts and becomes a
                        // smooth anchor with in and out handles, while "10,20" becomes a corner
                        // anchor. Any parts beyond the third are ignored.
                        foreach (string a in se.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] parts = a.Trim().Split(' ');
                            Point pt = Pt(parts[0]);
                            if (parts.Length >= 3)
                            {
                                sp.Pts.Add(new Anchor(pt, Pt(parts[1]), Pt(parts[2])));
                            }
                            else
                            {
                                sp.Pts.Add(new Anchor(pt));
                            }
                        }
                        path.Subs.Add(sp);
                    }
                    o = path;
                    break;
                case "rect":
                    o = new VRect { Radius = D(e, "r", 0) };
                    break;
                case "ellipse":
                    o = new VEllipse();
                    break;
                case "polygon":
                    // The sides value is read as a double and truncated, so "6.9" gives 6 sides.
                    // The defaults are 6 sides, not a star, and an inner value of 0.5.
                    o = new VPolygon { Sides = (int)D(e, "sides", 6), Star = B(e, "star"),
                                       Inner = D(e, "inner", 0.5) };
                    break;
                case "text":
                    var txt = new VText();
                    txt.Font = (string)e.Attribute("font") ?? "Segoe UI";
                    txt.Size = D(e, "size", 48);
                    txt.Bold = B(e, "bold");
                    txt.Italic = B(e, "italic");
                    txt.Stretch = D(e, "stretch", 1);
                    TextAlignment al;
                    // An align value that does not parse leaves VText's default alignment in
                    // place.
                    if (Enum.TryParse((string)e.Attribute("align") ?? "Left", out al))
                    {
                        txt.Align = al;
                    }
                    XElement cont = e.Element("content");
                    txt.Text = cont != null ? cont.Value : "";
                    o = txt;
                    break;
                case "image":
                    var img = new VImage();
                    XElement d = e.Element("data");
                    if (d != null)
                    {
                        // Invalid base64 is swallowed, and the image keeps the Data it had when
                        // constructed.
                        try
                        {
                            img.Data = Convert.FromBase64String(d.Value.Trim());
                        }
                        catch
                        {
                        }
                    }
                    o = img;
                    break;
                default:
                    return null;
            }

            // The id is read as a double and truncated. A missing id, or one of 0 or less, leaves
            // o.Id as constructed; a positive id is assigned and passed to VObject.ReserveId.
            int id = (int)D(e, "id", 0);
            if (id > 0)
            {
                o.Id = id;
                VObject.ReserveId(id);
            }
            // Name is null when the attribute is absent.
            o.Name = (string)e.Attribute("name");
            o.Locked = B(e, "locked");
            o.Hidden = B(e, "hidden");
            o.Opacity = D(e, "opacity", 1);
            o.Rot = D(e, "rot", 0);

            VShape sh = o as VShape;
            if (sh != null)
            {
                sh.Cx = D(e, "cx", 0);
                sh.Cy = D(e, "cy", 0);
                sh.W = D(e, "w", 100);
                sh.H = D(e, "h", 100);
                sh.Flip = B(e, "flip");
            }
            XElement fe = e.Element("fill");
            if (fe != null)
            {
                o.Fill = ReadPaint(fe);
            }
            XElement se2 = e.Element("stroke");
            if (se2 != null)
            {
                // A new StrokeStyle replaces the whole stroke. When attributes are missing, the
                // stroke is off, black and 1 wide, and cap and join are tried as Flat and Miter.
                o.Stroke = new StrokeStyle
                {
                    On = B(se2, "on"),
                    Color = Col((string)se2.Attribute("color"), Colors.Black),
                    Width = D(se2, "width", 1)
                };
                PenLineCap ca;
                if (Enum.TryParse((string)se2.Attribute("cap") ?? "Flat", out ca))
                {
                    o.Stroke.Cap = ca;
                }
                PenLineJoin jn;
                if (Enum.TryParse((string)se2.Attribute("join") ?? "Miter", out jn))
                {
                    o.Stroke.Join = jn;
                }
                string dash = (string)se2.Attribute("dash");
                if (!string.IsNullOrEmpty(dash))
                {
                    var list = new System.Collections.Generic.List<double>();
                    // Dash entries may be separated by spaces or commas, and each entry is parsed
                    // by Geo.P with a fallback of 0.
                    foreach (string p in dash.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        list.Add(Geo.P(p, 0));
                    }
                    o.Stroke.Dash = list.ToArray();
                }
            }
            {
                // The centre is captured before Relayout and put back afterwards, so the text
                // keeps the position stored in the file even if Relayout changes Cx or Cy.
                VText txt = o as VText;
                if (txt != null)
                {
                    double cx = txt.Cx, cy = txt.Cy;
                    txt.Relayout(false);
                    txt.Cx = cx;
                    txt.Cy = cy;
                }
            }
            return o;
        }

        private static Paint ReadPaint(XElement e)
        {
            var p = new Paint();
            PaintKind k;
            // A missing kind is tried as "none". The parse ignores case to match the lower-case
            // names WritePaint writes, and a kind that fails to parse leaves the Paint default.
            string kind = (string)e.Attribute("kind") ?? "none";
            if (Enum.TryParse(kind, true, out k))
            {
                p.Kind = k;
            }
            // Every attribute is read whatever the kind, with the defaults black, angle 90, centre
            // 0.5,0.5 and radius 0.5.
            p.Color = Col((string)e.Attribute("color"), Colors.Black);
            p.Angle = D(e, "angle", 90);
            p.Cx = D(e, "cx", 0.5);
            p.Cy = D(e, "cy", 0.5);
            p.R = D(e, "r", 0.5);
            foreach (XElement st in e.Elements("stop"))
            {
                p.Stops.Add(new GradStop(D(st, "o", 0), Col((string)st.Attribute("c"), Colors.Black)));
            }
            // Gradients carry no color attribute, so Color is taken from the first stop after
            // EnsureStops has run.
            if (p.IsGradient)
            {
                p.EnsureStops();
                p.Color = p.Stops[0].Color;
            }
            return p;
        }

        private static Point Pt(string s)
        {
            // The text is split on the comma, and a missing y gives 0; for example, "7" gives the
            // point (7,0).
            string[] p = s.Split(',');
            return new Point(Geo.P(p[0], 0), p.Length > 1 ? Geo.P(p[1], 0) : 0);
        }
    }
}
