/*
 * Converts lengths between DIPs and mm, in, pt or px for display, and parses typed lengths,
 * including sums of terms, into DIPs. Fmt and TryParse both go through ToPx and FromPx. PagePreset
 * matches a page size to a named preset in either orientation.
 */
using System;
using System.Globalization;

namespace Dratazo.Layout
{
    /// <summary>All geometry lives in DIPs (96 dpi). Units are a display concern, not a storage one.</summary>
    public static class Units
    {
        public static readonly string[] All = { "mm", "in", "pt", "px" };

        /// <summary>
        /// 25.4 mm and 72 pt make one inch. 10 mm gives 10 * 96 / 25.4 ≈ 37.8 px. An unknown unit
        /// returns the value unchanged, as px.
        /// </summary>
        public static double ToPx(double v, string u)
        {
            switch (u) { case "mm": return v * 96 / 25.4; case "in": return v * 96; case "pt": return v * 96 / 72; default: return v; }
        }
        public static double FromPx(double px, string u)
        {
            switch (u) { case "mm": return px * 25.4 / 96; case "in": return px / 96; case "pt": return px * 72 / 96; default: return px; }
        }
        public static string Fmt(double px, string u)
        {
            double v = FromPx(px, u);
            // Inches keep up to three decimals, px one, and mm or pt two. Invariant culture always
            // writes '.' as the decimal point.
            string f = u == "in" ? "0.###" : u == "px" ? "0.#" : "0.##";
            return v.ToString(f, CultureInfo.InvariantCulture);
        }
        public static string FmtU(double px, string u) { return Fmt(px, u) + " " + u; }

        /// <summary>Accepts "12mm", "0.5 in", "144" — bare numbers take the unit at the end of the input, else the fallback. So does a sum such as "45mm+12.5".</summary>
        public static bool TryParse(string s, string defUnit, out double px)
        {
            px = 0;
            if (s == null) return false;
            // Commas become decimal points, and a double quote becomes "in", so 2" reads as 2in.
            s = s.Trim().ToLowerInvariant().Replace(',', '.').Replace("\"", "in");
            if (s.Length == 0) return false;
            string u = defUnit;
            // The suffix of the whole input sets the unit for bare terms. "10+2mm" reads 10 as mm.
            // "45mm+12.5" ends without a unit, so 12.5 takes defUnit.
            foreach (var cand in new[] { "mm", "in", "pt", "px" })
                if (s.EndsWith(cand)) { u = cand; break; }
            double sum = 0; int i = 0; bool any = false;
            while (i < s.Length)
            {
                int sgn = 1;
                // Leading signs and spaces are consumed, and each '-' flips the sign, so "--5"
                // adds +5.
                while (i < s.Length && (s[i] == '+' || s[i] == '-' || s[i] == ' ')) { if (s[i] == '-') sgn = -sgn; i++; }
                int st = i;
                while (i < s.Length && s[i] != '+' && !(s[i] == '-' && i != st)) i++;
                string term = s.Substring(st, i - st).Trim();
                // An empty term, such as the one after a trailing '+', is skipped.
                if (term.Length == 0) continue;
                string tu = u;
                foreach (var cand in new[] { "mm", "in", "pt", "px" })
                    if (term.EndsWith(cand)) { tu = cand; term = term.Substring(0, term.Length - 2).Trim(); break; }
                double v;
                // One unparseable term rejects the whole input, and px is left at 0.
                if (!double.TryParse(term, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
                sum += sgn * ToPx(v, tu); any = true;
            }
            px = sum;
            // Input holding only signs or spaces, such as "+", produces no term and returns false.
            return any;
        }
    }

    public class PagePreset
    {
        public string Name;
        public double Wmm, Hmm;
        public PagePreset(string n, double w, double h) { Name = n; Wmm = w; Hmm = h; }
        public static readonly PagePreset[] All =
        {
            new PagePreset("A3", 297, 420),
            new PagePreset("A4", 210, 297),
            new PagePreset("A5", 148, 210),
            new PagePreset("Letter", 215.9, 279.4),
            new PagePreset("Legal", 215.9, 355.6),
            new PagePreset("Tabloid", 279.4, 431.8),
            new PagePreset("Business card", 85, 55),
            new PagePreset("Custom", 0, 0)
        };
        /// <summary>
        /// Each side must be within 1 DIP, with width and height also tried swapped for landscape.
        /// The zero-sized Custom entry is skipped. A4 is about 793.7 × 1122.5 px. The method
        /// returns "Custom" when no preset fits.
        /// </summary>
        public static string Match(double wPx, double hPx)
        {
            foreach (var p in All)
            {
                if (p.Wmm == 0) continue;
                double W = Units.ToPx(p.Wmm, "mm"), H = Units.ToPx(p.Hmm, "mm");
                if ((Math.Abs(W - wPx) < 1 && Math.Abs(H - hPx) < 1) || (Math.Abs(H - wPx) < 1 && Math.Abs(W - hPx) < 1)) return p.Name;
            }
            return "Custom";
        }
    }
}
