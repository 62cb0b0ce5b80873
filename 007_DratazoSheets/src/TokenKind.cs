/*
 * Token categories: literals, errors, references, identifiers, operators, brackets, commas, colons
 * and Bad.
 */
namespace Dratazo.Sheets
{
    public enum TokenKind
    {
        Num, Str, Bool, Err, Ref, Ident, Op, LParen, RParen, Comma, Colon, Bad
    }
}
