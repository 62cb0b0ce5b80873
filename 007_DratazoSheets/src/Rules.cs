
/*
 * Declares a delegate type that takes two RefInfo values and returns a bool.
 */
namespace Dratazo.Sheets
{
    public delegate bool RangeMap(RefInfo a, RefInfo b);
}
