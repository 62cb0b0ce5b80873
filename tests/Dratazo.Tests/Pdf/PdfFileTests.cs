/*
 * Builds PDF files in memory, through PdfWriter or by writing the bytes by hand, and checks what
 * PdfFile reads back from them. The cases are: pages with their own or inherited boxes and
 * rotation, a broken startxref that needs repair, a file indexed only by a cross-reference stream
 * with its objects in an object stream, a hybrid file whose classic table marks an object free,
 * and outline entries whose destinations are found in several ways. Page text is checked through
 * PageContent, which must undo the Flate filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dratazo.PDF;
using Xunit;

namespace Dratazo.Tests.Pdf
{
    public class PdfFileTests
    {
        static PdfName N(string v) { return PdfWriter.N(v); }

        static PdfStream Flate(string content)
        {
            // The content is compressed and marked FlateDecode, so the page text is only found if
            // PageContent inflates it.
            var s = new PdfStream { Data = PdfFilters.Deflate(Encoding.ASCII.GetBytes(content)) };
            s["Filter"] = N("FlateDecode");
            return s;
        }

        /// <summary>Three pages through PdfWriter: the first with its own box, the second
        /// inheriting the tree's A4 box, the third turned by 450 degrees. catalog may add to the
        /// catalog once the page numbers are known.</summary>
        static byte[] ThreePages(Action<PdfWriter, PdfDict, int[]> catalog = null)
        {
            var w = new PdfWriter();
            // The tree's number is reserved first so each page can refer to it as Parent; the tree
            // dictionary is set once all the kids exist.
            int tree = w.Reserve();
            var kids = new PdfArray();
            var nums = new int[3];
            for (int i = 0; i < 3; i++)
            {
                var page = new PdfDict().Set("Type", N("Page")).Set("Parent", w.Ref(tree))
                    .Set("Contents", w.Ref(w.Add(Flate("BT /F1 12 Tf 72 700 Td (PAGE-" + (i + 1) + ") Tj ET"))));
                if (i == 0) page["MediaBox"] = PdfArray.Of(0d, 0d, 612d, 792d);
                // A rotation of 450 degrees is expected to read back as 90.
                if (i == 2) page["Rotate"] = 450d;
                nums[i] = w.Add(page);
                kids.Add(w.Ref(nums[i]));
            }
            // The tree's box is A4 in points, 595 × 842, which pages without their own box
            // inherit.
            w.Set(tree, new PdfDict().Set("Type", N("Pages")).Set("Kids", kids).Set("Count", 3d)
                .Set("MediaBox", PdfArray.Of(0d, 0d, 595d, 842d)));
            var cat = new PdfDict().Set("Type", N("Catalog")).Set("Pages", w.Ref(tree));
            // The callback gets the writer, the catalog and the page object numbers, so it can add
            // objects that refer to the pages before the catalog is written.
            catalog?.Invoke(w, cat, nums);
            return w.ToBytes(w.Add(cat), 0);
        }

        static string Content(PdfFile f, int i) { return Encoding.ASCII.GetString(f.PageContent(f.Pages[i])); }

        [Fact]
        public void WrittenFileParsesToItsPages()
        {
            var f = new PdfFile(ThreePages());
            Assert.False(f.Repaired);
            Assert.Equal(3, f.Pages.Count);
            Assert.Equal(new[] { 0d, 0, 612, 792 }, f.Pages[0].MediaBox);
            // Boxes and rotation not on the page come down from the tree.
            Assert.Equal(new[] { 0d, 0, 595, 842 }, f.Pages[1].MediaBox);
            Assert.Equal(90, f.Pages[2].Rotate);
            for (int i = 0; i < 3; i++) Assert.Contains("(PAGE-" + (i + 1) + ")", Content(f, i));
        }

        [Fact]
        public void BrokenStartxrefIsRepairedToTheSamePages()
        {
            var bytes = ThreePages();
            // The digits after the last startxref keyword, skipping its nine letters and stopping
            // six bytes before the end, become 9s, so the stored offset no longer points at the
            // cross-reference section.
            int at = PdfLexer.LastIndexOf(bytes, "startxref", bytes.Length - 1);
            for (int i = at + 9; i < bytes.Length - 6; i++)
                if (bytes[i] >= '0' && bytes[i] <= '9') bytes[i] = (byte)'9';
            var f = new PdfFile(bytes);
            // The reader reports the repair and still finds the same three pages, rotation and
            // content.
            Assert.True(f.Repaired);
            Assert.Equal(3, f.Pages.Count);
            Assert.Equal(90, f.Pages[2].Rotate);
            for (int i = 0; i < 3; i++) Assert.Contains("(PAGE-" + (i + 1) + ")", Content(f, i));
        }

        /// <summary>No classic table: catalog, tree, page and font sit in an object stream, found
        /// through a cross-reference stream whose rows are PNG Up-predicted.</summary>
        static byte[] XrefStreamFile()
        {
            string[] bodies = { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents 5 0 R/Resources<</Font<</F1 4 0 R>>>>>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>" };
            var head = new StringBuilder();
            var body = new StringBuilder();
            for (int i = 0; i < bodies.Length; i++)
            {
                // The object stream's header lists object number and byte offset pairs, with each
                // offset counted from the start of the bodies.
                head.Append(i + 1).Append(' ').Append(body.Length).Append(' ');
                body.Append(bodies[i]).Append('\n');
            }
            var m = new MemoryStream();
            Action<string> put = s => { var b = Encoding.ASCII.GetBytes(s); m.Write(b, 0, b.Length); };
            Action<byte[]> raw = b => m.Write(b, 0, b.Length);
            put("%PDF-1.5\n");
            long contentAt = m.Position;
            byte[] content = PdfFilters.Deflate(Encoding.ASCII.GetBytes("BT /F1 18 Tf 72 700 Td (FOXTROT-SIX) Tj ET"));
            // Object 5 is the page content, written directly in the file at contentAt.
            put("5 0 obj\n<</Length " + content.Length + "/Filter/FlateDecode>>\nstream\n"); raw(content); put("\nendstream\nendobj\n");
            long objStmAt = m.Position;
            byte[] objs = PdfFilters.Deflate(Encoding.ASCII.GetBytes(head.ToString() + body));
            // First is the length of the header, so the bodies begin right after it.
            put("6 0 obj\n<</Type/ObjStm/N 4/First " + head.Length + "/Length " + objs.Length + "/Filter/FlateDecode>>\nstream\n"); raw(objs); put("\nendstream\nendobj\n");
            long xrefAt = m.Position;
            // With W[1 2 1] each row is a type byte, a two-byte field and a one-byte field; row 0
            // is the free entry for object 0.
            var rows = new List<byte[]> { new byte[] { 0, 0, 0, 255 } };
            // Objects 1 to 4 are type 2: in object stream 6, at index i.
            for (int i = 0; i < 4; i++) rows.Add(new byte[] { 2, 0, 6, (byte)i });
            // Objects 5 to 7 are type 1, with the file offset split into a high and a low byte and
            // generation 0; the file is small, so the offsets fit in two bytes.
            foreach (long off in new[] { contentAt, objStmAt, xrefAt }) rows.Add(new byte[] { 1, (byte)(off >> 8), (byte)off, 0 });
            var table = new MemoryStream();
            var prev = new byte[4];
            foreach (var r in rows)
            {
                table.WriteByte(2);
                // Each row is written with PNG type 2 (Up): every byte minus the same byte of the
                // row before.
                for (int k = 0; k < 4; k++) table.WriteByte((byte)(r[k] - prev[k]));
                prev = r;
            }
            byte[] xz = PdfFilters.Deflate(table.ToArray());
            // Size 8 covers objects 0 to 7, and the DecodeParms match the 4-byte rows and the Up
            // prediction above.
            put("7 0 obj\n<</Type/XRef/Size 8/W[1 2 1]/Root 1 0 R/Filter/FlateDecode/DecodeParms<</Columns 4/Predictor 12>>/Length " + xz.Length + ">>\nstream\n");
            raw(xz);
            put("\nendstream\nendobj\nstartxref\n" + xrefAt + "\n%%EOF\n");
            return m.ToArray();
        }

        [Fact]
        public void XrefStreamFileParses()
        {
            var f = new PdfFile(XrefStreamFile());
            Assert.False(f.Repaired);
            Assert.Single(f.Pages);
            Assert.Contains("(FOXTROT-SIX)", Content(f, 0));
            // Dict is used at each step to reach the page's Resources, its Font dictionary and
            // then font F1.
            var fonts = f.Dict(f.Dict(f.Pages[0].Resources).Get("Font"));
            Assert.Equal("Helvetica", f.Dict(fonts.Get("F1")).NameOf("BaseFont"));
        }

        [Fact]
        public void HybridFileFindsObjectsItsTableMarksFree()
        {
            // The font sits in object stream 5. The classic table lists it free; the table's
            // XRefStm (object 6) holds its place, as a hybrid-reference file writes it.
            var sb = new StringBuilder("%PDF-1.5\n");
            var at = new List<int>();
            // Each call records where its object starts and numbers it by how many objects have
            // been written, so the first object is 1.
            Action<string> obj = s => { at.Add(sb.Length); sb.Append(at.Count).Append(" 0 obj\n").Append(s).Append("\nendobj\n"); };
            obj("<</Type/Catalog/Pages 2 0 R>>");
            obj("<</Type/Pages/Kids[3 0 R]/Count 1>>");
            obj("<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Resources<</Font<</F1 4 0 R>>>>>>");
            // Object 4 gets no body in the file; the offset of 0 makes the table below list it as
            // free.
            at.Add(0);
            string font = "4 0 <</Type/Font/Subtype/Type1/BaseFont/Helvetica>>";
            // The stream is not filtered, and its header "4 0 " is four characters long, matching
            // First 4.
            obj("<</Type/ObjStm/N 1/First 4/Length " + font.Length + ">>\nstream\n" + font + "\nendstream");
            // The single row, for object 4 only, reads type 2, in object stream 5, at index 0.
            obj("<</Type/XRef/Size 7/W[1 1 1]/Index[4 1]/Length 3>>\nstream\n\u0002\u0005\u0000\nendstream");
            int xref = sb.Length;
            sb.Append("xref\n0 7\n0000000000 65535 f \n");
            foreach (int off in at) sb.Append(off.ToString("D10")).Append(off > 0 ? " 00000 n \n" : " 00000 f \n");
            // at[5] is where object 6, the XRef stream, starts, because at[0] belongs to object 1.
            sb.Append("trailer\n<</Size 7/Root 1 0 R/XRefStm " + at[5] + ">>\nstartxref\n" + xref + "\n%%EOF\n");
            var f = new PdfFile(Encoding.ASCII.GetBytes(sb.ToString()));
            Assert.False(f.Repaired);
            var fonts = f.Dict(f.Dict(f.Pages[0].Resources).Get("Font"));
            // The ?. makes a font that cannot be found fail the equality check instead of
            // throwing.
            Assert.Equal("Helvetica", f.Dict(fonts.Get("F1"))?.NameOf("BaseFont"));
        }

        [Fact]
        public void OutlineDestinationsComeBackAsPageIndices()
        {
            var bytes = ThreePages((w, cat, pages) =>
            {
                // All outline items are reserved before any is set, because they refer to each
                // other as parent, first and next.
                int root = w.Reserve(), one = w.Reserve(), sub = w.Reserve(), two = w.Reserve(), three = w.Reserve();
                // One: an explicit destination; its child: a GoTo action; Two: a name looked up
                // in the name tree (under a kid node); Three: a name in the catalog's Dests.
                w.Set(one, new PdfDict().Set("Title", PdfString.FromText("Café")).Set("Parent", w.Ref(root))
                    .Set("Dest", PdfArray.Of(w.Ref(pages[2]), N("Fit"))).Set("First", w.Ref(sub)).Set("Next", w.Ref(two)));
                w.Set(sub, new PdfDict().Set("Title", new PdfString("One.a")).Set("Parent", w.Ref(one))
                    .Set("A", new PdfDict().Set("S", N("GoTo")).Set("D", PdfArray.Of(w.Ref(pages[1]), N("XYZ"), 0d, 0d, 0d))));
                w.Set(two, new PdfDict().Set("Title", new PdfString("Two")).Set("Parent", w.Ref(root))
                    .Set("Dest", new PdfString("chapter")).Set("Next", w.Ref(three)));
                w.Set(three, new PdfDict().Set("Title", new PdfString("Three")).Set("Parent", w.Ref(root)).Set("Dest", N("intro")));
                w.Set(root, new PdfDict().Set("Type", N("Outlines")).Set("First", w.Ref(one)).Set("Last", w.Ref(three)));
                // A name-tree leaf's Names array alternates keys and values; here "chapter" maps
                // to a dictionary whose D points at the first page.
                var leaf = new PdfDict().Set("Names", PdfArray.Of(new PdfString("chapter"), new PdfDict().Set("D", PdfArray.Of(w.Ref(pages[0]), N("Fit")))));
                cat["Outlines"] = w.Ref(root);
                cat["Names"] = new PdfDict().Set("Dests", new PdfDict().Set("Kids", PdfArray.Of(w.Ref(w.Add(leaf)))));
                cat["Dests"] = new PdfDict().Set("intro", PdfArray.Of(w.Ref(pages[1]), N("Fit")));
            });
            // The outline is read depth first, so One's child comes between One and Two, at level
            // 1.
            var items = new PdfFile(bytes).ReadOutline();
            Assert.Equal(new[] { "Café", "One.a", "Two", "Three" }, items.Select(i => i.Title));
            // The destinations resolve as follows: One's explicit array gives page 2, the child's
            // GoTo gives 1, "chapter" in the name tree gives 0, and "intro" in the catalog's Dests
            // gives 1.
            Assert.Equal(new[] { 2, 1, 0, 1 }, items.Select(i => i.Page));
            Assert.Equal(new[] { 0, 1, 0, 0 }, items.Select(i => i.Level));
        }
    }
}
