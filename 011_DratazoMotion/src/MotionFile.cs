/*
 * Converts a Project to one XML tree and back. Save and Load use it with files, and Snapshot and
 * Restore use it with strings for undo. Doubles are written with the invariant culture in
 * round-trip form, and booleans as "1"/"0". Reading is lenient: a missing or unparseable attribute
 * falls back to a default, an unknown enum name falls back to a fixed member, and a property key
 * the freshly created layer or effect does not have is skipped. Value arrays and keyframes whose
 * length differs from the property's current value are dropped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Motion
{
    /// <summary>The project file - a single XML document.  Shapes store their anchor table; animated properties
    /// store their keyframes, bezier handles and interpolation types.
    /// Assets embed as base64 so a saved file does not depend on the source media still existing.</summary>
    public static class MotionFile
    {
        /// <summary>
        /// Invariant culture keeps "." as the decimal separator on every machine, so the comma that
        /// Arr uses between numbers never collides with a decimal comma.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// The document, including embedded asset bytes, is written to path + ".tmp" first, so an
        /// exception while writing the XML leaves any existing file at path untouched.
        /// </summary>
        public static void Save(Project p, string path)
        {
            var doc = new XDocument(ToXml(p, true));
            string tmp = path + ".tmp";
            doc.Save(tmp);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// The file's own directory becomes baseDir, so relative asset paths are resolved next to
        /// the project file.
        /// </summary>
        public static Project Load(string path)
        {
            var doc = XDocument.Load(path);
            return FromXml(doc.Root, Path.GetDirectoryName(path));
        }

        // ---- snapshots for undo (asset data is never part of a snapshot)

        public static string Snapshot(Project p) { return ToXml(p, false).ToString(SaveOptions.DisableFormatting); }

        /// <summary>
        /// With a null baseDir, relative asset paths are not resolved. Whatever asset entries the
        /// snapshot parses to are then replaced by assetsFrom's store, because snapshots never
        /// carry the bytes.
        /// </summary>
        public static Project Restore(string snapshot, Project assetsFrom)
        {
            Project p = FromXml(XElement.Parse(snapshot), null);
            p.Assets = assetsFrom.Assets; // keep the live asset store
            return p;
        }

        // ================================================================ numbers

        public static string D(double v) { return v.ToString("R", C); }

        /// <summary>
        /// Joins the values with commas and no spaces, each in "R" form; for example {1.5, -2}
        /// becomes "1.5,-2".
        /// </summary>
        private static string Arr(double[] v)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < v.Length; i++) { if (i > 0) sb.Append(','); sb.Append(D(v[i])); }
            return sb.ToString();
        }

        /// <summary>
        /// Throws on any part that is not a number. An empty string splits into one empty part and
        /// also throws, so callers wrap this in try/catch.
        /// </summary>
        private static double[] ParseArr(string s)
        {
            string[] parts = s.Split(',');
            double[] v = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++) v[i] = double.Parse(parts[i], C);
            return v;
        }

        /// <summary>
        /// Returns def when the attribute is missing or fails to parse. NumberStyles.Float accepts
        /// a sign, a decimal point, an exponent and surrounding whitespace, but not thousands
        /// separators.
        /// </summary>
        private static double Dbl(XElement e, string a, double def)
        {
            XAttribute x = e.Attribute(a);
            double v;
            return x != null && double.TryParse(x.Value, System.Globalization.NumberStyles.Float, C, out v) ? v : def;
        }

        /// <summary>
        /// Rounds the parsed double with Math.Round's default to-even rule, so "2.5" becomes 2 and
        /// "3.5" becomes 4.
        /// </summary>
        private static int Int(XElement e, string a, int def) { return (int)Math.Round(Dbl(e, a, def)); }

        private static bool Bool(XElement e, string a, bool def)
        {
            XAttribute x = e.Attribute(a);
            // Only the exact strings "1" and "true" count as true; a present attribute holding
            // "True" or "yes" reads as false, and only a missing attribute yields def.
            return x != null ? (x.Value == "1" || x.Value == "true") : def;
        }

        private static string Str(XElement e, string a, string def)
        {
            XAttribute x = e.Attribute(a);
            return x != null ? x.Value : def;
        }

        private static string B(bool b) { return b ? "1" : "0"; }

        // ================================================================ write

        public static XElement ToXml(Project p, bool withAssetData)
        {
            // An ActiveCompId of null is written as an empty string. The version attribute is
            // written here, but FromXml never reads it.
            XElement root = new XElement("DratazoMotion",
                new XAttribute("version", "1"),
                new XAttribute("active", p.ActiveCompId ?? ""));

            XElement assets = new XElement("Assets");
            foreach (Asset s in p.Assets.Values)
            {
                XElement a = new XElement("Asset",
                    new XAttribute("id", s.Id),
                    new XAttribute("name", s.Name ?? ""),
                    new XAttribute("embedded", B(s.Embedded)),
                    new XAttribute("path", s.Path ?? ""),
                    new XAttribute("pw", s.PixelWidth),
                    new XAttribute("ph", s.PixelHeight));
                // Base64 text is added only on a full save of an embedded asset that has bytes.
                // Snapshots and linked assets keep only metadata and the path.
                if (withAssetData && s.Embedded && s.Data != null) a.Value = Convert.ToBase64String(s.Data);
                assets.Add(a);
            }
            root.Add(assets);

            foreach (Composition c in p.Comps) root.Add(CompXml(c));
            return root;
        }

        private static XElement CompXml(Composition c)
        {
            XElement e = new XElement("Comp",
                new XAttribute("id", c.Id), new XAttribute("name", c.Name),
                new XAttribute("w", c.Width), new XAttribute("h", c.Height),
                new XAttribute("fps", D(c.Fps)), new XAttribute("duration", D(c.Duration)),
                new XAttribute("bg", Theme_Hex(c.Background)),
                new XAttribute("transparent", B(c.Transparent)),
                new XAttribute("ws", D(c.WorkStart)), new XAttribute("we", D(c.WorkEnd)));
            foreach (Layer l in c.Layers) e.Add(LayerXml(l));
            return e;
        }

        /// <summary>
        /// Writes #AARRGGBB, alpha first, which is the form ColorConverter parses back when the
        /// file is read.
        /// </summary>
        private static string Theme_Hex(Color c)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        private static XElement LayerXml(Layer l)
        {
            XElement e = new XElement("Layer",
                new XAttribute("id", l.Id), new XAttribute("name", l.Name ?? ""),
                new XAttribute("kind", l.Kind.ToString()),
                new XAttribute("in", D(l.InPoint)), new XAttribute("out", D(l.OutPoint)),
                new XAttribute("start", D(l.StartTime)),
                new XAttribute("parent", l.ParentId ?? ""),
                new XAttribute("blend", l.Blend.ToString()),
                new XAttribute("visible", B(l.Visible)), new XAttribute("solo", B(l.Solo)),
                new XAttribute("locked", B(l.Locked)),
                new XAttribute("label", l.Label));

            // Only these four kinds add extra attributes; every other kind is described by its
            // common attributes, properties and effects alone.
            switch (l.Kind)
            {
                case LayerKind.Text:
                    e.Add(new XAttribute("font", l.Font), new XAttribute("bold", B(l.Bold)),
                          new XAttribute("italic", B(l.Italic)), new XAttribute("align", l.Align),
                          new XAttribute("animator", B(l.AnimatorOn)),
                          new XAttribute("anshape", l.AnimatorShape));
                    // The text is stored as element content; the reader turns "\r\n" back into
                    // "\n".
                    e.Add(new XElement("Text", l.Text ?? ""));
                    break;
                case LayerKind.Shape:
                    e.Add(new XAttribute("shape", l.Shape.ToString()), new XAttribute("points", l.Points),
                          new XAttribute("fillon", B(l.FillOn)), new XAttribute("strokeon", B(l.StrokeOn)),
                          new XAttribute("closed", B(l.PathClosed)));
                    // The Path element is left out when there are no vertices, and the reader then
                    // leaves the layer's vertex list as Layer.Create built it.
                    if (l.Path.Count > 0)
                    {
                        XElement path = new XElement("Path");
                        foreach (PathVertex v in l.Path)
                            path.Add(new XElement("V",
                                new XAttribute("x", D(v.P.X)), new XAttribute("y", D(v.P.Y)),
                                new XAttribute("ix", D(v.In.X)), new XAttribute("iy", D(v.In.Y)),
                                new XAttribute("ox", D(v.Out.X)), new XAttribute("oy", D(v.Out.Y))));
                        e.Add(path);
                    }
                    break;
                case LayerKind.Image:
                    e.Add(new XAttribute("asset", l.AssetId ?? ""));
                    break;
                case LayerKind.Precomp:
                    e.Add(new XAttribute("comp", l.CompId ?? ""));
                    break;
            }

            foreach (Prop p in l.Props) e.Add(PropXml(p));
            foreach (Effect f in l.Effects)
            {
                XElement fe = new XElement("Effect",
                    new XAttribute("id", f.Id), new XAttribute("kind", f.Kind.ToString()),
                    new XAttribute("enabled", B(f.Enabled)));
                foreach (Prop p in f.Props) fe.Add(PropXml(p));
                e.Add(fe);
            }
            return e;
        }

        private static XElement PropXml(Prop p)
        {
            XElement e = new XElement("Prop",
                new XAttribute("key", p.Key),
                new XAttribute("v", Arr(p.Value)),
                new XAttribute("anim", B(p.Animated)));
            // Keyframes are written only for animated properties; a static property keeps just its
            // current value in "v".
            if (p.Animated)
                foreach (Keyframe k in p.Keys)
                    e.Add(new XElement("K",
                        new XAttribute("t", D(k.Time)), new XAttribute("v", Arr(k.V)),
                        new XAttribute("ox", D(k.OX)), new XAttribute("oy", D(k.OY)),
                        new XAttribute("ix", D(k.IX)), new XAttribute("iy", D(k.IY)),
                        new XAttribute("in", k.InType.ToString()), new XAttribute("out", k.OutType.ToString()),
                        new XAttribute("hold", B(k.Hold))));
            return e;
        }

        // ================================================================ read

        private static T En<T>(string s, T def) where T : struct
        {
            T v;
            // Enum.TryParse here is case-sensitive, so a wrongly cased name falls back to def. A
            // numeric string such as "7" parses even when no member has that value.
            return s != null && Enum.TryParse(s, out v) ? v : def;
        }

        public static Project FromXml(XElement root, string baseDir)
        {
            // An XML document with any other root element is rejected before anything is built.
            if (root.Name.LocalName != "DratazoMotion") throw new InvalidDataException("This is not a Dratazo Motion file.");
            Project p = new Project();
            p.ActiveCompId = Str(root, "active", null);

            XElement assets = root.Element("Assets");
            if (assets != null)
                foreach (XElement ae in assets.Elements("Asset"))
                {
                    Asset s = new Asset();
                    // An asset without an id gets a fresh one from Ids.Next, so it can still be
                    // stored in the dictionary.
                    s.Id = Str(ae, "id", Ids.Next("as"));
                    s.Name = Str(ae, "name", "");
                    s.Path = Str(ae, "path", "");
                    s.Embedded = Bool(ae, "embedded", true);
                    s.PixelWidth = Int(ae, "pw", 0);
                    s.PixelHeight = Int(ae, "ph", 0);
                    // A non-embedded asset, or an embedded one with no text, falls through to the
                    // path branch. Bad base64, a missing file or a read error leaves Data null
                    // without any exception.
                    if (s.Embedded && ae.Value.Length > 0)
                    {
                        try { s.Data = Convert.FromBase64String(ae.Value); }
                        catch { s.Data = null; }
                    }
                    else if (!string.IsNullOrEmpty(s.Path))
                    {
                        string fp = s.Path;
                        if (!Path.IsPathRooted(fp) && baseDir != null) fp = Path.Combine(baseDir, fp);
                        try { if (File.Exists(fp)) s.Data = File.ReadAllBytes(fp); } catch { }
                    }
                    // Assigning by key means a later duplicate id overwrites an earlier asset
                    // instead of throwing.
                    p.Assets[s.Id] = s;
                }

            foreach (XElement ce in root.Elements("Comp"))
            {
                Composition c = new Composition();
                c.Id = Str(ce, "id", Ids.Next("cp"));
                c.Name = Str(ce, "name", "Comp");
                c.Width = Int(ce, "w", 1920);
                c.Height = Int(ce, "h", 1080);
                c.Fps = Dbl(ce, "fps", 30);
                c.Duration = Dbl(ce, "duration", 5);
                c.Transparent = Bool(ce, "transparent", false);
                // If the colour string does not parse, the composition keeps whatever Background
                // it was constructed with.
                try { c.Background = (Color)ColorConverter.ConvertFromString(Str(ce, "bg", "#FF14120D")); }
                catch { }
                c.WorkStart = Dbl(ce, "ws", 0);
                // The default work end is the duration just read, so this must come after the
                // duration is set.
                c.WorkEnd = Dbl(ce, "we", c.Duration);
                foreach (XElement le in ce.Elements("Layer")) c.Layers.Add(LayerFromXml(le, c));
                p.Comps.Add(c);
            }
            if (p.Comps.Count == 0)
            {
                // a file with no Comp elements still gets a working composition rather than nullness
                Composition c = Composition.Create("Main", 1920, 1080, 30, 5);
                p.Comps.Add(c);
            }
            // An active id that is missing or matches no composition falls back to the first one,
            // which always exists after the block above.
            if (p.Find(p.ActiveCompId) == null) p.ActiveCompId = p.Comps[0].Id;
            return p;
        }

        private static Layer LayerFromXml(XElement le, Composition c)
        {
            // An unknown or missing kind becomes Solid. Layer.Create builds the layer with its
            // standard property set, and the loop below only fills in properties that already
            // exist.
            LayerKind kind = En(Str(le, "kind", "Solid"), LayerKind.Solid);
            Layer l = Layer.Create(kind, c, Str(le, "name", "Layer"));
            // Without an id attribute, the layer keeps the id Layer.Create gave it.
            l.Id = Str(le, "id", l.Id);
            l.InPoint = Dbl(le, "in", 0);
            l.OutPoint = Dbl(le, "out", c.Duration);
            l.StartTime = Dbl(le, "start", 0);
            string par = Str(le, "parent", "");
            // The empty string written for a missing parent is turned back into null.
            l.ParentId = par.Length > 0 ? par : null;
            l.Blend = En(Str(le, "blend", "Normal"), BlendMode.Normal);
            l.Visible = Bool(le, "visible", true);
            l.Solo = Bool(le, "solo", false);
            l.Locked = Bool(le, "locked", false);
            // The default is the label Layer.Create assigned, so a missing attribute keeps the
            // kind's default label.
            l.Label = Int(le, "label", l.Label);

            switch (kind)
            {
                case LayerKind.Text:
                    l.Font = Str(le, "font", "Segoe UI");
                    l.Bold = Bool(le, "bold", false);
                    l.Italic = Bool(le, "italic", false);
                    l.Align = Int(le, "align", 1);
                    l.AnimatorOn = Bool(le, "animator", false);
                    l.AnimatorShape = Int(le, "anshape", 0);
                    XElement te = le.Element("Text");
                    // "\r\n" is normalised to "\n", so text always uses single-character line
                    // breaks.
                    l.Text = te != null ? te.Value.Replace("\r\n", "\n") : "";
                    break;
                case LayerKind.Shape:
                    l.Shape = En(Str(le, "shape", "Rectangle"), ShapeKind.Rectangle);
                    l.Points = Int(le, "points", 5);
                    l.FillOn = Bool(le, "fillon", true);
                    l.StrokeOn = Bool(le, "strokeon", false);
                    l.PathClosed = Bool(le, "closed", true);
                    XElement path = le.Element("Path");
                    if (path != null)
                        foreach (XElement v in path.Elements("V"))
                            l.Path.Add(new PathVertex(
                                new Point(Dbl(v, "x", 0), Dbl(v, "y", 0)),
                                new Vector(Dbl(v, "ix", 0), Dbl(v, "iy", 0)),
                                new Vector(Dbl(v, "ox", 0), Dbl(v, "oy", 0))));
                    break;
                case LayerKind.Image:
                    l.AssetId = Str(le, "asset", null);
                    break;
                case LayerKind.Precomp:
                    l.CompId = Str(le, "comp", null);
                    break;
            }

            // Properties are matched by key against the ones Layer.Create made; unknown keys are
            // ignored, and properties absent from the file keep their created defaults.
            foreach (XElement pe in le.Elements("Prop"))
            {
                Prop target = null;
                string key = Str(pe, "key", "");
                foreach (Prop p in l.Props) if (p.Key == key) { target = p; break; }
                if (target != null) ReadProp(pe, target);
            }
            foreach (XElement fe in le.Elements("Effect"))
            {
                // An unknown effect kind becomes Blur.
                EffectKind kindF = En(Str(fe, "kind", "Blur"), EffectKind.Blur);
                Effect f = Effect.Create(kindF);
                // Effect.Create gives a fresh id, and each property key begins with "fx." plus
                // that id. The prefix is rewritten to the loaded id so the saved keys match. For
                // example, created id "A" with key "fx.A.k" and loaded id "B" gives "fx.B.k".
                string id = f.Id;
                f.Id = Str(fe, "id", f.Id);
                foreach (Prop q in f.Props)
                    q.Key = "fx." + f.Id + q.Key.Substring(("fx." + id).Length);
                f.Enabled = Bool(fe, "enabled", true);
                foreach (XElement pe in fe.Elements("Prop"))
                {
                    string key = Str(pe, "key", "");
                    foreach (Prop q in f.Props)
                        if (q.Key == key) { ReadProp(pe, q); break; }
                }
                l.Effects.Add(f);
            }
            return l;
        }

        /// <summary>
        /// Copies the saved value into p only when it parses and has the same length as p's current
        /// value, so a property's arity never changes. A failed parse keeps the default value.
        /// </summary>
        private static void ReadProp(XElement pe, Prop p)
        {
            try
            {
                double[] v = ParseArr(Str(pe, "v", ""));
                if (v.Length == p.Value.Length) p.Value = v;
            }
            catch { }
            p.Animated = Bool(pe, "anim", false);
            // Existing keys are cleared, so the file fully replaces them. K elements are read even
            // when anim is "0".
            p.Keys.Clear();
            foreach (XElement ke in pe.Elements("K"))
            {
                Keyframe k = new Keyframe();
                k.Time = Dbl(ke, "t", 0);
                // A keyframe whose values fail to parse or have the wrong length is skipped rather
                // than failing the whole load.
                try { k.V = ParseArr(Str(ke, "v", "")); } catch { continue; }
                if (k.V.Length != p.Value.Length) continue;
                // A missing handle attribute keeps the value the new Keyframe was constructed
                // with.
                k.OX = Dbl(ke, "ox", k.OX); k.OY = Dbl(ke, "oy", k.OY);
                k.IX = Dbl(ke, "ix", k.IX); k.IY = Dbl(ke, "iy", k.IY);
                k.InType = En(Str(ke, "in", "Linear"), EaseType.Linear);
                k.OutType = En(Str(ke, "out", "Linear"), EaseType.Linear);
                k.Hold = Bool(ke, "hold", false);
                p.Keys.Add(k);
            }
            // Sort runs once after all keys are added, so the keys' order in the XML does not
            // matter.
            p.Sort();
            // A property marked animated that ends up with no usable keys is treated as static.
            if (p.Animated && p.Keys.Count == 0) p.Animated = false;
        }
    }
}
