using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dratazo.Sheets
{
    // ======================================================================
    // Display formatting and input parsing.
    // ----------------------------------------------------------------------
    // A bad custom format never crashes a cell: whatever .NET refuses falls
    // back to the General rendering.
    // ======================================================================

    public static class Formatter
    {
        /// <summary>
        /// Every parse and format call in this class uses the invariant culture, so output and
        /// accepted input do not change with the machine's locale.
        /// </summary>
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Excel-style "General": at most ten significant digits, no
        /// floating point noise, scientific only for extreme magnitudes.
        /// This is what makes 0.1+0.2 display as 0.3.
        /// </summary>
        public static string General(double d)
        {
            if (d == 0) return "0";
            double a = Math.Abs(d);
            // These bounds need more than ten digits to show the value. 123456789012 renders as
            // 1.23457E+11, and 5e-10 as 5E-10.
            if (a >= 1e11 || a < 1e-9)
                return d.ToString("0.#####E+00", Inv);

            // This counts the digits before the decimal point. For 123.456 it is 3, so 7 decimals
            // remain. For 0.0012 it is -2, giving 12.
            int digits = (int)Math.Floor(Math.Log10(a)) + 1;
            // Math.Round takes at most 15 decimals and throws above that. Values near 1e-9 would
            // ask for 18.
            int dec = Math.Max(0, Math.Min(15, 10 - digits));
            // Rounding to the ten-digit budget removes binary noise: 0.30000000000000004 rounds at
            // 10 decimals to 0.3.
            double r = Math.Round(d, dec);
            string s = r.ToString(dec > 0 ? "0." + new string('#', dec) : "0", Inv);
            // This drops the sign when a negative value prints as zero.
            if (s == "-0") s = "0";
            return s;
        }

        public static int DefaultDecimals(NumberFormat n)
        {
            switch (n)
            {
                case NumberFormat.Currency:
                case NumberFormat.Percent:
                case NumberFormat.Number:
                    return 2;
                default:
                    return 0;
            }
        }

        static string Dec(int n) { return n <= 0 ? "" : "." + new string('0', n); }

        /// <summary>
        /// How a stored value is *rendered*. The stored value is untouched and
        /// still feeds other formulas at full precision; rendering is not where
        /// truncation belongs.
        /// </summary>
        public static string Display(object v, CellFormat f)
        {
            if (v == null) return "";
            var err = v as ErrorValue;
            if (err != null) return err.Code;
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            var s = v as string;
            if (s != null) return s;
            if (!(v is double)) return v.ToString();

            double d = (double)v;
            NumberFormat nf = f == null ? NumberFormat.General : f.Num;
            // A negative Decimals means none were set, so the format's default applies.
            int dec = f == null || f.Decimals < 0 ? DefaultDecimals(nf) : f.Decimals;

            switch (nf)
            {
                case NumberFormat.General:
                    // Explicit decimals on General give a fixed-point rendering with no grouping.
                    if (f != null && f.Decimals >= 0)
                        return d.ToString("0" + Dec(f.Decimals), Inv);
                    return General(d);
                case NumberFormat.Number:
                    return d.ToString("#,##0" + Dec(dec), Inv);
                case NumberFormat.Currency:
                    // The absolute value is formatted so the sign can be placed before the "$".
                    string c = Math.Abs(d).ToString("#,##0" + Dec(dec), Inv);
                    // -0.001 at two decimals is 0.00, and "$-0.00" is wrong.
                    bool neg = d < 0
                        && c.Trim(new[] { '0', '.', ',' }).Length > 0;
                    return (neg ? "-$" : "$") + c;
                case NumberFormat.Percent:
                    // The .NET "%" specifier multiplies by 100: 0.125 at two decimals gives
                    // "12.50%".
                    return d.ToString("0" + Dec(dec) + "%", Inv);
                case NumberFormat.Date:
                    // DateTime.FromOADate throws outside roughly this span, so it is checked
                    // first.
                    if (d <= -657435 || d >= 2958466)
                        return "#####"; // outside what a date can hold
                    DateTime dt = DateTime.FromOADate(d);
                    // A fractional part is a time of day, so the time is shown only when there is
                    // one.
                    return Math.Abs(d - Math.Floor(d)) > 1e-9
                        ? dt.ToString("M/d/yyyy H:mm", Inv)
                        : dt.ToString("M/d/yyyy", Inv);
                case NumberFormat.Text:
                    return General(d);
                default:
                    return General(d);
            }
        }

        /// <summary>
        /// This counts the digits after the first '.': "12.50" gives 2 and "3" gives 0. A typed
        /// percent uses it to keep its precision.
        /// </summary>
        static int CountDecimals(string s)
        {
            int i = s.IndexOf('.');
            if (i < 0) return 0;
            int n = 0;
            for (int k = i + 1; k < s.Length && char.IsDigit(s[k]); k++) n++;
            return n;
        }

        // "." is parsed as *invariant*, so a comma decimal separator would be
        // read as a thousands separator and typing "1,5" would store 15.
        // Decline anything with a comma that is not exactly groups of three.
        static readonly Regex Grouped =
            new Regex(@"^[+-]?\d{1,3}(,\d{3})+(\.\d*)?$");

        static bool TryNumber(string s, out double d)
        {
            d = 0;
            if (s.Length == 0) return false;
            // "1,234.5" passes here; "1,5" and "12,34" are refused before TryParse can read the
            // comma as grouping.
            if (s.IndexOf(',') >= 0 && !Grouped.IsMatch(s)) return false;
            // No letters: "NaN" and "Infinity" parse as floating point and
            // would otherwise be accepted as numbers.
            foreach (char ch in s)
                if (char.IsLetter(ch) && ch != 'e' && ch != 'E') return false;
            if (!double.TryParse(s,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                Inv, out d)) return false;
            // Only finite values are ever accepted as typed numbers.
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }

        /// <summary>
        /// Interpret what the user typed. Order matters: booleans, then a
        /// plain number ("1e5" is a number, "1,5" is not), then a percentage,
        /// then money, then a date. Anything else stays as the typed text.
        /// </summary>
        public static object ParseInput(string raw, out NumberFormat nf, out int dec)
        {
            nf = NumberFormat.General;
            dec = -1;
            // Null and blank input leave an empty cell with General and no decimals.
            if (raw == null) return null;

            string t = raw.Trim();
            if (t.Length == 0) return null;

            // A leading apostrophe forces text, the way Excel handles it.
            if (raw.StartsWith("'")) return raw.Substring(1);

            string u = t.ToUpperInvariant();
            if (u == "TRUE") return true;
            if (u == "FALSE") return false;

            double d;
            // A plain number keeps General with no decimals, so it shows as typed.
            if (TryNumber(t, out d)) return d;

            if (t.EndsWith("%"))
            {
                string body = t.Substring(0, t.Length - 1).Trim();
                // "12.5%" stores 0.125 as Percent with 1 decimal.
                if (TryNumber(body, out d))
                {
                    nf = NumberFormat.Percent;
                    dec = CountDecimals(body);
                    return d / 100.0;
                }
            }

            string money = t;
            bool moneyNeg = false;
            // The minus may come before or after the "$". "-$5" and "$-5" both give -5, and "-$-5"
            // flips twice to 5.
            if (money.StartsWith("-")) { moneyNeg = true; money = money.Substring(1).Trim(); }
            if (money.StartsWith("$"))
            {
                string body = money.Substring(1).Trim();
                if (body.StartsWith("-")) { moneyNeg = !moneyNeg; body = body.Substring(1); }
                if (TryNumber(body, out d))
                {
                    nf = NumberFormat.Currency;
                    // Currency always gets two decimals, so "$3.5" shows as "$3.50".
                    dec = 2;
                    return moneyNeg ? -d : d;
                }
            }

            // The shortest accepted date pattern, M/d/yy, is six characters long, so shorter text
            // skips the exact-parse attempt.
            if ((t.Length >= 6 && char.IsDigit(t[0])) || (t.Length >= 6 && char.IsLetter(t[0])))
            {
                DateTime dt;
                if (DateTime.TryParseExact(t, DateFormats, Inv,
                    DateTimeStyles.AllowWhiteSpaces, out dt))
                {
                    nf = NumberFormat.Date;
                    // The date is stored as an OLE Automation serial, so date arithmetic works on
                    // plain doubles.
                    return dt.ToOADate();
                }
            }

            // Unrecognised input keeps its surrounding spaces, because raw is returned rather than
            // the trimmed text.
            return raw;
        }

        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-M-d", "M/d/yyyy", "M/d/yy", "d-MMM-yyyy",
            "d-MMM-yy", "d MMM yyyy", "MMM d, yyyy", "MMMM d, yyyy",
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss",
            "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss", "yyyy-MM-ddTHH:mm:ss"
        };

        // ------------------------------------------------------------------
        // Custom display formats.
        // Number formats go to .NET as they are; date/time formats are
        // translated token by token (y m d h s, AM/PM, a/p), quoted literals
        // kept as literals.
        // ------------------------------------------------------------------
        static bool IsDateFormat(string f)
        {
            bool quote = false;
            string low = f.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char ch = low[i];
                if (ch == '"') { quote = !quote; continue; }
                if (quote) continue;
                if (ch == '\\') { i++; continue; }
                // The first unquoted, unescaped date letter decides the format. A leading 0 or #
                // makes it a number format, so "0.00 \"days\"" stays numeric.
                if (ch == 'y' || ch == 'd' || ch == 'h' || ch == 's') return true;
                if (ch == 'm') return true; // m is both minutes and month
                if (ch == '0' || ch == '#') return false;
            }
            return false;
        }

        public static string Custom(double v, string f)
        {
            // "@" is the text format; a number under it still renders as General.
            if (string.IsNullOrEmpty(f) || f.Equals("General", StringComparison.OrdinalIgnoreCase)
                || f == "@") return General(v);

            // Both a format .NET rejects and an out-of-range OA date throw here, and both land on
            // General.
            try
            {
                if (IsDateFormat(f))
                    return DateTime.FromOADate(v).ToString(ToNetDate(f), Inv);
                return v.ToString(f, Inv);
            }
            catch { return General(v); }
        }

        // Translate an Excel date/time format into a .NET one.
        static string ToNetDate(string f)
        {
            var sb = new StringBuilder();
            string low = f.ToLowerInvariant();
            // Any AM/PM marker anywhere in the format switches every hour token to the 12-hour
            // clock.
            bool ampm = low.Contains("am/pm") || low.Contains("a/p");
            int i = 0;
            char lastTime = ' ';

            while (i < f.Length)
            {
                char ch = low[i];
                if (ch == '"')
                {
                    // An unclosed quote makes the literal run to the end of the format.
                    int j = f.IndexOf('"', i + 1);
                    if (j < 0) j = f.Length;
                    string lit = f.Substring(i + 1, Math.Max(0, j - i - 1));
                    // Each literal character is escaped so .NET never reads it as a specifier.
                    foreach (char c2 in lit) { sb.Append('\\'); sb.Append(c2); }
                    i = j + 1;
                    continue;
                }
                // This must run before the catch-all below, which would otherwise escape "am/pm"
                // character by character.
                if (low.Substring(i).StartsWith("am/pm")) { sb.Append("tt"); i += 5; continue; }
                if (low.Substring(i).StartsWith("a/p")) { sb.Append("t"); i += 3; continue; }

                if (ch == 'y' || ch == 'm' || ch == 'd' || ch == 'h' || ch == 's')
                {
                    int j = i;
                    while (j < f.Length && low[j] == ch) j++;
                    int n = j - i;
                    switch (ch)
                    {
                        // "yyy" widens to a four-digit year.
                        case 'y': sb.Append(n <= 2 ? "yy" : "yyyy"); break;
                        // Four or more d's give the full day name.
                        case 'd': sb.Append(n == 3 ? "ddd" : n == 2 ? "dd" : n == 1 ? "d" : "dddd"); break;
                        case 'h':
                            sb.Append(ampm ? (n == 1 ? "h" : "hh") : (n == 1 ? "H" : "HH"));
                            lastTime = 'h'; break;
                        case 's': sb.Append(n == 1 ? "s" : "ss"); lastTime = 's'; break;
                        case 'm':
                            // months vs minutes: minutes follow an hour or
                            // precede a second.
                            int k = j;
                            while (k < f.Length && !char.IsLetter(low[k])) k++;
                            // "h:mm" and "mm:ss" give minutes, while "mm/dd" gives a month. Runs
                            // of 3 or more are always months.
                            bool minutes = n <= 2 && (lastTime == 'h' || (k < f.Length && low[k] == 's'));
                            if (minutes) sb.Append(n == 1 ? "m" : "mm");
                            else sb.Append(n == 3 ? "MMM" : n == 2 ? "MM" : n == 1 ? "M" : "MMMM");
                            lastTime = minutes ? 'm' : ' ';
                            break;
                    }
                    // A year or day breaks the hour context, so a following m is read as a month.
                    if (ch == 'y' || ch == 'd') lastTime = ' ';
                    i = j;
                    continue;
                }

                // Everything else is escaped, so ':' and '/' print exactly as written.
                sb.Append('\\'); sb.Append(f[i]); i++;
            }
            // a one-character format needs a % to be read as a custom one
            string o = sb.ToString();
            // A lone "d" would be the standard short-date pattern; "%d" is the day number.
            return o.Length == 1 ? "%" + o : o;
        }
    }
}
