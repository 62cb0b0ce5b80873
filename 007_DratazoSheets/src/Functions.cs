/*
 * Implements the built-in spreadsheet functions and registers each one, with its category,
 * argument limits, syntax text and help, in a name lookup table and an ordered list. Each function
 * is a lambda or method that takes an evaluation context and the unevaluated argument nodes. Each
 * one therefore decides whether to evaluate an argument as a scalar through Arg or as a range
 * through RangeArg or EvalArg. Shared helpers coerce arguments, flatten ranges into number lists,
 * round in decimal, parse COUNTIF-style criteria and scan ranges for lookups. Errors are returned
 * early as ErrorValue results; only the date functions catch exceptions, and they map them to
 * #NUM!.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dratazo.Sheets
{
    /// <summary>The spreadsheet function library: metadata plus implementation.</summary>
    public static class Functions
    {
        /// <summary>
        /// Keyed by the exact registered name with the default case-sensitive comparer, so
        /// Find("SUM") succeeds while Find("sum") returns null.
        /// </summary>
        private static readonly Dictionary<string, FunctionDef> _all = new Dictionary<string, FunctionDef>();

        /// <summary>
        /// Holds the definitions in the order Reg was called. If a name were registered twice it
        /// would appear twice here, while _all would keep only the later one.
        /// </summary>
        public static readonly List<FunctionDef> List = new List<FunctionDef>();

        /// <summary>
        /// Returns null for an unknown name instead of throwing. A null name would make TryGetValue
        /// throw, because Dictionary rejects null keys.
        /// </summary>
        public static FunctionDef Find(string name)
        {
            FunctionDef f;
            return _all.TryGetValue(name, out f) ? f : null;
        }

        /// <summary>
        /// Checks membership in a fixed set that is kept apart from the registry, so a name can be
        /// marked newer whether or not Reg registered it.
        /// </summary>
        public static bool IsNewer(string name) { return _newer.Contains(name); }

        /// <summary>
        /// Shared by RAND and RANDBETWEEN. Each use is wrapped in lock (_rnd) because a
        /// System.Random instance is not thread-safe.
        /// </summary>
        private static readonly Random _rnd = new Random();
        private static readonly HashSet<string> _newer = new HashSet<string>
        {
            "CONCAT", "TEXTJOIN", "IFS", "MAXIFS", "MINIFS", "IFNA", "XLOOKUP", "SWITCH"
        };

        // ------------------------- registration ------------------------------

        private static void Reg(string cat, string name, int min, int max, string syntax, string help, SheetFunction fn)
        {
            // The indexer assignment replaces any earlier entry with the same name instead of
            // throwing as Add would, so the definition becomes reachable both through Find and
            // through List.
            var d = new FunctionDef { Name = name, Category = cat, Min = min, Max = max, Syntax = syntax, Help = help, Fn = fn };
            _all[name] = d;
            List.Add(d);
        }

        /// <summary>
        /// Static field initializers run before this body, so _all, List, _rnd and _newer already
        /// exist when the Reg calls below use them.
        /// </summary>
        static Functions()
        {
            // ---- math and statistics ----
            Reg("Math", "SUM", 1, 255, "SUM(number1, [number2], ...)", "Adds all the numbers.", (c, a) => Aggregate(c, a, l =>
            {
                double s = 0;
                foreach (double d in l) s += d;
                return s;
            }));
            Reg("Statistical", "AVERAGE", 1, 255, "AVERAGE(number1, [number2], ...)", "Arithmetic mean of the numbers.", (c, a) => Aggregate(c, a, l =>
            {
                // Unlike SUM, an empty number list, such as a range holding only text, gives
                // #DIV/0! rather than 0.
                if (l.Count == 0) return ErrorValue.Div0;
                double s = 0;
                foreach (double d in l) s += d;
                return s / l.Count;
            }));
            Reg("Statistical", "MIN", 1, 255, "MIN(number1, ...)", "Smallest number.", (c, a) => Aggregate(c, a, l =>
            {
                // MIN and MAX of no numbers yield 0. Otherwise the scan starts from the first
                // value, so a negative-only list works: {-3,-8} gives -8 here and -3 for MAX.
                if (l.Count == 0) return 0.0;
                double m = l[0];
                foreach (double d in l) m = Math.Min(m, d);
                return m;
            }));
            Reg("Statistical", "MAX", 1, 255, "MAX(number1, ...)", "Largest number.", (c, a) => Aggregate(c, a, l =>
            {
                if (l.Count == 0) return 0.0;
                double m = l[0];
                foreach (double d in l) m = Math.Max(m, d);
                return m;
            }));
            Reg("Statistical", "COUNT", 1, 255, "COUNT(value1, ...)", "Counts cells that contain numbers.", (c, a) =>
            {
                // Range cells count only when they already hold a double, so numeric-looking text
                // inside a range is not counted. A direct argument counts when Coerce.Num accepts
                // it. Null and error arguments are skipped, never returned.
                int n = 0;
                foreach (Node node in a)
                {
                    object v = node.EvalArg(c);
                    var rng = v as RangeValue;
                    if (rng != null)
                    {
                        foreach (object o in rng.Values()) if (o is double) n++;
                    }
                    else if (v != null && !(v is ErrorValue))
                    {
                        double d;
                        if (Coerce.Num(v, out d) == null) n++;
                    }
                }
                return (double)n;
            });
            Reg("Statistical", "COUNTA", 1, 255, "COUNTA(value1, ...)", "Counts cells that are not empty.", (c, a) =>
            {
                int n = 0;
                foreach (Node node in a)
                {
                    // An empty argument slot is skipped. Any other non-range argument counts as
                    // one whatever its value, including an error or an empty result.
                    if (node is BlankNode) continue;
                    object v = node.EvalArg(c);
                    var rng = v as RangeValue;
                    if (rng != null)
                    {
                        // Only the used part of the range is scanned, and each cell is checked
                        // with Sheet.IsBlank at its absolute position, Row1 + i and Col1 + j.
                        int rows = rng.UsedRows, cols = rng.UsedCols;
                        for (int i = 0; i < rows; i++)
                            for (int j = 0; j < cols; j++)
                                if (!rng.Sheet.IsBlank(rng.Range.Row1 + i, rng.Range.Col1 + j)) n++;
                    }
                    else n++;
                }
                return (double)n;
            });
            Reg("Statistical", "COUNTBLANK", 1, 1, "COUNTBLANK(range)", "Counts empty cells in a range.", (c, a) =>
            {
                RangeValue rng = RangeArg(c, a, 0);
                if (rng == null) return ErrorValue.Value;
                // Counts the values from Values() that are neither null nor empty text and
                // subtracts that count from the full Area. For example, a 10-cell range with 3
                // filled cells gives 7.
                long filled = 0;
                foreach (object v in rng.Values())
                {
                    if (v != null && !(v is string && ((string)v).Length == 0)) filled++;
                }
                return (double)(rng.Range.Area - filled);
            });
            Reg("Math", "PRODUCT", 1, 255, "PRODUCT(number1, ...)", "Multiplies all the numbers.", (c, a) => Aggregate(c, a, l =>
            {
                // An empty list returns 0, not 1. The running product goes through Coerce.Finite
                // before it is returned.
                if (l.Count == 0) return 0.0;
                double p = 1;
                foreach (double d in l) p *= d;
                return Coerce.Finite(p);
            }));
            Reg("Statistical", "MEDIAN", 1, 255, "MEDIAN(number1, ...)", "Middle value of the numbers.", (c, a) => Aggregate(c, a, l =>
            {
                if (l.Count == 0) return ErrorValue.Num;
                // Sorting in place is harmless because Aggregate builds a fresh list for each
                // call. With an even count the two middle values are averaged: {1,3,5,7} gives mid
                // = 2 and (3+5)/2 = 4.
                l.Sort();
                int mid = l.Count / 2;
                return l.Count % 2 == 1 ? l[mid] : (l[mid - 1] + l[mid]) / 2;
            }));
            Reg("Statistical", "STDEV", 1, 255, "STDEV(number1, ...)", "Sample standard deviation.", (c, a) => Aggregate(c, a, l =>
            {
                // The sample formula divides by n - 1, hence the minimum of two numbers. For
                // {2,4,4,4,5,5,7,9} the mean is 5, the squared deviations sum to 32, and the
                // square root of 32/7 is about 2.138.
                if (l.Count < 2) return ErrorValue.Div0;
                double mean = 0;
                foreach (double d in l) mean += d;
                mean /= l.Count;
                double sq = 0;
                foreach (double d in l) sq += (d - mean) * (d - mean);
                return Math.Sqrt(sq / (l.Count - 1));
            }));
            Reg("Statistical", "LARGE", 2, 2, "LARGE(array, k)", "k-th largest value.", (c, a) =>
            {
                var l = new List<double>();
                // Only the first argument is flattened through Nums, so text and logical cells in
                // the array are ignored while an error cell aborts with that error.
                ErrorValue err = Nums(c, new[] { a[0] }, l);
                if (err != null) return err;
                double k;
                err = NumArg(c, a, 1, out k);
                if (err != null) return err;
                l.Sort();
                l.Reverse();
                // k is rounded up before it becomes a zero-based index into the descending list. k
                // = 1.2 gives index 1, the second largest. A k of 0 or less, or above the count,
                // gives #NUM!.
                int i = (int)Math.Ceiling(k) - 1;
                if (i >= 0 && i < l.Count) return l[i];
                return ErrorValue.Num;
            });
            Reg("Statistical", "SMALL", 2, 2, "SMALL(array, k)", "k-th smallest value.", (c, a) =>
            {
                var l = new List<double>();
                ErrorValue err = Nums(c, new[] { a[0] }, l);
                if (err != null) return err;
                double k;
                err = NumArg(c, a, 1, out k);
                if (err != null) return err;
                l.Sort();
                // Uses the same indexing as LARGE on the ascending list: SMALL({5,1,3}, 2) sorts
                // to {1,3,5} and returns 3.
                int i = (int)Math.Ceiling(k) - 1;
                if (i >= 0 && i < l.Count) return l[i];
                return ErrorValue.Num;
            });
            Reg("Math", "SUMPRODUCT", 1, 30, "SUMPRODUCT(array1, [array2], ...)", "Sum of products of corresponding values.", (c, a) =>
            {
                var ranges = new List<RangeValue>();
                foreach (Node node in a)
                {
                    // Every argument must evaluate to a range, or the result is #VALUE!. All
                    // ranges must then share the first range's Rows and Cols before any product is
                    // formed.
                    var rng = node.EvalArg(c) as RangeValue;
                    if (rng == null) return ErrorValue.Value;
                    ranges.Add(rng);
                }
                foreach (RangeValue rng in ranges)
                {
                    if (rng.Rows != ranges[0].Rows || rng.Cols != ranges[0].Cols) return ErrorValue.Value;
                }
                double sum = 0;
                // Covers the used extent of the first range and reads every range at the same
                // relative cell. A non-number multiplies the product by 0 and an error is returned
                // at once, so {1,2} and {3,"x"} give 1*3 + 2*0 = 3.
                int rows = ranges[0].UsedRows, cols = ranges[0].UsedCols;
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        double prod = 1;
                        foreach (RangeValue rng in ranges)
                        {
                            object v = rng.Get(i, j);
                            if (v is ErrorValue) return v;
                            prod *= v is double ? (double)v : 0;
                        }
                        sum += prod;
                    }
                return sum;
            });
            Reg("Math", "ROUND", 2, 2, "ROUND(number, digits)", "Rounds to a number of digits.", (c, a) =>
            {
                double x, digits;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                err = NumArg(c, a, 1, out digits);
                if (err != null) return err;
                // Mode 0 rounds half away from zero, 1 rounds away from zero and -1 rounds toward
                // zero; RoundTo applies the mode.
                return RoundTo(x, digits, 0);
            });
            Reg("Math", "ROUNDUP", 2, 2, "ROUNDUP(number, digits)", "Rounds away from zero.", (c, a) =>
            {
                double x, digits;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                err = NumArg(c, a, 1, out digits);
                if (err != null) return err;
                return RoundTo(x, digits, 1);
            });
            Reg("Math", "ROUNDDOWN", 2, 2, "ROUNDDOWN(number, digits)", "Rounds toward zero.", (c, a) =>
            {
                double x, digits;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                err = NumArg(c, a, 1, out digits);
                if (err != null) return err;
                return RoundTo(x, digits, -1);
            });
            Reg("Math", "INT", 1, 1, "INT(number)", "Rounds down to the nearest integer.", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                // Uses floor rather than truncation, so INT(-2.5) is -3.
                return Math.Floor(x);
            });
            Reg("Math", "ABS", 1, 1, "ABS(number)", "Absolute value.", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                return Math.Abs(x);
            });
            Reg("Math", "SQRT", 1, 1, "SQRT(number)", "Square root.", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                // Negative input gives #NUM! instead of the NaN that Math.Sqrt returns.
                if (x < 0) return ErrorValue.Num;
                return Math.Sqrt(x);
            });
            Reg("Math", "POWER", 2, 2, "POWER(number, power)", "Number raised to a power.", (c, a) =>
            {
                double x, p;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                err = NumArg(c, a, 1, out p);
                if (err != null) return err;
                // Zero raised to a negative power is reported as #DIV/0! before Math.Pow, which
                // would return infinity. Every other result goes through Coerce.Finite.
                if (x == 0 && p < 0) return ErrorValue.Div0;
                return Coerce.Finite(Math.Pow(x, p));
            });
            Reg("Math", "MOD", 2, 2, "MOD(number, divisor)", "Remainder after division.", (c, a) =>
            {
                double x, div;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                err = NumArg(c, a, 1, out div);
                if (err != null) return err;
                if (div == 0) return ErrorValue.Div0;
                // A floored remainder whose sign follows the divisor. MOD(-7,3) = -7 -
                // 3*floor(-2.33) = -7 + 9 = 2, and MOD(7,-3) = 7 - (-3)*(-3) = -2.
                return x - div * Math.Floor(x / div);
            });
            Reg("Math", "PI", 0, 0, "PI()", "The number pi.", (c, a) => Math.PI);
            Reg("Math", "RAND", 0, 0, "RAND()", "Random number between 0 and 1.", (c, a) =>
            {
                lock (_rnd) return _rnd.NextDouble();
            });
            Reg("Math", "RANDBETWEEN", 2, 2, "RANDBETWEEN(bottom, top)", "Random integer between two numbers.", (c, a) =>
            {
                double bottom, top;
                ErrorValue err = NumArg(c, a, 0, out bottom);
                if (err != null) return err;
                err = NumArg(c, a, 1, out top);
                if (err != null) return err;
                // The bounds move inward to whole numbers, and Random.Next excludes its upper
                // limit, hence hi + 1. Bottom 1.2 and top 3.8 give 2 or 3. When no integer lies
                // between the bounds, the result is #NUM!.
                int lo = (int)Math.Ceiling(bottom);
                int hi = (int)Math.Floor(top);
                if (hi < lo) return ErrorValue.Num;
                lock (_rnd) return (double)_rnd.Next(lo, hi + 1);
            });
            Reg("Math", "EXP", 1, 1, "EXP(number)", "e raised to a power.", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                return Coerce.Finite(Math.Exp(x));
            });
            Reg("Math", "LN", 1, 1, "LN(number)", "Natural logarithm.", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                if (x <= 0) return ErrorValue.Num;
                return Math.Log(x);
            });
            Reg("Math", "LOG10", 1, 1, "LOG10(number)", "Base-10 logarithm.", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                if (x <= 0) return ErrorValue.Num;
                return Math.Log10(x);
            });
            Reg("Math", "SIGN", 1, 1, "SIGN(number)", "Sign of a number (1, 0 or -1).", (c, a) =>
            {
                double x;
                ErrorValue err = NumArg(c, a, 0, out x);
                if (err != null) return err;
                return (double)Math.Sign(x);
            });

            // ---- logical ----
            Reg("Logical", "IF", 2, 3, "IF(test, value_if_true, [value_if_false])", "Returns one value if the test is TRUE and another if FALSE.", (c, a) =>
            {
                bool test;
                // The test is coerced to a logical first. An error there is returned without
                // evaluating either branch; otherwise only the chosen branch is evaluated.
                ErrorValue err = Coerce.Bool(Arg(c, a, 0), out test);
                if (err != null) return err;
                if (test)
                {
                    // A present but blank branch, as in IF(A1,,x), yields 0, and so does a branch
                    // that evaluates to null.
                    if (!Has(a, 1)) return 0.0;
                    return Arg(c, a, 1) ?? (object)0.0;
                }
                // With only two arguments, a false test returns the logical FALSE. A blank third
                // argument returns 0 instead.
                if (a.Length < 3) return false;
                if (!Has(a, 2)) return 0.0;
                return Arg(c, a, 2) ?? (object)0.0;
            });
            Reg("Logical", "IFERROR", 2, 2, "IFERROR(value, value_if_error)", "Returns the second value if the first is an error.", (c, a) =>
            {
                object v = Arg(c, a, 0);
                // The fallback is evaluated only when the first value is an error of any kind. A
                // null first value becomes 0.
                if (v is ErrorValue) return Arg(c, a, 1) ?? (object)0.0;
                return v ?? (object)0.0;
            });
            Reg("Logical", "IFNA", 2, 2, "IFNA(value, value_if_na)", "Returns the second value if the first is #N/A.", (c, a) =>
            {
                object v = Arg(c, a, 0);
                // Compares by reference against the shared ErrorValue.NA instance, so only that
                // instance selects the fallback and every other error passes through.
                if (v == (object)ErrorValue.NA) return Arg(c, a, 1) ?? (object)0.0;
                return v ?? (object)0.0;
            });
            Reg("Logical", "AND", 1, 255, "AND(logical1, ...)", "TRUE if all arguments are TRUE.", (c, a) =>
            {
                bool any = false;
                bool result = true;
                // AllValues evaluates lazily, so arguments after a returned error are never
                // evaluated. Blanks and text, in ranges or given directly, are skipped. If no
                // logical value remains, the result is #VALUE!.
                foreach (object v in AllValues(c, a))
                {
                    if (v == null || v is string) continue;
                    bool b;
                    ErrorValue err = Coerce.Bool(v, out b);
                    if (err != null) return err;
                    any = true;
                    result &= b;
                }
                if (!any) return ErrorValue.Value;
                return result;
            });
            Reg("Logical", "OR", 1, 255, "OR(logical1, ...)", "TRUE if any argument is TRUE.", (c, a) =>
            {
                bool any = false;
                bool result = false;
                foreach (object v in AllValues(c, a))
                {
                    if (v == null || v is string) continue;
                    bool b;
                    ErrorValue err = Coerce.Bool(v, out b);
                    if (err != null) return err;
                    any = true;
                    // The loop keeps scanning after a TRUE, so a later error is still reported.
                    // AND behaves the same after a FALSE.
                    result |= b;
                }
                if (!any) return ErrorValue.Value;
                return result;
            });
            Reg("Logical", "NOT", 1, 1, "NOT(logical)", "Reverses TRUE and FALSE.", (c, a) =>
            {
                bool b;
                ErrorValue err = Coerce.Bool(Arg(c, a, 0), out b);
                if (err != null) return err;
                return !b;
            });
            Reg("Logical", "TRUE", 0, 0, "TRUE()", "The logical value TRUE.", (c, a) => true);
            Reg("Logical", "FALSE", 0, 0, "FALSE()", "The logical value FALSE.", (c, a) => false);

            // ---- information ----
            Reg("Information", "ISBLANK", 1, 1, "ISBLANK(value)", "TRUE if the cell is empty.", (c, a) => Arg(c, a, 0) == null);
            // These tests inspect the value after Coerce.Scalar. ISBLANK above is true only for
            // null, so empty text is not blank.
            Reg("Information", "ISNUMBER", 1, 1, "ISNUMBER(value)", "TRUE if the value is a number.", (c, a) => Arg(c, a, 0) is double);
            Reg("Information", "ISTEXT", 1, 1, "ISTEXT(value)", "TRUE if the value is text.", (c, a) => Arg(c, a, 0) is string);
            Reg("Information", "ISERROR", 1, 1, "ISERROR(value)", "TRUE if the value is an error.", (c, a) => Arg(c, a, 0) is ErrorValue);
            Reg("Information", "NA", 0, 0, "NA()", "The #N/A error value.", (c, a) => ErrorValue.NA);

            Reg("Lookup", "CHOOSE", 2, 255, "CHOOSE(index, value1, ...)", "Picks a value from a list by position.", (c, a) =>
            {
                double idx;
                ErrorValue err = NumArg(c, a, 0, out idx);
                if (err != null) return err;
                // The index is truncated. Because a[0] holds the index itself, a[i] is the i-th
                // value: CHOOSE(2, x, y) evaluates only y. An index below 1 or past the last value
                // gives #VALUE!.
                int i = (int)idx;
                if (i < 1 || i >= a.Length) return ErrorValue.Value;
                // The chosen node goes through Eval rather than Arg, so its result skips
                // Coerce.Scalar; only null is replaced, by 0.
                return a[i].Eval(c) ?? (object)0.0;
            });

            // ---- text ----
            Reg("Text", "LEN", 1, 1, "LEN(text)", "Number of characters.", (c, a) =>
            {
                string s;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                return (double)s.Length;
            });
            Reg("Text", "UPPER", 1, 1, "UPPER(text)", "Converts to upper case.", (c, a) =>
            {
                string s;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                return s.ToUpperInvariant();
            });
            Reg("Text", "LOWER", 1, 1, "LOWER(text)", "Converts to lower case.", (c, a) =>
            {
                string s;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                return s.ToLowerInvariant();
            });
            Reg("Text", "PROPER", 1, 1, "PROPER(text)", "Capitalises each word.", (c, a) =>
            {
                string s;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                // Lower-casing first matters because TextInfo.ToTitleCase leaves words that are
                // entirely upper case unchanged. With it, "hELLO WORLD" becomes "Hello World".
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
            });
            Reg("Text", "TRIM", 1, 1, "TRIM(text)", "Removes extra spaces.", (c, a) =>
            {
                string s;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                // Handles only the space character. Outer spaces are trimmed and inner runs of two
                // or more collapse to one, so "  a   b " becomes "a b"; tabs stay.
                return Regex.Replace(s.Trim(' '), " {2,}", " ");
            });
            Reg("Text", "LEFT", 1, 2, "LEFT(text, [count])", "First characters of a text.", (c, a) =>
            {
                string s;
                double n;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                // Count defaults to 1 when it is omitted or blank. Math.Min keeps the fraction
                // until the int cast truncates it, so LEFT("abc", 2.7) gives "ab". A count beyond
                // the length returns the whole text.
                err = NumArg(c, a, 1, 1, out n);
                if (err != null) return err;
                if (n < 0) return ErrorValue.Value;
                return s.Substring(0, (int)Math.Min(s.Length, n));
            });
            Reg("Text", "RIGHT", 1, 2, "RIGHT(text, [count])", "Last characters of a text.", (c, a) =>
            {
                string s;
                double n;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                err = NumArg(c, a, 1, 1, out n);
                if (err != null) return err;
                if (n < 0) return ErrorValue.Value;
                // len never exceeds the text length, so the start index s.Length - len is never
                // negative.
                int len = (int)Math.Min(s.Length, n);
                return s.Substring(s.Length - len);
            });
            Reg("Text", "MID", 3, 3, "MID(text, start, count)", "Characters from the middle of a text.", (c, a) =>
            {
                string s;
                double start, n;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                err = NumArg(c, a, 1, out start);
                if (err != null) return err;
                err = NumArg(c, a, 2, out n);
                if (err != null) return err;
                // start is 1-based and truncated. A start past the end yields empty text, and the
                // count is clipped to the remaining characters: MID("abcdef", 5, 10) takes from 4
                // a length of min(10, 2), giving "ef".
                if (start < 1 || n < 0) return ErrorValue.Value;
                int from = (int)start - 1;
                if (from >= s.Length) return "";
                return s.Substring(from, (int)Math.Min(n, s.Length - from));
            });
            Reg("Text", "CONCAT", 1, 255, "CONCAT(text1, ...)", "Joins texts and ranges.", (c, a) =>
            {
                var sb = new StringBuilder();
                foreach (Node node in a)
                {
                    object v = node.EvalArg(c);
                    var rng = v as RangeValue;
                    if (rng != null)
                    {
                        // Ranges are read row by row over their used extent. The first error cell
                        // stops the join and is returned.
                        int rows = rng.UsedRows, cols = rng.UsedCols;
                        for (int i = 0; i < rows; i++)
                            for (int j = 0; j < cols; j++)
                            {
                                object o = rng.Get(i, j);
                                if (o is ErrorValue) return o;
                                sb.Append(Coerce.Text(o));
                            }
                    }
                    else
                    {
                        if (v is ErrorValue) return v;
                        sb.Append(Coerce.Text(v));
                    }
                }
                return sb.ToString();
            });
            Reg("Text", "CONCATENATE", 1, 255, "CONCATENATE(text1, ...)", "Joins texts.", (c, a) =>
            {
                var sb = new StringBuilder();
                for (int i = 0; i < a.Length; i++)
                {
                    // Each argument goes through Arg, so unlike CONCAT no argument is walked cell
                    // by cell; each one is reduced by Coerce.Scalar.
                    object v = Arg(c, a, i);
                    if (v is ErrorValue) return v;
                    sb.Append(Coerce.Text(v));
                }
                return sb.ToString();
            });
            Reg("Text", "TEXTJOIN", 3, 255, "TEXTJOIN(delimiter, ignore_empty, text1, ...)", "Joins texts with a delimiter.", (c, a) =>
            {
                string delim;
                ErrorValue err = TextArg(c, a, 0, out delim);
                if (err != null) return err;
                bool ignoreEmpty;
                err = Coerce.Bool(Arg(c, a, 1), out ignoreEmpty);
                if (err != null) return err;
                var parts = new List<string>();
                // The registered minimum of three arguments keeps rest non-negative. Everything
                // from the third argument on is flattened through AllValues, with ranges read cell
                // by cell.
                var rest = new Node[a.Length - 2];
                Array.Copy(a, 2, rest, 0, rest.Length);
                foreach (object v in AllValues(c, rest))
                {
                    if (v is ErrorValue) return v;
                    string s = Coerce.Text(v);
                    // With ignore_empty TRUE, values whose text form has length 0 are dropped.
                    // Otherwise they leave adjacent delimiters, as in "a,,b".
                    if (!ignoreEmpty || s.Length != 0) parts.Add(s);
                }
                return string.Join(delim, parts.ToArray());
            });
            Reg("Text", "TEXT", 2, 2, "TEXT(value, format)", "Formats a number as text, e.g. TEXT(A1,\"0.00\").", (c, a) =>
            {
                object v = Arg(c, a, 0);
                if (v is ErrorValue) return v;
                string format;
                ErrorValue err = TextArg(c, a, 1, out format);
                if (err != null) return err;
                double d;
                // A value that Coerce.Num rejects is returned as its own text rather than as an
                // error; only numeric values reach Formatter.Custom.
                if (Coerce.Num(v, out d) != null) return Coerce.Text(v);
                return Formatter.Custom(d, format);
            });
            Reg("Text", "VALUE", 1, 1, "VALUE(text)", "Converts text to a number.", (c, a) =>
            {
                double d;
                ErrorValue err = Coerce.Num(Arg(c, a, 0), out d);
                if (err != null) return err;
                return d;
            });
            Reg("Text", "SUBSTITUTE", 3, 4, "SUBSTITUTE(text, old, new, [instance])", "Replaces old text with new text.", (c, a) =>
            {
                string s, oldText, newText;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                err = TextArg(c, a, 1, out oldText);
                if (err != null) return err;
                err = TextArg(c, a, 2, out newText);
                if (err != null) return err;
                // string.Replace throws on an empty old value, so an empty search text returns the
                // input unchanged.
                if (oldText.Length == 0) return s;
                if (!Has(a, 3)) return s.Replace(oldText, newText);
                double instance;
                err = NumArg(c, a, 3, out instance);
                if (err != null) return err;
                if (instance < 1) return ErrorValue.Value;
                int pos = -1;
                // Each ordinal search starts one past the previous hit, so overlapping matches
                // count, and the instance is truncated. SUBSTITUTE("a-b-c","-","+",2) finds index
                // 1 and then 3 and gives "a-b+c". With fewer occurrences, the text is returned
                // unchanged.
                for (int i = 0; i < (int)instance; i++)
                {
                    pos = s.IndexOf(oldText, pos + 1, StringComparison.Ordinal);
                    if (pos < 0) return s;
                }
                return s.Substring(0, pos) + newText + s.Substring(pos + oldText.Length);
            });
            Reg("Text", "REPT", 2, 2, "REPT(text, times)", "Repeats a text.", (c, a) =>
            {
                string s;
                double n;
                ErrorValue err = TextArg(c, a, 0, out s);
                if (err != null) return err;
                err = NumArg(c, a, 1, out n);
                if (err != null) return err;
                // The length check runs in double before the int cast, which keeps the output
                // within 32767 characters. times is truncated, so REPT("ab", 2.9) gives "abab".
                if (n < 0 || s.Length * n > 32767) return ErrorValue.Value;
                return Repeat(s, (int)n);
            });
            Reg("Text", "FIND", 2, 3, "FIND(find, within, [start])", "Position of a text (case-sensitive).", (c, a) =>
            {
                string find, within;
                double start;
                ErrorValue err = TextArg(c, a, 0, out find);
                if (err != null) return err;
                err = TextArg(c, a, 1, out within);
                if (err != null) return err;
                err = NumArg(c, a, 2, 1, out start);
                if (err != null) return err;
                // start may equal length + 1, where only empty search text matches. Empty search
                // text returns start itself, because IndexOf of an empty string returns its start
                // index. Positions are 1-based, and a miss gives #VALUE!, not #N/A.
                if (start < 1 || start > within.Length + 1) return ErrorValue.Value;
                int pos = within.IndexOf(find, (int)start - 1, StringComparison.Ordinal);
                if (pos >= 0) return (double)(pos + 1);
                return ErrorValue.Value;
            });
            Reg("Text", "SEARCH", 2, 3, "SEARCH(find, within, [start])", "Position of a text (not case-sensitive).", (c, a) =>
            {
                string find, within;
                double start;
                ErrorValue err = TextArg(c, a, 0, out find);
                if (err != null) return err;
                err = TextArg(c, a, 1, out within);
                if (err != null) return err;
                err = NumArg(c, a, 2, 1, out start);
                if (err != null) return err;
                if (start < 1 || start > within.Length + 1) return ErrorValue.Value;
                // Differs from FIND only in the case-insensitive ordinal comparison; * and ? are
                // matched literally.
                int pos = within.IndexOf(find, (int)start - 1, StringComparison.OrdinalIgnoreCase);
                if (pos >= 0) return (double)(pos + 1);
                return ErrorValue.Value;
            });
            Reg("Text", "EXACT", 2, 2, "EXACT(text1, text2)", "TRUE if two texts are exactly the same.", (c, a) =>
            {
                string s1, s2;
                ErrorValue err = TextArg(c, a, 0, out s1);
                if (err != null) return err;
                err = TextArg(c, a, 1, out s2);
                if (err != null) return err;
                // The == operator compares ordinally, so case must match.
                return s1 == s2;
            });

            // ---- date ----
            Reg("Date", "TODAY", 0, 0, "TODAY()", "Today's date.", (c, a) => DateTime.Today.ToOADate());
            // Dates are OLE Automation day numbers produced by ToOADate. TODAY above uses midnight
            // of the local date, and NOW keeps the time as the fraction.
            Reg("Date", "NOW", 0, 0, "NOW()", "Current date and time.", (c, a) => DateTime.Now.ToOADate());
            Reg("Date", "DATE", 3, 3, "DATE(year, month, day)", "Builds a date.", BuildDate);
            Reg("Date", "YEAR", 1, 1, "YEAR(date)", "Year of a date.", (c, a) =>
            {
                double d;
                ErrorValue err = NumArg(c, a, 0, out d);
                if (err != null) return err;
                // FromOADate throws for day numbers outside its supported range, and the catch
                // turns that into #NUM!.
                try { return (double)DateTime.FromOADate(d).Year; }
                catch { return ErrorValue.Num; }
            });
            Reg("Date", "MONTH", 1, 1, "MONTH(date)", "Month of a date (1-12).", (c, a) =>
            {
                double d;
                ErrorValue err = NumArg(c, a, 0, out d);
                if (err != null) return err;
                try { return (double)DateTime.FromOADate(d).Month; }
                catch { return ErrorValue.Num; }
            });
            Reg("Date", "DAY", 1, 1, "DAY(date)", "Day of the month.", (c, a) =>
            {
                double d;
                ErrorValue err = NumArg(c, a, 0, out d);
                if (err != null) return err;
                try { return (double)DateTime.FromOADate(d).Day; }
                catch { return ErrorValue.Num; }
            });
            Reg("Date", "WEEKDAY", 1, 2, "WEEKDAY(date)", "Day of the week (1 = Sunday).", (c, a) =>
            {
                double d;
                ErrorValue err = NumArg(c, a, 0, out d);
                if (err != null) return err;
                double type;
                err = NumArg(c, a, 1, 1, out type);
                if (err != null) return err;
                int t = (int)type;
                try
                {
                    // DayOfWeek counts Sunday as 0. Type 1 gives Sunday = 1 through Saturday = 7.
                    // Type 2 gives Monday = 1 through Sunday = 7; Sunday is (0+6)%7+1 = 7. Type 3
                    // gives Monday = 0 through Sunday = 6. Types 11 to 17 start the week on Monday
                    // through Sunday; type 17 on a Sunday gives (0-7+7)%7+1 = 1. Any other type
                    // gives #NUM!.
                    int dow = (int)DateTime.FromOADate(d).DayOfWeek;
                    if (t == 1) return (double)(dow + 1);
                    if (t == 2) return (double)((dow + 6) % 7 + 1);
                    if (t == 3) return (double)((dow + 6) % 7);
                    if (t >= 11 && t <= 17) return (double)((dow - (t - 10) + 7) % 7 + 1);
                    return ErrorValue.Num;
                }
                catch { return ErrorValue.Num; }
            });

            // ---- conditional aggregation ----
            Reg("Math", "SUMIF", 2, 3, "SUMIF(range, criteria, [sum_range])", "Adds cells that meet a condition, e.g. SUMIF(A:A,\">10\").", (c, a) => IfAggregate(c, a, 0));
            // The mode number selects the result in IfAggregate: 0 sums and 1 counts. The IFS
            // forms pass the same modes to MultiIf.
            Reg("Statistical", "COUNTIF", 2, 2, "COUNTIF(range, criteria)", "Counts cells that meet a condition.", (c, a) => IfAggregate(c, a, 1));
            Reg("Statistical", "AVERAGEIF", 2, 3, "AVERAGEIF(range, criteria, [average_range])", "Average of cells that meet a condition.", (c, a) => IfAggregate(c, a, 2));
            Reg("Math", "SUMIFS", 3, 255, "SUMIFS(sum_range, range1, criteria1, ...)", "Adds cells that meet several conditions.", (c, a) => MultiIf(c, a, 0));
            Reg("Statistical", "COUNTIFS", 2, 255, "COUNTIFS(range1, criteria1, ...)", "Counts cells that meet several conditions.", (c, a) => MultiIf(c, a, 1));

            // ---- lookup ----
            Reg("Lookup", "VLOOKUP", 3, 4, "VLOOKUP(value, table, column, [approximate])", "Looks down the first column and returns a value from the same row.", (c, a) => Lookup(c, a, true));
            // Both functions use Lookup. The flag says whether the key is searched down the first
            // column or across the first row.
            Reg("Lookup", "HLOOKUP", 3, 4, "HLOOKUP(value, table, row, [approximate])", "Looks across the first row and returns a value from the same column.", (c, a) => Lookup(c, a, false));
            Reg("Lookup", "INDEX", 2, 3, "INDEX(range, row, [column])", "Value at a position inside a range.", (c, a) =>
            {
                RangeValue rng = RangeArg(c, a, 0);
                if (rng == null) return ErrorValue.Value;
                double rowArg, colArg;
                ErrorValue err = NumArg(c, a, 1, 0, out rowArg);
                if (err != null) return err;
                int row = (int)rowArg;
                int col;
                // Row defaults to 0 when blank. With two arguments, a single-row range takes the
                // number as a column, so INDEX(A1:E1, 3) gives C1. A single-column range uses
                // column 1, and any other range uses column 0, the whole row.
                if (a.Length < 3)
                {
                    if (rng.Rows == 1) { col = row; row = 1; }
                    else if (rng.Cols == 1) col = 1;
                    else col = 0;
                }
                else
                {
                    err = NumArg(c, a, 2, 0, out colArg);
                    if (err != null) return err;
                    col = (int)colArg;
                }
                // Zero means the whole dimension. Both zero return the range itself, a zero row
                // returns the chosen column, a zero column returns the chosen row, and otherwise a
                // one-cell range is built at the 1-based offset. Bounds use the full Rows and
                // Cols, and exceeding them or going negative gives #REF!.
                if (row < 0 || col < 0 || row > rng.Rows || col > rng.Cols) return ErrorValue.Ref;
                if (row == 0 && col == 0) return rng;
                if (row == 0)
                    return new RangeValue(rng.Ctx, rng.Sheet, new CellRange(rng.Range.Row1, rng.Range.Col1 + col - 1, rng.Range.Row2, rng.Range.Col1 + col - 1));
                if (col == 0)
                    return new RangeValue(rng.Ctx, rng.Sheet, new CellRange(rng.Range.Row1 + row - 1, rng.Range.Col1, rng.Range.Row1 + row - 1, rng.Range.Col2));
                return new RangeValue(rng.Ctx, rng.Sheet, new CellRange(rng.Range.Row1 + row - 1, rng.Range.Col1 + col - 1, rng.Range.Row1 + row - 1, rng.Range.Col1 + col - 1));
            });
            Reg("Lookup", "MATCH", 2, 3, "MATCH(value, range, [type])", "Position of a value in a range (type 0 = exact).", (c, a) =>
            {
                object key = Arg(c, a, 0);
                if (key is ErrorValue) return key;
                RangeValue rv = RangeArg(c, a, 1);
                if (rv == null) return ErrorValue.NA;
                double type;
                ErrorValue err = NumArg(c, a, 2, 1, out type);
                if (err != null) return err;
                // A one-row range, including a single cell, is searched across. Any other range
                // must be one column, or the result is #N/A. Only the used part is scanned, and
                // only the sign of type matters, so 0.5 acts like 1.
                bool row = rv.Rows == 1;
                if (!row && rv.Cols != 1) return ErrorValue.NA;
                int cnt = row ? rv.UsedCols : rv.UsedRows;
                int pos = Locate(key, i => row ? rv.Get(0, i) : rv.Get(i, 0), cnt, Math.Sign(type));
                // Locate's 0-based index becomes the 1-based position.
                if (pos >= 0) return (double)(pos + 1);
                return ErrorValue.NA;
            });
        }

        private static object BuildDate(Ctx c, Node[] a)
        {
            double y, m, d;
            ErrorValue err = NumArg(c, a, 0, out y);
            if (err != null) return err;
            err = NumArg(c, a, 1, out m);
            if (err != null) return err;
            err = NumArg(c, a, 2, out d);
            if (err != null) return err;
            try
            {
                // Years below 1900 are offset by 1900, so 99 means 1999. Month and day are added
                // as offsets from January 1 and may overflow: DATE(2024,14,1) is 1 February 2025
                // and DATE(2024,3,0) is 29 February 2024. Fractions are truncated, and a result
                // outside DateTime's range throws, which gives #NUM!.
                int year = (int)y;
                if (year < 1900) year += 1900;
                DateTime dt = new DateTime(year, 1, 1);
                dt = dt.AddMonths((int)m - 1);
                return dt.AddDays((int)d - 1).ToOADate();
            }
            catch
            {
                return ErrorValue.Num;
            }
        }

        // ------------------------- helpers -----------------------------------

        private static object Arg(Ctx c, Node[] a, int i) { return Coerce.Scalar(a[i].Eval(c)); }

        /// <summary>
        /// Arg above evaluates with Eval and reduces the result through Coerce.Scalar, whereas
        /// RangeArg uses EvalArg to keep a range. Has treats an index past the end and an empty
        /// slot alike as missing.
        /// </summary>
        private static bool Has(Node[] a, int i) { return i < a.Length && !(a[i] is BlankNode); }

        /// <summary>
        /// Reading a[i] past the end throws. In this file this overload is called only for
        /// positions covered by a function's registered minimum or after a Has check; optional
        /// positions use the overload below.
        /// </summary>
        private static ErrorValue NumArg(Ctx c, Node[] a, int i, out double d) { return Coerce.Num(Arg(c, a, i), out d); }

        private static ErrorValue NumArg(Ctx c, Node[] a, int i, double def, out double d)
        {
            // The default applies both when the argument is past the end and when its slot is
            // blank, as in LEFT("abc",).
            if (!Has(a, i)) { d = def; return null; }
            return Coerce.Num(Arg(c, a, i), out d);
        }

        private static ErrorValue TextArg(Ctx c, Node[] a, int i, out string s)
        {
            object v = Arg(c, a, i);
            // s is assigned before the error check so the out parameter is set on every path. An
            // error is returned as is, not converted to text.
            s = "";
            var err = v as ErrorValue;
            if (err != null) return err;
            s = Coerce.Text(v);
            return null;
        }

        private static RangeValue RangeArg(Ctx c, Node[] a, int i)
        {
            // Returns null for any argument that does not evaluate to a range. Each caller maps
            // null to its own error: #VALUE! in most, #N/A in MATCH.
            return a[i].EvalArg(c) as RangeValue;
        }

        private static ErrorValue Nums(Ctx c, Node[] a, List<double> nums)
        {
            foreach (var n in a)
            {
                // Empty slots are skipped. Range cells add only doubles, ignore text, logicals and
                // blanks, and stop at the first error cell. A direct value must pass Coerce.Num or
                // its error is returned, and a null direct value is skipped. Numbers gathered
                // before an error stay in nums, but both callers then discard them.
                if (n is BlankNode) continue;
                object v = n.EvalArg(c);
                var rng = v as RangeValue;
                if (rng != null)
                {
                    foreach (object o in rng.Values())
                    {
                        if (o is double) nums.Add((double)o);
                        else if (o is ErrorValue) return (ErrorValue)o;
                    }
                }
                else if (v != null)
                {
                    double d;
                    ErrorValue err = Coerce.Num(v, out d);
                    if (err != null) return err;
                    nums.Add(d);
                }
            }
            return null;
        }

        private static object Aggregate(Ctx c, Node[] a, Func<List<double>, object> f)
        {
            // Each aggregate lambda gets a fresh list it may sort or change, and the lambda runs
            // only when Nums found no error.
            var l = new List<double>();
            ErrorValue err = Nums(c, a, l);
            if (err != null) return err;
            return f(l);
        }

        // flattened values of all ranges (and scalars) among the arguments
        private static IEnumerable<object> AllValues(Ctx c, Node[] a)
        {
            // As an iterator, this evaluates nothing until enumeration, so a caller that returns
            // early leaves the remaining arguments unevaluated. Errors and nulls are yielded like
            // any other value.
            foreach (Node n in a)
            {
                object v = n.EvalArg(c);
                var rng = v as RangeValue;
                if (rng != null) foreach (object o in rng.Values()) yield return o;
                else yield return v;
            }
        }

        private static double RoundTo(double x, double digits, int mode)
        {
            // digits is truncated toward zero, so 1.9 means 1 and -1.9 means -1. The decimal path
            // below handles ordinary magnitudes and digit counts.
            int d = (int)Math.Truncate(digits);
            if (Math.Abs(x) < 7.9e27 && d >= -27 && d <= 27)
            {
                // work in decimal to avoid binary artefacts (=ROUND(2.675,2) -> 2.68)
                decimal dx = (decimal)x;
                decimal scale = 1m;
                for (int i = 0; i < Math.Abs(d); i++) scale *= 10;
                // Positive digits multiply by the power of ten and negative digits divide by it.
                // ROUND(1234.5, -2) scales to 12.345, rounds to 12 and multiplies back to 1200.
                // ROUNDUP(-2.31, 1) scales to -23.1, takes the floor -24 for a negative value and
                // returns -2.4.
                decimal scaled = d >= 0 ? dx * scale : dx / scale;
                decimal r;
                if (mode == 0) r = decimal.Round(scaled, MidpointRounding.AwayFromZero);
                else if (mode > 0) r = scaled >= 0 ? Math.Ceiling(scaled) : Math.Floor(scaled);
                else r = Math.Truncate(scaled);
                return (double)(d >= 0 ? r / scale : r * scale);
            }
            // Handles very large values or digit counts in double arithmetic with the same three
            // modes, so binary representation effects can appear here.
            double f = Math.Pow(10, d);
            double t = x * f;
            double tr = mode == 0 ? Math.Round(t, MidpointRounding.AwayFromZero) :
                        mode > 0 ? (t >= 0 ? Math.Ceiling(t) : Math.Floor(t)) : Math.Truncate(t);
            return tr / f;
        }

        // ------------------------- criteria ----------------------------------

        private class Criteria
        {
            /// <summary>
            /// _val is the operand, as a double, bool or string. _wild is built only for text
            /// containing * or ? under = or &lt;&gt;. _op stays equality when the criterion has no
            /// leading operator.
            /// </summary>
            private object _val;
            private Regex _wild;
            private string _op = "=";

            public Criteria(object crit)
            {
                // A numeric or logical criterion is an equality test as it stands; only other
                // values are searched for a leading operator.
                if (crit is double || crit is bool) { _val = crit; return; }
                string s = crit == null ? "" : Coerce.Text(crit);
                // Two-character operators are tried first, so ">=10" reads as >= with operand 10
                // rather than > with operand "=10".
                string[] ops = new[] { ">=", "<=", "<>", ">", "<", "=" };
                foreach (string o in ops)
                {
                    if (s.StartsWith(o)) { _op = o; s = s.Substring(o.Length); break; }
                }
                NumberFormat fmt;
                int kind;
                // The operand goes through the cell-entry parser. If that yields a number or
                // logical, comparisons are by type. Otherwise the raw text is kept, and an empty
                // operand stays the empty string.
                object parsed = s.Length == 0 ? null : Formatter.ParseInput(s, out fmt, out kind);
                if (parsed is double || parsed is bool) _val = parsed;
                else
                {
                    _val = s;
                    if (_op == "=" || _op == "<>")
                    {
                        // Wildcards apply only with = or <>, so ">a*" compares against the literal
                        // "a*". * matches any run and ? one character. ~ escapes the next
                        // character, so "~*" is a literal star. The pattern is anchored and
                        // case-insensitive, and Singleline lets . match line breaks.
                        if (s.IndexOf('*') >= 0 || s.IndexOf('?') >= 0)
                        {
                            var rx = new StringBuilder("^");
                            for (int i = 0; i < s.Length; i++)
                            {
                                char ch = s[i];
                                if (ch == '~' && i + 1 < s.Length) { rx.Append(Regex.Escape(s[i + 1].ToString())); i++; }
                                else if (ch == '*') rx.Append(".*");
                                else if (ch == '?') rx.Append('.');
                                else rx.Append(Regex.Escape(ch.ToString()));
                            }
                            rx.Append('$');
                            _wild = new Regex(rx.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        }
                    }
                }
            }

            /// <summary>
            /// An error value never matches, even under &lt;&gt;. An empty text operand tests
            /// blankness: = matches null or empty text, &lt;&gt; matches anything else, and ordered
            /// operators match nothing.
            /// </summary>
            public bool Match(object v)
            {
                if (v is ErrorValue) return false;
                var sv = _val as string;
                if (sv != null)
                {
                    if (sv.Length == 0)
                    {
                        bool empty = v == null || (v is string && ((string)v).Length == 0);
                        if (_op == "<>") return !empty;
                        return _op == "=" && empty;
                    }
                    if (_wild != null)
                    {
                        bool m = v is string && _wild.IsMatch((string)v);
                        return _op == "<>" ? !m : m;
                    }
                    // A value of another kind than the operand fails every operator except <>, so
                    // ">5" ignores text cells while "<>5" counts them.
                    if (!(v is string)) return _op == "<>";
                    // Text compares case-insensitively with invariant-culture rules, so "<b"
                    // matches "Apple" but not "banana".
                    return Cmp(string.Compare((string)v, sv, StringComparison.InvariantCultureIgnoreCase));
                }
                if (_val is double)
                {
                    if (!(v is double)) return _op == "<>";
                    return Cmp(((double)v).CompareTo((double)_val));
                }
                if (_val is bool)
                {
                    if (!(v is bool)) return _op == "<>";
                    // bool.CompareTo orders FALSE before TRUE, so ">FALSE" matches only TRUE.
                    return Cmp(((bool)v).CompareTo((bool)_val));
                }
                return false;
            }

            /// <summary>
            /// Maps a CompareTo-style sign, value relative to operand, onto the parsed operator.
            /// </summary>
            private bool Cmp(int r)
            {
                switch (_op)
                {
                    case "=": return r == 0;
                    case "<>": return r != 0;
                    case ">": return r > 0;
                    case "<": return r < 0;
                    case ">=": return r >= 0;
                    case "<=": return r <= 0;
                }
                return false;
            }
        }

        // ------------------- criteria aggregation ----------------------------

        private static object IfAggregate(Ctx c, Node[] a, int mode)
        {
            // Mode 0 sums, 1 counts and 2 averages matching cells. The used extent of the criteria
            // range fixes the scanned area, and the sum range, which defaults to the criteria
            // range, is read at the same relative cell. SUMIF(A1:A3, ">1", B1:B3) with A = 1,2,3
            // and B = 10,20,30 gives 20 + 30 = 50.
            RangeValue cr = RangeArg(c, a, 0);
            if (cr == null) return ErrorValue.Value;
            object crit = Arg(c, a, 1);
            // An error criterion is returned before any cell is examined.
            if (crit is ErrorValue) return crit;
            RangeValue sumR = cr;
            // A blank third argument counts as absent, so the criteria range itself is summed.
            if (a.Length > 2 && Has(a, 2))
            {
                sumR = RangeArg(c, a, 2);
                if (sumR == null) return ErrorValue.Value;
            }
            var cond = new Criteria(crit);
            double sum = 0;
            int count = 0;
            int rows = cr.UsedRows, cols = cr.UsedCols;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (!cond.Match(cr.Get(i, j))) continue;
                    // Counting ignores the sum range. For sum and average, only numeric matching
                    // cells contribute and text is skipped, while an error in a matching sum cell
                    // is returned.
                    if (mode == 1) { count++; continue; }
                    object v = sumR.Get(i, j);
                    if (v is ErrorValue) return v;
                    if (v is double) { sum += (double)v; count++; }
                }
            }
            if (mode == 1) return (double)count;
            // The average divides by the number of numeric matches only, and no match gives
            // #DIV/0!.
            if (mode == 2) return count == 0 ? (object)ErrorValue.Div0 : (object)(sum / count);
            return sum;
        }

        private static object MultiIf(Ctx c, Node[] a, int mode)
        {
            // mode 0 SUMIFS, 1 COUNTIFS, 2 AVERAGEIFS
            int pair = mode == 1 ? 0 : 1;
            // pair is the index where range and criteria pairs begin: after the sum range, except
            // in count mode. The rest must pair up: SUMIFS(s, r1, c1) leaves 2 and passes, while
            // COUNTIFS(r1, c1, r2) leaves 3 and gives #VALUE!.
            if ((a.Length - pair) % 2 != 0) return ErrorValue.Value;
            RangeValue sumR = mode == 1 ? null : RangeArg(c, a, 0);
            if (mode != 1 && sumR == null) return ErrorValue.Value;
            var ranges = new List<RangeValue>();
            var criteria = new List<Criteria>();
            for (int i = pair; i < a.Length; i += 2)
            {
                RangeValue r = RangeArg(c, a, i);
                if (r == null) return ErrorValue.Value;
                object cr = Arg(c, a, i + 1);
                if (cr is ErrorValue) return cr;
                ranges.Add(r);
                criteria.Add(new Criteria(cr));
            }
            // The first criteria range fixes the scanned extent, and every other range, including
            // the sum range, is read at the same relative cell. The inner loop stops at the first
            // failing criterion, so later criteria are not tested for that cell.
            RangeValue shape = ranges[0];
            int rows = shape.UsedRows, cols = shape.UsedCols;
            double sum = 0; int count = 0;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    bool ok = true;
                    for (int k = 0; k < ranges.Count && ok; k++) ok = criteria[k].Match(ranges[k].Get(i, j));
                    if (!ok) continue;
                    if (mode == 1) { count++; continue; }
                    // Unlike IfAggregate, an error in the sum range is skipped like any other
                    // non-number rather than returned.
                    object v = sumR.Get(i, j);
                    if (v is double) { sum += (double)v; count++; }
                }
            if (mode == 1) return (double)count;
            if (mode == 2) return count == 0 ? (object)ErrorValue.Div0 : (object)(sum / count);
            return sum;
        }

        // ------------------- lookup helpers ----------------------------------

        private static bool LookupEq(object a, object b)
        {
            // Null never equals anything, and values of different kinds, such as 1 and "1", are
            // never equal. Text ignores case.
            if (a == null || b == null) return false;
            if (a is double && b is double) return (double)a == (double)b;
            if (a is string && b is string) return string.Equals((string)a, (string)b, StringComparison.InvariantCultureIgnoreCase);
            if (a is bool && b is bool) return (bool)a == (bool)b;
            return false;
        }

        private static bool SameKind(object a, object b)
        {
            // Approximate search uses this to skip cells whose type differs from the key, so text
            // in a numeric column neither matches nor ends the scan.
            return (a is double && b is double) || (a is string && b is string) || (a is bool && b is bool);
        }

        // returns 0-based index or -1; type 0 exact, 1 approximate ascending, -1 approximate descending
        private static int Locate(object key, Func<int, object> get, int count, int type)
        {
            // Exact mode returns the first hit in scan order. For a text key containing * or ?,
            // Regex.Escape turns those into \* and \?, and the two Replace calls turn them back
            // into wildcards in an anchored, case-insensitive pattern. Only text cells can match
            // such a pattern.
            if (type == 0)
            {
                string pattern = key as string;
                Regex rx = null;
                if (pattern != null && (pattern.IndexOf('*') >= 0 || pattern.IndexOf('?') >= 0))
                    rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                                   RegexOptions.IgnoreCase);
                for (int i = 0; i < count; i++)
                {
                    object v = get(i);
                    if (rx != null ? (v is string && rx.IsMatch((string)v)) : LookupEq(v, key)) return i;
                }
                return -1;
            }
            // Approximate mode returns the last same-kind cell before the first one that
            // Coerce.Compare orders past the key. Ascending, key 25 over 10, 20, 30 keeps index 1
            // and stops at 30. Descending, key 25 over 30, 20, 10 keeps index 0 and stops at 20.
            // When there is no candidate, the result is -1.
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                object v = get(i);
                if (!SameKind(v, key)) continue;
                int cmp = Coerce.Compare(v, key);
                if (type > 0)
                {
                    if (cmp > 0) break;
                    best = i;
                }
                else
                {
                    if (cmp < 0) break;
                    best = i;
                }
            }
            return best;
        }

        private static object Lookup(Ctx c, Node[] a, bool vertical)
        {
            object key = Arg(c, a, 0);
            if (key is ErrorValue) return key;
            RangeValue table = RangeArg(c, a, 1);
            if (table == null) return ErrorValue.Value;
            double idx;
            ErrorValue err = NumArg(c, a, 2, out idx);
            if (err != null) return err;
            // Approximate match is the default when the fourth argument is omitted or blank.
            bool approx = true;
            if (Has(a, 3))
            {
                err = Coerce.Bool(Arg(c, a, 3), out approx);
                if (err != null) return err;
            }
            int col = (int)idx;
            if (col < 1) return ErrorValue.Value;
            // The index is checked against the full table size, #VALUE! below 1 and #REF! beyond
            // it, while the key search covers only the used rows or columns.
            int max = vertical ? table.Cols : table.Rows;
            if (col > max) return ErrorValue.Ref;
            int cnt = vertical ? table.UsedRows : table.UsedCols;
            int pos = Locate(key, i => vertical ? table.Get(i, 0) : table.Get(0, i), cnt, approx ? 1 : 0);
            if (pos < 0) return ErrorValue.NA;
            // Reads the found row at column col - 1, or for HLOOKUP the found column at row col -
            // 1. VLOOKUP(25, A1:C3, 3) with A = 10,20,30 finds position 1 and returns C2. An empty
            // cell becomes 0.
            object res = vertical ? table.Get(pos, col - 1) : table.Get(col - 1, pos);
            return res == null ? (object)0.0 : res;
        }

        /// <summary>
        /// Appends n copies, so n of 0 gives empty text; REPT keeps n small enough that the result
        /// stays within 32767 characters.
        /// </summary>
        private static string Repeat(string s, int n)
        {
            var b = new StringBuilder();
            for (int i = 0; i < n; i++) b.Append(s);
            return b.ToString();
        }
    }
}
