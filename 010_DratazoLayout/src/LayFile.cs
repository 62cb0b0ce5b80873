/*
 * Converts a page-layout document model to and from an XML tree, and stores that tree in a zip
 * package together with the embedded image bytes and an optional thumbnail. ToXml writes the
 * swatches, styles, layers, images, stories, masters and pages in a fixed order, and it leaves out
 * item attributes that hold their default values. FromXml and ItemFrom read the file back with the
 * same defaults, so any attribute left out returns to the same value. Save builds the package
 * under a temporary sibling name and then moves it over the target. Load parses document.xml
 * through FromXml and then fills in image bytes, taking them from the package or else from each
 * image's recorded source path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Windows.Media;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Layout
{
    public static class LayFile
    {
        /// <summary>
        /// Every number is formatted and parsed with the invariant culture, so a file reads back
        /// the same on machines with different decimal separators.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// This relationship type links the package root to the document part. Load finds the part
        /// by its fixed name, not by this relationship.
        /// </summary>
        const string DocRel = "http://dratazo.example/layout/document";

        // -------------------------------------------------- XML conversion

        static string D(double v) { return v.ToString("R", Inv); }
        /// <summary>
        /// Returns def when the attribute is missing or will not parse. NumberStyles.Float accepts
        /// the exponent forms that the "R" format can produce, such as 1E-05.
        /// </summary>
        static double D(XElement e, string a, double def)
        {
            var x = e.Attribute(a);
            double v; return x != null && double.TryParse(x.Value, NumberStyles.Float, Inv, out v) ? v : def;
        }
        /// <summary>
        /// A missing attribute gives null, and callers use null to mean "use the default".
        /// </summary>
        static string S(XElement e, string a) { var x = e.Attribute(a); return x != null ? x.Value : null; }
        /// <summary>
        /// Only the exact text "1" counts as true, so "true", "0" and a missing attribute all read
        /// as false. This pairs with Flag, which writes "1" and writes nothing for false.
        /// </summary>
        static bool B(XElement e, string a) { return S(e, a) == "1"; }
        /// <summary>
        /// Falls back to def for a missing value or one that is not an integer, for example "2.5".
        /// </summary>
        static int I(XElement e, string a, int def)
        { var s = S(e, a); int v; return s != null && int.TryParse(s, NumberStyles.Integer, Inv, out v) ? v : def; }
        /// <summary>
        /// Null and empty strings are both left out, so an empty value reads back as null from S.
        /// </summary>
        static void Opt(XElement e, string name, string v) { if (!string.IsNullOrEmpty(v)) e.SetAttributeValue(name, v); }
        static void Flag(XElement e, string name, bool v) { if (v) e.SetAttributeValue(name, "1"); }

        /// Story text is user content; keep only characters that are legal in XML.
        static string Clean(string s)
        {
            // A run with null text is written as an empty element.
            if (s == null) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                if (c == '\t' || c == '\n' || c == '\r' || c >= ' ') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Writes every image entry, with no filter.
        /// </summary>
        public static XElement ToXml(LayDoc d) { return ToXml(d, null); }

        /// onlyImages: when set, write entries only for the listed image ids.
        public static XElement ToXml(LayDoc d, HashSet<string> onlyImages)
        {
            // The root carries the page geometry, margins, column grid and the id counter. facing
            // is written as "1" or "0", and B treats anything other than "1" as false.
            var root = new XElement("layout",
                new XAttribute("version", "1"),
                new XAttribute("w", D(d.PageW)), new XAttribute("h", D(d.PageH)), new XAttribute("unit", d.Unit),
                new XAttribute("mtop", D(d.MTop)), new XAttribute("mbottom", D(d.MBottom)),
                new XAttribute("minside", D(d.MInside)), new XAttribute("moutside", D(d.MOutside)),
                new XAttribute("columns", d.Columns), new XAttribute("gutter", D(d.Gutter)), new XAttribute("bleed", D(d.Bleed)),
                new XAttribute("facing", d.Facing ? "1" : "0"), new XAttribute("next", d.NextId));
            // An empty title is left out, and FromXml turns a missing title back into "".
            Opt(root, "title", d.Title);

            var sw = new XElement("swatches");
            foreach (var w in d.Swatches)
            {
                // Colors are written as hex text by Theme.Hex, and FromXml reads them back through
                // ColorConverter.
                var xw = new XElement("swatch", new XAttribute("name", w.Name), new XAttribute("color", Theme.Hex(w.Color)));
                Flag(xw, "brand", w.Brand);
                sw.Add(xw);
            }
            root.Add(sw);
            var ps = new XElement("pstyles");
            foreach (var s in d.ParaStyles)
            {
                var xs = new XElement("pstyle", new XAttribute("name", s.Name), new XAttribute("font", s.Font),
                    new XAttribute("size", D(s.Size)), new XAttribute("align", s.Align.ToString()),
                    new XAttribute("leading", D(s.Leading)), new XAttribute("before", D(s.SpaceBefore)), new XAttribute("after", D(s.SpaceAfter)),
                    new XAttribute("indent", D(s.Indent)));
                Flag(xs, "bold", s.Bold); Flag(xs, "italic", s.Italic); Flag(xs, "caps", s.Caps); Flag(xs, "keep", s.KeepNext);
                Opt(xs, "color", s.Color); Opt(xs, "next", s.Next);
                ps.Add(xs);
            }
            root.Add(ps);
            var cs = new XElement("cstyles");
            foreach (var c in d.CharStyles)
            {
                var xc = new XElement("cstyle", new XAttribute("name", c.Name));
                Flag(xc, "bold", c.Bold); Flag(xc, "italic", c.Italic); Flag(xc, "underline", c.Underline);
                Opt(xc, "color", c.Color); cs.Add(xc);
            }
            root.Add(cs);
            var ly = new XElement("layers");
            foreach (var l in d.Layers)
            {
                var xl = new XElement("layer", new XAttribute("id", l.Id), new XAttribute("name", l.Name), new XAttribute("color", Theme.Hex(l.Color)));
                Flag(xl, "hidden", !l.Visible); Flag(xl, "locked", l.Locked);
                ly.Add(xl);
            }
            root.Add(ly);

            var imgs = new XElement("images");
            // Image and story keys are sorted by ordinal order, so the output does not depend on
            // the dictionary's enumeration order. The list-based sections keep their list order.
            var keys = new List<string>(d.Images.Keys); keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys)
            {
                var a = d.Images[k];
                // The filter is applied inside the sorted loop. When Save calls this, assets that
                // no item references get no entry.
                if (onlyImages != null && !onlyImages.Contains(k)) continue;
                // A null extension becomes ".png", the same fallback used by ImageUri and FromXml.
                var xi = new XElement("image", new XAttribute("id", a.Id), new XAttribute("ext", a.Ext ?? ".png"),
                    new XAttribute("pw", a.PixelW), new XAttribute("ph", a.PixelH), new XAttribute("dpi", D(a.Dpi)));
                Opt(xi, "src", a.SourcePath);
                imgs.Add(xi);
            }
            root.Add(imgs);

            var st = new XElement("stories");
            var skeys = new List<string>(d.Stories.Keys); skeys.Sort(StringComparer.Ordinal);
            foreach (var k in skeys)
            {
                var s = d.Stories[k];
                // The chain ids are joined with single spaces, and StoryFrom splits them on spaces
                // when reading. The same story shape is produced by StoryXml.
                var xs = new XElement("story", new XAttribute("id", s.Id), new XAttribute("chain", string.Join(" ", s.Chain)));
                foreach (var p in s.Paras)
                {
                    // A null style is written as "Body", the same default StoryFrom applies.
                    var xp = new XElement("p", new XAttribute("style", p.Style ?? "Body"));
                    foreach (var run in p.Runs)
                    {
                        var xr = new XElement("r", Clean(run.Text));
                        Opt(xr, "cs", run.CStyle);
                        xp.Add(xr);
                    }
                    xs.Add(xp);
                }
                st.Add(xs);
            }
            root.Add(st);

            var ma = new XElement("masters");
            // Each master gets a left and a right child element, built by PageXml in the same
            // shape as ordinary pages.
            foreach (var m in d.Masters)
                ma.Add(new XElement("master", new XAttribute("id", m.Id), new XAttribute("prefix", m.Prefix), new XAttribute("name", m.Name),
                    PageXml("left", m.Left), PageXml("right", m.Right)));
            root.Add(ma);
            var pgs = new XElement("pages");
            foreach (var pg in d.Pages) pgs.Add(PageXml("page", pg));
            root.Add(pgs);
            return root;
        }

        static XElement PageXml(string tag, Page p)
        {
            // A null page id is written as an empty string.
            var x = new XElement(tag, new XAttribute("id", p.Id ?? ""));
            Opt(x, "master", p.MasterId);
            // Guide lists are left out when empty. Split returns an empty list for a missing
            // attribute, so empty lists round-trip.
            if (p.GuidesX.Count > 0) x.SetAttributeValue("gx", Join(p.GuidesX));
            if (p.GuidesY.Count > 0) x.SetAttributeValue("gy", Join(p.GuidesY));
            foreach (var it in p.Items) x.Add(ItemXml(it));
            return x;
        }
        static string Join(List<double> v) { var t = new List<string>(); foreach (var d in v) t.Add(D(d)); return string.Join(" ", t.ToArray()); }
        /// <summary>
        /// Tokens that do not parse are skipped silently, so "10 x 20" gives [10, 20].
        /// </summary>
        static List<double> Split(string s)
        {
            var r = new List<double>();
            if (string.IsNullOrEmpty(s)) return r;
            foreach (var t in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            { double v; if (double.TryParse(t, NumberStyles.Float, Inv, out v)) r.Add(v); }
            return r;
        }

        /// <summary>
        /// Child items are nested as item elements by recursion. Each optional attribute is written
        /// only when it differs from the default that ItemFrom assumes.
        /// </summary>
        public static XElement ItemXml(Item it)
        {
            var x = new XElement("item",
                new XAttribute("id", it.Id), new XAttribute("kind", it.Kind.ToString()),
                new XAttribute("x", D(it.X)), new XAttribute("y", D(it.Y)), new XAttribute("w", D(it.W)), new XAttribute("h", D(it.H)));
            if (it.Rotation != 0) x.SetAttributeValue("rot", D(it.Rotation));
            Opt(x, "fill", it.Fill); Opt(x, "stroke", it.Stroke);
            if (it.StrokeWidth != 1) x.SetAttributeValue("sw", D(it.StrokeWidth));
            if (it.Opacity != 1) x.SetAttributeValue("op", D(it.Opacity));
            if (it.Corner != 0) x.SetAttributeValue("corner", D(it.Corner));
            Flag(x, "locked", it.Locked); Flag(x, "hidden", it.Hidden);
            Opt(x, "name", it.Name); Opt(x, "layer", it.LayerId);
            // Story, inset, columns, gutter and vertical alignment are written only for text
            // items. ItemFrom reads them for every kind, so other kinds get the defaults.
            if (it.Kind == ItemKind.Text)
            {
                Opt(x, "story", it.StoryId);
                if (it.Inset != 0) x.SetAttributeValue("inset", D(it.Inset));
                if (it.Columns != 1) x.SetAttributeValue("cols", it.Columns);
                // 12 is the gutter default that ItemFrom uses when the attribute is absent.
                if (it.Gutter != 12) x.SetAttributeValue("gutter", D(it.Gutter));
                if (it.VAlign != VAlign.Top) x.SetAttributeValue("valign", it.VAlign.ToString());
            }
            if (it.Kind == ItemKind.Image)
            {
                Opt(x, "image", it.ImageId);
                // Fit is always written for image items, so it never falls back to Item's initial
                // value.
                x.SetAttributeValue("fit", it.Fit.ToString());
            }
            // The wrap offset is stored only when wrapping is on. Otherwise ItemFrom sets it to 8.
            if (it.Wrap != WrapMode.None)
            {
                x.SetAttributeValue("wrap", it.Wrap.ToString());
                x.SetAttributeValue("woff", D(it.WrapOffset));
            }
            Flag(x, "up", it.LineUp);
            foreach (var c in it.Children) x.Add(ItemXml(c));
            return x;
        }

        public static Item ItemFrom(XElement x)
        {
            var it = new Item();
            it.Id = S(x, "id");
            // A missing kind reads as Rect. An unknown name makes Enum.Parse throw, and that
            // exception propagates out of FromXml and Load.
            it.Kind = (ItemKind)Enum.Parse(typeof(ItemKind), S(x, "kind") ?? "Rect");
            // A missing width or height reads as 10.
            it.X = D(x, "x", 0); it.Y = D(x, "y", 0); it.W = D(x, "w", 10); it.H = D(x, "h", 10);
            it.Rotation = D(x, "rot", 0);
            it.Fill = S(x, "fill"); it.Stroke = S(x, "stroke");
            it.StrokeWidth = D(x, "sw", 1); it.Opacity = D(x, "op", 1);
            it.Corner = D(x, "corner", 0);
            it.Locked = B(x, "locked"); it.Hidden = B(x, "hidden");
            it.Name = S(x, "name"); it.LayerId = S(x, "layer");
            it.StoryId = S(x, "story"); it.Inset = D(x, "inset", 0); it.Columns = I(x, "cols", 1);
            it.Gutter = D(x, "gutter", 12);
            // Alignment, fit and wrap keep Item's own initial value when their attribute is
            // absent. Unknown names throw as with kind.
            var va = S(x, "valign"); if (va != null) it.VAlign = (VAlign)Enum.Parse(typeof(VAlign), va);
            it.ImageId = S(x, "image");
            var fit = S(x, "fit"); if (fit != null) it.Fit = (FitMode)Enum.Parse(typeof(FitMode), fit);
            var wrap = S(x, "wrap"); if (wrap != null) it.Wrap = (WrapMode)Enum.Parse(typeof(WrapMode), wrap);
            it.WrapOffset = D(x, "woff", 8);
            it.LineUp = B(x, "up");
            // Nested item elements become children by recursion, in document order.
            foreach (var c in x.Elements("item")) it.Children.Add(ItemFrom(c));
            return it;
        }

        static Page PageFrom(XElement x)
        {
            // Page and master sides share this reader. Missing guide attributes give empty lists.
            var p = new Page { Id = S(x, "id"), MasterId = S(x, "master") };
            p.GuidesX = Split(S(x, "gx")); p.GuidesY = Split(S(x, "gy"));
            foreach (var it in x.Elements("item")) p.Items.Add(ItemFrom(it));
            return p;
        }

        /// Parse one standalone <story> element.
        public static Story StoryFrom(XElement x)
        {
            var s = new Story { Id = S(x, "id") };
            var chain = S(x, "chain") ?? "";
            // Repeated spaces in the chain produce no empty ids.
            s.Chain.AddRange(chain.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var p in x.Elements("p"))
            {
                var para = new Para { Style = S(p, "style") ?? "Body" };
                // r.Value is the element's text content. The cs attribute may be absent, giving a
                // run with a null character style.
                foreach (var r in p.Elements("r")) para.Runs.Add(new Run(r.Value, S(r, "cs")));
                s.Paras.Add(para);
            }
            // A story with no paragraphs gets one empty Body paragraph, so the rest of the code
            // always sees at least one.
            if (s.Paras.Count == 0) s.Paras.Add(new Para("Body", ""));
            return s;
        }

        /// <summary>
        /// Emits the same story shape that ToXml writes inline, so StoryFrom can read either one.
        /// </summary>
        public static XElement StoryXml(Story s)
        {
            var x = new XElement("story", new XAttribute("id", s.Id), new XAttribute("chain", string.Join(" ", s.Chain)));
            foreach (var p in s.Paras)
            {
                var xp = new XElement("p", new XAttribute("style", p.Style ?? "Body"));
                foreach (var r in p.Runs)
                {
                    var xr = new XElement("r", Clean(r.Text));
                    Opt(xr, "cs", r.CStyle); xp.Add(xr);
                }
                x.Add(xp);
            }
            return x;
        }

        /// images: id->asset to reuse. Images not listed get a new asset without Data.
        public static LayDoc FromXml(XElement root, Dictionary<string, ImageAsset> images)
        {
            // A fresh LayDoc supplies the fallback values for page size, margins, gutter and
            // bleed.
            var d = new LayDoc();
            d.PageW = D(root, "w", d.PageW); d.PageH = D(root, "h", d.PageH); d.Unit = S(root, "unit") ?? "mm";
            d.MTop = D(root, "mtop", d.MTop); d.MBottom = D(root, "mbottom", d.MBottom);
            d.MInside = D(root, "minside", d.MInside); d.MOutside = D(root, "moutside", d.MOutside);
            // Columns and the id counter fall back to 1, not to the new document's values.
            d.Columns = I(root, "columns", 1); d.Gutter = D(root, "gutter", d.Gutter); d.Bleed = D(root, "bleed", d.Bleed);
            d.Facing = B(root, "facing"); d.NextId = I(root, "next", 1);
            d.Title = S(root, "title") ?? "";

            XElement c;
            if ((c = root.Element("swatches")) != null)
                foreach (var x in c.Elements("swatch"))
                {
                    var w = new Swatch { Name = S(x, "name"), Brand = B(x, "brand") };
                    // Any failure to convert the swatch color falls back to black.
                    try { w.Color = (Color)ColorConverter.ConvertFromString(S(x, "color")); } catch { w.Color = Colors.Black; }
                    d.Swatches.Add(w);
                }
            if ((c = root.Element("pstyles")) != null)
                foreach (var x in c.Elements("pstyle"))
                {
                    var s = new ParaStyle
                    {
                        Name = S(x, "name"), Font = S(x, "font") ?? "Georgia", Size = D(x, "size", 10),
                        Leading = D(x, "leading", 1.3), SpaceBefore = D(x, "before", 0), SpaceAfter = D(x, "after", 0), Indent = D(x, "indent", 0),
                        Bold = B(x, "bold"), Italic = B(x, "italic"), Caps = B(x, "caps"), KeepNext = B(x, "keep"),
                        Color = S(x, "color"), Next = S(x, "next")
                    };
                    // An unknown or invalid alignment name leaves the style's initial alignment in
                    // place.
                    System.Windows.TextAlignment al; if (Enum.TryParse(S(x, "align") ?? "Left", out al)) s.Align = al;
                    d.ParaStyles.Add(s);
                }
            if ((c = root.Element("cstyles")) != null)
                foreach (var x in c.Elements("cstyle"))
                    d.CharStyles.Add(new CharStyle { Name = S(x, "name"), Bold = B(x, "bold"), Italic = B(x, "italic"), Underline = B(x, "underline"), Color = S(x, "color") });
            if ((c = root.Element("layers")) != null)
                foreach (var x in c.Elements("layer"))
                {
                    var l = new Layer { Id = S(x, "id"), Name = S(x, "name"), Visible = !B(x, "hidden"), Locked = B(x, "locked") };
                    // A layer color that fails to convert keeps the Layer's initial color.
                    try { l.Color = (Color)ColorConverter.ConvertFromString(S(x, "color")); } catch { }
                    d.Layers.Add(l);
                }
            // A document always leaves with at least one layer. NewId is called only after NextId
            // has been restored from the file.
            if (d.Layers.Count == 0) d.Layers.Add(new Layer { Id = d.NewId("l"), Name = "Layer 1" });

            if ((c = root.Element("images")) != null)
                foreach (var x in c.Elements("image"))
                {
                    var id = S(x, "id");
                    ImageAsset have;
                    // Assets supplied by the caller are reused, bytes included. Otherwise only the
                    // metadata is built and Data stays null until Load fills it.
                    if (images != null && images.TryGetValue(id, out have)) d.Images[id] = have;
                    else d.Images[id] = new ImageAsset
                    {
                        Id = id, Ext = S(x, "ext") ?? ".png", SourcePath = S(x, "src"),
                        PixelW = I(x, "pw", 0), PixelH = I(x, "ph", 0), Dpi = D(x, "dpi", 96)
                    };
                }
            if ((c = root.Element("stories")) != null)
                foreach (var x in c.Elements("story"))
                { var s = StoryFrom(x); d.Stories[s.Id] = s; }
            if ((c = root.Element("masters")) != null)
                foreach (var x in c.Elements("master"))
                {
                    // A master without a prefix gets "A", and one without a name gets "Master". A
                    // missing side element leaves that side as the Master's initial value.
                    var m = new Master { Id = S(x, "id"), Prefix = S(x, "prefix") ?? "A", Name = S(x, "name") ?? "Master" };
                    if (x.Element("left") != null) m.Left = PageFrom(x.Element("left"));
                    if (x.Element("right") != null) m.Right = PageFrom(x.Element("right"));
                    d.Masters.Add(m);
                }
            if ((c = root.Element("pages")) != null) foreach (var x in c.Elements("page")) d.Pages.Add(PageFrom(x));
            // A document always leaves with at least one page.
            if (d.Pages.Count == 0) d.Pages.Add(new Page { Id = d.NewId("p") });
            return d;
        }

        // -------------------------------------------------- package

        static string ContentType(string ext)
        {
            // A null extension, or any extension not listed here, is labelled as PNG.
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".tif": case ".tiff": return "image/tiff";
                default: return "image/png";
            }
        }
        /// <summary>
        /// The part name is built from the asset id and extension. Save and Load both call this, so
        /// the id and extension must match between writing and reading.
        /// </summary>
        static Uri ImageUri(ImageAsset a) { return PackUriHelper.CreatePartUri(new Uri("/images/" + a.Id + (a.Ext ?? ".png"), UriKind.Relative)); }

        /// <summary>
        /// Collects the image ids referenced by items on pages and masters, as yielded by
        /// LayDoc.Walk.
        /// </summary>
        public static HashSet<string> UsedImages(LayDoc d)
        {
            var set = new HashSet<string>();
            foreach (var pg in d.AllPagesAndMasters())
                foreach (var it in LayDoc.Walk(pg.Items))
                    if (it.ImageId != null) set.Add(it.ImageId);
            return set;
        }

        // Save writes a sibling file, closes it, then swaps it in.
        public static void Save(LayDoc d, string path, byte[] thumbnailPng)
        {
            // The used set filters both the XML image entries and the image parts written below.
            var used = UsedImages(d);
            string tmp = path + ".saving";
            // A leftover temporary file from an earlier attempt is removed first.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var pkg = Package.Open(tmp, FileMode.Create))
            {
                var doc = PackUriHelper.CreatePartUri(new Uri("/document.xml", UriKind.Relative));
                var part = pkg.CreatePart(doc, "application/xml", CompressionOption.Normal);
                using (var s = part.GetStream()) new XDocument(ToXml(d, used)).Save(s);
                // Relates the package root to the document part by type DocRel.
                pkg.CreateRelationship(doc, TargetMode.Internal, DocRel);
                foreach (var a in d.Images.Values)
                {
                    // An asset without bytes is skipped here but still listed in the XML, so Load
                    // later tries its source path.
                    if (a.Data == null || !used.Contains(a.Id)) continue;
                    // Image bytes are stored without compression.
                    var p = pkg.CreatePart(ImageUri(a), ContentType(a.Ext), CompressionOption.NotCompressed);
                    using (var s = p.GetStream()) s.Write(a.Data, 0, a.Data.Length);
                }
                if (thumbnailPng != null)
                {
                    var p = pkg.CreatePart(PackUriHelper.CreatePartUri(new Uri("/thumbnail.png", UriKind.Relative)), "image/png", CompressionOption.NotCompressed);
                    using (var s = p.GetStream()) s.Write(thumbnailPng, 0, thumbnailPng.Length);
                }
            }
            // This runs only after the package has been disposed and fully written. An exception
            // earlier in Save leaves the existing file untouched.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static LayDoc Load(string path)
        {
            // Opens read-only with shared read access, so others can still open the file for
            // reading.
            using (var pkg = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var doc = PackUriHelper.CreatePartUri(new Uri("/document.xml", UriKind.Relative));
                // A package with no document part is rejected with InvalidDataException.
                if (!pkg.PartExists(doc)) throw new InvalidDataException("This file is not a Dratazo Layout document.");
                XElement root;
                // Whitespace is preserved so that leading, trailing and whitespace-only run text
                // keeps its spaces.
                using (var s = pkg.GetPart(doc).GetStream()) root = XDocument.Load(s, LoadOptions.PreserveWhitespace).Root;
                // Passing null makes every image asset new, with Data unset until the loop below
                // fills it.
                var d = FromXml(root, null);
                foreach (var a in d.Images.Values)
                {
                    var uri = ImageUri(a);
                    // The embedded part takes priority over the source path. If reading the source
                    // file fails, that asset's Data stays null.
                    if (pkg.PartExists(uri))
                        using (var s = pkg.GetPart(uri).GetStream())
                        using (var ms = new MemoryStream()) { s.CopyTo(ms); a.Data = ms.ToArray(); }
                    else if (!string.IsNullOrEmpty(a.SourcePath) && File.Exists(a.SourcePath))
                    {
                        try { a.Data = File.ReadAllBytes(a.SourcePath); } catch { }
                    }
                }
                return d;
            }
        }
    }
}
