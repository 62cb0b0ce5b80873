/*
 * Holds the spreadsheet's in-memory model and its core operations. Addr converts between A1-style
 * text and zero-based row/column indices, and CellRange is a normalized rectangle built from them.
 * A Workbook owns Sheets, and each Sheet keeps only the cells that exist, in a dictionary keyed by
 * a packed row/column long. Workbook.SetInput turns typed text into a cell's value or parsed
 * formula. Recalc bumps a generation counter so that GetValue re-evaluates formulas lazily and
 * caches each result once per generation. Row and column inserts and deletes re-key the cells and
 * then rewrite the text of every formula and chart range that refers to the edited sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dratazo.Sheets
{
    public static class Addr
    {
        /// <summary>
        /// Rows fit in the 16 high bits of a Sheet key's low word, and columns fit well inside the
        /// 16-bit column field.
        /// </summary>
        public const int MaxRows = 65536;
        public const int MaxCols = 256;

        // column letters: 0 -> A
        public static string ColName(int c)
        {
            // Bijective base-26 conversion. For c = 27, n = 28 gives 'B', then n = 1 gives 'A', so
            // the result is "AB".
            string s = "";
            for (int n = c + 1; n > 0; n = (n - 1) / 26)
            {
                int r = (n - 1) % 26;
                s = (char)('A' + r) + s;
            }
            return s;
        }

        /// <summary>
        /// Inverse of ColName, case-insensitive. "AB" gives 1*26+2 = 28, which returns 27. Empty
        /// text, more than three letters or any non-letter returns -1, so the largest result is
        /// "ZZZ" = 18277, and TryParse then limits that to MaxCols.
        /// </summary>
        public static int ColIndex(string letters)
        {
            if (string.IsNullOrEmpty(letters) || letters.Length > 3) return -1;
            int n = 0;
            foreach (char ch in letters)
            {
                char u = char.ToUpperInvariant(ch);
                if (u < 'A' || u > 'Z') return -1;
                n = n * 26 + (u - 'A' + 1);
            }
            return n - 1;
        }

        public static string Name(int r, int c) => ColName(c) + (r + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts text like "B3" or "$B$3", with dollar signs dropped and surrounding whitespace
        /// trimmed, and returns zero-based indices. "$B$3" gives r = 2 and c = 1. On failure both
        /// outputs stay -1.
        /// </summary>
        public static bool TryParse(string s, out int r, out int c)
        {
            r = c = -1;
            if (s == null) return false;
            s = s.Trim().Replace("$", "");
            int i = 0;
            while (i < s.Length && ((s[i] >= 'A' && s[i] <= 'Z') || (s[i] >= 'a' && s[i] <= 'z'))) i++;
            // The text needs at least one letter followed by at least one more character, so "A"
            // and "12" are both rejected.
            if (i == 0 || i == s.Length) return false;
            int col = ColIndex(s.Substring(0, i));
            if (col < 0) return false;
            // NumberStyles.None allows digits only, so no sign, no inner spaces and no separators;
            // "A-1" and "A 1" fail here.
            if (!int.TryParse(s.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out int row)) return false;
            if (row < 1 || row > MaxRows || col >= MaxCols) return false;
            r = row - 1;
            c = col;
            return true;
        }

        /// <summary>
        /// A single address becomes a one-cell range. "C5:A1" is accepted and normalized by
        /// CellRange to A1:C5, and text with two or more colons is rejected.
        /// </summary>
        public static bool TryParseRange(string s, out CellRange rg)
        {
            rg = default;
            if (s == null) return false;
            string[] parts = s.Split(':');
            if (parts.Length == 1)
            {
                if (!TryParse(parts[0], out int r1, out int c1)) return false;
                rg = new CellRange(r1, c1, r1, c1);
                return true;
            }
            if (parts.Length != 2) return false;
            if (!TryParse(parts[0], out int a, out int b) || !TryParse(parts[1], out int c, out int d)) return false;
            rg = new CellRange(a, b, c, d);
            return true;
        }
    }

    /// <summary>
    /// A rectangle with inclusive bounds. The constructor keeps Row1 &lt;= Row2 and Col1 &lt;= Col2
    /// whatever order the corners arrive in, while default(CellRange) is the single cell A1.
    /// </summary>
    public struct CellRange
    {
        public int Row1, Col1, Row2, Col2;
        public CellRange(int r1, int c1, int r2, int c2)
        {
            Row1 = Math.Min(r1, r2); Row2 = Math.Max(r1, r2);
            Col1 = Math.Min(c1, c2); Col2 = Math.Max(c1, c2);
        }
        public int Rows => Row2 - Row1 + 1;
        public int Cols => Col2 - Col1 + 1;
        /// <summary>
        /// Computed as a long so that a range covering the whole grid, 65536 × 256, cannot overflow
        /// the multiplication.
        /// </summary>
        public long Area => (long)Rows * Cols;
        public bool IsSingle => Row1 == Row2 && Col1 == Col2;
        public bool Contains(int r, int c) => r >= Row1 && r <= Row2 && c >= Col1 && c <= Col2;
        public override string ToString() => IsSingle ? Addr.Name(Row1, Col1) : Addr.Name(Row1, Col1) + ":" + Addr.Name(Row2, Col2);
    }

    /// <summary>
    /// A fixed set of error singletons with a private constructor, so code can compare errors by
    /// reference. FromCode maps text back case-insensitively and returns null for an unknown code.
    /// </summary>
    public sealed class ErrorValue
    {
        public readonly string Code;
        private ErrorValue(string code) { Code = code; }
        public static readonly ErrorValue Div0 = new ErrorValue("#DIV/0!");
        public static readonly ErrorValue Value = new ErrorValue("#VALUE!");
        public static readonly ErrorValue Ref = new ErrorValue("#REF!");
        public static readonly ErrorValue Name = new ErrorValue("#NAME?");
        public static readonly ErrorValue NA = new ErrorValue("#N/A");
        public static readonly ErrorValue Num = new ErrorValue("#NUM!");
        public static readonly ErrorValue Null = new ErrorValue("#NULL!");
        public static readonly ErrorValue Circ = new ErrorValue("#CIRC!");
        public static readonly ErrorValue Error = new ErrorValue("#ERROR!");
        public static readonly ErrorValue[] All = { Div0, Value, Ref, Name, NA, Num, Null, Circ, Error };
        public static ErrorValue FromCode(string code)
        {
            foreach (var e in All) if (string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }
        public override string ToString() => Code;
    }

    public class CellFormat
    {
        public bool Bold, Italic, Underline;
        public double FontSize;        // 0 = default
        public string FontFamily;      // null = default
        public string FontColor;
        public string Fill;
        public HAlign Align;
        public NumberFormat Num;
        public int Decimals = -1;      // -1 = default for format

        /// <summary>
        /// MemberwiseClone is enough because every field is a value type or an immutable string.
        /// </summary>
        public CellFormat Clone() => (CellFormat)MemberwiseClone();
        public bool IsDefault =>
            !Bold && !Italic && !Underline && FontSize == 0 && FontFamily == null && FontColor == null && Fill == null
            && Align == HAlign.General && Num == NumberFormat.General && Decimals < 0;

        /// <summary>
        /// Builds a string that is identical for formats with equal fields, so it can be used to
        /// group or dedupe formats.
        /// </summary>
        public string Key() => (Bold ? "b" : "") + (Italic ? "i" : "") + (Underline ? "u" : "")
            + "|" + FontSize.ToString(CultureInfo.InvariantCulture) + "|" + FontFamily + "|" + FontColor + "|" + Fill
            + "|" + (int)Align + "|" + (int)Num + "|" + Decimals;

        public double SizeOrDefault => FontSize > 0 ? FontSize : 11;
    }

    /// <summary>
    /// Value is what a non-formula cell holds. For formula cells, Cached is valid only while Gen
    /// equals the Workbook's Gen.
    /// </summary>
    public class Cell
    {
        public string Raw = "";
        public object Value;                 // number | string | bool | ErrorValue; null = blank
        public Node Formula;                 // parse tree if Raw starts with '='
        /// <summary>
        /// Holds the cell's format, and null means default formatting. EnsureFmt creates it on
        /// first write.
        /// </summary>
        public CellFormat FormatParser;
        public int Gen = -1;                 // recalc generation
        public object Cached;                // formula result cache
        public bool Busy;                    // cycle guard
        public bool HasContent => Raw.Length > 0;
        public bool IsFormula => Raw.Length > 1 && Raw[0] == '=';
        public CellFormat EnsureFmt() => FormatParser ?? (FormatParser = new CellFormat());
        /// <summary>
        /// The clone shares the parsed Formula tree and copies the format. Gen, Cached and Busy
        /// start fresh, so the copy re-evaluates on first read.
        /// </summary>
        public Cell Clone() => new Cell { Raw = Raw, Value = Value, Formula = Formula, FormatParser = FormatParser?.Clone() };
    }

    public class ChartModel
    {
        /// <summary>
        /// Range is stored as A1-style text, and Workbook's row/column edits rewrite it the same
        /// way they rewrite formulas.
        /// </summary>
        public string Type = "Column";
        public string Range = "A1";
        public string Title = "";
        public double Left = 40, Top = 40, Width = 440, Height = 270;
        public ChartModel Clone() => (ChartModel)MemberwiseClone();
    }

    public class Sheet
    {
        public const double DefaultColW = 72;
        public const double DefaultRowH = 20;

        public string Name;
        // keyed by (Row << 16) | Col
        public Dictionary<long, Cell> Cells = new Dictionary<long, Cell>();
        public Dictionary<int, double> ColW = new Dictionary<int, double>();
        public Dictionary<int, double> RowH = new Dictionary<int, double>();
        public List<ChartModel> Charts = new List<ChartModel>();
        public bool ShowGridlines = true;

        /// <summary>
        /// Any code that changes a cell's Raw in place must call Touch, otherwise MaxRow and MaxCol
        /// keep returning stale cached values.
        /// </summary>
        private int _version;                // bumps on any structural / content change
        private int _extentVersion = -1;
        private int _maxRow = -1, _maxCol = -1;

        public Sheet(string name) { Name = name; }

        /// <summary>
        /// Puts the row in the bits above 16 and the column in the low 16. Sorting keys therefore
        /// gives row-major order: A2 (row 1, col 0) sorts after Z1 (row 0, col 25).
        /// </summary>
        public static long Key(int r, int c) => ((long)r << 16) | (uint)c;
        public static int KeyRow(long k) => (int)(k >> 16);
        public static int KeyCol(long k) => (int)(k & 0xFFFF);

        public void Touch() => _version++;

        public Cell Get(int r, int c) => Cells.TryGetValue(Key(r, c), out var cell) ? cell : null;

        public Cell GetOrCreate(int r, int c)
        {
            long k = Key(r, c);
            // Only a newly added cell bumps the version, while an existing cell is returned
            // unchanged.
            if (!Cells.TryGetValue(k, out var cell)) { cell = new Cell(); Cells[k] = cell; _version++; }
            return cell;
        }

        public void Remove(int r, int c)
        {
            if (Cells.Remove(Key(r, c))) _version++;
        }

        public void Put(int r, int c, Cell cell)
        {
            if (cell == null) { Remove(r, c); return; }
            Cells[Key(r, c)] = cell; _version++;
        }

        /// <summary>
        /// Rescans only when the version has moved since the last scan. Cells that carry formatting
        /// but have empty Raw are left out, and an empty sheet yields -1/-1.
        /// </summary>
        private void UpdateExtent()
        {
            if (_extentVersion == _version) return;
            int mr = -1, mc = -1;
            foreach (var kv in Cells)
            {
                if (kv.Value.HasContent)
                {
                    int r = KeyRow(kv.Key), c = KeyCol(kv.Key);
                    if (r > mr) mr = r;
                    if (c > mc) mc = c;
                }
            }
            _maxRow = mr; _maxCol = mc; _extentVersion = _version;
        }
        public int MaxRow { get { UpdateExtent(); return _maxRow; } }
        public int MaxCol { get { UpdateExtent(); return _maxCol; } }

        public double ColWidth(int c) => ColW.TryGetValue(c, out var w) ? w : DefaultColW;
        public double RowHeight(int r) => RowH.TryGetValue(r, out var h) ? h : DefaultRowH;

        /// <summary>
        /// Starts from default widths and adds the difference for each custom width to the left.
        /// With ColW {1: 100}, ColLeft(3) = 3*72 + (100-72) = 244.
        /// </summary>
        public double ColLeft(int c)
        {
            double x = c * DefaultColW;
            foreach (var kv in ColW) if (kv.Key < c) x += kv.Value - DefaultColW;
            return x;
        }
        /// <summary>
        /// Same scheme as ColLeft, using RowH and DefaultRowH.
        /// </summary>
        public double RowTop(int r)
        {
            double y = r * DefaultRowH;
            foreach (var kv in RowH) if (kv.Key < r) y += kv.Value - DefaultRowH;
            return y;
        }

        public bool IsBlank(int r, int c)
        {
            var cell = Get(r, c);
            return cell == null || !cell.HasContent;
        }

        /// <summary>
        /// Cells, formats and charts are copied. Formula trees inside the cells are shared, as
        /// Cell.Clone does.
        /// </summary>
        public Sheet CloneDeep(string name)
        {
            var s = new Sheet(name);
            foreach (var kv in Cells) s.Cells[kv.Key] = kv.Value.Clone();
            foreach (var kv in ColW) s.ColW[kv.Key] = kv.Value;
            foreach (var kv in RowH) s.RowH[kv.Key] = kv.Value;
            foreach (var c in Charts) s.Charts.Add(c.Clone());
            s.ShowGridlines = ShowGridlines;
            return s;
        }

        // cells present within the given range, in row-major order
        public List<KeyValuePair<long, Cell>> CellsIn(CellRange rg)
        {
            var result = new List<KeyValuePair<long, Cell>>();
            long area = rg.Area;
            // Picks the cheaper walk. It probes every address when the range is no more than twice
            // the cell count, and otherwise filters all cells. With 10 cells, A1:Z1000 (26000
            // addresses) takes the filter path.
            if (area <= Cells.Count * 2L)
            {
                for (int r = rg.Row1; r <= rg.Row2; r++)
                    for (int c = rg.Col1; c <= rg.Col2; c++)
                        if (Cells.TryGetValue(Key(r, c), out var cell))
                            result.Add(new KeyValuePair<long, Cell>(Key(r, c), cell));
            }
            else
            {
                foreach (var kv in Cells)
                {
                    if (rg.Contains(KeyRow(kv.Key), KeyCol(kv.Key))) result.Add(kv);
                }
                // The dictionary has no order, so sorting by key restores the row-major order that
                // the probe path produces naturally.
                result.Sort((a, b) => a.Key.CompareTo(b.Key));
            }
            return result;
        }
    }

    public class Workbook
    {
        public List<Sheet> Sheets = new List<Sheet>();
        /// <summary>
        /// Current clamps this index into range, so an Active past the end selects the last sheet.
        /// </summary>
        public int Active;
        /// <summary>
        /// Starts at 1 while new cells start at Gen -1, so no cell counts as evaluated before its
        /// first read.
        /// </summary>
        public int Gen = 1;

        /// <summary>
        /// Bounds how deeply GetValue can recurse through chains of references before it reports
        /// #CIRC!.
        /// </summary>
        public const int MaxDepth = 60000;

        public Sheet Current => Sheets[Math.Max(0, Math.Min(Active, Sheets.Count - 1))];

        public static Workbook Blank()
        {
            var wb = new Workbook();
            wb.Sheets.Add(new Sheet("Sheet1"));
            return wb;
        }

        public Sheet FindSheet(string name)
        {
            foreach (var s in Sheets) if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Appends the first free number, with names compared case-insensitively. "Sheet" gives
        /// "Sheet1", or "Sheet2" when a sheet named "Sheet1" already exists.
        /// </summary>
        public string UniqueSheetName(string baseName)
        {
            int n = 1;
            while (FindSheet(baseName + n) != null) n++;
            return baseName + n;
        }

        // ---------- recalc ----------
        public object GetValue(Sheet s, int r, int c, int depth)
        {
            var cell = s.Get(r, c);
            if (cell == null) return null;
            if (cell.Formula == null) return cell.Value;
            // The result is already computed in this generation, so it is reused.
            if (cell.Gen == Gen) return cell.Cached;
            // Busy is set while this cell's own formula is being evaluated, so reaching it again
            // means a reference cycle. Excessive depth is reported the same way.
            if (cell.Busy || depth > MaxDepth) return ErrorValue.Circ;
            cell.Busy = true;
            object v;
            // Exceptions thrown during evaluation become #VALUE!, and finally clears Busy even
            // then, so the cell is not left looking circular.
            try { v = Coerce.Scalar(cell.Formula.Eval(new Ctx(this, s, depth + 1))); }
            catch (Exception) { v = ErrorValue.Value; }
            finally { cell.Busy = false; }
            // A formula that evaluates to blank is stored as 0.
            if (v == null) v = 0.0;
            cell.Cached = v; cell.Gen = Gen;
            return v;
        }

        public object GetValue(Sheet s, int r, int c) => GetValue(s, r, c, 0);

        // Touches every formula cell once, on a large-stack worker thread.
        public void Recalc()
        {
            Gen++;
            bool any = false;
            foreach (var s in Sheets)
                foreach (var cell in s.Cells.Values)
                    if (cell.Formula != null) { any = true; break; }
            if (!any) return;
            // Evaluation recurses through reference chains up to MaxDepth, which is why it runs on
            // a thread with a 256 MB stack. Join then makes Recalc synchronous for the caller.
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    foreach (var s in Sheets)
                    {
                        var keys = new List<long>();
                        foreach (var kv in s.Cells) if (kv.Value.Formula != null) keys.Add(kv.Key);
                        // Sorting the keys evaluates the formulas of each sheet in row-major
                        // order, and the sheets in list order.
                        keys.Sort();
                        foreach (var k in keys) GetValue(s, Sheet.KeyRow(k), Sheet.KeyCol(k), 0);
                    }
                }
                catch { }
            }, 256 * 1024 * 1024);
            t.Start();
            t.Join();
        }

        // ---------- input ----------
        public void SetInput(Sheet s, int r, int c, string raw, bool autoFormat)
        {
            if (raw == null) raw = "";
            var cell = s.Get(r, c);
            if (raw.Length == 0)
            {
                if (cell != null)
                {
                    if (cell.FormatParser == null || cell.FormatParser.IsDefault) s.Remove(r, c);
                    else { cell.Raw = ""; cell.Value = null; cell.Formula = null; cell.Gen = -1; s.Touch(); }
                }
                return;
            }
            if (cell == null) cell = s.GetOrCreate(r, c);
            s.Touch();
            cell.Raw = raw;
            cell.Formula = null; cell.Value = null; cell.Gen = -1;

            // A cell formatted as Text keeps whatever was typed, including a leading '=', as plain
            // string content.
            bool textFmt = cell.FormatParser != null && cell.FormatParser.Num == NumberFormat.Text;
            // A lone "=" is not treated as a formula and falls through to ParseInput.
            if (!textFmt && raw.Length > 1 && raw[0] == '=')
            {
                string body = raw.Substring(1);
                try
                {
                    cell.Formula = Parser.Parse(body);
                    // Raw is replaced by the normalized form only after a successful parse. On a
                    // FormulaException the typed text is kept and the value becomes #ERROR!.
                    cell.Raw = "=" + RefRewriter.Normalize(body);
                }
                catch (FormulaException)
                {
                    cell.Value = ErrorValue.Error;
                }
                // Formulas starting with TODAY, NOW or DATE get Date format, but only when the
                // cell has no explicit non-General format.
                if (autoFormat && cell.Formula != null && (cell.FormatParser == null || cell.FormatParser.Num == NumberFormat.General))
                {
                    string up = cell.Raw.ToUpperInvariant();
                    if (up.StartsWith("=TODAY(") || up.StartsWith("=NOW(") || up.StartsWith("=DATE("))
                        cell.EnsureFmt().Num = NumberFormat.Date;
                }
            }
            else if (textFmt)
            {
                cell.Value = raw;
            }
            else
            {
                // ParseInput also guesses a number format and decimal count. These are applied
                // only when autoFormat is set and the cell's format is still General.
                cell.Value = Formatter.ParseInput(raw, out NumberFormat guessed, out int decs);
                if (autoFormat && guessed != NumberFormat.General)
                {
                    if (cell.FormatParser == null || cell.FormatParser.Num == NumberFormat.General)
                    {
                        var f = cell.EnsureFmt();
                        f.Num = guessed;
                        f.Decimals = decs;
                    }
                }
            }
        }

        public void SetInput(Sheet s, int r, int c, string raw) => SetInput(s, r, c, raw, true);

        /// <summary>
        /// Resetting Gen forces re-evaluation on the next read. Non-formula cells keep their Value,
        /// and a formula that fails to parse becomes #ERROR!.
        /// </summary>
        public void Reparse(Cell cell)
        {
            cell.Gen = -1;
            if (!cell.IsFormula) return;
            cell.Formula = null; cell.Value = null;
            try { cell.Formula = Parser.Parse(cell.Raw.Substring(1)); }
            catch (FormulaException) { cell.Value = ErrorValue.Error; }
        }

        // ---------- structural edits ----------
        public void RewriteAll(Func<Sheet, string, string> rewrite)
        {
            foreach (var s in Sheets)
                foreach (var cell in s.Cells.Values)
                    if (cell.IsFormula && !(cell.Formula == null && cell.FormatParser != null && cell.FormatParser.Num == NumberFormat.Text))
                    {
                        string ns = rewrite(s, cell.Raw);
                        if (ns != cell.Raw) { cell.Raw = ns; Reparse(cell); }
                    }
        }

        /// <summary>
        /// Cells at or below row `at` move down n rows, and cells pushed past MaxRows are dropped.
        /// The dictionary is rebuilt because the keys themselves change.
        /// </summary>
        public void InsertRows(Sheet s, int at, int n)
        {
            var d = new Dictionary<long, Cell>();
            foreach (var kv in s.Cells)
            {
                int r = Sheet.KeyRow(kv.Key), c = Sheet.KeyCol(kv.Key);
                if (r >= at) r += n;
                if (r < Addr.MaxRows) d[Sheet.Key(r, c)] = kv.Value;
            }
            s.Cells = d;
            s.RowH = ShiftDict(s.RowH, at, n, Addr.MaxRows);
            s.Touch();
            string owner = s.Name;
            // owner is captured by value, so every formula in the workbook is rewritten relative
            // to the sheet that was edited, not to the sheet holding the formula.
            RewriteAll((o, raw) => RefRewriter.InsertRows(raw, o.Name, owner, at, n));
            // The "=" prefix lets the formula rewriter handle the chart range, and it is stripped
            // again afterwards. Charts whose range turned into #REF! are removed.
            foreach (var ch in s.Charts) ch.Range = RefRewriter.InsertRows("=" + ch.Range, owner, owner, at, n).Substring(1);
            s.Charts.RemoveAll(m => m.Range.Contains("#REF!"));
        }

        /// <summary>
        /// Rows at, at+1, …, at+n-1 are dropped and later rows move up. With at = 2 and n = 3, rows
        /// 2 to 4 vanish and row 5 becomes row 2.
        /// </summary>
        public void DeleteRows(Sheet s, int at, int n)
        {
            var d = new Dictionary<long, Cell>();
            foreach (var kv in s.Cells)
            {
                int r = Sheet.KeyRow(kv.Key), c = Sheet.KeyCol(kv.Key);
                if (r >= at && r < at + n) continue;
                if (r >= at + n) r -= n;
                d[Sheet.Key(r, c)] = kv.Value;
            }
            s.Cells = d;
            s.RowH = ShiftDict(s.RowH, at, -n, Addr.MaxRows);
            s.Touch();
            string owner = s.Name;
            RewriteAll((o, raw) => RefRewriter.DeleteRows(raw, o.Name, owner, at, n));
            foreach (var ch in s.Charts) ch.Range = RefRewriter.DeleteRows("=" + ch.Range, owner, owner, at, n).Substring(1);
            s.Charts.RemoveAll(m => m.Range.Contains("#REF!"));
        }

        /// <summary>
        /// Column counterpart of InsertRows, with MaxCols as the limit and ColW as the shifted
        /// widths.
        /// </summary>
        public void InsertCols(Sheet s, int at, int n)
        {
            var d = new Dictionary<long, Cell>();
            foreach (var kv in s.Cells)
            {
                int r = Sheet.KeyRow(kv.Key), c = Sheet.KeyCol(kv.Key);
                if (c >= at) c += n;
                if (c < Addr.MaxCols) d[Sheet.Key(r, c)] = kv.Value;
            }
            s.Cells = d;
            s.ColW = ShiftDict(s.ColW, at, n, Addr.MaxCols);
            s.Touch();
            string owner = s.Name;
            RewriteAll((o, raw) => RefRewriter.InsertCols(raw, o.Name, owner, at, n));
            foreach (var ch in s.Charts) ch.Range = RefRewriter.InsertCols("=" + ch.Range, owner, owner, at, n).Substring(1);
            s.Charts.RemoveAll(m => m.Range.Contains("#REF!"));
        }

        /// <summary>
        /// Column counterpart of DeleteRows.
        /// </summary>
        public void DeleteCols(Sheet s, int at, int n)
        {
            var d = new Dictionary<long, Cell>();
            foreach (var kv in s.Cells)
            {
                int r = Sheet.KeyRow(kv.Key), c = Sheet.KeyCol(kv.Key);
                if (c >= at && c < at + n) continue;
                if (c >= at + n) c -= n;
                d[Sheet.Key(r, c)] = kv.Value;
            }
            s.Cells = d;
            s.ColW = ShiftDict(s.ColW, at, -n, Addr.MaxCols);
            s.Touch();
            string owner = s.Name;
            RewriteAll((o, raw) => RefRewriter.DeleteCols(raw, o.Name, owner, at, n));
            foreach (var ch in s.Charts) ch.Range = RefRewriter.DeleteCols("=" + ch.Range, owner, owner, at, n).Substring(1);
            s.Charts.RemoveAll(m => m.Range.Contains("#REF!"));
        }

        /// <summary>
        /// Re-keys a width or height map. When n &lt; 0, keys in [at, at-n) are deleted. With at =
        /// 2 and n = -3, keys 2 to 4 go and 7 becomes 4. Keys that move outside [0, max) are
        /// dropped.
        /// </summary>
        private static Dictionary<int, double> ShiftDict(Dictionary<int, double> d, int at, int n, int max)
        {
            var r = new Dictionary<int, double>();
            foreach (var kv in d)
            {
                int i = kv.Key;
                if (n < 0 && i >= at && i < at - n) continue;
                if (i >= at) i += n;
                if (i >= 0 && i < max) r[i] = kv.Value;
            }
            return r;
        }

        public void RenameSheet(Sheet s, string newName)
        {
            string old = s.Name;
            // Formulas are rewritten before the sheet's name changes, so the rewriter can still
            // match references to the old name.
            RewriteAll((o, raw) => RefRewriter.RenameSheet(raw, old, newName));
            s.Name = newName;
        }

        /// <summary>
        /// The Workbook copy starts again at Gen 1 with uncached cells, so formulas re-evaluate on
        /// first read.
        /// </summary>
        public Workbook CloneDeep()
        {
            var wb = new Workbook();
            foreach (var s in Sheets) wb.Sheets.Add(s.CloneDeep(s.Name));
            wb.Active = Active;
            return wb;
        }
    }
}
