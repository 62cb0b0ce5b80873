/*
 * Converts between the WPF FlowDocument model and a Word .docx package. Saving walks blocks and
 * inlines (paragraphs, nested lists, tables, sections, images, runs, hyperlinks) into
 * word/document.xml, collecting one w:num per list in a shared write context. It then adds
 * generated styles.xml and numbering.xml and moves a temporary file into place. Loading finds the
 * main part through its officeDocument relationship and reads styles and numbering into a read
 * context before the body. Each paragraph's formatting is then layered as docDefaults, then the
 * basedOn chain, then direct properties, with units converted through the Twip and Emu factors in
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Write
{
    /// <summary>
    /// Word .docx in, Word .docx out. The OOXML archive handled directly: read it into the FlowDocument
    /// model the editor renders, and write that model back as word/document.xml with its styles, numbering
    /// and media. Content controls degrade to their visible content.
    /// </summary>
    public static class Docx
    {
        /// <summary>
        /// Relationship type URIs. Save writes RelDoc on the package, and RelatedPart uses
        /// RelStyles and RelNumbering to find parts when reading; Load finds the main part by
        /// suffix instead of by RelDoc.
        /// </summary>
        const string RelBase = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        const string RelDoc = RelBase + "officeDocument";
        const string RelStyles = RelBase + "styles";
        const string RelNumbering = RelBase + "numbering";
        const string RelImage = RelBase + "image";
        const string RelLink = RelBase + "hyperlink";

        /// <summary>
        /// Namespaces for WordprocessingML, relationships and DrawingML inline pictures; Save
        /// declares the w, r, wp, a and pic prefixes for them on the document root.
        /// </summary>
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        /// <summary>
        /// Both factors assume 96 px per inch: 1440 twips / 96 = 15 and 914400 EMU / 96 = 9525.
        /// Writing multiplies and reading divides, so a 48 px indent becomes 720 twips and comes
        /// back as 48 px.
        /// </summary>
        const double Twip = 15.0;     // px → twips
        const double Emu = 9525.0;    // px → EMU

        /// <summary>
        /// Rounds to a whole number and formats with the invariant culture, because OOXML measures
        /// are integers; e.g. a 72.6 px margin * 15 = 1089 twips. Math.Round's default rounds .5 to
        /// the even neighbour.
        /// </summary>
        static string N(double v) => ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Shorthand for the frequent &lt;w:name w:val="..."/&gt; shape; val is formatted by
        /// XAttribute, so pass strings or integers.
        /// </summary>
        static XElement El(string name, object val) => new XElement(W + name, new XAttribute(W + "val", val));
        /// <summary>
        /// RRGGBB for w:color and w:fill; alpha is dropped, so callers test transparency themselves
        /// where it matters.
        /// </summary>
        static string Hex6(Color c) => $"{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>
        /// Decodes the whole image up front and freezes it, so it no longer depends on the stream.
        /// </summary>
        public static BitmapImage Bitmap(byte[] data)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(data);
            bi.EndInit();
            // A frozen bitmap can also be read from threads other than the one that created it.
            bi.Freeze();
            return bi;
        }

        #region writing

        /// <summary>
        /// Mutable state shared by every writer call during one Save: the package and main part for
        /// creating image parts and relationships, counters for media names and drawing ids, the
        /// text width used to size table columns, and the w:num elements that NumberingXml emits at
        /// the end.
        /// </summary>
        class WCtx
        {
            public Package Pkg;
            public PackagePart Doc;
            /// <summary>
            /// ImageNo names media files image1.png, image2.png and so on; DrawingId feeds the
            /// docPr and cNvPr ids. Drawing increments both together, so they stay equal.
            /// </summary>
            public int ImageNo;
            public int DrawingId;
            public double ContentWidth;
            /// <summary>
            /// One entry per written list; an entry's index plus one is its numId, so entries must
            /// only be appended.
            /// </summary>
            public List<XElement> Nums = new List<XElement>();
        }

        /// <summary>
        /// Writes to path + ".tmp" and replaces the target only after the package is closed, so the
        /// old file stays intact until the new one is complete. The body is built before
        /// numbering.xml because WriteList fills ctx.Nums, which NumberingXml needs.
        /// </summary>
        public static void Save(FlowDocument doc, string path, PageSetup page)
        {
            string tmp = path + ".tmp";
            var ctx = new WCtx();

            using (Package pkg = Package.Open(tmp, FileMode.Create))
            {
                var docUri = new Uri("/word/document.xml", UriKind.Relative);
                PackagePart docPart = pkg.CreatePart(docUri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", CompressionOption.Normal);
                // This package-level relationship is what Load follows, by its type suffix, to
                // find the main part.
                pkg.CreateRelationship(docUri, TargetMode.Internal, RelDoc, "rId1");
                ctx.Pkg = pkg; ctx.Doc = docPart;
                // Text width in px used by WriteTable; e.g. an 816 px page with 96 px side margins
                // leaves 624 px, which is 9360 twips.
                ctx.ContentWidth = page.Width - page.Margins.Left - page.Margins.Right;

                var body = new XElement(W + "body");
                // Depth 0: top-level lists start at numbering level 0.
                WriteBlocks(doc.Blocks, body, ctx, 0);

                // sectPr must be the last child of w:body, so it is added after every block.
                // orient is written only when the page is wider than tall, matching the width and
                // height given.
                var sect = new XElement(W + "sectPr",
                    new XElement(W + "pgSz",
                        new XAttribute(W + "w", N(page.Width * Twip)),
                        new XAttribute(W + "h", N(page.Height * Twip)),
                        page.Width > page.Height ? new XAttribute(W + "orient", "landscape") : null),
                    new XElement(W + "pgMar",
                        new XAttribute(W + "top", N(page.Margins.Top * Twip)),
                        new XAttribute(W + "right", N(page.Margins.Right * Twip)),
                        new XAttribute(W + "bottom", N(page.Margins.Bottom * Twip)),
                        new XAttribute(W + "left", N(page.Margins.Left * Twip)),
                        new XAttribute(W + "header", "708"), new XAttribute(W + "footer", "708"), new XAttribute(W + "gutter", "0")));
                body.Add(sect);

                // Declaring every prefix on the root lets the serializer write w:, r:, wp:, a: and
                // pic: throughout instead of repeating declarations on descendants.
                var root = new XElement(W + "document",
                    new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
                    new XAttribute(XNamespace.Xmlns + "wp", WP), new XAttribute(XNamespace.Xmlns + "a", A),
                    new XAttribute(XNamespace.Xmlns + "pic", PIC), body);
                SaveXml(docPart, root);

                // Styles and numbering parts are always written, even when unused, and are linked
                // from the document part with fixed ids; images and hyperlinks get ids generated
                // by CreateRelationship.
                PackagePart sp = pkg.CreatePart(new Uri("/word/styles.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml", CompressionOption.Normal);
                docPart.CreateRelationship(new Uri("styles.xml", UriKind.Relative), TargetMode.Internal, RelStyles, "rIdStyles");
                SaveXml(sp, StylesXml());

                PackagePart np = pkg.CreatePart(new Uri("/word/numbering.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.numbering+xml", CompressionOption.Normal);
                docPart.CreateRelationship(new Uri("numbering.xml", UriKind.Relative), TargetMode.Internal, RelNumbering, "rIdNumbering");
                // Runs after WriteBlocks so the w:num entries of every list are present.
                SaveXml(np, NumberingXml(ctx.Nums));
            }
            // The two-argument File.Move throws when the destination exists, hence the delete
            // first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Writes an XML declaration (UTF-8, standalone) ahead of root; FileMode.Create replaces
        /// any earlier content of the part stream.
        /// </summary>
        static void SaveXml(PackagePart part, XElement root)
        {
            using (Stream s = part.GetStream(FileMode.Create, FileAccess.Write))
            {
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(s);
            }
        }

        /// <summary>
        /// Dispatches each block to its writer and appends the resulting OOXML to parent. A Section
        /// has no body counterpart, so its children are written in its place at the same depth. A
        /// BlockUIContainer is written only when it holds an Image; other blocks produce nothing.
        /// depth is the list nesting level handed on to lists.
        /// </summary>
        static void WriteBlocks(IEnumerable<Block> blocks, XElement parent, WCtx c, int depth)
        {
            foreach (Block b in blocks.ToList())
            {
                var p = b as Paragraph;
                var list = b as System.Windows.Documents.List;
                var table = b as Table;
                var section = b as Section;
                var ui = b as BlockUIContainer;

                // ilvl -1 with numId 0 means no numbering and no list indentation.
                if (p != null) { parent.Add(WriteParagraph(p, c, -1, 0)); continue; }
                if (list != null) { WriteList(list, parent, c, depth); continue; }
                if (table != null) { parent.Add(WriteTable(table, c)); continue; }
                if (section != null) { WriteBlocks(section.Blocks, parent, c, depth); continue; }
                if (ui != null && ui.Child is System.Windows.Controls.Image img)
                {
                    // An image block has no direct body form, so it becomes a paragraph holding
                    // one run with the drawing.
                    var anchor = new XElement(W + "p");
                    anchor.Add(new XElement(W + "r", Drawing(img, c)));
                    parent.Add(anchor);
                    continue;
                }
            }
        }

        /// <summary>
        /// Only these five markers map to the numbered abstractNum 1; any other marker is written
        /// with bullets.
        /// </summary>
        static bool IsNumbered(TextMarkerStyle m) =>
            m == TextMarkerStyle.Decimal || m == TextMarkerStyle.LowerLatin || m == TextMarkerStyle.UpperLatin ||
            m == TextMarkerStyle.LowerRoman || m == TextMarkerStyle.UpperRoman;

        /// <summary>
        /// Flattens a WPF list into sibling paragraphs of parent, because OOXML has no list
        /// container. Each List gets its own w:num pointing at abstractNum 0 (bullets) or 1
        /// (numbers), with a start override taken from StartIndex. Nested lists recurse with depth
        /// + 1 and get their own num. Only the first paragraph of an item carries numPr and shows a
        /// marker; later paragraphs of the item are written unnumbered and indented under its text.
        /// </summary>
        static void WriteList(System.Windows.Documents.List l, XElement parent, WCtx c, int depth)
        {
            bool numbered = IsNumbered(l.MarkerStyle);
            // numId is 1-based and equals the list's index in Nums plus one.
            int numId = c.Nums.Count + 1;
            c.Nums.Add(new XElement(W + "num", new XAttribute(W + "numId", numId), El("abstractNumId", numbered ? 1 : 0),
                // An override pins the start for each list the user creates; numId alone would continue.
                new XElement(W + "lvlOverride", new XAttribute(W + "ilvl", 0), El("startOverride", l.StartIndex))));
            foreach (ListItem item in l.ListItems)
            {
                bool first = true;
                foreach (Block b in item.Blocks.ToList())
                {
                    var p = b as Paragraph;
                    var nested = b as System.Windows.Documents.List;
                    if (p != null)
                    {
                        // Levels are clamped to 8, the deepest of the nine levels NumberingXml
                        // defines. Continuation paragraphs pass the code -2 - level: level 0 gives
                        // -2 and level 3 gives -5, which WriteParagraph decodes into a left indent
                        // of 48 px * (level + 1).
                        parent.Add(first ? WriteParagraph(p, c, Math.Min(depth, 8), numId)
                                         : WriteParagraph(p, c, -2 - Math.Min(depth, 8), 0));
                        first = false;
                    }
                    else if (nested != null) WriteList(nested, parent, c, depth + 1);
                    else WriteBlocks(new[] { b }, parent, c, depth + 1);
                }
            }
        }

        /// <summary>
        /// Builds w:p with its pPr from the paragraph's local values, then its runs. ilvl means a
        /// plain paragraph when -1, a list item's first paragraph when 0..8 with numId &gt; 0, and
        /// a list continuation when -2 or less. pPr children are added in schema order (pStyle,
        /// pageBreakBefore, numPr, pBdr, spacing, ind, jc), so a new property must go in its place
        /// in that sequence.
        /// </summary>
        static XElement WriteParagraph(Paragraph p, WCtx c, int ilvl, int numId)
        {
            var para = new XElement(W + "p");
            var ppr = new XElement(W + "pPr");
            // pStyle is written only for ids that Styles knows, so no reference to an undefined
            // style is produced.
            if (p.Tag is string styleId && Styles.ById(styleId) != null) ppr.Add(El("pStyle", styleId));
            if (p.BreakPageBefore) ppr.Add(new XElement(W + "pageBreakBefore"));
            if (numId > 0) ppr.Add(new XElement(W + "numPr", El("ilvl", ilvl), El("numId", numId)));

            // Only a bottom border is exported. w:sz counts eighths of a point, so 1 px (0.75 pt)
            // * 6 = 6, with a floor of 4; e.g. 0.5 px gives 4.
            if (p.BorderBrush is SolidColorBrush bb && p.BorderThickness.Bottom > 0)
                ppr.Add(new XElement(W + "pBdr", new XElement(W + "bottom",
                    new XAttribute(W + "val", "single"), new XAttribute(W + "sz", N(Math.Max(4, p.BorderThickness.Bottom * 6))),
                    new XAttribute(W + "space", "1"), new XAttribute(W + "color", Hex6(bb.Color)))));

            Thickness m = p.Margin;
            var spacing = new XElement(W + "spacing");
            // NaN marks an unset margin, which writes nothing and leaves the style's spacing in
            // force. With lineRule atLeast, line is a minimum height in twips; e.g. LineHeight 20
            // px becomes 300.
            if (!double.IsNaN(m.Top)) spacing.Add(new XAttribute(W + "before", N(m.Top * Twip)));
            if (!double.IsNaN(m.Bottom)) spacing.Add(new XAttribute(W + "after", N(m.Bottom * Twip)));
            if (!double.IsNaN(p.LineHeight)) { spacing.Add(new XAttribute(W + "line", N(p.LineHeight * Twip))); spacing.Add(new XAttribute(W + "lineRule", "atLeast")); }
            if (spacing.HasAttributes) ppr.Add(spacing);

            // NaN side margins count as 0 here, so the test below sees only real indents.
            double leftPx = double.IsNaN(m.Left) ? 0 : m.Left, rightPx = double.IsNaN(m.Right) ? 0 : m.Right;
            if (ilvl <= -2) leftPx += 48 * (-1 - ilvl);   // further paragraphs of a list item stay under its text
            // Numbered paragraphs get no w:ind because their numbering level already positions
            // them. firstLine and hanging exclude each other, so a negative TextIndent is written
            // as hanging; e.g. TextIndent -24 px gives hanging 360. For a continuation at level 1
            // with no margin, leftPx is 96 and left is 1440.
            if (numId == 0 && (leftPx > 0 || rightPx > 0 || p.TextIndent != 0))
            {
                var ind = new XElement(W + "ind", new XAttribute(W + "left", N(leftPx * Twip)), new XAttribute(W + "right", N(rightPx * Twip)));
                if (p.TextIndent > 0) ind.Add(new XAttribute(W + "firstLine", N(p.TextIndent * Twip)));
                else if (p.TextIndent < 0) ind.Add(new XAttribute(W + "hanging", N(-p.TextIndent * Twip)));
                ppr.Add(ind);
            }
            // Left alignment writes no jc and relies on the default.
            string just = null;
            switch (p.TextAlignment)
            {
                case TextAlignment.Center: just = "center"; break;
                case TextAlignment.Right: just = "right"; break;
                case TextAlignment.Justify: just = "both"; break;
            }
            if (just != null) ppr.Add(El("jc", just));
            // An empty pPr is left out.
            if (ppr.HasElements) para.Add(ppr);

            foreach (Inline i in p.Inlines.ToList()) WriteInline(i, para, c);
            return para;
        }

        /// <summary>
        /// Emits inline content into parent, which is a w:p or a w:hyperlink. Spans other than
        /// absolute hyperlinks add no element of their own: their children go straight into parent,
        /// so span formatting reaches the output only through the values RunProps reads from each
        /// run and its ancestors.
        /// </summary>
        static void WriteInline(Inline i, XElement parent, WCtx c)
        {
            var run = i as Run;
            if (run != null)
            {
                // Tabs and newlines inside a run become w:tab and w:br.
                string[] parts = run.Text.Replace("\r", "").Split('\t');
                // One w:r per Run. Text is split on tabs first, then each piece on newlines, so
                // "a\tb\nc" becomes t(a) tab t(b) br t(c). Carriage returns are removed so that
                // \r\n yields a single break, and empty pieces write no w:t.
                var el = new XElement(W + "r", RunProps(run));
                for (int p = 0; p < parts.Length; p++)
                {
                    if (p > 0) el.Add(new XElement(W + "tab"));
                    string[] lines = parts[p].Split('\n');
                    for (int k = 0; k < lines.Length; k++)
                    {
                        if (k > 0) el.Add(new XElement(W + "br"));
                        // xml:space="preserve" keeps leading and trailing spaces, which XML
                        // whitespace handling would otherwise drop.
                        if (lines[k].Length > 0) el.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), lines[k]));
                    }
                }
                parent.Add(el);
            }
            else if (i is LineBreak) parent.Add(new XElement(W + "r", new XElement(W + "br")));
            else if (i is Span span)
            {
                var link = span as Hyperlink;
                XElement target = parent;
                // Only absolute URIs become w:hyperlink with an external relationship; a relative
                // or missing target leaves the text as plain runs.
                if (link != null && link.NavigateUri != null && link.NavigateUri.IsAbsoluteUri)
                {
                    PackageRelationship rel = c.Doc.CreateRelationship(link.NavigateUri, TargetMode.External, RelLink);
                    target = new XElement(W + "hyperlink", new XAttribute(R + "id", rel.Id));
                    parent.Add(target);
                }
                foreach (Inline child in span.Inlines.ToList()) WriteInline(child, target, c);
            }
            else if (i is InlineUIContainer ui && ui.Child is System.Windows.Controls.Image img)
                parent.Add(new XElement(W + "r", Drawing(img, c)));
        }

        /// <summary>
        /// Collects the decorations of the element and its inline ancestors, plus those of the enclosing paragraph.
        /// </summary>
        static TextDecorationCollection Decorations(TextElement e)
        {
            var col = new TextDecorationCollection();
            DependencyObject d = e;
            // Gathers decorations from each Inline up to the first non-Inline parent, then from
            // that paragraph; duplicates do no harm because RunProps only checks their locations.
            while (d is Inline i) { TextDecorationCollection td = i.TextDecorations; if (td != null) foreach (TextDecoration t in td) col.Add(t); d = i.Parent; }
            if (d is Paragraph pa && pa.TextDecorations != null) foreach (TextDecoration t in pa.TextDecorations) col.Add(t);
            return col;
        }

        /// <summary>
        /// Returns the nearest non-null Background among the element and its inline ancestors. A
        /// paragraph's background is not consulted, and a Paragraph passed in yields null.
        /// </summary>
        static Brush Highlight(TextElement e)
        {
            for (DependencyObject d = e; d is Inline i; d = i.Parent) if (i.Background != null) return i.Background;
            return null;
        }

        /// <summary>
        /// Builds w:rPr for a run from its effective WPF values. Children follow the schema order
        /// rFonts, b, i, strike, color, sz, szCs, u, shd, which is why underline is decided early
        /// but added after the size.
        /// </summary>
        static XElement RunProps(TextElement e)
        {
            var rPr = new XElement(W + "rPr");
            // Only the first family of a fallback list is written. Calibri is omitted because
            // StylesXml's docDefaults already name it.
            string family = e.FontFamily.Source.Split(',')[0].Trim();
            if (family.Length > 0 && family != "Calibri") rPr.Add(new XElement(W + "rFonts", new XAttribute(W + "ascii", family), new XAttribute(W + "hAnsi", family), new XAttribute(W + "cs", family)));
            // OpenType weight 600 (SemiBold) and heavier counts as bold.
            if (e.FontWeight.ToOpenTypeWeight() >= 600) rPr.Add(new XElement(W + "b"));
            if (e.FontStyle == FontStyles.Italic || e.FontStyle == FontStyles.Oblique) rPr.Add(new XElement(W + "i"));

            TextDecorationCollection dec = Decorations(e);
            bool under = false, strike = false;
            foreach (TextDecoration t in dec)
            {
                if (t.Location == TextDecorationLocation.Underline) under = true;
                else if (t.Location == TextDecorationLocation.Strikethrough) strike = true;
            }
            if (strike) rPr.Add(new XElement(W + "strike"));

            // Black writes no w:color, leaving the color of the style or default.
            if (e.Foreground is SolidColorBrush cb && Hex6(cb.Color) != "000000") rPr.Add(El("color", Hex6(cb.Color)));
            // w:sz counts half-points, so the value from Styles.ToPt is doubled; e.g. 11 gives 22.
            rPr.Add(El("sz", N(Styles.ToPt(e.FontSize) * 2)));
            rPr.Add(El("szCs", N(Styles.ToPt(e.FontSize) * 2)));
            if (under) rPr.Add(El("u", "single"));
            // Transparent backgrounds are skipped. Others become run shading with that fill,
            // because w:highlight only accepts a fixed palette of named colors.
            if (Highlight(e) is SolidColorBrush hl && hl.Color.A > 0)
                rPr.Add(new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "color", "auto"), new XAttribute(W + "fill", Hex6(hl.Color))));
            return rPr;
        }

        /// <summary>
        /// Stores the bitmap as a new PNG part under /word/media, links it from the main part and
        /// returns an inline w:drawing sized in EMU. Every image is re-encoded as PNG whatever its
        /// source format. A source that is not a BitmapSource returns null before any counter or
        /// part is touched.
        /// </summary>
        static XElement Drawing(System.Windows.Controls.Image img, WCtx c)
        {
            var bmp = img.Source as BitmapSource;
            if (bmp == null) return null;
            c.ImageNo++; c.DrawingId++;
            string fileName = "image" + c.ImageNo + ".png";
            PackagePart part = c.Pkg.CreatePart(new Uri("/word/media/" + fileName, UriKind.Relative), "image/png", CompressionOption.NotCompressed);
            using (Stream s = part.GetStream(FileMode.Create, FileAccess.Write))
            {
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp)); enc.Save(s);
            }
            PackageRelationship rel = c.Doc.CreateRelationship(new Uri("media/" + fileName, UriKind.Relative), TargetMode.Internal, RelImage);
            // Width comes from the laid-out size, then the explicit Width, then the pixel width.
            // Height falls back to the bitmap's aspect ratio: a 400×300 bitmap shown 200 px wide
            // gets 150 px. Max(1, ...) guards against a zero pixel width.
            double wPx = img.ActualWidth > 0 ? img.ActualWidth : (!double.IsNaN(img.Width) ? img.Width : bmp.PixelWidth);
            double hPx = img.ActualHeight > 0 ? img.ActualHeight : wPx * bmp.PixelHeight / Math.Max(1, bmp.PixelWidth);
            // px * 9525; e.g. 200 px gives 1905000 EMU. docPr ids must be unique in the document,
            // which the running DrawingId provides.
            string cx = N(wPx * Emu), cy = N(hPx * Emu);
            return new XElement(W + "drawing",
                new XElement(WP + "inline",
                    new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
                    new XElement(WP + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                    new XElement(WP + "docPr", new XAttribute("id", c.DrawingId), new XAttribute("name", "Picture " + c.DrawingId)),
                    new XElement(A + "graphic", new XElement(A + "graphicData",
                        new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/picture"),
                        new XElement(PIC + "pic",
                            new XElement(PIC + "nvPicPr",
                                new XElement(PIC + "cNvPr", new XAttribute("id", c.DrawingId), new XAttribute("name", fileName)),
                                new XElement(PIC + "cNvPicPr")),
                            new XElement(PIC + "blipFill",
                                new XElement(A + "blip", new XAttribute(R + "embed", rel.Id)),
                                new XElement(A + "stretch", new XElement(A + "fillRect"))),
                            new XElement(PIC + "spPr",
                                new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                                    new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                                new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))))))));
        }

        /// <summary>
        /// Single gray line used for every table edge and inner border; sz 4 is in eighths of a
        /// point.
        /// </summary>
        static XElement Border(string side) => new XElement(W + side, new XAttribute(W + "val", "single"),
            new XAttribute(W + "sz", "4"), new XAttribute(W + "space", "0"), new XAttribute(W + "color", "A6A6A6"));

        /// <summary>
        /// Writes a grid table whose column count is the larger of the declared columns and the
        /// widest row counted with spans, and at least 1. Every column gets the same width taken
        /// from the page's text width, because the FlowDocument holds no measured widths. Borders
        /// and cell margins are fixed; from cells only the span and a solid background are taken.
        /// Cell blocks are written recursively starting at depth 0.
        /// </summary>
        static XElement WriteTable(Table t, WCtx c)
        {
            int cols = t.Columns.Count;
            foreach (TableRowGroup g in t.RowGroups)
                foreach (TableRow r in g.Rows)
                {
                    int n = 0; foreach (TableCell tc in r.Cells) n += Math.Max(1, tc.ColumnSpan);
                    cols = Math.Max(cols, n);
                }
            cols = Math.Max(1, cols);
            // e.g. 9360 twips over 3 columns gives 3120 each, so a cell spanning two gets tcW
            // 6240.
            double colWidth = c.ContentWidth * Twip / cols;   // twips; width is drawn from the page, not measured

            var tbl = new XElement(W + "tbl",
                new XElement(W + "tblPr",
                    new XElement(W + "tblW", new XAttribute(W + "w", "5000"), new XAttribute(W + "type", "pct")),
                    new XElement(W + "tblBorders", Border("top"), Border("left"), Border("bottom"), Border("right"), Border("insideH"), Border("insideV")),
                    new XElement(W + "tblCellMar", new XElement(W + "left", new XAttribute(W + "w", "108"), new XAttribute(W + "type", "dxa")),
                        new XElement(W + "right", new XAttribute(W + "w", "108"), new XAttribute(W + "type", "dxa")))));
            var grid = new XElement(W + "tblGrid");
            for (int i = 0; i < cols; i++) grid.Add(new XElement(W + "gridCol", new XAttribute(W + "w", N(colWidth))));
            tbl.Add(grid);

            foreach (TableRowGroup g in t.RowGroups)
                foreach (TableRow r in g.Rows)
                {
                    var row = new XElement(W + "tr");
                    foreach (TableCell tc in r.Cells)
                    {
                        int span = Math.Max(1, tc.ColumnSpan);
                        var tcPr = new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", N(colWidth * span)), new XAttribute(W + "type", "dxa")));
                        if (span > 1) tcPr.Add(El("gridSpan", span));
                        if (tc.Background is SolidColorBrush sb && sb.Color.A > 0)
                            tcPr.Add(new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "color", "auto"), new XAttribute(W + "fill", Hex6(sb.Color))));
                        var tc2 = new XElement(W + "tc", tcPr);
                        WriteBlocks(tc.Blocks, tc2, c, 0);
                        // A cell whose blocks end in a table, or that has no blocks, gets an extra
                        // empty paragraph.
                        XElement last = tc2.Elements().LastOrDefault();
                        if (last == null || last.Name != W + "p") tc2.Add(new XElement(W + "p"));   // OOXML insists a cell ends with a paragraph
                        row.Add(tc2);
                    }
                    tbl.Add(row);
                }
            return tbl;
        }

        /// <summary>
        /// Turns one StyleDef into a paragraph style. Ids starting with "Heading" are treated as
        /// numbered headings: the text after those seven characters becomes the display name
        /// ("Heading2" gives "heading 2") and, minus one, the outlineLvl, and keepNext and
        /// keepLines are set. That suffix must parse as an integer or int.Parse throws. Point
        /// values are multiplied by 20 to get twips; e.g. 12 pt spacing gives 240.
        /// </summary>
        static XElement StyleXml(StyleDef s, bool isDefault)
        {
            var st = new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", s.Id));
            if (isDefault) st.Add(new XAttribute(W + "default", "1"));
            st.Add(El("name", s.Id.StartsWith("Heading", StringComparison.Ordinal) ? "heading " + s.Id.Substring(7) : s.Name));
            // The default style has no parent; every other style is based on Normal and returns to
            // Normal for the next paragraph.
            if (!isDefault) { st.Add(El("basedOn", "Normal")); st.Add(El("next", "Normal")); }
            st.Add(new XElement(W + "qFormat"));

            var ppr = new XElement(W + "pPr");
            if (s.Id.StartsWith("Heading", StringComparison.Ordinal)) { ppr.Add(new XElement(W + "keepNext")); ppr.Add(new XElement(W + "keepLines")); }
            ppr.Add(new XElement(W + "spacing", new XAttribute(W + "before", N(s.SpaceBeforePt * 20)), new XAttribute(W + "after", N(s.SpaceAfterPt * 20))));
            // IndentPt indents both sides by the same amount.
            if (s.IndentPt > 0) ppr.Add(new XElement(W + "ind", new XAttribute(W + "left", N(s.IndentPt * 20)), new XAttribute(W + "right", N(s.IndentPt * 20))));
            if (s.Center) ppr.Add(El("jc", "center"));
            if (s.Id.StartsWith("Heading", StringComparison.Ordinal)) ppr.Add(El("outlineLvl", int.Parse(s.Id.Substring(7)) - 1));
            st.Add(ppr);

            var rPr = new XElement(W + "rPr", new XElement(W + "rFonts", new XAttribute(W + "ascii", s.Font), new XAttribute(W + "hAnsi", s.Font), new XAttribute(W + "cs", s.Font)));
            if (s.Bold) rPr.Add(new XElement(W + "b"));
            if (s.Italic) rPr.Add(new XElement(W + "i"));
            // Color and size are always written from the StyleDef, so a style never inherits them
            // from docDefaults.
            rPr.Add(El("color", Hex6(s.Color)));
            rPr.Add(El("sz", N(s.Pt * 2)));
            rPr.Add(El("szCs", N(s.Pt * 2)));
            st.Add(rPr);
            return st;
        }

        /// <summary>
        /// docDefaults set Calibri at sz 22 (11 pt) and the baseline paragraph spacing, which
        /// RunProps relies on when it omits Calibri. Then come all StyleDefs, with Styles.Normal
        /// marked default, and a Hyperlink character style.
        /// </summary>
        static XElement StylesXml()
        {
            var st = new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W));
            st.Add(new XElement(W + "docDefaults",
                new XElement(W + "rPrDefault", new XElement(W + "rPr", new XElement(W + "rFonts",
                    new XAttribute(W + "ascii", "Calibri"), new XAttribute(W + "hAnsi", "Calibri"), new XAttribute(W + "cs", "Calibri")),
                    El("sz", 22), El("szCs", 22), new XElement(W + "lang", new XAttribute(W + "val", "en-US")))),
                new XElement(W + "pPrDefault", new XElement(W + "pPr", new XElement(W + "spacing",
                    new XAttribute(W + "after", "160"), new XAttribute(W + "line", "259"), new XAttribute(W + "lineRule", "auto"))))));
            foreach (StyleDef s in Styles.All) st.Add(StyleXml(s, s == Styles.Normal));
            st.Add(new XElement(W + "style", new XAttribute(W + "type", "character"), new XAttribute(W + "styleId", "Hyperlink"),
                El("name", "Hyperlink"), new XElement(W + "rPr", El("color", "0563C1"), El("u", "single"))));
            return st;
        }

        /// <summary>
        /// Writes two fixed abstract definitions, id 0 for bullets and id 1 for numbers, with nine
        /// levels each, then the w:num entries collected while writing. Level lvl indents 720 *
        /// (lvl + 1) twips with a 360 hanging marker; 720 twips is 48 px, the same step
        /// WriteParagraph uses for continuations, so their text lines up under the item text.
        /// Bullets cycle through three glyphs and number formats through decimal, lowerLetter and
        /// lowerRoman; lvlText shows only the level's own number, e.g. "%3." at level 2.
        /// </summary>
        static XElement NumberingXml(List<XElement> nums)
        {
            var num = new XElement(W + "numbering", new XAttribute(XNamespace.Xmlns + "w", W));
            string[] bullets = { "•", "◦", "▪" };
            string[] formats = { "decimal", "lowerLetter", "lowerRoman" };
            for (int multi = 0; multi < 2; multi++)
            {
                var abs = new XElement(W + "abstractNum", new XAttribute(W + "abstractNumId", multi), El("multiLevelType", "hybridMultilevel"));
                for (int lvl = 0; lvl < 9; lvl++)
                    abs.Add(new XElement(W + "lvl", new XAttribute(W + "ilvl", lvl), El("start", 1),
                        El("numFmt", multi == 0 ? "bullet" : formats[lvl % 3]),
                        El("lvlText", multi == 0 ? bullets[lvl % 3] : "%" + (lvl + 1) + "."), El("lvlJc", "left"),
                        new XElement(W + "pPr", new XElement(W + "ind", new XAttribute(W + "left", 720 * (lvl + 1)), new XAttribute(W + "hanging", 360)))));
                num.Add(abs);
            }
            // Keeps at least one w:num in the part when no list was written.
            if (nums.Count == 0) nums.Add(new XElement(W + "num", new XAttribute(W + "numId", 1), El("abstractNumId", 0)));
            foreach (XElement n in nums) num.Add(n);
            return num;
        }

        #endregion

        #region reading

        /// <summary>
        /// Three outcomes: null when the parent or child is missing, "" when the child has no
        /// w:val, otherwise the value. Callers rely on the difference; Flag treats "" as on.
        /// </summary>
        static string Val(XElement parent, string child)
        {
            if (parent == null) return null;
            XElement el = parent.Element(W + child);
            if (el == null) return null;
            XAttribute a = el.Attribute(W + "val");
            return a == null ? "" : a.Value;
        }

        /// <summary>
        /// Word overrides a flag with an explicit w:val="0"; present-but-true means on.
        /// </summary>
        static bool? Flag(XElement rpr, string name)
        {
            string v = Val(rpr, name);
            if (v == null) return null;
            // A bare element such as <w:b/> gives "" and thus true, as do "1" and "true".
            return v != "0" && v != "false" && v != "none" && v != "off";
        }

        /// <summary>
        /// Reads a w: attribute as a double with the invariant culture. A missing element or
        /// attribute, or unparsable text, gives null, so callers can chain defaults with ??.
        /// </summary>
        static double? Num(XElement e, string attr)
        {
            if (e == null) return null;
            XAttribute a = e.Attribute(W + attr);
            double d;
            return a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        /// <summary>
        /// Only six-character values are accepted; "auto", other lengths and anything Theme.C
        /// rejects give null, leaving the color unset.
        /// </summary>
        static Color? HexColor(string v)
        {
            if (string.IsNullOrEmpty(v) || v == "auto" || v.Length != 6) return null;
            try { return Theme.C("#" + v); }
            catch { return null; }
        }

        /// <summary>
        /// Maps names of the w:highlight palette to colors. Names not listed give null, and ParseR
        /// then falls back to w:shd.
        /// </summary>
        static Color? HighlightColor(string v)
        {
            switch (v)
            {
                case "yellow": return Theme.C("#FFFF00");
                case "green": return Theme.C("#00FF00");
                case "cyan": return Theme.C("#00FFFF");
                case "magenta": return Theme.C("#FF00FF");
                case "blue": return Theme.C("#0000FF");
                case "red": return Theme.C("#FF0000");
                case "lightGray": return Theme.C("#D3D3D3");
                case "darkGray": return Theme.C("#A9A9A9");
                default: return null;
            }
        }

        /// <summary>
        /// Run formatting in which null means not set at this layer. Over returns a new object
        /// where the non-null values of o win, so layers stack as lower.Over(higher) and neither
        /// input is changed.
        /// </summary>
        class RProps
        {
            public bool? B, I, U, Strike;
            public double? SizePx;
            public string Font;
            public Color? Color, Shade;

            public RProps Over(RProps o) => new RProps
            {
                B = o.B ?? B, I = o.I ?? I, U = o.U ?? U, Strike = o.Strike ?? Strike,
                SizePx = o.SizePx ?? SizePx, Font = o.Font ?? Font, Color = o.Color ?? Color, Shade = o.Shade ?? Shade
            };
        }

        /// <summary>
        /// Paragraph formatting layered the same way as RProps; Before, After, Left and FirstLine
        /// are in px.
        /// </summary>
        class PProps
        {
            public double? Before, After, Left, FirstLine;
            public TextAlignment? Align;

            public PProps Over(PProps o) => new PProps
            {
                Before = o.Before ?? Before, After = o.After ?? After, Left = o.Left ?? Left,
                FirstLine = o.FirstLine ?? FirstLine, Align = o.Align ?? Align
            };
        }

        /// <summary>
        /// One parsed w:style: its own properties and the id it inherits from, not yet resolved.
        /// </summary>
        class StyleInfo { public string BasedOn; public RProps R = new RProps(); public PProps P = new PProps(); }

        /// <summary>
        /// Reading state built before the body: the main part for resolving relationships, the
        /// default paragraph style id, all styles by id, the docDefaults layers, and per numId the
        /// bullet flag of each of the nine levels.
        /// </summary>
        class RCtx
        {
            public PackagePart Doc;
            public string DefaultPara;
            public Dictionary<string, StyleInfo> Styles = new Dictionary<string, StyleInfo>();
            public RProps DefaultR = new RProps();
            public PProps DefaultP = new PProps();
            public Dictionary<string, bool[]> NumBullet = new Dictionary<string, bool[]>();

            /// <summary>
            /// Flattens a style and its basedOn chain, the base first; the chain is cut after 20 steps.
            /// </summary>
            public void Resolve(string id, out RProps r, out PProps p)
            {
                r = new RProps();
                p = new PProps();
                var chain = new List<StyleInfo>();
                StyleInfo s;
                int steps = 0;
                // Insert(0, ...) puts the base first, so derived styles are applied last and win;
                // e.g. Heading1 based on Normal gives [Normal, Heading1]. The step limit also
                // stops basedOn cycles, and an unknown id simply ends the chain.
                while (id != null && Styles.TryGetValue(id, out s) && steps++ < 20)
                {
                    chain.Insert(0, s);
                    id = s.BasedOn;
                }
                foreach (StyleInfo info in chain)
                {
                    r = r.Over(info.R);
                    p = p.Over(info.P);
                }
            }
        }

        /// <summary>
        /// Parses one w:rPr, leaving absent properties null so they do not override lower layers. A
        /// null rPr gives an empty layer.
        /// </summary>
        static RProps ParseR(XElement rpr)
        {
            var p = new RProps();
            if (rpr == null) return p;
            p.B = Flag(rpr, "b"); p.I = Flag(rpr, "i"); p.Strike = Flag(rpr, "strike");
            string u = Val(rpr, "u");
            if (u != null) p.U = u != "none";   // "single", "double", "thick", "wave"... all cross the line we draw
            double? hp = Num(rpr.Element(W + "sz"), "val");
            // w:sz counts half-points, so 24 is halved to 12 before being passed to Styles.Pt.
            if (hp.HasValue) p.SizePx = Styles.Pt(hp.Value / 2);
            p.Color = HexColor(Val(rpr, "color"));
            XElement rf = rpr.Element(W + "rFonts");
            if (rf != null)
            {
                // An explicit font name wins over a theme reference. Theme fonts are not looked
                // up: major theme fonts map to Calibri Light and all others to Calibri.
                XAttribute a = rf.Attribute(W + "ascii") ?? rf.Attribute(W + "hAnsi");
                if (a != null) p.Font = a.Value;
                else
                {
                    XAttribute t = rf.Attribute(W + "asciiTheme") ?? rf.Attribute(W + "hAnsiTheme");
                    if (t != null) p.Font = t.Value.StartsWith("major", StringComparison.Ordinal) ? "Calibri Light" : "Calibri";
                }
            }
            // A named highlight takes precedence; the w:shd fill is used only when there is none.
            p.Shade = HighlightColor(Val(rpr, "highlight"));
            XElement shd = rpr.Element(W + "shd");
            if (shd != null && p.Shade == null)
            {
                XAttribute fill = shd.Attribute(W + "fill");
                if (fill != null) p.Shade = HexColor(fill.Value);
            }
            return p;
        }

        /// <summary>
        /// Converts twips to px by dividing by Twip; e.g. after="160" gives about 10.67 px. left
        /// falls back to the start attribute. hanging is read after firstLine, so it wins when both
        /// are present and is stored as a negative first-line indent. jc values not matched below,
        /// such as left or start, map to Left.
        /// </summary>
        static PProps ParseP(XElement ppr)
        {
            var p = new PProps();
            if (ppr == null) return p;
            XElement sp = ppr.Element(W + "spacing");
            double? v;
            if ((v = Num(sp, "before")).HasValue) p.Before = v.Value / Twip;
            if ((v = Num(sp, "after")).HasValue) p.After = v.Value / Twip;
            XElement ind = ppr.Element(W + "ind");
            if ((v = Num(ind, "left") ?? Num(ind, "start")).HasValue) p.Left = v.Value / Twip;
            if ((v = Num(ind, "firstLine")).HasValue) p.FirstLine = v.Value / Twip;
            if ((v = Num(ind, "hanging")).HasValue) p.FirstLine = -v.Value / Twip;
            string jc = Val(ppr, "jc");
            if (jc != null)
                p.Align = jc == "center" ? TextAlignment.Center : jc == "right" || jc == "end" ? TextAlignment.Right
                        : jc == "both" || jc == "distribute" ? TextAlignment.Justify : TextAlignment.Left;
            return p;
        }

        /// <summary>
        /// Sets only the properties that are specified, so unset ones keep inheriting in WPF.
        /// Shading and decorations are applied only to inlines; a style's shading or underline
        /// reaches the runs through the resolved RProps passed down from ReadParagraph. Decorations
        /// are replaced as a whole and only when underline or strike is on; an explicit off changes
        /// nothing.
        /// </summary>
        static void ApplyR(TextElement e, RProps p)
        {
            if (p.Font != null) e.FontFamily = new FontFamily(p.Font);
            if (p.SizePx.HasValue) e.FontSize = p.SizePx.Value;
            if (p.B.HasValue) e.FontWeight = p.B.Value ? FontWeights.Bold : FontWeights.Normal;
            if (p.I.HasValue) e.FontStyle = p.I.Value ? FontStyles.Italic : FontStyles.Normal;
            if (p.Color.HasValue) e.Foreground = new SolidColorBrush(p.Color.Value);
            var inline = e as Inline;
            if (inline != null)
            {
                if (p.Shade.HasValue) inline.Background = new SolidColorBrush(p.Shade.Value);
                if ((p.U == true) || (p.Strike == true))
                {
                    var col = new TextDecorationCollection();
                    if (p.U == true) col.Add(TextDecorations.Underline[0]);
                    if (p.Strike == true) col.Add(TextDecorations.Strikethrough[0]);
                    inline.TextDecorations = col;
                }
            }
        }

        /// <summary>
        /// Returns the target of the first relationship of this type whose part exists, or null.
        /// Targets resolve relative to the source part, so "styles.xml" from /word/document.xml
        /// becomes /word/styles.xml.
        /// </summary>
        static PackagePart RelatedPart(PackagePart from, string relType)
        {
            foreach (PackageRelationship rel in from.GetRelationshipsByType(relType))
            {
                Uri uri = PackUriHelper.ResolvePartUri(from.Uri, rel.TargetUri);
                if (from.Package.PartExists(uri)) return from.Package.GetPart(uri);
            }
            return null;
        }

        /// <summary>
        /// Opens the package read-only with shared read access. Styles and numbering are loaded
        /// before the body because ReadParagraph and NewList consult them. Page size and margins
        /// come from the body's sectPr; values that are absent keep PageSetup's defaults, and a
        /// missing margin side counts as 1440 twips (96 px).
        /// </summary>
        public static FlowDocument Load(string path, out PageSetup page)
        {
            page = new PageSetup();
            FlowDocument doc = Styles.BlankDocument();
            var ctx = new RCtx();

            using (Package pkg = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                PackagePart docPart = null;
                // Matching the relationship type by suffix accepts any namespace prefix before
                // "/officeDocument"; when several match, the last one whose part exists is used.
                foreach (PackageRelationship rel in pkg.GetRelationships())
                    if (rel.RelationshipType.EndsWith("/officeDocument", StringComparison.Ordinal))
                    {
                        // Package-level targets resolve against the package root.
                        Uri uri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
                        if (pkg.PartExists(uri)) docPart = pkg.GetPart(uri);
                    }
                if (docPart == null) throw new InvalidDataException("This file is not a Word document.");
                ctx.Doc = docPart;

                PackagePart stylesPart = RelatedPart(docPart, RelStyles);
                if (stylesPart != null) LoadStyles(ctx, XDocument.Load(stylesPart.GetStream()).Root);
                PackagePart numPart = RelatedPart(docPart, RelNumbering);
                if (numPart != null) LoadNumbering(ctx, XDocument.Load(numPart.GetStream()).Root);

                // Defaults at the root set the baseline; named styles refine it.
                if (ctx.DefaultR.Font != null) doc.FontFamily = new FontFamily(ctx.DefaultR.Font);
                // The document's font and size give the baseline from docDefaults; paragraphs
                // apply their resolved values on top.
                if (ctx.DefaultR.SizePx.HasValue) doc.FontSize = ctx.DefaultR.SizePx.Value;

                XDocument main = XDocument.Load(docPart.GetStream());
                XElement body = main.Root.Element(W + "body");
                if (body == null) throw new InvalidDataException("The document has no body.");
                ReadBlocks(body.Elements(), doc.Blocks, ctx);
                // An empty body still yields one empty paragraph, so the document is never without
                // blocks.
                if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph());

                XElement sect = body.Element(W + "sectPr");
                if (sect != null)
                {
                    XElement pg = sect.Element(W + "pgSz");
                    double? cw = Num(pg, "w"), ch = Num(pg, "h");
                    // Width and height are taken only as a pair; e.g. w="12240" gives 816 px.
                    if (cw.HasValue && ch.HasValue) { page.Width = cw.Value / Twip; page.Height = ch.Value / Twip; }
                    XElement mar = sect.Element(W + "pgMar");
                    if (mar != null)
                        page.Margins = new Thickness(
                            (Num(mar, "left") ?? 1440) / Twip, (Num(mar, "top") ?? 1440) / Twip,
                            (Num(mar, "right") ?? 1440) / Twip, (Num(mar, "bottom") ?? 1440) / Twip);
                }
            }
            return doc;
        }

        /// <summary>
        /// Reads docDefaults into the context, then every style that has an id, keyed by id so a
        /// later duplicate replaces an earlier one. The default paragraph style is the paragraph
        /// style marked default "1" or "true"; if several are, the last wins. Without a default
        /// size, 10 pt is assumed.
        /// </summary>
        static void LoadStyles(RCtx c, XElement root)
        {
            XElement defaults = root.Element(W + "docDefaults");
            if (defaults != null)
            {
                XElement rpr = defaults.Element(W + "rPrDefault");
                if (rpr != null) c.DefaultR = ParseR(rpr.Element(W + "rPr"));
                XElement ppr = defaults.Element(W + "pPrDefault");
                if (ppr != null) c.DefaultP = ParseP(ppr.Element(W + "pPr"));
            }
            if (!c.DefaultR.SizePx.HasValue) c.DefaultR.SizePx = Styles.Pt(10);

            foreach (XElement s in root.Elements(W + "style"))
            {
                XAttribute id = s.Attribute(W + "styleId");
                if (id == null) continue;
                var info = new StyleInfo { BasedOn = Val(s, "basedOn"), R = ParseR(s.Element(W + "rPr")), P = ParseP(s.Element(W + "pPr")) };
                c.Styles[id.Value] = info;
                XAttribute type = s.Attribute(W + "type"), def = s.Attribute(W + "default");
                if (type != null && type.Value == "paragraph" && def != null && (def.Value == "1" || def.Value == "true"))
                    c.DefaultPara = id.Value;
            }
        }

        static void LoadNumbering(RCtx c, XElement root)
        {
            var abs = new Dictionary<string, bool[]>();   // bullet (true) vs numbered (false)
            foreach (XElement an in root.Elements(W + "abstractNum"))
            {
                // Levels an abstractNum does not define stay true, that is bullets; numFmt "none"
                // also counts as a bullet, so such levels never get numbers.
                bool[] bullets = new bool[9];
                for (int i = 0; i < 9; i++) bullets[i] = true;
                foreach (XElement lvl in an.Elements(W + "lvl"))
                {
                    double? ilvl = Num(lvl, "ilvl");
                    if (ilvl.HasValue && ilvl.Value >= 0 && ilvl.Value < 9)
                        bullets[(int)ilvl.Value] = Val(lvl, "numFmt") == "bullet" || Val(lvl, "numFmt") == "none";
                }
                XAttribute id = an.Attribute(W + "abstractNumId");
                if (id != null) abs[id.Value] = bullets;
            }
            // Each w:num maps to the flags of its abstractNum, and nums with the same abstractNum
            // share one array. Nums whose abstractNum is unknown are not added, and NewList treats
            // them as bullets; lvlOverride is not read.
            foreach (XElement n in root.Elements(W + "num"))
            {
                XAttribute numId = n.Attribute(W + "numId");
                string realId = Val(n, "abstractNumId");
                if (numId != null && realId != null && abs.TryGetValue(realId, out bool[] b))
                    c.NumBullet[numId.Value] = b;
            }
        }

        /// <summary>
        /// Rebuilds nested WPF lists from Word's flat numbered paragraphs. stack holds the open
        /// list of each level, indexed by level, and stackId is the numId of the current tree.
        /// Numbered paragraphs push or pop to their ilvl and become new items; unnumbered
        /// paragraphs indented in whole 48 px steps join the last item of the matching level; any
        /// other paragraph or table closes the tree. Content controls are read recursively with a
        /// fresh stack, and the outer list state is left as it was; other element types are ignored
        /// without touching the stack.
        /// </summary>
        static void ReadBlocks(IEnumerable<XElement> els, BlockCollection target, RCtx c)
        {
            var stack = new List<System.Windows.Documents.List>();
            string stackId = null;
            foreach (XElement el in els)
            {
                if (el.Name == W + "p")
                {
                    XElement ppr = el.Element(W + "pPr");
                    XElement numPr = ppr != null ? ppr.Element(W + "numPr") : null;
                    string numId = Val(numPr, "numId");
                    Paragraph p = ReadParagraph(el, c);

                    if (numId != null && numId != "0")
                    {
                        // ilvl is clamped to 0..8, and a missing ilvl counts as 0.
                        int level = (int)Math.Max(0, Math.Min(8, Num(numPr != null ? numPr.Element(W + "ilvl") : null, "val") ?? 0));
                        // Consecutive paragraphs with the same numId share one list tree; a change
                        // of numId at level 0 starts a new top-level list, while deeper levels join
                        // the current tree.
                        if (stack.Count == 0 || (stackId != numId && level == 0))
                        {
                            stack.Clear(); stackId = numId;
                            System.Windows.Documents.List root = NewList(c, numId, 0);
                            target.Add(root); stack.Add(root);
                        }
                        while (stack.Count - 1 < level)            // push for the level we stepped into
                        {
                            System.Windows.Documents.List parent = stack[stack.Count - 1];
                            // Jumping levels, e.g. ilvl 0 straight to 2, needs an item to hang
                            // each sublist on, so an empty item is created where none exists.
                            if (parent.ListItems.Count == 0) parent.ListItems.Add(new ListItem());
                            System.Windows.Documents.List child = NewList(c, numId, stack.Count);
                            parent.ListItems.LastListItem.Blocks.Add(child);
                            stack.Add(child);
                        }
                        while (stack.Count - 1 > level) stack.RemoveAt(stack.Count - 1);

                        p.Margin = new Thickness(0, p.Margin.Top, 0, p.Margin.Bottom);   // markers replace the indentation
                        p.TextIndent = 0;
                        stack[stack.Count - 1].ListItems.Add(new ListItem(p));
                    }
                    else
                    {
                        double? indLeft = Num(ppr != null ? ppr.Element(W + "ind") : null, "left");
                        // e.g. left="1440" is 96 px, a multiple of 48, so the paragraph joins
                        // level 96 / 48 - 1 = 1, clamped to the open depth. The lifted comparison
                        // indLeft > 0 is false when indLeft is null.
                        if (stack.Count > 0 && indLeft > 0 && indLeft.Value / Twip % 48 == 0)
                        {
                            // A further paragraph of a list item has no numPr, only the indentation
                            // of its level in whole 48 px steps, so it joins the last item of that
                            // level. Other indents, such as Quote's, end the list.
                            int lvl = (int)Math.Max(0, Math.Min(stack.Count - 1, Math.Round(indLeft.Value / Twip / 48) - 1));
                            while (stack.Count - 1 > lvl) stack.RemoveAt(stack.Count - 1);
                            // The list supplies the indentation, so the paragraph's own left
                            // margin and first-line indent are cleared as for numbered items.
                            p.Margin = new Thickness(0, p.Margin.Top, 0, p.Margin.Bottom);
                            p.TextIndent = 0;
                            stack[stack.Count - 1].ListItems.LastListItem.Blocks.Add(p);
                            continue;
                        }
                        // Any other plain paragraph or a table ends the current list, so a later
                        // paragraph with the same numId starts a fresh list.
                        stack.Clear(); stackId = null;
                        target.Add(p);
                    }
                }
                else if (el.Name == W + "tbl")
                {
                    // A table closes any open list.
                    stack.Clear(); stackId = null;
                    target.Add(ReadTable(el, c));
                }
                else if (el.Name == W + "sdt")
                {
                    XElement content = el.Element(W + "sdtContent");
                    if (content != null) ReadBlocks(content.Elements(), target, c);
                }
            }
        }

        /// <summary>
        /// The marker comes from the level's bullet flag, and numIds missing from NumBullet are
        /// bullets. Bullet lists use Disc at level 0, then Square at odd and Circle at even levels;
        /// numbered lists use Decimal, LowerLatin, then LowerRoman for every deeper level. Only
        /// top-level lists get a bottom margin.
        /// </summary>
        static System.Windows.Documents.List NewList(RCtx c, string numId, int level)
        {
            bool bullet = !c.NumBullet.TryGetValue(numId, out bool[] bullets) || bullets[Math.Min(8, level)];
            var l = new System.Windows.Documents.List
            {
                MarkerStyle = bullet ? (level == 0 ? TextMarkerStyle.Disc : level % 2 == 0 ? TextMarkerStyle.Circle : TextMarkerStyle.Square)
                                     : (level == 0 ? TextMarkerStyle.Decimal : level == 1 ? TextMarkerStyle.LowerLatin : TextMarkerStyle.LowerRoman),
                Margin = new Thickness(0, 0, 0, level == 0 ? Styles.Pt(8) : 0)
            };
            return l;
        }

        /// <summary>
        /// Paragraph formatting is layered as docDefaults, then the style chain, then direct pPr.
        /// Run formatting is docDefaults then the style chain, and is passed to ReadInlines as the
        /// base each run's own rPr refines. Without pStyle, the document's default paragraph style
        /// applies.
        /// </summary>
        static Paragraph ReadParagraph(XElement el, RCtx c)
        {
            var para = new Paragraph();
            XElement ppr = el.Element(W + "pPr");
            string styleId = Val(ppr, "pStyle") ?? c.DefaultPara;
            RProps r; PProps p;
            c.Resolve(styleId, out r, out p);
            RProps rp = c.DefaultR.Over(r);
            PProps pp = c.DefaultP.Over(p).Over(ParseP(ppr));

            ApplyR(para, rp);
            // Tag records the style for WriteParagraph to write back as pStyle, only when Styles
            // knows the id and it is not Normal; the stored value is the Id returned by
            // Styles.ById.
            if (styleId != null && Styles.ById(styleId) != null && styleId != "Normal") para.Tag = Styles.ById(styleId).Id;
            // The right margin is always 0; a missing after-spacing falls back to a fixed bottom
            // margin rather than 0.
            para.Margin = new Thickness(pp.Left ?? 0, pp.Before ?? 0, 0, pp.After ?? Styles.Pt(8));
            if (pp.FirstLine.HasValue) para.TextIndent = pp.FirstLine.Value;
            if (pp.Align.HasValue) para.TextAlignment = pp.Align.Value;
            if (ppr != null && ppr.Element(W + "pageBreakBefore") != null) para.BreakPageBefore = true;

            ReadInlines(el.Elements(), para.Inlines, c, rp);
            return para;
        }

        /// <summary>
        /// Elements outside the w namespace are skipped; the wrappers listed below are descended
        /// into. Any other element, including tracked deletions (w:del), is dropped with its text.
        /// </summary>
        static void ReadInlines(IEnumerable<XElement> els, InlineCollection target, RCtx c, RProps baseR)
        {
            foreach (XElement el in els)
            {
                string name = el.Name.LocalName;
                if (el.Name.Namespace != W) continue;   // skip mc:, m:, w14: wrappers
                if (name == "r") ReadRun(el, target, c, baseR);
                else if (name == "hyperlink")
                {
                    var link = new Hyperlink();
                    XAttribute id = el.Attribute(R + "id");
                    if (id != null)
                        try
                        {
                            PackageRelationship rel = c.Doc.GetRelationship(id.Value);
                            // Only absolute targets are kept. A hyperlink without r:id, or whose
                            // relationship is missing, keeps its text with no NavigateUri.
                            if (rel.TargetUri.IsAbsoluteUri) link.NavigateUri = rel.TargetUri;
                        }
                        catch { /* dangling relationship: keep the text, drop the link */ }
                    ReadInlines(el.Elements(), link.Inlines, c, baseR);
                    target.Add(link);
                }
                else if (name == "ins" || name == "smartTag" || name == "customXml" || name == "fldSimple" || name == "bdo" || name == "dir")
                    ReadInlines(el.Elements(), target, c, baseR);   // tracked insertions, field results, smart tags: just the text
                else if (name == "sdt")
                {
                    XElement content = el.Element(W + "sdtContent");
                    if (content != null) ReadInlines(content.Elements(), target, c, baseR);
                }
            }
        }

        /// <summary>
        /// Run formatting is the paragraph's base, then the character style chain with its
        /// paragraph properties discarded, then direct rPr. Text gathers in sb and flush turns it
        /// into one Run with those properties. Breaks and images flush first so order is kept:
        /// text, br, text yields Run, LineBreak, Run.
        /// </summary>
        static void ReadRun(XElement r, InlineCollection target, RCtx c, RProps baseR)
        {
            XElement rpr = r.Element(W + "rPr");
            RProps props = baseR;
            string rStyle = Val(rpr, "rStyle");
            if (rStyle != null) { RProps rs; PProps ignored; c.Resolve(rStyle, out rs, out ignored); props = props.Over(rs); }
            props = props.Over(ParseR(rpr));

            var sb = new StringBuilder();
            Action flush = () =>
            {
                if (sb.Length == 0) return;
                var run = new Run { Text = sb.ToString() };
                ApplyR(run, props);
                target.Add(run);
                sb.Length = 0;
            };
            foreach (XElement ch in r.Elements())
            {
                string n = ch.Name.LocalName;
                if (n == "t") sb.Append(ch.Value);
                else if (n == "tab") sb.Append('\t');
                else if (n == "noBreakHyphen") sb.Append('-');
                else if (n == "br" || n == "cr")
                {
                    flush();
                    XAttribute t = ch.Attribute(W + "type");
                    // A br or cr without a type, or with textWrapping, becomes a LineBreak.
                    if (t == null || t.Value == "textWrapping") target.Add(new LineBreak());
                    // page and column breaks are dropped
                }
                else if (n == "drawing" || n == "pict")
                {
                    flush();
                    System.Windows.Controls.Image img = ReadImage(ch, c);
                    if (img != null) target.Add(new InlineUIContainer(img));
                }
            }
            flush();
        }

        /// <summary>
        /// Finds the first a:blip with r:embed anywhere inside the drawing, copies the target part
        /// into memory and decodes it with Bitmap. The displayed size comes from wp:extent in EMU,
        /// e.g. cx="1905000" gives 200 px; Stretch.Fill makes the image take that size even if the
        /// ratio differs. Any failure, such as a missing relationship or part or an undecodable
        /// image, returns null and the image is left out.
        /// </summary>
        static System.Windows.Controls.Image ReadImage(XElement drawing, RCtx c)
        {
            XElement blip = drawing.Descendants(A + "blip").FirstOrDefault();
            XAttribute embed = blip != null ? blip.Attribute(R + "embed") : null;
            if (embed == null) return null;   // linked images or shapes without a bitmap: skip
            try
            {
                PackageRelationship rel = c.Doc.GetRelationship(embed.Value);
                Uri uri = PackUriHelper.ResolvePartUri(c.Doc.Uri, rel.TargetUri);
                PackagePart part = c.Doc.Package.GetPart(uri);
                var ms = new MemoryStream();
                using (Stream s = part.GetStream()) s.CopyTo(ms);
                BitmapImage bmp = Bitmap(ms.ToArray());
                var img = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.Fill };
                XElement extent = drawing.Descendants(WP + "extent").FirstOrDefault();
                double cx, cy;
                if (extent != null && double.TryParse((string)extent.Attribute("cx"), NumberStyles.Float, CultureInfo.InvariantCulture, out cx)
                    && double.TryParse((string)extent.Attribute("cy"), NumberStyles.Float, CultureInfo.InvariantCulture, out cy))
                {
                    img.Width = cx / Emu; img.Height = cy / Emu;
                }
                else { img.Width = bmp.PixelWidth; img.Height = bmp.PixelHeight; }   // no extent: natural size
                return img;
            }
            catch { return null; }
        }

        /// <summary>
        /// The column count is the larger of the declared grid columns and the widest row's span
        /// total, and at least 1. gridCol widths are not used, so WPF shares the width among
        /// columns. Every cell gets a fixed gray border and padding; from tcPr only gridSpan and
        /// the shading fill are read. Cell content is read through ReadBlocks, so lists and nested
        /// tables inside cells are rebuilt the same way.
        /// </summary>
        static Table ReadTable(XElement tbl, RCtx c)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, Styles.Pt(8)) };
            XElement grid = tbl.Element(W + "tblGrid");
            int cols = grid != null ? grid.Elements(W + "gridCol").Count() : 0;   // at least as many as the grid declares

            var group = new TableRowGroup();
            foreach (XElement tr in tbl.Elements(W + "tr"))
            {
                var row = new TableRow();
                int n = 0;
                foreach (XElement tc in tr.Elements(W + "tc"))
                {
                    var cell = new TableCell();
                    cell.BorderBrush = Theme.B("#A6A6A6");
                    cell.BorderThickness = new Thickness(0.75);
                    cell.Padding = new Thickness(6, 3, 6, 3);
                    XElement tcPr = tc.Element(W + "tcPr");
                    double? span = Num(tcPr != null ? tcPr.Element(W + "gridSpan") : null, "val");
                    if (span.HasValue && span.Value > 1) cell.ColumnSpan = (int)span.Value;
                    XElement shd = tcPr != null ? tcPr.Element(W + "shd") : null;
                    if (shd != null)
                    {
                        Color? col = HexColor((string)shd.Attribute(W + "fill"));
                        if (col.HasValue) cell.Background = new SolidColorBrush(col.Value);
                    }
                    ReadBlocks(tc.Elements(), cell.Blocks, c);
                    foreach (Block b in cell.Blocks) if (b is Paragraph bp) bp.Margin = new Thickness(bp.Margin.Left, 0, 0, 0);   // cell padding already spaces the lines
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                    row.Cells.Add(cell);
                    // ColumnSpan is 1 for cells without gridSpan, so n counts grid columns.
                    n += cell.ColumnSpan;
                }
                cols = Math.Max(cols, n);
                group.Rows.Add(row);
            }
            // At least one column is added, so a table without rows or grid still has one.
            for (int i = 0; i < Math.Max(1, cols); i++) table.Columns.Add(new TableColumn());
            table.RowGroups.Add(group);
            return table;
        }

        #endregion
    }
}
