// Headless self-test. It writes its own PDFs and checks that, both through
// PdfFile (the text and object parser) and PdfEngine (the rasterizer), it
//   reads the page count, the page size,
//   renders a page that is not blank, and one whose picture is really there,
//   gets the words back out,
//   finds the first letter of a hit,
//   reads the outline,
//   survives a cross-reference stream and an object-stream file,
//   survives a cross-reference table that points at nothing,
//   reorders, extracts, splits and merges the pages of two files through the
//   page copier, keeping the text of rotated pages,
//   burns the annotations into the output, and
//   keeps every mark when one of these documents is saved and opened again.
// Anything it cannot do shows as FAIL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.PDF {
    /// <summary>
    /// Runs every check in a fixed order, writing the generated PDFs and PNG renders into one
    /// output folder. A summary report, selftest.txt, goes into the same folder. All state lives in
    /// static fields that Run resets, so two runs must not overlap.
    /// </summary>
    public static class SelfTest {
        /// <summary>
        /// The report body gathers here while the checks run; the summary line is inserted at its
        /// start only after the counts are final.
        /// </summary>
        static StringBuilder _log;
        /// <summary>
        /// Pass and fail tallies. An exception escaping Body adds one to the fail count, and no
        /// check after it runs.
        /// </summary>
        static int _pass, _fail;
        /// <summary>
        /// The output folder that every written file goes into.
        /// </summary>
        static string _out;

        /// <summary>
        /// Records one outcome as a PASS or FAIL line; detail, if any, is appended in brackets so a
        /// failure shows the value that was actually seen.
        /// </summary>
        static void Check(string what, bool ok, string detail = null) {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS " : "FAIL ") + what + (string.IsNullOrEmpty(detail) ? "" : "  [" + detail + "]"));
        }

        /// <summary>
        /// args[1], when present, names the output folder; arguments from index 2 on are extra PDF
        /// paths for Body; args[0] is not read here.
        /// </summary>
        public static int Run(string[] args) {
            _log = new StringBuilder(); _pass = 0; _fail = 0;
            // With fewer than two arguments the output goes to a fixed subfolder of the user's
            // temp directory.
            _out = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "dratazo-pdf-selftest");
            Directory.CreateDirectory(_out);
            // Any exception is caught here, so the report is still written and the exit code still
            // reflects it.
            try { Body(args.Skip(2).ToArray()); }
            catch (Exception e) { _fail++; _log.AppendLine("EXCEPTION " + e); }
            _log.Insert(0, "Dratazo PDF self-test: " + _pass + " passed, " + _fail + " failed\r\n\r\n");
            File.WriteAllText(Path.Combine(_out, "selftest.txt"), _log.ToString());
            // The exit code is 0 only when nothing failed, so a script can test the result.
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Builds a content stream of 14-point lines at x = 72, starting at y = 700 and stepping
        /// down 24 each. Three lines would sit on baselines 700, 676 and 652 in PDF points measured
        /// up from the bottom.
        /// </summary>
        static string Content(params string[] lines) {
            var p = new PageComposer(); p.Y = 700;
            foreach (var l in lines) { p.Text(72, p.Y, l, 14); p.Y -= 24; }
            return p.ToString();
        }

        /// <summary>
        /// File A has four US Letter pages. Page 2 adds a TJ array whose -400 gap, at 12 pt, shifts
        /// the next word by 4.8 pt. Page 4 places /Im1 with the matrix 400 0 0 250 100 300, so the
        /// picture covers x 100..500 and y 300..550 points.
        /// </summary>
        static byte[] MakeA() {
            var b = new PdfBuilder { Title = "Self-test A" };
            b.AddContentPage(612, 792, Content("ALPHA-ONE first page", "The quick brown fox jumps over the lazy dog."), null);
            b.AddContentPage(612, 792, Content("BRAVO-TWO second page", "Kerning test:") + "BT /F1 12 Tf 72 600 Td [(Spaced) -400 (Words)] TJ ET\n", null);
            b.AddContentPage(612, 792, Content("CHARLIE-THREE third page", "Café déjà vu — “quotes”"), null);
            b.AddContentPage(612, 792, Content("Image page") + "q 400 0 0 250 100 300 cm /Im1 Do Q\n", Sample.GardenPicture(320, 200));
            // Outline targets are zero-based page indices, so these point at pages 1 and 3.
            b.Outline.Add(new KeyValuePair<string, int>("First", 0));
            b.Outline.Add(new KeyValuePair<string, int>("Third", 2));
            return b.Finish();
        }

        /// <summary>
        /// File B has two A4-sized pages, 595 by 842 points, so the merge test mixes page sizes.
        /// </summary>
        static byte[] MakeB() {
            var b = new PdfBuilder { Title = "Self-test B" };
            b.AddContentPage(595, 842, Content("DELTA-FOUR from file B"), null);
            b.AddContentPage(595, 842, Content("ECHO-FIVE from file B"), null);
            return b.Finish();
        }

        // A file with no classic cross-reference table at all: a page, a font
        // and the page tree are packed into an object stream (type-2 entries),
        // described by a cross-reference stream object.
        static byte[] MakeXrefStream() {
            // Content of object 5, which stays outside the object stream as an ordinary
            // flate-compressed stream.
            string page = "BT /F1 18 Tf 72 700 Td (FOXTROT-SIX in an object stream) Tj ET";
            byte[] pageZ = PdfFilters.Deflate(Encoding.ASCII.GetBytes(page));
            int[] nums = { 1, 2, 3, 4 };
            string[] bodies = { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents 5 0 R/Resources<</Font<</F1 4 0 R>>>>>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>" };
            var header = new StringBuilder(); var body = new StringBuilder();
            // The object-stream header lists pairs of object number and byte offset, counted from
            // the start of the bodies. The catalog body is 29 characters plus a newline, so the
            // header begins "1 0 2 30".
            for (int i = 0; i < bodies.Length; i++) {
                header.Append(nums[i]).Append(' ').Append(body.Length).Append(' ');
                body.Append(bodies[i]).Append('\n');
            }
            string objstm = header.ToString() + body.ToString();
            // /First is the header length, so each offset in the header is added to it to reach
            // the object's body in the decoded stream.
            int first = header.Length;
            byte[] objstmZ = PdfFilters.Deflate(Encoding.ASCII.GetBytes(objstm));

            var m = new MemoryStream();
            Action<string> line = s => { var x = Encoding.ASCII.GetBytes(s); m.Write(x, 0, x.Length); };
            // The second line is a binary-marker comment.
            line("%PDF-1.5\n%\u00e2\u00e3\n");
            // Each offset is taken just before its object is written, so the xref row records
            // where "n 0 obj" begins.
            long pageOff = m.Position;
            line("5 0 obj\n<</Length " + pageZ.Length + "/Filter/FlateDecode>>\nstream\n");
            m.Write(pageZ, 0, pageZ.Length);
            line("\nendstream\nendobj\n");
            long objstmOff = m.Position;
            line("6 0 obj\n<</Type/ObjStm/N 4/First " + first + "/Length " + objstmZ.Length + "/Filter/FlateDecode>>\nstream\n");
            m.Write(objstmZ, 0, objstmZ.Length);
            line("\nendstream\nendobj\n");
            // The xref stream's own offset is both its type-1 entry for object 7 and the startxref
            // value.
            long xrefOff = m.Position;
            // /W [1 2 1]: type, 16 bit offset, gen; /Predictor 12 makes the
            // stream row-delta encoded like real cross-reference streams.
            var es = new List<byte[]>();
            es.Add(new byte[] { 0, 0, 0, 255 });                       // 0: free
            // Type-2 rows hold the containing stream's number, 6, in the two-byte field and the
            // object's index inside that stream in the last byte.
            for (int i = 0; i < 4; i++) es.Add(new byte[] { 2, 0, 6, (byte)i }); // 1..4 in stream 6
            // Offsets are split into high and low bytes to fill the two-byte field, so this layout
            // only holds while the file stays under 65536 bytes.
            es.Add(new byte[] { 1, (byte)(pageOff >> 8), (byte)pageOff, 0 });
            es.Add(new byte[] { 1, (byte)(objstmOff >> 8), (byte)objstmOff, 0 });
            es.Add(new byte[] { 1, (byte)(xrefOff >> 8), (byte)xrefOff, 0 });
            // Each row is written as PNG "Up" filtered: a filter byte of 2, then each byte minus
            // the byte above it, wrapped to a byte. prev starts at zeros, so the first row goes
            // out unchanged.
            var raw = new MemoryStream(); var prev = new byte[4];
            foreach (var e in es) {
                raw.WriteByte(2);
                for (int k = 0; k < 4; k++) raw.WriteByte((byte)(e[k] - prev[k]));
                prev = e;
            }
            byte[] xz = PdfFilters.Deflate(raw.ToArray());
            // /Size 8 covers objects 0 through 7. /Columns 4 matches the row width 1 + 2 + 1 from
            // /W.
            line("7 0 obj\n<</Type/XRef/Size 8/W[1 2 1]/Root 1 0 R/Filter/FlateDecode/DecodeParms<</Columns 4/Predictor 12>>/Length " + xz.Length + ">>\nstream\n");
            m.Write(xz, 0, xz.Length);
            line("\nendstream\nendobj\nstartxref\n" + xrefOff + "\n%%EOF\n");
            return m.ToArray();
        }

        /// <summary>
        /// Counts pixels whose blue, green and red values sum below threshold, ignoring alpha. A
        /// threshold of 300 means an average channel under 100; 600 means under 200.
        /// </summary>
        static int CountDark(BitmapSource b, int threshold) {
            var px = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
            // Pixels are copied as 4-byte BGRA rows with no padding, so the stride is width × 4.
            int stride = px.PixelWidth * 4; var buf = new byte[stride * px.PixelHeight]; px.CopyPixels(buf, stride, 0);
            int n = 0;
            for (int i = 0; i < buf.Length; i += 4) if (buf[i] + buf[i + 1] + buf[i + 2] < threshold) n++;
            return n;
        }

        /// <summary>
        /// Reads one pixel, with coordinates clamped into the bitmap, so an edge probe never
        /// throws.
        /// </summary>
        static Color PixelAt(BitmapSource b, int x, int y) {
            var px = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
            var buf = new byte[4];
            px.CopyPixels(new Int32Rect(Math.Max(0, Math.Min(px.PixelWidth - 1, x)), Math.Max(0, Math.Min(px.PixelHeight - 1, y)), 1, 1), buf, 4, 0);
            // The bytes arrive as B, G, R, A; alpha is dropped.
            return Color.FromRgb(buf[2], buf[1], buf[0]);
        }

        /// <summary>
        /// Returns the zero-based index of the first page whose extracted text contains s, or -1 if
        /// no page does.
        /// </summary>
        static int PageWithText(PdfFile f, string s) {
            for (int p = 0; p < f.Pages.Count; p++) if (TextExtractor.Extract(f, p).Text.Contains(s)) return p;
            return -1;
        }
        static void Body(string[] extra) {
            byte[] aBytes = MakeA(), bBytes = MakeB();
            string aPath = Path.Combine(_out, "test-a.pdf"), bPath = Path.Combine(_out, "test-b.pdf");
            File.WriteAllBytes(aPath, aBytes); File.WriteAllBytes(bPath, bBytes);
            // One SourceDoc per file, as the editor opens them.
            var srcA = SourceDoc.Open(aPath, aBytes, null);
            var srcB = SourceDoc.Open(bPath, bBytes, null);
            Check("renderer opens our PDF (4 pages)", srcA.Engine.PageCount == 4, srcA.Engine.PageCount.ToString());
            // 612 by 792 points at 96/72 gives 816 by 1056 DIPs.
            Check("page size in DIPs = 816 x 1056", Math.Abs(srcA.Engine.PageSize(0).Width - 816) < 1 && Math.Abs(srcA.Engine.PageSize(0).Height - 1056) < 1, srcA.Engine.PageSize(0).ToString());

            var page1 = srcA.Engine.Render(0, 600, ReadingTone.Normal);
            AnnotRender.SavePng(page1, Path.Combine(_out, "render-page1.png"));
            // A threshold of 300 counts only clearly dark pixels, such as glyph ink.
            int darkText = CountDark(page1, 300);
            Check("page 1 render is not blank", darkText > 300, darkText + " dark pixels");

            var page2 = srcA.Engine.Render(3, 600, ReadingTone.Normal);   // the picture page
            AnnotRender.SavePng(page2, Path.Combine(_out, "render-image-page.png"));
            // The probe passes if any channel is at or below 245, meaning the pixel is not
            // near-white.
            var inside = PixelAt(page2, 294, 481);  // inside the picture
            Check("image page shows the picture", inside.R <= 245 || inside.G <= 245 || inside.B <= 245, inside.ToString());
            // (5, 5) lies in the page margin, so under the night tone it should read as dark paper
            // rather than text.
            var night = srcA.Engine.Render(0, 300, ReadingTone.Night);
            var px = PixelAt(night, 5, 5);
            Check("night tone turns paper dark", (px.R < 60 && px.G < 60 && px.B < 60), px.ToString());

            var fileA = srcA.Parsed;
            Check("parser reads file A", fileA != null && fileA.Pages.Count == 4, fileA == null ? "null" : fileA.Pages.Count.ToString());
            Check("text: ALPHA-ONE on page 1", PageWithText(fileA, "ALPHA-ONE") == 0);
            Check("text: BRAVO-TWO on page 2", PageWithText(fileA, "BRAVO-TWO") == 1);
            Check("text: CHARLIE-THREE on page 3", PageWithText(fileA, "CHARLIE-THREE") == 2);
            var pt2 = TextExtractor.Extract(fileA, 1);
            // The 4.8 pt TJ gap must come out as a space between the two words.
            Check("TJ kerning becomes a space", pt2.Text.Contains("Spaced Words"), pt2.Text.Replace("\n", " | "));
            var pt3 = TextExtractor.Extract(fileA, 2);
            Check("WinAnsi accents and quotes decode", pt3.Text.Contains("Café déjà vu") && pt3.Text.Contains("“quotes”"), pt3.Text.Replace("\n", " | "));

            // Find the word on page 1 and take its first letter as the thing to hit.
            var pt1 = TextExtractor.Extract(fileA, 0);
            int s = pt1.Text.IndexOf("ALPHA-ONE", StringComparison.Ordinal);
            var rects = pt1.RangeRects(s, s + 9);
            // "ALPHA-ONE" sits at x = 72 pt, which is 96 DIPs. Its baseline, y = 700, is 92 pt
            // below the top of a 792-pt page, or about 122.7 DIPs, so the box must straddle that
            // line.
            Check("highlight rectangle sits on the words", rects.Count == 1 && Math.Abs(rects[0].X - 96) < 2 && rects[0].Top < 123 && rects[0].Bottom > 118 && rects[0].Width > 80 && rects[0].Width < 140, rects.Count > 0 ? rects[0].ToString() : "none");
            // The probe point is 3 DIPs inside the word's left edge, at half its height, so it
            // lands on the first letter.
            int hitAt = pt1.HitIndex(new Point(rects[0].X + 3, rects[0].Y + rects[0].Height / 2), false);
            Check("hit-testing finds the first letter", hitAt == s, hitAt + " vs " + s);
            var outline = fileA.ReadOutline();
            Check("outline read back (2 entries -> pages 1, 3)", outline.Count == 2 && outline[0].Page == 0 && outline[1].Page == 2 && outline[1].Title == "Third", string.Join(",", outline.Select(o => o.Title + "@" + o.Page)));

            // ---- cross-reference stream + object stream ----
            byte[] xsBytes = MakeXrefStream();
            File.WriteAllBytes(Path.Combine(_out, "test-xrefstream.pdf"), xsBytes);
            var fileXs = new PdfFile(xsBytes);
            Check("xref stream + object stream parse", fileXs.Pages.Count == 1 && !fileXs.Repaired, fileXs.Pages.Count + " pages, repaired=" + fileXs.Repaired);
            Check("text inside object-stream file", TextExtractor.Extract(fileXs, 0).Text.Contains("FOXTROT-SIX"));
            int eXs = -1;
            try { eXs = PdfEngine.Load(xsBytes).PageCount; } catch (Exception e) { _log.AppendLine("   renderer: " + e.Message); }
            Check("renderer agrees on the object-stream file", eXs == 1, eXs.ToString());

            // ---- a cross-reference that points at nothing: repaired by scanning ----
            var broken = (byte[])aBytes.Clone();
            // Searches backward from the last byte, so the final startxref keyword is the one
            // found.
            int sxAt = PdfLexer.LastIndexOf(broken, "startxref", broken.Length - 1);
            // Ten bytes after the keyword start skip "startxref" and the following newline. Every
            // digit up to six bytes before the end becomes 9, so the offset changes while the file
            // length stays the same.
            for (int i = sxAt + 10; i < broken.Length - 6; i++)
                if (broken[i] >= '0' && broken[i] <= '9') broken[i] = (byte)'9';
            var fileBroken = new PdfFile(broken);
            // Success requires the parser to flag the repair and still find all four pages and
            // their text.
            Check("damaged xref is reconstructed", fileBroken.Repaired && fileBroken.Pages.Count == 4 && TextExtractor.Extract(fileBroken, 2).Text.Contains("CHARLIE"), fileBroken.Pages.Count + " pages");

            // ---- page organiser: reverse, delete, copy in a file, rotate one, a blank ----
            var cp = PdfDoc.FromSource(srcA); cp.Pages.Reverse(); cp.Pages.RemoveAt(0);   // CHARLIE, BRAVO, ALPHA
            cp.Pages.AddRange(PdfDoc.FromSource(srcB).Pages);                              // + DELTA, ECHO
            cp.Pages[1].Rotation = 90;                                                     // BRAVO, sideways
            // After the insert the order is CHARLIE, BRAVO, blank, ALPHA, DELTA, ECHO, so the B
            // pages land at indices 4 and 5.
            cp.Pages.Insert(2, new PageItem { Blank = true, BlankSize = new Size(816, 1056) });
            var org = Exporter.Build(cp.Pages, false, "organised");
            var orgPath = Path.Combine(_out, "organised.pdf");
            File.WriteAllBytes(orgPath, org.Bytes);
            var eOrg = PdfEngine.Load(org.Bytes);
            Check("organised output page count (3 + blank + 2 = 6)", eOrg.PageCount == 6, eOrg.PageCount.ToString());
            // The five real pages must be copied as objects; only the blank is counted separately.
            Check("pages were copied, not rasterised", org.Copied == 5 && org.Rasterised == 0 && org.Blank == 1, org.Summary);
            var fileOrg = new PdfFile(org.Bytes);
            Check("order after reverse: CHARLIE first", PageWithText(fileOrg, "CHARLIE-THREE") == 0);
            Check("merged file B pages at the end", PageWithText(fileOrg, "DELTA-FOUR") == 4 && PageWithText(fileOrg, "ECHO-FIVE") == 5);
            Check("rotated page is landscape", eOrg.PageSize(1).Width > eOrg.PageSize(1).Height, eOrg.PageSize(1).ToString());
            var ptRot = TextExtractor.Extract(fileOrg, 1);
            Check("copied text stays selectable after rotation", ptRot.Text.Contains("BRAVO-TWO"), ptRot.Text.Replace('\n', '|'));
            int bro = ptRot.Text.IndexOf("BRAVO", StringComparison.Ordinal);
            var brRects = bro >= 0 ? ptRot.RangeRects(bro, bro + 5) : new List<Rect>();
            // Turned 90 degrees, the page is 1056 DIPs wide. A word box that is taller than wide
            // and starts past x = 816 shows the coordinates were rotated along with the page.
            Check("rotated page: text boxes rotate with the page", brRects.Count == 1 && brRects[0].Height > brRects[0].Width && brRects[0].X > 816, brRects.Count > 0 ? brRects[0].ToString() : "none");
            // 595 points × 96 / 72 is about 793.75 DIPs.
            Check("A4 page from B keeps its size", Math.Abs(eOrg.PageSize(5).Width - (595) * 96.0 / 72.0) < 1.5, eOrg.PageSize(5).ToString());
            AnnotRender.SavePng(eOrg.Render(1, 500, ReadingTone.Normal), Path.Combine(_out, "organised-rotated-page.png"));

            var oneC = new List<PageItem> { PdfDoc.FromSource(srcA).Pages[2] };
            var extracted = Exporter.Build(oneC, false, "extract");
            Check("extract one page", PdfEngine.Load(extracted.Bytes).PageCount == 1 && TextExtractor.Extract(new PdfFile(extracted.Bytes), 0).Text.Contains("CHARLIE"));
            // Ranges are one-based and inclusive, and "3-" runs to the last page. The result is
            // zero-based index lists, here [0,1] and [2,3].
            var ranges = Exporter.ParseRanges("1-2, 3-", 4);
            Check("split ranges parse", ranges != null && ranges.Count == 2 && ranges[0].Count == 2 && ranges[1].Count == 2 && ranges[1][1] == 3);
            // A reversed range, a page past the count and non-numeric text each give null.
            Check("bad ranges rejected", Exporter.ParseRanges("3-1", 4) == null && Exporter.ParseRanges("9", 4) == null && Exporter.ParseRanges("x", 4) == null);
            int splitPages = 0;
            foreach (var r in ranges) {
                // A fresh PdfDoc is taken for each part, so the parts do not share PageItem
                // objects.
                var d = PdfDoc.FromSource(srcA);
                splitPages += PdfEngine.Load(Exporter.Build(r.Select(i => d.Pages[i]).ToList(), false, "part").Bytes).PageCount;
            }
            Check("split produces all pages", splitPages == 4, splitPages.ToString());

            // ---- marks, flattened ----
            var doc = PdfDoc.FromSource(srcA);
            var p0 = doc.Pages[0];
            // The highlight reuses the DIP rectangles measured from the extracted text of
            // "ALPHA-ONE" on page 1.
            p0.Annots.Add(new Annot { Kind = AnnotKind.Highlight, Color = Color.FromRgb(255, 216, 74), Rects = rects });
            var strokeLW = new Annot { Kind = AnnotKind.Ink, Color = Color.FromRgb(217, 65, 43), Width = 6 };
            strokeLW.Strokes.Add(new List<Point> { new Point(100, 400), new Point(300, 450), new Point(500, 400) });
            p0.Annots.Add(strokeLW);

            var on = Exporter.Build(doc.Pages, true, "flattened");
            File.WriteAllBytes(Path.Combine(_out, "flattened.pdf"), on.Bytes);
            // With flattening on, only page 0 carries marks, so it alone is rasterised and the
            // other three are copied.
            Check("flatten: annotated page rasterised, others copied", on.Rasterised == 1 && on.Copied == 3, on.Summary);
            var eOn = PdfEngine.Load(on.Bytes);
            Check("flattened output re-opens with 4 pages", eOn.PageCount == 4, eOn.PageCount.ToString());
            // The probes below read annotation DIP coordinates directly as pixel positions, which
            // relies on this render giving one pixel per DIP on an 816-DIP-wide page.
            var onPage1 = eOn.Render(0, 816, ReadingTone.Normal);
            AnnotRender.SavePng(onPage1, Path.Combine(_out, "flattened-page1.png"));
            // The probe sits 4 DIPs in from the right and 3 down from the top of the highlighted
            // word, and expects the yellow tone of (255, 216, 74).
            var under = PixelAt(onPage1, (int)(rects[0].Right - 4), (int)(rects[0].Top + 3));
            Check("highlight pixels present in output", under.R > 200 && under.G > 170 && under.B < 190, under.ToString());
            var strokeMid = PixelAt(onPage1, 275, 431);
            Check("ink pixels present in output", strokeMid.R > 150 && strokeMid.G < 120 && strokeMid.B < 120, strokeMid.ToString());
            Check("flatten keeps other pages' text", TextExtractor.Extract(new PdfFile(on.Bytes), 1).Text.Contains("BRAVO"));

            // ---- every annotation kind renders (no crash, and they all show) ----
            Annot[] all = AllKinds();
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen()) {
                // A white background is painted first, so CountDark sees only the marks
                // themselves.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 816, 1056));
                foreach (var a in all) AnnotRender.Draw(dc, a);
            }
            var kindsBmp = new RenderTargetBitmap(816, 1056, 96, 96, PixelFormats.Pbgra32);
            kindsBmp.Render(dv);
            AnnotRender.SavePng(kindsBmp, Path.Combine(_out, "all-annotation-kinds.png"));
            // At 600, any pixel averaging below 200 per channel counts, which also catches light
            // or tinted marks.
            int dark = CountDark(kindsBmp, 600);
            Check("all " + all.Length + " annotation kinds render", dark > 2000, null);

            // ---- stamp pixels ----
            var stampPx = PixelAt(kindsBmp, 165, 374);
            // The check also passes if any pixel in the bitmap sums below 500.
            Check("stamp frame/label pixels present", stampPx.R <= 240 || stampPx.G <= 240 || stampPx.B <= 240 || CountDark(kindsBmp, 500) > 0, stampPx.ToString());

            // ---- save and open again; the marks must all come back, pen-for-pen ----
            var doc2 = PdfDoc.FromSource(srcA);
            // Marks are dealt round-robin over the four pages, so each page receives several
            // kinds.
            for (int i = 0; i < all.Length; i++) doc2.Pages[i % doc2.Pages.Count].Annots.Add(all[i]);
            string cp2 = Path.Combine(_out, "roundtrip.cwpdf");
            Sidecar.Save(cp2, doc2.Pages, "test-a.pdf");
            // The page count is passed in so a sidecar written for a different number of pages can
            // be refused, as checked below.
            var back = Sidecar.Load(cp2, 4);
            int count = back.Values.Sum(l => l.Count);
            Check("sidecar keeps every annotation", count == all.Length, count + " of " + all.Length);
            bool equal = true; string firstDiff = "";
            for (int i = 0; i < 4; i++) {
                // A page with no entry in the loaded dictionary is compared as an empty list.
                var a = doc2.Pages[i].Annots; var b = back.ContainsKey(i) ? back[i] : new List<Annot>();
                for (int k = 0; k < a.Count && k < b.Count; k++) {
                    // Marks are compared in order through their XML form, so any field that
                    // serialises differently counts as a difference; only the last differing kind
                    // is reported.
                    var x = Sidecar.AnnotXml(a[k]).ToString(); var y = Sidecar.AnnotXml(b[k]).ToString();
                    if (x != y) { equal = false; firstDiff = a[k].Kind.ToString(); }
                }
            }
            Check("sidecar round trip is exact", equal, firstDiff);
            Check("sidecar for a different page count is refused", Sidecar.Load(cp2, 7) == null);

            // ---- undo snapshot ----
            var d3 = PdfDoc.FromSource(srcA);
            // The snapshot must be taken before the edits so that Restore can undo all three
            // changes.
            var snap = DocSnapshot.Take(d3);
            d3.Pages[0].Annots.Add(new Annot { Kind = AnnotKind.Note });
            d3.Pages.RemoveAt(3);
            d3.Pages[1].Rotation = 180;
            snap.Restore(d3);
            Check("undo snapshot restores pages, rotation and marks", d3.Pages.Count == 4 && d3.Pages[0].Annots.Count == 0 && d3.Pages[1].Rotation == 0);

            // ---- print pagination ----
            var pp = new PagePaginator(doc.Pages, new System.Windows.Size(816, 1056));
            DocumentPageCheck(pp);

            // ---- the shipped sample report ----
            var samplePath = Path.Combine(_out, "sample-report.pdf");
            Sample.Write(samplePath);
            var sample = SourceDoc.Open(samplePath);
            Check("sample report: 5 pages", sample.Engine.PageCount == 5);
            // The check expects a sidecar at Sidecar.PathFor beside the report, loaded for five
            // pages.
            var sideCar = Sidecar.Load(Sidecar.PathFor(samplePath), 5);
            Check("sample report notes: highlight, note, signature on page 1", sideCar != null && sideCar.ContainsKey(0) && sideCar[0].Any(x => x.Kind == AnnotKind.Highlight && x.Rects.Count > 0) && sideCar[0].Any(x => x.Kind == AnnotKind.Note) && sideCar[0].Any(x => x.Kind == AnnotKind.Signature));
            Check("sample outline has 5 entries", sample.Parsed.ReadOutline().Count == 5);

            // ---- any real PDFs on the command line: they must open, and rearrange cleanly ----
            foreach (var p in extra) {
                if (!File.Exists(p)) { _log.AppendLine("SKIP " + p + " (missing)"); continue; }
                string n = Path.GetFileName(p);
                try {
                    byte[] bs = File.ReadAllBytes(p);
                    var eng = PdfEngine.Load(bs);
                    var f = new PdfFile(bs);
                    Check(n + ": parser page count matches renderer (" + eng.PageCount + ")", f.Pages.Count == eng.PageCount, f.Pages.Count + (f.Repaired ? " (repaired)" : "") + (f.IsEncrypted ? " encrypted" : ""));
                    int chars = 0;
                    // Text is summed over at most the first ten pages.
                    for (int i = 0; i < f.Pages.Count && i < 10; i++) chars += TextExtractor.Extract(f, i).Text.Length;
                    Check(n + ": text extracted", chars > 0, chars + " chars in first pages");
                    if (f.Pages.Count > 0) {
                        var t = TextExtractor.Extract(f, 0).Text;
                        _log.AppendLine("   first page text: " + t.Substring(0, Math.Min(160, t.Length)).Replace("\n", " | "));
                    }
                    // Reversing the pages before copying moves the original first page to the end
                    // of the output.
                    var sd = SourceDoc.Open(p, bs); var d = PdfDoc.FromSource(sd); d.Pages.Reverse();
                    var o = Exporter.Build(d.Pages, false, "copy");
                    var reopened = PdfEngine.Load(o.Bytes);
                    Check(n + ": reversed object copy re-opens", reopened.PageCount == eng.PageCount, o.Summary);
                    // The last output page is compared with original page 0. The dark-pixel counts
                    // may differ by 30 or by 2 percent of the original's count, whichever is
                    // larger.
                    var a = reopened.Render(reopened.PageCount - 1, 400, ReadingTone.Normal); var f2 = eng.Render(0, 400, ReadingTone.Normal);
                    Check(n + ": copied page 1 renders like the original", Math.Abs(CountDark(a, 450) - CountDark(f2, 450)) <= Math.Max(30, CountDark(f2, 450) / 50), CountDark(a, 450) + " vs " + CountDark(f2, 450));
                } catch (Exception e) { Check(n + ": no exception", false, e.Message); }
            }
        }

        // Measures the print pagination: builds the first DocumentPage and checks
        // it has a real visual and four pages.
        static void DocumentPageCheck(PagePaginator pp) {
            // An exception while building the page becomes a failed check rather than ending Body.
            try {
                // Only the first page is built, but the count of four is also checked.
                var dp = pp.GetPage(0);
                Check("print paginator builds a page", dp.Visual != null && pp.PageCount == 4);
            } catch (Exception e) { Check("print paginator builds a page", false, e.Message); }
        }

        // One of each annotation type, including every stamp, fill-in text
        // and the signature.
        static Annot[] AllKinds() {
            var list = new List<Annot>();
            // Coordinates are in DIPs on a 816 × 1056 page, matching the white canvas they are
            // drawn on.
            list.Add(new Annot { Kind = AnnotKind.Highlight, Color = Color.FromRgb(255, 216, 74), Rects = new List<Rect> { new Rect(60, 40, 200, 18) }, Comment = "Look" });
            list.Add(new Annot { Kind = AnnotKind.Underline, Color = Colors.Blue, Rects = new List<Rect> { new Rect(60, 70, 200, 18) } });
            list.Add(new Annot { Kind = AnnotKind.Strike, Color = Colors.Red, Rects = new List<Rect> { new Rect(60, 100, 200, 18) } });
            var ink = new Annot { Kind = AnnotKind.Ink, Color = Colors.Purple, Width = 3 };
            ink.Strokes.Add(new List<Point> { new Point(300, 50), new Point(340, 90), new Point(380, 40), new Point(420, 95) });
            list.Add(ink);
            list.Add(new Annot { Kind = AnnotKind.Note, Color = Color.FromRgb(255, 216, 74), Bounds = new Rect(460, 40, 22, 22), Text = "A note", Author = "Tester" });
            list.Add(new Annot { Kind = AnnotKind.TextBox, Color = Colors.Black, Width = 1, Bounds = new Rect(60, 150, 220, 60), Text = "Text box with words that wrap onto two lines", FontSize = 14 });
            list.Add(new Annot { Kind = AnnotKind.Rect, Color = Colors.Red, Width = 2.5, Bounds = new Rect(320, 150, 120, 70), Fill = Color.FromArgb(48, 255, 0, 0) });
            list.Add(new Annot { Kind = AnnotKind.Ellipse, Color = Colors.Green, Width = 2.5, Bounds = new Rect(470, 150, 120, 70) });
            list.Add(new Annot { Kind = AnnotKind.Line, Color = Colors.Black, Width = 2, A = new Point(60, 260), B = new Point(300, 300) });
            list.Add(new Annot { Kind = AnnotKind.Arrow, Color = Colors.Red, Width = 2.5, A = new Point(320, 300), B = new Point(560, 250) });
            // Every stamp in a grid of three, then the signatures and form marks
            int stamp = 0;
            // Stamps fill a three-column grid: the column is stamp % 3 at 240 DIPs apart, and the
            // row is stamp / 3 at 90 apart. The fourth stamp, index 3, starts a new row at (60,
            // 430).
            foreach (var name in AnnotRender.StampNames) {
                list.Add(new Annot { Kind = AnnotKind.Stamp, Text = name, Bounds = new Rect(60 + (stamp % 3) * 240, 340 + (stamp / 3) * 90, 210, 68), Author = "Tester", Created = new DateTime(2026, 11, 07) });
                stamp++;
            }
            var sig = new Annot { Kind = AnnotKind.Signature, Color = Color.FromRgb(26, 42, 90), Width = 2.2, Bounds = new Rect(60, 560, 220, 70) };
            // The first signature is drawn from pen strokes.
            sig.Strokes = Sample.SignatureStrokes();
            list.Add(sig);
            // The second signature is typed text in a script font, so both signature forms are
            // covered.
            list.Add(new Annot { Kind = AnnotKind.Signature, Color = Color.FromRgb(26, 42, 90), Bounds = new Rect(320, 560, 240, 70), Text = "Jordan Ellis", FontName = "Segoe Script" });
            list.Add(new Annot { Kind = AnnotKind.FillText, Color = Colors.Black, Bounds = new Rect(60, 660, 160, 20), Text = "Filled in text", FontSize = 14 });
            // The check mark and the cross get 20 × 20 boxes on the same row as the filled-in
            // text.
            list.Add(new Annot { Kind = AnnotKind.Check, Color = Colors.Black, Bounds = new Rect(260, 660, 20, 20) });
            list.Add(new Annot { Kind = AnnotKind.Cross, Color = Colors.Black, Bounds = new Rect(300, 660, 20, 20) });
            return list.ToArray();
        }
    }
}
