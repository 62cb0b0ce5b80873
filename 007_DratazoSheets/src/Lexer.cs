/*
 * Turns formula text into a flat list of tokens in one left-to-right pass, and turns input it
 * cannot classify into a Bad token that keeps its source span instead of throwing. Lex dispatches
 * on the first character of each token. ParseCellRef and ParseColRef fill a Token's Row, Col and
 * absolute flags, and PeekWord reads the word after a sheet prefix or a colon. Whether a word
 * becomes a reference, a column, a boolean or an identifier depends on what follows it and on the
 * two tokens already emitted, so the output list doubles as lookbehind state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dratazo.Sheets
{
    // ======================================================================
    // A formula is real Excel-style code.
    // ----------------------------------------------------------------------
    // The lexer turns formula text into tokens; the tokens become an
    // expression tree that is *evaluated*, never string-concatenated and
    // re-eval'd. Malformed input becomes Bad tokens instead of a crash.
    // ======================================================================

    public class Token
    {
        public TokenKind Kind;
        public string Text;
        /// <summary>
        /// Start and End are offsets into the formula text, with End exclusive; for a quoted string
        /// Text holds the unescaped content rather than the source span.
        /// </summary>
        public int Start, End;
        public double Num;
        public bool BoolVal;
        /// <summary>
        /// Row is zero-based, and -1 in Row or Col means unset; a whole-column reference keeps Row
        /// at -1.
        /// </summary>
        public int Row = -1, Col = -1;
        public string Sheet;
        /// <summary>
        /// Sheet is the bare sheet name, while SheetText is the source prefix including any quotes
        /// and the trailing '!'.
        /// </summary>
        public string SheetText;
        public bool AbsRow, AbsCol;
        public bool WholeCol;
    }

    public class FormulaException : Exception
    {
        public FormulaException(string msg) : base(msg) { }
    }

    public static class Lexer
    {
        static bool IdentChar(char ch)
        {
            // '.' and '$' count as word characters, so a word such as $B$4 or a name containing
            // dots is read as one piece.
            return char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '$';
        }

        // "B4", "$B$4". Letters A..Z only and at most 3 of them; the column
        // must lie in A..IV and the row in 1..65536.
        public static bool ParseCellRef(string w, Token t)
        {
            int i = 0, n = w.Length;
            bool absCol = false, absRow = false;
            if (i < n && w[i] == '$') { absCol = true; i++; }
            int ls = i;
            while (i < n && ((w[i] >= 'A' && w[i] <= 'Z') || (w[i] >= 'a' && w[i] <= 'z'))) i++;
            // One to three letters are required; a fourth letter makes the word a non-reference.
            if (i == ls || i - ls > 3) return false;
            int col = Addr.ColIndex(w.Substring(ls, i - ls));
            if (i < n && w[i] == '$') { absRow = true; i++; }
            int ns = i;
            while (i < n && w[i] >= '0' && w[i] <= '9') i++;
            // The digits must end the word exactly and number at most seven, which keeps int.Parse
            // within int range; "B4x" and "B" both fail here.
            if (i == ns || i != n || i - ns > 7) return false;
            int row = int.Parse(w.Substring(ns, i - ns), CultureInfo.InvariantCulture);
            if (col < 0 || col >= 256 || row < 1 || row > 65536) return false;
            // The stored row is zero-based: "$B$4" yields Row 3 with AbsRow and AbsCol both true.
            t.Row = row - 1;
            t.Col = col;
            t.AbsRow = absRow;
            t.AbsCol = absCol;
            t.WholeCol = false;
            return true;
        }

        // A whole column: "B" or "$B". `SUM(B:B)` is the usual spelling, and a
        // lone column is also what the left side of B:C or B:$C is.
        public static bool ParseColRef(string w, Token t)
        {
            int i = 0;
            bool abs = false;
            if (i < w.Length && w[i] == '$') { abs = true; i++; }
            string letters = w.Substring(i);
            // Only letters may follow the optional '$'; any digit makes this a non-column.
            if (letters.Length == 0 || letters.Length > 3) return false;
            foreach (char ch in letters)
                if (!((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))) return false;
            int col = Addr.ColIndex(letters);
            if (col < 0 || col >= 256) return false;
            t.Col = col;
            t.AbsCol = abs;
            t.WholeCol = true;
            // Row -1 together with WholeCol marks a whole column rather than a cell.
            t.Row = -1;
            return true;
        }

        /// <summary>
        /// Returns the run of word characters starting at i, possibly empty; callers advance by its
        /// length.
        /// </summary>
        static string PeekWord(string s, int i)
        {
            int ws = i;
            while (i < s.Length && IdentChar(s[i])) i++;
            return s.Substring(ws, i - ws);
        }

        public static List<Token> Lex(string s)
        {
            var outp = new List<Token>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char ch = s[i];
                // Whitespace only separates tokens and is never emitted.
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                int st = i;
                var t = new Token();
                t.Start = st;

                // A number may start with a dot, as in .5, but only when a digit follows it.
                if (char.IsDigit(ch) || (ch == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    while (i < n && char.IsDigit(s[i])) i++;
                    if (i < n && s[i] == '.')
                    {
                        i++;
                        while (i < n && char.IsDigit(s[i])) i++;
                    }
                    // The exponent is taken only when digits follow the optional sign: "1e5" is
                    // one number, while in "1e" the number stops before the e, which then lexes as
                    // a word.
                    if (i < n && (s[i] == 'e' || s[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < n && (s[j] == '+' || s[j] == '-')) j++;
                        if (j < n && char.IsDigit(s[j]))
                        {
                            i = j;
                            while (i < n && char.IsDigit(s[i])) i++;
                        }
                    }
                    t.Text = s.Substring(st, i - st);
                    // Invariant culture makes '.' the decimal point regardless of the machine's
                    // settings.
                    t.Kind = double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out t.Num)
                        ? TokenKind.Num : TokenKind.Bad;
                }
                else if (ch == '"')
                {
                    i++;
                    var sb = new StringBuilder();
                    bool closed = false;
                    while (i < n)
                    {
                        if (s[i] == '"')
                        {
                            // A doubled quote inside a string is one literal quote: "a""b" yields
                            // the text a"b.
                            if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                            i++; closed = true; break;
                        }
                        sb.Append(s[i]); i++;
                    }
                    // An unterminated string becomes Bad but still keeps the text read so far.
                    t.Kind = closed ? TokenKind.Str : TokenKind.Bad;
                    t.Text = sb.ToString();
                }
                else if (ch == '#')
                {
                    ErrorValue match = null;
                    // The first code in ErrorValue.All that matches here, ignoring case, wins, so
                    // list order decides between codes that share a prefix; with no match only the
                    // '#' is consumed, as a Bad token.
                    foreach (ErrorValue e in ErrorValue.All)
                    {
                        if (i + e.Code.Length <= n
                            && string.Compare(s, i, e.Code, 0, e.Code.Length,
                                              StringComparison.OrdinalIgnoreCase) == 0)
                        { match = e; break; }
                    }
                    if (match != null)
                    {
                        t.Kind = TokenKind.Err;
                        t.Text = match.Code;
                        i += match.Code.Length;
                    }
                    else { t.Kind = TokenKind.Bad; t.Text = "#"; i++; }
                }
                else if (ch == '\'')
                {
                    // 'Sheet Two'!A1 - quoted sheet form
                    i++;
                    var sb = new StringBuilder();
                    bool closed = false;
                    while (i < n)
                    {
                        if (s[i] == '\'')
                        {
                            if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++; closed = true; break;
                        }
                        sb.Append(s[i]); i++;
                    }
                    // A quoted name counts as a sheet only when '!' directly follows the closing
                    // quote; otherwise the whole span read becomes Bad.
                    if (closed && i < n && s[i] == '!')
                    {
                        i++;
                        t.SheetText = s.Substring(st, i - st);
                        t.Sheet = sb.ToString();
                        string w = PeekWord(s, i);
                        i += w.Length;
                        // After a sheet prefix a cell reference is preferred; a bare column is
                        // accepted only when ':' follows, as in 'Sheet Two'!B:B.
                        if (ParseCellRef(w, t)) t.Kind = TokenKind.Ref;
                        else if (i < n && s[i] == ':' && ParseColRef(w, t)) t.Kind = TokenKind.Ref;
                        else t.Kind = TokenKind.Bad;
                        // Text spans the sheet prefix and the reference together.
                        t.Text = s.Substring(st, i - st);
                    }
                    else { t.Kind = TokenKind.Bad; t.Text = s.Substring(st, i - st); }
                }
                else if (char.IsLetter(ch) || ch == '_' || ch == '$')
                {
                    while (i < n && IdentChar(s[i])) i++;
                    string w = s.Substring(st, i - st);
                    // An unquoted word directly followed by '!' is a sheet name, and the same
                    // reference rules apply after it.
                    if (i < n && s[i] == '!')
                    {
                        i++;
                        t.SheetText = s.Substring(st, i - st);
                        t.Sheet = w;
                        string w2 = PeekWord(s, i);
                        i += w2.Length;
                        if (ParseCellRef(w2, t)) t.Kind = TokenKind.Ref;
                        else if (i < n && s[i] == ':' && ParseColRef(w2, t)) t.Kind = TokenKind.Ref;
                        else t.Kind = TokenKind.Bad;
                        t.Text = s.Substring(st, i - st);
                    }
                    else
                    {
                        int j = i;
                        while (j < n && s[j] == ' ') j++;
                        // Only plain spaces are skipped when looking for '(', so "SUM (" still
                        // counts as a call; a call is never taken as a reference or boolean, which
                        // keeps a name like LOG10 from being read as a cell.
                        bool isCall = j < n && s[j] == '(';
                        t.Text = w;
                        // "A:B" where B was not yet lexed (range target)
                        bool endRef = outp.Count >= 2
                            && outp[outp.Count - 1].Kind == TokenKind.Colon
                            && outp[outp.Count - 2].Kind == TokenKind.Ref
                            && outp[outp.Count - 2].WholeCol;
                        // Cells are tried before columns, so the A1 in A1:B2 is a cell reference
                        // and not a column.
                        if (!isCall && ParseCellRef(w, t)) t.Kind = TokenKind.Ref;
                        // the B in A:B - only directly after a whole column and ":"
                        else if (!isCall && endRef && ParseColRef(w, t)) t.Kind = TokenKind.Ref;
                        else if (!isCall && i < n && s[i] == ':' && ParseColRef(w, t))
                        {
                            // only claim it as a whole-column *range* if it really
                            // is one; a word may itself be followed by something else
                            var end = new Token();
                            // B is claimed as a column only if the word after ':' is a column too,
                            // as in B:C; in B:5 the peek gives "5" and B falls back.
                            string w2 = PeekWord(s, i + 1);
                            if (ParseColRef(w2, end)) t.Kind = TokenKind.Ref;
                            else
                            {
                                // not a range: fall back to an identifier
                                t.WholeCol = false;
                                // Col must be reset because ParseColRef has already written it.
                                t.Col = -1;
                                t.Kind = TokenKind.Ident;
                            }
                        }
                        else if (!isCall && (string.Equals(w, "TRUE", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(w, "FALSE", StringComparison.OrdinalIgnoreCase)))
                        {
                            t.Kind = TokenKind.Bool;
                            // TRUE and FALSE match in any case; followed by '(' they stay
                            // identifiers.
                            t.BoolVal = string.Equals(w, "TRUE", StringComparison.OrdinalIgnoreCase);
                        }
                        else t.Kind = TokenKind.Ident;
                    }
                }
                else
                {
                    // One character is consumed first, and two-character operators then extend
                    // from i.
                    i++;
                    switch (ch)
                    {
                        case '(': t.Kind = TokenKind.LParen; break;
                        case ')': t.Kind = TokenKind.RParen; break;
                        // ';' is accepted as an argument separator just like ','.
                        case ',': case ';': t.Kind = TokenKind.Comma; break;
                        case ':': t.Kind = TokenKind.Colon; break;
                        case '<':
                            t.Kind = TokenKind.Op;
                            // '<' may absorb '=' or '>' to give "<=" or "<>"; '>' absorbs only
                            // '='.
                            if (i < n && (s[i] == '=' || s[i] == '>')) i++;
                            break;
                        case '>':
                            t.Kind = TokenKind.Op;
                            if (i < n && s[i] == '=') i++;
                            break;
                        case '+': case '-': case '*': case '/':
                        case '^': case '&': case '=': case '%':
                            t.Kind = TokenKind.Op;
                            break;
                        default:
                            // Any other character becomes a one-character Bad token, so lexing
                            // always moves forward.
                            t.Kind = TokenKind.Bad;
                            break;
                    }
                    t.Text = s.Substring(st, i - st);
                }
                // End is set for every token kind, with Text and Kind already filled in by the
                // branch taken.
                t.End = i;
                outp.Add(t);
            }
            return outp;
        }
    }
}
