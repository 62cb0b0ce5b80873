/*
 * Turns a formula body into a Node tree by recursive descent over the token list from Lexer.Lex.
 * Parse is the only entry point: it rejects Bad tokens and empty input, starts at Comparison, and
 * fails if any tokens remain unconsumed. Each precedence method gets its operands from the next
 * stronger level and loops to build left-associative BinNodes. Primary recurses back into
 * Comparison for parenthesized expressions and function arguments. The cursor _p into _t is the
 * only state, and every method reads and advances it.
 */
using System;
using System.Collections.Generic;

namespace Dratazo.Sheets
{
    // Recursive descent. Precedence (weakest → strongest), Excel's order:
    //   comparison  = <> < > <= >=
    //   concat      &
    //   additive    + -
    //   mult        * /
    //   power       ^   (left-assoc, as Excel)
    //   unary       - +
    //   postfix     %
    public class Parser
    {
        /// <summary>
        /// Token list and read cursor; every token from _p onward is still unparsed.
        /// </summary>
        readonly List<Token> _t;
        int _p;
        Parser(List<Token> t) { _t = t; }

        // Accepts a formula body with the LEADING '=' already removed.
        public static Node Parse(string body)
        {
            var toks = Lexer.Lex(body);
            foreach (var t in toks)
                if (t.Kind == TokenKind.Bad) throw new FormulaException("Unexpected '" + t.Text + "'");
            if (toks.Count == 0) throw new FormulaException("Empty formula");
            var p = new Parser(toks);
            var n = p.Comparison();
            if (p._p < toks.Count)
                throw new FormulaException("Unexpected '" + toks[p._p].Text + "'");
            return n;
        }

        /// <summary>
        /// Null past the end, which each caller treats as the end of the formula.
        /// </summary>
        Token Peek { get { return _p < _t.Count ? _t[_p] : null; } }
        bool IsOp(params string[] ops)
        {
            var t = Peek;
            if (t == null || t.Kind != TokenKind.Op) return false;
            foreach (var o in ops) if (t.Text == o) return true;
            return false;
        }

        Node Comparison()
        {
            var left = Concat();
            // The loop makes chains left-associative, so 1<2=TRUE parses as (1<2)=TRUE.
            while (IsOp("=", "<>", "<", ">", "<=", ">="))
            {
                var op = _t[_p++].Text;
                left = new BinNode(op, left, Concat());
            }
            return left;
        }

        Node Concat()
        {
            // Binds weaker than + and -, so 1+2&3 parses as (1+2)&3.
            var left = Additive();
            while (IsOp("&"))
            {
                _p++;
                left = new BinNode("&", left, Additive());
            }
            return left;
        }

        Node Additive()
        {
            var left = Multiplicative();
            while (IsOp("+", "-"))
            {
                var op = _t[_p++].Text;
                left = new BinNode(op, left, Multiplicative());
            }
            return left;
        }

        Node Multiplicative()
        {
            var left = Power();
            while (IsOp("*", "/"))
            {
                var op = _t[_p++].Text;
                left = new BinNode(op, left, Power());
            }
            return left;
        }

        Node Power()
        {
            // Operands come from Unary, so -2^2 parses as (-2)^2 and 2^-1 is accepted; 2^3^2
            // groups as (2^3)^2.
            var left = Unary();
            while (IsOp("^"))
            {
                _p++;
                left = new BinNode("^", left, Unary());
            }
            return left;
        }

        Node Unary()
        {
            // Prefix minus nests once per sign, so --5 gives two UnaryNodes; unary plus is skipped
            // and creates no node.
            if (IsOp("-")) { _p++; return new UnaryNode('-', Unary()); }
            if (IsOp("+")) { _p++; return Unary(); }
            return Postfix();
        }

        Node Postfix()
        {
            // Percent attaches to the primary before any prefix sign applies, so -5% parses as
            // -(5%).
            var n = Primary();
            // Multiple % chain (5%% fine).
            while (IsOp("%")) { _p++; n = new UnaryNode('%', n); }
            return n;
        }

        Node Primary()
        {
            var t = Peek;
            if (t == null) throw new FormulaException("Formula ends unexpectedly");
            // The token is consumed before the switch, so each case reads what follows through
            // Peek.
            _p++;
            switch (t.Kind)
            {
                case TokenKind.Num: return new ConstNode(t.Num);
                case TokenKind.Str: return new ConstNode(t.Text);
                case TokenKind.Bool: return new ConstNode(t.BoolVal);
                case TokenKind.Err: return new ConstNode(ErrorValue.FromCode(t.Text));
                case TokenKind.Ref:
                    // A range needs the adjacent ref immediately: A1:B2.
                    if (Peek != null && Peek.Kind == TokenKind.Colon && _p + 1 < _t.Count
                        && _t[_p + 1].Kind == TokenKind.Ref)
                    {
                        var b = _t[_p + 1];
                        _p += 2;
                        // A whole-column end cannot pair with a cell end, as in A:B2. A column
                        // range spans rows 0 through 65535, and the range keeps only the first
                        // token's sheet.
                        if (t.WholeCol != b.WholeCol) throw new FormulaException("Bad range");
                        var rr = t.WholeCol
                            ? new CellRange(0, t.Col, 65535, b.Col)
                            : new CellRange(t.Row, t.Col, b.Row, b.Col);
                        return new RangeNode(t.Sheet, rr);
                    }
                    // A lone whole-column token is only legal as one end of a range.
                    if (t.WholeCol)
                        throw new FormulaException("Bad column reference");
                    return new RefNode(t.Sheet, t.Row, t.Col);
                case TokenKind.Ident:
                    // Function call: an identifier followed by '('.
                    if (Peek != null && Peek.Kind == TokenKind.LParen)
                    {
                        _p++;
                        var name = t.Text.ToUpperInvariant();
                        // Both prefixes are stripped in turn, so _xlfn. followed by _xlws. reduces
                        // to the bare name, and the node always gets the upper-case name.
                        if (name.StartsWith("_XLFN.")) name = name.Substring(6);
                        if (name.StartsWith("_XLWS.")) name = name.Substring(6);
                        var args = new List<Node>();
                        // F() yields zero arguments; without this check the loop would record one
                        // blank argument.
                        if (Peek != null && Peek.Kind == TokenKind.RParen) { _p++; return new FuncNode(name, args.ToArray()); }
                        while (true)
                        {
                            // An empty slot before a comma or ')' becomes a BlankNode, so
                            // IF(A1,,2) has three arguments and F(1,) has two.
                            if (Peek != null && (Peek.Kind == TokenKind.Comma || Peek.Kind == TokenKind.RParen))
                                args.Add(new BlankNode());
                            else
                                args.Add(Comparison());
                            var d = Peek;
                            if (d == null) throw new FormulaException("Missing )");
                            _p++;
                            if (d.Kind == TokenKind.RParen) break;
                            if (d.Kind != TokenKind.Comma) throw new FormulaException("Expected , or )");
                        }
                        return new FuncNode(name, args.ToArray());
                    }
                    // An identifier with no '(' is a name reference and keeps its original case.
                    return new NameNode(t.Text);
                case TokenKind.LParen:
                    {
                        // Parentheses only group; no node is added for them.
                        var n = Comparison();
                        if (Peek == null || Peek.Kind != TokenKind.RParen)
                            throw new FormulaException("Missing )");
                        _p++;
                        return n;
                    }
                default:
                    throw new FormulaException("Unexpected '" + t.Text + "'");
            }
        }
    }
}
