/*
 * Converts between the in-memory Workbook model and .xlsx packages, using System.IO.Packaging for
 * the parts and LINQ to XML for their content. Save walks each sheet row by row, interning formats
 * in a StyleTable and plain strings in a shared-string list. It writes the styles, shared strings
 * and workbook parts only after every sheet has fed them, and it writes to a .tmp file that is
 * moved into place at the end. Load reads shared strings and styles before the sheets, hands each
 * cell to the workbook as raw input text, then recalculates. Load reverses Save's width, height
 * and color conversions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Dratazo.Sheets
{
    /// <summary>
    /// Reads and writes Excel .xlsx workbooks through System.IO.Packaging.
    /// </summary>
    public static class Xlsx
    {
        /// <summary>
        /// M qualifies every SpreadsheetML element Save writes, and R qualifies the r:id attribute
        /// of each sheet entry. Load does not use M; it takes the namespace from the root of each
        /// document it reads.
        /// </summary>
        private static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Every number written into or parsed out of XML goes through the invariant culture, so
        /// the decimal separator is always '.' whatever the current culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private const string NsMain    = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NsRel     = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Relationship types are built by appending to the relationships namespace. Load also
        /// accepts any type ending in "/officeDocument", "/sharedStrings" or "/styles", so only
        /// Save depends on these exact strings.
        /// </summary>
        private const string RelOfficeDoc = NsRel + "/officeDocument";
        private const string RelWorksheet = NsRel + "/worksheet";
        private const string RelStyles    = NsRel + "/styles";
        private const string RelShared    = NsRel + "/sharedStrings";
        /// <summary>
        /// These content types are passed to CreatePart, which records each part's type in the
        /// package.
        /// </summary>
        private const string CtWorkbook = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml";
        private const string CtSheet    = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";
        private const string CtStyles   = "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml";
        private const string CtShared   = "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml";

        // ---------- save ----------

        private class StyleTable
        {
            /// <summary>
            /// Fonts, Fills and NumFmtCodes hold string keys whose list position is the id written
            /// into an xf. _fontEls and _fillEls hold the matching XML at the same positions, so a
            /// key and its element must always be appended together.
            /// </summary>
            public readonly List<string> Fonts = new List<string>();     // index 0 = default
            public readonly List<string> Fills = new List<string>();     // 0,1 reserved; 2.. ours
            public readonly List<string> NumFmtCodes = new List<string>();// custom codes only; builtin ids used directly
            /// <summary>
            /// An index into Xfs is the s attribute written on a cell. _xfIndex maps
            /// CellFormat.Key() to that index, so formats with equal keys share one xf.
            /// </summary>
            public readonly List<XElement> Xfs = new List<XElement>();
            private readonly Dictionary<string, int> _xfIndex = new Dictionary<string, int>();
            private readonly List<XElement> _fontEls = new List<XElement>();
            private readonly List<XElement> _fillEls = new List<XElement>();

            /// <summary>
            /// The constructor seeds slot 0 of fonts, fills and xfs with defaults. This lets Xf
            /// return 0 for a null or default format, and lets Save leave out the s attribute for
            /// such cells.
            /// </summary>
            public StyleTable()
            {
                // 0 = default font
                Font(new CellFormat());
                // Fills 0 (none) and 1 (gray125) are mandated by the format
                _fillEls.Add(new XElement(M + "fill", new XElement(M + "patternFill", new XAttribute("patternType", "none"))));
                // The placeholder keys "none" and "gray125" keep the Fills positions in step with
                // _fillEls, so the first real fill gets id 2.
                Fills.Add("none");
                _fillEls.Add(new XElement(M + "fill", new XElement(M + "patternFill", new XAttribute("patternType", "gray125"))));
                Fills.Add("gray125");
                // xf 0 = default
                Xfs.Add(new XElement(M + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0),
                    new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("xfId", 0)));
                // Registering the key of a fresh CellFormat sends any format with that same key
                // straight to xf 0, without creating a duplicate entry.
                _xfIndex[new CellFormat().Key()] = 0;
            }

            /// <summary>
            /// Builds a key from the bold/italic/underline flags, the size, the color and the
            /// family, then finds an existing font with a linear IndexOf. Example: bold and italic,
            /// size 12, color "#FF0000", no family gives "bi|12|#FF0000|Calibri". A new key appends
            /// both the key and the font XML, and the method returns the new last index.
            /// </summary>
            private int Font(CellFormat f)
            {
                string key = (f.Bold ? "b" : "") + (f.Italic ? "i" : "") + (f.Underline ? "u" : "") + "|" +
                             f.SizeOrDefault.ToString(Inv) + "|" + (f.FontColor ?? "") + "|" + (f.FontFamily ?? "Calibri");
                int i = Fonts.IndexOf(key);
                if (i >= 0) return i;
                var fe = new XElement(M + "font");
                if (f.Bold) fe.Add(new XElement(M + "b"));
                if (f.Italic) fe.Add(new XElement(M + "i"));
                if (f.Underline) fe.Add(new XElement(M + "u"));
                fe.Add(new XElement(M + "sz", new XAttribute("val", f.SizeOrDefault.ToString(Inv))));
                // A null FontColor writes theme color 1. An explicit color goes through Argb, so
                // "#F00" is written as "FFFF0000".
                if (f.FontColor != null) fe.Add(new XElement(M + "color", new XAttribute("rgb", Argb(f.FontColor))));
                else fe.Add(new XElement(M + "color", new XAttribute("theme", 1)));
                fe.Add(new XElement(M + "name", new XAttribute("val", f.FontFamily ?? "Calibri")));
                fe.Add(new XElement(M + "family", new XAttribute("val", 2)));
                Fonts.Add(key);
                _fontEls.Add(fe);
                return Fonts.Count - 1;
            }

            /// <summary>
            /// The fill key is the hex string exactly as given, so "#fff" and "#FFFFFF" create two
            /// separate solid fills even though both produce the same ARGB value.
            /// </summary>
            private int Fill(string hex)
            {
                int i = Fills.IndexOf(hex);
                if (i >= 0) return i;
                _fillEls.Add(new XElement(M + "fill", new XElement(M + "patternFill",
                    new XAttribute("patternType", "solid"),
                    new XElement(M + "fgColor", new XAttribute("rgb", Argb(hex))),
                    new XElement(M + "bgColor", new XAttribute("indexed", 64)))));
                Fills.Add(hex);
                return Fills.Count - 1;
            }

            /// <summary>
            /// Maps a format to a number-format id. Common cases return built-in ids directly;
            /// anything else becomes a format code, stored once in NumFmtCodes and numbered from
            /// 164 by its list position. A negative Decimals means Formatter.DefaultDecimals
            /// decides. Example: Number with 3 decimals gives dec ".000" and code "#,##0.000",
            /// which becomes id 164 if it is the first custom code.
            /// </summary>
            private int NumFmtId(CellFormat f)
            {
                int d = f.Decimals < 0 ? Formatter.DefaultDecimals(f.Num) : f.Decimals;
                string dec = d > 0 ? "." + new string('0', d) : "";
                string code = null;
                switch (f.Num)
                {
                    case NumberFormat.General:
                        // General keeps id 0 only when Decimals is unset. Explicit 0 or 2 decimals
                        // map to built-in ids 1 or 2; any other count becomes a code such as
                        // "0.000".
                        if (f.Decimals < 0) return 0;
                        if (d == 0) return 1;     // 0
                        if (d == 2) return 2;     // 0.00
                        code = "0" + dec;
                        break;
                    case NumberFormat.Number:
                        if (d == 0) return 3;     // #,##0
                        if (d == 2) return 4;     // #,##0.00
                        code = "#,##0" + dec;
                        break;
                    // Currency never uses a built-in id. With 2 decimals the code is
                    // "\"$\"#,##0.00", which ClassifyNumFmt reads back as Currency with 2 decimals
                    // because its "$" check runs on the unstripped section.
                    case NumberFormat.Currency:
                        code = "\"$\"#,##0" + dec;
                        break;
                    case NumberFormat.Percent:
                        if (d == 0) return 9;     // 0%
                        if (d == 2) return 10;    // 0.00%
                        code = "0" + dec + "%";
                        break;
                    case NumberFormat.Date:
                        return 14;                // mm/dd/yy
                    case NumberFormat.Text:
                        return 49;                // @
                }
                // The linear search stores each distinct code only once. For example, two
                // different formats that both need "0.000" share one id.
                int i = NumFmtCodes.IndexOf(code);
                if (i < 0) { NumFmtCodes.Add(code); i = NumFmtCodes.Count - 1; }
                return 164 + i;   // custom ids start at 164
            }

            /// <summary>
            /// Returns the cellXfs index for a format. The first call for a given Key also creates
            /// the font, fill and number-format entries it needs; later calls are answered from
            /// _xfIndex. A null format returns 0. The apply* flags are added only for parts that
            /// differ from slot 0. The border is always 0, because Build writes a single border.
            /// </summary>
            public int Xf(CellFormat f)
            {
                if (f == null) return 0;
                string key = f.Key();
                if (_xfIndex.TryGetValue(key, out int x)) return x;
                int fid = Font(f);
                int fillId = f.Fill != null ? Fill(f.Fill) : 0;
                int numId = NumFmtId(f);
                var xf = new XElement(M + "xf",
                    new XAttribute("numFmtId", numId), new XAttribute("fontId", fid),
                    new XAttribute("fillId", fillId), new XAttribute("borderId", 0), new XAttribute("xfId", 0));
                if (numId != 0) xf.Add(new XAttribute("applyNumberFormat", 1));
                if (fid != 0) xf.Add(new XAttribute("applyFont", 1));
                if (fillId != 0) xf.Add(new XAttribute("applyFill", 1));
                if (f.Align != HAlign.General)
                {
                    xf.Add(new XAttribute("applyAlignment", 1));
                    // Lowercasing the enum name produces "left", "center" and "right" for Left,
                    // Center and Right, which are the values ReadStyles maps back.
                    xf.Add(new XElement(M + "alignment", new XAttribute("horizontal", f.Align.ToString().ToLowerInvariant())));
                }
                Xfs.Add(xf);
                _xfIndex[key] = Xfs.Count - 1;
                return Xfs.Count - 1;
            }

            /// <summary>
            /// Must run after the last Xf call, because the counts and element lists are read at
            /// this moment. The numFmts element is emitted only when custom codes exist; it is
            /// followed by fonts, fills, one empty border, one cell style xf, cellXfs and
            /// cellStyles, in the sequence the stylesheet schema defines.
            /// </summary>
            public XDocument Build()
            {
                var root = new XElement(M + "styleSheet");
                if (NumFmtCodes.Count > 0)
                {
                    var nf = new XElement(M + "numFmts", new XAttribute("count", NumFmtCodes.Count));
                    for (int i = 0; i < NumFmtCodes.Count; i++)
                        nf.Add(new XElement(M + "numFmt",
                            new XAttribute("numFmtId", 164 + i), new XAttribute("formatCode", NumFmtCodes[i])));
                    root.Add(nf);
                }
                root.Add(new XElement(M + "fonts", new XAttribute("count", _fontEls.Count), _fontEls));
                root.Add(new XElement(M + "fills", new XAttribute("count", _fillEls.Count), _fillEls));
                // This single border with empty sides is border id 0, which is the borderId every
                // xf carries.
                root.Add(new XElement(M + "borders", new XAttribute("count", 1),
                    new XElement(M + "border",
                        new XElement(M + "left"), new XElement(M + "right"), new XElement(M + "top"),
                        new XElement(M + "bottom"), new XElement(M + "diagonal"))));
                root.Add(new XElement(M + "cellStyleXfs", new XAttribute("count", 1),
                    new XElement(M + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0),
                        new XAttribute("fillId", 0), new XAttribute("borderId", 0))));
                root.Add(new XElement(M + "cellXfs", new XAttribute("count", Xfs.Count), Xfs));
                root.Add(new XElement(M + "cellStyles", new XAttribute("count", 1),
                    new XElement(M + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
                return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
            }
        }

        // XLSX colors are AARRGGBB
        private static string Argb(string hex)
        {
            // Normalizes a color to ARGB hex. Null becomes black and the '#' is dropped. Eight
            // digits pass through unchanged, three digits are doubled, and other values are
            // left-padded to six digits and prefixed with FF. Examples: "#1a2" becomes "FF11AA22";
            // "abc12" becomes "FF0ABC12".
            string h = (hex ?? "#000000").TrimStart('#').ToUpperInvariant();
            if (h.Length == 8) return h;             // ARGB
            if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
            return "FF" + h.PadLeft(6, '0');
        }

        /// <summary>
        /// FileMode.Create replaces any earlier content of the part, and UTF8Encoding(false) writes
        /// no byte-order mark. The XmlWriter is disposed inside the stream's using block, so its
        /// buffered output reaches the part before the stream closes.
        /// </summary>
        private static void WritePart(PackagePart part, XDocument doc)
        {
            using (var s = part.GetStream(FileMode.Create, FileAccess.Write))
            {
                var xs = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
                using (var w = XmlWriter.Create(s, xs)) doc.Save(w);
            }
        }

        /// <summary>
        /// Removes the characters [ ] : * ? / \, trims apostrophes at both ends, falls back to
        /// "Sheet" when nothing remains, and cuts the name to 31 characters. Names are compared
        /// case-insensitively through the upper-cased entries in used. Example: a 31-character name
        /// that clashes becomes its first 27 characters plus " (2)".
        /// </summary>
        private static string SafeSheetName(string n, HashSet<string> used)
        {
            var sb = new StringBuilder();
            foreach (char c in n)
                if ("[]:*?/\\".IndexOf(c) < 0) sb.Append(c);
            string r = sb.ToString().Trim('\'');
            if (r.Length == 0) r = "Sheet";
            if (r.Length > 31) r = r.Substring(0, 31);
            string baseName = r;
            int k = 2;
            while (used.Contains(r.ToUpperInvariant()))
            {
                string suf = " (" + (k++) + ")";
                // Each retry is rebuilt from baseName rather than from the previous attempt, so
                // suffixes never pile up: "Data" clashes and becomes "Data (2)", which clashes and
                // becomes "Data (3)".
                r = (baseName.Length + suf.Length > 31 ? baseName.Substring(0, 31 - suf.Length) : baseName) + suf;
            }
            used.Add(r.ToUpperInvariant());
            return r;
        }

        /// <summary>
        /// Everything is written to path + ".tmp". The existing file at path is replaced only after
        /// the package has been disposed, so an exception while writing leaves any existing target
        /// untouched.
        /// </summary>
        public static void Save(Workbook wb, string path)
        {
            string tmp = path + ".tmp";
            if (File.Exists(tmp)) File.Delete(tmp);
            var styles = new StyleTable();
            // A string's position in shared is the index written into a cell, and sharedIdx finds
            // that position again with ordinal comparison. totalRefs counts every referring cell,
            // including repeats, for the count attribute of the shared-string table.
            var shared = new List<string>();
            var sharedIdx = new Dictionary<string, int>(StringComparer.Ordinal);
            int totalRefs = 0;

            using (var pkg = Package.Open(tmp, FileMode.Create))
            {
                var wbUri = new Uri("/xl/workbook.xml", UriKind.Relative);
                var wbPart = pkg.CreatePart(wbUri, CtWorkbook, CompressionOption.Normal);
                // This package-level relationship marks the workbook part as the main document,
                // and Load locates the workbook through it.
                pkg.CreateRelationship(wbUri, TargetMode.Internal, RelOfficeDoc, "rId1");

                var sheetsEl = new XElement(M + "sheets");
                var used = new HashSet<string>();
                // Sheet si gets part sheet{si+1}.xml, relationship id rId{si+1} and sheetId si+1.
                // Styles and shared strings take the next ids, so the ids never collide. Example:
                // with 3 sheets, styles gets rId4 and shared strings gets rId5.
                for (int si = 0; si < wb.Sheets.Count; si++)
                {
                    var s = wb.Sheets[si];
                    string rid = "rId" + (si + 1);
                    var uri = new Uri("/xl/worksheets/sheet" + (si + 1) + ".xml", UriKind.Relative);
                    var sp = pkg.CreatePart(uri, CtSheet, CompressionOption.Normal);
                    // The target is resolved relative to /xl/workbook.xml, so
                    // "worksheets/sheet1.xml" points at the part created just above.
                    wbPart.CreateRelationship(new Uri("worksheets/sheet" + (si + 1) + ".xml", UriKind.Relative),
                        TargetMode.Internal, RelWorksheet, rid);
                    // The sanitized name goes only into the file; the Sheet object keeps its own
                    // name.
                    sheetsEl.Add(new XElement(M + "sheet", new XAttribute("name", SafeSheetName(s.Name, used)),
                        new XAttribute("sheetId", si + 1), new XAttribute(R + "id", rid)));

                    var root = new XElement(M + "worksheet", new XAttribute(XNamespace.Xmlns + "r", NsRel));
                    // dimension
                    int maxR = -1, maxC = -1;
                    // Row and column numbers come from decoding each long cell key with
                    // Sheet.KeyRow and Sheet.KeyCol. The dimension covers A1 through the highest
                    // used row and column, and a sheet with no cells writes "A1".
                    foreach (long key in s.Cells.Keys) { maxR = Math.Max(maxR, Sheet.KeyRow(key)); maxC = Math.Max(maxC, Sheet.KeyCol(key)); }
                    root.Add(new XElement(M + "dimension", new XAttribute("ref",
                        maxR >= 0 ? new CellRange(0, 0, maxR, maxC).ToString() : "A1")));
                    var sv = new XElement(M + "sheetView", new XAttribute("workbookViewId", 0));
                    if (!s.ShowGridlines) sv.Add(new XAttribute("showGridLines", 0));
                    // Only the active sheet is marked tabSelected, matching the activeTab value
                    // written in the workbook part.
                    if (si == wb.Active) sv.Add(new XAttribute("tabSelected", 1));
                    root.Add(new XElement(M + "sheetViews", sv));
                    root.Add(new XElement(M + "sheetFormatPr", new XAttribute("defaultRowHeight", "15")));

                    // ColW is keyed by zero-based column, and each entry becomes its own
                    // one-column col element with min = max = ci + 1. The stored width w is
                    // written as (w − 5) / 7, clamped at 0 and rounded to 4 places. Example: 100
                    // becomes 13.5714, and ReadSheet reverses this with w * 7 + 5.
                    if (s.ColW.Count > 0)
                    {
                        var cols = new XElement(M + "cols");
                        var keys = new List<int>(s.ColW.Keys); keys.Sort();
                        foreach (int ci in keys)
                        {
                            double w = Math.Max(0, (s.ColW[ci] - 5) / 7.0);
                            cols.Add(new XElement(M + "col", new XAttribute("min", ci + 1), new XAttribute("max", ci + 1),
                                new XAttribute("width", Math.Round(w, 4).ToString(Inv)), new XAttribute("customWidth", 1)));
                        }
                        root.Add(cols);
                    }

                    var sd = new XElement(M + "sheetData");
                    // group cells and row heights by row
                    var rows = new SortedDictionary<int, List<int>>();
                    foreach (long key in s.Cells.Keys)
                    {
                        int r = Sheet.KeyRow(key);
                        if (!rows.TryGetValue(r, out var cs)) { cs = new List<int>(); rows[r] = cs; }
                        cs.Add(Sheet.KeyCol(key));
                    }
                    foreach (int r in s.RowH.Keys) if (!rows.ContainsKey(r)) rows[r] = new List<int>();

                    foreach (var kv in rows)
                    {
                        int r = kv.Key;
                        var rowEl = new XElement(M + "row", new XAttribute("r", r + 1));
                        if (s.RowH.TryGetValue(r, out double h))
                        {
                            // The written height is 0.75 of the stored value, rounded to 2 places;
                            // for example 20 becomes 15. ReadSheet divides by 0.75 to restore it.
                            rowEl.Add(new XAttribute("ht", Math.Round(h * 0.75, 2).ToString(Inv)));
                            rowEl.Add(new XAttribute("customHeight", 1));
                        }
                        // Cells are written in ascending column order within their row.
                        kv.Value.Sort();
                        foreach (int c in kv.Value)
                        {
                            var cell = s.Get(r, c);
                            var ce = new XElement(M + "c", new XAttribute("r", Addr.Name(r, c)));
                            // Missing or default formats map to xf 0, and such cells carry no s
                            // attribute.
                            int xf = styles.Xf(cell.FormatParser != null && !cell.FormatParser.IsDefault ? cell.FormatParser : null);
                            if (xf != 0) ce.Add(new XAttribute("s", xf));
                            if (cell.HasContent)
                            {
                                // The raw text without its leading '=' goes through
                                // RefRewriter.ForXlsx into f. The value the workbook currently
                                // computes is then added as the cached result, and a string result
                                // is inlined with t="str" instead of entering the shared table.
                                if (cell.IsFormula && cell.Formula != null)
                                {
                                    object val = wb.GetValue(s, r, c);
                                    var f = new XElement(M + "f", RefRewriter.ForXlsx(cell.Raw.Substring(1)));
                                    ce.Add(f);
                                    AddValue(ce, val, true, shared, sharedIdx, ref totalRefs);
                                }
                                else
                                {
                                    object val = cell.Value;
                                    // When the cell's Formula is null and its stored value is an
                                    // error, the raw text is written as an ordinary shared string
                                    // instead of an error code.
                                    if (cell.IsFormula && val is ErrorValue) val = cell.Raw;
                                    AddValue(ce, val, false, shared, sharedIdx, ref totalRefs);
                                }
                            }
                            rowEl.Add(ce);
                        }
                        sd.Add(rowEl);
                    }
                    root.Add(sd);
                    root.Add(new XElement(M + "pageMargins", new XAttribute("left", "0.7"), new XAttribute("right", "0.7"),
                        new XAttribute("top", "0.75"), new XAttribute("bottom", "0.75"), new XAttribute("header", "0.3"), new XAttribute("footer", "0.3")));

                    WritePart(sp, new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root));
                }

                // styles
                int nextRid = wb.Sheets.Count + 1;
                // Styles and shared strings are written only now, because their tables are
                // complete only after every Xf and AddValue call made by the sheet loop.
                var stPart = pkg.CreatePart(new Uri("/xl/styles.xml", UriKind.Relative), CtStyles, CompressionOption.Normal);
                wbPart.CreateRelationship(new Uri("styles.xml", UriKind.Relative), TargetMode.Internal, RelStyles, "rId" + nextRid++);
                WritePart(stPart, styles.Build());

                // shared strings
                var ssPart = pkg.CreatePart(new Uri("/xl/sharedStrings.xml", UriKind.Relative), CtShared, CompressionOption.Normal);
                wbPart.CreateRelationship(new Uri("sharedStrings.xml", UriKind.Relative), TargetMode.Internal, RelShared, "rId" + nextRid++);
                // count is the number of referring cells and uniqueCount the number of distinct
                // strings. Example: "a" in three cells and "b" in one cell give count 4 and
                // uniqueCount 2.
                var sst = new XElement(M + "sst", new XAttribute("count", totalRefs), new XAttribute("uniqueCount", shared.Count));
                foreach (var st in shared)
                {
                    var t = new XElement(M + "t", st);
                    // xml:space="preserve" is added only when a string starts or ends with
                    // whitespace, so those leading or trailing spaces are kept as part of the
                    // value.
                    if (st.Length > 0 && (char.IsWhiteSpace(st[0]) || char.IsWhiteSpace(st[st.Length - 1])))
                        t.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
                    sst.Add(new XElement(M + "si", t));
                }
                WritePart(ssPart, new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), sst));

                // workbook
                var wroot = new XElement(M + "workbook", new XAttribute(XNamespace.Xmlns + "r", NsRel),
                    new XElement(M + "bookViews", new XElement(M + "workbookView", new XAttribute("activeTab", wb.Active))),
                    sheetsEl, new XElement(M + "calcPr", new XAttribute("calcId", 191029), new XAttribute("fullCalcOnLoad", 1)));
                // The workbook part was created first but is written last, because sheetsEl is
                // filled during the sheet loop. fullCalcOnLoad asks the reading application to
                // recalculate every formula when it opens the file.
                WritePart(wbPart, new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), wroot));
            }

            // The existing target is deleted first because File.Move does not overwrite. Between
            // the delete and the move, nothing exists at path.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Writes a value according to its runtime type. Null adds nothing. A double is written
        /// with "R" round-trip formatting, a bool as 1 or 0 with t="b", and an ErrorValue with
        /// t="e". Anything else is converted with ToString; formula results are inlined, while
        /// other strings go into the shared table and increment refs.
        /// </summary>
        private static void AddValue(XElement ce, object v, bool formula, List<string> shared, Dictionary<string, int> idx, ref int refs)
        {
            if (v == null) return;
            if (v is double d) { ce.Add(new XElement(M + "v", d.ToString("R", Inv))); return; }
            if (v is bool b) { ce.Add(new XAttribute("t", "b")); ce.Add(new XElement(M + "v", b ? "1" : "0")); return; }
            if (v is ErrorValue ev)
            {
                // #CIRC! and #ERROR! are written as #VALUE!; every other error code is written as
                // it stands.
                string e = ev.Code; if (e == "#CIRC!" || e == "#ERROR!") e = "#VALUE!";
                ce.Add(new XAttribute("t", "e")); ce.Add(new XElement(M + "v", e));
                return;
            }
            string s = v.ToString();
            if (formula)
            {
                ce.Add(new XAttribute("t", "str"));
                ce.Add(new XElement(M + "v", s));
                return;
            }
            if (!idx.TryGetValue(s, out int i)) { shared.Add(s); i = shared.Count - 1; idx[s] = i; }
            refs++;
            ce.Add(new XAttribute("t", "s"));
            ce.Add(new XElement(M + "v", i));
        }

        // ---------- open ----------

        private static XDocument ReadPart(PackagePart p)
        {
            // DTDs are ignored and no XmlResolver is set, so loading a part fetches no external
            // DTD or entity.
            using (var s = p.GetStream(FileMode.Open, FileAccess.Read))
            using (var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                return XDocument.Load(xr);
        }

        /// <summary>
        /// Returns the attribute's value, or null when the attribute is absent; callers below
        /// handle that null with ?? defaults or failed TryParse calls.
        /// </summary>
        private static string A(XElement e, string n) { var a = e.Attribute(n); return a != null ? a.Value : null; }

        /// <summary>
        /// Keeps the last six hex digits of an rgb attribute, dropping the alpha: "FF11AA22"
        /// becomes "#11AA22". A color without rgb, such as a theme color, returns null, as does an
        /// rgb value shorter than six characters.
        /// </summary>
        private static string ColorHex(XElement c)
        {
            if (c == null) return null;
            string rgb = A(c, "rgb");
            if (rgb == null) return null;
            if (rgb.Length < 6) return null;
            return "#" + rgb.Substring(rgb.Length - 6).ToUpperInvariant();
        }

        /// <summary>
        /// Built-in ids are matched first; any other id is classified from its custom code. Only
        /// the section before the first ';' counts. Quoted literals, bracketed tags and backslash
        /// escapes are removed, then the 0 and # digits right after the first '.' are counted as
        /// decimals. If nothing matches, f is left unchanged.
        /// </summary>
        private static void ClassifyNumFmt(int id, string code, CellFormat f)
        {
            if (id == 0) return;
            if (id == 1) { f.Num = NumberFormat.Number; f.Decimals = 0; return; }
            if (id == 2) { f.Num = NumberFormat.Number; f.Decimals = 2; return; }
            if (id == 3) { f.Num = NumberFormat.Number; f.Decimals = 0; return; }
            if (id == 4) { f.Num = NumberFormat.Number; f.Decimals = 2; return; }
            if (id >= 5 && id <= 8) { f.Num = NumberFormat.Currency; f.Decimals = 2; return; }
            if (id == 9) { f.Num = NumberFormat.Percent; f.Decimals = 0; return; }
            if (id == 10) { f.Num = NumberFormat.Percent; f.Decimals = 2; return; }
            if ((id >= 14 && id <= 22) || (id >= 45 && id <= 47)) { f.Num = NumberFormat.Date; return; }
            if (id == 49) { f.Num = NumberFormat.Text; return; }
            if (code == null) return;
            string first = code.Split(';')[0];
            // Example: "#,##0.000_);[Red](#,##0.000)" keeps only "#,##0.000_)". It has 3 decimals
            // and no %, $, date letters or m, so it ends up as Number with 3 decimals.
            string stripped = System.Text.RegularExpressions.Regex.Replace(first, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
            int decs = 0;
            int dot = stripped.IndexOf('.');
            if (dot >= 0) { int i = dot + 1; while (i < stripped.Length && (stripped[i] == '0' || stripped[i] == '#')) { decs++; i++; } }
            string lower = stripped.ToLowerInvariant();
            // The percent test uses the unstripped section, so a "%" inside quotes also makes the
            // format Percent.
            if (first.Contains("%")) { f.Num = NumberFormat.Percent; f.Decimals = decs; return; }
            // A locale tag such as [$-409] holds a dollar sign but names no currency.
            if (System.Text.RegularExpressions.Regex.IsMatch(first, "\\$(?!-)") || first.Contains("€") || first.Contains("£")) { f.Num = NumberFormat.Currency; f.Decimals = decs; return; }
            // A y, d or h, or an m in a code that contains no 0, marks a date. Example: "mm:ss"
            // has an m and no 0, so it is classified as Date.
            if (lower.IndexOfAny("ydh".ToCharArray()) >= 0 || (lower.Contains("m") && !lower.Contains("0"))) { f.Num = NumberFormat.Date; return; }
            if (first == "@") { f.Num = NumberFormat.Text; return; }
            // Any remaining code with a 0 or # placeholder is a plain number; for example "0.0"
            // gives Number with 1 decimal.
            if (stripped.Contains("0") || stripped.Contains("#")) { f.Num = NumberFormat.Number; f.Decimals = decs; }
        }

        /// <summary>
        /// Opens the package read-only and finds the main part through its officeDocument
        /// relationship; a package without one throws InvalidDataException. Shared strings and
        /// styles are read before any sheet, because ReadSheet indexes into both lists. A sheet
        /// whose relationship or part cannot be resolved is still added, empty, so sheet positions
        /// follow the file's order.
        /// </summary>
        public static Workbook Load(string path)
        {
            var wb = new Workbook();
            using (var pkg = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                PackageRelationship rel = null;
                foreach (var r in pkg.GetRelationships())
                    if (r.RelationshipType == RelOfficeDoc || r.RelationshipType.EndsWith("/officeDocument")) { rel = r; break; }
                if (rel == null) throw new InvalidDataException("This file is not an Excel workbook.");
                var wbUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), rel.TargetUri);
                var wbPart = pkg.GetPart(wbUri);
                var wbDoc = ReadPart(wbPart);
                // The namespace is taken from the document's root instead of M, so elements are
                // matched in whatever namespace that root uses.
                XNamespace nm = wbDoc.Root.Name.Namespace;

                List<string> shared = new List<string>();
                List<CellFormat> xfs = new List<CellFormat>();

                foreach (var r in wbPart.GetRelationships())
                {
                    var target = PackUriHelper.ResolvePartUri(wbPart.Uri, r.TargetUri);
                    // Relationship types are matched by suffix only. When several relationships
                    // match, shared strings from every matching part are appended in turn, while
                    // the last styles part replaces earlier ones.
                    if (r.RelationshipType.EndsWith("/sharedStrings") && pkg.PartExists(target))
                    {
                        var d = ReadPart(pkg.GetPart(target));
                        XNamespace dn = d.Root.Name.Namespace;
                        foreach (var si in d.Root.Elements(dn + "si"))
                        {
                            // text inside rich-text runs is fine; skip phonetic
                            var sb = new StringBuilder();
                            // Text from every t in the item is joined, including rich-text runs,
                            // but t elements inside rPh are skipped. Example: runs "Hel" and "lo"
                            // give "Hello".
                            foreach (var t in si.Descendants(dn + "t"))
                                if (t.Parent == null || t.Parent.Name.LocalName != "rPh") sb.Append(t.Value);
                            shared.Add(sb.ToString());
                        }
                    }
                    else if (r.RelationshipType.EndsWith("/styles") && pkg.PartExists(target))
                    {
                        xfs = ReadStyles(ReadPart(pkg.GetPart(target)));
                    }
                }

                var sheets2 = wbDoc.Root.Element(nm + "sheets");
                if (sheets2 != null)
                {
                    foreach (var se in sheets2.Elements(nm + "sheet"))
                    {
                        // The r:id attribute is found by the local name "id" in any non-empty
                        // namespace, so it does not depend on one particular relationships URI.
                        string name = A(se, "name") ?? wb.UniqueSheetName("Sheet");
                        var id = se.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.Namespace != XNamespace.None);
                        var sheet = new Sheet(name);
                        wb.Sheets.Add(sheet);
                        if (id == null) continue;
                        PackageRelationship sr;
                        // GetRelationship throws for an unknown id; the catch leaves that sheet
                        // empty and moves on to the next one.
                        try { sr = wbPart.GetRelationship(id.Value); } catch { continue; }
                        var sp = PackUriHelper.ResolvePartUri(wbPart.Uri, sr.TargetUri);
                        if (!pkg.PartExists(sp)) continue;
                        ReadSheet(wb, sheet, ReadPart(pkg.GetPart(sp)), shared, xfs);
                    }
                }

                var bv = wbDoc.Root.Element(nm + "bookViews");
                if (bv != null)
                {
                    var wbv = bv.Element(nm + "workbookView");
                    if (wbv != null)
                    {
                        int at;
                        // A missing activeTab counts as 0, and an unparsable one leaves wb.Active
                        // unchanged. Out-of-range values are clamped after the package is closed.
                        if (int.TryParse(A(wbv, "activeTab") ?? "0", out at)) wb.Active = at;
                    }
                }
            }
            // At least one sheet always exists after loading. Clamp example: activeTab 5 with 3
            // sheets becomes 2, and a negative value becomes 0.
            if (wb.Sheets.Count == 0) wb.Sheets.Add(new Sheet("Sheet1"));
            wb.Active = Math.Max(0, Math.Min(wb.Active, wb.Sheets.Count - 1));
            // Recalc runs once, after the cells of every sheet have been set.
            wb.Recalc();
            return wb;
        }

        /// <summary>
        /// Returns one entry per cellXfs xf, in document order, so a list index equals a cell's s
        /// value. Formats that turn out default are stored as null, which lets ReadSheet skip them.
        /// Missing or unparsable ids count as 0. Fonts and fills are looked up by their position in
        /// the list.
        /// </summary>
        private static List<CellFormat> ReadStyles(XDocument doc)
        {
            XNamespace nm = doc.Root.Name.Namespace;
            var numFmts = new Dictionary<int, string>();
            var nfEl = doc.Root.Element(nm + "numFmts");
            if (nfEl != null) foreach (var n in nfEl.Elements(nm + "numFmt"))
            {
                int id; if (int.TryParse(A(n, "numFmtId"), out id)) numFmts[id] = A(n, "formatCode");
            }
            var fonts = new List<XElement>();
            var fe = doc.Root.Element(nm + "fonts");
            if (fe != null) fonts.AddRange(fe.Elements(nm + "font"));
            var fills = new List<XElement>();
            var fie = doc.Root.Element(nm + "fills");
            if (fie != null) fills.AddRange(fie.Elements(nm + "fill"));

            var result = new List<CellFormat>();
            var cellXfs = doc.Root.Element(nm + "cellXfs");
            if (cellXfs == null) return result;
            foreach (var x in cellXfs.Elements(nm + "xf"))
            {
                var f = new CellFormat();
                int numId = 0, fontId = 0, fillId = 0;
                int.TryParse(A(x, "numFmtId") ?? "0", out numId);
                int.TryParse(A(x, "fontId") ?? "0", out fontId);
                int.TryParse(A(x, "fillId") ?? "0", out fillId);
                string code;
                numFmts.TryGetValue(numId, out code);
                ClassifyNumFmt(numId, code, f);

                if (fontId >= 0 && fontId < fonts.Count)
                {
                    var fon = fonts[fontId];
                    var b = fon.Element(nm + "b"); var it = fon.Element(nm + "i"); var u = fon.Element(nm + "u");
                    // A b or i element means on unless its val is "0" or "false"; underline means
                    // on unless its val is "none". Size 11 (within 0.01), color #000000 and the
                    // family Calibri are left unset, so they do not make the format non-default.
                    f.Bold = b != null && A(b, "val") != "0" && A(b, "val") != "false";
                    f.Italic = it != null && A(it, "val") != "0" && A(it, "val") != "false";
                    f.Underline = u != null && A(u, "val") != "none";
                    var sz = fon.Element(nm + "sz");
                    double sv;
                    if (sz != null && double.TryParse(A(sz, "val"), NumberStyles.Float, Inv, out sv) && Math.Abs(sv - 11.0) > 0.01) f.FontSize = sv;
                    var col = ColorHex(fon.Element(nm + "color"));
                    if (col != null && col != "#000000") f.FontColor = col;
                    var nme = fon.Element(nm + "name");
                    if (nme != null && A(nme, "val") != null && A(nme, "val") != "Calibri") f.FontFamily = A(nme, "val");
                }
                // Fills 0 and 1 are skipped. Only a solid pattern fill yields a color, and that
                // color is taken from fgColor.
                if (fillId >= 2 && fillId < fills.Count)
                {
                    var pf = fills[fillId].Element(nm + "patternFill");
                    if (pf != null && A(pf, "patternType") == "solid") f.Fill = ColorHex(pf.Element(nm + "fgColor"));
                }
                // centerContinuous is read as Center; any other horizontal value keeps the default
                // alignment.
                var al = x.Element(nm + "alignment");
                if (al != null)
                {
                    string h = A(al, "horizontal");
                    if (h == "left") f.Align = HAlign.Left;
                    else if (h == "center" || h == "centerContinuous") f.Align = HAlign.Center;
                    else if (h == "right") f.Align = HAlign.Right;
                }
                result.Add(f.IsDefault ? null : f);
            }
            return result;
        }

        /// <summary>
        /// Reads the gridline flag, column widths, row heights and cells of one worksheet into s.
        /// Rows at 65536 or above and columns at 256 or above are dropped. Each remaining cell gets
        /// its format, then its raw input text through wb.SetInput.
        /// </summary>
        private static void ReadSheet(Workbook wb, Sheet s, XDocument doc, List<string> shared, List<CellFormat> xfs)
        {
            XNamespace nm = doc.Root.Name.Namespace;
            var sv = doc.Root.Element(nm + "sheetViews");
            if (sv != null)
            {
                var view = sv.Element(nm + "sheetView");
                if (view != null)
                {
                    if (A(view, "showGridLines") == "0" || A(view, "showGridLines") == "false") s.ShowGridlines = false;
                }
            }
            var cols = doc.Root.Element(nm + "cols");
            if (cols != null)
            {
                foreach (var c in cols.Elements(nm + "col"))
                {
                    int mn, mx; double w;
                    if (!int.TryParse(A(c, "min"), out mn) || !int.TryParse(A(c, "max"), out mx)) continue;
                    if (!double.TryParse(A(c, "width") ?? "", NumberStyles.Float, Inv, out w)) continue;
                    // Reverses Save's width conversion: 13.5714 gives round(100.0) = 100. A result
                    // within 1 of 72 is not stored; for example, 9.57 gives 71.99, which rounds to
                    // 72 and is skipped. Stored widths are at least 8.
                    double px = Math.Round(w * 7 + 5);
                    if (Math.Abs(px - 72) < 1) continue;
                    // The 1-based min and max become 0-based keys, and a wide range is clipped at
                    // column 256.
                    for (int i = mn; i <= Math.Min(mx, 256); i++) s.ColW[i - 1] = Math.Max(8, px);
                }
            }
            var sd = doc.Root.Element(nm + "sheetData");
            if (sd == null) return;

            // Shared formulas are kept by their si id. A master cell with text records the text
            // and its own position. A later cell with an empty f and the same si gets that text
            // shifted by its row and column offset, so the master must come before its dependents
            // in the document.
            var shFormulas = new Dictionary<string, SharedFormula>();

            int rowCursor = -1;
            foreach (var rowEl in sd.Elements(nm + "row"))
            {
                int rn;
                // A row without r follows the previous row; for example, r="3" followed by a row
                // with no r gives indexes 2 and 3.
                if (int.TryParse(A(rowEl, "r") ?? "", out rn)) rowCursor = rn - 1; else rowCursor++;
                int r = rowCursor;
                if (r < 0 || r >= 65536) continue;
                if (A(rowEl, "customHeight") == "1" || A(rowEl, "customHeight") == "true")
                {
                    double ht;
                    if (double.TryParse(A(rowEl, "ht") ?? "", NumberStyles.Float, Inv, out ht))
                        s.RowH[r] = Math.Max(4, Math.Round(ht / 0.75));
                }
                int colCursor = -1;
                foreach (var cell in rowEl.Elements(nm + "c"))
                {
                    int cr = r;
                    string rs = A(cell, "r");
                    int ccPos, rrPos;
                    // A cell reference supplies both the row and the column, and its row overrides
                    // the row element's. A cell without r takes the column after the previous cell
                    // in the same row.
                    if (rs != null && Addr.TryParse(rs, out rrPos, out ccPos)) { cr = rrPos; }
                    else ccPos = colCursor + 1;
                    colCursor = ccPos;
                    int c = ccPos;
                    if (c >= 256) continue;

                    int sidx = 0;
                    int.TryParse(A(cell, "s") ?? "0", out sidx);
                    // Each cell gets xfs[sidx].Clone() rather than the list entry itself.
                    // Out-of-range or default style indexes give null.
                    CellFormat fmt = (sidx >= 0 && sidx < xfs.Count && xfs[sidx] != null) ? xfs[sidx].Clone() : null;

                    string type = A(cell, "t") ?? "n";
                    var fEl = cell.Element(nm + "f");
                    var vEl = cell.Element(nm + "v");
                    string text = null;

                    if (fEl != null)
                    {
                        string ft = fEl.Value;
                        string si = A(fEl, "si");
                        if (A(fEl, "t") == "shared" && si != null)
                        {
                            // record or look up the shared formula
                            if (ft.Length > 0) { shFormulas[si] = new SharedFormula { Text = ft, Row = cr, Col = c }; }
                            else if (shFormulas.TryGetValue(si, out var sh))
                            {
                                // Example: a master at B2 and a dependent at B4 call Shift with
                                // offsets of 2 rows and 0 columns. The '=' added for the call is
                                // removed again afterwards.
                                var refToken = RefRewriter.Shift("=" + sh.Text, cr - sh.Row, c - sh.Col);
                                ft = refToken.Substring(1);
                            }
                        }
                        // The _xlfn. and _xlws. prefixes are removed everywhere in the text. An
                        // empty f, such as one with an unknown si, falls through to reading the
                        // value.
                        if (ft.Length > 0) text = "=" + ft.Replace("_xlfn.", "").Replace("_xlws.", "");
                    }
                    if (text == null)
                    {
                        string v = vEl != null ? vEl.Value : null;
                        // The cell type decides how v becomes text. Inline strings join their t
                        // elements, and shared indexes out of range give "". Booleans become TRUE
                        // or FALSE, errors keep their code, and numbers are normalized with "R"
                        // formatting; string values pass through TextRaw.
                        if (type == "inlineStr")
                        {
                            var isEl = cell.Element(nm + "is");
                            var sb = new StringBuilder();
                            if (isEl != null) foreach (var t in isEl.Descendants(nm + "t")) sb.Append(t.Value);
                            text = TextRaw(sb.ToString(), fmt);
                        }
                        else if (v == null) { text = ""; }
                        else if (type == "s")
                        {
                            int i; text = int.TryParse(v, out i) && i >= 0 && i < shared.Count ? TextRaw(shared[i], fmt) : "";
                        }
                        else if (type == "str") text = TextRaw(v, fmt);
                        else if (type == "b") text = (v == "1" || v == "true") ? "TRUE" : "FALSE";
                        else if (type == "e") text = v;
                        else
                        {
                            double num;
                            // A numeric-typed value that does not parse as a double is kept as
                            // text through TextRaw.
                            text = double.TryParse(v, NumberStyles.Float, Inv, out num) ? num.ToString("R", Inv) : TextRaw(v, fmt);
                        }
                    }

                    // Empty cells without a format are skipped. Empty cells that have a format are
                    // still created, so their formatting is kept.
                    if (text.Length == 0 && fmt == null) continue;
                    var cellObj = s.GetOrCreate(cr, c);
                    cellObj.FormatParser = fmt;
                    wb.SetInput(s, cr, c, text, false);
                }
            }
        }

        /// <summary>Keep literal text as text: prefix it with ' when it starts with = or ', or when
        /// it would otherwise be read as a number or other value. Cells with text formatting
        /// keep it unchanged.</summary>
        private static string TextRaw(string text, CellFormat fmt)
        {
            // Examples: "=x" becomes "'=x" and "'x" becomes "''x". Text is also prefixed whenever
            // Formatter.ParseInput yields a non-string value for it. Cells with Text number format
            // skip all of this.
            if (fmt != null && fmt.Num == NumberFormat.Text) return text;
            if (text.Length == 0) return "";
            if (text[0] == '=' || text[0] == '\'') return "'" + text;
            NumberFormat ignore; int d;
            var probe = Formatter.ParseInput(text, out ignore, out d);
            if (!(probe is string)) return "'" + text;
            return text;
        }

        /// <summary>
        /// Holds a master formula's text without the '=' and the row and column of the cell that
        /// defined it; dependent cells measure their offsets from this position.
        /// </summary>
        private class SharedFormula { public string Text; public int Row, Col; }
    }
}
