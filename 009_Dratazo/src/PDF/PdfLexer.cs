/*
 * Tokenizes PDF syntax from a byte array between a movable Pos and a fixed End and turns it into
 * values: doubles, booleans, PdfName, PdfString, PdfArray, PdfDict, PdfRef, PdfNull.Value, and
 * PdfOp for keywords or stray delimiters. ReadObject dispatches on the first byte after whitespace
 * and comments, and recurses for arrays and dictionaries. Those read their elements through
 * ReadObjectOrRef, so "n g R" triples become references. Callers share the public Pos cursor and
 * can move it directly or use Match and the byte-search helpers. Static helpers such as Hex and
 * IsWhite also serve the stream filters.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Dratazo.PDF
{
    public class PdfLexer
    {
        public readonly byte[] B;
        public int Pos;
        public readonly int End;
        public PdfLexer(byte[] b, int pos) { B = b; Pos = pos; End = b.Length; }
        /// <summary>
        /// End is clamped to the buffer length, so reads never index past the array.
        /// </summary>
        public PdfLexer(byte[] b, int pos, int end) { B = b; Pos = pos; End = Math.Min(end, b.Length); }

        /// <summary>
        /// These are the six PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
        /// </summary>
        public static bool IsWhite(int c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
        public static bool IsDelim(int c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }

        public void SkipWhite()
        {
            while (Pos < End)
            {
                int c = B[Pos];
                if (IsWhite(c)) { Pos++; continue; }
                // '%' starts a comment that runs to the next CR or LF, and that line break is then
                // skipped as whitespace.
                if (c == '%') { while (Pos < End && B[Pos] != '\n' && B[Pos] != '\r') Pos++; continue; }
                break;
            }
        }

        /// <summary>
        /// Reading this property advances Pos past whitespace and comments.
        /// </summary>
        public bool AtEnd { get { SkipWhite(); return Pos >= End; } }

        string ReadRegular()
        {
            int s = Pos;
            while (Pos < End && !IsWhite(B[Pos]) && !IsDelim(B[Pos])) Pos++;
            return Encoding.ASCII.GetString(B, s, Pos - s);
        }

        /// <summary>
        /// Returns null only when input is exhausted, which the array and dictionary loops use to
        /// stop.
        /// </summary>
        public object ReadObject()
        {
            SkipWhite();
            if (Pos >= End) return null;
            int c = B[Pos];
            if (c == '/') { Pos++; return new PdfName(ReadName()); }
            if (c == '(') { Pos++; return ReadLiteral(); }
            if (c == '<')
            {
                // "<<" opens a dictionary, while a single '<' opens a hex string.
                if (Pos + 1 < End && B[Pos + 1] == '<') { Pos += 2; return ReadDictBody(); }
                Pos++; return ReadHex();
            }
            if (c == '[')
            {
                Pos++;
                var a = new PdfArray();
                while (true)
                {
                    SkipWhite();
                    if (Pos >= End) break;
                    if (B[Pos] == ']') { Pos++; break; }
                    object o = ReadObjectOrRef();
                    if (o == null) break;
                    // Stray operators inside an array are dropped, except that "endobj" ends the
                    // array early when no ']' appears first. An operator named R is kept as an
                    // element.
                    if (o is PdfOp && ((PdfOp)o).Name != "R")
                    {
                        if (((PdfOp)o).Name == "endobj") break;
                        continue;
                    }
                    a.Add(o);
                }
                return a;
            }
            // Braces and unmatched closing delimiters are consumed and returned as one-character
            // operators, so callers always make progress and can detect them.
            if (c == '{' || c == '}') { Pos++; return new PdfOp(((char)c).ToString()); }
            if (c == '>' || c == ')' || c == ']') { Pos++; return new PdfOp(((char)c).ToString()); }
            if (c == '+' || c == '-' || c == '.' || (c >= '0' && c <= '9'))
            {
                // A token that starts like a number but fails TryNumber, such as "-abc", is
                // returned as an operator.
                string t = ReadRegular();
                double d;
                if (TryNumber(t, out d)) return d;
                return new PdfOp(t);
            }
            string w = ReadRegular();
            // This guard consumes one byte so that Pos always advances.
            if (w.Length == 0) { Pos++; return new PdfOp("?"); }
            if (w == "true") return true;
            if (w == "false") return false;
            if (w == "null") return PdfNull.Value;
            return new PdfOp(w);
        }

        /// <summary>
        /// The lenient fallback accepts malformed numbers. "--5" gives 5 because each '-' flips the
        /// sign, "+-3" gives -3, "1.5.2" is cut at its second dot to 1.5, and "12abc" gives 12.
        /// </summary>
        public static bool TryNumber(string t, out double d)
        {
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return true;
            // Handle "--5" and trailing junk
            int i = 0; bool neg = false;
            while (i < t.Length && (t[i] == '-' || t[i] == '+')) { if (t[i] == '-') neg = !neg; i++; }
            int j = i; bool dot = false;
            while (j < t.Length && (char.IsDigit(t[j]) || (t[j] == '.' && !dot))) { if (t[j] == '.') dot = true; j++; }
            if (j > i && double.TryParse(t.Substring(i, j - i), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            { if (neg) d = -d; return true; }
            d = 0; return false;
        }

        // Parse `num gen R` indirect reference in place (two-token lookahead with backtrack)
        public object ReadObjectOrRef()
        {
            object o = ReadObject();
            if (o is double)
            {
                // save marks the position just after the first number, and any failed lookahead
                // restores it so that only the number is consumed.
                int save = Pos;
                double d1 = (double)o;
                // The object number must be a non-negative integer, and the next token must start
                // with a digit. For example, "12 0 R" yields PdfRef(12, 0), while "12 0 obj"
                // returns 12 and leaves Pos right after "12".
                if (d1 >= 0 && d1 == Math.Floor(d1))
                {
                    SkipWhite();
                    if (Pos < End && B[Pos] >= '0' && B[Pos] <= '9')
                    {
                        object g = ReadObject();
                        if (g is double)
                        {
                            SkipWhite();
                            if (Pos < End && B[Pos] == 'R')
                            {
                                // 'R' must stand alone, so "1 0 RG" is not read as a reference.
                                if (Pos + 1 >= End || IsWhite(B[Pos + 1]) || IsDelim(B[Pos + 1]))
                                {
                                    Pos++;
                                    return new PdfRef((int)d1, (int)(double)g);
                                }
                            }
                        }
                    }
                }
                Pos = save;
            }
            return o;
        }

        /// <summary>
        /// Decodes #xx escapes, e.g. "A#20B" becomes "A B", while a '#' without two hex digits is
        /// kept literally. Each byte maps to the char with the same code.
        /// </summary>
        string ReadName()
        {
            var sb = new StringBuilder();
            while (Pos < End && !IsWhite(B[Pos]) && !IsDelim(B[Pos]))
            {
                int c = B[Pos++];
                if (c == '#' && Pos + 1 < End && Hex(B[Pos]) >= 0 && Hex(B[Pos + 1]) >= 0)
                { c = Hex(B[Pos]) * 16 + Hex(B[Pos + 1]); Pos += 2; }
                sb.Append((char)(byte)c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the nibble value of an ASCII hex digit in either case, or -1.
        /// </summary>
        public static int Hex(int c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        PdfString ReadLiteral()
        {
            var ms = new MemoryStream();
            // depth counts unescaped parentheses, so balanced inner pairs stay in the string. An
            // unterminated string runs to End.
            int depth = 1;
            while (Pos < End)
            {
                int c = B[Pos++];
                if (c == '(') { depth++; ms.WriteByte((byte)c); continue; }
                if (c == ')') { if (--depth == 0) break; ms.WriteByte((byte)c); continue; }
                if (c == '\\')
                {
                    if (Pos >= End) break;
                    int e = B[Pos++];
                    switch (e)
                    {
                        case 'n': ms.WriteByte(10); break;
                        case 'r': ms.WriteByte(13); break;
                        case 't': ms.WriteByte(9); break;
                        case 'b': ms.WriteByte(8); break;
                        case 'f': ms.WriteByte(12); break;
                        // A backslash before a line break is a continuation and adds nothing; CRLF
                        // counts as one break.
                        case '\n': break;
                        case '\r': if (Pos < End && B[Pos] == '\n') Pos++; break;
                        default:
                            // Takes up to three octal digits, and values above 255 are truncated
                            // to a byte, e.g. \777 gives 255. Any other escaped byte, such as '('
                            // or '\', stands for itself.
                            if (e >= '0' && e <= '7')
                            {
                                int v = e - '0';
                                for (int i = 0; i < 2 && Pos < End && B[Pos] >= '0' && B[Pos] <= '7'; i++) v = v * 8 + (B[Pos++] - '0');
                                ms.WriteByte((byte)v);
                            }
                            else ms.WriteByte((byte)e);
                            break;
                    }
                    continue;
                }
                // An unescaped CR or CRLF inside the string is stored as a single LF.
                if (c == 13) { if (Pos < End && B[Pos] == 10) Pos++; ms.WriteByte(10); continue; }
                ms.WriteByte((byte)c);
            }
            return new PdfString(ms.ToArray());
        }

        /// <summary>
        /// Uses the same digit-pair rules as PdfFilters.AsciiHex, and the Hex flag records that the
        /// string came from hex form.
        /// </summary>
        PdfString ReadHex()
        {
            var ms = new MemoryStream();
            int hi = -1;
            while (Pos < End)
            {
                int c = B[Pos++];
                if (c == '>') break;
                int d = Hex(c);
                if (d < 0) continue;
                if (hi < 0) hi = d; else { ms.WriteByte((byte)(hi * 16 + d)); hi = -1; }
            }
            if (hi >= 0) ms.WriteByte((byte)(hi * 16));
            return new PdfString(ms.ToArray()) { Hex = true };
        }

        // After '<<' has been consumed
        PdfDict ReadDictBody()
        {
            var d = new PdfDict();
            while (true)
            {
                SkipWhite();
                if (Pos >= End) break;
                // A single '>' also ends the dictionary, and a second '>' is consumed if present.
                if (B[Pos] == '>') { Pos++; if (Pos < End && B[Pos] == '>') Pos++; break; }
                object k = ReadObject();
                var nm = k as PdfName;
                // Keys that are not names are skipped. When "endobj" or "stream" appears, Pos is
                // moved back over the keyword so that the caller reads it next.
                if (nm == null) { var op = k as PdfOp; if (op != null && (op.Name == "endobj" || op.Name == "stream")) { Pos -= op.Name.Length; break; } if (k == null) break; continue; }
                SkipWhite();
                // A key directly followed by '>' gets PdfNull.Value.
                if (Pos < End && B[Pos] == '>') { d[nm.Value] = PdfNull.Value; continue; }
                object v = ReadObjectOrRef();
                // A value that is any other operator is dropped along with its key.
                if (v is PdfOp) { var op = (PdfOp)v; if (op.Name == "endobj" || op.Name == "stream") { Pos -= op.Name.Length; break; } continue; }
                if (v == null) break;
                d[nm.Value] = v;
            }
            return d;
        }

        /// <summary>
        /// Consumes word only if it forms a whole token, so "stream" does not match "streams".
        /// Whitespace before it is skipped even when the match fails.
        /// </summary>
        public bool Match(string word)
        {
            SkipWhite();
            if (Pos + word.Length > End) return false;
            for (int i = 0; i < word.Length; i++) if (B[Pos + i] != word[i]) return false;
            int e = Pos + word.Length;
            if (e < End && !IsWhite(B[e]) && !IsDelim(B[e])) return false;
            Pos = e;
            return true;
        }

        /// <summary>
        /// Searches forward for an ASCII word. to is the last allowed start position, clamped so
        /// that a match fits in the buffer, and the method returns -1 if the word is absent.
        /// </summary>
        public static int IndexOf(byte[] b, string word, int from, int to)
        {
            int n = word.Length;
            to = Math.Min(to, b.Length - n);
            for (int i = Math.Max(0, from); i <= to; i++)
            {
                int j = 0;
                for (; j < n && b[i + j] == word[j]; j++) ;
                if (j == n) return i;
            }
            return -1;
        }

        /// <summary>
        /// Searches backward from the clamped from position and returns the last start at or before
        /// it.
        /// </summary>
        public static int LastIndexOf(byte[] b, string word, int from)
        {
            int n = word.Length;
            for (int i = Math.Min(from, b.Length - n); i >= 0; i--)
            {
                int j = 0;
                for (; j < n && b[i + j] == word[j]; j++) ;
                if (j == n) return i;
            }
            return -1;
        }
    }
}
