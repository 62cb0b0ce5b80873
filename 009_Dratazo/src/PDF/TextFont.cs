/*
 * Converts the bytes of a PDF text string into character codes, Unicode text and glyph widths for
 * one font. Split first cuts the bytes into codes using the codespace ranges. Unicode and Width
 * are then looked up per code, each checking this font's own tables first and then falling back by
 * font kind.
 */
using System.Collections.Generic;

namespace Dratazo.PDF
{
    // Maps encoded content-string bytes to Unicode using a font's tables.
    // Handles simple fonts (single-byte codes through a glyph-name table) and
    // composite fonts (multi-byte codes through the CMap ToUnicode table).
    internal class TextFont
    {
        public bool Composite;
        public Dictionary<int, string> ToUnicode;     // composite: char code -> unicode
        public string[] Simple;                       // simple: 256-entry code -> unicode
        public bool Standard14;
        public string BaseFont = "";
        /// <summary>
        /// Each entry is read by Split as {byte length, low value, high value}.
        /// </summary>
        public List<int[]> CodeSpace = new List<int[]>();        // codespace ranges
        public Dictionary<int, double> Widths = new Dictionary<int, double>();
        public double DefaultWidth = 500;
        public double Ascent = 0.75, Descent = -0.22;
        public double Scale = 0.001;

        public struct Code
        {
            public int Value, Length;
        }

        // Split a string's bytes into character codes honoring the codespace.
        public List<Code> Split(byte[] s)
        {
            var codes = new List<Code>();
            int i = 0;
            while (i < s.Length)
            {
                int len = Composite ? 2 : 1;
                if (CodeSpace.Count > 0)
                {
                    int match = 0;
                    // Tries lengths 1 to 4 and keeps the shortest whose big-endian value falls in
                    // a range of that same length. For example, bytes 0x01 0x41 with only the
                    // range {2, 0x0000, 0xFFFF} give one code 0x0141 of length 2.
                    for (int L = 1; L <= 4 && i + L <= s.Length && match == 0; L++)
                    {
                        int v = 0;
                        for (int k = 0; k < L; k++) v = (v << 8) | s[i + k];
                        foreach (var r in CodeSpace)
                            if (r[0] == L && v >= r[1] && v <= r[2]) { match = L; break; }
                    }
                    if (match > 0) len = match;
                }
                // Clips a trailing partial code to the bytes that remain, so the read never runs
                // past the end of the array.
                if (i + len > s.Length) len = s.Length - i;
                int val = 0;
                for (int k = 0; k < len; k++) val = (val << 8) | s[i + k];
                codes.Add(new Code { Value = val, Length = len });
                i += len;
            }
            return codes;
        }

        public string Unicode(int code)
        {
            string u;
            if (ToUnicode != null && ToUnicode.TryGetValue(code, out u)) return u;
            if (!Composite && Simple != null && code >= 0 && code < 256) return Simple[code];
            // Without a ToUnicode table, a composite code is taken as a UTF-16 unit, and codes
            // below 32 return null.
            if (Composite && ToUnicode == null && code >= 32) return ((char)code).ToString();
            return null;
        }

        public double Width(int code)
        {
            double w;
            if (Widths.TryGetValue(code, out w)) return w;
            // For simple Standard 14 fonts, a missing width comes from the built-in metrics for
            // BaseFont before DefaultWidth is used.
            if (!Composite && Standard14) return FontEncodings.StandardWidth(BaseFont, code);
            return DefaultWidth;
        }
    }
}
