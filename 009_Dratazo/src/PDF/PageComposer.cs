/*
 * Two layers build a demo PDF. PageComposer turns layout calls into PDF content-stream operators,
 * moving a downward baseline cursor Y as headings, paragraphs and bullets are placed. Sample then
 * uses a fresh composer per page to lay out five pages, hands each stream to PdfBuilder, and adds
 * a rendered bitmap and an outline. Write saves those bytes, opens them again as a PdfDoc so page
 * text can be searched, places annotations relative to the found text, and stores the annotations
 * in a separate sidecar file rather than in the PDF.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.PDF
{
    /// <summary>Lays text out on a page and writes the content stream as it goes.</summary>
    public class PageComposer
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Accumulates the page's content stream; every drawing method appends complete operators
        /// here and ToString returns the whole buffer.
        /// </summary>
        readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();
        /// <summary>
        /// Current text baseline in PDF points, measured up from the bottom of the page; Heading,
        /// Paragraph and Bullet draw at Y and then lower it, so later calls land further down.
        /// </summary>
        public double Y = 720;
        /// <summary>
        /// Text column: with these defaults it runs from x 72 to x 540, and Paragraph wraps to this
        /// Width.
        /// </summary>
        public double Left = 72, Width = 468;

        /// <summary>
        /// Every coordinate, size and width in the stream is formatted through PdfWriter.Num.
        /// </summary>
        static string N(double d) => PdfWriter.Num(d);

        /// <summary>Width of a string in the standard 14; characters outside WinAnsi fall back to '?'.</summary>
        public static double Measure(string s, double size, bool bold)
        {
            // Sums per-character widths from the standard metrics in thousandths of an em, then
            // scales by font size; for example a total of 5000 units at size 10 gives 50 points.
            double w = 0;
            foreach (char c in s)
            {
                // A negative result means the character has no WinAnsi code, so the width of '?'
                // is used instead.
                int code = FontEncodings.ToWinAnsi(c);
                w += FontEncodings.StandardWidth(bold ? "Helvetica-Bold" : "Helvetica", code < 0 ? '?' : code);
            }
            return w * size / 1000.0;
        }

        public void Text(double x, double y, string s, double size, bool bold = false, string rgb = null)
        {
            // Each call emits a self-contained BT…ET block that sets its own fill colour, font and
            // position, so text never depends on colour left behind by Fill. F2 is chosen for bold
            // and F1 otherwise, and the string is escaped before going inside the literal
            // parentheses.
            _sb.Append("BT ").Append(rgb ?? "0.09 0.08 0.06").Append(" rg /")
               .Append(bold ? "F2 " : "F1 ").Append(N(size)).Append(" Tf ")
               .Append(N(x)).Append(' ').Append(N(y)).Append(" Td (")
               .Append(PdfBuilder.Escape(s)).Append(") Tj ET\n");
        }

        /// <summary>
        /// Drops 0.4×size before drawing and 1.15×size after it; at size 15 that is 6 points, then
        /// 17.25, so the next line sits 23.25 points below the previous cursor.
        /// </summary>
        public void Heading(string s, double size) { Y -= size * 0.4; Text(Left, Y, s, size, true); Y -= size * 1.15; }
        public void Paragraph(string s, double size, double after)
        {
            // Line height is 1.42×size, so at 11.5 points each wrapped line moves Y down by 16.33;
            // after adds extra space once, below the last line.
            double lh = size * 1.42;
            foreach (var line in Wrap(s, size, false, Width)) { Text(Left, Y, line, size, false, "0.17 0.16 0.14"); Y -= lh; }
            Y -= after;
        }
        public void Bullet(string s, double size)
        {
            // Wrapped lines start 16 points right of Left, and the wrap width is 18 points
            // narrower than the column, so the text stays inside it.
            double lh = size * 1.42, indent = 16;
            var lines = Wrap(s, size, false, Width - 18);
            bool first = true;
            foreach (var line in lines)
            {
                // The small square marker is drawn only beside the first line and raised 0.28×size
                // so it sits near mid-height of the text; continuation lines get no marker.
                if (first) Fill(Left + 3, Y + size * 0.28, 3.4, 3.4, "0.60 0.65 0.35");
                Text(Left + indent, Y, line, size, false, "0.17 0.16 0.14"); Y -= lh; first = false;
            }
            // A fixed 3-point gap separates consecutive bullets.
            Y -= 3;
        }

        /// <summary>
        /// Greedy word wrap: words are added to the current line until the measured line would
        /// exceed width, then that line is closed. A single word wider than width still goes on a
        /// line by itself, because a line is only closed when it already holds text. An empty
        /// string yields no lines.
        /// </summary>
        public static List<string> Wrap(string s, double size, bool bold, double width)
        {
            var lines = new List<string>();
            string cur = "";
            foreach (var word in s.Split(' '))
            {
                string test = cur.Length == 0 ? word : cur + " " + word;
                // The cur.Length > 0 test keeps the first word of a line from being pushed onto an
                // empty line of its own.
                if (Measure(test, size, bold) > width && cur.Length > 0) { lines.Add(cur); cur = word; }
                else cur = test;
            }
            if (cur.Length > 0) lines.Add(cur);
            return lines;
        }

        /// <summary>
        /// Draws a filled rectangle with the non-stroking colour (rg); x and y are the lower-left
        /// corner in PDF coordinates.
        /// </summary>
        public void Fill(double x, double y, double w, double h, string rgb)
        { _sb.Append(rgb).Append(" rg ").Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n"); }
        /// <summary>
        /// Sets the stroking colour and line width and strokes one segment. Nothing saves or
        /// restores graphics state, so this colour and width remain in effect for later strokes in
        /// the same stream.
        /// </summary>
        public void Line(double x0, double y0, double x1, double y1, double w, string rgb)
        { _sb.Append(rgb).Append(" RG ").Append(N(w)).Append(" w ").Append(N(x0)).Append(' ').Append(N(y0)).Append(" m ").Append(N(x1)).Append(' ').Append(N(y1)).Append(" l S\n"); }
        /// <summary>
        /// Same as Fill, but the rectangle outline is stroked (RG, S) with line width lw instead of
        /// being filled.
        /// </summary>
        public void StrokeRect(double x, double y, double w, double h, double lw, string rgb)
        { _sb.Append(rgb).Append(" RG ").Append(N(lw)).Append(" w ").Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re S\n"); }

        /// <summary>
        /// Appends operators verbatim, so the caller must supply valid content-stream syntax.
        /// </summary>
        public void Raw(string s) => _sb.Append(s).Append('\n');
        public override string ToString() => _sb.ToString();
    }

    /// <summary>The demo report: a garden-club term report with a photo, a results table and a form to sign.</summary>
    public static class Sample
    {
        /// <summary>
        /// Paints a landscape in WPF device coordinates, where y grows downward, then rasterises it
        /// at 96 DPI into a frozen bitmap. Freezing makes it immutable and usable from other
        /// threads.
        /// </summary>
        public static BitmapSource GardenPicture(int w, int h)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // With a 90° angle the gradient runs from the blue at the top to the warm colour
                // at the bottom of the image.
                dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(142, 197, 232), Color.FromRgb(246, 223, 168), 90), null,
                    new Rect(0, 0, w, h));
                // Sun.
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 226, 138)), null, new Point(w * 0.78, h * 0.26), h * 0.11, h * 0.11);
                // Rolling hill.
                var geo = new StreamGeometry();
                // The filled, closed figure runs from the left edge along a Bezier to the right
                // edge and then down around both bottom corners, so everything under the curve is
                // hill.
                using (var g = geo.Open())
                {
                    g.BeginFigure(new Point(0, h * 0.62), true, true);
                    g.BezierTo(new Point(w * 0.30, h * 0.48), new Point(w * 0.60, h * 0.70), new Point(w, h * 0.55), true, true);
                    g.LineTo(new Point(w, h), true, true); g.LineTo(new Point(0, h), true, true);
                }
                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(127, 166, 78)), null, geo);
                // Raised beds with plants, to echo the classroom story.
                for (int bed = 0; bed < 5; bed++)
                {
                    // Bed tops step by 0.055h, from 0.72h for bed 0 to 0.94h for bed 4; each bed
                    // is 0.025h tall, so the last one ends at 0.965h.
                    double top = h * (0.72 + bed * 0.055);
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(138, 94, 60)), null,
                        new Rect(w * 0.08, top, w * 0.84, h * 0.025));
                    // Fourteen plants per bed at 0.06w spacing run from 0.11w to 0.89w, inside the
                    // bed's 0.08w–0.92w span. The green shifts with bed index, e.g. bed 4 is (94,
                    // 124, 58).
                    for (int p = 0; p < 14; p++)
                    {
                        double px = w * (0.11 + p * 0.06), py = top - h * 0.004;
                        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb((byte)(62 + bed * 8), (byte)(140 - bed * 4), 58)), null,
                            new Point(px, py), h * 0.018, h * 0.014);
                    }
                }
            }
            // Output is exactly w×h pixels because the 96 DPI matches WPF's device-independent
            // unit.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>A purpose-built report that exercises the editor: headings, paragraphs, a bitmap,
        /// a results table and a permission form to sign — no annotations.</summary>
        public static byte[] Report()
        {
            // Every page is built on a new composer and passed to AddContentPage as 612×792
            // points, a US Letter page; outline entries refer to pages by zero-based index in the
            // order they were added.
            var b = new PdfBuilder { Title = "School Garden - Term Report" };

            var p = new PageComposer();
            // The banner fills the top 50 points of the page (y 742 to 792).
            p.Fill(0, 742, 612, 50, "0.60 0.65 0.35");
            p.Text(72, 760, "HILLSIDE SCHOOL  ·  GARDEN CLUB", 10, true, "1 1 1");
            // Heading lowers its baseline to 679.6 and leaves Y at 649.7; the subtitle at Y+6
            // lands at 655.7, just under the title.
            p.Y = 690;
            p.Heading("School Garden: Term Report", 26);
            p.Text(72, p.Y + 6, "Autumn term · prepared by the Grade 6 garden team", 11, false, "0.42 0.40 0.35");
            p.Y -= 30;
            p.Heading("Introduction", 15);
            p.Paragraph("This term our class looked after the vegetable beds behind the science block. Every Monday we measured how much water each bed used, counted seedlings and wrote down what we noticed about the weather.", 11.5, 8);
            p.Paragraph("The biggest change was moving two beds from watering cans to drip irrigation. After eight weeks, drip irrigation saved 38% of the water compared with the beds we still watered by hand, and the tomatoes grew just as well.", 11.5, 8);
            p.Paragraph("We also built a compost corner from old pallets. Kitchen scraps from the canteen now become soil for the next planting, and the bins smell much better than everyone feared.", 11.5, 14);
            p.Heading("What we planted", 15);
            p.Bullet("Tomatoes, peppers and courgettes in the two drip beds.", 11.5);
            p.Bullet("Mint, parsley and coriander along the shady wall.", 11.5);
            p.Bullet("Broad beans and peas in the hand-watered beds as a comparison.", 11.5);
            // The 78-point gap leaves room above the review line for the signature annotation
            // added later in Annotate.
            p.Y -= 78;
            // A signature line ready to be signed too.
            p.Line(72, p.Y, 300, p.Y, 0.6, "0.75 0.72 0.65");
            p.Text(72, p.Y - 14, "Reviewed by the science coordinator", 9.5, false, "0.42 0.40 0.35");
            // Page numbers sit at a fixed spot near the bottom-right on every page, independent of
            // the cursor.
            p.Text(492, 40, "1", 9, false, "0.5 0.5 0.5");
            b.AddContentPage(612, 792, p.ToString());

            // ---- Page 2: results ----
            p = new PageComposer(); p.Y = 720;
            p.Heading("Results", 20);
            p.Paragraph("Water used per bed over eight weeks, in litres. Beds A and B used drip lines from week three; beds C and D were watered by hand.", 11.5, 16);
            // Bar chart drawn with lines.
            double bottom = p.Y - 230, bx = 110;
            var labels = new[] { "Bed A", "Bed B", "Bed C", "Bed D" };
            var vals = new double[] { 410, 395, 655, 640 };
            p.Line(90, bottom, 520, bottom, 0.8, "0.4 0.4 0.4");
            for (int i = 0; i < 4; i++)
            {
                // Values are scaled so 700 litres equals 200 points; for example 655 gives about
                // 187.1 points and 395 about 112.9.
                double h = vals[i] / 700 * 200;
                // Bars are 70 wide and step by 105 from x 110, so the fourth spans 425–495, inside
                // the 90–520 axis. The first two beds (drip) are green and the others orange.
                p.Fill(bx, bottom, 70, h, i < 2 ? "0.60 0.65 0.35" : "0.80 0.55 0.35");
                p.Text(bx + 16, bottom - 16, labels[i], 10.5, true);
                p.Text(bx + 20, bottom + h + 6, vals[i].ToString(CultureInfo.InvariantCulture) + " L", 10, false, "0.3 0.3 0.3");
                bx += 105;
            }
            // Y is set explicitly because bar drawing does not move the cursor.
            p.Y = bottom - 50;
            p.Heading("Seedlings counted", 15);
            string[][] rows = {
                new[] { "Week 2", "48", "51", "47", "50" },
                new[] { "Week 4", "61", "63", "58", "57" },
                new[] { "Week 6", "74", "72", "66", "64" },
                new[] { "Week 8", "83", "85", "71", "69" } };
            p.Text(72, p.Y, "Week", 10.5, true);
            // The header row reuses the bar labels; each bed column starts at 200 + i×80, which
            // the data rows below repeat.
            for (int i = 0; i < 4; i++) p.Text(200 + i * 80, p.Y, labels[i], 10.5, true);
            p.Y -= 6; p.Line(72, p.Y, 540, p.Y, 0.6, "0.7 0.7 0.7");
            p.Y -= 16;
            foreach (var row in rows) { p.Text(72, p.Y, row[0], 10.5, false);
                // Columns 1–4 of each row map to header columns 0–3, hence i − 1.
                for (int i = 1; i < 5; i++) p.Text(200 + (i - 1) * 80, p.Y, row[i], 10.5, false);
                p.Y -= 18; }
            p.Text(492, 40, "2", 9, false, "0.5 0.5 0.5");
            b.AddContentPage(612, 792, p.ToString());

            // ---- Page 3: the photo ----
            p = new PageComposer(); p.Y = 720;
            p.Heading("The garden in October", 20);
            // Photo area: 468 x 292 points at (72, 380). Draws the bitmap added as XObject #1.
            p.Raw("q 468 0 0 292 72 380 cm /Im1 Do Q");
            p.Text(72, 360, "Photo: the four beds seen from the science block, week seven.", 10, false, "0.42 0.40 0.35");
            // The cursor is moved below the photo and caption, which Text does not account for.
            p.Y = 320;
            p.Paragraph("The drip beds (left) stayed evenly green through the hot weeks in September. The hand-watered beds dried out at the edges, especially on Fridays when nobody watered after lunch.", 11.5, 0);
            p.Text(492, 40, "3", 9, false, "0.5 0.5 0.5");
            var photo = GardenPicture(900, 562);
            b.AddContentPage(612, 792, p.ToString(), photo);

            // ---- Page 4: what we'll change ----
            p = new PageComposer(); p.Y = 720;
            p.Heading("Next steps", 20);
            p.Bullet("Move beds C and D to drip lines before the spring planting.", 11.5);
            p.Bullet("Collect rain water from the gym roof into two 200 litre barrels.", 11.5);
            p.Bullet("Invite parents to a harvest morning in the last week of term.", 11.5);
            p.Bullet("Share the water results with the other schools in the Dratazo network.", 11.5);
            p.Y -= 10;
            p.Heading("Budget", 15);
            p.Paragraph("Drip line kits cost about 240 dirhams per bed. The rain barrels were donated by a parent. We ask the school council for 480 dirhams to finish the remaining two beds.", 11.5, 0);
            p.Text(492, 40, "4", 9, false, "0.5 0.5 0.5");
            b.AddContentPage(612, 792, p.ToString());

            // ---- Page 5: the signature form ----
            p = new PageComposer(); p.Y = 720;
            p.Heading("Harvest morning: parent permission form", 18);
            p.Paragraph("Please fill in this form and return it to the class teacher before Friday.", 11.5, 18);
            // The form is laid out with a local y so fixed gaps between fields can be given
            // directly; p.Y is not updated.
            double y = p.Y;
            p.Text(72, y, "Student name:", 11.5, true); p.Line(170, y - 3, 540, y - 3, 0.7, "0.3 0.3 0.3"); y -= 34;
            p.Text(72, y, "Class:", 11.5, true); p.Line(120, y - 3, 260, y - 3, 0.7, "0.3 0.3 0.3"); y -= 40;
            string[] lines = { "My child may stay until 1 pm on harvest morning.",
                               "My child may help in the kitchen to cook the vegetables.",
                               "I would like to volunteer on the day." };
            // Each 12-point box starts 2 points below the baseline, so it sits beside the
            // 11.5-point text that starts at x 96.
            foreach (var l in lines) { p.StrokeRect(74, y - 2, 12, 12, 0.9, "0.3 0.3 0.3"); p.Text(96, y, l, 11.5, false); y -= 26; }
            y -= 30;
            p.Text(72, y, "Parent signature:", 11.5, true); p.Line(190, y - 3, 400, y - 3, 0.7, "0.3 0.3 0.3");
            p.Text(420, y, "Date:", 11.5, true); p.Line(458, y - 3, 540, y - 3, 0.7, "0.3 0.3 0.3");
            p.Text(492, 40, "5", 9, false, "0.5 0.5 0.5");
            b.AddContentPage(612, 792, p.ToString());

            // Outline entries pair a title with the zero-based index of its page, in the order the
            // pages were added.
            b.Outline.Add(new KeyValuePair<string, int>("Introduction", 0));
            b.Outline.Add(new KeyValuePair<string, int>("Results", 1));
            b.Outline.Add(new KeyValuePair<string, int>("The garden in October", 2));
            b.Outline.Add(new KeyValuePair<string, int>("Next steps", 3));
            b.Outline.Add(new KeyValuePair<string, int>("Permission form", 4));
            return b.Finish();
        }

        /// <summary>A few well-formed strokes, so the annotated demo carries a real signature object.</summary>
        public static List<List<Point>> SignatureStrokes()
        {
            // Each array holds alternating x,y values in a 0–1 range; the pairs become the control
            // points of one stroke.
            double[][] raw = {
                new[] { .03, .86, .09, .45, .14, .10, .17, .40, .21, .84 },
                new[] { .06, .58, .13, .50, .23, .47 },
                new[] { .25, .80, .255, .80 },
                new[] { .30, .16, .29, .50, .29, .84, .31, .55, .37, .48, .385, .20, .38, .55, .385, .82,
                        .42, .64, .465, .58, .45, .80, .415, .74, .44, .62, .475, .66, .49, .82, .52, .40,
                        .54, .12, .535, .50, .53, .80, .565, .62, .58, .75, .555, .82, .59, .40, .61, .12,
                        .605, .50, .60, .80, .635, .62, .65, .75, .625, .82, .68, .66, .715, .58, .70, .80,
                        .665, .74, .69, .62, .725, .66, .74, .80, .77, .62, .80, .56, .78, .80, .75, .72,
                        .79, .62, .82, .30, .835, .10, .82, .50, .83, .80, .88, .70 },
                new[] { .12, .95, .40, .90, .70, .91, .97, .84 } };
            var strokes = new List<List<Point>>();
            foreach (var r in raw)
            {
                var pts = new List<Point>();
                // Values are read in pairs; a trailing unpaired value would be ignored.
                for (int i = 0; i + 1 < r.Length; i += 2) pts.Add(new Point(r[i], r[i + 1]));
                // Catmull-Rom smoothing.
                var smooth = new List<Point>();
                // Each segment from pts[i] to pts[i+1] is sampled 6 times at t = 0, 1/6 … 5/6.
                // Neighbour indices are clamped at the ends, so the first and last segments use
                // their own endpoint as the missing neighbour.
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var p0 = pts[System.Math.Max(0, i - 1)]; var p1 = pts[i];
                    var p2 = pts[i + 1]; var p3 = pts[System.Math.Min(pts.Count - 1, i + 2)];
                    const int n = 6;
                    for (int s = 0; s < n; s++)
                    {
                        double t = s / (double)n, t2 = t * t, t3 = t2 * t;
                        smooth.Add(new Point(0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                                          + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3),
                                             0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                                          + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3)));
                    }
                }
                // Adding the final control point closes the curve, because t never reaches 1. A
                // stroke of k points yields (k−1)×6+1 points, e.g. 2 points give 7; a single point
                // is kept as is.
                smooth.Add(pts[pts.Count - 1]);
                strokes.Add(smooth);
            }
            return strokes;
        }

        /// <summary>Marks up the report like a teacher reviewing the garden term: a highlight over the headline
        /// number, a comment on it, an underline under "compost corner", a signature and stamp on page one,
        /// an arrow and text box on the results, and a filled-in, checked and signed form.</summary>
        public static void Annotate(PdfDoc d)
        {
            var when = new System.DateTime(2026, 11, 6, 15, 42, 0);

            // Page 1: highlight "drip irrigation saved 38%" and leave a note under it.
            var p1 = d.Pages[0];
            // Annotations are positioned from the text extracted from the parsed page, so each
            // phrase is looked up and its rectangles come from RangeRects.
            var text = p1.Text;
            const string saved = "drip irrigation saved 38% of the water";
            // Newlines become spaces so a phrase split across wrapped lines still matches. The
            // replacement keeps the length unchanged, so the index still lines up with RangeRects.
            int at = text.Text.Replace('\n', ' ').IndexOf(saved, System.StringComparison.Ordinal);
            if (at >= 0)
            {
                var hl = new Annot { Kind = AnnotKind.Highlight, Color = System.Windows.Media.Color.FromRgb(255, 216, 74),
                                     Author = "Nadia", Created = when, Modified = when, Comment = "Headline number for the parents' evening." };
                // The highlight spans the phrase on each line it crosses, so a wrapped phrase
                // gives more than one rectangle.
                hl.Rects = text.RangeRects(at, at + saved.Length);
                p1.Annots.Add(hl);
                // A comment pin beside the highlight.
                var bounds = System.Windows.Rect.Empty;
                // Unioning into Rect.Empty gives the box around all highlight rectangles; only its
                // Top is used to align the note vertically.
                foreach (var r in hl.Rects) bounds.Union(r);
                p1.Annots.Add(new Annot { Kind = AnnotKind.Note, Color = System.Windows.Media.Color.FromRgb(255, 216, 74),
                                          Author = "Nadia", Created = when, Modified = when.AddMinutes(3),
                                          Text = "Great result! Can we show this chart at the parents' evening on the 20th?",
                                          Bounds = new Rect(762, bounds.Top - 4, 22, 22) });
            }

            // Page 1: mark "compost corner" as something to discuss.
            const string compost = "compost corner";
            at = text.Text.Replace('\n', ' ').IndexOf(compost, System.StringComparison.Ordinal);
            if (at >= 0)
                p1.Annots.Add(new Annot { Kind = AnnotKind.Underline, Color = System.Windows.Media.Color.FromRgb(47, 111, 219),
                                          Author = "Nadia", Created = when, Modified = when,
                                          Rects = text.RangeRects(at, at + compost.Length) });

            // Page 1: a signature over the "Reviewed by" line, and an "Approved" seal next to it.
            p1.Annots.Add(new Annot { Kind = AnnotKind.Signature, Color = System.Windows.Media.Color.FromRgb(26, 42, 90),
                                      Width = 2.2, Author = "Nadia", Created = when, Modified = when,
                                      Strokes = SignatureStrokes() });
            // The signature just added has no Bounds yet; it is placed relative to the first
            // rectangle of "Reviewed by" (11 characters), with a fixed fallback when the phrase is
            // missing.
            int rv = text.Text.IndexOf("Reviewed by", System.StringComparison.Ordinal);
            var anchor = rv >= 0 && text.RangeRects(rv, rv + 11).Count > 0 ? text.RangeRects(rv, rv + 11)[0]
                                                                           : new Rect(96, 900, 100, 14);
            // This relies on the signature being the last annotation added, which is why it runs
            // before the stamp is added.
            p1.Annots[p1.Annots.Count - 1].Bounds = new Rect(anchor.X + 6, anchor.Y - 66, 200, 56);
            // The stamp uses the same vertical offset from the anchor, so it lines up with the
            // signature.
            p1.Annots.Add(new Annot { Kind = AnnotKind.Stamp, Text = "Approved",
                                      Color = Dratazo.PDF.AnnotRender.StampColor("Approved"),
                                      Author = "Nadia", Created = when, Modified = when,
                                      Bounds = new Rect(520, anchor.Y - 66, 210, 68) });

            // Page 2: call out the water picture.
            if (d.Pages.Count > 1)
            {
                var p2 = d.Pages[1];
                p2.Annots.Add(new Annot { Kind = AnnotKind.Arrow, Color = System.Windows.Media.Color.FromRgb(217, 65, 43),
                                          Width = 2.5, Author = "Nadia", Created = when, Modified = when,
                                          A = new Point(640, 200), B = new Point(575, 268) });
                p2.Annots.Add(new Annot { Kind = AnnotKind.TextBox, Color = System.Windows.Media.Color.FromRgb(217, 65, 43),
                                          Width = 1, FontSize = 13, Author = "Nadia", Created = when, Modified = when,
                                          Text = "Hand watering used about 60% more water",
                                          Bounds = new Rect(560, 140, 200, 56) });
            }

            // Page 5: fill the form in and sign it — name, class, the first checkbox, date and signature.
            if (d.Pages.Count > 4)
            {
                var p5 = d.Pages[4];
                var t5 = p5.Text;
                // Returns the first rectangle of the first match on page five, or Rect.Empty when
                // the text is not found, so each field below is skipped if its label is missing.
                System.Func<string, Rect> where = s =>
                {
                    int j = t5.Text.IndexOf(s, System.StringComparison.Ordinal);
                    var rs = j >= 0 ? t5.RangeRects(j, j + s.Length) : new System.Collections.Generic.List<Rect>();
                    return rs.Count > 0 ? rs[0] : Rect.Empty;
                };
                var name = where("Student name:");
                // Filled values go at a fixed x right of each label's underline, 3 units above the
                // label's Y to match the line drawn 3 points below the text.
                if (!name.IsEmpty) p5.Annots.Add(Fill("Lina Haddad", new Point(232, name.Y - 3), when));
                var cls = where("Class:");
                if (!cls.IsEmpty) p5.Annots.Add(Fill("6B", new Point(168, cls.Y - 3), when));
                var first = where("My child may stay");
                if (!first.IsEmpty)
                    p5.Annots.Add(new Annot { Kind = AnnotKind.Check, Color = System.Windows.Media.Color.FromRgb(23, 21, 15),
                                              Bounds = new Rect(first.X - 28, first.Y - 1, 18, 18),
                                              Author = "Nadia", Created = when, Modified = when });
                var sig = where("Parent signature:");
                if (!sig.IsEmpty)
                {
                    var ink = new Annot { Kind = AnnotKind.Signature, Color = System.Windows.Media.Color.FromRgb(26, 42, 90),
                                          Width = 2.2, Author = "Nadia", Created = when, Modified = when,
                                          Strokes = SignatureStrokes(),
                                          Bounds = new Rect(sig.Right + 20, sig.Y - 30, 150, 46) };
                    p5.Annots.Add(ink);
                    p5.Annots.Add(Fill("6 Nov 2026", new Point(614, sig.Y - 3), when));
                }
            }
        }

        /// <summary>
        /// Creates a FillText annotation whose Bounds are sized by measuring the text at 14 points,
        /// plus 2 units of width; its top-left corner is at.
        /// </summary>
        static Annot Fill(string text, Point at, System.DateTime when)
        {
            var ft = Dratazo.PDF.AnnotRender.Text(text, 14, System.Windows.Media.Brushes.Black, null);
            return new Annot { Kind = AnnotKind.FillText, Text = text, FontSize = 14,
                               Color = System.Windows.Media.Color.FromRgb(26, 42, 90),
                               Bounds = new Rect(at.X, at.Y, ft.Width + 2, ft.Height),
                               Author = "Nadia", Created = when, Modified = when };
        }

        /// <summary>Writes the report and the sidecar that holds its demo annotations in editable form.</summary>
        public static void Write(string path)
        {
            // The bytes are written, then opened again as a PdfDoc, because Annotate finds its
            // positions in text extracted from parsed pages. The annotations are saved only to the
            // sidecar next to the file; the PDF on disk does not contain them.
            var bytes = Report();
            System.IO.File.WriteAllBytes(path, bytes);
            var src = SourceDoc.Open(path, bytes);
            var doc = PdfDoc.FromSource(src);
            Annotate(doc);
            Sidecar.Save(Sidecar.PathFor(path), doc.Pages, System.IO.Path.GetFileName(path));
        }
    }
}
