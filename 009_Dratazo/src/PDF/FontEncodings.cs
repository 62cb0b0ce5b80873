/*
 * Holds the character tables and glyph-name rules used to turn byte codes and glyph names from
 * fonts with no embedded program into text, plus rough advance widths for the standard faces. The
 * three 256-entry code tables are built once when the type is initialised, while the reverse
 * WinAnsi map and the name dictionary are built on first use by ToWinAnsi and GlyphToUnicode.
 * GlyphToUnicode resolves a name by dictionary lookup first, then by stripping a dot suffix,
 * splitting at an underscore, or reading hex from uni/u forms. StandardWidth picks a width from
 * the Helvetica table and scales it by words found in the font name.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dratazo.PDF
{
    /// <summary>Named-glyph maps and rough width tables for the Standard 14 fonts, enough to read
    /// the typical old document that has no FontFile at all (Helvetica, Times and friends as the
    /// only font): differences names go to Unicode through the Adobe Glyph List style rules
    /// (uniXXXX, short names, ligatures), widths come from Helvetica's table scaled to the family.</summary>
    public static class FontEncodings
    {
        /// <summary>
        /// Each table is indexed by byte code and holds the character for that code.
        /// </summary>
        public static readonly char[] WinAnsi = BuildWinAnsi();
        public static readonly char[] MacRoman = BuildMacRoman();
        public static readonly char[] Standard = BuildStandard();

        /// <summary>
        /// Maps a character back to its WinAnsi byte, or -1 when no code produces it.
        /// </summary>
        public static int ToWinAnsi(char c)
        {
            // ASCII is identical in WinAnsi, so it skips the reverse map entirely.
            if (c < 128) return c;
            if (_winRev == null)
            {
                var d = new Dictionary<char, int>();
                // Walking down from 255 means a lower code overwrites a higher one that yields the
                // same character, so the smallest code wins; '€' gives 128 and 'é' gives 233.
                for (int i = 255; i >= 128; i--) d[WinAnsi[i]] = i;
                _winRev = d;
            }
            return _winRev.TryGetValue(c, out int code) ? code : -1;
        }

        /// <summary>Glyph name to text; dialects with a suffix (a.sc, f_f_i) fall
        /// back to the base name or the underscore run.</summary>
        public static string? GlyphToUnicode(string? name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_names == null) _names = BuildNames();
            // Exact names win before any suffix or underscore rule is tried.
            if (_names.TryGetValue(name!, out string? t)) return t;
            int dot = name!.IndexOf('.');
            // Only the part before the first dot is retried, so "a.sc" becomes "a", which the
            // single-character rule then returns.
            if (dot > 0) return GlyphToUnicode(name.Substring(0, dot));
            int us = name.IndexOf('_');
            // Splits at the first underscore and recurses on the rest, so "f_f_i" gives "f" + ("f"
            // + "i"); if either side fails to resolve, the later rules are tried on the whole
            // name.
            if (us > 0)
            {
                var a = GlyphToUnicode(name.Substring(0, us));
                var b = GlyphToUnicode(name.Substring(us + 1));
                if (a != null && b != null) return a + b;
            }
            // A one-letter name such as "A" is taken as the character itself.
            if (name.Length == 1) return name;
            try
            {
                // Reads every complete group of four hex digits after "uni", so "uni00410042"
                // gives "AB"; leftover digits shorter than a group are ignored.
                if (name.StartsWith("uni") && name.Length >= 7)
                {
                    var sb = new StringBuilder();
                    for (int i = 3; i + 4 <= name.Length; i += 4)
                        sb.Append((char)Convert.ToInt32(name.Substring(i, 4), 16));
                    return sb.ToString();
                }
                // The "u" form holds one code point of four to six hex digits and may produce a
                // surrogate pair.
                if (name.StartsWith("u") && name.Length >= 5 && name.Length <= 7)
                    return char.ConvertFromUtf32(Convert.ToInt32(name.Substring(1), 16));
            }
            catch { }
            // Bad hex and out-of-range code points are swallowed by the catch above and end up
            // here as null.
            return null;
        }

        // --- built tables ----------------------------------------------------------------------

        static Dictionary<char, int>? _winRev;
        static Dictionary<string, string>? _names;

        static char[] BuildWinAnsi()
        {
            var t = new char[256];
            // All codes start as themselves, and only 128..159 are replaced below, so the rest of
            // the upper half keeps the identity mapping.
            for (int i = 0; i < 256; i++) t[i] = (char)i;
            string hi = "" +
                '€' + '\u0081' + '‚' + 'ƒ' + '„' + '…' + '†' + '‡' + 'ˆ' + '‰' + 'Š' + '‹' + 'Œ' + '\u008D' + 'Ž' + '\u008F' +
                '\u0090' + '‘' + '’' + '“' + '”' + '•' + '–' + '—' + '˜' + '™' + 'š' + '›' + 'œ' + '\u009D' + 'ž' + 'Ÿ';
            for (int i = 0; i < 32; i++) t[128 + i] = hi[i];
            return t;
        }

        static char[] BuildMacRoman()
        {
            var t = new char[256];
            for (int i = 0; i < 128; i++) t[i] = (char)i;
            string hi = "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü" +
                "†°¢£§•¶ß®©™´¨≠ÆØ" +
                "∞±≤≥¥µ∂∑∏π∫ªºΩæø" +
                "¿¡¬√ƒ≈∆«»… ÀÃÕŒœ" +
                "–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ" +
                "‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ" + '\uF8FF' + "ÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";
            // The bound on the string length leaves any slot without a character as '\0'.
            for (int i = 0; i < 128 && i < hi.Length; i++) t[128 + i] = hi[i];
            return t;
        }

        static char[] BuildStandard()
        {
            var t = new char[256];
            for (int i = 0; i < 128; i++) t[i] = (char)i;
            // These two ASCII positions carry curly quotes in this encoding instead of the
            // straight ones.
            t[0x27] = '’'; t[0x60] = '‘';
            int[] codes = { 161, 162, 163, 164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175,
                177, 178, 179, 180, 182, 183, 184, 185, 186, 187, 188, 189, 191, 193, 194, 195, 196, 197,
                198, 199, 200, 202, 203, 205, 206, 207, 208, 225, 227, 232, 233, 234, 235, 241, 245, 248,
                249, 250, 251 };
            string chars = "¡¢£⁄¥ƒ§¤'“«‹›ﬁﬂ–†‡·¶•‚„”»…‰¿`´ˆ˜¯˘˙¨˚¸˝˛ˇ—ÆªŁØŒºæıłøœß";
            // Codes and characters are paired by position; upper-half codes not listed keep '\0'.
            for (int i = 0; i < codes.Length && i < chars.Length; i++) t[codes[i]] = chars[i];
            return t;
        }

        static Dictionary<string, string> BuildNames()
        {
            var d = new Dictionary<string, string>();
            string[] digits = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine" };
            // Digit names are added first, and any later entry with the same name overwrites it
            // through the indexer.
            for (int i = 0; i < 10; i++) d[digits[i]] = ((char)('0' + i)).ToString();
            string list =
                "space| |exclam|!|quotedbl|\"|numbersign|#|dollar|$|percent|%|ampersand|&|quotesingle|'" +
                "|quoteright|’|parenleft|(|parenright|)|asterisk|*|plus|+|comma|,|hyphen|-|minus|−|period|." +
                "|slash|/|colon|:|semicolon|;|less|<|equal|=|greater|>|question|?|at|@" +
                "|bracketleft|[|backslash|\\|bracketright|]|asciicircum|^|underscore|_" +
                "|grave|`|quoteleft|‘|braceleft|{|bar|||braceright|}|asciitilde|~" +
                "|exclamdown|¡|cent|¢|sterling|£|currency|¤|yen|¥|brokenbar|¦|section|§|dieresis|¨|copyright|©" +
                "|ordfeminine|ª|guillemotleft|«|logicalnot|¬|registered|®|macron|¯|degree|°|plusminus|±|twosuperior|²|threesuperior|³|acute|´" +
                "|mu|µ|paragraph|¶|periodcentered|·|cedilla|¸|onesuperior|¹|ordmasculine|º|guillemotright|»" +
                "|onequarter|¼|onehalf|½|threequarters|¾|questiondown|¿" +
                "|Agrave|À|Aacute|Á|Acircumflex|Â|Atilde|Ã|Adieresis|Ä|Aring|Å|AE|Æ|Ccedilla|Ç" +
                "|Egrave|È|Eacute|É|Ecircumflex|Ê|Edieresis|Ë|Igrave|Ì|Iacute|Í|Icircumflex|Î|Idieresis|Ï" +
                "|Eth|Ð|Ntilde|Ñ|Ograve|Ò|Oacute|Ó|Ocircumflex|Ô|Otilde|Õ|Odieresis|Ö|multiply|×|Oslash|Ø" +
                "|Ugrave|Ù|Uacute|Ú|Ucircumflex|Û|Udieresis|Ü|Yacute|Ý|Thorn|Þ|germandbls|ß" +
                "|agrave|à|aacute|á|acircumflex|â|atilde|ã|adieresis|ä|aring|å|ae|æ|ccedilla|ç" +
                "|egrave|è|eacute|é|ecircumflex|ê|edieresis|ë|igrave|ì|iacute|í|icircumflex|î|idieresis|ï" +
                "|eth|ð|ntilde|ñ|ograve|ò|oacute|ó|ocircumflex|ô|otilde|õ|odieresis|ö|divide|÷|oslash|ø" +
                "|ugrave|ù|uacute|ú|ucircumflex|û|udieresis|ü|yacute|ý|thorn|þ|ydieresis|ÿ" +
                "|Euro|€|quotesinglbase|‚|florin|ƒ|quotedblbase|„|ellipsis|…|dagger|†|daggerdbl|‡" +
                "|circumflex|ˆ|perthousand|‰|Scaron|Š|guilsinglleft|‹|OE|Œ|Zcaron|Ž" +
                "|quotedblleft|“|quotedblright|”|bullet|•|endash|–|emdash|—|tilde|˜|trademark|™" +
                "|scaron|š|guilsinglright|›|oe|œ|zcaron|ž|Ydieresis|Ÿ" +
                "|fi|fi|fl|fl|ff|ff|ffi|ffi|ffl|ffl|dotlessi|ı|Lslash|Ł|lslash|ł|fraction|⁄" +
                "|nbspace| |sfthyphen|-|hyphenminus|-|arrowright|→|arrowleft|←|checkmark|✓|square|□|uni00A0| |nonbreakingspace| " +
                "|dotaccent|˙|ring|˚|ogonek|˛|caron|ˇ|hungarumlaut|˝|breve|˘";
            // The list alternates name and value, so even indices are names and odd indices are
            // their text.
            var parts = list.Split(new[] { '|' });
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                // The pipe value splits into two empty parts, so "bar" is set directly, and the
                // extra increment plus the loop step lands on "braceright".
                if (parts[i] == "bar") { d["bar"] = "|"; i++; continue; }       // the string itself has the pipe inside
                d[parts[i]] = parts[i + 1];
            }
            return d;
        }

        /// <summary>Helvetica widths for code 32..126 (units of 1/1000 em); used for the Standard 14
        /// faces and as the base for the serif and bold guesses below.</summary>
        public static readonly int[] HelveticaWidths =
        {
            278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,
            556,556,556,556,556,556,556,556,556,556,278,278,584,584,584,556,
            1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,
            667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,
            333,556,556,500,556,556,278,556,556,222,222,500,222,833,556,556,
            556,556,333,500,278,556,500,722,500,500,500,334,260,334,584
        };

        /// <summary>
        /// Returns a width in 1/1000 em; any Courier name returns 600 before the other rules apply.
        /// </summary>
        public static double StandardWidth(string? baseFont, int code)
        {
            string f = baseFont ?? "";
            if (f.IndexOf("Courier", StringComparison.OrdinalIgnoreCase) >= 0) return 600;
            // Codes outside 32..126 fall back to 556.
            double w = (code >= 32 && code <= 126) ? HelveticaWidths[code - 32] : 556;
            // Times and the other serif standards are a touch narrower per glyph than Helvetica
            if (f.IndexOf("Times", StringComparison.OrdinalIgnoreCase) >= 0
                || f.IndexOf("Serif", StringComparison.OrdinalIgnoreCase) >= 0) w *= 0.9;
            // The factors stack: Times-Bold 'A' is 667 × 0.9 × 1.05 = 630.315.
            if (f.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) w *= 1.05;
            return w;
        }
    }
}
