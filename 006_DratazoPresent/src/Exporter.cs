/*
 * Turns a Presentation into three outputs: one PNG per slide, a printed FixedDocument, or a .pptx
 * package. PNGs and print pages come from SlideRender's own rendering. The .pptx is built from XML
 * strings written into System.IO.Packaging parts and linked by relationships. ExportPptx writes
 * parts in this order: the presentation part, the theme, one master, one blank layout, then each
 * slide with its images, then the property parts. SlideXml and ExportPptx share a contract:
 * SlideXml hands out image relationship ids in element order, and ExportPptx walks the same
 * elements in the same order to create the image parts those ids point to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Present
{
    /// <summary>
    /// Holds no fields, so every call works only from its arguments.
    /// </summary>
    public static class Exporter
    {
        // ---------- PNG images: the same slide, one file per slide ----------

        public static int ExportPngs(Presentation p, string dir, int pw, int ph)
        {
            // CreateDirectory leaves an existing directory as it is, so exporting into a folder
            // that already exists does not fail.
            Directory.CreateDirectory(dir);
            DesignTheme theme = p.Design;
            for (int i = 0; i < p.Slides.Count; i++)
            {
                BitmapSource bmp = SlideRender.RenderBitmap(p.Slides[i], theme, pw, ph);
                // File names are 1-based: slide index 0 is saved as Slide1.png and index 4 as
                // Slide5.png.
                SlideRender.SavePng(bmp, Path.Combine(dir, "Slide" + (i + 1) + ".png"));
            }
            // One file is saved per loop pass, so this count equals the number of PNGs written; an
            // empty deck returns 0 and leaves only the directory.
            return p.Slides.Count;
        }

        // ---------- printing: the print dialog ----------

        // Landscape setup for the PrintDialog - reflection keeps every PrintTicket enum type out
        // of the compiler's hands, so no assembly reference is needed
        private static void SetLandscape(PrintDialog pd)
        {
            // Any failure while getting or setting these properties is swallowed, so the dialog
            // simply keeps its default orientation.
            try
            {
                var propTicket = typeof(PrintDialog).GetProperty("PrintTicket");
                object ticket = propTicket.GetValue(pd, null);
                // Without a ticket there is nothing to set the orientation on.
                if (ticket == null) return;
                var ori = ticket.GetType().GetProperty("PageOrientation");
                // Enum.Parse needs the enum type itself, so a nullable property type is unwrapped
                // first; for a non-nullable type GetUnderlyingType returns null and the declared
                // type is used.
                Type t = Nullable.GetUnderlyingType(ori.PropertyType) ?? ori.PropertyType;
                ori.SetValue(ticket, Enum.Parse(t, "Landscape"), null);
            }
            catch { }
        }

        // A FixedDocument out of the slides, each page the exact render the editor shows;
        // pw/ph are the printable device page size in DIPs
        public static FixedDocument BuildDocument(Presentation p, double pw, double ph)
        {
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = new Size(pw, ph);
            DesignTheme theme = p.Design;
            // The margin is 4% of the shorter page side, and the scale is the smaller of the width
            // and height ratios, so the slide fits inside the margins without changing its aspect
            // ratio. Example: for a 1056x816 page the margin is 32.64, which leaves a
            // 990.72x750.72 box.
            double margin = Math.Min(pw, ph) * 0.04;
            double s = Math.Min((pw - 2 * margin) / SlideRender.SlideW, (ph - 2 * margin) / SlideRender.SlideH);
            double w = SlideRender.SlideW * s;
            double h = SlideRender.SlideH * s;
            foreach (Slide sl in p.Slides)
            {
                var page = new FixedPage();
                page.Width = pw;
                page.Height = ph;
                page.Background = Brushes.White;
                // A thin gray outline marks the slide edge on the white page.
                var frame = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(176, 176, 176)), BorderThickness = new Thickness(0.5) };
                // The slide visual is built at its native size, and the Viewbox scales it down to
                // the fitted w by h.
                var vb = new Viewbox { Width = w, Height = h, Child = SlideRender.BuildSlide(sl, theme, false) };
                frame.Child = vb;
                // Splitting the leftover space equally on both sides centres the framed slide on
                // the page.
                FixedPage.SetLeft(frame, (pw - w) / 2);
                FixedPage.SetTop(frame, (ph - h) / 2);
                page.Children.Add(frame);
                // Measure, Arrange and UpdateLayout run a layout pass now, so the page has its
                // final sizes before the paginator hands it to the printer.
                page.Measure(new Size(pw, ph));
                page.Arrange(new Rect(0, 0, pw, ph));
                page.UpdateLayout();
                var pc = new PageContent();
                pc.Child = page;
                doc.Pages.Add(pc);
            }
            return doc;
        }

        public static bool Print(Window owner, Presentation p, string name)
        {
            var pd = new PrintDialog();
            SetLandscape(pd);
            // Page ranges are switched off, so the whole deck is printed.
            pd.UserPageRangeEnabled = false;
            bool? ok = pd.ShowDialog();
            // A cancelled or closed dialog returns false or null, and nothing is printed.
            if (ok != true) return false;
            double pw = pd.PrintableAreaWidth, ph = pd.PrintableAreaHeight;
            // If the driver reports no printable area, the fallback is 1056x816 DIPs, which at 96
            // DIPs per inch is an 11x8.5 inch landscape page.
            if (pw <= 0 || ph <= 0) { pw = 1056; ph = 816; }
            FixedDocument doc = BuildDocument(p, pw, ph);
            pd.PrintDocument(doc.DocumentPaginator, name);
            return true;
        }

        // ---------- .pptx export (System.IO.Packaging for the container, the parts as XML text) ----------

        private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NsP = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        private const string CtBase = "application/vnd.openxmlformats-officedocument.presentationml.";
        /// <summary>
        /// Slide coordinates are treated as points, so the 960x540 grid used below becomes
        /// 12192000x6858000 EMUs. That is the sldSz written into the presentation part.
        /// </summary>
        private const long Emu = 12700;   // one Office point

        /// <summary>
        /// Namespace declarations for the a, r and p prefixes, added to each PresentationML root
        /// element.
        /// </summary>
        private static string Ns { get { return " xmlns:a=\"" + NsA + "\" xmlns:r=\"" + NsR + "\" xmlns:p=\"" + NsP + "\""; } }

        /// <summary>
        /// Converts points to EMUs, rounding to the nearest whole EMU and formatting with the
        /// invariant culture. Example: E(7.2) = 91440.
        /// </summary>
        private static string E(double units) { return ((long)Math.Round(units * Emu)).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Only red, green and blue are written, so alpha is dropped. Example: (255, 0, 128) gives
        /// "FF0080".
        /// </summary>
        private static string Hex6(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>
        /// SecurityElement.Escape replaces the XML special characters, and the ?? turns a null
        /// input into an empty attribute or text value.
        /// </summary>
        private static string X(string s) { return SecurityElement.Escape(s) ?? ""; }

        private static string Solid(Color c) { return "<a:solidFill><a:srgbClr val=\"" + Hex6(c) + "\"/></a:solidFill>"; }

        /// <summary>
        /// Package.CreatePart throws if the URI already exists, so each caller has to pass a part
        /// name that has not been used yet.
        /// </summary>
        private static void WritePart(Package pkg, string uri, string contentType, byte[] data)
        {
            PackagePart part = pkg.CreatePart(new Uri(uri, UriKind.Relative), contentType, CompressionOption.Normal);
            using (Stream s = part.GetStream(FileMode.Create, FileAccess.Write))
                s.Write(data, 0, data.Length);
        }

        private static void WriteXml(Package pkg, string uri, string contentType, string xml)
        {
            // The encoding is UTF-8 without a byte order mark, and the XML declaration is added in
            // front of the given markup.
            WritePart(pkg, uri, contentType,
                new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml));
        }

        // The empty group every part shares - group container properties over an empty drawing
        private static string EmptyTree()
        {
            // The spTree element is opened here but not closed. Every caller appends its shapes
            // and then writes "</p:spTree>" itself. The group takes shape id 1.
            return "<p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr>" +
                "<p:grpSpPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/><a:chOff x=\"0\" y=\"0\"/><a:chExt cx=\"0\" cy=\"0\"/></a:xfrm></p:grpSpPr>";
        }

        // The embedded image type from its magic bytes
        private static string ImageType(byte[] d, out string ext)
        {
            // PNG is the default, so an array shorter than four bytes, or one with an unknown
            // signature, is labelled image/png.
            ext = "png";
            if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) { ext = "jpeg"; return "image/jpeg"; }
            if (d.Length > 3 && d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F') { ext = "gif"; return "image/gif"; }
            if (d.Length > 3 && d[0] == (byte)'B' && d[1] == (byte)'M') { ext = "bmp"; return "image/bmp"; }
            if (d.Length > 3 && ((d[0] == 'I' && d[1] == 'I') || (d[0] == 'M' && d[1] == 'M'))) { ext = "tiff"; return "image/tiff"; }
            return "image/png";
        }

        private static string Prst(ShapeKind k)
        {
            // Kinds not listed here, including Rectangle, fall through to "rect".
            switch (k)
            {
                case ShapeKind.RoundedRectangle: return "roundRect";
                case ShapeKind.Ellipse: return "ellipse";
                case ShapeKind.Triangle: return "triangle";
                case ShapeKind.Arrow: return "rightArrow";
                case ShapeKind.Line: return "line";
                case ShapeKind.Star: return "star5";
                default: return "rect";
            }
        }

        private static string Xfrm(double x, double y, double w, double h, string extra)
        {
            // Negative sizes are clamped to 0. The extra text is inserted as attributes on the
            // opening a:xfrm tag, for example a flip flag.
            return "<a:xfrm" + extra + "><a:off x=\"" + E(x) + "\" y=\"" + E(y) + "\"/><a:ext cx=\"" + E(Math.Max(0, w)) + "\" cy=\"" + E(Math.Max(0, h)) + "\"/></a:xfrm>";
        }

        private static string DecorShape(int id, string prst, double x, double y, double w, double h, Color? fill, Color? line, string extra)
        {
            // With no fill colour the shape gets noFill. A line colour gives a 19050 EMU (1.5 pt)
            // outline; otherwise the outline is hidden.
            return "<p:sp><p:nvSpPr><p:cNvPr id=\"" + id + "\" name=\"Theme Decoration " + id + "\"/>" +
                "<p:cNvSpPr/><p:nvPr userDrawn=\"1\"/></p:nvSpPr><p:spPr>" +
                Xfrm(x, y, w, h, extra) + "<a:prstGeom prst=\"" + prst + "\"><a:avLst/></a:prstGeom>" +
                (fill.HasValue ? Solid(fill.Value) : "<a:noFill/>") +
                (line.HasValue ? "<a:ln w=\"19050\">" + Solid(line.Value) + "</a:ln>" : "<a:ln><a:noFill/></a:ln>") +
                "</p:spPr></p:sp>";
        }

        // The theme's decoration graphic as plain shapes in every slide
        private static string Decor(DesignTheme t, ref int id)
        {
            // Coordinates are on the 960x540 point grid. Each shape takes the next id through the
            // ref parameter, so the slide's own elements continue numbering after the decoration.
            // A Decor value not listed here adds nothing.
            var d = new StringBuilder();
            switch (t.Decor)
            {
                case Dratazo.Present.Decor.LeftBand:
                    d.Append(DecorShape(id++, "rect", 0, 0, 22, 540, t.Accent, null, ""));
                    d.Append(DecorShape(id++, "rect", 22, 0, 5, 540, t.Accent2, null, ""));
                    break;
                case Dratazo.Present.Decor.BottomBar:
                    d.Append(DecorShape(id++, "rect", 0, 522, 960, 18, t.Accent, null, ""));
                    d.Append(DecorShape(id++, "rect", 0, 518, 960, 4, t.Accent2, null, ""));
                    break;
                case Dratazo.Present.Decor.TopBand:
                    d.Append(DecorShape(id++, "rect", 0, 0, 960, 12, t.Accent, null, ""));
                    d.Append(DecorShape(id++, "rect", 0, 12, 240, 4, t.Accent2, null, ""));
                    break;
                case Dratazo.Present.Decor.Corner:
                    // Both triangles end exactly at the bottom-right corner: 720+240=960 and
                    // 360+180=540, and 845+115=960 and 455+85=540. flipH mirrors each triangle so
                    // it lies against the right edge.
                    d.Append(DecorShape(id++, "rtTriangle", 720, 360, 240, 180, t.Accent, null, " flipH=\"1\""));
                    d.Append(DecorShape(id++, "rtTriangle", 845, 455, 115, 85, t.Accent2, null, " flipH=\"1\""));
                    break;
                case Dratazo.Present.Decor.Frame:
                    // An outline-only rectangle inset 18 points on every side: 18+924+18 = 960 and
                    // 18+504+18 = 540.
                    d.Append(DecorShape(id++, "rect", 18, 18, 924, 504, null, t.Accent, ""));
                    break;
            }
            return d.ToString();
        }

        // One run's <a:rPr> properties (without the trailing "/>")
        private static string RunProps(SlideElement e, double size)
        {
            // sz is in hundredths of a point, so 24 pt is written as 2400.
            string p = " lang=\"en-US\" sz=\"" + ((int)Math.Round(size * 100)).ToString(CultureInfo.InvariantCulture) + "\"";
            if (e.Bold) p += " b=\"1\"";
            if (e.Italic) p += " i=\"1\"";
            if (e.Underline) p += " u=\"sng\"";
            p += " dirty=\"0\"";
            // The escaped font name is used for both the latin and the cs typeface.
            string font = X(e.Font);
            return p + ">" + Solid(e.TextColor) + "<a:latin typeface=\"" + font + "\"/><a:cs typeface=\"" + font + "\"/>";
        }

        // A text body: paragraphs per line, bullets as indents with a marker character
        private static string TextBody(SlideElement e)
        {
            SlideRender.TextInsets(e);
            // Any vertical alignment other than Top or Middle is anchored to the bottom.
            string anchor = e.VAlign == VAlign.Top ? "t" : e.VAlign == VAlign.Middle ? "ctr" : "b";
            // Alignments other than Center, Right or Justify are written as left.
            string algn = e.Align == TextAlignment.Center ? "ctr" : e.Align == TextAlignment.Right ? "r" : e.Align == TextAlignment.Justify ? "just" : "l";

            var b = new StringBuilder();
            // The insets are 7.2 pt left and right (91440 EMU) and 3.6 pt top and bottom (45720
            // EMU). noAutofit keeps the text size as set.
            b.Append("<p:txBody><a:bodyPr wrap=\"square\" lIns=\"" + E(7.2) + "\" tIns=\"" + E(3.6) + "\" rIns=\"" + E(7.2) + "\" bIns=\"" + E(3.6) +
                "\" rtlCol=\"0\" anchor=\"" + anchor + "\"><a:noAutofit/></a:bodyPr><a:lstStyle/>");
            // CRLF is turned into LF before splitting, so each line becomes one paragraph. Empty
            // text still yields a single empty paragraph.
            string[] lines = e.Text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int indent = 0;
                while (indent < lines[i].Length && lines[i][indent] == '\t') indent++;
                string line = lines[i].Substring(indent);
                // The level is capped at 8 only after stripping, so a line with 10 tabs loses all
                // 10 tabs but is written at level 8.
                indent = Math.Min(indent, 8);
                // Bullet text shrinks by a factor of 0.88 per level, for at most four levels.
                // Example: 24 pt at level 2 becomes 24*0.7744 = 18.59 pt, written as sz 1859.
                double sz = e.Bullets ? e.Size * Math.Pow(0.88, Math.Min(indent, 4)) : e.Size;
                string pPr;
                if (e.Bullets)
                {
                    // The hanging indent is 0.95 of the base size. For 24 pt that is 22.8 pt =
                    // 289560 EMU. At level 1 the margin adds 24*1.1 = 26.4 pt = 335280 EMU, giving
                    // marL 624840.
                    long hang = (long)Math.Round(e.Size * 0.95 * Emu);
                    long marL = (long)Math.Round(indent * e.Size * 1.1 * Emu) + hang;
                    // Space before the paragraph is 0.35 of the run size, in hundredths of a
                    // point. Level 0 uses a bullet marker and deeper levels use a dash.
                    pPr = "<a:pPr marL=\"" + marL + "\" lvl=\"" + indent + "\" indent=\"-" + hang + "\" algn=\"" + algn + "\">" +
                        "<a:spcBef><a:spcPts val=\"" + (int)Math.Round(sz * 0.35 * 100) + "\"/></a:spcBef>" +
                        "<a:buFont typeface=\"Arial\"/><a:buChar char=\"" + (indent == 0 ? "\u2022" : "\u2013") + "\"/></a:pPr>";
                }
                else
                {
                    // Without bullets, the tab level only moves the left margin, and no marker is
                    // shown.
                    long marL = (long)Math.Round(indent * e.Size * 1.1 * Emu);
                    pPr = "<a:pPr marL=\"" + marL + "\" indent=\"0\" algn=\"" + algn + "\"><a:buNone/></a:pPr>";
                }
                b.Append("<a:p>").Append(pPr);
                // An empty line writes no run, only endParaRPr. That element still carries the
                // size, so the empty paragraph keeps its line height.
                if (line.Length > 0) b.Append("<a:r><a:rPr" + RunProps(e, sz) + "</a:rPr><a:t>" + X(line) + "</a:t></a:r>");
                b.Append("<a:endParaRPr" + RunProps(e, sz) + "</a:endParaRPr></a:p>");
            }
            b.Append("</p:txBody>");
            return b.ToString();
        }

        private static string SlideXml(Slide s, DesignTheme t, List<string> imageRels)
        {
            var b = new StringBuilder();
            // Each slide writes its own background, which overrides the master's deck background.
            b.Append("<p:sld" + Ns + "><p:cSld><p:bg><p:bgPr>" + Solid(s.Background) + "<a:effectLst/></p:bgPr></p:bg>");
            b.Append(EmptyTree());
            // Id 1 belongs to the group written by EmptyTree, so numbering starts at 2, and the
            // decoration shapes take the first ids.
            int id = 2;
            b.Append(Decor(t, ref id));
            foreach (SlideElement e in s.Elements)
            {
                // The id is used up even when a picture without image data is skipped, so ids can
                // have gaps but are never repeated.
                int sid = id++;
                if (e.Kind == ElementKind.Picture)
                {
                    if (e.Image == null) continue;
                    // rId1 on each slide is taken by the layout relationship, so the first picture
                    // gets rId2, the next rId3, and so on. ExportPptx creates the matching
                    // relationships in the same order.
                    string rid = "rId" + (imageRels.Count + 2);
                    imageRels.Add(rid);
                    b.Append("<p:pic><p:nvPicPr><p:cNvPr id=\"" + sid + "\" name=\"Picture " + sid + "\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>");
                    b.Append("<p:blipFill><a:blip r:embed=\"" + rid + "\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>");
                    b.Append("<p:spPr>" + Xfrm(e.X, e.Y, e.W, e.H, "") + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>");
                    if (e.Line.HasValue && e.LineWidth > 0) b.Append("<a:ln w=\"" + E(e.LineWidth) + "\">" + Solid(e.Line.Value) + "</a:ln>");
                    b.Append("</p:spPr></p:pic>");
                }
                else
                {
                    // Text elements with a role are named Title or Text Placeholder depending on
                    // whether the role is "title"; text without a role is a TextBox, and
                    // everything else is a Shape.
                    string name = e.Kind == ElementKind.Text
                        ? (e.Role.Length > 0 ? (e.Role == "title" ? "Title " : "Text Placeholder ") : "TextBox ")
                        : "Shape ";
                    b.Append("<p:sp><p:nvSpPr><p:cNvPr id=\"" + sid + "\" name=\"" + name + sid + "\"/>");
                    b.Append(e.Kind == ElementKind.Text ? "<p:cNvSpPr txBox=\"1\"/>" : "<p:cNvSpPr/>");
                    b.Append("<p:nvPr/></p:nvSpPr><p:spPr>");
                    // A vertical flip is written only for line elements.
                    b.Append(Xfrm(e.X, e.Y, e.W, e.H, e.IsLine && e.FlipV ? " flipV=\"1\"" : ""));
                    // Text boxes always use a plain rectangle, whatever Shape holds.
                    b.Append("<a:prstGeom prst=\"" + Prst(e.Kind == ElementKind.Text ? ShapeKind.Rectangle : e.Shape) + "\"><a:avLst/></a:prstGeom>");
                    // Lines get no fill even if a fill colour is set.
                    b.Append(e.Fill.HasValue && !e.IsLine ? Solid(e.Fill.Value) : "<a:noFill/>");
                    if (e.Line.HasValue && e.LineWidth > 0) b.Append("<a:ln w=\"" + E(e.LineWidth) + "\">" + Solid(e.Line.Value) + "</a:ln>");
                    else b.Append("<a:ln><a:noFill/></a:ln>");
                    b.Append("</p:spPr>");
                    if (e.HasText) b.Append(TextBody(e));
                    b.Append("</p:sp>");
                }
            }
            b.Append("</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr>");
            // Only Fade and Push produce a transition element; any other kind writes none.
            if (s.Transition == TransitionKind.Fade) b.Append("<p:transition spd=\"med\"><p:fade/></p:transition>");
            else if (s.Transition == TransitionKind.Push) b.Append("<p:transition spd=\"med\"><p:push dir=\"l\"/></p:transition>");
            b.Append("</p:sld>");
            return b.ToString();
        }

        private static string ThemeXml(DesignTheme t)
        {
            string tf = X(t.TitleFont), bf = X(t.BodyFont);
            string ph = "<a:schemeClr val=\"phClr\"/>";
            string lnLight = "<a:ln w=\"6350\" cap=\"flat\" cmpd=\"sng\" algn=\"ctr\"><a:solidFill>" + ph + "</a:solidFill><a:prstDash val=\"solid\"/><a:miter lim=\"800000\"/></a:ln>";
            string fill3 = "<a:solidFill>" + ph + "</a:solidFill>";
            string effect = "<a:effectStyle><a:effectLst/></a:effectStyle>";
            // dk2 takes the title colour and lt2 the background, while accent1 and accent2 come
            // from the theme. The remaining scheme colours are fixed values.
            return "<a:theme xmlns:a=\"" + NsA + "\" name=\"" + X(t.Name) + "\"><a:themeElements>" +
                "<a:clrScheme name=\"" + X(t.Name) + "\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>" +
                "<a:dk2><a:srgbClr val=\"" + Hex6(t.Title) + "\"/></a:dk2><a:lt2><a:srgbClr val=\"" + Hex6(t.Background) + "\"/></a:lt2>" +
                "<a:accent1><a:srgbClr val=\"" + Hex6(t.Accent) + "\"/></a:accent1><a:accent2><a:srgbClr val=\"" + Hex6(t.Accent2) + "\"/></a:accent2>" +
                "<a:accent3><a:srgbClr val=\"A5A5A5\"/></a:accent3><a:accent4><a:srgbClr val=\"FFC000\"/></a:accent4><a:accent5><a:srgbClr val=\"5B9BD5\"/></a:accent5><a:accent6><a:srgbClr val=\"70AD47\"/></a:accent6><a:hlink><a:srgbClr val=\"0563C1\"/></a:hlink><a:folHlink><a:srgbClr val=\"954F72\"/></a:folHlink></a:clrScheme>" +
                "<a:fontScheme name=\"" + X(t.Name) + "\"><a:majorFont><a:latin typeface=\"" + tf + "\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>" +
                "<a:minorFont><a:latin typeface=\"" + bf + "\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>" +
                "<a:fmtScheme name=\"Office\"><a:fillStyleLst>" + fill3 + fill3 + fill3 + "</a:fillStyleLst><a:lnStyleLst>" + lnLight + lnLight + lnLight + "</a:lnStyleLst><a:effectStyleLst>" + effect + effect + effect + "</a:effectStyleLst><a:bgFillStyleLst>" + fill3 + fill3 + fill3 + "</a:bgFillStyleLst></a:fmtScheme>" +
                "</a:themeElements><a:objectDefaults/><a:extraClrSchemeLst/></a:theme>";
        }

        // The whole deck as a .pptx: one theme and a blank master+layout the slides hang off
        public static void ExportPptx(Presentation p, string path)
        {
            DesignTheme t = p.Design;
            // Any existing file is deleted first, so the package is created empty.
            if (File.Exists(path)) File.Delete(path);
            using (Package pkg = Package.Open(path, FileMode.Create, FileAccess.ReadWrite))
            {
                var presentation = new StringBuilder();
                // Master and slide ids start at 2147483648 and 256, the lowest values the
                // PresentationML schema allows.
                presentation.Append("<p:presentation" + Ns + " saveSubsetFonts=\"1\"><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst><p:sldIdLst>");
                for (int i = 0; i < p.Slides.Count; i++)
                    presentation.Append("<p:sldId id=\"" + (256 + i) + "\" r:id=\"rId" + (i + 2) + "\"/>");
                presentation.Append("</p:sldIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/><p:defaultTextStyle/></p:presentation>");

                WriteXml(pkg, "/ppt/presentation.xml", CtBase + "presentation.main+xml", presentation.ToString());
                PackagePart presPart = pkg.GetPart(new Uri("/ppt/presentation.xml", UriKind.Relative));
                // Package-level rId1 points to the presentation part; the extended properties part
                // later takes rId2.
                pkg.CreateRelationship(presPart.Uri, TargetMode.Internal, Rel + "officeDocument", "rId1");

                WriteXml(pkg, "/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml", ThemeXml(t));

                // The master: the deck background over an empty drawing, one master for the whole deck
                string master = "<p:sldMaster" + Ns + "><p:cSld><p:bg><p:bgPr>" + Solid(t.Background) + "<a:effectLst/></p:bgPr></p:bg>" + EmptyTree() +
                    "</p:spTree></p:cSld><p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/><p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>";
                WriteXml(pkg, "/ppt/slideMasters/slideMaster1.xml", CtBase + "slideMaster+xml", master);
                PackagePart masterPart = pkg.GetPart(new Uri("/ppt/slideMasters/slideMaster1.xml", UriKind.Relative));

                string layout = "<p:sldLayout" + Ns + " preserve=\"1\" userDrawn=\"1\"><p:cSld name=\"Blank\">" + EmptyTree() + "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>";
                WriteXml(pkg, "/ppt/slideLayouts/slideLayout1.xml", CtBase + "slideLayout+xml", layout);
                PackagePart layoutPart = pkg.GetPart(new Uri("/ppt/slideLayouts/slideLayout1.xml", UriKind.Relative));
                // rId1 here must match the r:id in the master's sldLayoutIdLst, and rId2 links the
                // theme.
                masterPart.CreateRelationship(new Uri("../slideLayouts/slideLayout1.xml", UriKind.Relative), TargetMode.Internal, Rel + "slideLayout", "rId1");
                masterPart.CreateRelationship(new Uri("../theme/theme1.xml", UriKind.Relative), TargetMode.Internal, Rel + "theme", "rId2");
                layoutPart.CreateRelationship(new Uri("../slideMasters/slideMaster1.xml", UriKind.Relative), TargetMode.Internal, Rel + "slideMaster", "rId1");

                // This rId1 matches the r:id written in sldMasterIdLst above.
                presPart.CreateRelationship(new Uri("slideMasters/slideMaster1.xml", UriKind.Relative), TargetMode.Internal, Rel + "slideMaster", "rId1");

                // The counter runs across all slides, so media names never repeat and CreatePart
                // is never asked for the same URI twice.
                int imageCounter = 1;
                for (int i = 0; i < p.Slides.Count; i++)
                {
                    Slide sl = p.Slides[i];
                    var slideImageRels = new List<string>();
                    // SlideXml fills slideImageRels in element order and skips pictures with null
                    // image data. The loop below applies the same filter, so imgIndex lines up
                    // with those ids.
                    string slideXml = SlideXml(sl, t, slideImageRels);
                    string slidePath = "/ppt/slides/slide" + (i + 1) + ".xml";
                    WriteXml(pkg, slidePath, CtBase + "slide+xml", slideXml);
                    PackagePart slidePart = pkg.GetPart(new Uri(slidePath, UriKind.Relative));
                    // rId1 is reserved for the layout, which is why picture ids start at rId2.
                    slidePart.CreateRelationship(new Uri("../slideLayouts/slideLayout1.xml", UriKind.Relative), TargetMode.Internal, Rel + "slideLayout", "rId1");
                    int imgIndex = 0;
                    foreach (SlideElement e in sl.Elements)
                    {
                        if (e.Kind != ElementKind.Picture || e.Image == null) continue;
                        string ext;
                        string imgCt = ImageType(e.Image, out ext);
                        string imgPath = "/ppt/media/image" + imageCounter + "." + ext;
                        WritePart(pkg, imgPath, imgCt, e.Image);
                        // The target is relative to the slides folder, so it climbs one level up
                        // into media.
                        slidePart.CreateRelationship(new Uri("../media/image" + imageCounter + "." + ext, UriKind.Relative), TargetMode.Internal, Rel + "image", slideImageRels[imgIndex]);
                        imageCounter++;
                        imgIndex++;
                    }
                    presPart.CreateRelationship(new Uri("slides/slide" + (i + 1) + ".xml", UriKind.Relative), TargetMode.Internal, Rel + "slide", "rId" + (i + 2));
                }

                // Ids after the slides continue from Slides.Count+2. With 3 slides, presProps gets
                // rId5, viewProps rId6, theme rId7 and tableStyles rId8.
                int next = p.Slides.Count + 2;
                WriteXml(pkg, "/ppt/presProps.xml", CtBase + "presProps+xml", "<p:presentationPr" + Ns + "/>");
                presPart.CreateRelationship(new Uri("presProps.xml", UriKind.Relative), TargetMode.Internal, Rel + "presProps", "rId" + (next++));
                WriteXml(pkg, "/ppt/viewProps.xml", CtBase + "viewProps+xml", "<p:viewPr" + Ns + "><p:normalViewPr><p:restoredLeft sz=\"15620\"/><p:restoredTop sz=\"94660\"/></p:normalViewPr><p:gridSpacing cx=\"76200\" cy=\"76200\"/></p:viewPr>");
                presPart.CreateRelationship(new Uri("viewProps.xml", UriKind.Relative), TargetMode.Internal, Rel + "viewProps", "rId" + (next++));
                presPart.CreateRelationship(new Uri("theme/theme1.xml", UriKind.Relative), TargetMode.Internal, Rel + "theme", "rId" + (next++));
                WriteXml(pkg, "/ppt/tableStyles.xml", CtBase + "tableStyles+xml", "<a:tblStyleLst xmlns:a=\"" + NsA + "\" def=\"{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}\"/>");
                presPart.CreateRelationship(new Uri("tableStyles.xml", UriKind.Relative), TargetMode.Internal, Rel + "tableStyles", "rId" + (next++));
                WriteXml(pkg, "/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml",
                    "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>Dratazo Present</Application><Slides>" + p.Slides.Count + "</Slides></Properties>");
                // Package-level rId2 follows the officeDocument relationship created earlier.
                pkg.CreateRelationship(new Uri("/docProps/app.xml", UriKind.Relative), TargetMode.Internal, Rel + "extended-properties", "rId2");
            }
        }
    }
}
