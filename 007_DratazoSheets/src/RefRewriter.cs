/*
 * Rewrites the cell references inside formula text while copying all other text, such as spacing,
 * strings and operators, through as written. Rewrite is the core: it lexes the body and hands each
 * reference or A1:B2 pair to a RangeMap callback, which may edit the RefInfo copies in place. It
 * then re-emits them, or writes #REF! when the callback returns false. Shift, InsertRows/Cols,
 * DeleteRows/Cols and RenameSheet each wrap a raw value starting with '=' in such a callback,
 * strip the '=' and put it back; other raw values come back unchanged. Rows and columns are
 * zero-based, on a grid of 65536 rows by 256 columns.
 */
using System;
using System.Globalization;
using System.Text;

namespace Dratazo.Sheets
{
    public class RefInfo
    {
        public string Sheet;     // null = same sheet
        public int Row, Col;
        public bool AbsRow, AbsCol, WholeCol;
    }

    public static class RefRewriter
    {
        /// <summary>
        /// Copies the token's reference fields so a callback edits the copy while the token still
        /// holds the original sheet text.
        /// </summary>
        static RefInfo Info(Token t)
        {
            return new RefInfo
            {
                Sheet = t.Sheet,
                Row = t.Row,
                Col = t.Col,
                AbsRow = t.AbsRow,
                AbsCol = t.AbsCol,
                WholeCol = t.WholeCol,
            };
        }

        // Writes a sheet name as a formula qualifier, quoting it where needed.
        public static string QuoteSheet(string name)
        {
            // A name is simple if it starts with a letter or underscore and holds only letters,
            // digits, '_' and '.'. An empty name is never simple.
            bool simple = name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_');
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.') { simple = false; break; }
            // A sheet that looks like a cell reference has to be quoted too.
            var probe = new Token();
            if (simple && (Lexer.ParseCellRef(name, probe)
                || string.Equals(name, "TRUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "FALSE", StringComparison.OrdinalIgnoreCase)))
                simple = false;
            // The quoted form doubles embedded apostrophes: a sheet named Q3's plan becomes 'Q3''s
            // plan'!, while Data2 stays Data2!.
            return simple ? name + "!" : "'" + name.Replace("'", "''") + "'!";
        }

        // Re-emits a reference's cell part, keeping the user's absolute markers.
        static string Emit(RefInfo r)
        {
            // Rows are stored zero-based, so Row 4 prints as 5. A whole-column ref prints only its
            // column part.
            string s = (r.AbsCol ? "$" : "") + Addr.ColName(r.Col);
            if (!r.WholeCol)
                s += (r.AbsRow ? "$" : "") + (r.Row + 1).ToString(CultureInfo.InvariantCulture);
            return s;
        }

        // Walks every reference token in the formula body in order and lets a
        // callback decide what to replace it with. Everything else (strings,
        // operators) is copied through unchanged.
        //
        // The callback may change the references in place; returning false
        // turns the reference into #REF!.
        public static string Rewrite(string body, RangeMap map, bool upperIdents)
        {
            var toks = Lexer.Lex(body);
            var sb = new StringBuilder();
            // last marks the end of the text already copied. The gap before each rewritten token
            // is copied verbatim, which keeps spacing and string literals intact.
            int last = 0;
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.Kind == TokenKind.Ident || t.Kind == TokenKind.Bool)
                {
                    // Upper-cases identifiers and booleans.
                    if (upperIdents)
                    {
                        sb.Append(body, last, t.Start - last);
                        sb.Append(body.Substring(t.Start, t.End - t.Start).ToUpperInvariant());
                        last = t.End;
                    }
                    // With upperIdents false nothing is appended here; the identifier is copied
                    // later along with the surrounding text.
                    continue;
                }
                if (t.Kind != TokenKind.Ref) continue;

                // Gather a range LHS:RHS as one unit.
                Token second = null;
                int end = i;
                // A ref, a colon and a ref are handled as one unit, so the callback sees both ends
                // together and a rejected range becomes a single #REF!.
                if (i + 2 < toks.Count && toks[i + 1].Kind == TokenKind.Colon && toks[i + 2].Kind == TokenKind.Ref)
                {
                    second = toks[i + 2];
                    end = i + 2;
                }

                var info = Info(t);
                var info2 = second == null ? null : Info(second);
                // A second ref in the same sheet inherits the qualifier.
                if (info2 != null && info2.Sheet == null) info2.Sheet = info.Sheet;
                string oldSheet = info.Sheet;
                // With no map, every reference is kept and only re-emitted, which is what
                // Normalize relies on.
                bool keep = map == null || map(info, info2);

                sb.Append(body, last, t.Start - last);
                if (!keep)
                    sb.Append("#REF!");
                else
                {
                    // When the callback changed the sheet, as RenameSheet does, the new name goes
                    // through QuoteSheet.
                    if (info.Sheet != null)
                        // Keep a user-written 'Sheet 2'!$A$1's exact text.
                        sb.Append(info.Sheet == oldSheet && t.SheetText != null
                            ? t.SheetText : QuoteSheet(info.Sheet));
                    sb.Append(Emit(info));
                    if (info2 != null) { sb.Append(':'); sb.Append(Emit(info2)); }
                }
                // Moving i to end skips the colon and the second ref so they are not processed
                // again.
                last = toks[end].End;
                i = end;
            }
            sb.Append(body, last, body.Length - last);
            return sb.ToString();
        }

        // Upper-cases identifiers; references are re-emitted unchanged.
        public static string Normalize(string body)
        {
            return Rewrite(body, null, true);
        }

        static bool IsFormula(string raw)
        {
            // A formula needs '=' plus at least one more character; a lone "=" or plain text is
            // treated as a value and returned unchanged.
            return raw != null && raw.Length > 1 && raw[0] == '=';
        }

        // Moves relative references by (dr,dc) rows/cols; absolute ones stay.
        // Off-grid results become #REF!.
        public static string Shift(string raw, int dr, int dc)
        {
            // A zero offset returns the text untouched, without lexing it.
            if (!IsFormula(raw) || (dr == 0 && dc == 0)) return raw;
            var body = raw.Substring(1);
            var map = new RangeMap(delegate(RefInfo r, RefInfo r2)
            {
                foreach (var x in new[] { r, r2 })
                {
                    if (x == null) continue;
                    // Whole-column refs carry no row and so never move vertically. For example,
                    // =A1+$B$2 shifted by (1,1) becomes =B2+$B$2. Shifting A1 by (-1,0) gives row
                    // -1, which InBounds rejects, so it becomes #REF!.
                    if (!x.AbsRow && !x.WholeCol) x.Row += dr;
                    if (!x.AbsCol) x.Col += dc;
                    if (!InBounds(x)) return false;
                }
                return true;
            });
            return "=" + Rewrite(body, map, false);
        }

        static bool InBounds(RefInfo x)
        {
            // Columns 0 to 255 and rows 0 to 65535; the row is ignored for a whole-column ref.
            return x.Col >= 0 && x.Col < 256
                && (x.WholeCol || (x.Row >= 0 && x.Row < 65536));
        }

        // An unqualified ref belongs to the owning sheet.
        static bool Targets(RefInfo r, string owner, string target)
        {
            // Unqualified refs count as the owner's sheet, and sheet names match without regard to
            // case.
            string s = r.Sheet ?? owner;
            return string.Equals(s, target, StringComparison.OrdinalIgnoreCase);
        }

        public static string InsertRows(string raw, string owner, string target, int at, int n)
        {
            if (!IsFormula(raw)) return raw;
            return "=" + Rewrite(raw.Substring(1), delegate(RefInfo r, RefInfo r2)
            {
                // Refs to other sheets and whole-column refs are left as they are. With at=3, n=2,
                // A5 (row 4) moves to row 6 and prints as A7, while A3 (row 2) stays.
                if (!Targets(r, owner, target) || r.WholeCol) return true;
                if (r.Row >= at) r.Row += n;
                if (r2 != null && r2.Row >= at) r2.Row += n;
                // A ref pushed past row 65535 becomes #REF!.
                return r.Row < 65536 && (r2 == null || r2.Row < 65536);
            }, false);
        }

        public static string InsertCols(string raw, string owner, string target, int at, int n)
        {
            if (!IsFormula(raw)) return raw;
            return "=" + Rewrite(raw.Substring(1), delegate(RefInfo r, RefInfo r2)
            {
                if (!Targets(r, owner, target)) return true;
                // Each end of a range moves on its own, and absolute markers do not stop the move.
                // A range spanning the insertion point grows: B1:D1 with at=2, n=1 becomes B1:E1.
                if (r.Col >= at) r.Col += n;
                if (r2 != null && r2.Col >= at) r2.Col += n;
                return r.Col < 256 && (r2 == null || r2.Col < 256);
            }, false);
        }

        // Deleting absorbs: a range loses deleted rows but stays a range; a
        // ref inside the deleted band becomes #REF!.
        public static string DeleteRows(string raw, string owner, string target, int at, int n)
        {
            if (!IsFormula(raw)) return raw;
            return "=" + Rewrite(raw.Substring(1), delegate(RefInfo r, RefInfo r2)
            {
                if (!Targets(r, owner, target) || r.WholeCol) return true;
                if (r2 == null)
                {
                    // A single ref inside the deleted band [at, at+n) becomes #REF!; one below the
                    // band moves up by n.
                    if (r.Row >= at && r.Row < at + n) return false;
                    if (r.Row >= at + n) r.Row -= n;
                    return true;
                }
                // The ends are ordered as lo and hi and written back that way, so a reversed range
                // comes out top to bottom.
                int lo = Math.Min(r.Row, r2.Row), hi = Math.Max(r.Row, r2.Row);
                if (lo >= at && hi < at + n) return false; // entirely inside
                // Worked example, deleting at=4, n=3 (rows 4 to 6). Rows 2..9 become 2..6. Rows
                // 5..9 start inside the band, so lo clamps to at and the range becomes 4..6. Rows
                // 1..5 end inside it, so hi clamps to at-1, giving 1..3.
                int nlo = lo < at ? lo : (lo >= at + n ? lo - n : at);
                int nhi = hi < at ? hi : (hi >= at + n ? hi - n : at - 1);
                if (nhi < nlo) return false;
                r.Row = nlo; r2.Row = nhi;
                return true;
            }, false);
        }

        public static string DeleteCols(string raw, string owner, string target, int at, int n)
        {
            if (!IsFormula(raw)) return raw;
            return "=" + Rewrite(raw.Substring(1), delegate(RefInfo r, RefInfo r2)
            {
                // Applies the same absorbing rules as DeleteRows to columns. Whole-column refs
                // take part here, since only their row is missing.
                if (!Targets(r, owner, target)) return true;
                if (r2 == null)
                {
                    if (r.Col >= at && r.Col < at + n) return false;
                    if (r.Col >= at + n) r.Col -= n;
                    return true;
                }
                int lo = Math.Min(r.Col, r2.Col), hi = Math.Max(r.Col, r2.Col);
                if (lo >= at && hi < at + n) return false;
                int nlo = lo < at ? lo : (lo >= at + n ? lo - n : at);
                int nhi = hi < at ? hi : (hi >= at + n ? hi - n : at - 1);
                if (nhi < nlo) return false;
                r.Col = nlo; r2.Col = nhi;
                return true;
            }, false);
        }

        public static string RenameSheet(string raw, string oldName, string newName)
        {
            if (!IsFormula(raw)) return raw;
            return "=" + Rewrite(raw.Substring(1), delegate(RefInfo r, RefInfo r2)
            {
                // Only qualified refs are renamed; unqualified ones carry no sheet name and stay
                // unqualified.
                if (r.Sheet != null && string.Equals(r.Sheet, oldName, StringComparison.OrdinalIgnoreCase))
                    r.Sheet = newName;
                return true;
            }, false);
        }

        // Prefixes newer function names with _xlfn. for workbook export.
        public static string ForXlsx(string body)
        {
            // Unlike Rewrite, this writes each identifier that Functions.IsNewer accepts as _xlfn.
            // plus the upper-cased name, whether or not a '(' follows; all other text is copied as
            // is.
            var toks = Lexer.Lex(body);
            var sb = new StringBuilder();
            int last = 0;
            foreach (var t in toks)
            {
                if (t.Kind == TokenKind.Ident && Functions.IsNewer(t.Text.ToUpperInvariant()))
                {
                    sb.Append(body, last, t.Start - last);
                    sb.Append("_xlfn.");
                    sb.Append(t.Text.ToUpperInvariant());
                    last = t.End;
                }
            }
            sb.Append(body, last, body.Length - last);
            return sb.ToString();
        }
    }
}
