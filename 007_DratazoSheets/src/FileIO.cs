/*
 * Reads and writes workbooks chosen by file extension: .xlsx and .xlsm go to Xlsx, .csv, .txt and
 * .tsv become a one-sheet workbook, and anything else uses the native XML format. The native
 * format holds one sheet element per sheet with column widths, row heights, non-empty or formatted
 * cells and charts; LoadNative creates every sheet before setting any cell, then loads cells and
 * charts. The CSV half pairs Quote with ExportCsv for writing, and DetectDelimiter with
 * ParseDelimited for reading, which feeds ImportCsv. Both load paths call Recalc before returning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Dratazo.Sheets
{
    /// <summary>Loading and saving workbooks: the native XML format, .xlsx via Xlsx,
    /// and .csv</summary>
    public static class FileIO
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------------- auto-detect

        public static Workbook Load(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".xlsx":
                case ".xlsm":
                    return Xlsx.Load(path);
                case ".csv":
                case ".txt":
                case ".tsv":
                    var wb = new Workbook();
                    string name = Path.GetFileNameWithoutExtension(path);
                    // File names longer than 31 characters are cut to the first 31 to form the
                    // sheet name.
                    if (name.Length > 31)
                        name = name.Substring(0, 31);
                    var s = new Sheet(name);
                    wb.Sheets.Add(s);
                    // The delimiter is detected from the text, so .tsv and semicolon files also
                    // parse.
                    ImportCsv(wb, s, File.ReadAllText(path));
                    wb.Recalc();
                    return wb;
                default:
                    return LoadNative(path);
            }
        }

        public static void Save(Workbook wb, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".xlsx")
                Xlsx.Save(wb, path);
            else if (ext == ".csv")
                File.WriteAllText(path, ExportCsv(wb, wb.Current), new UTF8Encoding(true));
            else
                SaveNative(wb, path);
        }

        /// <summary>
        /// Writes at most three decimals with invariant formatting: 72.5 becomes "72.5", 20 becomes
        /// "20", and 12.34567 becomes "12.346".
        /// </summary>
        private static string FormatDouble(double d)
        {
            return d.ToString("0.###", Inv);
        }

        // ------------------------------------------------------------------------ native format

        public static void SaveNative(Workbook wb, string path)
        {
            var root = new XElement("workbook", new XAttribute("app", "Dratazo Sheets"), new XAttribute("version", "1"),
                                    new XAttribute("active", wb.Active));
            foreach (var s in wb.Sheets)
            {
                var xs = new XElement("sheet", new XAttribute("name", s.Name));
                if (!s.ShowGridlines)
                    xs.Add(new XAttribute("gridlines", "0"));
                // Keys are sorted so the same workbook always produces the same element order.
                var cols = new List<int>(s.ColW.Keys);
                cols.Sort();
                foreach (int c in cols)
                    xs.Add(new XElement("col", new XAttribute("i", c), new XAttribute("w", FormatDouble(s.ColW[c]))));
                var rows = new List<int>(s.RowH.Keys);
                rows.Sort();
                foreach (int r in rows)
                    xs.Add(new XElement("row", new XAttribute("i", r), new XAttribute("h", FormatDouble(s.RowH[r]))));
                var keys = new List<long>(s.Cells.Keys);
                keys.Sort();
                foreach (long k in keys)
                {
                    Cell c = s.Cells[k];
                    // Cells with no content and no or default format are left out of the file.
                    if (!c.HasContent && (c.FormatParser == null || c.FormatParser.IsDefault))
                        continue;
                    var xc = new XElement("c", new XAttribute("r", Addr.Name(Sheet.KeyRow(k), Sheet.KeyCol(k))));
                    if (c.HasContent)
                        xc.Add(new XAttribute("v", c.Raw));
                    CellFormat f = c.FormatParser;
                    if (f != null)
                    {
                        if (f.Bold)
                            xc.Add(new XAttribute("b", 1));
                        if (f.Italic)
                            xc.Add(new XAttribute("i", 1));
                        if (f.Underline)
                            xc.Add(new XAttribute("u", 1));
                        if (f.FontSize > 0)
                            xc.Add(new XAttribute("sz", FormatDouble(f.FontSize)));
                        if (f.FontFamily != null)
                            xc.Add(new XAttribute("ff", f.FontFamily));
                        if (f.FontColor != null)
                            xc.Add(new XAttribute("fc", f.FontColor));
                        if (f.Fill != null)
                            xc.Add(new XAttribute("bg", f.Fill));
                        if (f.Align != HAlign.General)
                            xc.Add(new XAttribute("al", f.Align.ToString()));
                        if (f.Num != NumberFormat.General)
                            xc.Add(new XAttribute("nf", f.Num.ToString()));
                        // Decimals below zero are not written; LoadNative reads a missing dp back
                        // as -1.
                        if (f.Decimals >= 0)
                            xc.Add(new XAttribute("dp", f.Decimals));
                    }
                    xs.Add(xc);
                }
                foreach (var ch in s.Charts)
                    xs.Add(new XElement("chart", new XAttribute("type", ch.Type), new XAttribute("range", ch.Range),
                                        new XAttribute("title", ch.Title ?? ""), new XAttribute("x", FormatDouble(ch.Left)),
                                        new XAttribute("y", FormatDouble(ch.Top)), new XAttribute("w", FormatDouble(ch.Width)),
                                        new XAttribute("h", FormatDouble(ch.Height))));
                root.Add(xs);
            }
            new XDocument(root).Save(path);
        }

        private static string GetAttributeValue(XElement e, string name)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? null : a.Value;
        }

        /// <summary>
        /// Returns def when the attribute is missing or does not parse as an invariant number.
        /// </summary>
        private static double ReadDouble(XElement e, string name, double def)
        {
            string s = GetAttributeValue(e, name);
            double v;
            return s != null && double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : def;
        }

        public static Workbook LoadNative(string path)
        {
            XDocument doc;
            // With DTD processing prohibited, a document containing a DTD makes the load throw,
            // and with no resolver no external resources are fetched.
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                doc = XDocument.Load(reader);
            var wb = new Workbook();
            foreach (XElement xs in doc.Root.Elements("sheet"))
            {
                var s = new Sheet(GetAttributeValue(xs, "name") ?? wb.UniqueSheetName("Sheet"));
                s.ShowGridlines = GetAttributeValue(xs, "gridlines") != "0";
                foreach (XElement c in xs.Elements("col"))
                    s.ColW[(int)ReadDouble(c, "i", 0)] = ReadDouble(c, "w", 72);
                foreach (XElement r in xs.Elements("row"))
                    s.RowH[(int)ReadDouble(r, "i", 0)] = ReadDouble(r, "h", 20);
                wb.Sheets.Add(s);
            }
            // A file with no sheet elements still yields one sheet; the cell loop below then finds
            // no sheets to walk.
            if (wb.Sheets.Count == 0)
                wb.Sheets.Add(new Sheet("Sheet1"));
            int si = 0;
            // This loop visits the same sheet elements in the same order as the first, so si
            // matches each element to the sheet created for it.
            foreach (XElement xs in doc.Root.Elements("sheet"))
            {
                Sheet s = wb.Sheets[si++];
                foreach (XElement xc in xs.Elements("c"))
                {
                    int row, col;
                    // Cells with a missing or unparsable address are skipped.
                    if (!Addr.TryParse(GetAttributeValue(xc, "r"), out row, out col))
                        continue;
                    var f = new CellFormat();
                    f.Bold = GetAttributeValue(xc, "b") == "1";
                    f.Italic = GetAttributeValue(xc, "i") == "1";
                    f.Underline = GetAttributeValue(xc, "u") == "1";
                    f.FontSize = ReadDouble(xc, "sz", 0);
                    f.FontFamily = GetAttributeValue(xc, "ff");
                    f.FontColor = GetAttributeValue(xc, "fc");
                    f.Fill = GetAttributeValue(xc, "bg");
                    string al = GetAttributeValue(xc, "al"), nf = GetAttributeValue(xc, "nf");
                    if (al != null)
                        try { f.Align = (HAlign)Enum.Parse(typeof(HAlign), al, true); } catch { }
                    if (nf != null)
                        try { f.Num = (NumberFormat)Enum.Parse(typeof(NumberFormat), nf, true); } catch { }
                    f.Decimals = (int)ReadDouble(xc, "dp", -1);
                    Cell c = s.GetOrCreate(row, col);
                    // Only a non-default format is attached, and it is attached before SetInput
                    // stores the text.
                    if (!f.IsDefault)
                        c.FormatParser = f;
                    wb.SetInput(s, row, col, GetAttributeValue(xc, "v") ?? "", false);
                    if (c.FormatParser != null && !c.HasContent && c.FormatParser.IsDefault)
                        s.Remove(row, col);
                }
                foreach (XElement xch in xs.Elements("chart"))
                {
                    var ch = new ChartModel();
                    // Missing chart attributes fall back to a Column chart over A1 at 40,40, sized
                    // 440 by 270.
                    ch.Type = GetAttributeValue(xch, "type") ?? "Column";
                    ch.Range = GetAttributeValue(xch, "range") ?? "A1";
                    ch.Title = GetAttributeValue(xch, "title") ?? "";
                    ch.Left = ReadDouble(xch, "x", 40);
                    ch.Top = ReadDouble(xch, "y", 40);
                    ch.Width = ReadDouble(xch, "w", 440);
                    ch.Height = ReadDouble(xch, "h", 270);
                    s.Charts.Add(ch);
                }
            }
            // The active index is clamped into range: active 5 with three sheets gives 2, and a
            // negative value gives 0.
            wb.Active = Math.Max(0, Math.Min(wb.Sheets.Count - 1, (int)ReadDouble(doc.Root, "active", 0)));
            wb.Recalc();
            return wb;
        }

        // -------------------------------------------------------------------------------- CSV

        public static string ExportCsv(Workbook wb, Sheet s)
        {
            var sb = new StringBuilder();
            int maxR = s.MaxRow, maxC = s.MaxCol;
            for (int r = 0; r <= maxR; r++)
            {
                for (int c = 0; c <= maxC; c++)
                {
                    // The separator comes before the empty-cell check, so blank cells still
                    // produce empty fields and every row has the same column count.
                    if (c > 0)
                        sb.Append(',');
                    Cell cell = s.Get(r, c);
                    if (cell == null || !cell.HasContent)
                        continue;
                    object v = wb.GetValue(s, r, c);
                    string text;
                    // Numbers without a format or with General are written with "R" so they read
                    // back unchanged; other values are written as displayed.
                    if (v is double && (cell.FormatParser == null || cell.FormatParser.Num == NumberFormat.General))
                        text = ((double)v).ToString("R", Inv); // round-trippable
                    else
                        text = Formatter.Display(v, cell.FormatParser);
                    sb.Append(Quote(text, ','));
                }
                // Every row, including the last, ends with CRLF.
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        public static string Quote(string t, char delim)
        {
            // Fields containing the delimiter, a quote, CR, LF or tab are quoted with inner quotes
            // doubled, so He said "hi" becomes "He said ""hi""".
            if (t.IndexOf(delim) >= 0 || t.IndexOf('"') >= 0 || t.IndexOf('\n') >= 0 || t.IndexOf('\r') >= 0 ||
                t.IndexOf('\t') >= 0)
                return "\"" + t.Replace("\"", "\"\"") + "\"";
            return t;
        }

        public static List<List<string>> ParseDelimited(string text, char delim)
        {
            var rows = new List<List<string>>();
            var cur = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            int i = 0;
            // A leading byte order mark is skipped.
            if (text.Length > 0 && text[0] == '\uFEFF')
                i = 1;
            while (i < text.Length)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes a doubled quote yields one quote character and a single
                        // quote closes the field; delimiters and line breaks inside quotes are
                        // kept as text.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            sb.Append('"');
                            i++;
                        }
                        else
                            quoted = false;
                    }
                    else
                        sb.Append(c);
                }
                else if (c == '"' && sb.Length == 0)
                    quoted = true;
                else if (c == delim)
                {
                    cur.Add(sb.ToString());
                    sb.Length = 0;
                }
                else if (c == '\r' || c == '\n')
                {
                    // CRLF counts as one line break, so a,"b,c" CRLF 1 gives rows [a, b,c] and
                    // [1].
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    cur.Add(sb.ToString());
                    sb.Length = 0;
                    rows.Add(cur);
                    cur = new List<string>();
                }
                else
                    sb.Append(c);
                i++;
            }
            // Text left after the last break becomes a final row; a trailing line break does not
            // add an empty row.
            if (sb.Length > 0 || cur.Count > 0)
            {
                cur.Add(sb.ToString());
                rows.Add(cur);
            }
            return rows;
        }

        public static char DetectDelimiter(string text)
        {
            int nl = text.IndexOf('\n');
            string first = nl < 0 ? text : text.Substring(0, nl);
            // Only the first line is counted, and Split length is separators plus one: "a;b;c"
            // gives commas 1, semicolons 3, tabs 1, so ';' is chosen. Ties fall back to comma.
            int commas = first.Split(',').Length, semis = first.Split(';').Length, tabs = first.Split('\t').Length;
            if (tabs > commas && tabs >= semis)
                return '\t';
            if (semis > commas)
                return ';';
            return ',';
        }

        public static void ImportCsv(Workbook wb, Sheet s, string text)
        {
            List<List<string>> rows = ParseDelimited(text, DetectDelimiter(text));
            // Rows and columns beyond Addr.MaxRows and Addr.MaxCols are dropped, and empty fields
            // create no cell.
            for (int r = 0; r < rows.Count && r < Addr.MaxRows; r++)
                for (int c = 0; c < rows[r].Count && c < Addr.MaxCols; c++)
                    if (rows[r][c].Length > 0)
                        wb.SetInput(s, r, c, rows[r][c], true);
        }
    }
}
