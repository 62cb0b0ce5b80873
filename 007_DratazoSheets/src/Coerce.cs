/*
 * Converts spreadsheet cell values (null for blank, double, bool, string, ErrorValue, RangeValue)
 * into the single type a formula step needs. Num and Bool report failure by returning an
 * ErrorValue and pass the converted value through an out parameter, returning null on success, so
 * callers must test the return before using the value. Compare puts all types in one order:
 * numbers before strings before booleans before errors, with a blank taking the shape of the other
 * operand.
 */
using System;

namespace Dratazo.Sheets
{
    public static class Coerce
    {
        public static object Finite(double d)
        {
            // NaN and both infinities become #NUM!, so a double of +Infinity comes back as
            // ErrorValue.Num instead of a number.
            if (double.IsNaN(d) || double.IsInfinity(d)) return ErrorValue.Num;
            return d;
        }

        // Collapse a 1×1 range to its scalar; a bigger range is a #VALUE! when
        // a scalar is required.
        public static object Scalar(object v)
        {
            var r = v as RangeValue;
            if (r != null)
                return r.Range.IsSingle ? r.Get(0, 0) : (object)ErrorValue.Value;
            return v;
        }

        public static ErrorValue Num(object v, out double d)
        {
            d = 0;
            // Blank counts as 0 with no error, unlike an all-space string, which gives #VALUE!.
            if (v == null) return null;
            if (v is double) { d = (double)v; return null; }
            if (v is bool) { d = (bool)v ? 1 : 0; return null; }
            var err = v as ErrorValue;
            if (err != null) return err;
            var s = v as string;
            if (s != null)
            {
                if (s.Trim().Length == 0) return ErrorValue.Value;
                NumberFormat f;
                int o;
                // The format and the other out value are discarded and only a double result
                // counts; any other parsed kind gives #VALUE!.
                object num = Formatter.ParseInput(s, out f, out o);
                if (num is double) { d = (double)num; return null; }
                return ErrorValue.Value;
            }
            // Any other kind, such as a RangeValue, gives #VALUE!; ranges must be passed through
            // Scalar first.
            return ErrorValue.Value;
        }

        public static string Text(object v)
        {
            if (v == null) return "";
            if (v is double) return Formatter.General((double)v);
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            return v.ToString();
        }

        public static ErrorValue Bool(object v, out bool b)
        {
            b = false;
            if (v == null) return null;
            if (v is bool) { b = (bool)v; return null; }
            // Any nonzero number is TRUE, so 0.5 and -1 both give true.
            if (v is double) { b = (double)v != 0; return null; }
            var err = v as ErrorValue;
            if (err != null) return err;
            var s = v as string;
            if (s != null)
            {
                // Only the words TRUE and FALSE, in any case, convert; "1" or "yes" fall through
                // to #VALUE!.
                if (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase)) { b = true; return null; }
                if (string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase)) { b = false; return null; }
            }
            return ErrorValue.Value;
        }

        static int Rank(object v)
        {
            if (v is double) return 0;
            if (v is string) return 1;
            if (v is bool) return 2;
            return 3; // error
        }

        // Blank coerces to whatever the other side is, so "" = 0 and "" = FALSE
        // are both TRUE while "" = 1 is false.
        static object BlankLike(object o)
        {
            if (o is string) return "";
            if (o is bool) return false;
            return 0.0;
        }

        public static int Compare(object a, object b)
        {
            // Two blanks are equal; otherwise a blank is replaced by the empty value of the other
            // side's type before ranking.
            if (a == null && b == null) return 0;
            if (a == null) a = BlankLike(b);
            if (b == null) b = BlankLike(a);
            int ra = Rank(a), rb = Rank(b);
            // Different types order by rank alone, so Compare(5.0, "a") is negative and
            // Compare(true, "z") is positive whatever the values.
            if (ra != rb) return ra.CompareTo(rb);
            switch (ra)
            {
                case 0: return ((double)a).CompareTo((double)b);
                // Text compares without regard to case, so "apple" and "APPLE" are equal.
                case 1: return string.Compare((string)a, (string)b, StringComparison.InvariantCultureIgnoreCase);
                case 2: return ((bool)a).CompareTo((bool)b);
                // Errors order by their ToString text, compared ordinally.
                default: return string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal);
            }
        }
    }
}
