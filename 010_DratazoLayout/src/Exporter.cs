/*
 * Exports a laid-out document as PNG files, an XPS file or a print job. XPS and print share
 * BuildDocument, which puts each chosen page on a white FixedPage; PNG export uses
 * Renderer.RenderPage instead. When crop marks are on, each page gets a margin wide enough for
 * DrawCropMarks. The ReachFramework assembly is loaded once into static state and reused by XPS
 * export and print-ticket setup, so PNG export works even when that assembly cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Layout
{
    // PNG / XPS / print. XPS writing and print tickets live in ReachFramework.dll, so that
    // assembly is bound late by reflection: exporting PNG never depends on it.
    public static class Exporter
    {
        // Loaded on first use; stays null if ReachFramework cannot be loaded.
        private static Assembly _reach;
        /// <summary>
        /// Lazy accessor: a failed load leaves _reach null, so the next access tries to load it
        /// again.
        /// </summary>
        private static Assembly Reach
        {
            get
            {
                if (_reach == null)
                {
                    try { _reach = Assembly.Load("ReachFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"); }
                    catch { _reach = null; }
                }
                return _reach;
            }
        }
        /// <summary>
        /// Needs both the assembly and the XpsDocument type, the same check ExportXps makes before
        /// it writes.
        /// </summary>
        public static bool XpsAvailable
        {
            get { return Reach != null && Reach.GetType("System.Windows.Xps.Packaging.XpsDocument") != null; }
        }

        private const double TrimMark = 18;       // length of the mark lines (pt)
        /// <summary>
        /// Added on each side beyond the bleed, so the marks, target and slug fit outside the
        /// trimmed page.
        /// </summary>
        public  const double MarkPad  = 40;       // paper beyond PageW/PageH+bleed when marks are on

        /// <summary>
        /// Draws in a canvas where the trim box starts at (pad, pad), so pad must match the one
        /// used to size the page. Marks stop short of the bleed by 3 pt; with Bleed 9, gap is 12
        /// and a top mark runs from T-12 to T-30.
        /// </summary>
        public static void DrawCropMarks(DrawingContext dc, LayDoc doc, double pad, string slug)
        {
            var pen = new Pen(Brushes.Black, 0.35);
            pen.Freeze();
            double L = pad, T = pad, R = pad + doc.PageW, B = pad + doc.PageH;
            double gap = doc.Bleed + 3; // marks start just outside the bleed

            // The vertical marks sit on the left and right trim lines, above the top edge and
            // below the bottom edge.
            foreach (double x in new[] { L, R })
            { dc.DrawLine(pen, new Point(x, T - gap), new Point(x, T - gap - TrimMark));
              dc.DrawLine(pen, new Point(x, B + gap), new Point(x, B + gap + TrimMark)); }
            // The horizontal marks sit on the top and bottom trim lines, left and right of the
            // page.
            foreach (double y in new[] { T, B })
            { dc.DrawLine(pen, new Point(L - gap, y), new Point(L - gap - TrimMark, y));
              dc.DrawLine(pen, new Point(R + gap, y), new Point(R + gap + TrimMark, y)); }

            // registration target centred above the page
            var c = new Point((L + R) / 2, T - gap - TrimMark / 2);
            // Circle of radius 5 with a cross 16 wide, centred halfway along the top marks.
            dc.DrawEllipse(null, pen, c, 5, 5);
            dc.DrawLine(pen, new Point(c.X - 8, c.Y), new Point(c.X + 8, c.Y));
            dc.DrawLine(pen, new Point(c.X, c.Y - 8), new Point(c.X, c.Y + 8));

            // The slug starts at the left trim line in 7 pt type, and its top is 8 pt above the
            // outer end of the bottom marks.
            if (!string.IsNullOrEmpty(slug))
            {
                var ft = new FormattedText(slug, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    TextEngine.Face("Segoe UI", false, false), 7, Brushes.Black);
                dc.DrawText(ft, new Point(L, B + gap + TrimMark - 8));
            }
        }

        // Compose one visual per page: white fixed page + PageElement.
        public static FixedDocument BuildDocument(DocLayout lay, bool cropMarks, Size? paper,
            List<int> pages, string slugName)
        {
            var doc = lay.Doc;
            // With marks off, pad is zero and the canvas is exactly PageW by PageH.
            double pad = cropMarks ? doc.Bleed + MarkPad : 0;
            double cw = doc.PageW + 2 * pad, ch = doc.PageH + 2 * pad;
            double pw = paper.HasValue ? paper.Value.Width : cw;
            double ph = paper.HasValue ? paper.Value.Height : ch;
            // The output is shrunk only, never enlarged. Example: a 600×800 page with Bleed 9 and
            // marks gives pad 49 and a 698×898 canvas; on 612×792 paper the scale is min(0.877,
            // 0.882) = 0.877.
            double scale = Math.Min(1, Math.Min(pw / cw, ph / ch)); // shrink-to-fit when forced onto a smaller sheet

            var fd = new FixedDocument();
            fd.DocumentPaginator.PageSize = new Size(pw, ph);
            // A null list means every page, in order.
            if (pages == null) { pages = new List<int>(); for (int p = 0; p < doc.Pages.Count; p++) pages.Add(p); }
            foreach (int p in pages)
            {
                var fp = new FixedPage { Width = pw, Height = ph, Background = Brushes.White };
                // The slug is built only when crop marks are drawn, and it includes the 1-based
                // page number and the current time.
                string slug = cropMarks ? (slugName ?? "Dratazo Layout") + "  ·  page " + (p + 1)
                                          + "  ·  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") : null;
                var pe = new PageElement(lay, p, cropMarks, cropMarks, pad, scale, slug);
                // The element is sized to the scaled canvas and centred on the sheet. In the
                // example above it is about 612×787, placed 0 from the left and about 2.3 from the
                // top.
                pe.Width = cw * scale; pe.Height = ch * scale;
                FixedPage.SetLeft(pe, (pw - cw * scale) / 2);
                FixedPage.SetTop(pe, (ph - ch * scale) / 2);
                fp.Children.Add(pe);
                // Runs layout on the page before adding it to the document, so the page is
                // arranged at sheet size.
                fp.Measure(new Size(pw, ph));
                fp.Arrange(new Rect(0, 0, pw, ph));
                fp.UpdateLayout();
                // A FixedPage enters a FixedDocument only through a PageContent.
                var pc = new PageContent();
                ((IAddChild)pc).AddChild(fp);
                fd.Pages.Add(pc);
            }
            return fd;
        }

        /// <summary>
        /// Writes one PNG per chosen page and returns the paths in page order. The folder is
        /// created if it does not exist.
        /// </summary>
        public static List<string> ExportPngs(DocLayout lay, string folder, string baseName,
                                              double dpi, bool bleed, List<int> pages)
        {
            Directory.CreateDirectory(folder);
            var files = new List<string>();
            var doc = lay.Doc;
            if (pages == null) { pages = new List<int>(); for (int p = 0; p < doc.Pages.Count; p++) pages.Add(p); }
            foreach (int p in pages)
            {
                BitmapSource bmp = Renderer.RenderPage(lay, p, dpi, bleed);
                // The file name gets the 1-based page number padded to two digits, e.g.
                // "cover-03.png" for index 2.
                string path = Path.Combine(folder, baseName + "-" + (p + 1).ToString("00", CultureInfo.InvariantCulture) + ".png");
                SaveWithDpi(bmp, path, dpi);
                files.Add(path);
            }
            return files;
        }

        private static void SaveWithDpi(BitmapSource b, string path, double dpi)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        public static void ExportXps(DocLayout lay, string path, bool cropMarks, string name)
        {
            Type t = Reach == null ? null : Reach.GetType("System.Windows.Xps.Packaging.XpsDocument");
            if (t == null) throw new NotSupportedException("XPS export is not available on this PC.");
            // Any existing file at the path is removed first, so the new XPS is written to a fresh
            // file.
            if (File.Exists(path)) File.Delete(path);
            FixedDocument fd = BuildDocument(lay, cropMarks, null, null, name);
            // Opens the package read-write, then writes the whole document through the writer that
            // XpsDocument creates for it.
            object xpsDoc = Activator.CreateInstance(t, path, FileAccess.ReadWrite);
            try
            {
                MethodInfo create = t.GetMethod("CreateXpsDocumentWriter", BindingFlags.Public | BindingFlags.Static);
                object writer = create.Invoke(null, new object[] { xpsDoc });
                MethodInfo write = writer.GetType().GetMethod("Write", new Type[] { typeof(FixedDocument) });
                write.Invoke(writer, new object[] { fd });
            }
            finally
            {
                // Closing in finally releases the package even when writing throws.
                MethodInfo close = t.GetMethod("Close", Type.EmptyTypes);
                if (close != null) close.Invoke(xpsDoc, null);
            }
        }

        // Sets paper size and orientation on the dialog's print ticket by reflection.
        private static void TrySetMedia(PrintDialog pd, double w, double h)
        {
            try
            {
                // Any reflection failure, or a missing ticket or type, leaves the printer's own
                // paper settings unchanged.
                if (Reach == null) return;
                object ticket = typeof(PrintDialog).GetProperty("PrintTicket").GetValue(pd, null);
                Type tMedia = Reach.GetType("System.Printing.PageMediaSize");
                if (ticket == null || tMedia == null) return;
                object media = Activator.CreateInstance(tMedia, w, h);
                ticket.GetType().GetProperty("PageMediaSize").SetValue(ticket, media, null);
                Type tOrient = Reach.GetType("System.Printing.PageOrientation");
                if (tOrient != null)
                    ticket.GetType().GetProperty("PageOrientation")
                        .SetValue(ticket, Enum.Parse(tOrient, w > h ? "Landscape" : "Portrait"), null);
            }
            catch { /* media is a convenience — the doc is authored at this size already */ }
        }

        // Preselects a queue by name via LocalPrintServer.GetPrintQueue, bound by reflection.
        private static void TrySelectQueue(PrintDialog pd, string name)
        {
            try
            {
                // Bound late like ReachFramework; any failure is swallowed below.
                Assembly sp = Assembly.Load("System.Printing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                Type tServer = sp.GetType("System.Printing.LocalPrintServer");
                object server = Activator.CreateInstance(tServer);
                MethodInfo get = tServer.GetMethod("GetPrintQueue", new Type[] { typeof(string) });
                object queue = get.Invoke(server, new object[] { name });
                if (queue != null)
                    typeof(PrintDialog).GetProperty("PrintQueue").SetValue(pd, queue, null);
            }
            catch { /* named queue absent; the dialog keeps its default queue */ }
        }

        /// <summary>
        /// Returns false when the user cancels the dialog. Otherwise it prints the chosen range,
        /// scaled to the printable area, and returns true.
        /// </summary>
        public static bool Print(Window owner, DocLayout lay, bool cropMarks, bool pdf, string name)
        {
            var doc = lay.Doc;
            var pd = new PrintDialog();
            pd.UserPageRangeEnabled = true;
            // The page range shown in the dialog is 1-based and starts as the whole document.
            pd.MinPage = 1; pd.MaxPage = (uint)doc.Pages.Count;
            pd.PageRange = new PageRange(1, doc.Pages.Count);
            if (pdf) TrySelectQueue(pd, "Microsoft Print to PDF");
            double pad = cropMarks ? doc.Bleed + MarkPad : 0;
            double cw = doc.PageW + 2 * pad, ch = doc.PageH + 2 * pad;
            // Requests media the size of the canvas before the dialog opens, so the dialog starts
            // with it.
            TrySetMedia(pd, cw, ch);
            if (pd.ShowDialog() != true) return false;
            var pages = new List<int>();
            int a = 1, b = doc.Pages.Count;
            // A user range is clamped to the document. Example: 3–10 on a five-page document gives
            // a=3, b=5 and page indices 2, 3, 4.
            if (pd.PageRangeSelection == PageRangeSelection.UserPages)
            { a = Math.Max(1, pd.PageRange.PageFrom); b = Math.Min(doc.Pages.Count, pd.PageRange.PageTo); }
            for (int i = a; i <= b; i++) pages.Add(i - 1);
            // Applied again after the dialog, whose ticket may differ once the user changes
            // printer or settings.
            TrySetMedia(pd, cw, ch);
            // A printable area of zero falls back to the canvas size, giving scale 1 in
            // BuildDocument.
            Size forced = new Size(pd.PrintableAreaWidth > 0 ? pd.PrintableAreaWidth : cw,
                                   pd.PrintableAreaHeight > 0 ? pd.PrintableAreaHeight : ch);
            FixedDocument fd = BuildDocument(lay, cropMarks, forced, pages, name);
            // The job name falls back to a default when no name is given.
            pd.PrintDocument(fd.DocumentPaginator, name ?? "Dratazo Layout");
            return true;
        }
    }
}
