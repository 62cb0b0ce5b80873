/*
 * Runs the editor, or with "--selftest <dir>" checks that documents survive a save and reload. In
 * the self-test, each template is built, saved with Docx.Save, read back with Docx.Load, and its
 * text compared with the original. A generated picture is then written to DOCX and RTF, and the
 * number of embedded UI containers found after reloading is counted. The results go to
 * selftest.txt in the given directory, and the number of failures becomes the process exit code.
 * Otherwise AppHost.Run hosts a WriteWindow under a light palette.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using Dratazo.Common;

namespace Dratazo.Write
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The self-test needs exactly two arguments; "--selftest" with no directory, or any
            // other arguments, opens the editor instead.
            if (args.Length == 2 && args[0] == "--selftest")
                return SelfTest(args[1]);
            // The window receives the first argument, or null when the program was started with
            // none.
            return AppHost.Run(Palette.Light("#2F5F8F"), () => new WriteWindow(args.Length > 0 ? args[0] : null));
        }

        static int SelfTest(string dir)
        {
            Directory.CreateDirectory(dir);
            var report = new StringBuilder();
            int fails = 0;
            foreach (string t in Templates.Names)
            {
                try
                {
                    FlowDocument doc = Templates.Create(t);
                    // The template's text is captured before saving so it can be compared with the
                    // text read back from the file.
                    string before = new TextRange(doc.ContentStart, doc.ContentEnd).Text;
                    string path = Path.Combine(dir, t.Replace(" ", "_") + ".docx");
                    Docx.Save(doc, path, new PageSetup());
                    FlowDocument back = Docx.Load(path, out PageSetup pg);
                    string after = new TextRange(back.ContentStart, back.ContentEnd).Text;
                    // Carriage returns, newlines and tabs are removed from both texts, so
                    // differences only in how paragraphs, breaks or cells are separated don't
                    // count as a mismatch.
                    string a = before.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                    string b = after.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                    bool ok = a == b;
                    if (!ok) fails++;
                    report.AppendLine(t + ": " + (ok ? "OK" : "TEXT MISMATCH") +
                                      "  blocks=" + back.Blocks.Count + " page=" + pg.Width + "x" + pg.Height);
                    if (!ok) report.AppendLine("  before: " + a + "\n  after:  " + b);
                }
                catch (Exception e) { fails++; report.AppendLine(t + ": EXCEPTION " + e); }
            }
            // Pictures must survive the round trip as pictures, not as text.
            try
            {
                var src = new System.Windows.Media.Imaging.WriteableBitmap(
                    40, 20, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                // Bgr32 uses four bytes per pixel, so 40×20 pixels need 3200 bytes, and a row is
                // 40×4 = 160 bytes, the stride passed to WritePixels.
                var px = new byte[40 * 20 * 4];
                // Only the first three bytes of each pixel are set; the fourth stays zero and
                // Bgr32 ignores it.
                for (int i = 0; i < px.Length; i += 4) { px[i] = 200; px[i + 1] = 80; px[i + 2] = 30; }
                src.WritePixels(new System.Windows.Int32Rect(0, 0, 40, 20), px, 160, 0);
                FlowDocument doc = Styles.BlankDocument();
                var pic = new System.Windows.Controls.Image { Source = src, Width = 120, Height = 60 };
                doc.Blocks.Add(new Paragraph(new Run("Picture: ")) { Inlines = { new InlineUIContainer(pic) } });
                string p1 = Path.Combine(dir, "picture.docx");
                Docx.Save(doc, p1, new PageSetup());
                FlowDocument back = Docx.Load(p1, out _);
                // Exactly one InlineUIContainer inside a top-level paragraph counts as the picture
                // surviving; zero or several are reported as lost.
                int n = back.Blocks.OfType<Paragraph>().SelectMany(py => py.Inlines.OfType<System.Windows.Documents.InlineUIContainer>()).Count();
                report.AppendLine("Picture docx: " + (n == 1 ? "OK" : "LOST (" + n + ")"));
                if (n != 1) fails++;

                string p2 = Path.Combine(dir, "picture.rtf");
                using (FileStream f = File.Create(p2))
                    new TextRange(doc.ContentStart, doc.ContentEnd).Save(f, System.Windows.DataFormats.Rtf);
                FlowDocument d2 = Styles.BlankDocument();
                using (FileStream f = File.OpenRead(p2))
                    new TextRange(d2.ContentStart, d2.ContentEnd).Load(f, System.Windows.DataFormats.Rtf);
                int m = d2.Blocks.OfType<Paragraph>().SelectMany(py => py.Inlines.OfType<System.Windows.Documents.InlineUIContainer>()).Count();
                // The RTF result goes into the report, but unlike the DOCX check it doesn't add to
                // the failure count.
                report.AppendLine("Picture rtf: " + (m == 1 ? "OK" : "LOST (" + m + ")"));
            }
            catch (Exception e) { fails++; report.AppendLine("Picture: EXCEPTION " + e); }
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), report.ToString());
            // A return of 0 means every template and the DOCX picture check passed.
            return fails;
        }
    }
}
