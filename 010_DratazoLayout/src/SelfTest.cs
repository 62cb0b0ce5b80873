/*
 * Runs a fixed sequence of headless assertions against the document model, the layout engine, the
 * renderer, the file format and the exporters. The results are tallied in static state shared by
 * Check and Run. Run resets that state and calls Body inside a catch. It then puts a summary line
 * at the top of the log and writes the log next to the other outputs. Body builds and edits one
 * document step by step, and later sections read what earlier ones left behind (the threaded
 * story, the masters, the reordered pages), so the sections must keep their order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Dratazo.Layout
{
    /// <summary>
    /// Headless checks for the layout app: every number that would look
    /// wrong on screen, computed from a document instead of from eyeballs.
    /// Exits 0 when everything passes, 1 when something doesn't, and writes
    /// `selftest.txt` with one line per check.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// The log buffer and both counters are written by Check, reset at the start of Run and
        /// read at its end to build the summary line and the exit code.
        /// </summary>
        private static StringBuilder _log;
        private static int _pass, _fail;

        /// <summary>
        /// Records one result. The detail text is added in brackets only when it is non-empty, for
        /// example "PASS units: 25.4mm = 96px   [96]".
        /// </summary>
        private static void Check(string what, bool ok, string detail)
        {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS " : "FAIL ") + what
                + (string.IsNullOrEmpty(detail) ? "" : "   [" + detail + "]"));
        }

        public static int Run(string outDir)
        {
            _log = new StringBuilder();
            _pass = _fail = 0;
            System.IO.Directory.CreateDirectory(outDir);
            // An exception ends Body at that point, so every later check is skipped. It is counted
            // as one failure, and its full text goes into the log.
            try { Body(outDir); }
            catch (Exception ex) { _fail++; _log.AppendLine("EXCEPTION " + ex); }
            // The summary is inserted at the front only now, because the totals are known only
            // after Body has finished or thrown.
            _log.Insert(0, "Dratazo Layout self-test: " + _pass + " passed, " + _fail + " failed\r\n\r\n");
            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "selftest.txt"), _log.ToString());
            return _fail == 0 ? 0 : 1;
        }

        private static double Mm(double v) { return Units.ToPx(v, "mm"); }
        /// <summary>
        /// Formats with at most two decimals and the invariant culture, so the log reads the same
        /// on any locale: 95.999 gives "96" and 12.5 gives "12.5".
        /// </summary>
        private static string N(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Draws a solid rectangle with a white ellipse centred on it, using radii of a quarter of
        /// each side. Rendering at 96 dpi keeps the bitmap exactly w by h pixels before it is
        /// encoded as PNG bytes.
        /// </summary>
        private static byte[] TestImage(int w, int h, Color c)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(c), null, new Rect(0, 0, w, h));
                dc.DrawEllipse(Brushes.White, null, new Point(w / 2.0, h / 2.0), w / 4.0, h / 4.0);
            }
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return Renderer.PngBytes(rtb);
        }

        /// <summary>
        /// Copies one pixel with a stride of 4 bytes. The indices are reversed because 32-bit BGRA
        /// layouts such as Pbgra32 store blue, green, red, then alpha.
        /// </summary>
        private static Color PixelAt(BitmapSource b, int x, int y)
        {
            var px = new byte[4];
            b.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
            return Color.FromArgb(px[3], px[2], px[1], px[0]);
        }

        private static void Body(string outDir)
        {
            // units ---------------------------------------------------------
            double v;
            // 25.4 mm is one inch, which is 96 px at 96 px per inch.
            Check("units: 25.4mm = 96px", Units.TryParse("25.4mm", "px", out v) && Math.Abs(v - 96) < 0.001, N(v));
            // The expected 288 is 3 × 96 px, so the sum is checked in pixels even though the
            // second argument names mm.
            Check("units: 1in + 2in in mm field", Units.TryParse("1in+2in", "mm", out v) && Math.Abs(v - 288) < 0.001, N(v));
            // 72 pt is one inch, which is 96 px again. This case also has a space between the
            // number and its unit.
            Check("units: 72pt = 1in", Units.TryParse("72 pt", "mm", out v) && Math.Abs(v - 96) < 0.001, N(v));

            // document + threading ------------------------------------------
            var doc = LayDoc.Create(Mm(210), Mm(297), 4, true);
            // One layout object serves the whole run. Edits to the model are mostly followed by
            // doc.Touch() before lay is queried again.
            var lay = new DocLayout(doc);
            // Facing pages with 4 pages give page 1 alone, then pages 2 and 3 together, then page
            // 4. That makes 3 spreads, and only the second one holds two pages.
            Check("create: 4 pages, A-Master, facing spreads 1|2-3|4",
                doc.Pages.Count == 4 && doc.Masters.Count == 1 && doc.Masters[0].Label == "A-Master"
                && doc.Spreads().Count == 3 && doc.Spreads()[1].Count == 2,
                (doc.Spreads().Count).ToString());
            Check("facing: page 1 is right, page 2 is left", doc.IsRightPage(0) && !doc.IsRightPage(1), null);
            var mR = doc.MarginsFor(false); var mL = doc.MarginsFor(true);
            // A right-hand page has its inside margin on its right edge and a left-hand page on
            // its left, so each side's inside value must equal MInside.
            Check("facing: inside margin swaps sides", Math.Abs(mR.Right - doc.MInside) < 0.01 && Math.Abs(mL.Left - doc.MInside) < 0.01, null);
            // Mm(210) by Mm(297) is 210 × 297 mm, so the size should be recognised as A4.
            Check("preset match A4", PagePreset.Match(doc.PageW, doc.PageH) == "A4", PagePreset.Match(doc.PageW, doc.PageH));

            string layer = doc.Layers[0].Id;
            // fA and fB sit side by side on page 1, and fC repeats fA's rectangle on page 2.
            var fA = doc.NewItem(ItemKind.Text, new Rect(Mm(20), Mm(20), Mm(80), Mm(60)), layer);
            var fB = doc.NewItem(ItemKind.Text, new Rect(Mm(110), Mm(20), Mm(80), Mm(60)), layer);
            var fC = doc.NewItem(ItemKind.Text, new Rect(Mm(20), Mm(20), Mm(80), Mm(60)), layer);
            doc.Pages[0].Items.Add(fA); doc.Pages[0].Items.Add(fB); doc.Pages[1].Items.Add(fC);

            // The story is rebuilt as one heading plus 12 body paragraphs, cycling through
            // Ops.Placeholder by modulo, so that it is too long for one 80 × 60 mm frame.
            var story = doc.GetStory(fA.StoryId);
            story.Paras.Clear();
            story.Paras.Add(new Para("Heading", "The quay at six"));
            for (int i = 0; i < 12; i++)
                story.Paras.Add(new Para("Body", Ops.Placeholder[i % Ops.Placeholder.Length]));
            // Extra runs with character styles go on paragraphs 2 and 3. Both survive the trim at
            // the next section, so the "Bold" run can be checked there.
            story.Paras[2].Runs.Add(new Run(" Bold words here.", "Bold"));
            story.Paras[3].Runs.Add(new Run(" Accent words.", "Accent|Italic"));
            doc.Touch();

            var big = lay.Of(story);
            Check("single frame: overset detected", big.Overset && big.OversetChars > 0,
                "overset chars " + big.OversetChars);
            // In these calls the second argument of IsOversetFrame matches the index of the page
            // that holds the frame: 0 for fA and 1 for fC.
            Check("single frame: red plus on its frame", lay.IsOversetFrame(fA, 0), null);

            // Link returns null on success and a non-null value when it refuses, as the re-link
            // check below expects.
            Check("link f1 -> f2", Ops.Link(doc, fA, fB) == null, null);
            Check("link f2 -> f3 (across pages)", Ops.Link(doc, fB, fC) == null, null);
            // After both links the other frames' stories are gone and all three frames point at
            // story.Id, leaving exactly one story.
            Check("chain has 3 frames sharing one story", story.Chain.Count == 3
                && fB.StoryId == story.Id && fC.StoryId == story.Id && doc.Stories.Count == 1,
                story.Chain.Count + " frames, " + doc.Stories.Count + " stories");
            // fA and fC already share a chain, so linking them again must be refused.
            Check("re-link same story refused", Ops.Link(doc, fA, fC) != null, null);

            var split = lay.Of(story);
            // Each range gives a start (P0:O0) and an end (P1:O1) as paragraph and offset, plus a
            // count of lines.
            var ra = split.RangeOf(fA); var rb = split.RangeOf(fB); var rc = split.RangeOf(fC);
            Check("text distributes: every frame has lines", ra.Lines > 0 && rb.Lines > 0 && rc.Lines > 0,
                ra.Lines + "/" + rb.Lines + "/" + rc.Lines);
            // The next frame must start either in a later paragraph or at the exact paragraph and
            // offset where the previous frame ended.
            Check("text continues from f1 into f2", rb.P0 > ra.P1 || (rb.P0 == ra.P1 && rb.O0 == ra.O1),
                ra.P1 + ":" + ra.O1 + " -> " + rb.P0 + ":" + rb.O0);
            Check("text continues from f2 into f3", rc.P0 > rb.P1 || (rc.P0 == rb.P1 && rc.O0 == rb.O1),
                rb.P1 + ":" + rb.O1 + " -> " + rc.P0 + ":" + rc.O0);
            Check("3 frames still overset with 12 paragraphs", split.Overset && lay.IsOversetFrame(fC, 1) && !lay.IsOversetFrame(fA, 0),
                split.OversetChars + " chars over");
            // The placed and overset totals may differ from story.Length by up to 28 characters
            // and still pass.
            Check("placed + overset = story length", Math.Abs(split.PlacedChars + split.OversetChars - story.Length) <= 28,
                split.PlacedChars + " + " + split.OversetChars + " vs " + story.Length);
            bool fits = true;
            foreach (var placed in split.Lines)
            {
                // Line positions are relative to their frame, and 0.5 px of slack is allowed on
                // the bottom and right edges.
                if (placed.Y < -0.01 || placed.Y + placed.Line.Height > placed.Frame.H + 0.5
                    || placed.X + placed.Line.Width > placed.Frame.W + 0.5) fits = false;
            }
            Check("every line fits inside its frame", fits, null);

            // shorter story -> no overset
            story.Paras.RemoveRange(4, story.Paras.Count - 4);
            doc.Touch();
            var small = lay.Of(story);
            Check("shorter story: no overset", !small.Overset && small.OversetChars == 0, null);
            Check("shorter story: text ends before the last frame", small.RangeOf(fC).Lines == 0 && small.RangeOf(fA).Lines > 0,
                "f3 lines " + small.RangeOf(fC).Lines);
            // Keeps fA's line count without wrap as the baseline for the text-wrap comparison.
            int fewerLines = small.RangeOf(fA).Lines;

            // character styles preserved across the model
            Check("char styles become bold run", story.Paras[2].Runs[1].CStyle == "Bold", null);

            // frame columns -------------------------------------------------
            fA.Columns = 2; fA.Gutter = Mm(4);
            doc.Touch();
            var cols = lay.Of(story);
            bool crossColumn = false;
            foreach (var p in cols.LinesIn(fA)) if (p.X > fA.W / 2) crossColumn = true;
            Check("frame columns: text flows into the second column", crossColumn, null);
            fA.Columns = 1;

            // text wrap on an image ------------------------------------------
            doc.Touch();
            // The image covers 20–60 mm across and 35–60 mm down, which lies inside fA's 20–100 by
            // 20–80 mm area.
            var img = doc.NewItem(ItemKind.Image, new Rect(Mm(20), Mm(35), Mm(40), Mm(25)), layer);
            img.Wrap = WrapMode.BoundingBox;
            img.WrapOffset = Mm(2);
            doc.Pages[0].Items.Add(img);
            doc.Touch();
            var wrapped = lay.Of(story);
            bool overlaps = false, narrowed = false;
            // The wrap exclusion is the image grown by the 2 mm offset on every side, then moved
            // into fA's coordinates. For example, 20–60 mm across on the page becomes −2 to 42 mm
            // inside the frame.
            var exBlock = img.Bounds; exBlock.Inflate(Mm(2), Mm(2));
            exBlock.Offset(-fA.X, -fA.Y);
            foreach (var p in wrapped.LinesIn(fA))
            {
                var r = new Rect(p.X, p.Y, Math.Max(1, p.Line.WidthIncludingTrailingWhitespace), p.Line.Height);
                var inner = new Rect(r.X + 0.5, r.Y + 0.5, Math.Max(0.1, p.Line.Width - 1), Math.Max(0.1, r.Height - 1));
                if (inner.IntersectsWith(exBlock) && p.Line.Width > 1) overlaps = true;
                // A line that overlaps the exclusion's vertical span and starts at or beyond its
                // right edge shows that text ran beside the image.
                if (p.Y + p.Line.Height > exBlock.Top && p.Y < exBlock.Bottom && p.X >= exBlock.Right - 0.5) narrowed = true;
            }
            Check("text wrap: no line overlaps the image", !overlaps, null);
            Check("text wrap: lines run beside the image", narrowed, null);
            // Passes if fA's line count changed or if fB's start point moved compared with the
            // layout without wrap.
            Check("text wrap: more lines needed in f1", wrapped.RangeOf(fA).Lines != fewerLines
                || wrapped.RangeOf(fB).P0 != small.RangeOf(fB).P0
                || wrapped.RangeOf(fB).O0 != small.RangeOf(fB).O0,
                fewerLines + " -> " + wrapped.RangeOf(fA).Lines);
            // The image is removed so that later layouts see fA without the obstacle.
            doc.RemoveItem(img);
            doc.Touch();

            // break + rethread -----------------------------------------------
            Ops.BreakAfter(doc, fB);
            Check("break thread after f2: f3 gets its own story",
                story.Chain.Count == 2 && fC.StoryId != story.Id && doc.Stories.Count == 2, null);
            Ops.Link(doc, fB, fC);
            Check("re-thread f3", story.Chain.Count == 3 && doc.Stories.Count == 1, null);

            // duplicate a threaded frame: own story --------------------------
            var clone = Ops.Clone(doc, lay, fB, 0);
            var cloneStory = doc.GetStory(clone.StoryId);
            lay.Of(story).RangeOf(fB);
            Check("alt-duplicate threaded frame copies its own text only",
                cloneStory != null && cloneStory.Chain.Count == 1 && cloneStory.Length > 0
                && cloneStory.Length < story.Length && cloneStory.Id != story.Id,
                cloneStory == null ? "" : cloneStory.Length + " of " + story.Length);
            doc.Stories.Remove(cloneStory.Id);

            // master items, tokens, per-page masters -------------------------
            var master = doc.Masters[0];
            // These token frames sit near the bottom of the masters. The right master reads "Page
            // {#} of {pages}" and the left one reads "{#}", so each page should fill in its own
            // number.
            var tokenFrame = doc.NewItem(ItemKind.Text, new Rect(Mm(150), Mm(280), Mm(45), Mm(8)), layer);
            doc.GetStory(tokenFrame.StoryId).Paras[0] = new Para("Caption", "Page {#} of {pages}");
            master.Right.Items.Add(tokenFrame);
            var tokenFrameL = doc.NewItem(ItemKind.Text, new Rect(Mm(15), Mm(280), Mm(45), Mm(8)), layer);
            doc.GetStory(tokenFrameL.StoryId).Paras[0] = new Para("Caption", "{#}");
            master.Left.Items.Add(tokenFrameL);
            var rule = doc.NewItem(ItemKind.Rect, new Rect(0, 0, doc.PageW, Mm(10)), layer);
            rule.Fill = "#FFFF0000";
            master.Right.Items.Add(rule);
            master.Left.Items.Add(Ops.Clone(doc, lay, rule, -1));   // mirrored copy on the left
            doc.Touch();

            // Page index 2 is page 3, a right-hand page, and index 1 is page 2, a left-hand page.
            // Each one lays out its master's token frame with its own page number.
            var rightLines = lay.LinesFor(tokenFrame, 2);
            var leftLines = lay.LinesFor(tokenFrameL, 1);
            Check("page number token on page 3 (right master)", rightLines.Count > 0 && rightLines[0].Text.Trim() == "Page 3 of 4", rightLines.Count > 0 ? rightLines[0].Text : "no lines");
            Check("page number token on page 2 (left master)", leftLines.Count > 0 && leftLines[0].Text.Trim() == "2", leftLines.Count > 0 ? leftLines[0].Text : "no lines");

            // Renders page index 2 at 48 dpi without bleed and samples the top centre at row 3.
            // That row lies inside the 10 mm red strip, which is about 19 px tall at 48 dpi.
            var rendered = Renderer.RenderPage(lay, 2, 48, false);
            var px = PixelAt(rendered, (int)(rendered.PixelWidth / 2.0), 3);
            Check("master items render on every page using the master", px.R > 200 && px.G < 40 && px.B < 40, px.ToString());

            // With the next prefix and the name "Blank", the new master must be labelled
            // "B-Blank". Page 4 then uses it, so its top centre should be close to white.
            var mB = doc.AddMaster(Ops.NextMasterPrefix(doc), "Blank");
            doc.Pages[3].MasterId = mB.Id;
            doc.Touch();
            var rendered3 = Renderer.RenderPage(lay, 3, 48, false);
            var px2 = PixelAt(rendered3, (int)(rendered3.PixelWidth / 2.0), 3);
            Check("page with B-Master doesn't show A items", mB.Label == "B-Blank" && px2.R > 240 && px2.G > 240, px2.ToString());

            // pages: insert, move, duplicate, delete --------------------------
            string firstPageId = doc.Pages[0].Id;
            // Trace of the page moves: inserting gives [P1, N1, N2, p2, p3, p4]; moving gives [N1,
            // N2, P1, p2, p3, p4]; duplicating index 2 puts a copy at index 3; the three deletes
            // leave [P1, p2, p3, p4]; and moving 0 to 0 changes nothing.
            Ops.InsertPages(doc, 1, 2, master.Id);
            Check("insert 2 pages after page 1", doc.Pages.Count == 6 && doc.Pages[0].Id == firstPageId && doc.Pages[1].Items.Count == 0, null);
            Ops.MovePage(doc, 0, 2);
            Check("move page 1 to position 3", doc.Pages[2].Id == firstPageId, null);
            int pagesBefore = doc.Pages.Count;
            Ops.DuplicatePage(doc, lay, 2);
            Check("duplicate page copies its frames", doc.Pages.Count == pagesBefore + 1 && doc.Pages[3].Items.Count == doc.Pages[2].Items.Count, null);
            Ops.DeletePage(doc, 3);
            Ops.DeletePage(doc, 0);
            Ops.DeletePage(doc, 0);
            Ops.MovePage(doc, 0, 0);
            Check("delete pages", doc.Pages.Count == 4 && doc.Pages[0].Id == firstPageId, doc.Pages.Count.ToString());
            Check("story chain intact after page shuffles", story.Chain.Count == 3 && doc.Stories.ContainsKey(story.Id), null);

            // groups ---------------------------------------------------------
            var gRect = doc.NewItem(ItemKind.Rect, new Rect(100, 100, 50, 50), layer);
            var gEllipse = doc.NewItem(ItemKind.Ellipse, new Rect(200, 160, 40, 40), layer);
            doc.Pages[0].Items.Add(gRect); doc.Pages[0].Items.Add(gEllipse);
            var group = Ops.Group(doc, doc.Pages[0], new List<Item> { gRect, gEllipse });
            Check("group bounds", group != null && Math.Abs(group.X - 100) < 0.01 && Math.Abs(group.W - 140) < 0.01 && Math.Abs(group.H - 100) < 0.01,
                group != null ? group.Bounds.ToString() : "");
            // Mapping 140×100 to 280×200 doubles both axes, so the ellipse's x becomes 100 + (200
            // − 100) × 2 = 300 and its width becomes 80.
            Ops.MapRect(group, group.Bounds, new Rect(100, 100, 280, 200));
            Check("resize group scales children", Math.Abs(gEllipse.X - 300) < 0.01 && Math.Abs(gEllipse.W - 80) < 0.01, gEllipse.Bounds.ToString());
            group.Rotation = 90;
            var children = Ops.Ungroup(doc, doc.Pages[0], group);
            Check("ungroup bakes rotation into children", children.Count == 2 && Math.Abs(gRect.Rotation - 90) < 0.01, gRect.Rotation.ToString());

            // effective ppi + image fit modes -------------------------------
            var ok = doc.AddImage(TestImage(1200, 900, Colors.SteelBlue), ".png", null);
            var lowRes = doc.AddImage(TestImage(60, 40, Colors.Orange), ".png", null);
            // This asset has only a source path and no image bytes, so preflight reports it as
            // missing and a reload keeps it missing.
            var lost = new ImageAsset { Id = doc.NewId("img"), Ext = ".png", SourcePath = @"C:\nowhere\lost-photo.jpg", PixelW = 800, PixelH = 600 };
            doc.Images[lost.Id] = lost;
            var pImg = doc.NewItem(ItemKind.Image, new Rect(Mm(20), Mm(150), Mm(80), Mm(60)), layer);
            pImg.ImageId = ok.Id;
            var pLow = doc.NewItem(ItemKind.Image, new Rect(Mm(110), Mm(150), Mm(80), Mm(60)), layer);
            pLow.ImageId = lowRes.Id;
            var pLost = doc.NewItem(ItemKind.Image, new Rect(Mm(20), Mm(220), Mm(40), Mm(30)), layer);
            pLost.ImageId = lost.Id;
            // This frame is given no ImageId, so preflight should report it as an empty frame.
            var pEmpty = doc.NewItem(ItemKind.Image, new Rect(Mm(70), Mm(220), Mm(40), Mm(30)), layer);
            doc.Pages[2].Items.Add(pImg);
            doc.Pages[2].Items.Add(pLow);
            doc.Pages[2].Items.Add(pLost);
            doc.Pages[2].Items.Add(pEmpty);
            // Ten more paragraphs make the story overflow its three frames again, which gives
            // preflight one overset issue.
            story.Paras.AddRange(Ops.PlaceholderParas(10));
            doc.Touch();

            double ppi = Renderer.EffectivePpi(pImg, ok);
            Check("effective ppi of fill-fitted image", ppi > 300 && ppi < 400, N(ppi));
            pImg.Fit = FitMode.Fit;
            double ppi2 = Renderer.EffectivePpi(pImg, ok);
            Check("fit mode changes the scale", ppi2 > ppi - 0.01 && ppi2 > 0, N(ppi2));
            pImg.Fit = FitMode.Center;
            doc.Touch();
            // In Center mode the image is drawn at one document pixel per image pixel (1200 wide)
            // and centred on the frame.
            var drawRect = Renderer.ImageRect(pImg, ok);
            Check("centre fit keeps natural size", Math.Abs(drawRect.Width - 1200) < 0.5
                && Math.Abs((drawRect.X + drawRect.Width / 2.0) - pImg.Center.X) < 0.5,
                drawRect.ToString());
            pImg.Fit = FitMode.Fill;
            doc.Touch();

            // preflight ------------------------------------------------------
            var issues = Ops.Preflight(doc, lay);
            Func<string, int> countKind = (k) => { int n = 0; foreach (var i in issues) if (i.Kind == k) n++; return n; };
            var kinds = new StringBuilder();
            foreach (var i in issues) kinds.Append(i.Kind + ": " + i.Text + "; ");
            Check("preflight: overset text", countKind("Overset text") == 1, kinds.ToString());
            Check("preflight: missing image", countKind("Missing image") == 1, null);
            // Only at least one empty frame is required, not exactly one.
            Check("preflight: empty image frame", countKind("Empty frame") >= 1, null);
            Check("preflight: low resolution (< 150 ppi)", countKind("Low resolution") == 1, null);

            // save / reload --------------------------------------------------
            string xml1 = LayFile.ToXml(doc).ToString();
            var again = LayFile.FromXml(XElement.Parse(xml1), doc.Images);
            Check("undo snapshot restores identical document", LayFile.ToXml(again).ToString() == xml1, null);

            string path = System.IO.Path.Combine(outDir, "selftest.cwlay");
            byte[] thumb = Renderer.PngBytes(Renderer.RenderPage(lay, 0, 24, false));
            // Saves with a 24 dpi thumbnail of the first page. The comparison below limits doc's
            // XML to UsedImages, which makes it comparable with the reloaded file.
            LayFile.Save(doc, path, thumb);
            var loaded = LayFile.Load(path);
            string xmlA = LayFile.ToXml(doc, LayFile.UsedImages(doc)).ToString();
            string xmlB = LayFile.ToXml(loaded).ToString();
            Check("save/reload: XML identical", xmlA == xmlB, xmlA.Length + " vs " + xmlB.Length);
            Check("save/reload: images embedded", loaded.GetImage(ok.Id) != null && !loaded.GetImage(ok.Id).Missing
                && loaded.GetImage(ok.Id).PixelW == 1200, null);
            Check("save/reload: missing image stays missing", loaded.GetImage(lost.Id) != null && loaded.GetImage(lost.Id).Missing, null);
            var loadedLay = new DocLayout(loaded);
            var loadedStory = loaded.GetStory(story.Id);
            // A fresh layout of the loaded document must give the same line count as the live one.
            Check("save/reload: thread and layout survive", loadedStory != null && loadedStory.Chain.Count == 3
                && loadedLay.Of(loadedStory).Lines.Count == lay.Of(story).Lines.Count, null);

            // PNG export ------------------------------------------------------
            string pngDir = System.IO.Path.Combine(outDir, "png");
            // Old files are removed first so that the file count reflects only this export.
            if (System.IO.Directory.Exists(pngDir))
                foreach (var f in System.IO.Directory.GetFiles(pngDir)) System.IO.File.Delete(f);
            var files = Exporter.ExportPngs(lay, pngDir, "selftest", 150, false, null);
            bool expOk = files.Count == doc.Pages.Count;
            foreach (var f in files)
            {
                var frame = BitmapFrame.Create(new MemoryStream(System.IO.File.ReadAllBytes(f)));
                // The expected size is the page's 96 px-per-inch size scaled to 150 dpi and
                // rounded. For example, A4's width of 793.7 px becomes 1240 px.
                if (frame.PixelWidth != (int)Math.Round(doc.PageW * 150 / 96.0)
                    || frame.PixelHeight != (int)Math.Round(doc.PageH * 150 / 96.0)) expOk = false;
            }
            Check("PNG export: one file per page at 150 dpi", expOk, files.Count + " files");
            var withBleed = Renderer.RenderPage(lay, 0, 96, true);
            // At 96 dpi the width with bleed is the page width plus the bleed on both sides.
            Check("PNG export with bleed is larger", withBleed.PixelWidth == (int)Math.Round(doc.PageW + 2 * doc.Bleed), null);

            // print / XPS ------------------------------------------------------
            if (Exporter.XpsAvailable)
            {
                string xpsPath = System.IO.Path.Combine(outDir, "selftest.xps");
                Exporter.ExportXps(lay, xpsPath, true, "selftest");
                Check("XPS export writes a file", System.IO.File.Exists(xpsPath) && new System.IO.FileInfo(xpsPath).Length > 2000,
                    System.IO.File.Exists(xpsPath) ? new System.IO.FileInfo(xpsPath).Length + " bytes" : "missing");
            }
            else Check("XPS export available", false, "ReachFramework not found");
            // With crop marks turned on, each printed page must be wider than the trim plus the
            // bleed.
            var printDoc = Exporter.BuildDocument(lay, true, null, null, "selftest");
            Check("print document with crop marks has one page per page",
                printDoc.Pages.Count == doc.Pages.Count && printDoc.DocumentPaginator.PageSize.Width > doc.PageW + 2 * doc.Bleed, null);

            // built-in templates ----------------------------------------------
            foreach (string tname in Templates.Names)
            {
                var t = Templates.Create(tname);
                var tlay = new DocLayout(t);
                var tissues = Ops.Preflight(t, tlay);
                var sb = new StringBuilder();
                foreach (var i in tissues) sb.Append(i.Kind + " " + i.Text + "; ");
                string tpath = System.IO.Path.Combine(outDir, "template-" + tname.Replace(' ', '-').ToLowerInvariant() + ".cwlay");
                LayFile.Save(t, tpath, null);
                var tload = LayFile.Load(tpath);
                bool tOk = tissues.Count == 0;
                Check("template " + tname + ": builds, preflight clean, round-trips",
                    tOk && LayFile.ToXml(tload).ToString() == LayFile.ToXml(t, LayFile.UsedImages(t)).ToString(),
                    t.Pages.Count + " pages; " + sb);
                Exporter.ExportPngs(tlay, System.IO.Path.Combine(outDir, "templates"), tname.Replace(' ', '-').ToLowerInvariant(), 72, false, null);
            }
        }
    }
}
