/*
 * Defines the named paragraph styles with their sizes and spacing in points, and applies them to
 * WPF paragraphs by converting points to device-independent pixels at 96/72. Apply stores the
 * style Id in Paragraph.Tag, leaving it null for Normal, and ById maps an Id back to its StyleDef.
 * Templates builds starter documents: it starts from BlankDocument, whose implicit Paragraph style
 * mirrors Normal, then adds styled paragraphs, disc bullet lists and bordered tables. Table cells
 * are created with one zero-margin paragraph, and MakeTable relies on that paragraph to hold each
 * cell's text.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Write
{
    /// <summary>Named paragraph style.</summary>
    public class StyleDef
    {
        /// <summary>
        /// Id is the key ById matches, ignoring case, and the value Apply writes into
        /// Paragraph.Tag; Name is the human-readable label.
        /// </summary>
        public string Id, Name, Font;
        public double Pt;
        public bool Bold, Italic, Center;
        public Color Color;
        /// <summary>
        /// All three are in points; IndentPt is applied to both the left and the right margin.
        /// </summary>
        public double SpaceBeforePt, SpaceAfterPt, IndentPt;

        /// <summary>
        /// Center and IndentPt are not constructor parameters, so they stay false and 0 unless set
        /// afterwards, as the static constructor does for Quote.
        /// </summary>
        public StyleDef(string id, string name, string font, double pt, string color,
                        bool bold, bool italic, double before, double after)
        {
            Id = id; Name = name; Font = font; Pt = pt; Color = Theme.C(color);
            Bold = bold; Italic = italic; SpaceBeforePt = before; SpaceAfterPt = after;
        }
    }

    public static class Styles
    {
        public static readonly StyleDef Normal   = new StyleDef("Normal",   "Normal",    "Calibri",       11, "#000000", false, false,  0,  8);
        public static readonly StyleDef Title    = new StyleDef("Title",    "Title",     "Calibri Light", 28, "#000000", false, false,  0,  4);
        public static readonly StyleDef Subtitle = new StyleDef("Subtitle", "Subtitle",  "Calibri",       13, "#5A5A5A", false, false,  0,  8);
        public static readonly StyleDef H1       = new StyleDef("Heading1", "Heading 1", "Calibri Light", 16, "#2F5496", false, false, 12,  4);
        public static readonly StyleDef H2       = new StyleDef("Heading2", "Heading 2", "Calibri Light", 13, "#2F5496", false, false,  8,  4);
        public static readonly StyleDef H3       = new StyleDef("Heading3", "Heading 3", "Calibri Light", 12, "#1F3763", false, false,  6,  2);
        public static readonly StyleDef Quote    = new StyleDef("Quote",    "Quote",     "Calibri",       11, "#404040", false, true,  10,  8);
        public static readonly StyleDef[] All;

        /// <summary>
        /// Static field initializers run before this body, so all seven styles exist when All is
        /// built. The order of All is the order ById searches.
        /// </summary>
        static Styles()
        {
            Quote.Center = true;
            Quote.IndentPt = 43;
            All = new[] { Normal, Title, Subtitle, H1, H2, H3, Quote };
        }

        /// <summary>
        /// A null or unknown Id returns null; otherwise the first style in All with that Id,
        /// compared case-insensitively, is returned.
        /// </summary>
        public static StyleDef ById(string id)
        {
            if (id == null) return null;
            foreach (StyleDef s in All)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Every property is overwritten, so re-applying a style fully replaces the previous one.
        /// For example, H1 gives a font size of 16pt = 21.33 px and a top margin of 12pt = 16 px.
        /// </summary>
        public static void Apply(Paragraph p, StyleDef s)
        {
            p.FontFamily = new FontFamily(s.Font);
            p.FontSize = Pt(s.Pt);
            p.FontWeight = s.Bold ? FontWeights.Bold : FontWeights.Normal;
            p.FontStyle = s.Italic ? FontStyles.Italic : FontStyles.Normal;
            p.Foreground = new SolidColorBrush(s.Color);
            p.Margin = new Thickness(Pt(s.IndentPt), Pt(s.SpaceBeforePt),
                                     Pt(s.IndentPt), Pt(s.SpaceAfterPt));
            p.TextAlignment = s.Center ? TextAlignment.Center : TextAlignment.Left;
            // Normal leaves Tag null, so an untagged paragraph reads as Normal.
            p.Tag = ReferenceEquals(s, Normal) ? null : s.Id;
        }

        /// <summary>
        /// Null or empty text gives a paragraph with no inlines. Otherwise the text is split on
        /// '\n' and the pieces are joined by LineBreaks inside one paragraph. For example,
        /// "Recipient Name\nCompany\nAddress" becomes three Runs and two LineBreaks. Any '\r' stays
        /// inside the Run text.
        /// </summary>
        public static Paragraph Para(StyleDef s, string text)
        {
            var p = new Paragraph();
            Apply(p, s);
            if (!string.IsNullOrEmpty(text))
            {
                string[] lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0) p.Inlines.Add(new LineBreak());
                    p.Inlines.Add(new Run(lines[i]));
                }
            }
            return p;
        }

        /// <summary>
        /// WPF units are 1/96 inch and points are 1/72 inch, so 11pt becomes 14.67 px; ToPt
        /// reverses this, turning 16 px into 12pt.
        /// </summary>
        public static double Pt(double pt) { return pt * 96.0 / 72.0; }
        public static double ToPt(double px) { return px * 72.0 / 96.0; }

        /// <summary>An empty document carrying Normal as its defaults.</summary>
        public static FlowDocument BlankDocument()
        {
            var doc = new FlowDocument();
            doc.FontFamily = new FontFamily("Calibri");
            doc.FontSize = Pt(11);
            doc.Foreground = Brushes.Black;
            doc.PagePadding = new Thickness(0);
            doc.TextAlignment = TextAlignment.Left;
            // The style is keyed by the Paragraph type, so paragraphs without a local Margin get
            // an 8pt bottom margin, matching Normal's SpaceAfterPt.
            var ps = new Style(typeof(Paragraph));
            ps.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0, 0, 0, Pt(8))));
            doc.Resources.Add(typeof(Paragraph), ps);
            return doc;
        }
    }

    public static class Templates
    {
        /// <summary>
        /// Create matches these exact strings. "Blank document" has no case of its own and falls to
        /// the default branch, as any unknown name does.
        /// </summary>
        public static readonly string[] Names = { "Blank document", "Letter", "Report", "Resume" };

        /// <summary>
        /// Each item becomes a Normal-styled paragraph inside its own ListItem; with no items the
        /// list is empty.
        /// </summary>
        static List Bullets(params string[] items)
        {
            var list = new List();
            list.MarkerStyle = TextMarkerStyle.Disc;
            foreach (string it in items) list.ListItems.Add(new ListItem(Styles.Para(Styles.Normal, it)));
            return list;
        }

        public static FlowDocument Create(string name)
        {
            FlowDocument d = Styles.BlankDocument();
            BlockCollection b = d.Blocks;
            // The month name is formatted by the current culture, so the date text depends on the
            // machine's settings.
            string today = DateTime.Now.ToString("MMMM d, yyyy");
            switch (name)
            {
                case "Letter":
                    b.Add(Styles.Para(Styles.H1, "Your Name"));
                    b.Add(Styles.Para(Styles.Normal, "Street address, City"));
                    b.Add(Styles.Para(Styles.Normal, "email@example.com  ·  +212 600 000 000"));
                    b.Add(Styles.Para(Styles.Normal, ""));
                    b.Add(Styles.Para(Styles.Normal, today));
                    b.Add(Styles.Para(Styles.Normal, "Recipient Name\nCompany\nAddress"));
                    b.Add(Styles.Para(Styles.Normal, "Dear Recipient,"));
                    b.Add(Styles.Para(Styles.Normal, "Start your letter here. Say why you are writing in the first sentence, then give the details the reader needs."));
                    b.Add(Styles.Para(Styles.Normal, "Close with what you would like to happen next and how they can reach you."));
                    b.Add(Styles.Para(Styles.Normal, "Sincerely,"));
                    b.Add(Styles.Para(Styles.Normal, "Your Name"));
                    break;
                case "Report":
                    b.Add(Styles.Para(Styles.Title, "Project Report"));
                    b.Add(Styles.Para(Styles.Subtitle, today));
                    b.Add(Styles.Para(Styles.H1, "Introduction"));
                    b.Add(Styles.Para(Styles.Normal, "Describe the goal of the project and the question this report answers."));
                    b.Add(Styles.Para(Styles.H1, "Findings"));
                    b.Add(Bullets("First key finding", "Second key finding", "Third key finding"));
                    b.Add(Styles.Para(Styles.H2, "Results"));
                    b.Add(MakeTable(new[,] {
                        { "Item", "Before", "After" },
                        { "Score", "62", "81" },
                        { "Time (min)", "45", "30" } }, true));
                    b.Add(Styles.Para(Styles.H1, "Conclusion"));
                    b.Add(Styles.Para(Styles.Normal, "Summarise what you learned and what should happen next."));
                    break;
                case "Resume":
                    b.Add(Styles.Para(Styles.Title, "Your Name"));
                    b.Add(Styles.Para(Styles.Subtitle, "City  ·  email@example.com  ·  +212 600 000 000"));
                    b.Add(Styles.Para(Styles.H1, "Experience"));
                    b.Add(Styles.Para(Styles.H2, "Job Title — Company (2023 – now)"));
                    b.Add(Bullets("What you did and the result it had", "Another achievement with a number in it"));
                    b.Add(Styles.Para(Styles.H2, "Job Title — Company (2020 – 2023)"));
                    b.Add(Bullets("Responsibility or achievement"));
                    b.Add(Styles.Para(Styles.H1, "Education"));
                    b.Add(Styles.Para(Styles.Normal, "Degree — School (Year)"));
                    b.Add(Styles.Para(Styles.H1, "Skills"));
                    b.Add(Styles.Para(Styles.Normal, "Skill one  ·  Skill two  ·  Skill three"));
                    break;
                default:
                    // The document gets one empty paragraph, so it still has a block to type into.
                    b.Add(new Paragraph());
                    break;
            }
            return d;
        }

        /// <summary>A table laid out as rows of text. Header row is bold.</summary>
        public static Table MakeTable(string[,] cells, bool header)
        {
            // Dimension 0 gives the rows and dimension 1 the columns; the Report table is 3×3.
            int rows = cells.GetLength(0), cols = cells.GetLength(1);
            Table t = NewTable(rows, cols);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // The cast depends on NewCell having placed a Paragraph as each cell's first
                    // block.
                    var p = (Paragraph)t.RowGroups[0].Rows[r].Cells[c].Blocks.FirstBlock;
                    p.Inlines.Add(new Run(cells[r, c]));
                    // Only row 0 is bolded, and only when header is true.
                    if (header && r == 0) p.FontWeight = FontWeights.Bold;
                }
            return t;
        }

        public static Table NewTable(int rows, int cols)
        {
            var t = new Table();
            // Zero spacing lets the borders of neighbouring cells touch, and the 8pt bottom margin
            // matches the space after a Normal paragraph.
            t.CellSpacing = 0;
            t.Margin = new Thickness(0, 0, 0, Styles.Pt(8));
            for (int c = 0; c < cols; c++) t.Columns.Add(new TableColumn());
            var rg = new TableRowGroup();
            // All rows go into a single row group, which is the group MakeTable indexes as
            // RowGroups[0].
            for (int r = 0; r < rows; r++) rg.Rows.Add(NewRow(cols));
            t.RowGroups.Add(rg);
            return t;
        }

        public static TableRow NewRow(int cols)
        {
            var row = new TableRow();
            for (int c = 0; c < cols; c++) row.Cells.Add(NewCell());
            return row;
        }

        public static TableCell NewCell()
        {
            var p = new Paragraph();
            // A local zero margin overrides the 8pt bottom margin from BlankDocument's implicit
            // Paragraph style, so cells aren't padded below their text.
            p.Margin = new Thickness(0);
            return new TableCell(p)
            {
                BorderBrush = Theme.B("#A6A6A6"),
                BorderThickness = new Thickness(0.75),
                Padding = new Thickness(6, 3, 6, 3)
            };
        }
    }
}
