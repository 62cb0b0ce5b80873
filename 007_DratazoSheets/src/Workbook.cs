/*
 * Evaluates parsed formulas: each Node subclass produces its value through Eval, given a Ctx that
 * carries the workbook, the formula's home sheet and an evaluation depth. Cell reads go through
 * Ctx.Cell to Workbook.GetValue with that depth, whether they come from a RefNode or from a
 * RangeValue, which stands for a block of cells and reads them only when asked. Functions receive
 * their argument nodes unevaluated and choose between Eval, which reads a lone cell reference, and
 * EvalArg, which keeps it as a one-cell RangeValue. The nodes shown return errors as ErrorValue
 * values instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace Dratazo.Sheets
{
    // ----------------------------------------------------------------------
    // Evaluation context: the workbook, the sheet a formula lives on, and
    // the depth of the evaluation that asked for a cell.
    // ----------------------------------------------------------------------
    public class Ctx
    {
        public readonly Workbook Book;
        public readonly Sheet Sheet;
        /// <summary>
        /// Depth is passed unchanged to every GetValue call made through this context.
        /// </summary>
        public readonly int Depth;

        public Ctx(Workbook wb, Sheet sheet, int depth)
        {
            Book = wb; Sheet = sheet; Depth = depth;
        }

        public Sheet Resolve(string name)
        {
            // A null sheet name means the formula's own sheet; the nodes below turn a null result
            // from FindSheet into ErrorValue.Ref.
            return name == null ? Sheet : Book.FindSheet(name);
        }

        public object Cell(Sheet s, int r, int c)
        {
            return Book.GetValue(s, r, c, Depth);
        }
    }

    public class RangeValue
    {
        /// <summary>
        /// The context is kept so cells are read lazily, at the depth of the formula that built the
        /// range, with each Get going back to the workbook.
        /// </summary>
        public readonly Ctx Ctx;
        public readonly Sheet Sheet;
        public readonly CellRange Range;
        public RangeValue(Ctx ctx, Sheet s, CellRange r) { Ctx = ctx; Sheet = s; Range = r; }
        public int Rows { get { return Range.Rows; } }
        public int Cols { get { return Range.Cols; } }
        public object Get(int i, int j)
        {
            // i and j are offsets from the top-left corner; cells outside the 65536-row,
            // 256-column grid read as null without touching the workbook.
            int rr = Range.Row1 + i, cc = Range.Col1 + j;
            if (rr < 0 || cc < 0 || rr >= 65536 || cc >= 256) return null;
            return Ctx.Cell(Sheet, rr, cc);
        }

        // ------------------------------------------------------------------
        // Used-range iteration.
        //
        // UsedRows/UsedCols clamp the range to the sheet's *used* box, so a
        // whole-column range only visits rows up to the last used one.
        // ------------------------------------------------------------------
        public int UsedRows { get { return Math.Max(0, Math.Min(Range.Row2, Sheet.MaxRow) - Range.Row1 + 1); } }
        /// <summary>
        /// Example: rows 0..65535 on a sheet whose MaxRow is 9 give 10 used rows; a range that
        /// starts after MaxRow gives 0 rather than a negative count.
        /// </summary>
        public int UsedCols { get { return Math.Max(0, Math.Min(Range.Col2, Sheet.MaxCol) - Range.Col1 + 1); } }

        /// <summary>
        /// Values of the range's *used* part, row-major. Empty cells come
        /// through as null.
        /// </summary>
        public IEnumerable<object> Values()
        {
            // The clamped counts are taken when enumeration begins, and cell values are read one
            // at a time as the caller pulls them.
            int rows = UsedRows, cols = UsedCols;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    yield return Get(i, j);
        }
    }

    // ----------------------------------------------------------------------
    // AST nodes
    // ----------------------------------------------------------------------
    public abstract class Node
    {
        public abstract object Eval(Ctx c);
        /// <summary>
        /// Evaluation in *argument position* (a function's direct operand).
        /// A single cell reference here stays a RangeValue instead of being
        /// read. Every other node form evaluates exactly as Eval does.
        /// </summary>
        public virtual object EvalArg(Ctx c) { return Eval(c); }
    }

    public class ConstNode : Node
    {
        public readonly object Value;
        public ConstNode(object v) { Value = v; }
        public override object Eval(Ctx c) { return Value; }
    }

    public class BlankNode : Node
    {
        public override object Eval(Ctx c) { return null; }
    }

    public class NameNode : Node
    {
        public readonly string Name;
        public NameNode(string n) { Name = n; }
        public override object Eval(Ctx c)
        {
            // A bare identifier is only legal as a function name; the lexer
            // already turns TRUE/FALSE into booleans, so reaching here means
            // something like "A+1" -> written wrong.
            return ErrorValue.Name;
        }
    }

    public class RefNode : Node
    {
        public readonly string SheetName;
        public readonly int Row, Col;
        public RefNode(string sheet, int r, int c) { SheetName = sheet; Row = r; Col = c; }
        public override object Eval(Ctx c)
        {
            Sheet s = c.Resolve(SheetName);
            if (s == null) return ErrorValue.Ref;
            // Eval reads the cell's value, while EvalArg below keeps the reference as a 1x1
            // RangeValue so a function can treat it as a range.
            return c.Cell(s, Row, Col);
        }
        public override object EvalArg(Ctx c)
        {
            Sheet s = c.Resolve(SheetName);
            if (s == null) return ErrorValue.Ref;
            return new RangeValue(c, s, new CellRange(Row, Col, Row, Col));
        }
    }

    public class RangeNode : Node
    {
        public readonly string SheetName;
        public readonly CellRange Range;
        public RangeNode(string sheet, CellRange r) { SheetName = sheet; Range = r; }
        public override object Eval(Ctx c)
        {
            Sheet s = c.Resolve(SheetName);
            if (s == null) return ErrorValue.Ref;
            // A range evaluates to a RangeValue and never to a cell value, so it needs no EvalArg
            // override; operators reduce it through Coerce.Scalar.
            return new RangeValue(c, s, Range);
        }
    }

    public class UnaryNode : Node
    {
        public readonly char Op;
        public readonly Node Operand;
        public UnaryNode(char op, Node a) { Op = op; Operand = a; }
        public override object Eval(Ctx c)
        {
            // The operand becomes a scalar and then a number, and a conversion error is returned
            // as is. '%' divides by 100, so 50% gives 0.5; any other operator, such as unary '+',
            // returns the number unchanged.
            object v = Coerce.Scalar(Operand.Eval(c));
            double d; var err = Coerce.Num(v, out d);
            if (err != null) return err;
            if (Op == '-') return -d;
            if (Op == '%') return d / 100.0;
            return d;
        }
    }

    public class BinNode : Node
    {
        public readonly string Op;
        public readonly Node Left, Right;
        public BinNode(string op, Node a, Node b) { Op = op; Left = a; Right = b; }
        public override object Eval(Ctx c)
        {
            // Left is evaluated first, and an error there returns before Right is evaluated at
            // all.
            object av = Coerce.Scalar(Left.Eval(c));
            if (av is ErrorValue) return av;
            object bv = Coerce.Scalar(Right.Eval(c));
            if (bv is ErrorValue) return bv;

            // comparison and text operators first: they must not coerce
            switch (Op)
            {
                // Concatenation and the comparisons work on the scalars directly, so "1"="1"
                // compares text rather than numbers.
                case "&": return Coerce.Text(av) + Coerce.Text(bv);
                case "=": return Coerce.Compare(av, bv) == 0;
                case "<>": return Coerce.Compare(av, bv) != 0;
                case "<": return Coerce.Compare(av, bv) < 0;
                case ">": return Coerce.Compare(av, bv) > 0;
                case "<=": return Coerce.Compare(av, bv) <= 0;
                case ">=": return Coerce.Compare(av, bv) >= 0;
            }

            double a, b;
            var err = Coerce.Num(av, out a);
            if (err != null) return err;
            err = Coerce.Num(bv, out b);
            if (err != null) return err;

            switch (Op)
            {
                // Each arithmetic result passes through Coerce.Finite before it is returned.
                case "+": return Coerce.Finite(a + b);
                case "-": return Coerce.Finite(a - b);
                case "*": return Coerce.Finite(a * b);
                case "/":
                    // A zero divisor yields ErrorValue.Div0 before any division is attempted.
                    if (b == 0) return ErrorValue.Div0;
                    return Coerce.Finite(a / b);
                case "^":
                    // Zero raised to a negative power would divide by zero, so it gets the same
                    // error.
                    if (a == 0 && b < 0) return ErrorValue.Div0;
                    return Coerce.Finite(Math.Pow(a, b));
                // An operator string not listed here evaluates to ErrorValue.Value.
                default: return ErrorValue.Value;
            }
        }
    }

    public class FuncNode : Node
    {
        public readonly string Name;
        public readonly Node[] Args;
        readonly FunctionDef _def;
        public FuncNode(string name, Node[] args)
        {
            Name = name; Args = args;
            // The definition is looked up once when the node is built; an unknown name is not
            // reported until evaluation, which then yields ErrorValue.Name.
            _def = Functions.Find(name);
        }
        public override object Eval(Ctx c)
        {
            if (_def == null) return ErrorValue.Name;
            // The argument count is checked against the definition's Min and Max on every
            // evaluation, and a count outside them gives ErrorValue.Value.
            if (Args.Length < _def.Min || Args.Length > _def.Max) return ErrorValue.Value;
            // Fn receives the argument nodes unevaluated, so each function decides whether to call
            // Eval or EvalArg on them.
            return _def.Fn(c, Args);
        }

        public override object EvalArg(Ctx c)
        {
            if (_def == null) return ErrorValue.Name;
            if (Args.Length < _def.Min || Args.Length > _def.Max) return ErrorValue.Value;
            // A call in argument position behaves exactly like Eval.
            return _def.Fn(c, Args);
        }
    }
}
